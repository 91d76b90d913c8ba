using System.Linq;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Security;

/// <summary>
/// Report-access system. Each report has a group (GL, PL, BS, ratios, stock, …)
/// and its own grant. A role's row for the individual report wins over its row
/// for the whole group. With no matching rows anywhere, a user keeps full
/// access — restriction activates only when a role defines it.
/// </summary>
public static class ReportAccess
{
    /// <summary>
    /// Grant keys are this prefix plus a group key; IsValidKey and RoleAllows build and parse keys
    /// with it, so changing it orphans stored rows.
    /// </summary>
    public const string GroupPrefix = "group:";
    public const string ReportPrefix = "report:";

    /// <summary>A whole group of related reports.</summary>
    public sealed record Group(string Key, string Label, string Hint);

    /// <summary>One report and the group it belongs to.</summary>
    public sealed record Report(string Slug, string Label, string Group);

    /// <summary>
    /// IsValidKey matches group keys against this list with ordinal, case-sensitive comparison.
    /// "other" is also what GroupOf returns for any slug not in Reports.
    /// </summary>
    public static readonly IReadOnlyList<Group> Groups = new[]
    {
        new Group("financial", "Financial statements & management",
            "Trial balance, profit and loss, balance sheet, cash flow, profitability, working capital, executive dashboards"),
        new Group("ledgers", "Ledgers & books",
            "General ledger, day book, account / bank / party statements, PDC, posting trail"),
        new Group("receivables", "Aging & outstanding",
            "Receivable and payable aging, outstanding bills, overdue and overpaid"),
        new Group("sales", "Sales reports",
            "Sales analysis, sales by salesman, delivery note status"),
        new Group("purchase", "Purchase reports",
            "Purchase analysis, supplier intelligence"),
        new Group("inventory", "Inventory reports",
            "Stock, movement, status, batch expiry, reorder, serial register, item velocity"),
        new Group("vat", "VAT reports",
            "VAT ledger, VAT by party, RCM register"),
        new Group("pos", "POS reports",
            "Shifts, tender mix, hourly sales, sales by salesman"),
        new Group("payroll", "Payroll & employee reports",
            "Payroll, WPS, gratuity, employee advances and document expiry"),
        new Group("registers", "Registers & masters",
            "Document and line registers, matrix reports, pending orders, daily summary, master lists"),
        new Group("other", "Other reports", "Any report not listed under another group")
    };

    // The financial-statements forms — each has its own access slug so a
    // role allow-list can grant TB / P&L / BS and not the full set.
    private static readonly Report[] FinReports =
    {
        new("fin-trial-balance", "Trial balance", "financial"),
        new("fin-trading-pl", "Trading & profit and loss", "financial"),
        new("fin-balance-sheet", "Balance sheet", "financial"),
        new("fin-cash-flow", "Cash flow", "financial"),
        new("fin-fund-flow", "Fund flow", "financial"),
    };

    /// <summary>
    /// These start empty, and the concatenation into Reports still includes them, so adding entries
    /// here makes them known slugs without further wiring.
    /// </summary>
    private static readonly Report[] SalesReports = Array.Empty<Report>();
    private static readonly Report[] PurchaseReports = Array.Empty<Report>();
    private static readonly Report[] InventoryReports =
    {
        new("stock-godowns", "Stock report by godown", "inventory"),
    };
    /// <summary>
    /// These tab slugs each belong to the group of the content they show. A group row for "sales"
    /// therefore also covers "analysis-trade".
    /// </summary>
    private static readonly Report[] AccountsReports =
    {
        new("analysis-trade", "Sales / purchase analysis tab", "sales"),
        new("analysis-stock", "Stock analysis tab", "inventory"),
        new("analysis-party", "Aging and outstanding analysis tab", "receivables"),
        new("analysis-fin", "Financial statements analysis tab", "financial"),
        new("analysis-tax", "VAT analysis tab", "vat"),
        new("analysis-ledger", "Ledger and day book analysis tab", "ledgers"),
    };

    /// <summary>
    /// Two entries may share a label ("Day book" under "daybook" and "day-book"), but every slug
    /// must be unique.
    /// </summary>
    private static readonly Report[] LegacyReports =
    {
        new("tb", "Trial balance", "financial"),
        new("pl", "Profit and loss", "financial"),
        new("bs", "Balance sheet", "financial"),
        new("statement-tree", "Statement tree", "financial"),
        new("financial-years", "Financial years", "financial"),
        new("centre-profit", "Cost / job / project centre profit", "financial"),
        new("group-summary", "Account group summary", "financial"),
        new("corporate-tax", "Corporate tax", "financial"),
        new("cash-flow", "Cash flow", "financial"),
        new("exec-dashboard", "Executive dashboard", "financial"),
        new("working-capital", "Working capital", "financial"),
        new("profitability", "Profitability", "financial"),
        new("gp-bridge", "Gross profit bridge", "financial"),
        new("management", "Management cash and receivables", "financial"),
        new("gl", "General ledger", "ledgers"),
        new("daybook", "Day book", "ledgers"),
        new("account-statement", "Account statement", "ledgers"),
        new("bank-statement", "Bank statement", "ledgers"),
        new("party-statement", "Party statement", "ledgers"),
        new("control-account-parties", "Control account parties", "ledgers"),
        new("posting-trail", "Posting trail", "ledgers"),
        new("pdc", "Post-dated cheques", "ledgers"),
        new("prepaid-register", "Prepaid register", "ledgers"),
        new("fixed-asset-register", "Fixed asset register", "financial"),
        new("depreciation-schedule", "Depreciation schedule", "financial"),
        new("asset-movement", "Asset movement", "financial"),
        new("aging", "Aging", "receivables"),
        new("outstanding-billwise", "Outstanding bills", "receivables"),
        new("most-overdue", "Most overdue", "receivables"),
        new("overpaid", "Overpaid", "receivables"),
        new("party-balance-summary", "Party balance summary", "receivables"),
        new("sales-analysis", "Sales analysis", "sales"),
        new("sales-by-salesman", "Sales by salesman", "sales"),
        new("delivery-note-status", "Delivery note status", "sales"),
        new("purchase-analysis", "Purchase analysis", "purchase"),
        new("supplier-intel", "Supplier intelligence", "purchase"),
        new("stock", "Stock", "inventory"),
        new("stock-movement", "Stock movement", "inventory"),
        new("stock-status", "Stock status", "inventory"),
        new("batch-expiry", "Batch expiry", "inventory"),
        new("reorder", "Reorder", "inventory"),
        new("sales-waiting", "Sales waiting for a purchase", "inventory"),
        new("cost-trueup-bridge", "Cost true-up bridge", "inventory"),
        new("serials-register", "Serial register", "inventory"),
        new("item-velocity", "Item velocity", "inventory"),
        new("vat-ledger", "VAT ledger", "vat"),
        new("vat-by-party", "VAT by party", "vat"),
        new("rcm-register", "RCM register", "vat"),
        new("pos-shifts", "POS shifts", "pos"),
        new("pos-tender-mix", "POS tender mix", "pos"),
        new("pos-hourly", "POS hourly sales", "pos"),
        new("pos-sales-by-salesman", "POS sales by salesman", "pos"),
        new("payroll", "Payroll", "payroll"),
        new("wps", "WPS", "payroll"),
        new("gratuity", "Gratuity liability", "payroll"),
        new("employee-advances", "Employee advances", "payroll"),
        new("employee-expiry", "Employee document expiry", "payroll"),
        new("docs", "Document register", "registers"),
        new("doc-lines", "Document line register", "registers"),
        new("matrix", "Matrix reports", "registers"),
        new("pending-orders", "Pending orders", "registers"),
        new("daily-summary", "Daily summary", "registers"),
        new("masters", "Master lists", "registers"),
        new("ledger-statement", "Account statement (all ledgers)", "ledgers"),
        new("credit-statement", "Credit / payables statement", "receivables"),
        new("outstanding-balances", "Outstanding balances", "receivables"),
        new("group-wise", "Group-wise report", "financial"),
        new("group-wise-tree", "Group-wise report (tree)", "financial"),
        new("cash-bank-book", "Cash & bank book", "ledgers"),
        new("stock-report", "Stock report", "inventory"),
        new("item-movement", "Item movement", "inventory"),
        new("day-summary", "Daily summary", "registers"),
        new("day-book", "Day book", "ledgers"),
        new("asset-purchase", "Asset purchase report", "financial"),
        new("aging-book", "Aging report", "receivables"),
        new("overpaid-book", "Over-received customers and over-paid suppliers", "receivables"),
        new("trade-analysis", "Sales / purchase analysis", "sales"),
        new("trade-lines", "Sales / purchase report (detailed)", "sales"),
        new("trade-register", "Sales / purchase register", "sales"),
        new("pending-documents", "Pending documents", "registers"),
        new("vat-return-201", "VAT return (201)", "vat"),
        new("tax-report-book", "Tax report", "vat")
    };

    /// <summary>
    /// Order only matters for listing. The lookup below requires every slug across all arrays to be
    /// distinct, ignoring case.
    /// </summary>
    public static readonly IReadOnlyList<Report> Reports = LegacyReports.Concat(FinReports).Concat(SalesReports).Concat(PurchaseReports).Concat(InventoryReports).Concat(AccountsReports)
        .ToArray();

    /// <summary>
    /// ToDictionary throws on a duplicate slug, and the comparer counts "TB" and "tb" as the same.
    /// Either kind of duplicate fails type initialisation, and every member of ReportAccess fails
    /// with it.
    /// </summary>
    private static readonly Dictionary<string, string> GroupBySlug = Reports.ToDictionary(r => r.Slug, r => r.Group, StringComparer.OrdinalIgnoreCase);

    // Utility endpoints (not report content) that always work for any signed-in user.
    private static readonly HashSet<string> Exempt = new(StringComparer.OrdinalIgnoreCase) { "access", "owner-digest" };

    /// <summary>
    /// An unknown slug falls into "other", so a role's "group:other" row governs reports that have
    /// no catalogue entry.
    /// </summary>
    public static string GroupOf(string slug) => GroupBySlug.TryGetValue(slug, out var g) ? g : "other";

    /// <summary>The report slug encoded in /reports/{slug}/..., or null for non-report and exempt paths.</summary>
    public static string? SlugOf(string[] segments)
    {
        // The "reports" check and the exempt list ignore case, while the "*" check is ordinal. A
        // path beginning "Reports" is treated as a report and checked.
        if (segments.Length < 2 || !string.Equals(segments[0], "reports", StringComparison.OrdinalIgnoreCase)) return null;
        var slug = segments[1];
        // "*" and the exempt utility names return null, so DeniedAsync lets them through without a
        // database read.
        return slug == "*" || Exempt.Contains(slug) ? null : slug;
    }

    /// <summary>Valid grant keys: group:{group} or report:{slug}.</summary>
    public static bool IsValidKey(string key)
    {
        // A key must use the exact lower-case prefix. For example, "Group:sales" is invalid, while
        // "report:TB" is valid because slug lookup ignores case.
        if (key.StartsWith(GroupPrefix, StringComparison.Ordinal))
            return Groups.Any(g => g.Key == key[GroupPrefix.Length..]);
        if (key.StartsWith(ReportPrefix, StringComparison.Ordinal))
            return GroupBySlug.ContainsKey(key[ReportPrefix.Length..]);
        return false;
    }

    /// <summary>Does one role's rows allow a report? The report row wins over its group; with no row either way the role allows.</summary>
    public static bool RoleAllows(IReadOnlyDictionary<string, bool> rows, string slug)
    {
        // Precedence is report row, then group row, then allow. For example, with
        // {"group:financial": false, "report:tb": true}, "tb" is allowed but "pl" is denied.
        if (rows.TryGetValue(ReportPrefix + slug, out var own)) return own;
        var ownRows = rows.Where(kv => string.Equals(kv.Key, ReportPrefix + slug, StringComparison.OrdinalIgnoreCase)).ToList();
        if (ownRows.Count > 0) return ownRows.All(kv => kv.Value);
        // The report row is matched ignoring the slug's case. The group key comes from GroupOf and
        // is matched exactly, so stored group keys must be lower case.
        if (rows.TryGetValue(GroupPrefix + GroupOf(slug), out var group)) return group;
        // A role with no matching row permits the report, so a deny only takes effect when every
        // one of the user's roles denies it.
        return true;
    }

    /// <summary>
    /// Allow if ANY of the user's roles allows — a role with no restriction for
    /// this report lifts it. Administrators are never restricted.
    /// </summary>
    public static bool UserAllows(bool isAdmin, IReadOnlyList<RoleRules> roles, string slug)
    {
        // No roles at all means no restriction. The same holds when none of the user's role names
        // is found, because LoadRulesAsync then returns an empty list.
        if (isAdmin || roles.Count == 0) return true;
        // A single role with an empty rule set allows everything, which overrides denials from the
        // user's other roles.
        return roles.Any(r => RoleAllows(r.Rows, slug));
    }

    /// <summary>
    /// May the user open a group? A role allows a group unless its row for that
    /// group denies it.
    /// </summary>
    public static bool UserAllowsGroup(bool isAdmin, IReadOnlyList<RoleRules> roles, string groupKey)
    {
        // Only group rows are consulted here. Report-level rows neither grant nor deny a group, so
        // a group can show as open even when every report in it is denied.
        if (isAdmin || roles.Count == 0) return true;
        return roles.Any(r => !r.Rows.TryGetValue(GroupPrefix + groupKey, out var v) || v);
    }

    /// <summary>
    /// The rules of the user's roles, read from Postgres.
    /// </summary>
    public static async Task<IReadOnlyList<RoleRules>> LoadRulesAsync(NpgsqlConnection conn, IEnumerable<string> roleNames, CancellationToken ct)
    {
        // The LEFT JOIN keeps a role that has no live access rows, giving one row with a null key.
        // That role still appears, with empty rules, and so allows everything.
        const string sql = """
            SELECT r.name AS Role, a.report_key AS Key, a.allowed AS Allowed
            FROM role r
            LEFT JOIN role_report_access a ON a.role_id = r.id AND NOT a.is_deleted
            WHERE r.name = ANY(@Roles) AND NOT r.is_deleted
            """;
        // Role names are matched exactly by the database's "=", and deleted roles are dropped. A
        // name with no live role contributes nothing.
        var rows = await conn.QueryAsync<RuleRow>(new CommandDefinition(sql, new { Roles = roleNames.ToArray() }, cancellationToken: ct));
        // Rows with a null key are only placeholders from the join and are dropped. A null allowed
        // value counts as allow. Two live rows with the same key for one role make ToDictionary
        // throw.
        return rows.GroupBy(r => r.Role)
            .Select(g => new RoleRules(g.Key, g.Where(x => x.Key is not null)
                .ToDictionary(x => x.Key!, x => x.Allowed ?? true)))
            .ToList();
    }

    /// <summary>
    /// The denied responder for a report the user's roles do not allow, or null to
    /// let the request through. The forbidden permission is stored in the request
    /// items.
    /// </summary>
    public static async Task<IResult?> DeniedAsync(HttpContext http, TalroriaUser user, string[] segments, CancellationToken ct)
    {
        var slug = SlugOf(segments);
        // Admins and non-report paths return before a connection is opened, so they never touch
        // the database.
        if (slug is null || user.IsAdmin) return null;

        // This resolves a data source for each checked request and disposes the connection when
        // the method returns.
        var ds = http.RequestServices.GetRequiredService<NpgsqlDataSource>();
        await using var conn = await ds.OpenConnectionAsync(ct);
        var rules = await LoadRulesAsync(conn, user.Roles, ct);
        // False is passed as the admin flag because admins have already returned above.
        if (UserAllows(false, rules, slug)) return null;

        // The key is set only on denial, so the request item is present only when a 403 is
        // produced.
        http.Items["talroria.security.deniedPermKey"] = "reports.access:" + slug;
        return Results.Json(
            new ApiError(ForbiddenCode, "You do not have access to this report. Ask an administrator to allow it for your role."),
            statusCode: 403);
    }

    /// <summary>
    /// This is the error code clients receive in the 403 body when a report is refused.
    /// </summary>
    public const string ForbiddenCode = "REPORT_FORBIDDEN";

    /// <summary>The rows of one role, keyed by grant key.</summary>
    public sealed record RoleRules(string Role, IReadOnlyDictionary<string, bool> Rows);

    /// <summary>One line of a grant check; kept here so the query and its model sit together.</summary>
    private sealed class RuleRow
    {
        public string Role { get; set; } = "";
        public string? Key { get; set; }
        public bool? Allowed { get; set; }
    }
}
