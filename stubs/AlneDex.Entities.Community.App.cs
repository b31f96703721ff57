// Stand-in for the product's supplier plan entities and their repository, over the XML store
// (Fenlalio.CommonLibrary.DataAccessLayer.EntityStore). A supplier plan keeps its relation, and a
// relation its Category, by id; each is loaded on first use and persisted before its owner.
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.DataAccessLayer;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Entities.Community.App
{
    public enum AppStateEnum
    {
        Clonning,
        Approval,
        Published,
        Deprecated
    }

    public class AnnualPurchasingPlanSupplier : AnnualPurchasingPlanSupplierGenerated
    {
    }

    public class AnnualPurchasingPlanSupplierGenerated : BaseEntity
    {
        private AnnualPurchasingPlanRelationSupplier relation;

        public string UniqueIdentifier { get; set; }
        public int Year { get; set; }
        public int APPVersionNumber { get; set; }
        public string APPCreateCompanyCode { get; set; }
        public AppStateEnum BaseState { get; set; }
        public string State { get; set; }
        public string AcquisitionsFileId { get; set; }
        public string NeedsFileId { get; set; }
        public long? AnnualPurchasingPlanRelationSupplierId { get; set; }

        [XmlIgnore]
        public AnnualPurchasingPlanRelationSupplier AnnualPurchasingPlanRelationSupplier
        {
            get { return Load(ref relation, AnnualPurchasingPlanRelationSupplierId); }
            set { relation = value; }
        }

        public override void Persist()
        {
            AnnualPurchasingPlanRelationSupplierId = PersistHeld(relation, AnnualPurchasingPlanRelationSupplierId);
            base.Persist();
        }

        public static class Repository
        {
            public static EntityList<AnnualPurchasingPlanSupplier> GetAll()
            {
                return EntityStore.GetAll<AnnualPurchasingPlanSupplier>();
            }
        }
    }

    /// <summary>The supplier plan's relation, of the marketplace relation's shape.</summary>
    public class AnnualPurchasingPlanRelationSupplier : AlneDex.Entities.Marketplace.App.AnnualPurchasingPlanRelation
    {
    }
}
