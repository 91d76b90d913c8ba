namespace Talroria.Edge.Security.Model;

/// <summary>
/// The classification of every route, by pattern. A segment of <c>*</c> matches one path segment;
/// a trailing <c>$</c> pins the pattern to the end of the path. The first matching rule wins.
/// </summary>
public static class ScopeCoverage
{
    private sealed record Rule(string[] Segments, ScopeClass Class, bool Exact);

    private static Rule R(string pattern, ScopeClass c)
    {
        // A trailing `$` pins the pattern to the end of the path, which is what makes
        // `warehouses` land on the `warehouses/$` rule while `warehouses/{id}` falls to a later one.
        var s = pattern.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // An empty pattern yields no segments and no pin, and such a rule would match every path.
        var exact = s.Length > 0 && s[^1] == "$";
        return new(exact ? s[..^1] : s, c, exact);
    }

    private static Rule[] BuildRules()
    {
        var rules = new List<Rule>();
        void Add(ScopeClass c, params string[] patterns)
        {
            foreach (var p in patterns) rules.Add(R(p, c));
        }

        // ------------------------------------------------------------------
        // Whole-company reports.
        // ------------------------------------------------------------------
        Add(ScopeClass.CompanyWide,
            "reports/posting-trail", "reports/books-integrity", "reports/ar-ap-reconciliation",
            "reports/fund-flow", "reports/overpaid-docs", "reports/asset-movement",
            "reports/depreciation-schedule", "reports/fixed-asset-register", "reports/cost-trueup-bridge",
            "reports/sales-waiting", "reports/landed-cost", "reports/prepaid-register", "reports/grni",
            "reports/rcm-register", "reports/payroll", "reports/wps", "reports/gratuity",
            "reports/employee-advances", "reports/employee-expiry");

        // ------------------------------------------------------------------
        // Neither branch nor ledger.
        // ------------------------------------------------------------------
        Add(ScopeClass.Neutral,
            "card-fees",
            "cheque/formats", "cheque/words",
            "commission/status", "commission/settings", "commission/my",
            "pos/salesmen", "pos/promotions", "pos/cashiers", "pos/extras-settings",
            "pos/cash/settings", "pos/cash/counter-accounts", "pos/cash/day-settings",
            "accounting/year-end/settings",
            "accounting/amortization/schedules/*/usage",
            "dashboards/*/usage");

        // Read-only catalogues of the document engine that expose no document.
        Add(ScopeClass.Neutral, "docs/manual-ref-check", "docs/workflow/effective");

        // ------------------------------------------------------------------
        // The engine and the reports it serves, keyed by a document.
        // ------------------------------------------------------------------
        Add(ScopeClass.FullyScoped, "docs/register", "docs/line-history");
        // warehouses and employees are pinned so that only the bare list is fully scoped; anything
        // below them reaches the BranchScoped rule further down.
        Add(ScopeClass.FullyScoped,
            "warehouses/$", "employees/$", "branches", "petty-cash");
        // Because the first match wins, this must follow docs/register and docs/line-history as
        // well as the two Neutral docs patterns above, or it would capture them first.
        Add(ScopeClass.FullyScoped, "docs");
        Add(ScopeClass.FullyScoped,
            "reports/trade-analysis", "reports/trade-lines", "reports/trade-register", "reports/pending-documents");
        Add(ScopeClass.FullyScoped, "search");

        // And the per-branch ones, where no single record names a branch.
        Add(ScopeClass.BranchScoped,
            "reports", "dashboards", "pos", "warehouses", "employees",
            "accounting/assets", "accounting/asset-categories", "accounting/opening-balances",
            "inventory/cost-trueup",
            "vat/corporate-tax");

        // ------------------------------------------------------------------
        // The ledger, the plan and the setup it hangs on. One company, by design.
        // ------------------------------------------------------------------
        Add(ScopeClass.CompanyWide,
            "accounting", "analytics", "approvals", "audit",
            "card-bank", "card-chargebacks", "card-settlements", "cheque",
            "commission", "day-end", "dashboard", "e-invoices",
            "exceptions", "inventory", "payroll", "pdc",
            "rcm", "serials", "sync", "vat", "warranty-jobs",
            "van", "field-sales", "production", "repair");

        Add(ScopeClass.Reference,
            "accounts", "currencies", "fx-rates",
            "tax-codes", "payment-modes", "price-lists", "items", "expense-types", "parties",
            "custom-fields", "master-codes", "discount-rules");

        // ------------------------------------------------------------------
        // Deliberately neutral.
        // ------------------------------------------------------------------
        Add(ScopeClass.Neutral,
            "auth", "license", "update", "relay", "sharing", "security",
            "metadata", "templates", "notifications", "workflows", "workflow", "field",
            "sales-activity", "migration", "import", "recycle-bin", "settings", "company", "admin",
            "label-cipher", "approval-matrix", "approval-delegations", "users", "help", "healthz",
            "support", "backup", "diagnostics",
            // Setup data of no financial weight.
            "printers", "print", "print-variables", "proposal-blocks", "proposal-signatories",
            "proposal-templates", "proposal-settings");

        // The label pool, held with the other masters.
        Add(ScopeClass.Reference, "labels");

        return rules.ToArray();
    }

    private static readonly Rule[] Rules = BuildRules();

    /// <summary>The class of a request, or <c>null</c> where no rule covers it.</summary>
    public static ScopeClass? TryClassify(string method, string path)
    {
        var segs = PermissionCatalog.NormalizedSegments(path);
        foreach (var r in Rules)
        {
            // A rule longer than the path can never match; a shorter rule matches as a prefix
            // unless it is pinned.
            if (r.Segments.Length > segs.Length) continue;
            if (r.Exact && r.Segments.Length != segs.Length) continue;
            var match = true;
            for (var i = 0; i < r.Segments.Length && match; i++)
                match = r.Segments[i] == "*" || string.Equals(r.Segments[i], segs[i], StringComparison.Ordinal);
            if (match) return r.Class;
        }
        return null;
    }

    /// <summary>
    /// Any route that no rule covers is treated as company-wide. The method argument is not
    /// consulted here.
    /// </summary>
    public static ScopeClass Classify(string method, string path) =>
        TryClassify(method, path) ?? ScopeClass.CompanyWide;
}
