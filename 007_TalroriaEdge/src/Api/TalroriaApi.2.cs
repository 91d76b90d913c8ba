/*
 * Registers the application's HTTP endpoints on one route group under the /api/v1 prefix. Each
 * route binds a path template and HTTP verb to a static handler method on one of the area classes.
 * The extension calls near the end add further routes to the same group. Templates that share a
 * prefix are told apart by verb, by literal segments and by the guid route constraint, so the
 * order of the calls does not decide which handler matches. The method returns the root builder,
 * so later mappings by the caller land outside the group.
 */
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Backup;
using Talroria.Edge.Configuration;
using Talroria.Edge.Database;
using Talroria.Edge.Domain;
using Talroria.Edge.Exceptions;
using Talroria.Edge.Media;
using Talroria.Edge.Relay;
using Talroria.Edge.Licensing;
using Talroria.Edge.Master;
using Talroria.Edge.Reports;
using Talroria.Edge.Security;
using Talroria.Edge.Serials;
using Talroria.Edge.Setup;
using Talroria.Edge.Sharing;
using Talroria.Edge.Sync;

namespace Talroria.Edge.Api;

/// <summary>
/// Holds a single extension method. The class keeps no state, so route registration depends only on
/// the builder passed in.
/// </summary>
public static class TalroriaApi
{
    /// <summary>
    /// Meant to run once during startup, while endpoints can still be added. Calling it twice would
    /// register every template twice, and the duplicate endpoints would make requests ambiguous.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaApi(this IEndpointRouteBuilder app)
    {
        // Every route mapped on this group, including those added by the MapTalroria extension
        // calls below, gets authorization, the security filters and the licence gate. A route
        // mapped on app instead of api would skip all three.
        var api = app
            .MapGroup("/api/v1")
            .RequireAuthorization()
            .AddTalroriaSecurityFilters()
            .AddLicenseReadOnlyGate();

        // GET and POST on "/items" share one path and are separated by verb. A request with any
        // other verb matches the path but no endpoint, and routing answers 405 rather than 404.
        api.MapGet("/items", ItemsApi.ListAsync);
        // The literal "masters" segment outranks the parameter in "/items/{id:guid}" under
        // endpoint-routing precedence. "masters" also fails the guid constraint, so it can never
        // reach GetAsync.
        api.MapGet("/items/masters", ItemsApi.MastersAsync);
        api.MapPost("/items/bulk-vat-code", ItemsApi.BulkVatCodeAsync);
        // {kind} has no constraint, so any single non-empty segment reaches CreateMasterAsync as a
        // string. Rejecting unknown kinds is left to the handler.
        api.MapPost("/items/masters/{kind}", ItemsApi.CreateMasterAsync);
        api.MapPut("/items/masters/{kind}/{id:guid}", ItemsApi.UpdateMasterAsync);
        // The guid constraint is checked before the handler is chosen. "/items/abc" therefore gets
        // 404 from routing and never runs GetAsync.
        api.MapGet("/items/{id:guid}", ItemsApi.GetAsync);
        api.MapPost("/items", ItemsApi.CreateAsync);
        api.MapPut("/items/{id:guid}", ItemsApi.UpdateAsync);
        api.MapGet("/items/{id:guid}/alternatives", ItemsApi.AlternativesAsync);
        api.MapGet("/parties", PartiesApi.ListAsync);
        api.MapPost("/parties", PartiesApi.CreateAsync);
        api.MapPut("/parties/{id:guid}", PartiesApi.UpdateAsync);
        // {code} is an unconstrained string segment, unlike the GUID ids used elsewhere. These
        // three party sub-resources are served by AccountingTransactionsApi, not PartiesApi.
        api.MapGet("/parties/{code}/open-items", AccountingTransactionsApi.OpenItemsAsync);
        api.MapGet("/parties/{code}/open-advances", AccountingTransactionsApi.OpenAdvancesAsync);
        api.MapGet("/parties/{code}/on-account", AccountingTransactionsApi.PartyOnAccountAsync);
        api.MapGet("/accounts", AccountsApi.ListAsync);
        // The petty-cash routes are grouped here by path, although they sit between account routes
        // in the call order. Order has no effect on matching.
        api.MapGet("/petty-cash/floats", PettyCashApi.FloatsAsync);
        api.MapGet("/petty-cash/counts", PettyCashApi.CountsAsync);
        api.MapPost("/petty-cash/cash-count", PettyCashApi.CashCountAsync);
        api.MapGet("/petty-cash/advances", PettyCashApi.AdvancesAsync);
        api.MapPost("/petty-cash/advances", PettyCashApi.IssueAdvanceAsync);
        // Settlement is addressed by the advance's GUID in the path. Both 67 and 68 are POSTs, but
        // their templates differ in segment count, so they never compete.
        api.MapPost("/petty-cash/advances/{id:guid}/settle", PettyCashApi.SettleAdvanceAsync);
        api.MapPost("/accounts", AccountsApi.CreateAsync);
        api.MapPut("/accounts/{id:guid}", AccountsApi.UpdateAsync);
        api.MapGet("/accounting/advances", AccountingTransactionsApi.ListAdvancesAsync);
        api.MapPost("/accounting/advances", AccountingTransactionsApi.PostAdvanceAsync);
        api.MapPost("/accounting/bank-entries", AccountingTransactionsApi.PostBankEntryAsync);
        api.MapPost("/accounting/inter-account-transfers", AccountingTransactionsApi.PostInterAccountTransferAsync);
        // GET on ".../open" and POST on the base path are separate endpoints. The literal "open"
        // segment needs no constraint because nothing else is mapped beneath this path.
        api.MapGet("/accounting/inter-account-transfers/open", AccountingTransactionsApi.OpenTransitsAsync);
        api.MapPost("/accounting/taxable-journals", AccountingTransactionsApi.PostTaxableJournalAsync);
        api.MapPost("/accounting/adjustments/settle", AccountingTransactionsApi.SettleAdjustmentAsync);
        api.MapGet("/accounting/opening-balances", OpeningBalancesApi.GetAsync);
        api.MapPost("/accounting/opening-balances/financial", OpeningBalancesApi.PostFinancialAsync);
        api.MapPost("/accounting/opening-balances/stock", OpeningBalancesApi.PostStockAsync);
        api.MapGet("/accounting/amortization/schedules", AmortizationApi.ListAsync);
        api.MapPost("/accounting/amortization/schedules", AmortizationApi.CreateAsync);
        api.MapGet("/accounting/amortization/due", AmortizationApi.DueAsync);
        api.MapPost("/accounting/amortization/post-due", AmortizationApi.PostDueAsync);
        // Cancel, suspend and resume share the template shape "schedules/{id:guid}/<action>". Each
        // is its own endpoint, and only the trailing literal selects the handler.
        api.MapPost("/accounting/amortization/schedules/{id:guid}/cancel", AmortizationApi.CancelAsync);
        api.MapPost("/accounting/amortization/schedules/{id:guid}/suspend", AmortizationApi.SuspendAsync);
        api.MapPost("/accounting/amortization/schedules/{id:guid}/resume", AmortizationApi.ResumeAsync);
        // Both {id} and {lineId} must parse as GUIDs. If either fails, the route does not match,
        // so the handler can rely on both values being present.
        api.MapPost("/accounting/amortization/schedules/{id:guid}/lines/{lineId:guid}/reverse", AmortizationApi.ReverseLineAsync);
        // The cipher settings use GET and PUT on one settings path. The decode and encode
        // operations below use POST under a separate "/label-cipher" prefix.
        api.MapGet("/settings/label-cipher", LabelCipherApi.GetAsync);
        api.MapPut("/settings/label-cipher", LabelCipherApi.SaveAsync);
        api.MapPost("/label-cipher/decode", LabelCipherApi.DecodeAsync);
        api.MapPost("/label-cipher/encode", LabelCipherApi.TestEncodeAsync);
        api.MapPost("/label-cipher/encode-items", LabelCipherApi.EncodeItemsAsync);
        api.MapGet("/accounting/bank-recon", AccountingTransactionsApi.ListBankReconAsync);
        api.MapPost("/accounting/bank-recon/clear", AccountingTransactionsApi.ClearBankReconAsync);
        api.MapPost("/accounting/bank-recon/unreconcile", AccountingTransactionsApi.UnreconcileBankAsync);
        api.MapGet("/tax-codes", TaxCodesApi.ListAsync);
        api.MapPost("/tax-codes", TaxCodesApi.CreateAsync);
        api.MapPut("/tax-codes/{id:guid}", TaxCodesApi.UpdateAsync);
        api.MapGet("/settings/rcm-categories", RcmApi.ListCategoriesAsync);
        api.MapPost("/settings/rcm-categories", RcmApi.SaveCategoryAsync);
        api.MapGet("/rcm/declarations", RcmApi.ListDeclarationsAsync);
        api.MapPost("/rcm/declarations", RcmApi.SaveDeclarationAsync);
        api.MapPost("/rcm/evaluate", RcmApi.EvaluateAsync);
        api.MapGet("/warehouses", WarehousesApi.ListAsync);
        api.MapPost("/warehouses", WarehousesApi.CreateWarehouseAsync);
        api.MapPut("/warehouses/{id:guid}", WarehousesApi.UpdateWarehouseAsync);
        api.MapPost("/branches", WarehousesApi.CreateBranchAsync);
        api.MapPut("/branches/{id:guid}", WarehousesApi.UpdateBranchAsync);
        api.MapPost("/warehouses/racks", WarehousesApi.CreateRackAsync);
        api.MapPut("/warehouses/racks/{id:guid}", WarehousesApi.UpdateRackAsync);
        api.MapGet("/serials", SerialsApi.ListAsync);
        // IMEI replacement is exposed as a POST to a sub-collection of "/serials", not as a PUT on
        // a serial id.
        api.MapPost("/serials/imei-replacements", SerialsApi.ReplaceAsync);
        api.MapGet("/warranty-jobs", SerialsApi.ListWarrantyJobsAsync);
        api.MapPost("/warranty-jobs", SerialsApi.CreateWarrantyJobAsync);
        // Status changes on warranty jobs go through a POST to a "status" sub-path keyed by the
        // job GUID.
        api.MapPost("/warranty-jobs/{id:guid}/status", SerialsApi.UpdateWarrantyJobStatusAsync);
        api.MapGet("/inventory/transactions", InventoryTransactionsApi.ListAsync);
        api.MapGet("/inventory/stock", InventoryTransactionsApi.StockAsync);
        api.MapPost("/inventory/transfers", InventoryTransactionsApi.TransferAsync);
        // Receiving a transfer is a separate POST on the transfer's GUID, distinct from creating
        // it through the POST above.
        api.MapPost("/inventory/transfers/{id:guid}/receive", InventoryTransactionsApi.ReceiveTransferAsync);
        api.MapPost("/inventory/adjustments", InventoryTransactionsApi.AdjustmentAsync);
        api.MapPost("/inventory/reconciliation", InventoryTransactionsApi.ReconciliationAsync);
        api.MapGet("/inventory/bom", BomApi.ListAsync);
        api.MapPost("/inventory/bom", BomApi.UpsertAsync);
        // This is the only DELETE in the inventory area. A DELETE on "/inventory/bom" without an
        // id matches no endpoint.
        api.MapDelete("/inventory/bom/{id:guid}", BomApi.DeleteAsync);
        // The preview is a GET and the production run is a POST on the parent path. The two routes
        // are separated by both path and verb.
        api.MapGet("/inventory/production/preview", ProductionApi.PreviewAsync);
        api.MapPost("/inventory/production", ProductionApi.ProduceAsync);
        api.MapGet("/price-lists", PriceListsApi.ListAsync);
        api.MapPost("/price-lists", PriceListsApi.CreateListAsync);
        api.MapPut("/price-lists/{id:guid}", PriceListsApi.UpdateListAsync);
        api.MapPost("/price-lists/rates", PriceListsApi.UpsertRateAsync);
        // The literal "bulk" segment and the PUT "rates/{id:guid}" differ in verb. Even if they
        // shared one, "bulk" fails the guid constraint.
        api.MapPost("/price-lists/rates/bulk", PriceListsApi.BulkUpsertRatesAsync);
        api.MapPut("/price-lists/rates/{id:guid}", PriceListsApi.UpdateRateAsync);
        api.MapGet("/discount-rules", DiscountRulesApi.ListAsync);
        api.MapPost("/discount-rules", DiscountRulesApi.CreateAsync);
        api.MapPut("/discount-rules/{id:guid}", DiscountRulesApi.UpdateAsync);
        api.MapGet("/users", UsersApi.ListAsync);
        // The literal "permissions" outranks any parameter segment, and no GET "/users/{id}"
        // exists. This path therefore goes only to PermissionCatalogAsync.
        api.MapGet("/users/permissions", UsersApi.PermissionCatalogAsync);
        api.MapPost("/users", UsersApi.CreateUserAsync);
        api.MapPut("/users/{id:guid}", UsersApi.UpdateUserAsync);
        api.MapPost("/users/{id:guid}/unlock", UsersApi.UnlockUserAsync);
        // Role routes nest under "/users/roles". PUT "/users/roles/{id:guid}" has one more segment
        // than PUT "/users/{id:guid}", so the two never match the same request.
        api.MapPost("/users/roles", UsersApi.CreateRoleAsync);
        api.MapPut("/users/roles/{id:guid}", UsersApi.UpdateRoleAsync);
        api.MapGet("/employees", EmployeesApi.ListAsync);
        api.MapGet("/employees/compliance", EmployeesApi.ComplianceAsync);
        api.MapPost("/employees", EmployeesApi.CreateEmployeeAsync);
        api.MapPut("/employees/{id:guid}", EmployeesApi.UpdateEmployeeAsync);
        api.MapPost("/employees/departments", EmployeesApi.CreateDepartmentAsync);
        api.MapPut("/employees/departments/{id:guid}", EmployeesApi.UpdateDepartmentAsync);
        api.MapPost("/employees/designations", EmployeesApi.CreateDesignationAsync);
        api.MapPut("/employees/designations/{id:guid}", EmployeesApi.UpdateDesignationAsync);
        api.MapGet("/payroll/advances", PayrollApi.ListAdvancesAsync);
        api.MapPost("/payroll/advances", PayrollApi.PostAdvanceAsync);
        api.MapGet("/payroll/runs", PayrollApi.ListRunsAsync);
        api.MapPost("/payroll/runs/generate", PayrollApi.GenerateRunAsync);
        // Approve and pay are separate POST steps on a payroll run's GUID. Any rule on which must
        // come first is enforced by the handlers, not by routing.
        api.MapPost("/payroll/runs/{id:guid}/approve", PayrollApi.ApproveRunAsync);
        api.MapPost("/payroll/runs/{id:guid}/pay", PayrollApi.PayRunAsync);
        // WPS output for a run is a GET keyed by the run GUID.
        api.MapGet("/payroll/runs/{id:guid}/wps", PayrollApi.WpsAsync);
        api.MapGet("/settings/masters", SettingsMastersApi.ListAsync);
        // The literal "usage" segment sits beside POST "/settings/numbering" and PUT
        // "/settings/numbering/{id:guid}". All three differ in verb or segment count.
        api.MapGet("/settings/numbering/usage", SettingsMastersApi.NumberingUsageAsync);
        api.MapPost("/settings/numbering", SettingsMastersApi.CreateNumberingAsync);
        api.MapPut("/settings/numbering/{id:guid}", SettingsMastersApi.UpdateNumberingAsync);
        api.MapPost("/settings/fiscal-years", SettingsMastersApi.CreateFiscalYearAsync);
        api.MapPut("/settings/fiscal-years/{id:guid}", SettingsMastersApi.UpdateFiscalYearAsync);
        api.MapPost("/settings/payment-terms", SettingsMastersApi.CreatePaymentTermAsync);
        api.MapPut("/settings/payment-terms/{id:guid}", SettingsMastersApi.UpdatePaymentTermAsync);
        api.MapPost("/settings/cost-centers", SettingsMastersApi.CreateCostCenterAsync);
        api.MapPut("/settings/cost-centers/{id:guid}", SettingsMastersApi.UpdateCostCenterAsync);
        // Job and project centers live under "/settings" like their neighbours, but are served by
        // DimensionCentersApi instead of SettingsMastersApi.
        api.MapPost("/settings/job-centers", DimensionCentersApi.CreateJobCenterAsync);
        api.MapPut("/settings/job-centers/{id:guid}", DimensionCentersApi.UpdateJobCenterAsync);
        api.MapPost("/settings/project-centers", DimensionCentersApi.CreateProjectCenterAsync);
        api.MapPut("/settings/project-centers/{id:guid}", DimensionCentersApi.UpdateProjectCenterAsync);
        api.MapPost("/settings/territories", SettingsMastersApi.CreateTerritoryAsync);
        api.MapPut("/settings/territories/{id:guid}", SettingsMastersApi.UpdateTerritoryAsync);
        api.MapPost("/settings/bank-accounts", SettingsMastersApi.CreateBankAccountAsync);
        api.MapPut("/settings/bank-accounts/{id:guid}", SettingsMastersApi.UpdateBankAccountAsync);
        // Export is handled by BackupApi, while every other backup route goes to BackupRunsApi.
        api.MapGet("/settings/backup/export", BackupApi.ExportAsync);
        api.MapGet("/settings/backup", BackupRunsApi.StatusAsync);
        api.MapPost("/settings/backup/runs", BackupRunsApi.RunAsync);
        api.MapPost("/settings/backup/import", BackupRunsApi.ImportAsync);
        api.MapPost("/settings/backup/upload", BackupRunsApi.UploadAsync);
        api.MapGet("/settings/backup/runs/{id:guid}/download", BackupRunsApi.DownloadAsync);
        api.MapPost("/settings/backup/runs/{id:guid}/verify", BackupRunsApi.VerifyAsync);
        api.MapPost("/settings/backup/runs/{id:guid}/restore", BackupRunsApi.RestoreAsync);
        // A restore can start from this body-driven POST or from the per-run POST
        // "runs/{id:guid}/restore". Both endpoints are live at the same time.
        api.MapPost("/settings/backup/restore", BackupRunsApi.RestoreStartAsync);
        // The literal "latest" outranks "{id:guid}" at the same position, and it would fail the
        // constraint anyway. It therefore always reaches RestoreLatest.
        api.MapGet("/settings/backup/restore/latest", BackupRunsApi.RestoreLatest);
        api.MapGet("/settings/backup/restore/{id:guid}", BackupRunsApi.RestoreStatus);
        api.MapPost("/settings/backup/restore/{id:guid}/cancel", BackupRunsApi.RestoreCancel);
        api.MapGet("/settings/backup/schedule", BackupRunsApi.GetSchedule);
        api.MapPut("/settings/backup/schedule", BackupRunsApi.SetSchedule);
        // The dismiss action has a deep literal path of its own under the schedule routes, so it
        // never clashes with GET or PUT on "schedule".
        api.MapPost("/settings/backup/schedule/offsite-prompt/dismiss", BackupRunsApi.DismissOffsitePrompt);
        api.MapGet("/settings/backup/cloud", BackupRunsApi.CloudStatus);
        api.MapPut("/settings/backup/cloud", BackupRunsApi.CloudSaveAsync);
        api.MapPost("/settings/backup/cloud/probe", BackupRunsApi.CloudProbeAsync);
        api.MapGet("/settings/backup/files", BackupRunsApi.DiscoveredFilesAsync);
        // Routes added by these two calls take the "/api/v1" prefix from the group. If one of them
        // reuses a template and verb mapped here, requests to it become ambiguous.
        api.MapTalroriaAppSettings();
        api.MapTalroriaUpdate();
        api.MapGet("/company/profile", CompanyApi.ProfileAsync);
        api.MapPut("/company/profile", CompanyApi.SaveProfileAsync);
        api.MapGet("/dashboard", DashboardApi.GetAsync);
        // Routes added by this extension call share the "/api/v1" prefix with the single GET
        // "/dashboard" above. A matching template and verb between them would make requests
        // ambiguous.
        api.MapTalroriaDashboards();
        // The report endpoints here use POST, unlike the GET reports further down. Their inputs
        // therefore come from the request body rather than the query string.
        api.MapPost("/reports/matrix", MatrixReportsApi.MatrixAsync);
        api.MapPost("/reports/profitability", ProfitabilityApi.ProfitabilityAsync);
        api.MapPost("/reports/profitability/trend", ProfitabilityApi.ProfitTrendAsync);
        api.MapPost("/reports/profitability/customers", ProfitabilityApi.CustomerProfitAsync);
        api.MapPost("/reports/profitability/salesmen", ProfitabilityApi.SalesmanScorecardAsync);
        api.MapPost("/reports/gp-bridge", ProfitabilityApi.GpBridgeAsync);
        api.MapPost("/reports/exec-dashboard", ExecDashboardApi.ExecDashboardAsync);
        api.MapPost("/reports/working-capital", WorkingCapitalApi.WorkingCapitalAsync);
        api.MapPost("/reports/supplier-intel", SupplierIntelApi.SupplierIntelAsync);
        api.MapGet("/settings/management", ManagementSettingsApi.GetAsync);
        api.MapPost("/settings/management/targets", ManagementSettingsApi.SaveTargetAsync);
        api.MapPost("/settings/management/exception-owners", ManagementSettingsApi.SaveOwnerAsync);
        api.MapGet("/exceptions", ExceptionEngineApi.ListAsync);
        api.MapPost("/exceptions/run", ExceptionEngineApi.RunAsync);
        api.MapPost("/exceptions/{id:guid}/status", ExceptionEngineApi.SetStatusAsync);
        // Drill-down from a dynamic-matrix cell to the source documents.
        api.MapPost("/reports/matrix/drill", MatrixReportsApi.MatrixDrillAsync);
        // Admin routes carry only the group-level authorization. Any narrower permission check
        // happens in the filters or the handler.
        api.MapPost("/admin/rebuild-facts", MatrixReportsApi.RebuildFactsAsync);
        // GET reads and POST changes the data mode on the same path. Set is a synchronous method
        // group, which minimal APIs accept as well as async ones.
        api.MapGet("/admin/data-mode", DataModeApi.GetAsync);
        api.MapPost("/admin/data-mode", DataModeApi.Set);
        api.MapPost("/admin/data-mode/provision-demo", DataModeApi.ProvisionDemoAsync);
        // The reset is previewed with a GET and performed with a POST on the same path. Only the
        // verb decides which one runs.
        api.MapGet("/admin/data-reset", DataResetApi.PreviewAsync);
        api.MapPost("/admin/data-reset", DataResetApi.RunAsync);
        api.MapGet("/reports/party-statement", PartyStatementApi.PartyStatementAsync);
        api.MapGet("/reports/tb", ReportsApi.TrialBalanceAsync);
        api.MapGet("/reports/pl", ReportsApi.ProfitLossAsync);
        api.MapGet("/reports/bs", ReportsApi.BalanceSheetAsync);
        api.MapGet("/reports/statement-tree", ReportsApi.StatementTreeAsync);
        api.MapGet("/reports/financial-years", ReportsApi.FinancialYearsAsync);
        api.MapGet("/reports/corporate-tax", ReportsApi.CorporateTaxAsync);
        // Corporate-tax computation routes live under "/vat", while the corporate-tax report is a
        // GET under "/reports". The two are served by different classes.
        api.MapGet("/vat/corporate-tax/rule", CorporateTaxApi.RuleAsync);
        api.MapPost("/vat/corporate-tax/preview", CorporateTaxApi.PreviewAsync);
        // GET and POST on "computations" list and save, and GET ".../{id:guid}" fetches one. The
        // extra segment keeps the single-item route apart from the list.
        api.MapGet("/vat/corporate-tax/computations", CorporateTaxApi.HistoryAsync);
        api.MapPost("/vat/corporate-tax/computations", CorporateTaxApi.SaveAsync);
        api.MapGet("/vat/corporate-tax/computations/{id:guid}", CorporateTaxApi.GetAsync);
        api.MapGet("/reports/stock", ReportsApi.StockAsync);
        api.MapGet("/reports/aging", ReportsApi.AgingAsync);
        api.MapGet("/reports/daybook", ReportsApi.DaybookAsync);
        api.MapGet("/reports/docs", ReportsApi.DocsRegisterAsync);
        api.MapGet("/reports/doc-lines", ReportsApi.DocLinesAsync);
        api.MapGet("/reports/sales-by-salesman", ReportsApi.SalesBySalesmanAsync);
        api.MapGet("/reports/sales-analysis", ReportsApi.SalesAnalysisAsync);
        api.MapGet("/reports/purchase-analysis", ReportsApi.PurchaseAnalysisAsync);
        api.MapGet("/reports/daily-summary", ReportsApi.DailySummaryAsync);
        api.MapGet("/reports/gl", ReportsApi.GlLedgerAsync);
        api.MapGet("/reports/group-summary", ReportsApi.GroupSummaryAsync);
        api.MapGet("/reports/posting-trail", PostingTrailApi.TrailAsync);
        // The support-access routes below use GET, POST and DELETE on one path. A verb outside
        // these three gets 405.
        api.MapGet("/admin/errors", ErrorLogApi.ListAsync);
        api.MapGet("/admin/diagnostics", SupportApi.DiagnosticsAsync);
        api.MapGet("/admin/support-access", SupportApi.GetAccessAsync);
        api.MapPost("/admin/support-access", SupportApi.GrantAccessAsync);
        api.MapDelete("/admin/support-access", SupportApi.RevokeAccessAsync);
        api.MapGet("/reports/stock-movement", ReportsApi.StockMovementAsync);
        api.MapGet("/reports/vat-ledger", ReportsApi.VatLedgerAsync);
        api.MapGet("/reports/pdc", ReportsApi.PdcLedgerAsync);
        api.MapGet("/reports/pos-shifts", ReportsApi.PosShiftsReportAsync);
        api.MapGet("/reports/payroll", ReportsApi.PayrollReportAsync);
        api.MapGet("/reports/masters", ReportsApi.MasterListAsync);
        api.MapGet("/reports/pending-orders", ReportsApi.PendingOrdersAsync);
        // These two register reports sit under "/reports" but are served by AmortizationApi and
        // RcmApi, not ReportsApi.
        api.MapGet("/reports/prepaid-register", AmortizationApi.RegisterAsync);
        api.MapGet("/reports/rcm-register", RcmApi.RegisterAsync);
        api.MapGet("/reports/outstanding-billwise", ReportsApi.OutstandingBillwiseAsync);
        api.MapGet("/reports/overpaid", ReportsApi.OverpaidAsync);
        api.MapGet("/reports/party-balance-summary", ReportsApi.PartyBalanceSummaryAsync);
        api.MapGet("/reports/control-account-parties", ReportsApi.ControlAccountPartiesAsync);
        api.MapGet("/reports/most-overdue", ReportsApi.MostOverdueInvoicesAsync);
        api.MapGet("/reports/delivery-note-status", ReportsApi.DeliveryNoteStatusAsync);
        api.MapGet("/reports/batch-expiry", ReportsApi.BatchExpiryAsync);
        api.MapGet("/reports/reorder", ReportsApi.ReorderAsync);
        api.MapGet("/reports/stock-status", ReportsApi.StockStatusAsync);
        api.MapGet("/reports/item-velocity", ReportsApi.ItemVelocityAsync);
        api.MapGet("/reports/serials-register", ReportsApi.SerialRegisterAsync);
        api.MapGet("/reports/account-statement", ReportsApi.AccountStatementAsync);
        api.MapGet("/reports/bank-statement", ReportsApi.BankStatementAsync);
        api.MapGet("/reports/cash-flow", ReportsApi.CashFlowReportAsync);
        api.MapGet("/reports/vat-by-party", ReportsApi.VatByPartyAsync);
        api.MapGet("/reports/pos-tender-mix", ReportsApi.PosTenderMixAsync);
        api.MapGet("/reports/pos-hourly", ReportsApi.PosHourlyAsync);
        api.MapGet("/reports/wps", ReportsApi.WpsRegisterAsync);
        api.MapGet("/reports/employee-advances", ReportsApi.EmployeeAdvancesAsync);
        api.MapGet("/reports/employee-expiry", ReportsApi.EmployeeExpiryAsync);
        api.MapGet("/reports/gratuity", ReportsApi.GratuityLiabilityAsync);
        // GET and PUT share the VAT settings path, as do GET and POST on "import-vat". Filing is
        // the only POST without a matching GET.
        api.MapGet("/vat/worksheet", VatApi.WorksheetAsync);
        api.MapGet("/vat/faf", VatApi.FafAsync);
        api.MapPost("/vat/file", VatApi.FileAsync);
        api.MapGet("/vat/settings", VatApi.SettingsAsync);
        api.MapPut("/vat/settings", VatApi.SaveSettingsAsync);
        api.MapGet("/vat/import-vat", VatApi.ImportVatRegisterAsync);
        api.MapPost("/vat/import-vat", VatApi.RecordImportVatAsync);
        // E-invoice routes added here sit beside the VAT routes under the same prefix.
        api.MapTalroriaEInvoices();

        api.MapGet("/metadata/document-types", MetadataApi.DocumentTypesAsync);
        api.MapGet("/docs", DocsApi.ListAsync);
        // The literal "line-history" outranks "{id:guid}" in the same segment. A request for it
        // never reaches GetAsync.
        api.MapGet("/docs/line-history", DocsApi.LineHistoryAsync);
        // The document chain and attachments.
        api.MapGet("/docs/{id:guid}/chain", DocsApi.ChainAsync);
        // Attachments form a sub-collection of a document. GET and DELETE on "{attachmentId:guid}"
        // share one template and are separated only by verb.
        api.MapGet("/docs/{id:guid}/attachments", DocsApi.ListAttachmentsAsync);
        api.MapPost("/docs/{id:guid}/attachments", DocsApi.UploadAttachmentAsync);
        api.MapGet("/docs/{id:guid}/attachments/{attachmentId:guid}", DocsApi.DownloadAttachmentAsync);
        api.MapDelete("/docs/{id:guid}/attachments/{attachmentId:guid}", DocsApi.DeleteAttachmentAsync);
        // Drafts are saved with PUT on this same template. Documents have no DELETE route here;
        // cancellation goes through POST ".../cancel".
        api.MapGet("/docs/{id:guid}", DocsApi.GetAsync);
        // {type} is unconstrained, so a GUID in that position also matches. The verb and trailing
        // literals keep this route apart from the id-based ones.
        api.MapPost("/docs/{type}/draft", DocsApi.CreateDraftAsync);
        api.MapPut("/docs/{id:guid}", DocsApi.SaveDraftAsync);
        // POST "/docs/{type}/submit" and POST "/docs/{id:guid}/submit" can both match. A
        // constrained parameter ranks above an unconstrained one, so a GUID segment reaches
        // SubmitDraftAsync, and any other value reaches SubmitAsync.
        api.MapPost("/docs/{type}/submit", DocsApi.SubmitAsync);
        api.MapPost("/docs/{id:guid}/submit", DocsApi.SubmitDraftAsync);
        // Amend, cancel and convert are POST actions on an existing document's GUID. Cancellation
        // is wired to the handler that takes a reason.
        api.MapPost("/docs/{id:guid}/amend", DocsApi.AmendAsync);
        api.MapPost("/docs/{id:guid}/cancel", DocsApi.CancelWithReasonAsync);
        api.MapPost("/docs/{id:guid}/convert", DocsApi.ConvertAsync);
        // Each remaining extension call adds its own area's routes to the group. They inherit the
        // "/api/v1" prefix, so their templates must stay distinct from the ones mapped above.
        api.MapTalroriaPos();
        api.MapTalroriaDayEnd();
        api.MapTalroriaSharing();
        api.MapTalroriaPaymentModes();
        api.MapTalroriaPdc();
        api.MapTalroriaApprovals();
        api.MapTalroriaWorkflows();
        api.MapTalroriaNotifications();
        api.MapTalroriaTemplates();
        api.MapTalroriaCustomFields();
        api.MapTalroriaCurrencies();
        api.MapTalroriaAudit();
        api.MapTalroriaRecycleBin();
        api.MapTalroriaProjectReadiness();
        api.MapTalroriaSync();
        api.MapTalroriaRelay();
        api.MapTalroriaLicenseActivation();
        api.MapTalroriaSearch();
        api.MapTalroriaGarage();
        // Returning app instead of api means any further chaining by the caller maps at the root.
        // Those routes get neither the prefix nor the group's conventions.
        return app;
    }
}
