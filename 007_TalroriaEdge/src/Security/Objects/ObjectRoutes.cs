/*
 * Maps an HTTP method and request path to a permission Requirement made of an object key, an
 * action verb and the legacy permission code. Resolve normalizes the path and gets the legacy code
 * from PermissionCatalog. It then takes the object from a report slug, or from the first entry in
 * the ordered Rules table whose segment pattern is a prefix of the path. Implies and Offered
 * accept that object only when its action expands to exactly the route's legacy code and the
 * object offers that action. Otherwise the requirement falls back to the legacy module and action.
 * Paths under docs are handled by DocAction and AccountingObjectOf, which read the document action
 * and the accounting ceiling from the path's shape.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Edge.Security.Objects;

/// <summary>
/// Route → object remap.
/// </summary>
public static class ObjectRoutes
{
    /// <summary>
    /// One route rule: the pattern's path segments, the object key it maps to, and an optional
    /// fixed action. A null Action means the verb is derived from the legacy action and the HTTP
    /// method.
    /// </summary>
    private sealed record Rule(string[] Segments, string Object, string? Action)
    {
        /// <summary>
        /// Splits the pattern on '/' and drops empty entries, so "a/b", "/a/b/" and "a//b" all give
        /// the segments ["a", "b"]; a "*" segment stays in as a wildcard.
        /// </summary>
        public Rule(string pattern, string obj, string? action = null)
            : this(pattern.Split('/', StringSplitOptions.RemoveEmptyEntries), obj, action) { }
    }

    /// <summary>
    /// Shorthand for building the Rules table; with no action argument the rule carries a null
    /// Action.
    /// </summary>
    private static Rule R(string pattern, string obj, string? action = null)
        => new(pattern, obj, action);

    // Settings & admin --------------------------------------------------------------
    private static readonly Rule[] Rules =
    [
        R("company/profile", "settings.company-profile"),
        R("company/tax-identity", "settings.tax-identity"),
        R("currencies", "settings.currencies"),
        R("fx-rates", "settings.exchange-rates"),
        R("payment-modes", "settings.payment-modes"),
        R("expense-types", "settings.expense-types"),
        R("custom-fields", "settings.custom-fields"),
        R("templates/*/set-default", "designers.document-template", "set-default"),
        R("templates/validate", "designers.document-template", "run"),
        R("templates/*/versions", "designers.document-template"),
        R("templates/preview-pdf", "designers.document-template", "run"),
        R("templates", "designers.document-template"),

        R("sync", "settings.sync"),
        R("master-codes/rules", "settings.master-codes"),
        R("relay", "settings.remote-access"),
        R("license", "settings.license"),

        // Security & audit --------------------------------------------------------------
        R("security/scope-rules", "security.scope-rules"),
        R("security/scope-options", "security.scope-rules"),
        R("security/field-rules", "security.field-rules"),
        R("security/approval-limits", "security.approval-limits"),
        R("security/sod-policy", "security.approval-limits"),
        R("security/permission-changes", "security.permission-changes"),
        R("security/access-policy", "security.access-policy"),
        R("security/two-factor", "security.access-policy"),
        R("security/backdating", "security.access-policy"),
        R("security", "security.role"),
        R("audit", "security.audit-log"),
        R("admin/errors", "security.error-log"),
        R("admin/report-access", "security.report-access"),
        R("admin/rebuild-facts", "security.rebuild-facts"),
        R("admin/repair", "security.repair"),

        // Users, readiness, recycle bin -------------------------------------------------
        R("users/roles", "security.role"),
        R("users/permissions", "security.role"),
        R("users", "security.user"),
        R("admin/readiness", "security.readiness"),
        R("admin/data-mode", "security.data-mode"),
        R("admin/data-reset", "security.data-reset"),
        R("admin/security", "security.sessions"),
        R("recycle-bin", "security.recycle-bin"),

        // Backup, settings export, shared settings ---------------------------------
        R("settings/backup/runs/*/restore", "security.backup", "restore"),
        R("settings/backup/runs/*/download", "security.backup", "download"),
        R("settings/backup/upload", "security.backup", "upload"),
        R("settings/backup/export", null),
        R("settings/backup", "security.backup"),
        R("settings/export", "settings.export-print"),
        R("settings/costing", "settings.costing"),
        R("settings/credit-control", "settings.credit-control"),
        R("settings/labels", "settings.print-formats"),
        R("settings/print-stationery", "settings.print-stationery"),
        R("settings/print-brand", "settings.print-stationery"),
        R("settings/print-discounts", "settings.print-stationery"),
        R("printers", "settings.printers"),
        R("settings/label-cipher", "settings.label-cost-encoding"),
        R("settings/document-entry", "settings.document-entry"),
        R("settings/pos/line-control", "settings.pos-line-control"),
        R("settings/pos", "settings.pos-behaviour"),
        R("settings/posting-controls", "settings.posting-controls"),
        R("settings/doc-workflow", "settings.doc-workflow"),
        R("settings/theme", "settings.theme"),
        R("settings/menu-visibility", "settings.menu-visibility"),
        R("settings/sharing", "settings.sharing"),
        R("settings/owner-digest", "settings.owner-digest"),
        R("settings/security-policy", "security.security-policy"),
        R("settings/auth-policy", "security.auth-policy"),
        R("settings/support-telemetry", "security.diagnostics"),
        R("admin/diagnostics", "security.diagnostics"),
        R("admin/support-access", "security.support-access"),
        R("update", "security.software-update"),
        R("branches", "settings.branches"),
        R("tax-codes", "settings.tax-codes"),

        // Inventory ---------------------------------------------------------------------
        R("items/bulk-vat-code", "inventory.item", "change-tax-code"),
        R("items/bulk-price-sheet", "inventory.price-sheet", "edit"),
        R("items/bulk-pos-visibility", "inventory.item", "edit"),
        R("items/*/opening-stock", "inventory.opening-stock"),
        R("items", "inventory.item"),

        R("warehouses", "inventory.warehouse"),
        R("warranty-jobs", "inventory.warranty-job"),
        R("serials", "inventory.serial"),
        R("inventory/transfers", "inventory.transfer"),
        R("inventory/adjustments", "inventory.adjustment"),
        R("inventory/reconciliation", "inventory.reconciliation"),
        R("inventory/bom", "inventory.bom"),
        R("inventory/production", "inventory.production"),
        R("inventory/cost-trueup", "inventory.cost-trueup"),
        R("price-lists", "inventory.price-list"),
        R("discount-rules", "inventory.discount-rule"),

        // Accounting / Finance ----------------------------------------------------------
        R("accounts", "accounting.chart-of-accounts"),
        R("petty-cash/floats", "accounting.petty-cash-float"),
        R("petty-cash/counts", "accounting.petty-cash-count"),
        R("petty-cash/cash-count", "accounting.petty-cash-count"),
        R("petty-cash/advances", "accounting.petty-cash-advance"),
        R("accounting/bank-recon", "accounting.bank-recon"),
        R("accounting/advances", "accounting.advance"),
        R("accounting/amortization", "accounting.amortization"),
        R("accounting/year-end", "accounting.year-end"),
        R("accounting/assets", "accounting.fixed-asset"),
        R("accounting/asset-categories", "accounting.asset-category"),
        R("accounting/opening-balances", "accounting.opening-balance"),
        R("migration", "accounting.migration-review"),
        R("import/batches", "settings.import-center"),

        R("pdc", "accounting.pdc"),

        R("cheque/formats", "accounting.cheque-format"),
        R("cheque", "accounting.cheque-print"),

        // Approvals & workflows -------------------------------------------------------
        R("approvals", "approval.inbox"),
        R("approval-matrix", "approval.matrix"),
        R("approval-delegations", "approval.delegation"),
        R("workflows", "workflow.designer"),
        R("notifications", "notification.inbox"),

        // Payroll & HR ------------------------------------------------------------------
        R("payroll/runs/*/wps", "employees.wps"),
        R("payroll/runs", "employees.payroll-run"),
        R("payroll/advances", "employees.advance"),
        R("payroll", "employees.payroll-run"),
        R("employees", "employees.employee"),

        // POS ---------------------------------------------------------------------------
        R("pos/promotions", "pos.promotion"),
        R("pos/cash/settings", "settings.pos-extras"),
        R("pos/cash", "pos.cash-control"),
        R("pos/shifts/*/x", "pos.z-report"),
        R("pos/shifts/*/z", "pos.z-report"),
        R("pos/shifts", "pos.shift"),
        R("pos/sales", "pos.terminal"),
        R("pos/approvals", "pos.terminal"),

        R("pos/events", "pos.audit"),
        R("pos/returns", "pos.receipt", "refund"),
        R("pos/cancellations", "pos.receipt", "void-sale"),
        R("pos/exchanges", "pos.receipt", "exchange"),
        R("pos/receipts/*/reprint", "pos.receipt", "reprint"),
        R("pos/receipts", "pos.receipt"),
        R("pos/queue", "pos.terminal"),
        R("pos/items", "pos.terminal"),
        R("pos/drawer", "pos.terminal", "open-drawer"),
        R("pos/day-close/*/reopen", "pos.day-close", "reopen"),
        R("pos/day-close", "pos.day-close"),

        R("pos/extras-settings", "settings.pos-extras"),
        R("pos/cashiers", "pos.terminal"),
        R("pos/customers", "pos.customer-quick-add"),
        R("pos", "pos.terminal"),

        // Statutory / reports -----------------------------------------------------------
        R("day-end", "accounting.day-end"),
        R("vat/faf", "vat.faf"),
        R("e-invoices", "vat.e-invoice"),
        R("rcm", "vat.rcm-register"),
        R("vat/file", "vat.return-worksheet"),
        R("vat/import-vat", "accounting.vat-import"),
        R("vat/corporate-tax", "vat.corporate-tax"),
        R("vat/settings", null),
        R("vat", "vat.return-worksheet"),

        // management / reports ----------------------------------------------------------
        R("reports/owner-digest", "reports.owner-digest"),
        R("exceptions", "reports.exceptions"),
        R("analytics/overview", "reports.dashboards.owner"),
        R("analytics/sales", "reports.dashboards.sales-performance"),
        R("analytics/inventory-health", "reports.dashboards.inventory-health"),
        R("analytics/pos-performance", "reports.dashboards.pos-performance"),
        R("dashboard", "reports.dashboards.executive"),
        R("dashboards", "reports.dashboards"),

        R("sharing", "settings.sharing")
    ];

    /// <summary>Registered report slugs surface as their own object.</summary>
    public static Requirement Resolve(string method, string path)
    {
        // Segments come from the same normalizer that AccountingObjectOf uses, so rule patterns
        // are written without any route prefix.
        var segments = PermissionCatalog.NormalizedSegments(path);
        // Document routes never get an object requirement here; DocAction and AccountingObjectOf
        // are the members that handle the docs prefix.
        if (segments.Length == 0 || segments[0] == "docs")
            return null;
        var legacyPermission = PermissionCatalog.Required(method, path);
        // A route with no legacy code has no requirement at all, so no rule lookup is tried.
        if (legacyPermission is null)
            return null;
        // The module and legacy action are computed first because every path that fails to resolve
        // to an object ends in a requirement built from them.
        var (module, legacyAction) = PermissionObjectCatalog.FromLegacyKey(legacyPermission);
        string obj = null;
        string action = null;

        // A registered report slug takes precedence over the Rules table, and its object comes
        // from the catalog. No fixed action is set, so the verb always comes from ActionFor.
        var slug = ReportAccess.SlugOf(segments);
        if (slug != null)
        {
            obj = PermissionObjectCatalog.ForReport(slug);
        }
        else
        {
            // Only the first match counts, so a specific pattern must come before any shorter
            // pattern that is its prefix. For example, "security/scope-rules/5" hits
            // "security/scope-rules" before "security", and "settings/backup/export" stops at its
            // null-object rule before "settings/backup" can match.
            foreach (var rule in Rules)
            {
                if (!Matches(rule.Segments, segments))
                    continue;
                // Object may be null, as for "settings/backup/export" and "vat/settings". The loop
                // still stops there, and the route resolves to the module requirement.
                obj = rule.Object;
                action = rule.Action;
                break;
            }
        }

        // A rule's fixed action wins; otherwise the legacy action is translated. For example, PUT
        // on "currencies/3" with legacy action "amend" matches settings.currencies, and ActionFor
        // gives "edit".
        string verb = action ?? ActionFor(legacyAction, method);
        // The translated verb is tried first; the object is used only if that verb maps back to
        // exactly this route's legacy code.
        if (obj != null && Implies(obj, verb, legacyPermission))
            return new Requirement(obj, verb, legacyPermission);
        // The untranslated legacy action is the second try, used only when the rule set no fixed
        // action. In the currencies example, if "edit" is rejected, "amend" is tried next.
        if (obj != null && action == null && Implies(obj, legacyAction, legacyPermission))
            return new Requirement(obj, legacyAction, legacyPermission);
        // Used when there is no matching object, when the object is null, or when neither verb is
        // implied.
        return new Requirement(module, legacyAction, legacyPermission);
    }

    /// <summary>
    /// Only an action with exactly one legacy meaning, equal to the route's legacy code, is
    /// resolved to an object.
    /// </summary>
    public static bool Implies(string obj, string action, string legacy)
    {
        // Unknown object keys are rejected here, which also guarantees that the ByKey indexer in
        // Offered finds its row.
        if (!PermissionObjectCatalog.ByKey.ContainsKey(obj))
            return false;
        // Gathers the legacy keys of every action in the chain for the given action, collapsing
        // duplicates.
        var expanded = new HashSet<string>();
        foreach (var chainAction in PermissionObjectCatalog.ActionChain(action))
            foreach (var key in PermissionObjectCatalog.LegacyKeys(obj, chainAction))
                expanded.Add(key);
        // Keys outside the known legacy set are dropped, so they cannot make the mapping look
        // ambiguous.
        expanded.IntersectWith(PermissionObjectCatalog.KnownLegacyKeys);
        // Exactly one surviving key, equal to the route's legacy code, is required. Two keys such
        // as {X, Y}, or a single key that differs from the legacy code, reject the object.
        if (expanded.Count != 1 || !expanded.Contains(legacy))
            return false;

        // A verb that passes the legacy check must still be offered by the object itself.
        return Offered(obj, action);
    }

    /// <summary>
    /// Called only from Implies after the ContainsKey check. An object key missing from ByKey would
    /// otherwise make the lookup below fail.
    /// </summary>
    private static bool Offered(string obj, string action)
    {
        // An action the catalog declares for the object is always accepted, whatever the object's
        // kind.
        if (PermissionObjectCatalog.Declares(obj, action))
            return true;
        // Undeclared actions: a form fails closed; every other object accepts the standard
        // resource verb set.
        var row = PermissionObjectCatalog.ByKey[obj];
        // The "or" alternatives belong to the "is" pattern, so this reads as "not a form" AND "the
        // action is one of the six verbs". An undeclared "print" is rejected for every kind.
        return row.Kind != ObjectKind.Form && action is "view" or "create"
            or "amend" or "delete" or "run" or "edit";
    }

    /// <summary>
    /// Maps the HTTP-method fallback onto the neutral verb space.
    /// </summary>
    private static string ActionFor(string legacyAct, string method) => legacyAct switch
    {
        "amend" when method.ToUpperInvariant() is "PUT" or "PATCH" => "edit",
        "amend" when method.ToUpperInvariant() == "DELETE" => "delete",
        "view" when method.ToUpperInvariant() == "POST" => "run",
        _ => legacyAct
    };

    /// <summary>
    /// Matching is a prefix test. Extra trailing path segments are ignored, "*" matches any single
    /// segment, and other segments compare ordinally, so case must match exactly.
    /// </summary>
    private static bool Matches(string[] pattern, string[] path)
    {
        // A path shorter than the pattern cannot match. For example, ["pos","shifts"] fails
        // against ["pos","shifts","*","z"], while ["pos","shifts","12","z","x"] matches.
        if (path.Length < pattern.Length)
            return false;
        for (var i = 0; i < pattern.Length; i++)
        {
            if (pattern[i] != "*" && !string.Equals(pattern[i], path[i], StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The accounting-module ceiling a document action is bounded by.
    /// </summary>
    public static string AccountingObjectOf(string path)
    {
        var segments = PermissionCatalog.NormalizedSegments(path);
        // Needs a concrete document type in the second segment. A wildcard "*" type, a bare "docs"
        // path or a non-docs path all get the module-wide ceiling.
        if (segments.Length >= 2 && segments[0] == "docs" && segments[1] != "*")
        {
            var obj = PermissionObjectCatalog.ForDocType(segments[1]);
            // Only a document object inside the accounting module narrows the ceiling; a type
            // mapped to any other module still yields plain "accounting".
            if (obj.StartsWith("accounting.", StringComparison.Ordinal))
                return obj;
        }
        return "accounting";
    }

    /// <summary>Policy-declared document action, or <c>null</c> for a path that is not under /api/docs.</summary>
    public static (string Action, string? DocType)? DocAction(string method, string[] segments)
    {
        // Non-docs paths return null, and so does a bare "docs" path (checked below), so callers
        // can tell "not a document route" from a route that has a document action.
        if (segments.Length == 0 || segments[0] != "docs")
            return null;
        // The method is upper-cased once, so "post" and "POST" behave the same in every comparison
        // below.
        var verb = method.ToUpperInvariant();
        if (segments.Length == 1)
            return null;
        var type = segments[1];
        // A typed path such as docs/abc/... knows only two actions, each returned with the type
        // upper-cased. POST docs/abc/draft gives ("create", "ABC"); every other typed path gives
        // null.
        if (type != "*")
        {
            if (segments.Length >= 3 && verb == "POST" && segments[2] == "draft")
                return ("create", type.ToUpperInvariant());
            // Typed-path submit is gated on the type's own {Type}.submit.
            if (segments.Length >= 3 && verb == "POST" && segments[2] == "submit")
                return ("submit", type.ToUpperInvariant());
            return null;
        }
        if (segments.Length == 2)
            return verb switch
            {
                "GET" => ("view", null),
                "PUT" or "PATCH" => ("edit", null),
                "DELETE" => ("delete", null),
                _ => null
            };
        return (verb, segments[2]) switch
        {
            ("POST", "submit") => ("submit", null),
            ("POST", "amend") or ("POST", "revise") => ("amend", null),
            ("POST", "cancel") => ("cancel", null),
            ("POST", "convert") => ("convert", null),
            ("POST", "close") => ("close", null),
            ("POST", "reopen") => ("reopen", null),
            ("POST", "charges") => ("edit", null),
            ("POST", "comments") => ("comment", null),
            ("POST", "attachments") or ("DELETE", "attachments") => ("attach", null),
            ("POST", "print-raw") or ("GET", "print-payload") or ("GET", "pdf")
                or ("GET", "print-template") or ("GET", "print-figures") => ("print", null),
            ("POST", "workflow") => ("edit", null),
            _ => null
        };
    }
}
