/*
 * Runs one-off data migrations on annual purchasing plans, chosen from a console menu or from the
 * first command-line argument. Two history routines group plans by creating company and year. Each
 * keeps the highest Id in a group as the current version, records the other Ids in its relation
 * and, for published plans, marks the others deprecated. A third routine pages through marketplace
 * plans, writes each plan's acquisitions and needs to XML files in the archive, stores the
 * returned file ids on the plan and copies them to a supplier plan through the community service.
 * Every message goes to the console and to a shared log, which the file export writes to disk when
 * it finishes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Transactions;
using System.Xml;

using AlneDex.Archive.Client;
using AlneDex.CommonBusiness.Entities.Categories;
using AlneDex.Entities.Community.App;
using AlneDex.Entities.Marketplace.App;
using AlneDex.Services.Community.Contracts.App;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.DataAccessLayer;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.SOA;

namespace AlneDex.Database.Marketplace.Migration.PAANeedFileIdAndAcquisitionsFileId
{
    /// <summary>
    /// All state is static, so the menu options share the page size and the log buffer for the life
    /// of the process.
    /// </summary>
    public class Program
    {
        private static ConsoleColor defaultColor;
        /// <summary>
        /// Page size for the plan id windows in MapNAFileIdMarketplace. Int32.Parse throws on a
        /// missing or non-integer setting, and that surfaces as a type initialization failure of
        /// Program.
        /// </summary>
        private static int bulkSize = Int32.Parse(ConfigurationManager.AppSettings["MaxNumberOfLinesToRetrieveFromDBExcelExport"]);
        /// <summary>
        /// Collects every Writeline message from all options run in this process. It is never
        /// cleared, and only MapNAFileIdMarketplace writes it out.
        /// </summary>
        static StringBuilder migrationLog = new StringBuilder();

        /// <summary>
        /// With no arguments, the menu repeats until Escape is pressed. With arguments, only the
        /// option named by the first one runs, and then Main returns.
        /// </summary>
        static void Main(string[] args)
        {

            if (args.Length == 0)
            {
                ConsoleKeyInfo option;
                do
                {
                    option = DisplayMenu();
                    // Every key, Escape included, is passed on before the loop test, so pressing
                    // Escape first prints the incorrect-value message and then ends the loop.
                    Options(option.KeyChar.ToString());
                }
                while (option.Key != ConsoleKey.Escape);
            }
            else
            {
                // Only args[0] is read, so "1" runs the file export once; the option still waits
                // for a key press before the process ends.
                Options(args[0]);
            }
        }

        /// <summary>
        /// Prints the option list and returns the first key pressed. ReadKey(false) echoes the key,
        /// and the screen is cleared before the option runs.
        /// </summary>
        private static ConsoleKeyInfo DisplayMenu()
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Red;
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("");

            Console.WriteLine("############################## Menu: ##############################");
            Console.WriteLine("");
            Console.WriteLine("1. Create AnnualPurchasingPan acquisition file id and need file id");
            Console.WriteLine("2. Update History");
            Console.WriteLine("3. Update Supplier History");
            Console.WriteLine("4. Exit    ");
            Console.WriteLine("");
            Console.WriteLine("###################################################################");
            Console.WriteLine("");

            Console.WriteLine("Option: ");
            var key = Console.ReadKey(false);
            Console.Clear();

            return key;
        }

        /// <summary>
        /// Maps a one-character option to a routine. Options 1 to 3 catch any exception, print it
        /// and wait for a key, so a failure never stops the menu loop. "4" ends the process at
        /// once, and any other text only prints an error.
        /// </summary>
        private static void Options(string option)
        {
            switch (option)
            {
                case "1":

                    try
                    {
                        defaultColor = Console.ForegroundColor;
                        // Exceptions rethrown from CreateAPPFiles land here after its rollback has
                        // cleared the ids; MigrationResult.txt is not written on that path,
                        // because the file write comes last in MapNAFileIdMarketplace.
                        MapNAFileIdMarketplace();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.GetAllMessagesAndStackTrace());
                    }


                    // ReadKey accepts any key here, not only Enter.
                    Console.WriteLine("Press enter to finish...");
                    Console.ReadKey();
                    break;
                case "2":

                    try
                    {
                        defaultColor = Console.ForegroundColor;
                        UpdateHistory();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.GetAllMessagesAndStackTrace());
                    }


                    Console.WriteLine("Press enter to finish...");
                    Console.ReadKey();
                    break;
                case "3":

                    try
                    {
                        defaultColor = Console.ForegroundColor;
                        UpdateSupplierHistory();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.GetAllMessagesAndStackTrace());
                    }


                    Console.WriteLine("Press enter to finish...");
                    Console.ReadKey();
                    break;

                case "4":
                    // Exits the whole process with code 0, which also ends the menu loop in Main;
                    // the in-memory log is not written to disk by this option.
                    Environment.Exit(0);
                    break;
                default: Console.WriteLine("Incorrect value inserted!");
                    break;
            }
        }

        /// <summary>
        /// Repairs the version history of the community supplier plans in two passes over one list
        /// loaded at the start. The first pass handles only published plans. The second looks at
        /// every plan but acts only on groups whose newest plan is in Clonning or Approval.
        /// </summary>
        private static void UpdateSupplierHistory()
        {
            //Declare paa to update
            var appSuppliers = AlneDex.Entities.Community.App.AnnualPurchasingPlanSupplierGenerated.Repository.GetAll();

            Writeline("Process //Published PAAs - Set Previous Deprecated and create Relation");
            // The anonymous pair of company code and year compares by value, so plans of the same
            // company and year fall into one group. For example, Ids 10, 14 and 21 for one company
            // in one year form one group, with 21 as the master.
            foreach (var yearCompany in appSuppliers.Where(x => x.BaseState == AlneDex.Entities.Community.App.AppStateEnum.Published).GroupBy(x => new
            {
                x.APPCreateCompanyCode,
                x.Year
            }))
            {
                // The highest Id is taken as the current version. GroupBy never yields an empty
                // group, so FirstOrDefault always returns a plan here.
                AnnualPurchasingPlanSupplier appToMigrate = yearCompany.OrderByDescending(x => x.Id).FirstOrDefault();
                Writeline("PAA: " + appToMigrate.UniqueIdentifier + " YEAR: " + appToMigrate.Year + " COMPANY: " + appToMigrate.APPCreateCompanyCode + " ID: " + appToMigrate.Id);

                var createRelation = false;
                // All deprecations and the master save for one group are made inside one business
                // transaction, built with a fixed SYSTEM user and the current culture.
                using (BusinessTransaction bt = new BusinessTransaction(typeof(AnnualPurchasingPlanSupplier).FullName,
                    applicationInfo: new ApplicationInfo { ClientApplicationName = ApplicationNamesEnum.Community, ClientApplicationDateTime = DateTime.Now },
                          sessionInfo: new SessionInfo { ResponsibleUser = "SYSTEM", LoggedCompanyCode = "Fenlalio", CultureCode = CultureInfo.CurrentCulture.Name },
                          processInfo: new ProcessInfo()))
                {
                    //Fix appToMigrate | Relation
                    if (appToMigrate.AnnualPurchasingPlanRelationSupplier == null)
                    {
                        // A master without a relation gets a new one, with an empty list of
                        // previous Ids and a persisted UNSPSC categorization. createRelation then
                        // forces the master to be saved even when the group has only this plan.
                        appToMigrate.AnnualPurchasingPlanRelationSupplier = new AnnualPurchasingPlanRelationSupplier();
                        appToMigrate.AnnualPurchasingPlanRelationSupplier.PreviousVersionsIds = new AggregationList();
                        appToMigrate.AnnualPurchasingPlanRelationSupplier.Category = new Categorization();
                        var cat = new Categorization();
                        cat.MetaModelUniqueName = "UNSPSC";
                        // The categorization is persisted on its own here, ahead of the master's
                        // save at the end of the group.
                        cat.Persist();
                        appToMigrate.AnnualPurchasingPlanRelationSupplier.Category = cat;

                        createRelation = true;
                    }

                    foreach (var app in yearCompany)
                    {
                        // Every other plan in the group is set to Deprecated in both BaseState and
                        // the State string, saved at once, and its Id appended to the master's
                        // previous-version list. With Ids 10, 14 and 21, the list gains 10 and 14.
                        if (app.Id != appToMigrate.Id)
                        {
                            Writeline("Deprecate: " + app.UniqueIdentifier + " YEAR: " + app.Year + " COMPANY: " + app.APPCreateCompanyCode + " ID: " + app.Id);
                            app.BaseState = AlneDex.Entities.Community.App.AppStateEnum.Deprecated;
                            app.State = AlneDex.Entities.Community.App.AppStateEnum.Deprecated.ToString();
                            app.Persist();
                            appToMigrate.AnnualPurchasingPlanRelationSupplier.PreviousVersionsIds.Add(app.Id);
                        }
                    }
                    //Persist master: a new relation, or previous versions added to its relation
                    if (createRelation || yearCompany.Count() > 1)
                    {
                        // A single-plan group whose relation already existed adds nothing new, so
                        // it is not saved again.
                        Writeline("Persist Master");
                        appToMigrate.Persist();
                    }
                }
            }

            Writeline("Process //Clonning / Draft / Approval / Importing - Create Relation");
            // The second pass regroups all plans regardless of state, including the published ones
            // handled above, and again uses the group's highest Id as its master.
            foreach (var yearCompany in appSuppliers.GroupBy(x => new
            {
                x.APPCreateCompanyCode,
                x.Year
            }))
            {
                AnnualPurchasingPlanSupplier appToMigrate = yearCompany.OrderByDescending(x => x.Id).FirstOrDefault();
                Writeline("PAA: " + appToMigrate.UniqueIdentifier + " YEAR: " + appToMigrate.Year + " COMPANY: " + appToMigrate.APPCreateCompanyCode + " ID: " + appToMigrate.Id + " State: " + appToMigrate.State);

                // Only groups whose newest plan is in Clonning or Approval are processed; any
                // other state, including Published and Deprecated, skips the group.
                if (appToMigrate.BaseState != AlneDex.Entities.Community.App.AppStateEnum.Clonning && appToMigrate.BaseState != AlneDex.Entities.Community.App.AppStateEnum.Approval)
                {
                    continue;
                }

                // Here the relation is built before the business transaction opens and, unlike in
                // the first pass, without a categorization.
                var createRelation = false;
                //Fix appToMigrate | Relation
                if (appToMigrate.AnnualPurchasingPlanRelationSupplier == null)
                {
                    appToMigrate.AnnualPurchasingPlanRelationSupplier = new AnnualPurchasingPlanRelationSupplier();
                    appToMigrate.AnnualPurchasingPlanRelationSupplier.PreviousVersionsIds = new AggregationList();
                    createRelation = true;
                }

                using (BusinessTransaction bt = new BusinessTransaction(typeof(AnnualPurchasingPlanSupplier).FullName,
                    applicationInfo: new ApplicationInfo { ClientApplicationName = ApplicationNamesEnum.Community, ClientApplicationDateTime = DateTime.Now },
                          sessionInfo: new SessionInfo { ResponsibleUser = "SYSTEM", LoggedCompanyCode = "Fenlalio", CultureCode = CultureInfo.CurrentCulture.Name },
                          processInfo: new ProcessInfo()))
                {

                    foreach (var app in yearCompany)
                    {
                        if (app.Id != appToMigrate.Id)
                        {
                            // Previous Ids are added only when this pass created the relation, so
                            // an existing relation keeps its list unchanged and nothing is saved
                            // for that group.
                            if (createRelation)
                            {
                                appToMigrate.AnnualPurchasingPlanRelationSupplier.PreviousVersionsIds.Add(app.Id);
                            }
                        }
                    }

                    if (createRelation)
                    {
                        Writeline("Persist AppToMigrate | Relation: " + createRelation);
                        appToMigrate.Persist();
                    }

                }
            }
        }

        /// <summary>
        /// Repairs the version history of the marketplace plans with the same two passes as
        /// UpdateSupplierHistory. The second pass also rebuilds the relation's UNSPSC
        /// categorization for plans created more than 15 days ago.
        /// </summary>
        private static void UpdateHistory()
        {
            //Declare paa to update
            var appAll = AlneDex.Entities.Marketplace.App.AnnualPurchasingPlanGenerated.Repository.GetAll();

            Writeline("Process //Published PAAs - Set Previous Deprecated and create Relation");
            // Groups published plans by company code and year; the newest plan per group stays
            // published and the rest become deprecated.
            foreach (var yearCompany in appAll.Where(x => x.BaseState == AlneDex.Entities.Marketplace.App.AppStateEnum.Published).GroupBy(x => new
            {
                x.APPCreateCompanyCode,
                x.Year
            }))
            {
                AnnualPurchasingPlan appToMigrate = yearCompany.OrderByDescending(x => x.Id).FirstOrDefault();
                Writeline("PAA: " + appToMigrate.UniqueIdentifier + " YEAR: " + appToMigrate.Year + " COMPANY: " + appToMigrate.APPCreateCompanyCode + " ID: " + appToMigrate.Id);

                var createRelation = false;
                //Fix appToMigrate | Relation
                if (appToMigrate.AnnualPurchasingPlanRelation == null)
                {
                    // Unlike in the supplier routine, the relation is created before the business
                    // transaction opens and gets no categorization in this pass.
                    appToMigrate.AnnualPurchasingPlanRelation = new AnnualPurchasingPlanRelation();
                    appToMigrate.AnnualPurchasingPlanRelation.PreviousVersionsIds = new AggregationList();
                    createRelation = true;
                }

                using (BusinessTransaction bt = new BusinessTransaction(typeof(AnnualPurchasingPlanSupplier).FullName,
                    applicationInfo: new ApplicationInfo { ClientApplicationName = ApplicationNamesEnum.Community, ClientApplicationDateTime = DateTime.Now },
                          sessionInfo: new SessionInfo { ResponsibleUser = "SYSTEM", LoggedCompanyCode = "Fenlalio", CultureCode = CultureInfo.CurrentCulture.Name },
                          processInfo: new ProcessInfo()))
                {
                    foreach (var app in yearCompany)
                    {
                        if (app.Id != appToMigrate.Id)
                        {
                            Writeline("Deprecate: " + app.UniqueIdentifier + " YEAR: " + app.Year + " COMPANY: " + app.APPCreateCompanyCode + " ID: " + app.Id);
                            app.BaseState = AlneDex.Entities.Marketplace.App.AppStateEnum.Deprecated;
                            app.State = AlneDex.Entities.Marketplace.App.AppStateEnum.Deprecated.ToString();
                            app.Persist();
                            appToMigrate.AnnualPurchasingPlanRelation.PreviousVersionsIds.Add(app.Id);
                        }
                    }

                    //Persist master: a new relation, or previous versions added to its relation
                    if (createRelation || yearCompany.Count() > 1)
                    {
                        Writeline("Persist Master");
                        appToMigrate.Persist();
                    }
                }
            }

            Writeline("Process //Clonning / Draft / Approval / Importing - Create Relation");
            foreach (var yearCompany in appAll.GroupBy(x => new
            {
                x.APPCreateCompanyCode,
                x.Year
            }))
            {
                AnnualPurchasingPlan appToMigrate = yearCompany.OrderByDescending(x => x.Id).FirstOrDefault();
                Writeline("PAA: " + appToMigrate.UniqueIdentifier + " YEAR: " + appToMigrate.Year + " COMPANY: " + appToMigrate.APPCreateCompanyCode + " ID: " + appToMigrate.Id + " State: " + appToMigrate.State);
                // The newest plan must be in Clonning, Draft, Approval, Importing or
                // AwaitingApproval; a group led by any other state is skipped entirely.
                if (appToMigrate.BaseState != AlneDex.Entities.Marketplace.App.AppStateEnum.Clonning && appToMigrate.BaseState != AlneDex.Entities.Marketplace.App.AppStateEnum.Draft && appToMigrate.BaseState != AlneDex.Entities.Marketplace.App.AppStateEnum.Approval && appToMigrate.BaseState != AlneDex.Entities.Marketplace.App.AppStateEnum.Importing && appToMigrate.BaseState != AlneDex.Entities.Marketplace.App.AppStateEnum.AwaitingApproval)
                {
                    continue;
                }

                var createRelation = false;
                //Fix appToMigrate | Relation
                if (appToMigrate.AnnualPurchasingPlanRelation == null)
                {
                    appToMigrate.AnnualPurchasingPlanRelation = new AnnualPurchasingPlanRelation();
                    appToMigrate.AnnualPurchasingPlanRelation.PreviousVersionsIds = new AggregationList();
                    createRelation = true;
                }

                using (BusinessTransaction bt = new BusinessTransaction(typeof(AnnualPurchasingPlanSupplier).FullName,
                    applicationInfo: new ApplicationInfo { ClientApplicationName = ApplicationNamesEnum.Community, ClientApplicationDateTime = DateTime.Now },
                          sessionInfo: new SessionInfo { ResponsibleUser = "SYSTEM", LoggedCompanyCode = "Fenlalio", CultureCode = CultureInfo.CurrentCulture.Name },
                          processInfo: new ProcessInfo()))
                {
                    if (appToMigrate.AnnualPurchasingPlanRelation != null)
                    {
                        // Only plans created more than 15 days before now get their categorization
                        // rebuilt, whether or not the relation already existed. A plan created 20
                        // days ago qualifies; one created 10 days ago does not.
                        if (appToMigrate.APPCreateDate < DateTime.Now.AddDays(-15))
                        {
                            appToMigrate.AnnualPurchasingPlanRelation.Category = new Categorization();
                            var cat = new Categorization();
                            cat.MetaModelUniqueName = "UNSPSC";
                            Writeline("Categorization UNSPSC");
                            // Items are collected only when the new categorization starts with no
                            // item list. The list is then filled from every category item of the
                            // plan's acquisitions and needs, skipping those that have no category.
                            if (cat.Items == null)
                            {
                                cat.Items = new EntityList<CategorizationItem>();

                                var NAs = AlneDex.Entities.Marketplace.App.AnnualPurchasingPlanNAGenerated.Repository.GetAcquisitionsAndNeedsByAPPId(appToMigrate.Id);
                                foreach (var na in NAs)
                                {
                                    if (na.Category != null)
                                    {
                                        foreach (var categorizationItem in na.Category.ToList())
                                        {
                                            Writeline("CategorizationItem: " + categorizationItem.CategoryRefDataCode);
                                            // Duplicates across acquisitions and needs are not
                                            // filtered out; each occurrence adds one clone.
                                            cat.Items.Add(categorizationItem.Clone());
                                        }
                                    }
                                }
                            }

                            // The categorization is saved first, then attached and the relation
                            // saved, which replaces any category the relation held before.
                            cat.Persist();
                            appToMigrate.AnnualPurchasingPlanRelation.Category = cat;
                            appToMigrate.AnnualPurchasingPlanRelation.Persist();
                        }
                    }
                    foreach (var app in yearCompany)
                    {
                        if (app.Id != appToMigrate.Id)
                        {
                            if (createRelation)
                            {
                                appToMigrate.AnnualPurchasingPlanRelation.PreviousVersionsIds.Add(app.Id);
                            }
                        }
                    }

                    if (createRelation)
                    {
                        Writeline("Persist AppToMigrate | Relation: " + createRelation);
                        appToMigrate.Persist();
                    }
                }
            }
        }

        /// <summary>
        /// Pages through all marketplace plan ids in windows of bulkSize, loads each page's plans
        /// and hands them to CreateAPPFiles, which does the per-plan work. Once every page has
        /// succeeded, the total time is logged and the whole shared log is written to
        /// MigrationResult.txt in the working directory.
        /// </summary>
        private static void MapNAFileIdMarketplace()
        {
            Stopwatch stopWatch = Stopwatch.StartNew();

            int StartIdx = 1;
            int EndIdx = bulkSize;
            int rows = 0;

            // The first request covers positions 1 through bulkSize, and the advance below
            // continues from there.
            var appsToMigrate = AnnualPurchasingPlanGenerated.Repository.GetAllAnnualPurchasingPlanIds(StartIdx, EndIdx);
            // A null or empty first page skips the loop; later pages are controlled only by
            // HasMoreEntities of the previous result.
            var loadData = appsToMigrate != null && appsToMigrate.Count > 0;
            Writeline("LoadData: " + loadData);
            while (loadData)
            {
                Stopwatch pageStopWatch = Stopwatch.StartNew();
                Writeline("StartIdx: " + StartIdx + " EndIdx: " + EndIdx + " | HasMoreEntities: " + appsToMigrate.HasMoreEntities);

                // Only ids come from the paged query; the full plans are then loaded in one call
                // for that id list.
                var appAll = AnnualPurchasingPlanGenerated.Repository.GetByIds(new EntityIdListDataRecord(appsToMigrate.Select(x => x.Id)));
                CreateAPPFiles(appAll);

                // When HasMoreEntities is false, the next window is not requested and the loop
                // ends after this page's log lines.
                loadData = appsToMigrate.HasMoreEntities;
                // rows counts the ids the paged query returned, including plans that
                // CreateAPPFiles skips because they already have file ids.
                rows += appsToMigrate.Count;

                if (appsToMigrate.HasMoreEntities)
                {
                    // Both bounds advance by the configured bulk size; with bulkSize=500 the
                    // windows are 1..500, 501..1000, ...
                    StartIdx += bulkSize; //preparation for next interaction (iteration)
                    EndIdx += bulkSize;
                    appsToMigrate = AnnualPurchasingPlanGenerated.Repository.GetAllAnnualPurchasingPlanIds(StartIdx, EndIdx);
                }
                pageStopWatch.Stop();

                Writeline("Rows: " + rows + " Elapsed Time: " + pageStopWatch.ElapsedMilliseconds + "ms");
                Writeline("");
            }

            stopWatch.Stop();
            Writeline("Rows: " + rows + " Elapsed Time: " + stopWatch.ElapsedMilliseconds + "ms");
            Writeline("End");

            // File.WriteAllText replaces any earlier MigrationResult.txt. Because the log is never
            // cleared, a second run in the same session writes the messages of both runs.
            File.WriteAllText("MigrationResult.txt", migrationLog.ToString());

        }

        /// <summary>
        /// Handles one page of plans. For each plan without an acquisitions file id, it exports
        /// both XML files, saves the ids on the plan and queues the matching supplier plan with the
        /// same ids. After the loop, all queued supplier plans are saved in one service call. Plans
        /// that already have an acquisitions file id are skipped, so a rerun resumes where an
        /// earlier run stopped.
        /// </summary>
        private static void CreateAPPFiles(EntityList<AnnualPurchasingPlan> appAll)
        {
            // Collects the supplier plan contracts that are saved together after the loop.
            CustomListDataContract<AnnualPurchasingPlanSupplierDataContract> appDataContract = new CustomListDataContract<AnnualPurchasingPlanSupplierDataContract>();

            // Counts of exported acquisitions and needs per plan, keyed by UniqueIdentifier; Add
            // throws if two plans in one page share that identifier.
            Dictionary<string, int> acquisitionsAffected = new Dictionary<string, int>();
            Dictionary<string, int> needsAffected = new Dictionary<string, int>();

            EntityList<AnnualPurchasingPlan> appAffected = new EntityList<AnnualPurchasingPlan>();
            using (BusinessTransaction bt = new BusinessTransaction(typeof(AnnualPurchasingPlanSupplier).FullName,
                                                                           applicationInfo: new ApplicationInfo { ClientApplicationName = ApplicationNamesEnum.Community, ClientApplicationDateTime = DateTime.Now },
                                                                           sessionInfo: new SessionInfo { ResponsibleUser = "SYSTEM", LoggedCompanyCode = "Fenlalio", CultureCode = CultureInfo.CurrentCulture.Name },
                                                                           processInfo: new ProcessInfo()))
            {
                foreach (var app in appAll)
                {
                    // The acquisitions id alone decides the skip; the needs id is not checked.
                    if (!string.IsNullOrEmpty(app.AcquisitionsFileId))
                    {
                        Writeline("Escape | Year: " + app.Year + " Version: " + app.APPVersionNumber + " Id: " + app.Id);
                    }
                    else
                    {
                        Writeline("Get APP Supplier | Year: " + app.Year + " Version: " + app.APPVersionNumber + " Id: " + app.Id);
                        int appAcquisitionsAffected = 0;
                        int appNeedsAffected = 0;

                        // Both exports run before the plan is saved, so a failure in either leaves
                        // this plan unsaved. Plans saved earlier in the page keep their ids,
                        // because the rollback in the catch below covers only the supplier save
                        // stage.
                        app.AcquisitionsFileId = SerializeAcquistionsXml(app, ref appAcquisitionsAffected);
                        app.NeedsFileId = SerializeNeedsXml(app, ref appNeedsAffected);
                        app.Persist();
                        // This list drives the supplier save, the per-plan summary and the
                        // rollback below.
                        appAffected.AddIfNew(app);
                        acquisitionsAffected.Add(app.UniqueIdentifier, appAcquisitionsAffected);
                        needsAffected.Add(app.UniqueIdentifier, appNeedsAffected);

                        //Get supplier PAA and Update fileid on them
                        using (AppServiceClient appServiceClient = new AppServiceClient())
                        {
                            // The supplier plan is looked up by the plan's year and version
                            // number, within the same business transaction. Only the first
                            // returned item is updated.
                            GetAnnualPurchasingPlanSupplierByYearAndAPPVersionNumberRequestMessage message =
                                new GetAnnualPurchasingPlanSupplierByYearAndAPPVersionNumberRequestMessage(bt);
                            GetAnnualPurchasingPlanSupplierByYearAndAPPVersionNumberResponseMessage responseMessage =
                                new GetAnnualPurchasingPlanSupplierByYearAndAPPVersionNumberResponseMessage();

                            message.Year = app.Year;
                            message.APPVersionNumber = app.APPVersionNumber;

                            responseMessage = appServiceClient.GetAnnualPurchasingPlanSupplierByYearAndAPPVersionNumber(message);
                            // A null response, a null result or an empty result leaves no supplier
                            // plan queued, while the main plan keeps its new file ids.
                            if (responseMessage != null && responseMessage.QueryResult != null && responseMessage.QueryResult.Count > 0)
                            {
                                var paaDataContract = responseMessage.QueryResult.Items.FirstOrDefault();
                                if (paaDataContract != null)
                                {
                                    paaDataContract.AcquisitionsFileId = app.AcquisitionsFileId;
                                    paaDataContract.NeedsFileId = app.NeedsFileId;
                                    appDataContract.Add(paaDataContract);
                                }
                            }
                        }
                        Writeline("");
                    }
                }
                Writeline("Save Annual Purchasing Plans count: " + appDataContract.Count);
                // The save is attempted whenever at least one plan was exported, even if no
                // supplier plan was matched.
                if (appAffected != null && appAffected.Count > 0)
                {
                    try
                    {
                        // The supplier save runs in an ambient transaction that is completed only
                        // when the service reports success; otherwise it rolls back when the scope
                        // is disposed and the failure goes to the catch below.
                        using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, BaseEntity.DefaultTransactionOptions))
                        {
                            // TransactionScopeOption.Required joins an ambient transaction if one
                            // exists and otherwise starts a new one, using the options BaseEntity
                            // supplies.
                            SaveAnnualPurchasingPlanSuppliersResponseMessage responseMessage = new SaveAnnualPurchasingPlanSuppliersResponseMessage();
                            using (AppServiceClient appServiceClient = new AppServiceClient())
                            {
                                SaveAnnualPurchasingPlanSuppliersRequestMessage message = new SaveAnnualPurchasingPlanSuppliersRequestMessage(bt);
                                message.APPs = appDataContract;
                                responseMessage = appServiceClient.SaveAnnualPurchasingPlanSuppliers(message);
                            }
                            //Unitary: Commit transaction if Save is OK.
                            if (responseMessage != null && responseMessage.Success)
                            {
                                transactionScope.Complete();
                            }
                            else
                            {
                                throw new Exception("SaveAnnualPurchasingPlanSuppliers failed");
                            }
                        }

                        Writeline("PAA affected:");
                        // Prints, for each plan of the page, the acquisition and need counts
                        // gathered during export.
                        foreach (var app in appAffected)
                        {
                            Writeline("\t" + app.UniqueIdentifier + ":\tAcquisitions(" + acquisitionsAffected[app.UniqueIdentifier] + ")\t- Needs(" + needsAffected[app.UniqueIdentifier] + ")");
                        }
                    }
                    catch (Exception ex)
                    {
                        //Clear the file ids on the supplier plans and on the plans if the save failed,
                        //so a rerun exports the plans again
                        SaveAnnualPurchasingPlanSuppliersResponseMessage responseMessage = new SaveAnnualPurchasingPlanSuppliersResponseMessage();
                        using (AppServiceClient appServiceClient = new AppServiceClient())
                        {
                            for (int idx = 0; idx < appDataContract.Count; idx++)
                            {
                                appDataContract.Items[idx].AcquisitionsFileId = null;
                                appDataContract.Items[idx].NeedsFileId = null;
                            }
                            SaveAnnualPurchasingPlanSuppliersRequestMessage message = new SaveAnnualPurchasingPlanSuppliersRequestMessage(bt);
                            message.APPs = appDataContract;
                            appServiceClient.SaveAnnualPurchasingPlanSuppliers(message);
                        }
                        foreach (var app in appAffected)
                        {
                            app.AcquisitionsFileId = null;
                            app.NeedsFileId = null;
                            app.Persist();
                        }
                        // The exception is rethrown after the clearing, so Options prints it and
                        // MapNAFileIdMarketplace stops without writing its result file.
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Streams all acquisitions of one plan into an XML document rooted at Acquisitions, with
        /// one Acquisition element per row. The document is stored in the archive under
        /// "&lt;UniqueIdentifier&gt;_Acquisitions" and the archive file id is returned. The ref
        /// argument receives the number of rows fetched.
        /// </summary>
        private static string SerializeAcquistionsXml(AnnualPurchasingPlan app, ref int acquisitionsAffecteds)
        {
            ClientArchive clientArchive = new ClientArchive();
            string xmlToStore = string.Empty;
            XmlWriterSettings settings = new XmlWriterSettings() { Encoding = new UTF8Encoding() };
            Encoding encoding = settings.Encoding;
            // Reset before paging, so the caller's value reflects only this plan.
            acquisitionsAffecteds = 0;
            int maxNumberOfLineForDbRetrieval;
            if (!Int32.TryParse(System.Configuration.ConfigurationManager.AppSettings["MaxNumberOfLinesToRetrieveFromDBExcelExport"], out maxNumberOfLineForDbRetrieval))
            {
                Writeline("MaxNumberOfLinesToRetrieveFromDBExcelExport has to be defined in configuration files");
                throw new Exception("MaxNumberOfLinesToRetrieveFromDBExcelExport has to be defined in configuration files");
            }
            // Windows here are twice the configured size. With a setting of 500, the windows are
            // 1..1001, then 1002..2001, then 2002..3001, so only the first spans one extra index.
            maxNumberOfLineForDbRetrieval *= 2;

            long StartIdx = 1;
            long EndIdx = StartIdx + maxNumberOfLineForDbRetrieval;

            // The first window is always requested, so a plan with no acquisitions still yields an
            // empty Acquisitions root and a stored file.
            bool loadData = true;

            using (var memoryStream = new MemoryStream())
            {
                // XmlWriter's default settings leave the memory stream open when the writer is
                // disposed, so the stream can be rewound and read afterwards. Disposing the writer
                // also flushes the closing tags into it.
                using (var writer = XmlWriter.Create(memoryStream, settings))
                {
                    writer.WriteStartElement("Acquisitions");

                    while (loadData)
                    {
                        var acquisitions = AnnualPurchasingPlanNAGenerated.Repository.GetAcquisitionsMigrationByAPPId(app.Id, StartIdx, EndIdx);
                        Writeline("GetAcquisitionsMigrationByAPPId - strIdx: " + StartIdx + " endIdx: " + EndIdx + " | HasMoreEntities: " + acquisitions.HasMoreEntities);
                        acquisitionsAffecteds += acquisitions.Count();
                        loadData = acquisitions.HasMoreEntities;
                        foreach (var na in acquisitions)
                        {
                            try
                            {
                                writer.WriteStartElement("Acquisition");
                                writer.WriteElementString("Categories", na.Categories);
                                // NUL characters are removed because XmlWriter rejects them as
                                // invalid XML characters by default; a null or empty description
                                // becomes an empty element.
                                writer.WriteElementString("Description", string.IsNullOrEmpty(na.Description) ? "" : na.Description.Replace("\0", ""));
                                // Optional dates, numbers and codes are written only when present,
                                // using ToString with the current culture, so their text depends
                                // on the machine's culture settings.
                                if (na.ExpectedBeginDate.HasValue)
                                {
                                    writer.WriteElementString("ExpectedBeginDate", na.ExpectedBeginDate.ToString());
                                }
                                if (na.ExpectedDueDateReceivingReplies.HasValue)
                                {
                                    writer.WriteElementString("ExpectedDueDateReceivingReplies", na.ExpectedDueDateReceivingReplies.ToString());
                                }
                                if (na.ExpectedDuration.HasValue)
                                {
                                    writer.WriteElementString("ExpectedDuration", na.ExpectedDuration.ToString());
                                }
                                if (na.ExpectedDurationUnit.HasValue)
                                {
                                    writer.WriteElementString("ExpectedDurationUnit", na.ExpectedDurationUnit.ToString());
                                }
                                if (na.BudgetOrigin.HasValue)
                                {
                                    writer.WriteElementString("BudgetOrigin", na.BudgetOrigin.ToString());
                                }
                                if (na.ExpectedTotalValue.HasValue)
                                {
                                    writer.WriteElementString("ExpectedTotalValue", na.ExpectedTotalValue.ToString());
                                }
                                if (na.ExpectedValueActualBudget.HasValue)
                                {
                                    writer.WriteElementString("ExpectedValueActualBudget", na.ExpectedValueActualBudget.ToString());
                                }

                                // Nullable flags are always written, as "1" for true and "0" for
                                // both false and null.
                                writer.WriteElementString("FutureBudgetRequired", (na.FutureBudgetRequired.HasValue && na.FutureBudgetRequired.Value) ? "1" : "0");
                                if (na.FutureBudgetState.HasValue)
                                {
                                    writer.WriteElementString("FutureBudgetState", na.FutureBudgetState.ToString());
                                }

                                writer.WriteElementString("ContactName", na.ContactName);
                                writer.WriteElementString("ContactPhone", na.ContactPhone);
                                writer.WriteElementString("ContactEmail", na.ContactEmail);
                                writer.WriteElementString("LocationCode", na.LocationCode);
                                writer.WriteElementString("SubProcedureTypeCode", na.SubProcedureTypeCode);
                                writer.WriteElementString("PPCUniqueName", na.PPCUniqueName);
                                writer.WriteElementString("OpName", na.OpName);
                                writer.WriteElementString("OpReference", na.Reference);
                                writer.WriteElementString("UniqueIdentifier", na.UniqueIdentifier);
                                writer.WriteElementString("Imported", (na.Imported.HasValue && na.Imported.Value) ? "1" : "0");
                                writer.WriteElementString("SeleccionAbreviadaAcuerdoMarco", (na.SeleccionAbreviadaAcuerdoMarco.HasValue && na.SeleccionAbreviadaAcuerdoMarco.Value) ? "1" : "0");

                                writer.WriteEndElement();
                            }
                            catch (Exception e)
                            {
                                // A failing row is reported by its acquisition id along with the
                                // stack trace, and the exception ends the whole export for this
                                // plan.
                                Writeline("Current Line: " + na.AcquisitionId);
                                Writeline("StackTrace:" + e.StackTrace);
                                throw e;
                            }
                        }

                        // The window advances even after the last page; the new values go unused
                        // then, because loadData is already false.
                        StartIdx = EndIdx + 1;
                        EndIdx += maxNumberOfLineForDbRetrieval;
                    }
                    writer.WriteEndElement();
                }
                // The reader uses the same encoding. new UTF8Encoding() writes no byte order mark,
                // so the text read back starts directly with the XML.
                using (StreamReader sr = new StreamReader(memoryStream, encoding, detectEncodingFromByteOrderMarks: true))
                {
                    // The reader does not read when it is constructed, so this seek still takes
                    // effect before ReadToEnd.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    xmlToStore = sr.ReadToEnd();
                }
            }

            string filename = string.Format("{0}_Acquisitions", app.UniqueIdentifier);

            // The XML string is turned back into bytes with the same encoding before it is stored.
            // A null or empty id from the archive counts as a failure and throws, which leaves the
            // plan unsaved in CreateAPPFiles.
            string fileId = clientArchive.StorePublicFileFromByteArr(filename, xmlToStore.ToByteArray(encoding));
            if (String.IsNullOrEmpty(fileId))
            {
                Writeline(string.Format("Acquisitions - StorePublicFileFromByteArr failed on Serialize Acquistions. Filename: {0}", filename));
                throw new Exception(string.Format("Acquisitions - StorePublicFileFromByteArr failed on Serialize Acquistions. Filename: {0}", filename));
            }
            else
            {
                Writeline(string.Format("Acquisitions - StorePublicFileFromByteArr: {0}", fileId));
                return fileId;
            }
        }

        /// <summary>
        /// Follows the same paging, encoding and storage steps as SerializeAcquistionsXml, but for
        /// the plan's needs. The root is Needs, with one Need element per row and fewer fields per
        /// row, stored as "&lt;UniqueIdentifier&gt;_Needs".
        /// </summary>
        private static string SerializeNeedsXml(AnnualPurchasingPlan app, ref int needsAffecteds)
        {
            ClientArchive clientArchive = new ClientArchive();
            string xmlToStore = string.Empty;
            XmlWriterSettings settings = new XmlWriterSettings() { Encoding = new UTF8Encoding() };
            Encoding encoding = settings.Encoding;
            needsAffecteds = 0;
            int maxNumberOfLineForDbRetrieval;
            if (!Int32.TryParse(System.Configuration.ConfigurationManager.AppSettings["MaxNumberOfLinesToRetrieveFromDBExcelExport"], out maxNumberOfLineForDbRetrieval))
            {
                Writeline("MaxNumberOfLinesToRetrieveFromDBExcelExport has to be defined in configuration files");
                throw new Exception("MaxNumberOfLinesToRetrieveFromDBExcelExport has to be defined in configuration files");
            }
            // The window size is doubled as in the acquisitions export, so both exports page over
            // the same ranges.
            maxNumberOfLineForDbRetrieval *= 2;

            long StartIdx = 1;
            long EndIdx = StartIdx + maxNumberOfLineForDbRetrieval;

            bool loadData = true;

            using (var memoryStream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(memoryStream, settings))
                {
                    writer.WriteStartElement("Needs");

                    while (loadData)
                    {
                        var needs = AnnualPurchasingPlanNAGenerated.Repository.GetNeedsMigrationByAPPId(app.Id, StartIdx, EndIdx);
                        Writeline("GetNeedsMigrationByAPPId - strIdx: " + StartIdx + " endIdx: " + EndIdx + " | HasMoreEntities: " + needs.HasMoreEntities);
                        needsAffecteds += needs.Count();
                        loadData = needs.HasMoreEntities;

                        foreach (var na in needs)
                        {
                            try
                            {
                                writer.WriteStartElement("Need");
                                writer.WriteElementString("Categories", na.Categories);
                                writer.WriteElementString("Description", string.IsNullOrEmpty(na.Description) ? "" : na.Description.Replace("\0", ""));

                                writer.WriteElementString("ContactName", na.ContactName);
                                writer.WriteElementString("ContactPhone", na.ContactPhone);
                                writer.WriteElementString("ContactEmail", na.ContactEmail);
                                writer.WriteElementString("UniqueIdentifier", na.UniqueIdentifier);
                                // GetValueOrDefault maps null to false, which gives the same
                                // "1"/"0" rule as the acquisition flags.
                                writer.WriteElementString("Imported", na.Imported.GetValueOrDefault() ? "1" : "0");

                                writer.WriteEndElement();
                            }
                            catch (Exception e)
                            {
                                // Reports the failing need by its id before the exception ends
                                // this plan's export.
                                Writeline("Current Line: " + na.NeedId);
                                Writeline("StackTrace:" + e.StackTrace);
                                throw e;
                            }
                        }

                        StartIdx = EndIdx + 1;
                        EndIdx += maxNumberOfLineForDbRetrieval;
                    }
                    writer.WriteEndElement();
                }
                using (StreamReader sr = new StreamReader(memoryStream, encoding, detectEncodingFromByteOrderMarks: true))
                {
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    xmlToStore = sr.ReadToEnd();
                }
            }

            string filename = string.Format("{0}_Needs", app.UniqueIdentifier);
            string fileId = clientArchive.StorePublicFileFromByteArr(filename, xmlToStore.ToByteArray(encoding));
            if (String.IsNullOrEmpty(fileId))
            {
                Writeline(string.Format("Needs - StorePublicFileFromByteArr failed on Serialize Needs. Filename: {0}", filename));
                throw new Exception(string.Format("Needs - StorePublicFileFromByteArr failed on Serialize Needs. Filename: {0}", filename));
            }
            else
            {
                Writeline(string.Format("Needs - StorePublicFileFromByteArr: {0}", fileId));
                return fileId;
            }
        }

        /// <summary>
        /// Sends every message to both the console and the shared log buffer. MigrationResult.txt
        /// therefore repeats what was shown on screen, including lines written by options 2 and 3
        /// earlier in the same process.
        /// </summary>
        private static void Writeline(string text)
        {
            Console.WriteLine(text);
            migrationLog.AppendLine(text);
        }

    }
}
