/*
 * Serves three read-only report endpoints that all follow one path. Each checks the Reports
 * feature gate, and the two analyses also check cost access. Each then validates its query
 * strings, resolves the company and the effective branch codes on one open connection, and runs a
 * SQL text built from fixed fragments plus bound parameters through Dapper. The invoice list works
 * out each invoice's receivable balance from ledger entries. The two analyses sign return
 * documents negative, can bucket by a date_trunc period, and group by a dimension expression
 * chosen from a fixed switch.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    /// <summary>
    /// Lists sales invoices (SI) dated in the range. Each filter beyond company, type, deletion and
    /// dates adds its own AND clause only when the caller supplies it, so an absent filter never
    /// narrows the result.
    /// </summary>
    public static async Task<IResult> SalesBySalesmanAsync(string? from, string? to, string? status, string? salesman, string? party, string? lpo, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate != null)
            return gate;
        // Both dates are required. A from later than to is accepted here but matches nothing,
        // because PostgreSQL's BETWEEN with reversed bounds is false for every value.
        if (!TryRequiredDate(from, out var fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate))
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // status is optional; when it yields an empty array no status clause is added, and every
        // status, drafts included, is listed.
        if (!TryCsvAllowed(status, DocStatuses, out var statuses))
            return ApiErrors.Validation("status contains an unsupported document status.");
        var companyId = await scope.CompanyIdAsync(ct);
        var where = new List<string>
        {
            "d.company_id = @CompanyId",
            "d.doc_type = 'SI'",
            "NOT d.is_deleted",
            "d.doc_date BETWEEN @From::date AND @To::date"
        };
        if (statuses.Length > 0)
            where.Add("d.status = ANY(@Statuses)");
        // Salesman and party codes match case-insensitively: the filter is upper-cased here and
        // the column in SQL, so " ab12 " matches code "AB12". The employee join skips deleted
        // employees, so an invoice whose salesman is deleted drops out under a salesman filter and
        // otherwise shows as Unassigned.
        var salesmanFilter = string.IsNullOrWhiteSpace(salesman) ? null : salesman.Trim().ToUpperInvariant();
        if (salesmanFilter != null)
            where.Add("UPPER(sm.code) = @Salesman");
        var partyFilter = string.IsNullOrWhiteSpace(party) ? null : party.Trim().ToUpperInvariant();
        if (partyFilter != null)
            where.Add("UPPER(p.code) = @Party");
        // The search text is wrapped in % for a substring ILIKE over both the LPO number and the
        // location. Any % or _ the caller types also acts as a wildcard.
        var lpoFilter = string.IsNullOrWhiteSpace(lpo) ? null : $"%{lpo.Trim()}%";
        if (lpoFilter != null)
            where.Add("(d.lpo_no ILIKE @Lpo OR d.location ILIKE @Lpo)");
        await using var conn = await db.OpenConnectionAsync(ct);
        // No requested branch is passed, so only the scope's own restriction applies. Null Codes
        // means no branch clause; otherwise the invoice's branch must be one of those codes within
        // the same company.
        var branch = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branch.Error != null)
            return branch.Error;
        if (branch.Codes != null)
            where.Add("d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[]))");
        // The lateral subquery gives the open balance: receivable debit less credit posted by the
        // invoice itself, less receivable credit less debit posted by other documents against it.
        // For example, a 1000 receivable debit settled by a 600 receipt leaves 400. Paid is the
        // base-currency total less that balance, floored at zero, and only for SUBMITTED or
        // AMENDED invoices; any other status shows 0 paid. Rows are ordered by salesperson name
        // with unassigned invoices last, then by date and number.
        var sql = $@"SELECT 'SI' AS ""docType"", d.doc_no AS ""docNo"", d.doc_date::text AS ""date"", d.status AS ""status"",
       COALESCE(sm.code, '') AS ""salesmanCode"", COALESCE(sm.name, 'Unassigned') AS ""salesmanName"",
       COALESCE(p.code, '') AS ""partyCode"", COALESCE(p.name, '') AS ""partyName"",
       COALESCE(d.lpo_no, '') AS ""lpoNo"", d.lpo_date::text AS ""lpoDate"",
       COALESCE(b.code, '') AS ""branchCode"",
       d.grand_total AS ""totalAmount"", (CASE WHEN d.status IN ('SUBMITTED', 'AMENDED') THEN GREATEST({MoneyMath.BaseDocTotalSql("d", "grand_total")} - t.balance, 0) ELSE 0 END) AS ""paidAmount"", t.balance AS ""balance"",
       COALESCE(d.notes, '') AS ""narration""
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
LEFT JOIN employee sm ON sm.id = d.salesman_id AND NOT sm.is_deleted
LEFT JOIN branch b ON b.id = d.branch_id
CROSS JOIN LATERAL (
    SELECT COALESCE((SELECT SUM(g0.debit - g0.credit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Receivable' AND NOT g0.is_deleted), 0) - COALESCE((
        SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
        WHERE g.against_doc_id = d.id AND a.account_type = 'Receivable' AND NOT g.is_deleted), 0) AS balance
) t
WHERE {string.Join(" AND ", where)}
ORDER BY sm.name NULLS LAST, d.doc_date, d.doc_no";
        // Every filter is bound as a parameter, including null ones whose clause was never added.
        // Dates go in as ISO strings and are cast to date in SQL.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), Statuses = statuses, Salesman = salesmanFilter, Party = partyFilter, Lpo = lpoFilter, BranchCodes = branch.Codes }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    // Sales analysis: roll submitted SI/POS/SR item lines up by a chosen dimension
    // (item, customer, salesman, category, brand, or variant), per period (or overall) in the
    // base currency. A sales return (SR) counts as a negative line, netting off its sale. For
    // each dimension value the report gives qty, sales value, cost of sales (the as-of unit
    // cost times the line's base quantity), gross profit (value less cost) and
    // gross profit %, in the same daily/weekly/monthly/yearly buckets as the purchase analysis.
    public static async Task<IResult> SalesAnalysisAsync(string? from, string? to, string? by, string? branch, string? period, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? costAsOf = null)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate != null)
            return gate;
        // Sales analysis reports cost and gross profit, so it needs cost access.
        var costGate = await ReportSecurity.RequireCostAccessAsync(scope, "Sales analysis", ct);
        if (costGate != null)
            return costGate;
        // costAsOf picks the moment the cost of sales is valued at; qty/revenue are unaffected.
        if (!CostTrueUpApi.TryCostAsOf(costAsOf, out var costAsOfAt, out var costError))
            return ApiErrors.Validation(costError);
        // Both dates are required. Invalid cost-as-of or date input is rejected before any
        // connection is opened.
        if (!TryRequiredDate(from, out var fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate))
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        // A blank `by` defaults to item, and an unknown value is rejected below. concat_ws skips
        // NULL parts, so code "A1" with description "Bolt" becomes "A1 - Bolt", and an empty code
        // gives just "Bolt". For an item line the line's description wins over the item name.
        var dimension = string.IsNullOrWhiteSpace(by) ? "item" : by.Trim().ToLowerInvariant();
        var dimensionSql = dimension switch
        {
            "item" => "concat_ws(' - ', NULLIF(i.code, ''), COALESCE(NULLIF(l.description, ''), NULLIF(i.name, ''), 'Uncoded item'))",
            "customer" => "concat_ws(' - ', NULLIF(p.code, ''), COALESCE(NULLIF(p.name, ''), 'Cash customer'))",
            "salesman" => "concat_ws(' - ', NULLIF(e.code, ''), COALESCE(NULLIF(e.name, ''), 'Unassigned'))",
            "category" => "concat_ws(' - ', NULLIF(cat.code, ''), COALESCE(NULLIF(cat.name, ''), 'Uncategorised'))",
            "brand" => "concat_ws(' - ', NULLIF(br.code, ''), COALESCE(NULLIF(br.name, ''), 'Unbranded'))",
            // The per-line variant code on the line's extra, falling back to the item's code.
            "variant" => "COALESCE(NULLIF(l.extra->>'variantCode', ''), NULLIF(i.code, ''), 'Unspecified variant')",
            _ => null
        };
        if (dimensionSql == null)
            return ApiErrors.Validation("by must be item, customer, salesman, category, brand, or variant.");
        // A Credit Note voucher has no item lines, so each CN comes in as a negative line
        // carrying the income it reversed: under the customer when grouping by customer,
        // otherwise under the synthetic 'Credit notes (no items)' row.
        var cnDimensionSql = dimension == "customer"
            ? "concat_ws(' - ', NULLIF(p.code, ''), COALESCE(NULLIF(p.name, ''), 'Cash customer'))"
            : "'Credit notes (no items)'";

        // Singular and -ly forms are both accepted. An empty value means one overall row per
        // dimension, and any other text is rejected, so only the four fixed words reach the
        // date_trunc fragment.
        var periodSql = (period ?? "").Trim().ToLowerInvariant() switch
        {
            "day" or "daily" => "day",
            "week" or "weekly" => "week",
            "month" or "monthly" => "month",
            "year" or "yearly" => "year",
            "" => null,
            _ => "invalid"
        };
        if (periodSql == "invalid")
            return ApiErrors.Validation("period must be day, week, month, or year.");
        // These four fragments switch bucketing on or off together. With month, a document dated
        // mid-month gets period_key set to that month's first day. Rows then group and sort by
        // period before dimension, and the response gains a "period" column. With no period all
        // four are empty and grouping is by dimension alone.
        var periodCte = periodSql == null ? "" : $" date_trunc('{periodSql}', d.doc_date)::date AS period_key,";
        var periodOuter = periodSql == null ? "" : "period_key AS \"period\", ";
        var periodGroup = periodSql == null ? "dimension" : "period_key, dimension";
        var periodOrder = periodSql == null ? "" : "period_key, ";

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Unlike the invoice list, the caller's branch is passed, so the request can narrow within
        // what the scope allows. An error from the lookup is returned as is.
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchScope.Error != null)
            return branchScope.Error;

        // Cost of a line = the as-of unit cost times its base quantity, so gross profit = revenue - cost.
        var costExpr = $"{CostTrueUpApi.AsOfUnitCostSql("l")} * (l.qty * l.factor)";

        // Each CTE row carries a sign rather than a negated amount, so the outer query can report
        // net figures and the gross and return breakouts from the same rows. Revenue is the line
        // total less VAT times the document's fx_rate. The CN branch contributes income debited
        // less credited, which is positive when income was reversed. It is signed -1 with zero qty
        // and cost, so it lowers revenue and gross profit only. Its party comes from the document,
        // or else from one of its ledger entries that carries a party. CNs with zero income are
        // skipped.
        var sql = $@"WITH line_sales AS (
    SELECT {dimensionSql} AS dimension,{periodCte}
           CASE WHEN d.doc_type = 'SR' THEN -1 ELSE 1 END AS sign,
           d.id AS doc_id,
           l.qty * l.factor AS base_qty,
           (l.line_total - l.vat_amt) * d.fx_rate AS revenue,
           {costExpr} AS cost
    FROM doc_line l
    JOIN doc d ON d.id = l.doc_id
    LEFT JOIN party p ON p.id = d.party_id
    LEFT JOIN branch b ON b.id = d.branch_id
    LEFT JOIN employee e ON e.id = d.salesman_id AND NOT e.is_deleted
    LEFT JOIN item i ON i.id = l.item_id
    LEFT JOIN item_category cat ON cat.id = i.category_id
    LEFT JOIN item_brand br ON br.id = i.brand_id
    WHERE d.company_id = @CompanyId
      AND d.doc_type IN ('SI', 'POS', 'SR')
      AND d.status IN ('SUBMITTED', 'AMENDED')
      AND NOT d.is_deleted
      AND NOT l.is_deleted
      AND d.doc_date BETWEEN @From::date AND @To::date
      AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
    UNION ALL
    -- Credit Note vouchers (CN) carry account lines, not items. They still reduce Sales, so they come in as a negative line: under the
    -- customer when the analysis is by customer, otherwise under ""Credit notes (no items)"". The amount is the income the voucher took
    -- back, read off the ledger (income accounts debited less credited), so the analysis reconciles to the sales ledger.
    SELECT {cnDimensionSql} AS dimension,{periodCte}
           -1 AS sign,
           d.id AS doc_id,
           0::numeric AS base_qty,
           cn.income AS revenue,
           0::numeric AS cost
    FROM doc d
    CROSS JOIN LATERAL (
        SELECT COALESCE(SUM(g.debit - g.credit), 0) AS income
        FROM gl_entry g JOIN account ia ON ia.id = g.account_id
        WHERE g.doc_id = d.id AND NOT g.is_deleted AND ia.root = 'INCOME'
    ) cn
    LEFT JOIN party p ON p.id = COALESCE(d.party_id, (SELECT g.party_id FROM gl_entry g WHERE g.doc_id = d.id AND g.party_id IS NOT NULL AND NOT g.is_deleted LIMIT 1))
    LEFT JOIN branch b ON b.id = d.branch_id
    WHERE d.company_id = @CompanyId
      AND d.doc_type = 'CN'
      AND d.status IN ('SUBMITTED', 'AMENDED')
      AND NOT d.is_deleted
      AND d.doc_date BETWEEN @From::date AND @To::date
      AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
      AND cn.income <> 0
)
SELECT {periodOuter}dimension AS ""dimension"",
       SUM(sign * base_qty) AS ""qty"",
       SUM(sign * revenue) AS ""revenue"",
       SUM(sign * cost) AS ""cost"",
       SUM(sign * (revenue - cost)) AS ""grossProfit"",
       CASE WHEN SUM(sign * revenue) = 0 THEN 0
            ELSE ROUND((SUM(sign * (revenue - cost)) / SUM(sign * revenue)) * 100, 2)
       END AS ""grossProfitPct"",
       CASE WHEN SUM(sign * base_qty) = 0 THEN 0
            ELSE ROUND(SUM(sign * revenue) / SUM(sign * base_qty), 4)
       END AS ""avgRate"",
       -- Gross (SI/POS only) and returns (SR only) broken out from the netted figures
       -- above, so a large returns tail can't hide inside a healthy-looking net line.
       COALESCE(COUNT(DISTINCT doc_id) FILTER (WHERE sign = 1), 0) AS ""grossDocs"",
       COALESCE(SUM(base_qty) FILTER (WHERE sign = 1), 0) AS ""grossQty"",
       COALESCE(SUM(revenue) FILTER (WHERE sign = 1), 0) AS ""grossRevenue"",
       COALESCE(COUNT(DISTINCT doc_id) FILTER (WHERE sign = -1), 0) AS ""returnDocs"",
       COALESCE(SUM(base_qty) FILTER (WHERE sign = -1), 0) AS ""returnQty"",
       COALESCE(SUM(revenue) FILTER (WHERE sign = -1), 0) AS ""returnRevenue"",
       COALESCE(SUM(cost) FILTER (WHERE sign = -1), 0) AS ""returnCost""
FROM line_sales
GROUP BY {periodGroup}
HAVING SUM(sign * base_qty) <> 0 OR SUM(sign * revenue) <> 0 OR SUM(sign * cost) <> 0
ORDER BY {periodOrder}SUM(sign * revenue) DESC, dimension";

        // In the result, grossProfitPct is net profit over net revenue: revenue 1000 and cost 750
        // give 25.00. avgRate is net revenue per net base unit. Both are 0 when their divisor nets
        // to zero. Groups where qty, revenue and cost all net to zero are dropped. Rows sort by
        // period, then by net revenue descending, with dimension text breaking ties. CostAsOf is
        // bound for the cost expression.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = Iso(fromDate),
            To = Iso(toDate),
            BranchCodes = branchScope.Codes,
            CostAsOf = costAsOfAt
        }, cancellationToken: ct));
        // The rows go out under a "rows" property, shaped by ReportRows as in the invoice list.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    // Purchase analysis: roll submitted PI/PR item lines up by a chosen dimension (item, supplier,
    // buyer/requester, category, brand, or variant -- the per-line variant code on the line's extra,
    // with the item code as fallback), per period (or overall).
    // A purchase return (PR) counts as a negative line, netting off the original
    // purchase. Besides quantity, value and the average rate (weighted by quantity), it
    // shows the rate of the most recent line in the group and the variance
    // (average rate less last rate).
    public static async Task<IResult> PurchaseAnalysisAsync(string? from, string? to, string? by, string? branch, string? period, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate != null)
            return gate;
        // Purchase values and rates count as cost data, so the same cost-access check as the sales
        // analysis applies.
        var costGate = await ReportSecurity.RequireCostAccessAsync(scope, "Purchase analysis", ct);
        if (costGate != null)
            return costGate;
        if (!TryRequiredDate(from, out var fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate))
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        // buyer groups by the employee held in the document's salesman_id, skipping deleted
        // employees. Otherwise the dimension choices mirror the sales analysis, with supplier in
        // place of customer.
        var dimension = string.IsNullOrWhiteSpace(by) ? "item" : by.Trim().ToLowerInvariant();
        var dimensionSql = dimension switch
        {
            "item" => "concat_ws(' - ', NULLIF(i.code, ''), COALESCE(NULLIF(l.description, ''), NULLIF(i.name, ''), 'Uncoded item'))",
            "supplier" => "concat_ws(' - ', NULLIF(p.code, ''), COALESCE(NULLIF(p.name, ''), 'Unassigned supplier'))",
            "buyer" => "concat_ws(' - ', NULLIF(e.code, ''), COALESCE(NULLIF(e.name, ''), 'Unassigned requester'))",
            "category" => "concat_ws(' - ', NULLIF(cat.code, ''), COALESCE(NULLIF(cat.name, ''), 'Uncategorised'))",
            "brand" => "concat_ws(' - ', NULLIF(br.code, ''), COALESCE(NULLIF(br.name, ''), 'Unbranded'))",
            // The per-line variant code on the line's extra, falling back to the item's code.
            "variant" => "COALESCE(NULLIF(l.extra->>'variantCode', ''), NULLIF(i.code, ''), 'Unspecified variant')",
            _ => null
        };
        if (dimensionSql == null)
            return ApiErrors.Validation("by must be item, supplier, buyer, category, brand, or variant.");

        var periodSql = (period ?? "").Trim().ToLowerInvariant() switch
        {
            "day" or "daily" => "day",
            "week" or "weekly" => "week",
            "month" or "monthly" => "month",
            "year" or "yearly" => "year",
            "" => null,
            _ => "invalid"
        };
        if (periodSql == "invalid")
            return ApiErrors.Validation("period must be day, week, month, or year.");
        // The same four period fragments as the sales analysis, with the same effect on grouping
        // and ordering.
        var periodCte = periodSql == null ? "" : $" date_trunc('{periodSql}', d.doc_date)::date AS period_key,";
        var periodOuter = periodSql == null ? "" : "period_key AS \"period\", ";
        var periodGroup = periodSql == null ? "dimension" : "period_key, dimension";
        var periodOrder = periodSql == null ? "" : "period_key, ";

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchScope.Error != null)
            return branchScope.Error;

        // Value is the line total less VAT. avgRate is net value over net base quantity: 100 units
        // for 1000 plus 50 for 600 give 1600 / 150 = 10.6667, and a PR of 20 units for 200 would
        // subtract from both sums. lastRate is the rate on the group's latest line by document
        // date, with the higher document number winning ties. Variance is avgRate less lastRate,
        // so 10.5 against 11 gives -0.5. Groups whose qty and value both net to zero are dropped.
        var sql = $@"WITH line_purchase AS (
    SELECT {dimensionSql} AS dimension,{periodCte}
           CASE WHEN d.doc_type = 'PR' THEN -1 ELSE 1 END AS sign,
           d.doc_date,
           d.doc_no,
           l.qty * l.factor AS base_qty,
           l.line_total - l.vat_amt AS value,
           l.rate AS line_rate
    FROM doc_line l
    JOIN doc d ON d.id = l.doc_id
    LEFT JOIN party p ON p.id = d.party_id
    LEFT JOIN branch b ON b.id = d.branch_id
    LEFT JOIN employee e ON e.id = d.salesman_id AND NOT e.is_deleted
    LEFT JOIN item i ON i.id = l.item_id
    LEFT JOIN item_category cat ON cat.id = i.category_id
    LEFT JOIN item_brand br ON br.id = i.brand_id
    WHERE d.company_id = @CompanyId
      AND d.doc_type IN ('PI', 'PR')
      AND d.status IN ('SUBMITTED', 'AMENDED')
      AND NOT d.is_deleted
      AND NOT l.is_deleted
      AND d.doc_date BETWEEN @From::date AND @To::date
      AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
)
SELECT {periodOuter}dimension AS ""dimension"",
       SUM(sign * base_qty) AS ""qty"",
       SUM(sign * value) AS ""value"",
       CASE WHEN SUM(sign * base_qty) = 0 THEN 0
            ELSE ROUND(SUM(sign * value) / SUM(sign * base_qty), 4)
       END AS ""avgRate"",
       (array_agg(line_rate ORDER BY doc_date DESC, doc_no DESC))[1] AS ""lastRate"",
       CASE WHEN SUM(sign * base_qty) = 0 THEN 0
            ELSE ROUND(SUM(sign * value) / SUM(sign * base_qty), 4)
       END - (array_agg(line_rate ORDER BY doc_date DESC, doc_no DESC))[1] AS ""variance""
FROM line_purchase
GROUP BY {periodGroup}
HAVING SUM(sign * base_qty) <> 0 OR SUM(sign * value) <> 0
ORDER BY {periodOrder}SUM(sign * value) DESC, dimension";

        // The same parameters as the sales analysis, without CostAsOf, since this query values
        // lines at their own rates.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = Iso(fromDate),
            To = Iso(toDate),
            BranchCodes = branchScope.Codes
        }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

}
