/*
 * Registers the garage endpoints by handing the same route builder to each garage group's static
 * Map method in turn, then returns that builder. Nothing else is shared between the groups: the
 * builder is the only value passed, so each group adds its routes to it directly. If the caller
 * passes a route group, every garage route inherits that group's prefix and settings.
 */
using Microsoft.AspNetCore.Routing;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Api;

public static class GarageApi
{
    /// <summary>Maps the garage routes.</summary>
    public static IEndpointRouteBuilder MapTalroriaGarage(this IEndpointRouteBuilder api)
    {
        // Each call below is a plain static call with the builder as its only argument. Adding a
        // new garage group means adding one more line in this form.
        GarageVehiclesApi.Map(api);
        GarageLookupApi.Map(api);
        GarageTypeaheadApi.Map(api);
        GarageSearchApi.Map(api);
        GarageCompanyTaxApi.Map(api);
        GarageVehicleFullHistoryApi.Map(api);
        GarageVehicleHistoryApi.Map(api);
        GarageVehicleFileApi.Map(api);
        GarageEstimatesApi.Map(api);
        GarageBillingApi.Map(api);
        GarageReleaseApi.Map(api);
        GarageChecklistTemplatesApi.Map(api);
        GarageChecklistsApi.Map(api);
        GarageCustomerFileApi.Map(api);
        GarageCustomerContactsApi.Map(api);
        GaragePartyIdsApi.Map(api);
        GarageHistoryApi.Map(api);
        GarageJobsApi.Map(api);
        GarageInsuranceApi.Map(api);
        GarageWorkshopApi.Map(api);
        GarageReportsApi.Map(api);
        GarageDashboardApi.Map(api);
        GarageDashboardsApi.Map(api);
        GarageQuickInvoiceApi.Map(api);
        GarageJobDocumentsApi.Map(api);
        GarageMaterialsApi.Map(api);
        GarageJobCostApi.Map(api);
        GarageLineManualCostApi.Map(api);
        GarageImportApi.Map(api);
        GarageComplaintsApi.Map(api);
        GarageSetupApi.Map(api);
        GarageCreditNoteApi.Map(api);
        GarageComebackApi.Map(api);
        GarageModulesApi.Map(api);
        GarageStockSettingsApi.Map(api);
        GarageCustomerTermsApi.Map(api);
        GarageFleetApi.Map(api);
        GarageCustomersApi.Map(api);
        // Some groups from here on have names without the Api suffix, but they are still mapped
        // through the same Map(api) call.
        GarageApprovalProof.Map(api);
        GarageApprovalLinks.Map(api);
        MasterActive.Map(api);
        GarageVehicleCatalogue.Map(api);
        GarageBookingsApi.Map(api);
        GarageRemindersApi.Map(api);
        GarageDayCloseApi.Map(api);
        GarageCardSettlementApi.Map(api);
        GaragePrintApi.Map(api);
        GarageNextServiceApi.Map(api);
        GaragePrintProfileApi.Map(api);
        GaragePrintSettingsApi.Map(api);
        GarageDayCloseSettingsApi.Map(api);
        GarageDailyDigestApi.Map(api);
        GarageDailyReportApi.Map(api);
        GarageStarterCatalogue.Map(api);
        GarageEstimateRevise.Map(api);
        GarageCounterItemsApi.Map(api);
        GarageConsumablesApi.Map(api);
        GarageShopSuppliesApi.Map(api);
        GarageLineCancelApi.Map(api);
        GarageEstimateFirstApi.Map(api);
        GarageEstimateTextApi.Map(api);
        GarageStageInvoiceApi.Map(api);
        GarageLinePayerApi.Map(api);
        GarageExtraDraft.Map(api);
        GarageGateApi.Map(api);
        GarageOwnerDocsApi.Map(api);
        GarageAttendanceApi.Map(api);
        GarageWhatsAppCrm.Map(api);
        GarageWorkshopProfile.Map(api);
        // Returns the same builder instance, not a new one, so chained calls add to the same
        // routes.
        return api;
    }
}
