// Stand-in for the product's marketplace plan entities and their repositories, over the XML store
// (Fenlalio.CommonLibrary.DataAccessLayer.EntityStore). A plan keeps its relation, and a relation
// its Category, by id; each is loaded on first use and persisted before its owner.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using AlneDex.CommonBusiness.Entities.Categories;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.DataAccessLayer;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Entities.Marketplace.App
{
    public enum AppStateEnum
    {
        Draft,
        Importing,
        AwaitingApproval,
        Approval,
        Clonning,
        Published,
        Deprecated
    }

    public class AnnualPurchasingPlan : AnnualPurchasingPlanGenerated
    {
    }

    public class AnnualPurchasingPlanGenerated : BaseEntity
    {
        private AnnualPurchasingPlanRelation relation;

        public string UniqueIdentifier { get; set; }
        public int Year { get; set; }
        public int APPVersionNumber { get; set; }
        public string APPCreateCompanyCode { get; set; }
        public DateTime APPCreateDate { get; set; }
        public AppStateEnum BaseState { get; set; }
        public string State { get; set; }
        public string AcquisitionsFileId { get; set; }
        public string NeedsFileId { get; set; }
        public long? AnnualPurchasingPlanRelationId { get; set; }

        [XmlIgnore]
        public AnnualPurchasingPlanRelation AnnualPurchasingPlanRelation
        {
            get { return Load(ref relation, AnnualPurchasingPlanRelationId); }
            set { relation = value; }
        }

        public override void Persist()
        {
            AnnualPurchasingPlanRelationId = PersistHeld(relation, AnnualPurchasingPlanRelationId);
            base.Persist();
        }

        public static class Repository
        {
            public static EntityList<AnnualPurchasingPlan> GetAll()
            {
                return EntityStore.GetAll<AnnualPurchasingPlan>();
            }

            public static EntityList<AnnualPurchasingPlan> GetAllAnnualPurchasingPlanIds(int startIdx, int endIdx)
            {
                return EntityStore.Page(GetAll(), startIdx, endIdx);
            }

            public static EntityList<AnnualPurchasingPlan> GetByIds(EntityIdListDataRecord ids)
            {
                return new EntityList<AnnualPurchasingPlan>(GetAll().Where(x => ids.Ids.Contains(x.Id)));
            }
        }
    }

    public class AnnualPurchasingPlanRelation : BaseEntity
    {
        private Categorization category;

        public AggregationList PreviousVersionsIds { get; set; }
        public long? CategoryId { get; set; }

        [XmlIgnore]
        public Categorization Category
        {
            get { return Load(ref category, CategoryId); }
            set { category = value; }
        }

        public override void Persist()
        {
            CategoryId = PersistHeld(category, CategoryId);
            base.Persist();
        }
    }

    /// <summary>One need (NeedId set) or one acquisition (AcquisitionId set) of the plan AnnualPurchasingPlanId.</summary>
    public class AnnualPurchasingPlanNA : AnnualPurchasingPlanNAGenerated
    {
    }

    public class AnnualPurchasingPlanNAGenerated : BaseEntity
    {
        public long AnnualPurchasingPlanId { get; set; }
        public long? AcquisitionId { get; set; }
        public long? NeedId { get; set; }
        public EntityList<CategorizationItem> Category { get; set; }

        /// <summary>The codes of the Category items, separated by ";".</summary>
        public string Categories
        {
            get { return Category == null ? null : string.Join(";", Category.Select(x => x.CategoryRefDataCode)); }
        }

        public string Description { get; set; }
        public DateTime? ExpectedBeginDate { get; set; }
        public DateTime? ExpectedDueDateReceivingReplies { get; set; }
        public int? ExpectedDuration { get; set; }
        public int? ExpectedDurationUnit { get; set; }
        public int? BudgetOrigin { get; set; }
        public decimal? ExpectedTotalValue { get; set; }
        public decimal? ExpectedValueActualBudget { get; set; }
        public bool? FutureBudgetRequired { get; set; }
        public int? FutureBudgetState { get; set; }
        public string ContactName { get; set; }
        public string ContactPhone { get; set; }
        public string ContactEmail { get; set; }
        public string LocationCode { get; set; }
        public string SubProcedureTypeCode { get; set; }
        public string PPCUniqueName { get; set; }
        public string OpName { get; set; }
        public string Reference { get; set; }
        public string UniqueIdentifier { get; set; }
        public bool? Imported { get; set; }
        public bool? SeleccionAbreviadaAcuerdoMarco { get; set; }

        public static class Repository
        {
            public static EntityList<AnnualPurchasingPlanNA> GetAcquisitionsMigrationByAPPId(long appId, long startIdx, long endIdx)
            {
                return EntityStore.Page(OfPlan(appId).Where(x => x.AcquisitionId.HasValue), startIdx, endIdx);
            }

            public static EntityList<AnnualPurchasingPlanNA> GetNeedsMigrationByAPPId(long appId, long startIdx, long endIdx)
            {
                return EntityStore.Page(OfPlan(appId).Where(x => x.NeedId.HasValue), startIdx, endIdx);
            }

            public static EntityList<AnnualPurchasingPlanNA> GetAcquisitionsAndNeedsByAPPId(long appId)
            {
                return new EntityList<AnnualPurchasingPlanNA>(OfPlan(appId));
            }

            private static IEnumerable<AnnualPurchasingPlanNA> OfPlan(long appId)
            {
                return EntityStore.GetAll<AnnualPurchasingPlanNA>().Where(x => x.AnnualPurchasingPlanId == appId);
            }
        }
    }
}
