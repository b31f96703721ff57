/*
 * Tests run the migration Program by reflection against a file-based store. Each test writes
 * Database.xml into its own fresh working directory, calls one private static method of Program by
 * name, then reads the outcome back through the entity repositories, the Archive folder and
 * MigrationResult.txt. Those reads go through the EntityStorePath and ArchivePath settings, so the
 * tests rely on them naming Database.xml and Archive relative to the working directory. Plan and
 * NA build the raw XML elements the store holds, so each test's input is one literal list of
 * entities.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using AlneDex.Database.Marketplace.Migration.PAANeedFileIdAndAcquisitionsFileId;
using Xunit;
using Community = AlneDex.Entities.Community.App;
using Marketplace = AlneDex.Entities.Marketplace.App;

// The working directory and Program's log are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Each test runs Program in a fresh working directory holding its own store.</summary>
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts in its own uniquely
        /// named temporary directory; the directories are left on disk afterwards.
        /// </summary>
        public ProgramTests()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        }

        [Fact]
        public void MainWithAnUnknownOptionPrintsIncorrectValue()
        {
            // The console writer is replaced and not restored, so output from tests that run later
            // also lands in this writer.
            var output = new StringWriter();
            Console.SetOut(output);
            // The cast makes the string array a single argument for Main's parameter. Without it,
            // array covariance would let the array pass as the params object[] itself, and Invoke
            // would receive the single string "9".
            Run("Main", (object)new[] { "9" });
            Assert.Contains("Incorrect value inserted!", output.ToString());
        }

        /// <summary>
        /// Plan P1 of 2025, version 1, has four acquisitions (ids 1, 3, 4, 5) and one need (id 2).
        /// Supplier plan 1 shares its year and version; supplier plan 2, of 2026, does not. Row 3's
        /// description holds a null character written as a character reference.
        /// </summary>
        [Fact]
        public void MapNAFileIdMarketplaceStoresTheFilesOfEveryRowAndTheirIdsOnThePlanAndItsSupplierCopy()
        {
            Store(Plan("AnnualPurchasingPlan", 1, "C1", 2025, "Published"),
                Plan("AnnualPurchasingPlanSupplier", 1, "C1", 2025, "Published"),
                Plan("AnnualPurchasingPlanSupplier", 2, "C1", 2026, "Published"),
                NA(1, "AcquisitionId", "a1", "X", "Y"), NA(2, "NeedId", "n1"), NA(3, "AcquisitionId", "a&#0;2"),
                NA(4, "AcquisitionId", "a3"), NA(5, "AcquisitionId", "a4"));

            // Run passes an empty argument array, so this matches a parameterless method.
            Run("MapNAFileIdMarketplace");

            // Single also checks that the run added no second plan.
            var plan = Marketplace.AnnualPurchasingPlanGenerated.Repository.GetAll().Single();
            var suppliers = Community.AnnualPurchasingPlanSupplierGenerated.Repository.GetAll();
            // The supplier plan of the same Year and APPVersionNumber carries the same file ids,
            // while supplier plan 2 of 2026 keeps none.
            Assert.Equal(plan.AcquisitionsFileId, suppliers[0].AcquisitionsFileId);
            Assert.Equal(plan.NeedsFileId, suppliers[0].NeedsFileId);
            Assert.Null(suppliers[1].AcquisitionsFileId);
            // Four acquisitions span the windows 1..3 and 4..5; the null character leaves the text.
            var acquisitions = Archived(plan.AcquisitionsFileId + "_P1_Acquisitions").Elements("Acquisition");
            Assert.Equal(new[] { "a1", "a2", "a3", "a4" }, acquisitions.Select(x => (string)x.Element("Description")));
            // Categories joins the row's codes with ";", so codes X and Y become "X;Y".
            Assert.Equal("X;Y", (string)acquisitions.First().Element("Categories"));
            Assert.Equal(new[] { "n1" }, Archived(plan.NeedsFileId + "_P1_Needs").Elements("Need").Select(x => (string)x.Element("Description")));
            // The run log is written to MigrationResult.txt in the working directory.
            Assert.Contains("PAA affected:", File.ReadAllText("MigrationResult.txt"));
        }

        /// <summary>
        /// Plan 1 (2025) starts with the acquisitions file id "done", plan 2 (2026) has none, and
        /// each has a supplier copy of its year.
        /// </summary>
        [Fact]
        public void MapNAFileIdMarketplaceSkipsEveryPlanThatAlreadyHasAnAcquisitionsFile()
        {
            Store(Plan("AnnualPurchasingPlan", 1, "C1", 2025, "Published", "<AcquisitionsFileId>done</AcquisitionsFileId>"),
                Plan("AnnualPurchasingPlan", 2, "C1", 2026, "Published"),
                Plan("AnnualPurchasingPlanSupplier", 1, "C1", 2025, "Published"),
                Plan("AnnualPurchasingPlanSupplier", 2, "C1", 2026, "Published"));

            Run("MapNAFileIdMarketplace");
            // This snapshot is taken after the first run; comparing it after the second run shows
            // that run left plan 2's file ids as they were.
            var first = Marketplace.AnnualPurchasingPlanGenerated.Repository.GetAll();
            Run("MapNAFileIdMarketplace");

            var plans = Marketplace.AnnualPurchasingPlanGenerated.Repository.GetAll();
            // Plan 1 and its supplier copy stay as stored.
            Assert.Equal("done", plans[0].AcquisitionsFileId);
            Assert.Null(plans[0].NeedsFileId);
            Assert.Null(Community.AnnualPurchasingPlanSupplierGenerated.Repository.GetAll()[0].AcquisitionsFileId);
            Assert.Equal(first[1].NeedsFileId, plans[1].NeedsFileId);
            // Only the first run stored files: one acquisitions file and one needs file, both for
            // plan 2.
            Assert.Equal(2, Directory.GetFiles("Archive").Length);
            // A bulk size of 1 reads the plans in the windows 1..1, 2..2.
            Assert.Contains("StartIdx: 2 EndIdx: 2 ", File.ReadAllText("MigrationResult.txt"));
        }

        /// <summary>
        /// Groups by company and year: C1 2025 (three published), C1 2026 (published 4, draft 5),
        /// C2 2025 (deprecated 6, approval 7 created today), C2 2026 (draft 8, deprecated 9) and C3
        /// 2025 (published 10, and 11 whose relation 1 already lists 99). Both rows belong to plan
        /// 5.
        /// </summary>
        [Fact]
        public void UpdateHistoryDeprecatesOlderPublishedPlansAndRelatesTheNewestEditablePlan()
        {
            // The sortable "s" format is read by XmlSerializer into APPCreateDate; plans without
            // the element get DateTime.MinValue.
            var today = "<APPCreateDate>" + DateTime.Now.ToString("s") + "</APPCreateDate>";
            Store(Plan("AnnualPurchasingPlan", 1, "C1", 2025, "Published"),
                Plan("AnnualPurchasingPlan", 2, "C1", 2025, "Published"),
                Plan("AnnualPurchasingPlan", 3, "C1", 2025, "Published"),
                Plan("AnnualPurchasingPlan", 4, "C1", 2026, "Published"),
                Plan("AnnualPurchasingPlan", 5, "C1", 2026, "Draft"),
                Plan("AnnualPurchasingPlan", 6, "C2", 2025, "Deprecated"),
                Plan("AnnualPurchasingPlan", 7, "C2", 2025, "Approval", today),
                Plan("AnnualPurchasingPlan", 8, "C2", 2026, "Draft"),
                Plan("AnnualPurchasingPlan", 9, "C2", 2026, "Deprecated"),
                Plan("AnnualPurchasingPlan", 10, "C3", 2025, "Published"),
                Plan("AnnualPurchasingPlan", 11, "C3", 2025, "Published", "<AnnualPurchasingPlanRelationId>1</AnnualPurchasingPlanRelationId>"),
                "<AnnualPurchasingPlanRelation><Id>1</Id><PreviousVersionsIds><long>99</long></PreviousVersionsIds></AnnualPurchasingPlanRelation>",
                NA(1, "AcquisitionId", "a", "A", "B", 5), NA(2, "NeedId", "n", "C", planId: 5));

            Run("UpdateHistory");

            // The plans are keyed by Id so each assertion names its plan.
            var plans = Marketplace.AnnualPurchasingPlanGenerated.Repository.GetAll().ToDictionary(x => x.Id);
            // Both the enum BaseState and the text State must change.
            Assert.All(new[] { plans[1], plans[2] }, x => Assert.Equal((Marketplace.AppStateEnum.Deprecated, "Deprecated"), (x.BaseState, x.State)));
            // Plan 3, the newest published plan of C1 2025, lists the two plans deprecated beside
            // it, in Id order.
            Assert.Equal(new long[] { 1, 2 }, plans[3].AnnualPurchasingPlanRelation.PreviousVersionsIds);
            // Plan 5 was created long ago (no date): its relation holds its rows' category items.
            Assert.Equal(new long[] { 4 }, plans[5].AnnualPurchasingPlanRelation.PreviousVersionsIds);
            // The codes come in row order: A and B from the acquisition, then C from the need.
            Assert.Equal("UNSPSC", plans[5].AnnualPurchasingPlanRelation.Category.MetaModelUniqueName);
            Assert.Equal(new[] { "A", "B", "C" }, plans[5].AnnualPurchasingPlanRelation.Category.Items.Select(x => x.CategoryRefDataCode));
            Assert.Equal(new long[] { 6 }, plans[7].AnnualPurchasingPlanRelation.PreviousVersionsIds);
            // Plan 7, created today, gets a relation listing plan 6 but no Category.
            Assert.Null(plans[7].AnnualPurchasingPlanRelation.Category);
            // In C2 2026, which holds no published plan, neither the draft nor the deprecated plan
            // gets a relation.
            Assert.Null(plans[8].AnnualPurchasingPlanRelation);
            Assert.Null(plans[9].AnnualPurchasingPlanRelation);
            // An existing relation of the newest published plan keeps the plans it deprecates.
            Assert.Equal(new long[] { 99, 10 }, plans[11].AnnualPurchasingPlanRelation.PreviousVersionsIds);
        }

        /// <summary>
        /// Groups: C1 2025 (published 1, 2), C1 2026 (published 3, Clonning 4), C2 2025 (deprecated
        /// 5, Approval 6 whose relation 1 lists 99), C2 2026 (Clonning 7, deprecated 8) and C3 2025
        /// (published 9, and 10 whose relation 2 lists 98).
        /// </summary>
        [Fact]
        public void UpdateSupplierHistoryDeprecatesOlderPublishedPlansAndRelatesTheNewestClonningOrApprovalPlan()
        {
            Store(Plan("AnnualPurchasingPlanSupplier", 1, "C1", 2025, "Published"),
                Plan("AnnualPurchasingPlanSupplier", 2, "C1", 2025, "Published"),
                Plan("AnnualPurchasingPlanSupplier", 3, "C1", 2026, "Published"),
                Plan("AnnualPurchasingPlanSupplier", 4, "C1", 2026, "Clonning"),
                Plan("AnnualPurchasingPlanSupplier", 5, "C2", 2025, "Deprecated"),
                Plan("AnnualPurchasingPlanSupplier", 6, "C2", 2025, "Approval", "<AnnualPurchasingPlanRelationSupplierId>1</AnnualPurchasingPlanRelationSupplierId>"),
                "<AnnualPurchasingPlanRelationSupplier><Id>1</Id><PreviousVersionsIds><long>99</long></PreviousVersionsIds></AnnualPurchasingPlanRelationSupplier>",
                Plan("AnnualPurchasingPlanSupplier", 7, "C2", 2026, "Clonning"),
                Plan("AnnualPurchasingPlanSupplier", 8, "C2", 2026, "Deprecated"),
                Plan("AnnualPurchasingPlanSupplier", 9, "C3", 2025, "Published"),
                Plan("AnnualPurchasingPlanSupplier", 10, "C3", 2025, "Published", "<AnnualPurchasingPlanRelationSupplierId>2</AnnualPurchasingPlanRelationSupplierId>"),
                "<AnnualPurchasingPlanRelationSupplier><Id>2</Id><PreviousVersionsIds><long>98</long></PreviousVersionsIds></AnnualPurchasingPlanRelationSupplier>");

            Run("UpdateSupplierHistory");

            var plans = Community.AnnualPurchasingPlanSupplierGenerated.Repository.GetAll().ToDictionary(x => x.Id);
            Assert.Equal((Community.AppStateEnum.Deprecated, "Deprecated"), (plans[1].BaseState, plans[1].State));
            Assert.Equal(new long[] { 1 }, plans[2].AnnualPurchasingPlanRelationSupplier.PreviousVersionsIds);
            // Plan 2's new relation gets the UNSPSC categorization even though no rows are stored.
            Assert.Equal("UNSPSC", plans[2].AnnualPurchasingPlanRelationSupplier.Category.MetaModelUniqueName);
            Assert.Equal(new long[] { 3 }, plans[4].AnnualPurchasingPlanRelationSupplier.PreviousVersionsIds);
            // Plan 6's existing relation stays as stored; deprecated plan 5 is not added to it.
            Assert.Equal(new long[] { 99 }, plans[6].AnnualPurchasingPlanRelationSupplier.PreviousVersionsIds);
            // C2 2026 holds no published plan, and Clonning plan 7 gets no relation.
            Assert.Null(plans[7].AnnualPurchasingPlanRelationSupplier);
            Assert.Equal(new long[] { 98, 9 }, plans[10].AnnualPurchasingPlanRelationSupplier.PreviousVersionsIds);
        }

        /// <summary>
        /// This finds a private static method of Program by name. A wrong name gives null and then
        /// a NullReferenceException, and an exception thrown inside the method reaches the test
        /// wrapped in a TargetInvocationException.
        /// </summary>
        private static void Run(string method, params object[] args)
        {
            typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static void Store(params string[] entities)
        {
            // Any earlier store is overwritten. Entities are raw XML strings, so relation elements
            // can be written literally between plans.
            File.WriteAllText("Database.xml", "<EntityStore>" + string.Concat(entities) + "</EntityStore>");
        }

        private static XElement Archived(string fileName)
        {
            // Reads the archived file as XML; the name must begin with the file id the program
            // stored.
            return XElement.Load(Path.Combine("Archive", fileName));
        }

        /// <summary>A plan or a supplier plan of version 1, whose UniqueIdentifier is P and its id.</summary>
        private static string Plan(string type, long id, string company, int year, string state, string more = "")
        {
            // Both plan types share these element names, so one builder serves both. The state
            // fills BaseState and State alike and must name a value of the matching AppStateEnum;
            // for example, Draft exists only in the marketplace enum. The extra text is appended
            // inside the element, such as a file id, a date or a relation id.
            return $"<{type}><Id>{id}</Id><UniqueIdentifier>P{id}</UniqueIdentifier><Year>{year}</Year><APPVersionNumber>1</APPVersionNumber>"
                + $"<APPCreateCompanyCode>{company}</APPCreateCompanyCode><BaseState>{state}</BaseState><State>{state}</State>{more}</{type}>";
        }

        /// <summary>An acquisition or need (kind is AcquisitionId or NeedId) of a plan, with its category codes.</summary>
        private static string NA(long id, string kind, string description, string code1 = null, string code2 = null, long planId = 1)
        {
            // Null codes are dropped, so a row without codes gets an empty Category list.
            var items = string.Concat(new[] { code1, code2 }.Where(x => x != null)
                .Select(x => $"<CategorizationItem><CategoryRefDataCode>{x}</CategoryRefDataCode></CategorizationItem>"));
            // The kind element is set to the row's own id, so NA(2, "NeedId", "n1") gives NeedId 2
            // and leaves AcquisitionId null.
            return $"<AnnualPurchasingPlanNA><Id>{id}</Id><AnnualPurchasingPlanId>{planId}</AnnualPurchasingPlanId><{kind}>{id}</{kind}>"
                + $"<Description>{description}</Description><Category>{items}</Category></AnnualPurchasingPlanNA>";
        }
    }
}
