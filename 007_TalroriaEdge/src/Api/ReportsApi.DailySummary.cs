/*
 * Builds a one-day summary report for the caller's company. After a feature check and date
 * validation, it resolves the company, whether cost figures may be shown, and the effective branch
 * filter, then runs a single PostgreSQL query. That query collects the day's SUBMITTED or AMENDED,
 * non-deleted documents and that day's POS shifts into CTEs, and derives every section from them.
 * It stacks all sections with UNION ALL into uniform section/metric/amount/count/note rows sorted
 * by section and metric, which ReportRows shapes into the response.
 */
using Dapper;
using Talroria.Contracts;
using Npgsql;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{

    /// <summary>
    /// Daily summary - the day's operative documents as Section/Metric/Amount rows: Sales,
    /// Gross Profit, Collections, VAT output/input, Cash vs. Credit, Cash &amp; Bank movement,
    /// Top N customers, Top N items, expenses, POS shift cash and the day's vouchers.
    /// </summary>
    public static async Task<IResult> DailySummaryAsync(
        string? date,
        string? branch,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // The feature gate runs first, so a company without accounting reports gets the blocking
        // result before the date is parsed or a connection is opened.
        if (ApiErrors.FeatureGate(ent, Feature.AccountingReports) is { } blocked) return blocked;
        // When TryRequiredDate rejects the input, the request ends with a validation error naming
        // the YYYY-MM-DD format; no default day is assumed.
        if (!TryRequiredDate(date, out var day))
            return ApiErrors.Validation("date must be a YYYY-MM-DD date.");

        // companyId reaches the query as @CompanyId and scopes the documents, the shifts, the cash
        // and bank accounts, and the branch subquery used for ledger entries.
        var companyId = await scope.CompanyIdAsync(ct);
        // canSeeCost becomes @CanSeeCost. When it is false, the Gross Profit row still reports its
        // line count, but its amount is NULL instead of a figure derived from cost_at_post.
        var canSeeCost = await ReportSecurity.CanSeeCostAsync(scope, ct);
        // One connection serves both the branch lookup and the summary query. await using disposes
        // it on every return path, including the early branch-error return.
        await using var conn = await db.OpenConnectionAsync(ct);
        // The SQL treats a null branchCodes as no branch filter. Otherwise, documents and shifts
        // are reached through a LEFT JOIN on branch, so rows without a branch drop out, because a
        // null code never matches ANY. A non-null branchError is returned before the query runs.
        var (branchCodes, branchError) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchError is not null) return branchError;

        // Operative = SUBMITTED + AMENDED, matching SalesAnalysisAsync/PurchaseAnalysisAsync.
        const string dailySummarySql = """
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
       'SI + POS submitted today' AS "note"
FROM docs
WHERE doc_type IN ('SI', 'POS')
UNION ALL
SELECT 'Sales' AS "section", 'Sales Returns' AS "metric",
       COALESCE(SUM(grand_total), 0) AS "amount", COUNT(*)::int AS "count",
       'SR submitted today' AS "note"
FROM docs
WHERE doc_type = 'SR'
UNION ALL
SELECT 'Sales' AS "section", 'Gross Profit' AS "metric",
       CASE WHEN @CanSeeCost THEN COALESCE(SUM(
           (CASE WHEN d.doc_type = 'SR' THEN -1 ELSE 1 END) *
           ((l.line_total - l.vat_amt) - COALESCE(l.cost_at_post, 0) * l.qty * l.factor)
       ), 0) ELSE NULL END AS "amount",
       COUNT(*)::int AS "count",
       'Revenue net of VAT less cost at post — same cost_at_post math as Sales Analysis / Gross Profit by Line' AS "note"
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
       'vat_entry OUTPUT rows for today''s documents' AS "note"
FROM docs d
JOIN vat_entry v ON v.doc_id = d.id AND NOT v.is_deleted
WHERE v.direction = 'OUTPUT'
UNION ALL
SELECT 'VAT' AS "section", 'Input VAT' AS "metric",
       COALESCE(SUM(v.vat), 0) AS "amount", COUNT(*)::int AS "count",
       'vat_entry INPUT rows for today''s documents' AS "note"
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
       'Top 8 customers by day''s revenue (SI + POS − SR)' AS "note"
FROM top_customers
UNION ALL
SELECT 'Top Items' AS "section", lpad(rnk::text, 2, '0') || '. ' || item_name AS "metric",
       revenue AS "amount", line_count AS "count",
       'Top 8 items by day''s revenue (SI + POS − SR)' AS "note"
FROM top_items
UNION ALL
SELECT 'Expenses' AS "section", 'Expense Vouchers' AS "metric",
       COALESCE(SUM(grand_total), 0) AS "amount", COUNT(*)::int AS "count",
       'EXP submitted today' AS "note"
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
        // Gross profit per line is (line_total − vat_amt) − cost_at_post × qty × factor, negated
        // for SR. For example, line_total 115, vat_amt 15, cost 20, qty 4 and factor 1 give 100 −
        // 80 = 20, and the same SR line gives −20. A document is bucketed as Cash when its
        // non-deleted payments sum to at least grand_total. For example, a 100 total with 60 paid
        // is Credit, and an unpaid document coalesces to 0 paid, so it is also Credit.
        var summaryRows = await conn.QueryAsync(new CommandDefinition(dailySummarySql,
            new { CompanyId = companyId, Day = Iso(day), BranchCodes = branchCodes, CanSeeCost = canSeeCost }, cancellationToken: ct));
        // Rows come back sorted by section and then metric as text. For that reason, top-customer
        // and top-item ranks are zero-padded ("01. ", "02. ") so the eight entries stay in rank
        // order. Each cash or bank account with any nonzero figure yields Opening, Money In, Money
        // Out and Closing rows. Opening is debit − credit before the day, and Closing is Opening +
        // Money In − Money Out; for example, 500 + 200 − 50 = 650.
        return Results.Ok(new { rows = ReportRows(summaryRows) });
    }
}
