/*
 * Decides which permission key, if any, a request needs, given its HTTP method and URL path. Every
 * entry point first runs the path through NormalizedSegments, which strips the query string,
 * lowercases, drops a leading api/v1 and turns GUID segments into '*'. Required then takes one of
 * two routes. For docs routes it derives a key from the document type. Otherwise it walks the
 * ordered Rules array and returns the key held in the first matching rule's slot for that method.
 * IsKnownRoute reuses the same normalizing and prefix matching to say whether anything covers a
 * path, and the static table is built once and only read afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Talroria.Edge.Security;

/// <summary>
/// Single source of truth for the permission matrix on the engine.
/// Every /api/v1 route maps to one base permission key per method (view/create/amend/delete)
/// or is intentionally public/token-scoped with no key.
/// Patterns are matched segment-by-segment against the normalized path; '*' matches
/// any single segment (used to collapse UUID route params).
/// </summary>
public static class PermissionCatalog
{
    /// <summary>
    /// One row of the matrix: a slash-separated pattern plus one optional key for each method
    /// group. A null slot means that method needs no key on a path matching this pattern, and
    /// Required returns that null without looking at later rules. Patterns must be written in
    /// lowercase, because the request path is lowercased before the ordinal comparison in Matches.
    /// Mixed-case patterns would therefore never match.
    /// </summary>
    private sealed record Rule(
        string Pattern,
        string? View = null,
        string? Create = null,
        string? Amend = null,
        string? Delete = null)
    {
        /// <summary>
        /// Split once when the rule is built, so each lookup compares string arrays instead of
        /// re-splitting the pattern per request. RemoveEmptyEntries makes a stray leading or
        /// trailing slash in a pattern harmless. A '*' segment is kept as a literal string that
        /// Matches treats as a wildcard. The initializer reads the positional Pattern parameter, so
        /// Segments always agrees with Pattern.
        /// </summary>
        internal string[] Segments { get; } =
            Pattern.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
    }

    // Ordered: first match wins. Specific routes before generic prefixes.
    private static readonly Rule[] Rules =
    {
        R("auth"),

        // Company & settings
        R("company/profile", amend: "settings.amend"),
        R("company/tax-identity", amend: "settings.amend"),
        R("currencies", create: "settings.create", amend: "settings.amend"),
        R("fx-rates", create: "settings.create", amend: "settings.amend", delete: "settings.amend"),
        R("payment-modes", create: "settings.create", amend: "settings.amend"),
        R("expense-types", create: "settings.create", amend: "settings.amend"),
        R("custom-fields", create: "settings.create", amend: "settings.amend", delete: "settings.amend"),
        R("print-variables", create: "settings.create", amend: "settings.amend", delete: "settings.amend"),
        // Proposal library (texts, signatories, templates, tab setting): kept like the other print masters.
        R("proposal-blocks", create: "settings.create", amend: "settings.amend", delete: "settings.amend"),
        R("proposal-signatories", create: "settings.create", amend: "settings.amend", delete: "settings.amend"),
        R("proposal-templates", create: "settings.create", amend: "settings.amend", delete: "settings.amend"),
        R("proposal-settings", amend: "settings.amend"),
        R("templates/*/set-default", create: "designers.amend"),
        R("templates/my-paper"),
        R("templates/validate", create: "designers.view"),
        R("templates/*/versions", view: "designers.view"),
        R("templates/preview-pdf", create: "designers.view"),
        R("templates/inspect-pdf", create: "designers.view"),
        R("templates", create: "designers.create", amend: "designers.amend", delete: "designers.amend"),
        R("sync", view: "settings.view", create: "settings.amend"),
        R("master-codes/rules", view: "settings.view", create: "settings.amend", amend: "settings.amend"),
        R("master-codes/hint"),
        R("master-codes/check"),
        R("master-codes/records"),
        R("relay/status", view: "settings.view"),
        R("relay/pairing/readiness", view: "settings.view"),
        R("relay/settings", view: "settings.view", amend: "settings.amend"),
        R("relay/pairing/mobile", create: "settings.amend"),
        R("relay/remote-links",
            view: "settings.amend", create: "settings.amend", amend: "settings.amend", delete: "settings.amend"),
        R("relay/desktop-pcs",
            view: "settings.amend", create: "settings.amend", amend: "settings.amend", delete: "settings.amend"),
        R("license/activate", create: "settings.amend"),
        R("license/offline-request", view: "settings.view"),
        R("license/import", create: "settings.amend"),
        R("license/status", view: "settings.view"),
        R("search"),
        R("metadata/document-types"),
        R("security/me"),
        // Security & admin
        R("security", view: "security.view", create: "security.amend", amend: "security.amend", delete: "security.amend"),
        R("audit", view: "security.view"),
        R("admin/errors", view: "security.view"),
        R("admin/report-access", view: "security.view", amend: "security.amend"),
        R("admin/rebuild-facts", create: "security.amend"),
        R("admin/repair", create: "security.amend"),
        R("reports/posting-trail", view: "reports.view"),
        R("reports/books-integrity", view: "reports.view"),
        R("users/*/unlock", create: "security.amend"),
        R("users", view: "security.view", create: "security.create", amend: "security.amend"),
        R("admin/readiness", view: "security.view", create: "security.amend", amend: "security.amend"),
        R("admin/data-mode", view: "security.view", create: "security.amend", amend: "security.amend"),
        R("admin/data-reset", view: "security.view", create: "security.amend"),
        R("admin/security/lockouts", view: "security.view", create: "security.amend"),
        R("admin/security/sign-ins", view: "security.view"),
        R("admin/security/sessions", view: "security.view", create: "security.amend"),
        R("recycle-bin/*/*/restore", create: "security.amend"),
        R("recycle-bin/*/*/purge", delete: "security.amend"),
        R("recycle-bin", view: "security.view"),
        R("settings/backup/runs/*/restore", create: "security.create"),
        R("settings/backup/restore", view: "security.view", create: "security.create"),
        R("settings/backup/upload", create: "security.create"),
        R("settings/backup/runs/*/download", view: "security.create"),
        R("settings/backup/cloud", view: "security.view", create: "security.create", amend: "security.amend"),
        R("settings/backup/files", view: "security.view"),
        R("settings/backup/export", view: "reports.export"),
        R("settings/export", amend: "settings.amend"),
        R("settings/costing", amend: "settings.amend"),
        R("settings/credit-control", amend: "settings.amend"),
        R("settings/labels", amend: "settings.amend"),
        R("settings/print-stationery", amend: "settings.amend"),
        R("settings/print-brand", amend: "settings.amend"),
        R("settings/print-discounts", amend: "settings.amend"),
        R("printers/windows", view: "settings.view"),
        R("printers/test", create: "settings.amend"),
        R("printers", amend: "settings.amend"),
        R("print/labels"),
        R("settings/label-cipher", amend: "settings.amend"),
        R("label-cipher/encode-items"),
        R("labels/item-data"),
        R("label-cipher/encode"),
        R("label-cipher/decode"),
        R("settings/document-entry", amend: "settings.amend"),
        R("settings/pos", amend: "settings.amend"),
        R("settings/posting-controls", amend: "settings.amend"),
        R("settings/doc-workflow", view: "settings.view", amend: "settings.amend"),
        R("settings/theme", amend: "settings.amend"),
        R("settings/sharing", view: "settings.view", amend: "settings.amend"),
        R("settings/owner-digest", view: "settings.view", amend: "settings.amend"),
        R("settings/security-policy", view: "security.view", amend: "security.amend"),
        R("settings/auth-policy", view: "security.view", amend: "security.amend"),
        R("settings/support-telemetry", view: "settings.view", amend: "security.amend"),
        R("admin/diagnostics", view: "security.view", amend: "security.amend"),
        R("admin/support-access", view: "security.view", create: "security.create", amend: "security.amend", delete: "security.create"),
        R("update", create: "security.create"),
        R("settings", view: "settings.view", create: "settings.create", amend: "settings.amend"),
        R("branches", view: "settings.view", create: "settings.create", amend: "settings.amend"),
        R("tax-codes", view: "settings.view", create: "settings.create", amend: "settings.amend"),
        // Masters
        R("parties"),
        R("items/bulk-vat-code", create: "inventory.amend"),
        R("items/bulk-pos-visibility", create: "inventory.amend"),
        R("items/*/limits", view: "inventory.view", create: "inventory.amend", amend: "inventory.amend", delete: "inventory.amend"),
        R("items/*/suppliers", view: "inventory.view", create: "inventory.amend", amend: "inventory.amend", delete: "inventory.amend"),
        R("items/*/opening-stock", view: "inventory.view", create: "inventory.amend", amend: "inventory.amend", delete: "inventory.amend"),
        R("items/*/images", view: "inventory.view", create: "inventory.amend", amend: "inventory.amend", delete: "inventory.amend"),
        R("items", view: "inventory.view", create: "inventory.create", amend: "inventory.amend"),
        R("warehouses", view: "inventory.view", create: "inventory.create", amend: "inventory.amend"),
        R("warranty-jobs/*/status", create: "inventory.amend"),
        R("warranty-jobs", view: "inventory.view", create: "inventory.create"),
        R("serials", view: "inventory.view", create: "inventory.create"),
        // Stock operations (documents)
        R("inventory/transfers", create: "inventory.submit"),
        R("inventory/adjustments", create: "inventory.submit"),
        R("inventory/reconciliation", create: "inventory.submit"),
        R("inventory/bom", view: "inventory.view", create: "inventory.create", amend: "inventory.amend", delete: "inventory.amend"),
        R("inventory/production", create: "inventory.submit"),
        R("inventory/cost-trueup/settle", create: "inventory.submit"),
        R("inventory/cost-trueup/resolve-conflicts", create: "inventory.submit"),
        R("inventory/cost-trueup/auto-run", create: "inventory.submit"),
        R("inventory", view: "inventory.view"),
        R("price-lists", view: "inventory.view", create: "inventory.create", amend: "inventory.amend"),
        R("discount-rules", view: "inventory.view", create: "inventory.create", amend: "inventory.amend"),
        // Accounting masters / setup
        R("accounts", view: "accounting.view", create: "accounting.create", amend: "accounting.amend"),
        R("petty-cash/floats", view: "accounting.view", create: "accounting.create", amend: "accounting.amend"),
        R("petty-cash/counts", view: "accounting.view"),
        R("petty-cash/cash-count", create: "accounting.submit"),
        R("petty-cash/advances/*/settle", create: "accounting.submit"),
        R("petty-cash/advances", view: "accounting.view", create: "accounting.create"),
        R("accounting/bank-recon", view: "accounting.view", create: "accounting.amend"),
        R("accounting/advances", view: "accounting.view", create: "accounting.create"),
        R("accounting/amortization/schedules/*/cancel", create: "accounting.cancel"),
        R("accounting/amortization/schedules/*/lines/*/reverse", create: "accounting.cancel"),
        R("accounting/amortization/schedules/*/suspend", create: "accounting.amend"),
        R("accounting/amortization/schedules/*/resume", create: "accounting.amend"),
        R("accounting/year-end/closes", view: "accounting.view", create: "accounting.year-end"),
        R("accounting/year-end/settings", view: "accounting.view", amend: "accounting.year-end"),
        R("accounting/year-end", view: "accounting.view"),
        R("accounting/assets/depreciation-run", create: "accounting.submit"),
        R("accounting/assets/opening/post", create: "accounting.submit"),
        R("accounting/assets/*/dispose", create: "accounting.submit"),
        R("accounting/assets", view: "accounting.view", create: "accounting.create", amend: "accounting.amend", delete: "accounting.cancel"),
        R("accounting/asset-categories", view: "accounting.view", create: "accounting.create", amend: "accounting.amend", delete: "accounting.cancel"),
        R("accounting/opening-balances", view: "accounting.view", create: "accounting.submit", amend: "accounting.amend", delete: "accounting.cancel"),
        R("migration", view: "accounting.migration", create: "accounting.migration", amend: "accounting.migration", delete: "accounting.migration"),
        R("import/batches", view: "settings.view", create: "settings.create", amend: "settings.amend"),
        R("accounting", view: "accounting.view", create: "accounting.create", amend: "accounting.amend"),
        R("pdc/*/undo", create: "accounting.cancel"),
        R("pdc", view: "accounting.view", create: "accounting.submit"),
        // Cheque printing: pre-printed stationery layouts and the printed-cheque log
        R("cheque/formats", view: "accounting.view", create: "accounting.amend", amend: "accounting.amend", delete: "accounting.amend"),
        R("cheque/print-log", view: "accounting.view", create: "accounting.print"),
        R("cheque", view: "accounting.view"),
        // Approval inbox, matrix and delegations
        R("approvals", view: "approval.view", create: "approval.act"),
        R("approval-matrix", view: "approval.view", create: "approval.matrix.manage", amend: "approval.matrix.manage", delete: "approval.matrix.manage"),
        R("approval-delegations", view: "approval.view", create: "approval.matrix.manage", amend: "approval.matrix.manage", delete: "approval.matrix.manage"),
        R("workflows", view: "workflow.view", create: "workflow.manage", amend: "workflow.manage", delete: "workflow.manage"),
        R("notifications", view: "notification.view", create: "notification.view"),
        // Payroll
        R("payroll/leave/requests/*/approve", create: "employees.submit"),
        R("payroll/leave/requests/*/reject", create: "employees.submit"),
        R("payroll/leave/requests/*/cancel", create: "employees.create"),
        R("payroll/leave/adjust", create: "employees.amend"),
        R("payroll/advances/*/settle", create: "employees.submit"),
        R("payroll/advances/*/pause", create: "employees.amend"),
        R("payroll/config", view: "employees.view", amend: "employees.amend"),
        R("payroll/heads", view: "employees.view", create: "employees.amend", amend: "employees.amend"),
        R("payroll/leave/types", view: "employees.view", create: "employees.amend", amend: "employees.amend"),
        R("payroll/structure", view: "employees.view", amend: "employees.amend"),
        R("payroll/adjustments", view: "employees.view", create: "employees.create", delete: "employees.create"),
        R("payroll/leave", view: "employees.view", create: "employees.create"),
        R("payroll/runs/*/wps", view: "employees.export"),
        R("payroll/runs/*/approve", create: "employees.submit"),
        R("payroll/runs/*/pay", create: "employees.submit"),
        R("payroll/runs/generate", create: "employees.create"),
        R("payroll/runs", view: "employees.view"),
        R("payroll/advances", view: "employees.view", create: "employees.create"),
        R("payroll", view: "employees.view", create: "employees.create"),
        R("employees", view: "employees.view", create: "employees.create", amend: "employees.amend"),
        R("pos/promotions/evaluate", create: "pos.submit"),
        R("pos/cash/settings", view: "pos.view", amend: "settings.amend"),
        R("pos/cash/counter-accounts", view: "pos.view"),
        R("pos/cash/movements", view: "pos.view", create: "pos.create"),
        R("pos/shifts/*/x", view: "pos.print"),
        R("pos/sales", create: "pos.submit"),
        R("pos/approvals", create: "pos.submit"),
        R("pos/events", view: "pos.audit", create: "pos.submit"),
        R("pos/returns", create: "pos.refund"),
        R("pos/cancellations", create: "pos.cancel"),
        R("pos/exchanges", create: "pos.refund"),
        R("pos/receipts/lookup", view: "pos.view"),
        R("pos/receipts", view: "pos.view", create: "pos.print"),
        R("pos/queue/discard-approval", create: "pos.submit"),
        R("pos/items/*/image", view: "pos.view"),
        R("pos/drawer", create: "pos.create"),
        R("pos/day-close/*/reopen", create: "security.amend"),
        R("pos/day-close/run", create: "pos.submit"),
        R("pos/day-close", view: "pos.view"),
        R("pos/shifts/open", create: "pos.create"),
        R("pos/shifts/*/z", view: "pos.print"),
        R("pos/shifts/*/close", create: "pos.submit"),
        R("pos/extras-settings", view: "pos.view", amend: "settings.amend"),
        R("pos/cashiers/verify", create: "pos.submit"),
        R("pos/customers", view: "pos.view", create: "pos.create"),
        R("pos", view: "pos.view"),
        // Service contracts: the svc.* rights the handlers themselves check (billing, settings, change visits).
        R("service-contracts/billing", view: "svc.bill", create: "svc.bill"),
        R("service-contracts/settings", view: "svc.view", amend: "svc.settings"),
        R("service-contracts", view: "svc.view", create: "svc.amend", amend: "svc.amend", delete: "svc.amend"),
        // Field sales
        R("field/sessions/*/revoke", create: "fieldsales.manage"),
        R("field/sessions/*/blocks", create: "fieldsales.sell"),
        R("field/sessions/*/close", create: "fieldsales.sell"),
        R("field/sessions/open", create: "fieldsales.sell"),
        R("field/sessions/current", view: "fieldsales.sell"),
        R("field/sessions", view: "fieldsales.manage"),
        R("field/commands", create: "fieldsales.sell"),
        R("field/pack", view: "fieldsales.sell"),
        R("field/rejected", view: "fieldsales.manage"),
        // Sales activity (CRM layer) routes. Specific before generic.
        R("sales-activity/lookups", view: "salesact.view", create: "salesact.settings", amend: "salesact.settings"),
        R("sales-activity/settings", view: "salesact.view", amend: "salesact.settings"),
        R("sales-activity/teams", view: "salesact.view", create: "salesact.settings", delete: "salesact.settings"),
        R("sales-activity/salesmen", view: "salesact.view"),
        R("sales-activity/prospects", view: "salesact.view", create: "salesact.create", amend: "salesact.amend"),
        R("sales-activity/cycles", view: "salesact.view", create: "salesact.create", amend: "salesact.amend", delete: "salesact.amend"),
        R("sales-activity/enquiries/*/status", create: "salesact.amend"),
        R("sales-activity/enquiries/*/follow-up", create: "salesact.amend"),
        R("sales-activity/enquiries/*/quotation", create: "salesact.amend"),
        R("sales-activity/enquiries/*/attachments", view: "salesact.view", create: "salesact.amend"),
        R("sales-activity/enquiries", view: "salesact.view", create: "salesact.create", amend: "salesact.amend"),
        R("sales-activity/attachments", view: "salesact.view", delete: "salesact.amend"),
        R("sales-activity/plans/*/approve", create: "salesact.approve"),
        R("sales-activity/plans/*/reject", create: "salesact.approve"),
        R("sales-activity/plans", view: "salesact.view", create: "salesact.create", amend: "salesact.amend"),
        R("sales-activity/plan-lines", view: "salesact.view", create: "salesact.create", amend: "salesact.amend", delete: "salesact.amend"),
        R("sales-activity/day", view: "salesact.view"),
        R("sales-activity/visits", view: "salesact.view", create: "salesact.create", amend: "salesact.amend"),
        R("sales-activity/tasks", view: "salesact.view"),
        R("sales-activity/reports", view: "salesact.reports"),
        R("sales-activity/analysis", view: "salesact.reports"),
        // Sales commission. Specific first.
        R("commission/status"),
        R("commission/my", view: "commission.view"),
        R("commission/settings/convert-pos", create: "commission.settings"),
        R("commission/standard-accounts", create: "commission.settings"),
        R("commission/settings", view: "commission.settings", amend: "commission.settings"),
        R("commission/calculate", create: "commission.calculate"),
        R("commission/statements/*/submit", create: "commission.calculate"),
        R("commission/statements/*/reopen", create: "commission.calculate"),
        R("commission/statements/*/approve", create: "commission.approve"),
        R("commission/statements/*/pay", create: "commission.pay"),
        R("commission/statements/*/void", create: "commission.void"),
        R("commission/statements/*/adjustments", create: "commission.adjust"),
        R("commission/payouts/*/reverse", create: "commission.pay"),
        R("commission/advances", view: "commission.view.all", create: "commission.advance"),
        R("commission", view: "commission.view.all"),
        // Card-scheme settlement & fee accrual. Specific paths first.
        R("card-fees/standard-accounts", create: "card.fees.settings"),
        R("card-fees/month-end-accrual", create: "card.settlement.post"),
        R("card-fees/settings", view: "card.settlement.view", amend: "card.fees.settings"),
        R("card-chargebacks", view: "card.settlement.view", create: "card.chargeback.manage", amend: "card.chargeback.manage"),
        R("card-bank", view: "card.settlement.view", create: "card.bank.import", amend: "card.bank.import"),
        R("card-settlements/import", create: "card.settlement.manage"),
        R("card-settlements/*/lines/*/match", create: "card.settlement.manage"),
        R("card-settlements/*/lines/*/unmatch", create: "card.settlement.manage"),
        R("card-settlements/*/accept-suggestions", create: "card.settlement.manage"),
        R("card-settlements/*/discard", create: "card.settlement.manage"),
        R("card-settlements/*/post", create: "card.settlement.post"),
        R("card-settlements/*/reverse", create: "card.settlement.reverse"),
        R("card-settlements", view: "card.settlement.view", create: "card.settlement.manage", amend: "card.settlement.manage"),
        // Day-end control
        R("day-end/status", view: "accounting.view"),
        R("day-end/history", view: "accounting.view"),
        R("day-end/close", create: "dayend.close"),
        R("day-end/*/reopen", create: "dayend.reopen"),
        // VAT / compliance (tax data export is a privileged action)
        R("vat/faf", view: "vat.export"),
        R("e-invoices/*/xml", view: "vat.export"),
        R("e-invoices/draft/*/xml", view: "vat.export"),
        R("e-invoices/use-company-details", create: "settings.amend"),
        R("e-invoices/dispatch", create: "vat.export"),
        R("e-invoices/inbound", create: "vat.export"),
        R("e-invoices", view: "vat.view"),
        R("rcm/declarations", view: "vat.view", create: "vat.export"),
        R("rcm/evaluate", create: "vat.view"),
        R("vat/file", create: "vat.export"),
        R("vat/settings", view: "vat.view", amend: "settings.amend"),
        R("vat/import-vat", view: "vat.view", create: "accounting.create"),
        // Corporate income tax. Specific before generic prefix.
        R("vat/corporate-tax/preview", create: "vat.view"),
        R("vat/corporate-tax/computations", view: "vat.view", create: "vat.export"),
        R("vat/corporate-tax", view: "vat.view"),
        R("vat", view: "vat.view"),
        // ── Garage / workshop ─────────────────────────────────────────
        R("garage/masters/customer", view: "sales.amend", amend: "sales.amend"),
        R("garage/masters/supplier", view: "purchase.amend", amend: "purchase.amend"),
        R("garage/masters/insurer", view: "sales.amend", amend: "sales.amend"),
        R("garage/masters/item", view: "inventory.amend", amend: "inventory.amend"),
        R("garage/masters/item-group", view: "inventory.amend", amend: "inventory.amend"),
        R("garage/masters/item-category", view: "inventory.amend", amend: "inventory.amend"),
        R("garage/masters/item-brand", view: "inventory.amend", amend: "inventory.amend"),
        R("garage/masters/uom", view: "inventory.amend", amend: "inventory.amend"),
        R("garage/masters/tax-code", view: "settings.amend", amend: "settings.amend"),
        R("garage/masters/price-list", view: "inventory.amend", amend: "inventory.amend"),
        R("garage/masters/discount-rule", view: "inventory.amend", amend: "inventory.amend"),
        R("garage/masters/payment-mode", view: "settings.amend", amend: "settings.amend"),
        R("garage/masters/bank-account", view: "settings.amend", amend: "settings.amend"),
        R("garage/masters/cost-center", view: "settings.amend", amend: "settings.amend"),
        R("garage/masters/job-center", view: "settings.amend", amend: "settings.amend"),
        R("garage/masters/project-center", view: "settings.amend", amend: "settings.amend"),
        R("garage/masters/territory", view: "settings.amend", amend: "settings.amend"),
        R("garage/masters/payment-term", view: "settings.amend", amend: "settings.amend"),
        R("garage/masters/currency", view: "settings.amend", amend: "settings.amend"),
        R("garage/masters/warehouse", view: "inventory.amend", amend: "inventory.amend"),
        R("garage/masters/rack", view: "inventory.amend", amend: "inventory.amend"),
        R("garage/masters/branch", view: "settings.amend", amend: "settings.amend"),
        R("garage/masters/account", view: "accounting.amend", amend: "accounting.amend"),
        R("garage/masters/employee", view: "employees.amend", amend: "employees.amend"),
        R("garage/masters/department", view: "employees.amend", amend: "employees.amend"),
        R("garage/masters/designation", view: "employees.amend", amend: "employees.amend"),
        R("garage/masters/technician", view: "garage.workshop.manage", amend: "garage.workshop.manage"),
        R("garage/masters/user", view: "security.amend", amend: "security.amend"),
        R("garage/masters/role", view: "security.amend", amend: "security.amend"),
        R("garage/masters/vehicle-make", view: "garage.vehicles.amend", amend: "garage.vehicles.amend"),
        R("garage/masters/vehicle-model", view: "garage.vehicles.amend", amend: "garage.vehicles.amend"),
        R("garage/masters/bay", view: "garage.workshop.manage", amend: "garage.workshop.manage"),
        R("garage/masters/complaint", view: "settings.amend", amend: "settings.amend"),
        R("garage/vehicles/*/comeback-candidate", view: "garage.view"),
        R("garage/vehicles/*/history/full", view: "garage.vehicles.view"),
        R("garage/vehicles/*/history", view: "garage.vehicles.view"),
        R("garage/vehicles/*/file", view: "garage.vehicles.view"),
        R("garage/vehicles/*/legacy-history", view: "garage.vehicles.view"),
        R("garage/vehicles/*/recommendations", view: "garage.vehicles.view"),
        R("garage/vehicles/*/readings", view: "garage.vehicles.view", create: "garage.vehicles.create"),
        R("garage/vehicles/*/active", amend: "garage.vehicles.amend"),
        R("garage/vehicles", view: "garage.vehicles.view", create: "garage.vehicles.create", amend: "garage.vehicles.amend"),
        R("garage/vehicle-readings/*/void", create: "garage.vehicles.amend"),
        R("garage/lookup", view: "garage.vehicles.view"),
        R("garage/typeahead", view: "garage.vehicles.view"),
        R("garage/search", view: "garage.view"),
        R("garage/company-tax", view: "garage.view", amend: "settings.amend"),
        R("garage/setup", view: "garage.view", amend: "settings.amend"),
        R("garage/modules", amend: "settings.amend"),
        R("garage/stock-settings", view: "garage.vehicles.view", amend: "settings.amend"),
        R("garage/print/doc"),
        R("garage/print/estimate", view: "garage.view"),
        R("garage/next-service", create: "garage.view"),
        R("garage/print-profile", view: "settings.view", amend: "settings.amend", delete: "settings.amend"),
        R("garage/print-settings", amend: "settings.amend"),
        R("garage/day-close-settings", view: "garage.view", amend: "settings.amend"),
        R("garage/customer-terms", view: "garage.vehicles.view", amend: "settings.amend"),
        R("garage/customers/fleet-terms", view: "garage.view"),
        R("garage/fleet-statement/email", create: "garage.prices.view"),
        R("garage/fleet-statement", view: "garage.prices.view"),
        R("garage/customers/*/cars", view: "garage.customers.view"),
        R("garage/customers/*/jobs", view: "garage.customers.view"),
        R("garage/customers/*/contacts", view: "garage.customers.view", amend: "sales.amend"),
        R("garage/party-ids/*"),
        R("garage/owner-docs"),
        R("garage/owner-documents/expiring", view: "garage.bookings.view"),
        R("garage/company-ref", view: "garage.view"),
        R("garage/doc-types", view: "garage.view", create: "settings.amend", amend: "settings.amend"),
        R("garage/party-documents/expiring", view: "garage.bookings.view"),
        R("garage/party-id-settings", view: "settings.view", amend: "settings.amend"),
        R("garage/customers/*/type", amend: "sales.amend"),
        R("garage/customers", view: "garage.customers.view"),
        R("garage/plates/parse", view: "garage.vehicles.view"),
        R("garage/plate-regions", view: "garage.vehicles.view"),
        R("garage/estimate-first-settings", view: "garage.view", amend: "settings.amend"),
        R("garage/estimate-text-settings", view: "garage.view", amend: "settings.amend"),
        R("garage/jobs/*/estimate-text", view: "garage.view", amend: "garage.estimate.issue"),
        R("garage/estimate-first", view: "garage.view"),
        R("garage/jobs/*/estimate-first/approve", create: "garage.approval.record"),
        R("garage/jobs/*/estimate-first/decline", create: "garage.approval.record"),
        R("garage/jobs/*/estimate-first/print", view: "garage.print"),
        R("garage/jobs/*/estimate-first", view: "garage.view", create: "garage.estimate.issue"),
        R("garage/jobs/*/estimates/*/approval-link", create: "garage.estimate.issue"),
        R("garage/jobs/*/approval-links", view: "garage.view", create: "garage.estimate.issue"),
        R("garage/estimates", view: "garage.view"),
        R("garage/jobs/*/estimates/*/share", create: "garage.estimate.issue"),
        R("garage/jobs/*/estimates", view: "garage.view", create: "garage.estimate.issue"),
        // Approval mutations require garage.approval.record.
        R("garage/jobs/*/approval-code", create: "garage.approval.record"),
        R("garage/jobs/*/approval-proof", view: "garage.view"),
        R("garage/jobs/*/approvals/whole-job", create: "garage.approval.record"),
        R("garage/jobs/*/lines/*/manual-cost", amend: "garage.amend"),
        R("garage/jobs/*/lines", view: "garage.view", create: "garage.approval.record"),
        R("garage/jobs/*/approvals", view: "garage.view", create: "garage.approval.record"),
        R("garage/jobs/*/recommended", view: "garage.view"),
        R("garage/recommended", view: "garage.view"),
        R("garage/quotes/*/to-job", create: "garage.estimate.issue"),
        R("garage/jobs/*/payers", view: "garage.view", amend: "garage.create"),
        R("garage/jobs/*/part-preview", create: "garage.view"),
        R("garage/jobs/*/convert", create: "garage.create"),
        R("garage/jobs/*/stages", view: "garage.view", create: "garage.create"),
        R("garage/jobs/*/extra-draft", create: "garage.create"),
        R("garage/jobs/*/invoice-draft", create: "garage.create"),
        R("garage/jobs/*/billing", view: "garage.view"),
        R("garage/invoices", view: "garage.view"),
        R("garage/checklist-templates/*/active", amend: "garage.checklists.manage"),
        R("garage/checklist-templates/*/duplicate", create: "garage.checklists.manage"),
        R("garage/checklist-templates", view: "garage.view", create: "garage.checklists.manage", amend: "garage.checklists.manage"),
        R("garage/checklists/*/print", view: "garage.print"),
        R("garage/checklists/*/share", create: "garage.print"),
        R("garage/checklists", view: "garage.view", create: "garage.checklists.fill", amend: "garage.checklists.fill", delete: "garage.checklists.fill"),
        R("garage/jobs/*/checklists", view: "garage.view", create: "garage.checklists.fill"),
        R("garage/vehicle-body-types", view: "garage.vehicles.view"),
        R("garage/bookings", view: "garage.bookings.view", create: "garage.bookings.manage", amend: "garage.bookings.manage"),
        R("garage/reminders", view: "garage.bookings.view", create: "garage.bookings.manage"),
        R("garage/day-close"),
        R("garage/card-settlements"),
        R("garage/daily-digest"),
        R("garage/daily-report", view: "settings.amend", create: "settings.amend", amend: "settings.amend"),
        R("garage/vehicle-catalogue", view: "garage.view", create: "garage.vehicles.create"),
        R("garage/starter-catalogue/prices", create: "inventory.amend"),
        R("garage/starter-catalogue", view: "inventory.view", create: "inventory.create"),
        R("garage/jobs/*/release-check", view: "garage.view"),
        R("garage/jobs/*/release", view: "garage.view", create: "garage.release"),
        R("garage/releases", view: "garage.view"),
        R("garage/gate/check", view: "garage.gate.check"),
        R("garage/gate/passes", view: "garage.gate.check"),
        R("garage/gate/*/exit", create: "garage.gate.check"),
        R("garage/jobs/*/insurance/excess-invoice", create: "garage.insurance.invoice"),
        R("garage/jobs/*/insurance/insurer-invoice", create: "garage.insurance.invoice"),
        R("garage/jobs/*/insurance", view: "garage.insurance.view", amend: "garage.insurance.manage", delete: "garage.insurance.manage"),
        R("garage/insurance/excess-split", view: "garage.insurance.view"),
        R("garage/insurance/settings", view: "garage.insurance.view", amend: "settings.amend"),
        R("garage/insurers", view: "garage.insurance.view"),
        R("garage/quick-invoices", view: "sales.view"),
        R("garage/reports/not-invoiced", view: "garage.prices.view"),
        R("garage/reports/pending-invoices", view: "garage.prices.view"),
        R("garage/reports/released-with-balance", view: "garage.prices.view"),
        R("garage/reports/daily", view: "garage.prices.view"),
        R("garage/reports/business", view: "garage.prices.view"),
        R("garage/reports/vehicle-sales", view: "garage.prices.view"),
        R("garage/reports/job-pnl", view: "garage.prices.view"),
        R("garage/reports/job-documents", view: "garage.prices.view"),
        R("garage/reports/job-subwork", view: "garage.prices.view"),
        R("garage/reports/supplement-variance", view: "garage.prices.view"),
        R("garage/reports/claims", view: "garage.insurance.view"),
        R("garage/reports/insurer-ageing", view: "garage.insurance.view"),
        R("garage/reports/excess-invoices", view: "garage.insurance.view"),
        R("garage/reports/service-due", view: "garage.vehicles.view"),
        R("garage/reports/consumables-used", view: "garage.prices.view"),
        R("garage/reports/unknown-cost-sales", view: "garage.prices.view"),
        R("garage/reports/consumed-items", view: "garage.prices.view"),
        R("garage/reports/parts-report", view: "garage.prices.view"),
        R("garage/reports/service-sales", view: "garage.prices.view"),
        R("garage/reports/part-sales", view: "garage.prices.view"),
        R("garage/reports/car-sales", view: "garage.prices.view"),
        R("garage/reports/technician-sales", view: "garage.prices.view"),
        R("garage/reports/customer-sales", view: "garage.prices.view"),
        R("garage/reports/analytics", view: "garage.prices.view"),
        R("garage/reports", view: "garage.view"),
        R("garage/dashboard", view: "garage.view"),
        R("garage/performance", view: "garage.prices.view"),
        R("garage/targets", view: "garage.view", amend: "settings.amend"),
        R("garage/dashboards", view: "garage.view"),
        R("garage/jobs/*/header", amend: "garage.amend"),
        R("garage/jobs/*/driver", amend: "garage.amend"),
        R("garage/jobs/funnel", view: "garage.view"),
        R("garage/jobs/board", view: "garage.view"),
        R("garage/jobs/*/hub", view: "garage.view"),
        R("garage/jobs/*/timeline", view: "garage.view"),
        R("garage/jobs/*/notes", create: "garage.view"),
        R("garage/jobs/*/documents", view: "garage.view"),
        R("garage/jobs/*/cost", view: "garage.prices.view"),
        R("garage/jobs/*/consistency", view: "accounting.view"),
        R("garage/jobs/*/print", view: "garage.print"),
        R("garage/jobs/*/linked-docs", view: "garage.view"),
        R("garage/jobs/*/reopen", create: "garage.release.override"),
        R("garage/jobs/*/cancel", create: "garage.job.cancel"),
        R("garage/jobs/*/consumables", view: "garage.view", create: "garage.workshop.manage"),
        R("garage/consumables/quick", view: "garage.view"),
        R("garage/consumables/settings", view: "garage.view", amend: "settings.amend"),
        R("garage/workshop-use", view: "garage.view", create: "garage.workshop.manage"),
        R("garage/jobs/*/materials", view: "garage.view", create: "garage.workshop.manage"),
        R("garage/jobs/*/workshop/clock", create: "garage.workshop.clock"),
        R("garage/jobs/*/workshop/line-done", create: "garage.workshop.clock"),
        R("garage/jobs/*/workshop/finish", create: "garage.job.progress"),
        R("garage/jobs/*/workshop/part-taken", create: "garage.workshop.clock"),
        R("garage/jobs/*/workshop/assign", create: "garage.workshop.manage"),
        R("garage/jobs/*/workshop/unassign", create: "garage.workshop.manage"),
        R("garage/jobs/*/workshop/time", create: "garage.workshop.manage"),
        R("garage/jobs/*/workshop/subwork", create: "garage.workshop.manage"),
        R("garage/jobs/*/workshop", view: "garage.view", create: "garage.workshop.manage", amend: "garage.workshop.manage", delete: "garage.workshop.manage"),
        R("garage/workshop/events/*/void", create: "garage.workshop.manage"),
        R("garage/workshop/board", view: "garage.view"),
        R("garage/workshop/timesheet", view: "garage.view"),
        R("garage/workshop/settings", view: "garage.view", amend: "settings.amend"),
        R("garage/attendance/me", view: "garage.attendance.clock"),
        R("garage/attendance/clock", create: "garage.attendance.clock"),
        R("garage/attendance/board", view: "garage.attendance.view"),
        R("garage/attendance/timesheet", view: "garage.attendance.view"),
        // Attendance void requires garage.attendance.manage.
        R("garage/attendance/events/*/void", create: "garage.attendance.manage"),
        R("garage/attendance/events", view: "garage.attendance.view"),
        R("garage/attendance/corrections", create: "garage.attendance.manage"),
        R("garage/attendance/settings", view: "garage.attendance.view", amend: "garage.attendance.manage"),
        R("garage/attendance", view: "garage.attendance.manage", create: "garage.attendance.manage", amend: "garage.attendance.manage", delete: "garage.attendance.manage"),
        R("garage/settings/approval-proof", view: "garage.view", amend: "settings.amend"),
        R("garage/settings/profile", view: "garage.view", amend: "settings.amend"),
        R("garage/settings/approval-links", view: "garage.view", amend: "settings.amend"),
        R("garage/complaints", view: "garage.view", amend: "settings.amend"),
        R("garage/technicians/quick", create: "garage.workshop.manage"),
        R("garage/technicians", view: "garage.view", create: "garage.workshop.manage", amend: "garage.workshop.manage"),
        R("garage/staff", view: "garage.view"),
        R("garage/import", view: "garage.import.view", create: "garage.import.manage", amend: "garage.import.manage", delete: "garage.import.manage"),
        R("garage/jobs", view: "garage.view", create: "garage.amend", amend: "garage.amend", delete: "garage.amend"),
        // Recipients are settings sharing data; send needs settings amend.
        R("reports/owner-digest/send", create: "settings.amend"),
        R("reports/owner-digest", view: "reports.view"),
        R("reports", view: "reports.view", create: "reports.view"),
        R("exceptions", view: "reports.view", create: "reports.view"),
        R("analytics/overview", view: "reports.view"),
        R("analytics/sales", view: "reports.view"),
        // Sharing outbox workbench
        R("sharing/logs/*/dispatch", create: "settings.amend"),
        R("sharing/docs/*/whatsapp", create: "sales.view"),
        R("sharing/docs/*/pdf", view: "sales.view"),
        R("sharing/test-email", create: "settings.amend"),
        R("sharing/test-whatsapp", create: "settings.amend"),
        R("sharing/crm/test", create: "settings.amend"),
        R("sharing/crm", view: "settings.view", amend: "settings.amend"),
        R("sharing/logs", view: "settings.view"),
        R("analytics/inventory-health", view: "reports.view"),
        R("analytics/pos-performance", view: "reports.view"),
        R("dashboard", view: "reports.view"),
        R("dashboards", view: "reports.view"),
        R("dashboards/*", view: "reports.view"),
    };

    /// <summary>
    /// Factory that keeps the table rows short: each call names only the slots it fills and leaves
    /// the rest null. For example, R("audit", view: "security.view") yields a rule where GET and
    /// HEAD need security.view, while POST, PUT, PATCH and DELETE on audit paths need no key at
    /// all.
    /// </summary>
    private static Rule R(string pattern, string? view = null, string? create = null, string? amend = null, string? delete = null)
        => new(pattern, view, create, amend, delete);

    /// <summary>Required keys for a route, or null when the route is public/owner-scoped.</summary>
    public static string? Required(HttpMethod method, string path)
        => Required(method.Method, path);

    /// <summary>
    /// Core lookup; the HttpMethod overload just passes method.Method here. The result is the
    /// single key the caller must hold, or null. Null comes back for three different reasons: the
    /// matching rule's slot for that method is empty, the method is not GET, HEAD, POST, PUT, PATCH
    /// or DELETE, or no rule matches at all. Only IsKnownRoute tells an uncovered path from a
    /// deliberately keyless one.
    /// </summary>
    public static string? Required(string method, string path)
    {
        // Normalizing first means "/api/v1/Items/<guid>?x=1" is compared as [items, *]. Without
        // it, neither the docs check nor the table match would see the segments the patterns
        // expect.
        var segments = NormalizedSegments(path);
        // An empty array comes from a null or blank path, or from a path that is just /api/v1.
        // There is nothing to match against, so no key is required.
        if (segments.Length == 0) return null;

        // Document routes: e-invoice queueing needs vat.export, a typed submit needs
        // the document module's `.submit` key; everything else carries no key here.
        if (segments[0] == "docs")
        {
            // Queue check: docs/<type>/e-invoice/queue, and any deeper path under it, needs
            // vat.export for POST only. The type segment at index 1 is not inspected, so this
            // applies to every document type, even one that was a GUID. Other methods on this path
            // fail the submit check below too, because index 2 is e-invoice, and end at null.
            if (segments.Length >= 4
                && segments[2] == "e-invoice"
                && segments[3] == "queue"
                && IsPost(method))
            {
                // The key is fixed rather than built from the document type, so queueing needs the
                // same permission whichever module the document belongs to.
                return "vat.export";
            }
            // Typed submit: docs/<type>/submit with POST. The type must be a literal segment. If
            // it was a GUID, normalization already turned it into '*', this branch is skipped and
            // the route falls to null. The type arrives lowercased, and ModuleForDocType
            // upper-cases it again before its switch.
            if (segments.Length >= 3 && segments[2] == "submit"
                                     && segments[1] != "*" && IsPost(method))
            {
                // Worked example: POST /api/v1/docs/GRN/submit normalizes to [docs, grn, submit],
                // ModuleForDocType("grn") gives purchase, and the key returned is purchase.submit.
                // A type that no list names, such as xyz, gives accounting.submit.
                return DocPermission(segments[1], "submit");
            }
            // Every other docs route, including GET on a document or a PUT to submit, needs no key
            // from this method. Docs paths never reach the Rules table, so no table entry can add
            // a key for them.
            return null;
        }

        foreach (var rule in Rules)
        {
            if (!Matches(rule.Segments, segments)) continue;

            // Once a rule matches, its slot is returned even when null, and the scan stops there.
            // So GET users/<guid>/unlock returns null rather than the security.view of the later
            // users rule. Method names are upper-cased first, so patch and PATCH both read the
            // Amend slot. PUT and PATCH share Amend, and GET and HEAD share View.
            return (method.ToUpperInvariant()) switch
            {
                "GET" or "HEAD" => rule.View,
                "POST" => rule.Create,
                "PUT" or "PATCH" => rule.Amend,
                "DELETE" => rule.Delete,
                _ => null,
            };
        }

        // Reached only when no pattern prefixes the path. The null here looks the same to a caller
        // as the null from a keyless slot, which is why IsKnownRoute exists alongside this method.
        return null;
    }

    /// <summary>Every distinct permission key the route rules require, in ordinal order.</summary>
    internal static IReadOnlyList<string> RouteRequiredPermKeys()
        => Rules
            .SelectMany(r => new[] { r.View, r.Create, r.Amend, r.Delete })
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k!)
            .Distinct(System.StringComparer.Ordinal)
            .OrderBy(k => k, System.StringComparer.Ordinal)
            .ToArray();

    /// <summary>True when the path is covered by the catalog (auth and docs routes included).</summary>
    public static bool IsKnownRoute(string path)
    {
        // Uses the same normalization as Required. A path is therefore known here exactly when
        // Required would take the docs branch or find a matching rule.
        var segments = NormalizedSegments(path);
        // An empty path counts as known, and Required gives it no key, so both methods treat it as
        // needing nothing.
        if (segments.Length == 0) return true;
        // The auth and docs prefixes are accepted whole without scanning. This agrees with
        // Required, which answers every docs path itself and has an auth rule whose slots are all
        // null.
        if (segments[0] == "auth" || segments[0] == "docs") return true;

        // Any matching rule counts, even one with every slot null, such as search or parties. A
        // known route may therefore still require no key for some or all methods.
        return Rules.Any(rule => Matches(rule.Segments, segments));
    }

    /// <summary>The permission for an action on a document of this type.
    /// Unknown types fall back to accounting (the ledger module).</summary>
    public static string DocPermission(string docType, string action)
        => ModuleForDocType(docType) + "." + action;

    /// <summary>
    /// Maps a document type code to the module prefix of its permission keys. DocPermission then
    /// appends an action; for example JCE with submit gives garage.submit and STN with submit gives
    /// inventory.submit. Matching ignores case, so si and SI both give sales. Codes not named in
    /// any list fall to accounting.
    /// </summary>
    public static string ModuleForDocType(string docType) => docType.ToUpperInvariant() switch
    {
        "SQ" or "SO" or "DN" or "SI" or "SR" or "PFI" or "STI" => "sales",
        "POS" => "pos",
        "PO" or "PI" or "PR" or "AP" or "GRN" or "LCV" => "purchase",
        "STN" or "ADJ" or "OST" or "IMR" or "WRJ" or "MFG" or "REPACK" => "inventory",
        "JC" or "AWV" => "garage",
        "JCE" => "garage",
        _ => "accounting",
    };

    public static string[] NormalizedSegments(string path)
    {
        // Null, empty or whitespace input yields an empty array. Required reads that as no key
        // needed, and IsKnownRoute reads it as a known route.
        if (string.IsNullOrWhiteSpace(path)) return System.Array.Empty<string>();
        // Only the query string is cut off, at its first '?'. Any other text, including a '#'
        // fragment, stays part of the last segment.
        var q = path.IndexOf('?');
        if (q >= 0) path = path[..q];

        // Lowercasing makes path matching case-insensitive. This only works because every pattern
        // in Rules is written in lowercase and compared ordinally. Trim applies to the whole path,
        // not to each segment.
        path = path.Trim().ToLowerInvariant();
        // RemoveEmptyEntries collapses doubled slashes and ignores leading or trailing ones, so
        // /items/, items and //items all give the single segment items.
        var parts = path.Split('/', System.StringSplitOptions.RemoveEmptyEntries);

        // Drop a leading api/v1 if present.
        var start = 0;
        // The prefix is dropped only when api and v1 are the first two parts. A path starting with
        // api alone, or with api/v2, keeps those parts and then matches no rule. A path that is
        // exactly api/v1 leaves zero segments.
        if (parts.Length >= 2 && parts[0] == "api" && parts[1] == "v1") start = 2;

        // The length can't go negative, because start is 2 only when at least two parts exist.
        var normalized = new string[parts.Length - start];
        for (var i = 0; i < normalized.Length; i++)
        {
            // Offsetting by start makes the output begin right after any dropped api/v1 pair.
            var seg = parts[start + i];
            // Guid.TryParse accepts the hyphenated form and the other standard layouts, such as 32
            // plain hex digits or braces, so any of those collapses to '*'. Non-GUID ids, such as
            // numeric codes, stay literal. They only match a pattern that spells them out or has
            // '*' at that position.
            normalized[i] = System.Guid.TryParse(seg, out _) ? "*" : seg;
        }
        return normalized;
    }

    public const string AdminRole = "Admin";

    /// <summary>
    /// No rule in the table names this key, and the docs branch builds only module.submit keys or
    /// vat.export. Required therefore never returns it, and RouteRequiredPermKeys does not list it.
    /// </summary>
    public const string GarageCollect = "garage.collect";

    /// <summary>
    /// Case-insensitive, like the upper-casing switch in Required, so the docs branch accepts post
    /// as well as POST.
    /// </summary>
    private static bool IsPost(string method)
        => string.Equals(method, "POST", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prefix match of a rule's segments against the normalized path. Path segments beyond the
    /// pattern's length are ignored. A pattern segment of '*' accepts any single path segment,
    /// literal or GUID placeholder. Example: pattern [recycle-bin, *, *, purge] matches path
    /// [recycle-bin, *, *, purge], but against [recycle-bin, *, *, restore] it fails at index 3.
    /// </summary>
    private static bool Matches(string[] pattern, string[] path)
    {
        if (path.Length < pattern.Length) return false;

        for (var i = 0; i < pattern.Length; i++)
        {
            // The wildcard works only on the pattern side. A '*' that normalization put in the
            // path does not match a literal pattern segment such as unlock or status.
            if (pattern[i] == "*") continue;
            // Ordinal comparison, so the exact lowercase text must agree and no culture rules
            // apply.
            if (!string.Equals(pattern[i], path[i], System.StringComparison.Ordinal)) return false;
        }
        // Every pattern segment agreed, so the rule covers this path and any deeper one under it.
        return true;
    }

    /// <summary>The entire patterns table, in rule order.</summary>
    internal static System.Collections.Generic.IReadOnlyList<string> RulePatterns()
        => Rules.Select(r => r.Pattern).ToArray();
}
