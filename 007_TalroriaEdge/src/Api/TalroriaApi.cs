/*
 * Builds the service's whole authenticated HTTP surface in one extension method by binding verbs
 * and route templates to static handlers on the many *Api classes. Every route hangs off one
 * /api/v1 group, so the sign-in requirement and the group-level filters reach each endpoint,
 * including the routes added by the Map… helpers that are handed the same group. Matching is
 * decided by template precedence, not by the order of registration, so blocks can be moved freely
 * as long as no two templates overlap. The one inline handler loads a document's type and branch
 * within the caller's company and runs a type permission check and a branch check. Only then does
 * it delegate to the cost true-up status handler.
 */
using System.IO.Compression;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Backup;
using Talroria.Edge.Domain;
using Talroria.Edge.Licensing;
using Talroria.Edge.Relay;
using Talroria.Edge.Reports;
using Talroria.Edge.Security;
using Microsoft.AspNetCore.Http.Features;

namespace Talroria.Edge.Api;

/// <summary>
/// Talroria REST API route map onto a PostgreSQL edge.
/// </summary>
public static class TalroriaApi
{
    /// <summary>
    /// Extension on the app's route builder, meant to be called once at startup. Calling it twice
    /// registers every template twice, and endpoint routing then reports an ambiguous match on the
    /// first request to any of them.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaApi(this IEndpointRouteBuilder app)
    {
        // Every template below is relative to this group, so MapGet("/items") answers GET
        // /api/v1/items. RequireAuthorization with no policy named uses the default authorization
        // policy, which out of the box rejects an unauthenticated request before any handler runs.
        // The two Add… calls act on the group, so whatever they attach covers every endpoint
        // mapped through api. Reassigning the result to api makes all later maps use the decorated
        // group.
        var api = app.MapGroup("/api/v1").RequireAuthorization().AddTalroriaSecurityFilters().AddLicenseReadOnlyGate();

        // ---- Items (IDevice + Master_Retail + Master_Item; SP spClItemInfo/spInsUpdItem/spItemPartyItems) ----
        api.MapGet("/items", ItemsApi.ListAsync);
        // /items/masters is a literal segment and {id:guid} only matches GUID text, so GET
        // /api/v1/items/masters never reaches GetAsync. /items/abc matches neither template, and
        // routing answers 404 without calling a handler.
        api.MapGet("/items/masters", ItemsApi.MastersAsync);
        // Bulk updates go to literal paths under /items, which rank above any parameter segment,
        // so they can never be taken for an item id.
        api.MapPost("/items/bulk-vat-code", ItemsApi.BulkVatCodeAsync);
        api.MapPost("/items/bulk-pos-visibility", ItemsApi.BulkPosVisibilityAsync);
        // {kind} is an unconstrained string passed to the handler untouched, so only
        // CreateMasterAsync and UpdateMasterAsync decide which kinds exist. The update route also
        // needs a GUID id, so PUT .../masters/x/42 does not match.
        api.MapPost("/items/masters/{kind}", ItemsApi.CreateMasterAsync);
        api.MapPut("/items/masters/{kind}/{id:guid}", ItemsApi.UpdateMasterAsync);
        api.MapGet("/items/{id:guid}", ItemsApi.GetAsync);
        api.MapPost("/items", ItemsApi.CreateAsync);
        api.MapPut("/items/{id:guid}", ItemsApi.UpdateAsync);
        // Sub-resource of a single item under the same GUID rule as GetAsync, so only well-formed
        // ids reach AlternativesAsync.
        api.MapGet("/items/{id:guid}/alternatives", ItemsApi.AlternativesAsync);

        // ---- Parties (Master_Parties; SP spClPartyInfo/spInsUpdParties/spPartyItems) ----
        api.MapGet("/parties", PartiesApi.ListAsync);
        // Parties are created and updated by GUID id, while the lookups below are keyed by {code},
        // an unconstrained string, so one party is addressed two different ways depending on the
        // route.
        api.MapPost("/parties", PartiesApi.CreateAsync);
        api.MapPut("/parties/{id:guid}", PartiesApi.UpdateAsync);
        // These party lookups are served by AccountingTransactionsApi and SalesHintsApi, not
        // PartiesApi, so a change to how party codes are read touches three handler classes.
        api.MapGet("/parties/{code}/open-items", AccountingTransactionsApi.OpenItemsAsync);
        api.MapGet("/parties/{code}/open-advances", AccountingTransactionsApi.OpenAdvancesAsync);
        api.MapGet("/parties/{code}/on-account", AccountingTransactionsApi.PartyOnAccountAsync);
        api.MapGet("/parties/{code}/credit-hint", SalesHintsApi.CreditHintAsync);
        // /parties/balances has one segment after /parties, so it cannot collide with the
        // three-segment /parties/{code}/... routes, even for a party whose code is the text
        // balances.
        api.MapGet("/parties/balances", SalesHintsApi.BalancesAsync);

        // ---- Accounts ----
        api.MapGet("/accounts", AccountsApi.ListAsync);

        // ---- Petty cash (custodian float desk) ----
        api.MapGet("/petty-cash/floats", PettyCashApi.FloatsAsync);
        // Floats, cash counts and advances are separate resources under /petty-cash. Only floats
        // and advances take a GUID id, and cash-count is a POST whose reads live at
        // /petty-cash/counts.
        api.MapPost("/petty-cash/floats", PettyCashApi.CreateFloatAsync);
        api.MapPut("/petty-cash/floats/{id:guid}", PettyCashApi.UpdateFloatAsync);
        api.MapGet("/petty-cash/counts", PettyCashApi.CountsAsync);
        api.MapPost("/petty-cash/cash-count", PettyCashApi.CashCountAsync);
        api.MapGet("/petty-cash/advances", PettyCashApi.AdvancesAsync);
        api.MapPost("/petty-cash/advances", PettyCashApi.IssueAdvanceAsync);
        // Settlement addresses an advance by GUID, so a non-GUID id is a routing 404 before
        // PettyCashApi runs.
        api.MapPost("/petty-cash/advances/{id:guid}/settle", PettyCashApi.SettleAdvanceAsync);

        // Account create and update sit after the petty-cash block but belong with GET /accounts
        // above. The placement has no effect because endpoint routing ranks templates by
        // precedence, not registration order.
        api.MapPost("/accounts", AccountsApi.CreateAsync);
        api.MapPut("/accounts/{id:guid}", AccountsApi.UpdateAsync);

        // ---- Advances (advance journal) ----
        api.MapGet("/accounting/advances", AccountingTransactionsApi.ListAdvancesAsync);
        // Advance invoices are read through ChargeReportsApi, while posting and listing advances
        // go through AccountingTransactionsApi, so the advances area spans two classes.
        api.MapGet("/accounting/advance-invoices", ChargeReportsApi.AdvanceInvoicesAsync);
        api.MapPost("/accounting/advances", AccountingTransactionsApi.PostAdvanceAsync);
        // vat-preview is a literal third segment, and no /accounting/advances/{id} route exists,
        // so it has nothing to collide with.
        api.MapPost("/accounting/advances/vat-preview", AccountingTransactionsApi.AdvanceVatPreviewAsync);
        api.MapPost("/accounting/bank-entries", AccountingTransactionsApi.PostBankEntryAsync);
        api.MapPost("/accounting/inter-account-transfers", AccountingTransactionsApi.PostInterAccountTransferAsync);
        api.MapGet("/accounting/inter-account-transfers/open", AccountingTransactionsApi.OpenTransitsAsync);
        api.MapPost("/accounting/taxable-journals", AccountingTransactionsApi.PostTaxableJournalAsync);
        api.MapPost("/accounting/adjustments/settle", AccountingTransactionsApi.SettleAdjustmentAsync);
        // Opening balances pick the operation by verb on shared paths. POST and PUT on the same
        // financial or stock path map to different handlers, and DELETE on the bare collection
        // path cancels, with no id in any of them.
        api.MapGet("/accounting/opening-balances", OpeningBalancesApi.GetAsync);
        api.MapPost("/accounting/opening-balances/financial", OpeningBalancesApi.PostFinancialAsync);
        api.MapPost("/accounting/opening-balances/stock", OpeningBalancesApi.PostStockAsync);
        api.MapPut("/accounting/opening-balances/financial", OpeningBalancesApi.ReplaceFinancialAsync);
        api.MapPut("/accounting/opening-balances/stock", OpeningBalancesApi.ReplaceStockAsync);
        api.MapDelete("/accounting/opening-balances", OpeningBalancesApi.CancelOpeningsAsync);
        api.MapGet("/accounting/opening-balances/reconciliation", OpeningBalancesApi.ReconciliationAsync);
        // Import batches are addressed by {id:guid} for rows, completion, detail and rollback. The
        // routes impose no call order, so any sequence rule between start, rows, complete and
        // rollback has to live in ImportApi.
        api.MapPost("/import/batches", ImportApi.StartAsync);
        api.MapPost("/import/batches/{id:guid}/rows", ImportApi.AddRowsAsync);
        api.MapPost("/import/batches/{id:guid}/complete", ImportApi.CompleteAsync);
        api.MapGet("/import/batches", ImportApi.ListAsync);
        api.MapGet("/import/batches/{id:guid}", ImportApi.GetAsync);
        api.MapPost("/import/batches/{id:guid}/rollback", ImportApi.RollbackAsync);
        // Map lookup and upsert are both POSTs, so their input does not come from the path;
        // summary is the only read here done by GET.
        api.MapPost("/migration/map/lookup", MigrationApi.MapLookupAsync);
        api.MapPost("/migration/map/upsert", MigrationApi.MapUpsertAsync);
        api.MapGet("/migration/map/summary", MigrationApi.MapSummaryAsync);
        api.MapPost("/migration/exceptions/intake", MigrationApi.IntakeAsync);
        api.MapPost("/migration/exceptions/bulk", MigrationApi.BulkAsync);
        // /migration/exceptions/summary is a literal and outranks {id:guid} on GET. Since summary
        // is not GUID text, it could not match the id route in any case.
        api.MapGet("/migration/exceptions/summary", MigrationApi.SummaryAsync);
        api.MapGet("/migration/exceptions", MigrationApi.ListAsync);
        api.MapGet("/migration/exceptions/{id:guid}", MigrationApi.GetAsync);
        // Correct is a PUT while post and skip are POSTs, all on the same exception id. Each
        // action has a distinct last segment, so none can be confused with another.
        api.MapPut("/migration/exceptions/{id:guid}/correct", MigrationApi.CorrectAsync);
        api.MapPost("/migration/exceptions/{id:guid}/post", MigrationApi.PostAsync);
        api.MapPost("/migration/exceptions/{id:guid}/skip", MigrationApi.SkipAsync);
        api.MapGet("/migration/reconcile/talroria", MigrationApi.ReconcileTalroriaAsync);
        api.MapGet("/migration/reconcile/talroria-docs", MigrationApi.ReconcileTalroriaDocsAsync);
        // Ingest writes to the archive while tables and search read it, all handled by
        // MigrationApi along with the mapping and exception routes above.
        api.MapPost("/migration/archive/ingest", MigrationApi.ArchiveIngestAsync);
        api.MapGet("/migration/archive/tables", MigrationApi.ArchiveTablesAsync);
        api.MapGet("/migration/archive/search", MigrationApi.ArchiveSearchAsync);
        // Amortization schedules are listed and created on the collection. Cancel, suspend and
        // resume are POSTs on a GUID-addressed schedule.
        api.MapGet("/accounting/amortization/schedules", AmortizationApi.ListAsync);
        api.MapPost("/accounting/amortization/schedules", AmortizationApi.CreateAsync);
        api.MapGet("/accounting/amortization/due", AmortizationApi.DueAsync);
        // post-due and auto-run are literal paths beside schedules, due is read by GET, and none
        // of the three take an id.
        api.MapPost("/accounting/amortization/post-due", AmortizationApi.PostDueAsync);
        api.MapPost("/accounting/amortization/auto-run", AmortizationApi.AutoRunAsync);
        api.MapPost("/accounting/amortization/schedules/{id:guid}/cancel", AmortizationApi.CancelAsync);
        api.MapPost("/accounting/amortization/schedules/{id:guid}/suspend", AmortizationApi.SuspendAsync);
        api.MapPost("/accounting/amortization/schedules/{id:guid}/resume", AmortizationApi.ResumeAsync);
        // Both {id} and {lineId} must be GUIDs. Minimal API binding matches them to handler
        // parameters by name, so renaming a placeholder without renaming the parameter breaks
        // binding.
        api.MapPost("/accounting/amortization/schedules/{id:guid}/lines/{lineId:guid}/reverse", AmortizationApi.ReverseLineAsync);
        // Asset categories form a full create, read, update and delete set separate from the
        // assets themselves, though AssetsApi handles both.
        api.MapGet("/accounting/asset-categories", AssetsApi.CategoriesAsync);
        api.MapGet("/accounting/asset-categories/{id:guid}", AssetsApi.CategoryAsync);
        api.MapPost("/accounting/asset-categories", AssetsApi.CategoryCreateAsync);
        api.MapPut("/accounting/asset-categories/{id:guid}", AssetsApi.CategoryUpdateAsync);
        api.MapDelete("/accounting/asset-categories/{id:guid}", AssetsApi.CategoryDeleteAsync);
        // For year-end, years and preview are reads and POST closes creates a close, which is then
        // read or reversed by its GUID. Settings share one path for GET and PUT.
        api.MapGet("/accounting/year-end/years", YearEndApi.YearsAsync);
        api.MapGet("/accounting/year-end/preview", YearEndApi.PreviewAsync);
        api.MapPost("/accounting/year-end/closes", YearEndApi.CloseAsync);
        api.MapGet("/accounting/year-end/closes/{id:guid}", YearEndApi.CloseDetailAsync);
        api.MapPost("/accounting/year-end/closes/{id:guid}/reverse", YearEndApi.ReverseAsync);
        api.MapGet("/accounting/year-end/settings", YearEndApi.SettingsAsync);
        api.MapPut("/accounting/year-end/settings", YearEndApi.SaveSettingsAsync);
        api.MapGet("/accounting/year-end/overrides", YearEndApi.OverridesAsync);
        api.MapGet("/accounting/assets", AssetsApi.ListAsync);
        // documents, depreciation-preview, depreciation-run and opening/post are literal segments
        // that rank above {id:guid}. None is GUID text, so GET /accounting/assets/documents always
        // reaches DocumentsAsync.
        api.MapGet("/accounting/assets/documents", AssetsApi.DocumentsAsync);
        api.MapGet("/accounting/assets/depreciation-preview", AssetsApi.DepreciationPreviewAsync);
        api.MapPost("/accounting/assets/depreciation-run", AssetsApi.DepreciationRunAsync);
        api.MapPost("/accounting/assets/opening/post", AssetsApi.OpeningPostAsync);
        api.MapPost("/accounting/assets", AssetsApi.CreateAsync);
        api.MapGet("/accounting/assets/{id:guid}", AssetsApi.GetAsync);
        api.MapPut("/accounting/assets/{id:guid}", AssetsApi.UpdateAsync);
        api.MapDelete("/accounting/assets/{id:guid}", AssetsApi.DeleteAsync);
        // Disposal has a GET preview and a POST action on the same asset id, differing only in
        // last segment and verb.
        api.MapGet("/accounting/assets/{id:guid}/disposal-preview", AssetsApi.DisposalPreviewAsync);
        api.MapPost("/accounting/assets/{id:guid}/dispose", AssetsApi.DisposeAsync);
        // The label-cipher setting lives under /settings while its operations sit under
        // /label-cipher. All five routes go to LabelCipherApi, and decode, encode and encode-items
        // are POSTs.
        api.MapGet("/settings/label-cipher", LabelCipherApi.GetAsync);
        api.MapPut("/settings/label-cipher", LabelCipherApi.SaveAsync);
        api.MapPost("/label-cipher/decode", LabelCipherApi.DecodeAsync);
        api.MapPost("/label-cipher/encode", LabelCipherApi.TestEncodeAsync);
        api.MapPost("/label-cipher/encode-items", LabelCipherApi.EncodeItemsAsync);
        // Label data is served by a separate class, LabelDataApi, under its own /labels prefix.
        api.MapPost("/labels/item-data", LabelDataApi.ItemDataAsync);
        // Bank reconciliation reuses AccountingTransactionsApi: one GET list and two POST actions
        // that carry no id in the path.
        api.MapGet("/accounting/bank-recon", AccountingTransactionsApi.ListBankReconAsync);
        api.MapPost("/accounting/bank-recon/clear", AccountingTransactionsApi.ClearBankReconAsync);
        api.MapPost("/accounting/bank-recon/unreconcile", AccountingTransactionsApi.UnreconcileBankAsync);

        // ---- Tax codes ----
        api.MapGet("/tax-codes", TaxCodesApi.ListAsync);
        api.MapPost("/tax-codes", TaxCodesApi.CreateAsync);
        // Tax code updates, like most masters here, are keyed by GUID, so code text in this
        // position would not match.
        api.MapPut("/tax-codes/{id:guid}", TaxCodesApi.UpdateAsync);

        // ---- RCM (reverse charge) ----
        api.MapGet("/settings/rcm-categories", RcmApi.ListCategoriesAsync);
        // RCM categories live under /settings and are saved with one POST, with no PUT by id,
        // unlike most masters in this map. Declarations and evaluation sit under /rcm.
        api.MapPost("/settings/rcm-categories", RcmApi.SaveCategoryAsync);
        api.MapGet("/rcm/declarations", RcmApi.ListDeclarationsAsync);
        api.MapPost("/rcm/declarations", RcmApi.SaveDeclarationAsync);
        api.MapPost("/rcm/evaluate", RcmApi.EvaluateAsync);

        // ---- Warehouses / Branches (Master_Warehouse / Master_Branch) ----
        api.MapGet("/warehouses", WarehousesApi.ListAsync);
        api.MapPost("/warehouses", WarehousesApi.CreateWarehouseAsync);
        api.MapPut("/warehouses/{id:guid}", WarehousesApi.UpdateWarehouseAsync);
        // Branches and racks are routed to WarehousesApi alongside warehouses. /warehouses/racks
        // is a literal and the rack update is three segments deep, so neither clashes with PUT
        // /warehouses/{id:guid}.
        api.MapPost("/branches", WarehousesApi.CreateBranchAsync);
        api.MapPut("/branches/{id:guid}", WarehousesApi.UpdateBranchAsync);
        api.MapPost("/warehouses/racks", WarehousesApi.CreateRackAsync);
        api.MapPut("/warehouses/racks/{id:guid}", WarehousesApi.UpdateRackAsync);
        api.MapGet("/serials", SerialsApi.ListAsync);
        api.MapPost("/serials/imei-replacements", SerialsApi.ReplaceAsync);
        // Opening serial loads and trace go to SerialIssueApi. The list and IMEI replacements go
        // to SerialsApi, which also owns the warranty jobs below.
        api.MapPost("/serials/opening", SerialIssueApi.LoadOpeningAsync);
        api.MapGet("/serials/trace", SerialIssueApi.TraceAsync);
        api.MapGet("/warranty-jobs", SerialsApi.ListWarrantyJobsAsync);
        api.MapPost("/warranty-jobs", SerialsApi.CreateWarrantyJobAsync);
        // A warranty job's status changes through a POST to a sub-path, not through a PUT on the
        // job itself.
        api.MapPost("/warranty-jobs/{id:guid}/status", SerialsApi.UpdateWarrantyJobStatusAsync);

        // ---- Inventory transactions (Trn_InventoryMaster / Trn_InventoryDetails) ----
        api.MapGet("/inventory/transactions", InventoryTransactionsApi.ListAsync);
        api.MapGet("/inventory/stock", InventoryTransactionsApi.StockAsync);
        api.MapPost("/inventory/transfers", InventoryTransactionsApi.TransferAsync);
        // Receiving addresses an existing transfer by GUID, and any check on what that id refers
        // to is left to ReceiveTransferAsync.
        api.MapPost("/inventory/transfers/{id:guid}/receive", InventoryTransactionsApi.ReceiveTransferAsync);
        api.MapPost("/inventory/adjustments", InventoryTransactionsApi.AdjustmentAsync);
        // /inventory/adjustments/preview is one literal segment deeper than the adjustments path,
        // so it never matches the plain POST /inventory/adjustments.
        api.MapPost("/inventory/adjustments/preview", InventoryTransactionsApi.AdjustmentPreviewAsync);
        api.MapGet("/inventory/stock-reasons", InventoryTransactionsApi.StockReasonsAsync);
        api.MapPost("/inventory/reconciliation", InventoryTransactionsApi.ReconciliationAsync);
        // Bills of materials have list, upsert and delete by GUID. There is no PUT, because
        // inserts and updates share the POST.
        api.MapGet("/inventory/bom", BomApi.ListAsync);
        api.MapPost("/inventory/bom", BomApi.UpsertAsync);
        api.MapDelete("/inventory/bom/{id:guid}", BomApi.DeleteAsync);
        // Production has a GET preview and a POST that produces, both on literal paths.
        api.MapGet("/inventory/production/preview", ProductionApi.PreviewAsync);
        api.MapPost("/inventory/production", ProductionApi.ProduceAsync);
        // Price lists and their rates share a prefix. PUT /price-lists/{id:guid} has two segments
        // after the group and PUT /price-lists/rates/{id:guid} has three, so a list update never
        // reaches UpdateRateAsync.
        api.MapGet("/price-lists", PriceListsApi.ListAsync);
        api.MapPost("/price-lists", PriceListsApi.CreateListAsync);
        api.MapPut("/price-lists/{id:guid}", PriceListsApi.UpdateListAsync);
        api.MapPost("/price-lists/rates", PriceListsApi.UpsertRateAsync);
        // Rates can be written three ways: single upsert, bulk upsert, and PUT by rate id.
        api.MapPost("/price-lists/rates/bulk", PriceListsApi.BulkUpsertRatesAsync);
        api.MapPut("/price-lists/rates/{id:guid}", PriceListsApi.UpdateRateAsync);

        // ---- Expense types (V2 KFA/MiscExpense maintenance) ----
        api.MapGet("/expense-types", ExpenseTypesApi.ListAsync);
        // Expense types follow the usual master pattern: list, POST to create, PUT by GUID to
        // update.
        api.MapPost("/expense-types", ExpenseTypesApi.CreateAsync);
        api.MapPut("/expense-types/{id:guid}", ExpenseTypesApi.UpdateAsync);

        // ---- Discount rules (V2 Sales_DiscountRules) ----
        api.MapGet("/discount-rules", DiscountRulesApi.ListAsync);
        api.MapPost("/discount-rules", DiscountRulesApi.CreateAsync);
        api.MapPut("/discount-rules/{id:guid}", DiscountRulesApi.UpdateAsync);

        // These two helpers receive the decorated group, so their routes carry the /api/v1 prefix,
        // authorization and group filters. Their templates are defined with their handlers, so a
        // clash with a route in this file shows up only as an ambiguous match at request time.
        MasterActiveApi.Map(api);
        MasterCodesApi.Map(api);

        // ---- Users / roles (IUser, role rights) ----
        api.MapGet("/users", UsersApi.ListAsync);
        // /users/permissions is a GET literal, and the only {id:guid} user routes are a PUT and a
        // POST unlock, so there is no overlap.
        api.MapGet("/users/permissions", UsersApi.PermissionCatalogAsync);
        api.MapPost("/users", UsersApi.CreateUserAsync);
        api.MapPut("/users/{id:guid}", UsersApi.UpdateUserAsync);
        api.MapPost("/users/{id:guid}/unlock", UsersApi.UnlockUserAsync);
        // Roles live under /users/roles. The role update is three segments deep, so it cannot
        // match PUT /users/{id:guid}.
        api.MapPost("/users/roles", UsersApi.CreateRoleAsync);
        api.MapPut("/users/roles/{id:guid}", UsersApi.UpdateRoleAsync);

        // ---- Employees + Payroll (Relay V2 SalaryEmployees/SalaryLedger) ----
        api.MapGet("/employees", EmployeesApi.ListAsync);
        // /employees/compliance and the department and designation sub-paths are literals beside
        // the employee collection, each with its own GUID-keyed PUT.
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
        // Payroll runs are generated by a literal POST, then approved and paid by POSTs on the run
        // GUID, and WPS output is a GET on the same id. The routes themselves allow approve and
        // pay in any order.
        api.MapPost("/payroll/runs/generate", PayrollApi.GenerateRunAsync);
        api.MapPost("/payroll/runs/{id:guid}/approve", PayrollApi.ApproveRunAsync);
        api.MapPost("/payroll/runs/{id:guid}/pay", PayrollApi.PayRunAsync);
        api.MapGet("/payroll/runs/{id:guid}/wps", PayrollApi.WpsAsync);
        // ---- Payroll structure (GCC parity) ----
        api.MapGet("/payroll/config", HrApi.GetConfigAsync);
        // Payroll config is a single resource with no id, read with GET and replaced with PUT on
        // one path.
        api.MapPut("/payroll/config", HrApi.PutConfigAsync);
        api.MapGet("/payroll/heads", HrApi.ListHeadsAsync);
        api.MapPost("/payroll/heads", HrApi.CreateHeadAsync);
        api.MapPut("/payroll/heads/{id:guid}", HrApi.UpdateHeadAsync);
        // {employeeId:guid} is the parameter name the handlers receive, so both structure routes
        // address the employee by GUID.
        api.MapGet("/payroll/structure/{employeeId:guid}", HrApi.GetStructureAsync);
        api.MapPut("/payroll/structure/{employeeId:guid}", HrApi.SaveStructureAsync);
        api.MapGet("/payroll/adjustments", HrApi.ListAdjustmentsAsync);
        api.MapPost("/payroll/adjustments", HrApi.CreateAdjustmentAsync);
        // Payroll adjustments are the only payroll resource here with a DELETE by id.
        api.MapDelete("/payroll/adjustments/{id:guid}", HrApi.DeleteAdjustmentAsync);
        api.MapGet("/payroll/leave/types", HrApi.ListLeaveTypesAsync);
        api.MapPost("/payroll/leave/types", HrApi.CreateLeaveTypeAsync);
        api.MapPut("/payroll/leave/types/{id:guid}", HrApi.UpdateLeaveTypeAsync);
        api.MapGet("/payroll/leave/requests", HrApi.ListLeaveRequestsAsync);
        api.MapPost("/payroll/leave/requests", HrApi.CreateLeaveRequestAsync);
        // Leave requests change state through three sibling POSTs on the request GUID. The routes
        // permit any of them at any time, so transition rules belong to HrApi.
        api.MapPost("/payroll/leave/requests/{id:guid}/approve", HrApi.ApproveLeaveAsync);
        api.MapPost("/payroll/leave/requests/{id:guid}/reject", HrApi.RejectLeaveAsync);
        api.MapPost("/payroll/leave/requests/{id:guid}/cancel", HrApi.CancelLeaveAsync);
        api.MapGet("/payroll/leave/balances", HrApi.LeaveBalancesAsync);
        api.MapPost("/payroll/leave/adjust", HrApi.AdjustLeaveAsync);
        // Loan pause, settle and statement use /payroll/advances/{id}, yet HrApi serves them,
        // while PayrollApi serves list and post on /payroll/advances.
        api.MapPost("/payroll/advances/{id:guid}/pause", HrApi.PauseLoanAsync);
        api.MapPost("/payroll/advances/{id:guid}/settle", HrApi.SettleLoanAsync);
        api.MapGet("/payroll/advances/{id:guid}/statement", HrApi.LoanStatementAsync);

        // ---- Settings masters: try-first (Fiscal_YearMaster / Master_BankAC / TaxCode) ----
        api.MapGet("/settings/masters", SettingsMastersApi.ListAsync);
        // These settings masters all go to SettingsMastersApi except job and project centres.
        // Those go to DimensionCentersApi even though they sit under the same /settings prefix.
        api.MapGet("/settings/numbering/usage", SettingsMastersApi.NumberingUsageAsync);
        api.MapPost("/settings/numbering", SettingsMastersApi.CreateNumberingAsync);
        api.MapPut("/settings/numbering/{id:guid}", SettingsMastersApi.UpdateNumberingAsync);
        api.MapPost("/settings/fiscal-years", SettingsMastersApi.CreateFiscalYearAsync);
        api.MapPut("/settings/fiscal-years/{id:guid}", SettingsMastersApi.UpdateFiscalYearAsync);
        api.MapPost("/settings/payment-terms", SettingsMastersApi.CreatePaymentTermAsync);
        api.MapPut("/settings/payment-terms/{id:guid}", SettingsMastersApi.UpdatePaymentTermAsync);
        api.MapPost("/settings/cost-centers", SettingsMastersApi.CreateCostCenterAsync);
        api.MapPut("/settings/cost-centers/{id:guid}", SettingsMastersApi.UpdateCostCenterAsync);
        api.MapPost("/settings/job-centers", DimensionCentersApi.CreateJobCenterAsync);
        api.MapPut("/settings/job-centers/{id:guid}", DimensionCentersApi.UpdateJobCenterAsync);
        api.MapPost("/settings/project-centers", DimensionCentersApi.CreateProjectCenterAsync);
        api.MapPut("/settings/project-centers/{id:guid}", DimensionCentersApi.UpdateProjectCenterAsync);
        api.MapPost("/settings/territories", SettingsMastersApi.CreateTerritoryAsync);
        api.MapPut("/settings/territories/{id:guid}", SettingsMastersApi.UpdateTerritoryAsync);
        api.MapPost("/settings/bank-accounts", SettingsMastersApi.CreateBankAccountAsync);
        api.MapPut("/settings/bank-accounts/{id:guid}", SettingsMastersApi.UpdateBankAccountAsync);

        // ---- Settings / Backup (Relay V2 ManageDBReset/BackupFile parity) ----
        api.MapGet("/settings/backup/export", BackupApi.ExportAsync);
        // Status sits on the bare /settings/backup path, while export is served by a different
        // class, BackupApi. Every other backup route goes to BackupRunsApi.
        api.MapGet("/settings/backup", BackupRunsApi.StatusAsync);
        api.MapPost("/settings/backup/runs", BackupRunsApi.RunAsync);
        api.MapPost("/settings/backup/import", BackupRunsApi.ImportAsync);
        // Upload a backup file + optionally apply schedule + schedule a restore.
        api.MapPost("/settings/backup/upload", BackupRunsApi.UploadAsync);
        // Each backup run is addressed by GUID for download, verify and restore.
        api.MapGet("/settings/backup/runs/{id:guid}/download", BackupRunsApi.DownloadAsync);
        api.MapPost("/settings/backup/runs/{id:guid}/verify", BackupRunsApi.VerifyAsync);
        api.MapPost("/settings/backup/runs/{id:guid}/restore", BackupRunsApi.RestoreAsync);
        // A restore can be started either by POST on a run id or by this POST with no id. These
        // are two separate templates and handlers.
        api.MapPost("/settings/backup/restore", BackupRunsApi.RestoreStartAsync);
        // latest is a literal and outranks {id:guid} on the next route, and as non-GUID text it
        // would not match that route anyway.
        api.MapGet("/settings/backup/restore/latest", BackupRunsApi.RestoreLatest);
        api.MapGet("/settings/backup/restore/{id:guid}", BackupRunsApi.RestoreStatus);
        api.MapPost("/settings/backup/restore/{id:guid}/cancel", BackupRunsApi.RestoreCancel);
        // The schedule is read and written with GET and PUT on one path. Dismissing the offsite
        // prompt is a POST on a deeper literal path.
        api.MapGet("/settings/backup/schedule", BackupRunsApi.GetSchedule);
        api.MapPut("/settings/backup/schedule", BackupRunsApi.SetSchedule);
        api.MapPost("/settings/backup/schedule/offsite-prompt/dismiss", BackupRunsApi.DismissOffsitePrompt);
        // Cloud backup settings follow the same GET/PUT pattern on one path, plus a POST probe.
        api.MapGet("/settings/backup/cloud", BackupRunsApi.CloudStatus);
        api.MapPut("/settings/backup/cloud", BackupRunsApi.CloudSaveAsync);
        api.MapPost("/settings/backup/cloud/probe", BackupRunsApi.CloudProbeAsync);
        api.MapGet("/settings/backup/files", BackupRunsApi.DiscoveredFilesAsync);
        AppSettingsApi.MapTalroriaAppSettings(api);   // scoped key-value settings (desktop UI prefs sync across devices)
        UpdateApi.MapTalroriaUpdate(api);             // self-update: version check + downloaded-file serving
        // The company profile is read and saved on one path by GET and PUT.
        api.MapGet("/company/profile", CompanyApi.ProfileAsync);
        api.MapPut("/company/profile", CompanyApi.SaveProfileAsync);
        // GET /dashboard is mapped here while DashboardsApi adds its own routes two lines down. A
        // template clash between them would surface only at request time.
        api.MapGet("/dashboard", DashboardApi.GetAsync);
        DashboardsApi.MapTalroriaDashboards(api);     // custom-dashboard designer (saved layout)

        // ---- Reports (Sproc_9.cs + Sproc_Device.cs) ----
        // Matrix-class analytics (cached facts + drill rows).
        api.MapPost("/reports/matrix", MatrixReportsApi.MatrixAsync);
        // Profitability analytics are POSTs on literal paths, unlike the GET financial statements
        // further down.
        api.MapPost("/reports/profitability", ProfitabilityApi.ProfitabilityAsync);
        api.MapPost("/reports/profitability/trend", ProfitabilityApi.ProfitTrendAsync);
        api.MapPost("/reports/profitability/customers", ProfitabilityApi.CustomerProfitAsync);
        api.MapPost("/reports/profitability/salesmen", ProfitabilityApi.SalesmanScorecardAsync);
        api.MapPost("/reports/gp-bridge", ProfitabilityApi.GpBridgeAsync);
        api.MapPost("/reports/exec-dashboard", ExecDashboardApi.ExecDashboardAsync);
        api.MapPost("/reports/working-capital", WorkingCapitalApi.WorkingCapitalAsync);
        api.MapPost("/reports/supplier-intel", SupplierIntelApi.SupplierIntelAsync);
        // Management settings have one GET for everything and separate POSTs for targets and
        // exception owners.
        api.MapGet("/settings/management", ManagementSettingsApi.GetAsync);
        api.MapPost("/settings/management/targets", ManagementSettingsApi.SaveTargetAsync);
        api.MapPost("/settings/management/exception-owners", ManagementSettingsApi.SaveOwnerAsync);
        // GET /exceptions lists, POST /exceptions/run is a literal action, and status is set by
        // POST on an exception GUID, so run can never be taken for an id.
        api.MapGet("/exceptions", ExceptionEngineApi.ListAsync);
        api.MapPost("/exceptions/run", ExceptionEngineApi.RunAsync);
        api.MapPost("/exceptions/{id:guid}/status", ExceptionEngineApi.SetStatusAsync);
        // The matrix drill is a separate POST path from /reports/matrix. Both go to
        // MatrixReportsApi, as does the admin fact rebuild.
        api.MapPost("/reports/matrix/drill", MatrixReportsApi.MatrixDrillAsync);
        api.MapPost("/admin/rebuild-facts", MatrixReportsApi.RebuildFactsAsync);
        api.MapPost("/admin/repair/credit-note-vat", RepairApi.CreditNoteVatAsync);
        // Data mode (Shared/Personal) — storage scope, not tenancy.
        api.MapGet("/admin/data-mode", DataModeApi.GetAsync);
        // Data mode is read with GET and set with POST on the same path, and provision-demo is a
        // deeper literal POST.
        api.MapPost("/admin/data-mode", DataModeApi.Set);
        api.MapPost("/admin/data-mode/provision-demo", DataModeApi.ProvisionDemoAsync);
        // Data reset — backup → wipe per-scope business data → re-seed.
        api.MapGet("/admin/data-reset", DataResetApi.PreviewAsync);
        // The same path serves the reset preview by GET and the reset itself by POST, so the verb
        // alone separates reading from running. History is a deeper literal.
        api.MapPost("/admin/data-reset", DataResetApi.RunAsync);
        api.MapGet("/admin/data-reset/history", DataResetApi.HistoryAsync);
        // Named roles + data permissions.
        SecurityAdminApi.MapTalroriaSecurityAdmin(api);
        // Persona/capability security model introspection + rebuild.
        SecurityModelApi.MapTalroriaSecurityModel(api);

        // Key-reports registry + effective rights contract.
        PermissionObjectsApi.MapTalroriaPermissionObjects(api);
        // Time/location access policy.
        AccessPolicyApi.MapTalroriaAccessPolicy(api);
        // The party statement is an ordinary GET report, and PrintersApi then adds its own routes
        // to the group.
        api.MapGet("/reports/party-statement", PartyStatementApi.PartyStatementAsync);
        PrintersApi.Map(api);

        // ---- Financial statements (Sproc_9.cs + V2 computations) ----
        api.MapGet("/reports/tb", ReportsApi.TrialBalanceAsync);
        // The financial statements are all GETs on literal paths, all served by ReportsApi.
        api.MapGet("/reports/pl", ReportsApi.ProfitLossAsync);
        api.MapGet("/reports/centre-profit", ReportsApi.CentreProfitAsync);
        api.MapGet("/reports/bs", ReportsApi.BalanceSheetAsync);
        api.MapGet("/reports/statement-tree", ReportsApi.StatementTreeAsync);
        api.MapGet("/reports/financial-years", ReportsApi.FinancialYearsAsync);

        // ---- Corporate tax (computation over PL + depreciation + adjustments) ----
        api.MapGet("/reports/corporate-tax", ReportsApi.CorporateTaxAsync);
        // Corporate tax has a report under /reports, and a rule, a preview and saved computations
        // under /vat/corporate-tax. Saved computations are listed and created on one path and read
        // by GUID.
        api.MapGet("/vat/corporate-tax/rule", CorporateTaxApi.RuleAsync);
        api.MapPost("/vat/corporate-tax/preview", CorporateTaxApi.PreviewAsync);
        api.MapGet("/vat/corporate-tax/computations", CorporateTaxApi.HistoryAsync);
        api.MapPost("/vat/corporate-tax/computations", CorporateTaxApi.SaveAsync);
        api.MapGet("/vat/corporate-tax/computations/{id:guid}", CorporateTaxApi.GetAsync);

        // ---- Inventory reports ----
        api.MapGet("/reports/stock", ReportsApi.StockAsync);

        // ---- Documents reports (SalesAging from COLEDGERDOCS via vw_outstanding_doc) ----
        api.MapGet("/reports/aging", ReportsApi.AgingAsync);
        // These register reports are all GETs on literal paths served by ReportsApi, except
        // posting-trail, which goes to PostingTrailApi.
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
        // Site-wide error reporting (stored; TALRORIA Support only).
        api.MapGet("/admin/errors", ErrorLogApi.ListAsync);
        // Support Center: SQL+app diagnostics, support-access grants, audit access.
        api.MapGet("/admin/diagnostics", SupportApi.DiagnosticsAsync);
        // Support access is one path with three verbs: GET reads, POST grants and DELETE revokes,
        // with no id in any of them.
        api.MapGet("/admin/support-access", SupportApi.GetAccessAsync);
        api.MapPost("/admin/support-access", SupportApi.GrantAccessAsync);
        api.MapDelete("/admin/support-access", SupportApi.RevokeAccessAsync);

        // ---- Stock/Bills registers (BooksController/LedgerBooksController) ----
        api.MapGet("/reports/stock-movement", ReportsApi.StockMovementAsync);
        // Landed cost and GRNI are served by ChargeReportsApi and GrniReportsApi, though they sit
        // in the ReportsApi register block.
        api.MapGet("/reports/landed-cost", ChargeReportsApi.LandedCostAsync);
        api.MapGet("/reports/grni", GrniReportsApi.GrniAsync);
        api.MapGet("/reports/vat-ledger", ReportsApi.VatLedgerAsync);
        api.MapGet("/reports/pdc", ReportsApi.PdcLedgerAsync);
        api.MapGet("/reports/pos-shifts", ReportsApi.PosShiftsReportAsync);
        api.MapGet("/reports/payroll", ReportsApi.PayrollReportAsync);
        api.MapGet("/reports/masters", ReportsApi.MasterListAsync);
        api.MapGet("/reports/pending-orders", ReportsApi.PendingOrdersAsync);
        // Cost true-up routes are split between /reports and /inventory/cost-trueup, but all go to
        // CostTrueUpApi, as does the inline document status route below.
        api.MapGet("/reports/sales-waiting", CostTrueUpApi.WaitingAsync);
        api.MapGet("/reports/cost-trueup-bridge", CostTrueUpApi.BridgeAsync);
        api.MapGet("/inventory/cost-trueup/proposals", CostTrueUpApi.ProposalsAsync);
        api.MapPost("/inventory/cost-trueup/settle", CostTrueUpApi.SettleAsync);
        // /reports/cost-trueup-bridge/months is one segment deeper than the bridge report, so the
        // two never compete.
        api.MapGet("/reports/cost-trueup-bridge/months", CostTrueUpApi.BridgeMonthsAsync);
        api.MapGet("/inventory/cost-trueup/conflicts", CostTrueUpApi.ConflictsAsync);
        api.MapPost("/inventory/cost-trueup/resolve-conflicts", CostTrueUpApi.ResolveConflictsAsync);
        api.MapPost("/inventory/cost-trueup/auto-run", CostTrueUpApi.AutoRunAsync);
        // Batch status endpoint (all of a doc's proposals in one round-trip).
        api.MapGet("/inventory/cost-trueup/doc/{id:guid}", async (Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        {
            // Scope-checked lookup, then the same permission as the main status banner.
            var companyId = await scope.CompanyIdAsync(ct);
            // The route matches only GUID text for id. IEntitlements, NpgsqlDataSource and
            // RequestScope come from dependency injection, and the CancellationToken is the
            // request-aborted token, so a dropped client cancels both the query and the status
            // call. actor may be null; the document-type check below is then skipped, while the
            // branch check is still called with the null actor.
            var actor = await scope.UserAsync(ct);
            // The connection lives only for this block and goes back to the pool before
            // DocStatusAsync runs, which receives the data source rather than this connection.
            await using (var conn = await db.OpenConnectionAsync(ct))
            {
                // Dapper fills the nullable tuple from the two columns by position, and no
                // matching row yields null. Because company_id is in the filter, a document of
                // another company, a missing id and a soft-deleted row all give the same result.
                // QuerySingleOrDefault throws if more than one row matches, which would come back
                // as a server error rather than this 404.
                var head = await conn.QuerySingleOrDefaultAsync<(string DocType, Guid? BranchId)?>(new CommandDefinition(
                    "SELECT doc_type, branch_id FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted", new { Id = id, CompanyId = companyId }, cancellationToken: ct));
                // Not-found is returned before any permission check, so this answer does not
                // depend on the caller's rights.
                if (head is null) return ApiErrors.NotFound($"Document {id} not found.");
                if (actor is not null)
                {
                    // "view" is the action checked against the stored doc_type. A non-null result
                    // is the error response itself, and returning it stops the request before any
                    // status is read.
                    var deny = DocsApi.RequireDocPermission(actor, head.Value.DocType, "view"); if (deny is not null) return deny;
                }
                // Runs after the type check, so a caller failing both gets the type-permission
                // error. A null branch_id is passed on as-is, and its meaning is left to
                // RequireBranchAccess.
                var branchDeny = DocsApi.RequireBranchAccess(actor, head.Value.BranchId); if (branchDeny is not null) return branchDeny;
            }
            // Reached only when the document exists in the caller's company and both checks
            // returned null; the original arguments are forwarded unchanged.
            return await CostTrueUpApi.DocStatusAsync(id, ent, db, scope, ct);
        });
        // Asset registers go to AssetReportsApi, while the prepaid and RCM registers below go to
        // AmortizationApi and RcmApi.
        api.MapGet("/reports/fixed-asset-register", AssetReportsApi.RegisterAsync);
        api.MapGet("/reports/depreciation-schedule", AssetReportsApi.ScheduleAsync);
        api.MapGet("/reports/asset-movement", AssetReportsApi.MovementAsync);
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
        // Account, bank and cash-flow statements here come from ReportsApi. The ledger and credit
        // statements that follow come from LedgerBooksApi on separate paths.
        api.MapGet("/reports/account-statement", ReportsApi.AccountStatementAsync);
        api.MapGet("/reports/bank-statement", ReportsApi.BankStatementAsync);
        api.MapGet("/reports/cash-flow", ReportsApi.CashFlowReportAsync);
        api.MapGet("/reports/ledger-statement", LedgerBooksApi.LedgerStatementAsync);
        api.MapGet("/reports/credit-statement", LedgerBooksApi.CreditStatementAsync);
        api.MapGet("/reports/outstanding-balances", LedgerBooksApi.OutstandingBalancesAsync);
        api.MapGet("/reports/group-wise", LedgerBooksApi.GroupWiseAsync);
        // group-wise-tree is a separate literal path, not a sub-path of group-wise.
        api.MapGet("/reports/group-wise-tree", LedgerBooksApi.GroupTreeAsync);
        api.MapGet("/reports/cash-bank-book", LedgerBooksApi.CashBankBookAsync);
        // Stock / Day registers (StockBooksController/DayBooksController).
        api.MapGet("/reports/stock-report", StockBooksApi.StockReportAsync);
        // Stock, day, party, trade and tax books each map to their own *BooksApi class.
        api.MapGet("/reports/stock-godowns", StockBooksApi.StockGodownsAsync);
        api.MapGet("/reports/item-movement", StockBooksApi.ItemMovementAsync);
        api.MapGet("/reports/day-summary", DayBooksApi.DaySummaryAsync);
        api.MapGet("/reports/day-book", DayBooksApi.DayBookAsync);
        api.MapGet("/reports/asset-purchase", DayBooksApi.AssetPurchaseAsync);
        // aging-book and overpaid-book are distinct paths from /reports/aging and
        // /reports/overpaid above, which ReportsApi serves.
        api.MapGet("/reports/aging-book", PartyBooksApi.AgingAsync);
        api.MapGet("/reports/overpaid-book", PartyBooksApi.OverpaidAsync);
        api.MapGet("/reports/trade-analysis", TradeBooksApi.AnalysisAsync);
        api.MapGet("/reports/trade-lines", TradeBooksApi.LinesAsync);
        api.MapGet("/reports/trade-register", TradeBooksApi.RegisterAsync);
        api.MapGet("/reports/pending-documents", TradeBooksApi.PendingAsync);
        // The VAT return and tax report book go to TaxBooksApi, separate from the /vat routes
        // further down.
        api.MapGet("/reports/vat-return-201", TaxBooksApi.VatReturnAsync);
        api.MapGet("/reports/tax-report-book", TaxBooksApi.TaxReportAsync);
        // AnalysisBooksApi and StatementBooksApi add their own report routes to the group. A
        // template they share with this file fails only at request time, as an ambiguous match.
        AnalysisBooksApi.MapTalroriaAnalysisBooks(api);
        // Cash Flow, generalised Ledger Statement, and the Outstanding Balances register.
        StatementBooksApi.MapTalroriaStatementBooks(api);
        // These extended accounting reports are served by AccountingReportsExtApi on literal
        // paths.
        api.MapGet("/reports/fund-flow", AccountingReportsExtApi.FundFlowAsync);
        api.MapGet("/reports/overpaid-docs", AccountingReportsExtApi.OverpaidDocsAsync);
        api.MapGet("/reports/ar-ap-reconciliation", AccountingReportsExtApi.ArApReconciliationAsync);
        // Books-integrity record-check registry.
        api.MapGet("/reports/books-integrity/checks", BooksIntegrityApi.List);
        // {key} is unconstrained, yet GET /reports/books-integrity/checks still reaches List
        // because a literal segment outranks a parameter. A check whose key is checks therefore
        // cannot be run through this route.
        api.MapGet("/reports/books-integrity/{key}", BooksIntegrityApi.RunAsync);
        // VAT by party (summary + drill).
        api.MapGet("/reports/vat-by-party", ReportsApi.VatByPartyAsync);
        // POS analytics.
        api.MapGet("/reports/pos-tender-mix", ReportsApi.PosTenderMixAsync);
        api.MapGet("/reports/pos-hourly", ReportsApi.PosHourlyAsync);
        // HR/payroll op reports.
        api.MapGet("/reports/wps", ReportsApi.WpsRegisterAsync);
        // The HR reports (WPS register, employee advances, expiry and gratuity) are all GETs
        // served by ReportsApi.
        api.MapGet("/reports/employee-advances", ReportsApi.EmployeeAdvancesAsync);
        api.MapGet("/reports/employee-expiry", ReportsApi.EmployeeExpiryAsync);
        api.MapGet("/reports/gratuity", ReportsApi.GratuityLiabilityAsync);
        // Worksheet and FAF are reads and filing is a POST. Settings are GET/PUT on one path, and
        // import VAT has a GET register and a POST on the same path.
        api.MapGet("/vat/worksheet", VatApi.WorksheetAsync);
        api.MapGet("/vat/faf", VatApi.FafAsync);
        api.MapPost("/vat/file", VatApi.FileAsync);
        api.MapGet("/vat/settings", VatApi.SettingsAsync);
        api.MapPut("/vat/settings", VatApi.SaveSettingsAsync);
        api.MapGet("/vat/import-vat", VatApi.ImportVatRegisterAsync);
        api.MapPost("/vat/import-vat", VatApi.RecordImportVatAsync);
        EInvoiceApi.MapTalroriaEInvoices(api);

        // ---- GCC metadata ----
        api.MapGet("/metadata/document-types", MetadataApi.DocumentTypesAsync);

        // ---- Documents (Trn_DocOverallMaster; SP spTransaction/spFetchDocNoIndex) ----
        api.MapGet("/docs", DocsApi.ListAsync);
        // Cross-doc line history per customer / supplier + item.
        api.MapGet("/docs/line-history", DocsApi.LineHistoryAsync);
        // Cross-domain REF duplicate check (HISTORY preflight).
        api.MapGet("/docs/manual-ref-check", DocsApi.ManualRefCheckAsync);
        // Chain, timeline and comments hang off the document GUID. Timeline and comments go to
        // DocTimelineApi, and the rest of this block goes to DocsApi.
        api.MapGet("/docs/{id:guid}/chain", DocsApi.ChainAsync);
        api.MapGet("/docs/{id:guid}/timeline", DocTimelineApi.TimelineAsync);
        api.MapPost("/docs/{id:guid}/comments", DocTimelineApi.AddCommentAsync);
        api.MapGet("/docs/{id:guid}/attachments", DocsApi.ListAttachmentsAsync);
        api.MapPost("/docs/{id:guid}/attachments", DocsApi.UploadAttachmentAsync);
        // Attachment routes nest a second GUID, so both id and attachmentId must parse. GET and
        // DELETE on that path differ only by verb.
        api.MapGet("/docs/{id:guid}/attachments/{attachmentId:guid}", DocsApi.DownloadAttachmentAsync);
        api.MapDelete("/docs/{id:guid}/attachments/{attachmentId:guid}", DocsApi.DeleteAttachmentAsync);
        api.MapGet("/docs/{id:guid}/pdf", DocsApi.PdfAsync);
        // line-history and manual-ref-check are two segments deep like this route, but they are
        // literals and not GUID text, so neither can reach GetAsync.
        api.MapGet("/docs/{id:guid}", DocsApi.GetAsync);
        // Reserved app/device-issued ids are not client-arbitrary document sources.
        api.MapPost("/docs/{type}/draft", DocsApi.CreateDraftAsync).AddEndpointFilter(DocsApi.ReservedSourceFilterAsync);
        // ReservedSourceFilterAsync is attached to this endpoint, not the group. It runs before
        // SaveDraftAsync and can return its own result instead.
        api.MapPut("/docs/{id:guid}", DocsApi.SaveDraftAsync).AddEndpointFilter(DocsApi.ReservedSourceFilterAsync);
        // {type} is unconstrained, so a GUID-shaped segment fits both this template and POST
        // /docs/{id:guid}/submit. ASP.NET Core ranks a constrained parameter above an
        // unconstrained one, so GUIDs go to SubmitDraftAsync and any other text goes to
        // SubmitAsync.
        api.MapPost("/docs/{type}/submit", DocsApi.SubmitAsync).AddEndpointFilter(DocsApi.ReservedSourceFilterAsync);
        // Of the document write routes, create-draft, save-draft, submit-by-type and amend carry
        // ReservedSourceFilterAsync. This submit by id, cancel, charges and convert are mapped
        // without it.
        api.MapPost("/docs/{id:guid}/submit", DocsApi.SubmitDraftAsync);
        api.MapPost("/docs/{id:guid}/amend", DocsApi.AmendAsync).AddEndpointFilter(DocsApi.ReservedSourceFilterAsync);
        // Cancellation, charges and conversion are POST actions on the document GUID, not PUT
        // changes to the document resource.
        api.MapPost("/docs/{id:guid}/cancel", DocsApi.CancelWithReasonAsync);
        api.MapPost("/docs/{id:guid}/charges", DocsApi.AddChargeAsync);
        api.MapPost("/docs/{id:guid}/convert", DocsApi.ConvertAsync);
        // From here on, each helper adds a whole area's routes to the same group, so they inherit
        // the /api/v1 prefix, authorization and group filters. Their templates are defined with
        // their handlers, and an overlap with this file surfaces only as an ambiguous match when a
        // request arrives.
        DocWorkflowPolicy.MapTalroriaDocWorkflow(api);
        QuotationRevisions.MapTalroriaQuotationRevisions(api);
        AdvanceOrderLink.MapTalroriaAdvanceOrderLink(api);
        AdvanceTaxDocs.MapTalroriaAdvanceTaxDocs(api);
        PrintFiguresApi.MapTalroriaPrintFigures(api);
        PrintPayloadApi.MapTalroriaPrintPayload(api);
        // The POS area is spread across five helpers, each adding routes for its own part to the
        // group.
        PosApi.MapTalroriaPos(api);
        PosCashApi.MapTalroriaPosCash(api);
        PosEventsApi.MapTalroriaPosEvents(api);
        PosSaleExtrasApi.MapTalroriaPosSaleExtras(api);
        PosExchangeApi.MapTalroriaPosExchange(api);
        VanApi.MapTalroriaVan(api);
        DayEndApi.MapTalroriaDayEnd(api);
        // The owner digest and management helpers have Map… names without the Talroria prefix, but
        // they are called the same way and receive the same group.
        OwnerDigestApi.MapOwnerDigest(api);
        ManagementSalesApi.MapManagementSales(api);
        ManagementFinanceApi.MapManagementFinance(api);
        ManagementOpsApi.MapManagementOps(api);
        BusinessDayEndApi.MapTalroriaBusinessDayEnd(api);
        SalesActivityApi.MapTalroriaSalesActivity(api);
        CommissionApi.MapTalroriaCommission(api);
        CardSettlementsApi.MapTalroriaCardSettlements(api);
        SharingApi.MapTalroriaSharing(api);
        PaymentModesApi.MapTalroriaPaymentModes(api);
        PdcApi.MapTalroriaPdc(api);
        AdvanceTaxInvoice.MapTalroriaAdvanceTaxInvoice(api);
        ChequeApi.MapTalroriaCheque(api);
        ApprovalsApi.MapTalroriaApprovals(api);
        WorkflowApi.MapTalroriaWorkflows(api);
        NotificationsApi.MapTalroriaNotifications(api);
        RemindersAndControlsApi.MapTalroriaRemindersAndControls(api);
        TemplatesApi.MapTalroriaTemplates(api);
        CustomFieldsApi.MapTalroriaCustomFields(api);
        TextVariablesApi.MapTalroriaTextVariables(api);
        ItemImagesApi.MapTalroriaItemImages(api);
        ItemTabsApi.MapTalroriaItemTabs(api);
        CurrenciesApi.MapTalroriaCurrencies(api);
        AuditApi.MapTalroriaAudit(api);
        RecycleBinApi.MapTalroriaRecycleBin(api);
        ProjectReadinessApi.MapTalroriaProjectReadiness(api);
        // Sync, relay and license activation add their routes here too, so they need the same
        // sign-in as the rest of the map.
        SyncApi.MapTalroriaSync(api);
        EdgeRelayExtensions.MapTalroriaRelay(api);   // /relay/* endpoints (device + front-end)
        LicenseActivationApi.MapTalroriaLicenseActivation(api);   // /license/activate/* proxy endpoints
        SearchApi.MapTalroriaSearch(api);
        ModulesApi.MapTalroriaModules(api);
        DailyReportApi.Map(api);
        ProposalLibraryApi.MapTalroriaProposalLibrary(api);
        ServiceContractsApi.MapTalroriaServiceContracts(api);
        // Garage routes are the last ones added; nothing else is mapped on the group after this
        // point.
        GarageApi.MapTalroriaGarage(api);

        // The group itself is not returned, so any further route that needs the /api/v1 prefix and
        // the group's requirements must be added inside this method.
        return app;
    }
}
