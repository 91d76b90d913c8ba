using System.Net.Http;

namespace Talroria.Edge.Security;

/// <summary>
/// Maps Edge API routes onto the module permission catalog. This is the single
/// source of truth for what permission an HTTP call requires.
/// </summary>
public static class PermissionCatalog
{
    public const string AdminRole = "Admin";

    /// <summary>
    /// The public constants are not read anywhere in this class's matching.
    /// </summary>
    public const string GarageCollect = "garage.collect";

    /// <summary>Route rules that map path + HTTP verb to a permission key.</summary>
    internal static IReadOnlyList<string> RulePatterns() =>
        Rules.Select(r => r.Pattern).ToArray();

    /// <summary>
    /// Slots follow the verb mapping in Required: view for GET/HEAD, create for POST, amend for
    /// PUT/PATCH, delete for DELETE. A slot left null means that verb requires no key once the rule
    /// has matched.
    /// </summary>
    private static Rule R(string pattern, string? view = null, string? create = null, string? amend = null, string? delete = null)
        => new(pattern, view, create, amend, delete);

    /// <summary>
    /// This overload uses the method name string of an HttpMethod, so it behaves exactly like the
    /// string overload.
    /// </summary>
    public static string? Required(HttpMethod method, string path) => Required(method.Method, path);

    /// <summary>
    /// The result is the permission key the call needs, or null. Null covers an ungated route, an
    /// unmapped verb on a matched rule, and an unknown route alike.
    /// </summary>
    public static string? Required(string method, string path)
    {
        var segments = NormalizedSegments(path);
        // An empty or whitespace path, and a bare "/api/v1", produce no segments and need no
        // permission.
        if (segments.Length == 0) return null;

        // The docs subtree never reaches the rule table. Its permission comes from the doc type in
        // the path, so a single static pattern could not express it.
        if (segments[0] == "docs")
        {
            // "docs/{type}/e-invoice/queue" is checked before the generic submit rule. Its
            // segments[2] is "e-invoice", not "submit", so without this branch it would fall
            // through and return null.
            if (segments.Length >= 4 && segments[2] == "e-invoice" && segments[3] == "queue" && IsPost(method))
            {
                return "vat.export";
            }
            // Segment 1 is the doc type. When it parsed as a GUID it was turned into "*", and a
            // GUID is not a doc type, so no permission is derived and null is returned.
            if (segments.Length >= 3 && segments[2] == "submit" && segments[1] != "*" && IsPost(method))
            {
                return DocPermission(segments[1], "submit");
            }
            // Every other docs path, and every non-POST verb under docs, returns null.
            // IsKnownRoute treats all of docs as known, so these calls run with no permission key
            // at all.
            return null;
        }

        foreach (var rule in Rules)
        {
            if (Matches(rule.Segments, segments))
            {
                // A matched rule whose slot for this verb is null returns null; it does not go on
                // to later rules. For example, GET on "pos/sales" yields null even though "pos"
                // below grants pos.view.
                return method.ToUpperInvariant() switch
                {
                    "GET" or "HEAD" => rule.View,
                    "POST" => rule.Create,
                    "PUT" or "PATCH" => rule.Amend,
                    "DELETE" => rule.Delete,
                    _ => null,
                };
            }
        }
        // Null here means no rule matched. Callers must use IsKnownRoute to tell this apart from a
        // matched rule that requires nothing.
        return null;
    }

    // Patterns are matched segment-by-segment after "api/v1": "*" matches any GUID.
    // GET/HEAD map to the permission in the "view" slot. POST (create OR action),
    // PUT/PATCH, DELETE.
    //
    // A route that no rule matches is unknown to the catalog (see IsKnownRoute).
    private static readonly Rule[] Rules =
    {
        R("auth"),

        // NOTE: these dotted permission keys must also exist in migration 032.
        // A colon-style key (e.g. "settings:write") fails the permissions foreign
        // key on restore and on every fresh provision/reinstall.
        // core
        R("company/profile", null, null, "settings.amend"),
        R("currencies", null, "settings.create", "settings.amend"),
        R("fx-rates", null, "settings.create", "settings.amend", "settings.amend"),
        R("payment-modes", null, "settings.create", "settings.amend"),
        R("custom-fields", null, "settings.create", "settings.amend", "settings.amend"),
        R("templates/*/set-default", null, "designers.amend"),
        R("templates/validate", null, "designers.view"),
        R("templates/*/versions", "designers.view"),
        R("templates/preview-pdf", null, "designers.view"),
        R("templates", null, "designers.create", "designers.amend", "designers.amend"),
        R("sync", "settings.view", "settings.amend"),
        R("relay/status", "settings.view"),
        R("relay/pairing/readiness", "settings.view"),
        R("relay/settings", "settings.view", null, "settings.amend"),
        R("relay/pairing/mobile", null, "settings.amend"),
        R("license/activate", null, "settings.amend"),
        R("license/offline-request", "settings.view"),
        R("license/import", null, "settings.amend"),

        // Reads status ONLY (consumers/max + expires) — no key or customer material,
        // so it reads under settings.view.
        R("license/status", "settings.view"),
        // RULE ORDER IS LOAD-BEARING: matching a path to a rule is first-match-wins
        // over a segment-prefix pattern, so a route's own subtree must be listed
        // BEFORE any rule that is a prefix of it.
        //
        // "search" carries no flat key.
        R("search"),
        R("metadata/document-types"),
        R("audit", "security.view"),
        R("admin/errors", "security.view"),
        R("admin/rebuild-facts", null, "security.amend"),
        R("reports/posting-trail", "reports.view"),

        // masters
        // Operational lockout reset is security.amend without becoming admin.
        R("users/*/unlock", null, "security.amend"),
        R("users", "security.view", "security.create", "security.amend"),
        R("admin/readiness", "security.view", "security.amend", "security.amend"),
        R("admin/data-mode", "security.view", "security.amend", "security.amend"),
        R("admin/data-reset", "security.view", "security.amend"),
        R("recycle-bin/*/*/restore", null, "security.amend"),
        R("recycle-bin/*/*/purge", null, null, null, "security.amend"),
        // parent rule (MUST be last of the recycle-bin rules).
        R("recycle-bin", "security.view"),
        // restoring / destructive settings operations
        // A restore *run* is security.create, not security.amend.
        R("settings/backup/runs/*/restore", null, "security.create"),
        R("settings/backup/restore", "security.view", "security.create"),
        R("settings/backup/upload", null, "security.create"),
        R("settings/backup/runs/*/download", "security.create"),
        R("settings/backup/cloud", "security.view", "security.create", "security.amend"),
        R("settings/backup/files", "security.view"),
        R("settings/backup/export", "reports.export"),
        R("settings/export", null, null, "settings.amend"),
        R("settings/costing", null, null, "settings.amend"),
        R("settings/credit-control", null, null, "settings.amend"),
        R("settings/labels", null, null, "settings.amend"),
        R("settings/print-stationery", null, null, "settings.amend"),
        R("settings/print-brand", null, null, "settings.amend"),
        R("settings/label-cipher", null, null, "settings.amend"),
        // Stateless codec helpers for the Settings preview: no stored state, so
        // they carry no settings permission.
        R("label-cipher/encode-items"),
        R("label-cipher/encode"),
        R("label-cipher/decode"),
        R("settings/document-entry", null, null, "settings.amend"),
        R("settings/pos", null, null, "settings.amend"),
        R("settings/posting-controls", null, null, "settings.amend"),
        R("settings/theme", null, null, "settings.amend"),
        R("settings/sharing", "settings.view", null, "settings.amend"),
        // Security / auth policy (both are security.amend-gated mutators).
        R("settings/security-policy", "security.view", null, "security.amend"),
        R("settings/auth-policy", "security.view", null, "security.amend"),
        R("settings/support-telemetry", "settings.view", null, "security.amend"),
        R("admin/diagnostics", "security.view", null, "security.amend"),
        R("admin/support-access", "security.view", "security.create", "security.amend", "security.create"),
        R("update", null, "security.create"),
        R("settings", "settings.view", "settings.create", "settings.amend"),
        R("branches", "settings.view", "settings.create", "settings.amend"),
        R("tax-codes", "settings.view", "settings.create", "settings.amend"),
        R("parties"),
        R("items/bulk-vat-code", null, "inventory.amend"),
        R("items", "inventory.view", "inventory.create", "inventory.amend"),
        R("warehouses", "inventory.view", "inventory.create", "inventory.amend"),
        R("warranty-jobs/*/status", null, "inventory.amend"),
        R("warranty-jobs", "inventory.view", "inventory.create"),
        R("serials", "inventory.view", "inventory.create"),
        R("inventory/transfers", null, "inventory.submit"),
        R("inventory/adjustments", null, "inventory.submit"),
        R("inventory/reconciliation", null, "inventory.submit"),
        R("inventory/bom", "inventory.view", "inventory.create", "inventory.amend", "inventory.amend"),
        R("inventory/production", null, "inventory.submit"),
        R("inventory", "inventory.view"),
        R("price-lists", "inventory.view", "inventory.create", "inventory.amend"),
        R("discount-rules", "inventory.view", "inventory.create", "inventory.amend"),
        R("accounts", "accounting.view", "accounting.create", "accounting.amend"),
        R("petty-cash/floats", "accounting.view"),
        R("petty-cash/counts", "accounting.view"),
        R("petty-cash/cash-count", null, "accounting.submit"),
        R("petty-cash/advances/*/settle", null, "accounting.submit"),
        R("petty-cash/advances", "accounting.view", "accounting.create"),
        R("accounting/bank-recon", "accounting.view", "accounting.amend"),
        R("accounting/advances", "accounting.view", "accounting.create"),
        // Cancel/reverse are reversing mutations; the schedule-level suspend/resume
        // are accounting.amend. Listed BEFORE the generic "accounting" rule so they
        // win the first-match-wins segment walk.
        R("accounting/amortization/schedules/*/cancel", null, "accounting.cancel"),
        R("accounting/amortization/schedules/*/lines/*/reverse", null, "accounting.cancel"),
        R("accounting/amortization/schedules/*/suspend", null, "accounting.amend"),
        R("accounting/amortization/schedules/*/resume", null, "accounting.amend"),
        R("accounting/opening-balances", "accounting.view", "accounting.submit"),
        R("accounting", "accounting.view", "accounting.create", "accounting.amend"),
        R("pdc", "accounting.view", "accounting.submit"),
        R("approvals", "approval.view", "approval.act"),
        R("approval-matrix", "approval.view", "approval.matrix.manage", "approval.matrix.manage", "approval.matrix.manage"),
        R("approval-delegations", "approval.view", "approval.matrix.manage", "approval.matrix.manage", "approval.matrix.manage"),

        // workflows: manage = definitions/activation.
        R("workflows", "workflow.view", "workflow.manage", "workflow.manage", "workflow.manage"),
        // The user's own inbox. Writes ride notification.view rather than a
        // separate key the stock roles never hold.
        R("notifications", "notification.view", "notification.view"),

        // payroll
        R("payroll/runs/*/wps", "employees.export"),
        R("payroll/runs/*/approve", null, "employees.submit"),
        R("payroll/runs/*/pay", null, "employees.submit"),
        R("payroll/runs/generate", null, "employees.create"),
        R("payroll/runs", "employees.view"),
        R("payroll/advances", "employees.view", "employees.create"),
        R("payroll", "employees.view", "employees.create"),
        R("employees", "employees.view", "employees.create", "employees.amend"),

        // pos
        R("pos/sales", null, "pos.submit"),
        R("pos/returns", null, "pos.refund"),
        R("pos/cancellations", null, "pos.cancel"),
        R("pos/drawer", null, "pos.create"),
        // setting aside a closed day's settlement for reopening is an override,
        // not a routine close — gate it tighter than pos.submit.
        R("pos/day-close/*/reopen", null, "security.amend"),
        R("pos/day-close/run", null, "pos.submit"),
        R("pos/day-close", "pos.view"),
        R("pos/shifts/open", null, "pos.create"),
        R("pos/shifts/*/z", "pos.print"),
        R("pos/shifts/*/close", null, "pos.submit"),
        R("pos", "pos.view"),

        // vat
        R("vat/faf", "vat.export"),
        R("e-invoices/*/xml", "vat.export"),
        R("e-invoices/draft/*/xml", "vat.export"),
        R("e-invoices/use-company-details", null, "settings.amend"),
        // Outbound e-invoice dispatch mutates the outbox, so it is gated as an export.
        R("e-invoices/dispatch", null, "vat.export"),
        // Inbound vendor-invoice import mutates the inbound inbox, so it matches the
        // same dispatch posture.
        R("e-invoices/inbound", null, "vat.export"),
        R("e-invoices", "vat.view"),
        // Reverse-charge-mechanism classification.
        R("rcm/declarations", "vat.view", "vat.export"),
        R("rcm/evaluate", null, "vat.view"),
        R("vat/file", null, "vat.export"),
        R("vat/settings", "vat.view", null, "settings.amend"),
        // The VAT import lands a one-time VAT INPUT figure as a manual VAT JE, so
        // its write is gated with accounting.create.
        R("vat/import-vat", "vat.view", "accounting.create"),
        R("vat/corporate-tax/preview", null, "vat.view"),
        R("vat/corporate-tax/computations", "vat.view", "vat.export"),
        R("vat/corporate-tax", "vat.view"),
        R("vat", "vat.view"),

        // garage masters. Reads and updates both require the master's amend
        // permission; the create slot is left empty.
        R("garage/masters/customer", "sales.amend", null, "sales.amend"),
        R("garage/masters/supplier", "purchase.amend", null, "purchase.amend"),
        R("garage/masters/insurer", "sales.amend", null, "sales.amend"),
        R("garage/masters/item", "inventory.amend", null, "inventory.amend"),
        R("garage/masters/item-group", "inventory.amend", null, "inventory.amend"),
        R("garage/masters/item-category", "inventory.amend", null, "inventory.amend"),
        R("garage/masters/item-brand", "inventory.amend", null, "inventory.amend"),
        R("garage/masters/uom", "inventory.amend", null, "inventory.amend"),
        R("garage/masters/tax-code", "settings.amend", null, "settings.amend"),
        R("garage/masters/price-list", "inventory.amend", null, "inventory.amend"),
        R("garage/masters/discount-rule", "inventory.amend", null, "inventory.amend"),
        R("garage/masters/payment-mode", "settings.amend", null, "settings.amend"),
        R("garage/masters/bank-account", "settings.amend", null, "settings.amend"),
        R("garage/masters/cost-center", "settings.amend", null, "settings.amend"),
        R("garage/masters/job-center", "settings.amend", null, "settings.amend"),
        R("garage/masters/project-center", "settings.amend", null, "settings.amend"),
        R("garage/masters/territory", "settings.amend", null, "settings.amend"),
        R("garage/masters/payment-term", "settings.amend", null, "settings.amend"),
        R("garage/masters/currency", "settings.amend", null, "settings.amend"),
        R("garage/masters/warehouse", "inventory.amend", null, "inventory.amend"),
        R("garage/masters/rack", "inventory.amend", null, "inventory.amend"),
        R("garage/masters/branch", "settings.amend", null, "settings.amend"),
        R("garage/masters/account", "accounting.amend", null, "accounting.amend"),
        R("garage/masters/employee", "employees.amend", null, "employees.amend"),
        R("garage/masters/department", "employees.amend", null, "employees.amend"),
        R("garage/masters/designation", "employees.amend", null, "employees.amend"),
        // Technician/Bay/Vehicle-model are masters whose permissions are narrower
        // than master-data administration, so a branch may be granted only
        // operational workshop/vehicle authority.
        R("garage/masters/technician", "garage.workshop.manage", null, "garage.workshop.manage"),
        R("garage/masters/user", "security.amend", null, "security.amend"),
        R("garage/masters/role", "security.amend", null, "security.amend"),
        R("garage/masters/vehicle-make", "garage.vehicles.amend", null, "garage.vehicles.amend"),
        R("garage/masters/vehicle-model", "garage.vehicles.amend", null, "garage.vehicles.amend"),
        R("garage/masters/bay", "garage.workshop.manage", null, "garage.workshop.manage"),
        R("garage/masters/complaint", "settings.amend", null, "settings.amend"),
        R("garage/vehicles/*/comeback-candidate", "garage.view"),
        R("garage/vehicles/*/history/full", "garage.vehicles.view"),
        R("garage/vehicles/*/history", "garage.vehicles.view"),
        R("garage/vehicles/*/file", "garage.vehicles.view"),
        R("garage/vehicles/*/legacy-history", "garage.vehicles.view"),
        R("garage/vehicles/*/recommendations", "garage.vehicles.view"),
        R("garage/vehicles/*/readings", "garage.vehicles.view", "garage.vehicles.create"),
        R("garage/vehicles/*/active", null, null, "garage.vehicles.amend"),
        R("garage/vehicles", "garage.vehicles.view", "garage.vehicles.create", "garage.vehicles.amend"),
        R("garage/vehicle-readings/*/void", null, "garage.vehicles.amend"),
        R("garage/lookup", "garage.vehicles.view"),
        R("garage/typeahead", "garage.vehicles.view"),
        R("garage/search", "garage.view"),
        R("garage/company-tax", "garage.view", null, "settings.amend"),
        R("garage/setup", "garage.view", null, "settings.amend"),
        R("garage/modules", null, null, "settings.amend"),
        R("garage/stock-settings", "garage.vehicles.view", null, "settings.amend"),
        R("garage/print/doc"),
        R("garage/print/estimate", "garage.view"),
        R("garage/next-service", null, "garage.view"),
        R("garage/print-profile", null, null, "settings.amend", "settings.amend"),
        R("garage/print-settings", null, null, "settings.amend"),
        R("garage/day-close-settings", "garage.view", null, "settings.amend"),
        R("garage/customer-terms", "garage.vehicles.view", null, "settings.amend"),
        R("garage/customers/fleet-terms", "garage.view"),
        R("garage/fleet-statement/email", null, "garage.prices.view"),
        R("garage/fleet-statement", "garage.prices.view"),
        // consoles are subroutes of the customers resource, so they read under
        // the customers permission.
        R("garage/customers/*/cars", "garage.customers.view"),
        R("garage/customers/*/jobs", "garage.customers.view"),
        // Saving contact persons is a customer-master UPDATE, so gate it under
        // sales.amend.
        R("garage/customers/*/contacts", "garage.customers.view", null, "sales.amend"),
        // Party IDs: gated row-level in the endpoints, not by a route key.
        R("garage/party-ids/*"),
        R("garage/party-documents/expiring", "garage.bookings.view"),
        // MODULE settings: global tenant policy, written under settings.amend.
        R("garage/party-id-settings", null, null, "settings.amend"),
        // customer type, edited alongside the customer. Explicit PUT slot: the
        // catalog is verb-based, and a bare update must not dispatch to a create
        // permission.
        R("garage/customers/*/type", null, null, "sales.amend"),
        R("garage/customers", "garage.customers.view"),
        R("garage/plates/parse", "garage.vehicles.view"),
        R("garage/plate-regions", "garage.vehicles.view"),
        // approval link lists/issues are estimate rows.
        R("garage/jobs/*/estimates/*/approval-link", null, "garage.estimate.issue"),
        R("garage/jobs/*/approval-links", "garage.view", "garage.estimate.issue"),
        R("garage/estimates", "garage.view"),
        R("garage/jobs/*/estimates/*/share", null, "garage.estimate.issue"),
        R("garage/jobs/*/estimates", "garage.view", "garage.estimate.issue"),
        R("garage/jobs/*/approval-code", null, "garage.approval.record"),
        R("garage/jobs/*/approval-proof", "garage.view"),
        R("garage/jobs/*/approvals/whole-job", null, "garage.approval.record"),
        // Writing a custom basis is a price edit, so it's gated AMEND (the same
        // verb used by /jobs/*/header and /jobs/*/driver) rather than
        // garage.approval.record.
        R("garage/jobs/*/lines/*/manual-cost", null, null, "garage.amend"),
        R("garage/jobs/*/lines", "garage.view", "garage.approval.record"),
        R("garage/jobs/*/approvals", "garage.view", "garage.approval.record"),
        // Job-card recommendations: a read gated by garage.view, listed AFTER the
        // more specific /jobs/*/estimates, /jobs/*/lines and /jobs/*/approvals rules.
        R("garage/jobs/*/recommended", "garage.view"),
        R("garage/recommended", "garage.view"),
        R("garage/quotes/*/to-job", null, "garage.estimate.issue"),
        R("garage/jobs/*/convert", null, "garage.create"),
        R("garage/jobs/*/invoice-draft", null, "garage.create"),
        R("garage/jobs/*/billing", "garage.view"),
        R("garage/invoices", "garage.view"),
        R("garage/checklist-templates/*/active", null, null, "garage.checklists.manage"),
        R("garage/checklist-templates/*/duplicate", null, "garage.checklists.manage"),
        R("garage/checklist-templates", "garage.view", "garage.checklists.manage", "garage.checklists.manage"),
        R("garage/checklists/*/print", "garage.print"),
        R("garage/checklists/*/share", null, "garage.print"),
        R("garage/checklists", "garage.view", "garage.checklists.fill", "garage.checklists.fill", "garage.checklists.fill"),
        R("garage/jobs/*/checklists", "garage.view", "garage.checklists.fill"),
        // Car Bodies = per-garage body CLASSIFICATION.
        R("garage/vehicle-body-types", "garage.vehicles.view"),
        R("garage/bookings", "garage.bookings.view", "garage.bookings.manage", "garage.bookings.manage"),
        R("garage/reminders", "garage.bookings.view", "garage.bookings.manage"),
        R("garage/day-close"),
        R("garage/card-settlements"),
        R("garage/daily-digest"),
        R("garage/daily-report", "settings.amend", "settings.amend", "settings.amend"),
        R("garage/vehicle-catalogue", "garage.view", "garage.vehicles.create"),
        R("garage/starter-catalogue/prices", null, "inventory.amend"),
        R("garage/starter-catalogue", "inventory.view", "inventory.create"),
        // release-check is the READINESS read at the collection decision point; it
        // carries no settlement authority — the posting stays in /release below
        // under garage.release.
        R("garage/jobs/*/release-check", "garage.view"),
        R("garage/jobs/*/release", "garage.view", "garage.release"),
        R("garage/releases", "garage.view"),
        R("garage/jobs/*/insurance/excess-invoice", null, "garage.insurance.invoice"),
        R("garage/jobs/*/insurance/insurer-invoice", null, "garage.insurance.invoice"),
        R("garage/jobs/*/insurance", "garage.insurance.view", null, "garage.insurance.manage", "garage.insurance.manage"),
        R("garage/insurance/excess-split", "garage.insurance.view"),
        R("garage/insurance/settings", "garage.insurance.view", null, "settings.amend"),
        R("garage/insurers", "garage.insurance.view"),
        R("garage/quick-invoices", "sales.view"),
        R("garage/reports/not-invoiced", "garage.prices.view"),
        R("garage/reports/pending-invoices", "garage.prices.view"),
        R("garage/reports/released-with-balance", "garage.prices.view"),
        R("garage/reports/daily", "garage.prices.view"),
        R("garage/reports/business", "garage.prices.view"),
        R("garage/reports/vehicle-sales", "garage.prices.view"),
        R("garage/reports/job-pnl", "garage.prices.view"),
        R("garage/reports/job-documents", "garage.prices.view"),
        R("garage/reports/job-subwork", "garage.prices.view"),
        R("garage/reports/supplement-variance", "garage.prices.view"),
        R("garage/reports/claims", "garage.insurance.view"),
        R("garage/reports/insurer-ageing", "garage.insurance.view"),
        R("garage/reports/excess-invoices", "garage.insurance.view"),
        R("garage/reports/service-due", "garage.vehicles.view"),
        R("garage/reports/consumables-used", "garage.prices.view"),
        R("garage/reports/unknown-cost-sales", "garage.prices.view"),
        R("garage/reports/consumed-items", "garage.prices.view"),
        R("garage/reports/parts-report", "garage.prices.view"),
        R("garage/reports/service-sales", "garage.prices.view"),
        R("garage/reports/part-sales", "garage.prices.view"),
        R("garage/reports/car-sales", "garage.prices.view"),
        R("garage/reports/technician-sales", "garage.prices.view"),
        R("garage/reports/customer-sales", "garage.prices.view"),
        R("garage/reports/analytics", "garage.prices.view"),
        R("garage/reports", "garage.view"),
        R("garage/dashboard", "garage.view"),
        // Technician performance pulls labour hours and value, which are
        // cost-price data.
        R("garage/performance", "garage.prices.view"),
        R("garage/targets", "garage.view", null, "settings.amend"),
        R("garage/dashboards", "garage.view"),
        R("garage/jobs/*/header", null, null, "garage.amend"),
        R("garage/jobs/*/driver", null, null, "garage.amend"),
        R("garage/jobs/board", "garage.view"),
        R("garage/jobs/*/hub", "garage.view"),
        R("garage/jobs/*/timeline", "garage.view"),
        R("garage/jobs/*/notes", null, "garage.view"),
        R("garage/jobs/*/documents", "garage.view"),
        R("garage/jobs/*/cost", "garage.prices.view"),
        R("garage/jobs/*/consistency", "accounting.view"),
        R("garage/jobs/*/print", "garage.print"),
        R("garage/jobs/*/linked-docs", "garage.view"),
        // Re-opening a posted, released job is a manager-only override; cancelling
        // a job is job-authority too. Both mutate the job, so they map ONLY the
        // POST verb.
        R("garage/jobs/*/reopen", null, "garage.release.override"),
        R("garage/jobs/*/cancel", null, "garage.job.cancel"),
        // Declared supply consumption on a job.
        R("garage/jobs/*/consumables", "garage.view", "garage.workshop.manage"),
        R("garage/consumables/quick", "garage.view"),
        R("garage/consumables/settings", "garage.view", null, "settings.amend"),
        // garage workshop/clocking: the line list + the CLOCK actions the station
        // tablets drive, gated by garage.workshop.clock. Assignment, time
        // corrections and subwork carry the separate garage.workshop.manage key.
        R("garage/workshop-use", "garage.view", "garage.workshop.manage"),
        R("garage/jobs/*/materials", "garage.view", "garage.workshop.manage"),
        R("garage/jobs/*/workshop/clock", null, "garage.workshop.clock"),
        R("garage/jobs/*/workshop/line-done", null, "garage.workshop.clock"),
        R("garage/jobs/*/workshop/finish", null, "garage.job.progress"),
        R("garage/jobs/*/workshop/part-taken", null, "garage.workshop.clock"),
        R("garage/jobs/*/workshop/assign", null, "garage.workshop.manage"),
        R("garage/jobs/*/workshop/unassign", null, "garage.workshop.manage"),
        R("garage/jobs/*/workshop/time", null, "garage.workshop.manage"),
        R("garage/jobs/*/workshop/subwork", null, "garage.workshop.manage"),
        R("garage/jobs/*/workshop", "garage.view", "garage.workshop.manage", "garage.workshop.manage", "garage.workshop.manage"),
        // Write-intent POST only.
        R("garage/workshop/events/*/void", null, "garage.workshop.manage"),
        R("garage/workshop/board", "garage.view"),
        R("garage/workshop/timesheet", "garage.view"),
        R("garage/workshop/settings", "garage.view", null, "settings.amend"),
        R("garage/settings/approval-proof", "garage.view", null, "settings.amend"),
        R("garage/settings/approval-links", "garage.view", null, "settings.amend"),
        R("garage/complaints", "garage.view", null, "settings.amend"),
        // Quick-create one technician keyed by NAME ONLY. Declared BEFORE the
        // technicians rule so the walk reads POST here.
        R("garage/technicians/quick", null, "garage.workshop.manage"),
        // Technician: a global lookup list, the board picker's single source of
        // truth. Writes stay under workshop authority.
        R("garage/technicians", "garage.view", "garage.workshop.manage", "garage.workshop.manage"),
        // Read-only manpower overview.
        R("garage/staff", "garage.view"),
        R("garage/import", "garage.import.view", "garage.import.manage", "garage.import.manage", "garage.import.manage"),
        R("garage/jobs", "garage.view", "garage.amend", "garage.amend", "garage.amend"),

        // reports & sharing
        R("reports", "reports.view", "reports.view"),
        R("exceptions", "reports.view", "reports.view"),
        // Share-log dispatch: settings.amend.
        R("sharing/logs/*/dispatch", null, "settings.amend"),
        // save-to-docs records a share-log row.
        R("sharing/docs/*/whatsapp", null, "sales.view"),
        R("sharing/docs/*/pdf", "sales.view"),
        R("sharing/logs", "settings.view"),
        // module home dashboards are a count-only, module-gated read.
        R("dashboard", "reports.view"),
        R("dashboards", "reports.view"),
        R("dashboards/*", "reports.view"),
    };

    /// <summary>
    /// Companion to <see cref="Required(string, string)"/> that distinguishes a known,
    /// deliberately ungated route (auth, docs) from a NEW route this catalog has
    /// never seen, so the middleware can deny the latter.
    /// </summary>
    public static bool IsKnownRoute(string path)
    {
        var segments = NormalizedSegments(path);
        // The bare API root counts as known, consistent with Required returning null for it.
        if (segments.Length == 0) return true;         // bare /api/v1
        // Every path under auth and docs is treated as known, however deep or unknown the rest of
        // it is.
        if (segments[0] == "auth" || segments[0] == "docs") return true;
        // Matching is prefix-based, so any deeper path under a listed pattern counts as known. For
        // example, "items/{guid}/anything" is known through "items".
        return Rules.Any(rule => Matches(rule.Segments, segments));
    }

    // doc_type -> module of the SOURCE document. Accounting is the default.
    public static string DocPermission(string docType, string action)
        => ModuleForDocType(docType) + "." + action;

    /// <summary>
    /// The doc type is compared upper-cased, so "si" and "SI" both map to "sales". Any code not
    /// listed falls to "accounting", including an empty string.
    /// </summary>
    public static string ModuleForDocType(string docType) => docType.ToUpperInvariant() switch
    {
        "SQ" or "SO" or "DN" or "SI" or "SR" or "PFI" => "sales",
        "POS" => "pos",
        "PO" or "PI" or "PR" or "AP" or "GRN" or "LCV" => "purchase",
        "STN" or "ADJ" or "IMR" or "WRJ" or "MFG" or "REPACK" => "inventory",
        "JC" or "AWV" => "garage",
        // The job's completion trace.
        "JCE" => "garage",
        _ => "accounting",
    };

    public static string[] NormalizedSegments(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Array.Empty<string>();
        }

        // Strip the query so "/x?y" matches as "x".
        var question = path.IndexOf('?');
        if (question >= 0) path = path[..question];

        // Lower-casing makes matching case-insensitive. Every pattern must therefore be written in
        // lower case, or it can never match.
        path = path.Trim().ToLowerInvariant();
        // Empty entries are dropped, so a doubled or trailing slash does not shift segment
        // positions. For example, "//items/" gives ["items"].
        var raw = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Only a leading "api/v1" pair is dropped, so "/api/v1/items" and "/items" yield the same
        // segments, while "/api/v2/items" keeps all three and matches no rule.
        var offset = raw.Length >= 2 && raw[0] == "api" && raw[1] == "v1" ? 2 : 0;
        var result = new string[raw.Length - offset];
        for (var index = 0; index < result.Length; index++)
        {
            var segment = raw[offset + index];
            // GUIDs match anything so "vouchers/{id}" hits the "vouchers/*" rule.
            result[index] = Guid.TryParse(segment, out _) ? "*" : segment;
        }
        return result;
    }

    /// <summary>
    /// The verb comparison ignores case, so "post" counts as POST.
    /// </summary>
    private static bool IsPost(string method) => string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase);

    // Every permission key some rule requires, distinct and ordinally sorted.
    internal static IReadOnlyList<string> RouteRequiredPermKeys()
        => Rules
            .SelectMany(r => new[] { r.View, r.Create, r.Amend, r.Delete })
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k!)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToArray();

    private static bool Matches(string[] pattern, string[] path)
    {
        // A path shorter than the pattern can never match. A longer path matches whenever its
        // leading segments agree, which makes every rule cover its whole subtree.
        if (path.Length < pattern.Length)
        {
            return false;
        }
        for (var index = 0; index < pattern.Length; index++)
        {
            // Only the pattern side may hold a wildcard. A literal "*" segment in a request path
            // matches only a "*" in the pattern, and ordinal comparison is safe because both sides
            // are already lower-case.
            if (pattern[index] != "*" && !string.Equals(pattern[index], path[index], StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    private sealed record Rule(string Pattern, string? View, string? Create, string? Amend, string? Delete)
    {
        /// <summary>
        /// Pattern segments are split once, when the rule is built. Patterns are not lower-cased
        /// here; they rely on being written in lower case.
        /// </summary>
        internal string[] Segments { get; } = Pattern.Split('/', StringSplitOptions.RemoveEmptyEntries);
    }
}
