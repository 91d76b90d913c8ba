/*
 * Serves three read-only reports (a one-day business summary, a trial balance rolled up the
 * account tree, and income versus expense per cost, job or project centre) as lists of rows. Each
 * endpoint follows the same order: check the feature entitlement, validate the date inputs,
 * resolve the company, open one pooled connection, resolve the effective branch codes, run a
 * single parameterised query and wrap the rows in an OK result. Any failed step returns its error
 * result at once, and no query is run. A null branch-code array means no branch restriction in
 * every query.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Backoffice read reports — GET-only, nothing persisted. Reads documents, G/L entries
/// and the chart of accounts from PostgreSQL.
/// </summary>
internal static partial class ReportsApi
{
    /// <summary>Custom daily summary: sales + sales returns + gross profit (NULL when the
    /// caller cannot see cost), cash-vs-credit, top-8 customers and items, the day's
    /// collections per payment mode, output and input VAT, expense vouchers, every cash/bank
    /// account's opening·in·out·closing, and today's POS closings. Cost basis = cost at
    /// posting × qty, gross profit = (line total − VAT) − cost at posting × qty, the same
    /// basis as Sales Analysis / Gross Profit by Line.</summary>
    public static async Task<IResult> DailySummaryAsync(string? date, string? branch, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The entitlement check comes first, so a caller without the Reports feature gets the gate
        // result before the date is parsed or the database is touched.
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        // A date is required; a missing or malformed value stops here with a validation error.
        if (!TryRequiredDate(date, out var day))
            return ApiErrors.Validation("date must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        // This flag is only passed into SQL, where it decides whether the Gross Profit amount is
        // computed or returned as NULL; the row and its line count are still returned either way.
        var canSeeCost = await ReportSecurity.CanSeeCostAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The branch codes are resolved on the open connection; when they come back null, every
        // branch filter in the query matches all branches.
        var eff = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (eff.error is not null) return eff.error;

        const string sql = """
WITH docs AS (
    SELECT d.*
    FROM doc d
    LEFT JOIN branch b ON b.id = d.branch_id
    WHERE d.company_id = @CompanyId
      AND d.status IN ('SUBMITTED', 'AMENDED')
      AND NOT d.is_deleted
      AND d.doc_date = @Day::date
      AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
),
shifts AS (
    SELECT s.*
    FROM pos_shift s
    LEFT JOIN branch b ON b.id = s.branch_id
    WHERE s.company_id = @CompanyId
      AND NOT s.is_deleted
      AND s.opened_at::date = @Day::date
      AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
),
cash_credit AS (
    SELECT
        CASE d.doc_type
            WHEN 'SI' THEN 'Sales' WHEN 'POS' THEN 'Sales'
            WHEN 'SR' THEN 'Sales Returns'
            WHEN 'PI' THEN 'Purchases' WHEN 'PR' THEN 'Purchase Returns'
        END AS doc_group,
        CASE WHEN COALESCE(pd.paid, 0) >= d.grand_total THEN 'Cash' ELSE 'Credit' END AS bucket,
        d.grand_total
    FROM docs d
    LEFT JOIN LATERAL (
        SELECT SUM(pay.amount) AS paid FROM doc_payment pay
        WHERE pay.doc_id = d.id AND NOT pay.is_deleted
    ) pd ON true
    WHERE d.doc_type IN ('SI', 'POS', 'SR', 'PI', 'PR')
),
cashbank AS (
    SELECT a.id AS account_id, a.code AS account_code, a.name AS account_name,
           COALESCE(SUM(CASE WHEN d.doc_date < @Day::date THEN g.debit - g.credit ELSE 0 END), 0) AS opening,
           COALESCE(SUM(CASE WHEN d.doc_date = @Day::date THEN g.debit ELSE 0 END), 0) AS money_in,
           COALESCE(SUM(CASE WHEN d.doc_date = @Day::date THEN g.credit ELSE 0 END), 0) AS money_out
    FROM account a
    JOIN gl_entry g ON g.account_id = a.id AND NOT g.is_deleted
    JOIN doc d ON d.id = g.doc_id AND NOT d.is_deleted AND d.doc_date <= @Day::date
      AND (@BranchCodes::text[] IS NULL
           OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
    WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND NOT a.is_group
      AND UPPER(COALESCE(a.account_type, '')) IN ('CASH', 'BANK')
    GROUP BY a.id, a.code, a.name
    HAVING COALESCE(SUM(CASE WHEN d.doc_date < @Day::date THEN g.debit - g.credit ELSE 0 END), 0) <> 0
        OR COALESCE(SUM(CASE WHEN d.doc_date = @Day::date THEN g.debit ELSE 0 END), 0) <> 0
        OR COALESCE(SUM(CASE WHEN d.doc_date = @Day::date THEN g.credit ELSE 0 END), 0) <> 0
),
top_customers AS (
    SELECT customer_name, revenue, doc_count, ROW_NUMBER() OVER (ORDER BY revenue DESC) AS rnk
    FROM (
        SELECT p.id AS party_id, COALESCE(p.name, 'Cash customer') AS customer_name,
               SUM(CASE WHEN d.doc_type = 'SR' THEN -1 ELSE 1 END * d.grand_total) AS revenue,
               COUNT(*)::int AS doc_count
        FROM docs d
        LEFT JOIN party p ON p.id = d.party_id
        WHERE d.doc_type IN ('SI', 'POS', 'SR')
        GROUP BY p.id, p.name
    ) c
    ORDER BY revenue DESC
    LIMIT 8
),
top_items AS (
    SELECT item_name, revenue, line_count, ROW_NUMBER() OVER (ORDER BY revenue DESC) AS rnk
    FROM (
        SELECT i.id AS item_id,
               concat_ws(' - ', NULLIF(i.code, ''), COALESCE(NULLIF(i.name, ''), NULLIF(l.description, ''), 'Uncoded item')) AS item_name,
               SUM(CASE WHEN d.doc_type = 'SR' THEN -1 ELSE 1 END * l.line_total) AS revenue,
               COUNT(*)::int AS line_count
        FROM docs d
        JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
        LEFT JOIN item i ON i.id = l.item_id
        WHERE d.doc_type IN ('SI', 'POS', 'SR')
        GROUP BY i.id, item_name
    ) it
    ORDER BY revenue DESC
    LIMIT 8
)
SELECT 'Sales' AS "section", 'Gross Sales' AS "metric",
       COALESCE(SUM(grand_total), 0) AS "amount", COUNT(*)::int AS "count",
       'Sales invoices + POS sales submitted today' AS "note"
FROM docs
WHERE doc_type IN ('SI', 'POS')
UNION ALL
SELECT 'Sales' AS "section", 'Sales Returns' AS "metric",
       COALESCE(SUM(grand_total), 0) AS "amount", COUNT(*)::int AS "count",
       'Sales returns submitted today' AS "note"
FROM docs
WHERE doc_type = 'SR'
UNION ALL
SELECT 'Sales' AS "section", 'Gross Profit' AS "metric",
       CASE WHEN @CanSeeCost THEN COALESCE(SUM(
           (CASE WHEN d.doc_type = 'SR' THEN -1 ELSE 1 END) *
           ((l.line_total - l.vat_amt) - COALESCE(l.cost_at_post, 0) * l.qty * l.factor)
       ), 0) ELSE NULL END AS "amount",
       COUNT(*)::int AS "count",
       'Revenue net of VAT less the cost at posting — the same cost as Sales Analysis / Gross Profit by Line' AS "note"
FROM docs d
JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
WHERE d.doc_type IN ('SI', 'POS', 'SR')
UNION ALL
SELECT 'Collections' AS "section", UPPER(COALESCE(pm.code, pay.mode)) AS "metric",
       COALESCE(SUM(pay.amount), 0) AS "amount", COUNT(*)::int AS "count",
       'Document payments and receipt vouchers' AS "note"
FROM docs d
JOIN doc_payment pay ON pay.doc_id = d.id AND NOT pay.is_deleted
LEFT JOIN payment_mode pm ON pm.id = pay.mode_id
WHERE d.doc_type IN ('SI', 'POS', 'RV')
GROUP BY UPPER(COALESCE(pm.code, pay.mode))
UNION ALL
SELECT 'VAT' AS "section", 'Output VAT' AS "metric",
       COALESCE(SUM(v.vat), 0) AS "amount", COUNT(*)::int AS "count",
       'Output VAT on today''s documents' AS "note"
FROM docs d
JOIN vat_entry v ON v.doc_id = d.id AND NOT v.is_deleted
WHERE v.direction = 'OUTPUT'
UNION ALL
SELECT 'VAT' AS "section", 'Input VAT' AS "metric",
       COALESCE(SUM(v.vat), 0) AS "amount", COUNT(*)::int AS "count",
       'Input VAT on today''s documents' AS "note"
FROM docs d
JOIN vat_entry v ON v.doc_id = d.id AND NOT v.is_deleted
WHERE v.direction = 'INPUT'
UNION ALL
SELECT 'Cash vs Credit' AS "section", doc_group || ' — ' || bucket AS "metric",
       COALESCE(SUM(grand_total), 0) AS "amount", COUNT(*)::int AS "count",
       'Paid in full at post vs balance outstanding, by document type' AS "note"
FROM cash_credit
GROUP BY doc_group, bucket
UNION ALL
SELECT 'Cash & Bank' AS "section", account_code || ' ' || account_name || ' — Opening' AS "metric",
       opening AS "amount", NULL::int AS "count", 'Balance as of yesterday close' AS "note"
FROM cashbank
UNION ALL
SELECT 'Cash & Bank' AS "section", account_code || ' ' || account_name || ' — Money In' AS "metric",
       money_in AS "amount", NULL::int AS "count", 'Debits posted today' AS "note"
FROM cashbank
UNION ALL
SELECT 'Cash & Bank' AS "section", account_code || ' ' || account_name || ' — Money Out' AS "metric",
       money_out AS "amount", NULL::int AS "count", 'Credits posted today' AS "note"
FROM cashbank
UNION ALL
SELECT 'Cash & Bank' AS "section", account_code || ' ' || account_name || ' — Closing' AS "metric",
       opening + money_in - money_out AS "amount", NULL::int AS "count",
       'Opening + Money In − Money Out' AS "note"
FROM cashbank
UNION ALL
SELECT 'Top Customers' AS "section", lpad(rnk::text, 2, '0') || '. ' || customer_name AS "metric",
       revenue AS "amount", doc_count AS "count",
       'Top 8 customers by day''s revenue (sales invoices + POS sales − sales returns)' AS "note"
FROM top_customers
UNION ALL
SELECT 'Top Items' AS "section", lpad(rnk::text, 2, '0') || '. ' || item_name AS "metric",
       revenue AS "amount", line_count AS "count",
       'Top 8 items by day''s revenue (sales invoices + POS sales − sales returns)' AS "note"
FROM top_items
UNION ALL
SELECT 'Expenses' AS "section", 'Expense Vouchers' AS "metric",
       COALESCE(SUM(grand_total), 0) AS "amount", COUNT(*)::int AS "count",
       'Expense vouchers submitted today' AS "note"
FROM docs
WHERE doc_type = 'EXP'
UNION ALL
SELECT 'POS' AS "section", 'Declared Cash' AS "metric",
       COALESCE(SUM(declared_cash), 0) AS "amount", COUNT(*)::int AS "count",
       'Closed shifts opened today' AS "note"
FROM shifts
WHERE closed_at IS NOT NULL
UNION ALL
SELECT 'POS' AS "section", 'Counted Cash' AS "metric",
       COALESCE(SUM(counted_cash), 0) AS "amount", COUNT(*)::int AS "count",
       'Physical denomination count' AS "note"
FROM shifts
WHERE closed_at IS NOT NULL
UNION ALL
SELECT 'POS' AS "section", 'Over / Short' AS "metric",
       COALESCE(SUM(over_short), 0) AS "amount", COUNT(*)::int AS "count",
       'Counted minus declared' AS "note"
FROM shifts
WHERE closed_at IS NOT NULL
UNION ALL
SELECT 'Vouchers' AS "section",
       d.doc_type || ' ' || d.doc_no AS "metric",
       d.grand_total AS "amount", NULL::int AS "count",
       TRIM(COALESCE(p.name, '') ||
            CASE WHEN d.status <> 'SUBMITTED' THEN ' · ' || d.status ELSE '' END) AS "note"
FROM docs d
LEFT JOIN party p ON p.id = d.party_id
ORDER BY "section", "metric"
""";
        // The day is passed as text and cast to date inside SQL, so the comparisons with doc_date
        // and opened_at are made as dates.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            Day = Iso(day),
            BranchCodes = eff.codes,
            CanSeeCost = canSeeCost,
        }, cancellationToken: ct));
        // The rows are wrapped under a rows key, the same response shape used by the other two
        // reports.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>Trial balance by GL root class: opening in Cr/Dr, the period's Dr/Cr
    /// and the closing balance, each aggregated to every ancestor by an inline recursive
    /// CTE.</summary>
    public static async Task<IResult> GroupSummaryAsync(string? from, string? to, string? root, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? branch = null)
    {
        // Gated on FinancialReports rather than Reports, so a caller can hold one entitlement
        // without the other.
        var gate = ApiErrors.FeatureGate(ent, Feature.FinancialReports);
        if (gate is not null) return gate;

        // Both ends of the period are required. The order of from and to is not checked here; if
        // from is after to, the period columns sum nothing and only the opening figures remain.
        if (!TryRequiredDate(from, out var fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate))
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        // A blank root means all classes. Otherwise the value is trimmed and upper-cased, so "
        // asset " becomes "ASSET", before it is checked against AccountRoots.
        string? rootFilter = string.IsNullOrWhiteSpace(root) ? null : root.Trim().ToUpperInvariant();
        if (rootFilter is not null && !AccountRoots.Contains(rootFilter))
            return ApiErrors.Validation("root must be ASSET, LIABILITY, EQUITY, INCOME, or EXPENSE.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The branch filter affects which entries are summed; the chart-of-accounts walk itself
        // covers every branch.
        var eff = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (eff.error is not null) return eff.error;

        // Opening balances are aggregated at each posting leaf first, then each posting
        // account is credited into every ancestor by a recursive walk. A signed net per
        // leaf keeps debit and credit legs exactly as posted.
        const string sql = """
WITH RECURSIVE
leaf AS (
    SELECT g.account_id,
           SUM(CASE WHEN d.doc_date < @From::date OR (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit - g.credit ELSE 0 END) AS opening_net,
           SUM(CASE WHEN d.doc_date BETWEEN @From::date AND @To::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit ELSE 0 END) AS period_dr,
           SUM(CASE WHEN d.doc_date BETWEEN @From::date AND @To::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.credit ELSE 0 END) AS period_cr
    FROM gl_entry g
    JOIN doc d ON d.id = g.doc_id
    WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
      AND d.doc_date <= @To::date
      AND (@BranchCodes::text[] IS NULL
           OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
    GROUP BY g.account_id
),
anc AS (
    SELECT a.id AS anc_id, a.id AS node_id, 0 AS depth
    FROM account a
    WHERE a.company_id = @CompanyId AND NOT a.is_deleted
    UNION ALL
    SELECT p.anc_id, c.id, p.depth + 1
    FROM anc p
    JOIN account c ON c.parent_id = p.node_id AND c.company_id = @CompanyId AND NOT c.is_deleted
    WHERE p.depth < 20
),
node_agg AS (
    SELECT anc.anc_id AS account_id,
           SUM(l.opening_net) AS opening_net,
           SUM(l.period_dr)   AS period_dr,
           SUM(l.period_cr)   AS period_cr
    FROM anc
    JOIN account lf ON lf.id = anc.node_id AND NOT lf.is_group
    JOIN leaf l ON l.account_id = lf.id
    GROUP BY anc.anc_id
),
walk AS (
    SELECT a.id, a.code, a.name, a.is_group, a.root, 1 AS level, ARRAY[a.code] AS path
    FROM account a
    WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND a.parent_id IS NULL
    UNION ALL
    SELECT c.id, c.code, c.name, c.is_group, c.root, w.level + 1, w.path || c.code
    FROM walk w
    JOIN account c ON c.parent_id = w.id AND c.company_id = @CompanyId AND NOT c.is_deleted
    WHERE w.level < 20
)
SELECT w.code AS "code", w.name AS "name", w.level AS "level",
       w.is_group AS "isGroup", w.root AS "root",
       GREATEST(COALESCE(na.opening_net, 0), 0)  AS "openingDr",
       GREATEST(-COALESCE(na.opening_net, 0), 0) AS "openingCr",
       COALESCE(na.period_dr, 0) AS "debit",
       COALESCE(na.period_cr, 0) AS "credit",
       GREATEST(COALESCE(na.opening_net,0) + COALESCE(na.period_dr,0) - COALESCE(na.period_cr,0), 0)  AS "closingDr",
       GREATEST(-(COALESCE(na.opening_net,0) + COALESCE(na.period_dr,0) - COALESCE(na.period_cr,0)), 0) AS "closingCr"
FROM walk w
LEFT JOIN node_agg na ON na.account_id = w.id
WHERE (@Root IS NULL OR w.root = @Root)
  AND (COALESCE(na.opening_net,0) <> 0 OR COALESCE(na.period_dr,0) <> 0 OR COALESCE(na.period_cr,0) <> 0)
ORDER BY w.path
""";
        // leaf nets each account's entries dated up to the To date. Opening is everything before
        // From plus any opening-type document (source OPENING, type OST, or an ADJ with reason
        // 'Opening stock') whatever its date. The period Dr and Cr columns exclude those
        // opening-type documents, so no entry is counted twice. anc pairs every account with
        // itself and with each descendant, and node_agg sums the non-group descendants into each
        // ancestor, so a group shows the total of its subtree. walk builds a path of codes from
        // each root so that ORDER BY path lists a parent directly before its children. Both
        // recursions stop at depth 20, so a parent loop in the data cannot recurse without end.
        // The signed net is then split into two columns: an opening_net of 150 gives openingDr 150
        // and openingCr 0, while −150 gives openingCr 150. Closing is opening_net + debit −
        // credit, split the same way. Accounts that are zero in all three values are omitted.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), Root = rootFilter, BranchCodes = eff.codes }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Trims and upper-cases a centre code, so " cc01 " becomes "CC01"; a null or blank code yields
    /// null, meaning no filter.
    /// </summary>
    private static string? CentreFilter(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant();

    /// <summary>Income/Expense by Cost &amp; Job &amp; Project: per-centre income, expense,
    /// net for the period, grouped by cost, job or project centre. The branch filter is
    /// expressed via the source documents; year-end closing documents are excluded.</summary>
    public static async Task<IResult> CentreProfitAsync(string? from, string? to, string? by, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? branch = null)
    {
        // The same FinancialReports gate as the trial balance, checked before any input is parsed.
        var gate = ApiErrors.FeatureGate(ent, Feature.FinancialReports);
        if (gate is not null) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        // A null by value defaults to cost. Only the three fixed table and column pairs below can
        // reach the interpolated SQL; any other value is rejected before the query is built.
        var (table, column) = (by ?? "cost").Trim().ToLowerInvariant() switch
        {
            "cost" => ("cost_center", "cost_center_id"),
            "job" => ("job_center", "job_center_id"),
            "project" => ("project_center", "project_center_id"),
            _ => ((string?)null, (string?)null),
        };
        // A null table means the switch reached its default arm, so an unknown grouping returns a
        // validation error.
        if (table is null) return ApiErrors.Validation("by must be cost, job or project.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The branch is resolved only after the grouping is known to be valid, so an invalid by
        // value never opens a database round-trip for branches.
        var eff = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (eff.error is not null) return eff.error;

        // Income accounts are measured credit minus debit and expense accounts debit minus credit.
        // For example, income credits of 500 with debits of 20 give 480, expense debits of 300
        // give 300, and net is 180. Documents of type YEC are excluded. Entries with no centre
        // share the null group, labelled '(no centre)', and sort last because false orders before
        // true in (c.code IS NULL). HAVING drops centres whose income and expense are both under
        // half a cent in absolute value.
        var sql = $"""
SELECT COALESCE(c.code, '') AS "centreCode", COALESCE(c.name, '(no centre)') AS "centreName",
       COALESCE(SUM(CASE WHEN a.root = 'INCOME' THEN g.credit - g.debit ELSE 0 END), 0) AS "income",
       COALESCE(SUM(CASE WHEN a.root = 'EXPENSE' THEN g.debit - g.credit ELSE 0 END), 0) AS "expense",
       COALESCE(SUM(CASE WHEN a.root = 'INCOME' THEN g.credit - g.debit ELSE 0 END), 0)
         - COALESCE(SUM(CASE WHEN a.root = 'EXPENSE' THEN g.debit - g.credit ELSE 0 END), 0) AS "net"
FROM gl_entry g
JOIN account a ON a.id = g.account_id
JOIN doc d     ON d.id = g.doc_id
LEFT JOIN {table} c ON c.id = g.{column}
WHERE g.company_id = @CompanyId
  AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
  AND a.root IN ('INCOME', 'EXPENSE')
  AND d.doc_type <> 'YEC'
  AND d.doc_date BETWEEN @From::date AND @To::date
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
GROUP BY c.code, c.name
HAVING ABS(COALESCE(SUM(CASE WHEN a.root = 'INCOME' THEN g.credit - g.debit ELSE 0 END), 0)) >= 0.005
    OR ABS(COALESCE(SUM(CASE WHEN a.root = 'EXPENSE' THEN g.debit - g.credit ELSE 0 END), 0)) >= 0.005
ORDER BY (c.code IS NULL), c.code
""";
        // From and To are inclusive at both ends because the query uses BETWEEN on the document
        // date.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), BranchCodes = eff.codes }, cancellationToken: ct));
        // The response uses the same rows envelope as the other reports, with one row per centre.
        return Results.Ok(new { rows = ReportRows(rows) });
    }
}
