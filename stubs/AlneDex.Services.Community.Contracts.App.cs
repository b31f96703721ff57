// Stand-in for the Community app service client: it answers in process from the XML store
// (Fenlalio.CommonLibrary.DataAccessLayer.EntityStore) instead of calling the service.
using System;
using System.Linq;
using AlneDex.Entities.Community.App;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.SOA;

namespace AlneDex.Services.Community.Contracts.App
{
    public class AnnualPurchasingPlanSupplierDataContract
    {
        public long Id { get; set; }
        public string AcquisitionsFileId { get; set; }
        public string NeedsFileId { get; set; }
    }

    public class GetAnnualPurchasingPlanSupplierByYearAndAPPVersionNumberRequestMessage
    {
        public GetAnnualPurchasingPlanSupplierByYearAndAPPVersionNumberRequestMessage(BusinessTransaction businessTransaction)
        {
        }

        public int Year { get; set; }
        public int APPVersionNumber { get; set; }
    }

    public class GetAnnualPurchasingPlanSupplierByYearAndAPPVersionNumberResponseMessage
    {
        public CustomListDataContract<AnnualPurchasingPlanSupplierDataContract> QueryResult { get; set; }
    }

    public class SaveAnnualPurchasingPlanSuppliersRequestMessage
    {
        public SaveAnnualPurchasingPlanSuppliersRequestMessage(BusinessTransaction businessTransaction)
        {
        }

        public CustomListDataContract<AnnualPurchasingPlanSupplierDataContract> APPs { get; set; }
    }

    public class SaveAnnualPurchasingPlanSuppliersResponseMessage
    {
        public bool Success { get; set; }
    }

    public class AppServiceClient : IDisposable
    {
        /// <summary>The supplier plans of that Year and APPVersionNumber, ordered by Id.</summary>
        public GetAnnualPurchasingPlanSupplierByYearAndAPPVersionNumberResponseMessage GetAnnualPurchasingPlanSupplierByYearAndAPPVersionNumber(GetAnnualPurchasingPlanSupplierByYearAndAPPVersionNumberRequestMessage request)
        {
            var result = new CustomListDataContract<AnnualPurchasingPlanSupplierDataContract>();
            foreach (var app in AnnualPurchasingPlanSupplierGenerated.Repository.GetAll().Where(x => x.Year == request.Year && x.APPVersionNumber == request.APPVersionNumber))
            {
                result.Add(new AnnualPurchasingPlanSupplierDataContract { Id = app.Id, AcquisitionsFileId = app.AcquisitionsFileId, NeedsFileId = app.NeedsFileId });
            }
            return new GetAnnualPurchasingPlanSupplierByYearAndAPPVersionNumberResponseMessage { QueryResult = result };
        }

        /// <summary>Writes each contract's file ids onto the supplier plan of its Id; Success when all were found.</summary>
        public SaveAnnualPurchasingPlanSuppliersResponseMessage SaveAnnualPurchasingPlanSuppliers(SaveAnnualPurchasingPlanSuppliersRequestMessage request)
        {
            var apps = AnnualPurchasingPlanSupplierGenerated.Repository.GetAll();
            var found = 0;
            foreach (var contract in request.APPs.Items)
            {
                var app = apps.FirstOrDefault(x => x.Id == contract.Id);
                if (app != null)
                {
                    app.AcquisitionsFileId = contract.AcquisitionsFileId;
                    app.NeedsFileId = contract.NeedsFileId;
                    app.Persist();
                    found++;
                }
            }
            return new SaveAnnualPurchasingPlanSuppliersResponseMessage { Success = found == request.APPs.Count };
        }

        public void Dispose()
        {
        }
    }
}
