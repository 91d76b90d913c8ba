/*
 * Serves read-only accounting reports: pending order lines, outstanding bills with ageing,
 * over-settled bills plus unallocated advances, and party balances. Each endpoint runs in the same
 * order. It checks the feature gate, normalises and validates the query strings, and resolves the
 * company. It then opens one pooled connection, resolves the caller's effective branch codes and
 * runs a single Dapper query, passing those codes as @BranchCodes, where null means no branch
 * restriction. Pending orders map to typed rows; the other reports return untyped rows passed
 * through ReportRows and wrapped as { rows }. OpenItemRowsSql builds the open-item query text for
 * the outstanding report.
 */
using System.Dynamic;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Reports API:
///   <list type="bullet">
///     <item><description>Pending Sales/Purchase Orders (item lines not yet fulfilled)</description></item>
///     <item><description>Outstanding by bill (AR or AP)</description></item>
///     <item><description>Overpaid and unadjusted (AR or AP)</description></item>
///     <item><description>Party balance summary (AR or AP)</description></item>
///   </list>
///
/// Each endpoint is gated by a company feature and scoped to the caller's effective
/// branches. Bills are settled by Payable/Receivable legs carrying against_doc_id;
/// overpaid adds the unallocated balance on CustomerAdvance/SupplierAdvance legs.
/// </summary>
internal static partial class ReportsApi
{
    /// <summary>Pending (not-yet-delivered) Sales Orders or Purchase Orders. Only
    /// SUBMITTED or AMENDED orders that are not closed, with lines whose balance
    /// quantity (ordered qty - consumed qty, in base units) is above zero. Valued
    /// proportionally to the pending quantity. Filters: side=SALES|PURCHASE, lpo (LPO
    /// number or location substring), party (code). Sorted by due date (nulls last).</summary>
    public static async Task<IResult> PendingOrdersAsync(
        string? side, string? lpo, string? party,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The feature gate runs before any input validation or database work, so an unlicensed
        // caller gets the gate result even with bad parameters.
        var gated = ApiErrors.FeatureGate(ent, Feature.InventoryAdvanced);
        if (gated is not null) return gated;

        // Blank side means both sides; any other value is upper-cased, so "sales" is accepted, and
        // it must then match SALES or PURCHASE exactly.
        var sideFilter = string.IsNullOrWhiteSpace(side) ? null : side.Trim().ToUpperInvariant();
        if (sideFilter is not null and not ("SALES" or "PURCHASE"))
            return ApiErrors.Validation("side must be SALES or PURCHASE.");

        // The LPO text is wrapped in % wildcards for ILIKE, so "12" matches any LPO number or
        // location containing 12, case-insensitively; % or _ typed by the caller also act as
        // wildcards.
        var lpoFilter = string.IsNullOrWhiteSpace(lpo) ? null : "%" + lpo.Trim() + "%";
        // Party codes are upper-cased here and compared to UPPER(p.code) in SQL, making the match
        // case-insensitive but otherwise exact.
        var partyFilter = string.IsNullOrWhiteSpace(party) ? null : party.Trim().ToUpperInvariant();

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // No branch argument is passed, so scope comes only from the caller's own effective
        // branches; a non-null err ends the request before the query runs.
        var (branchCodes, err) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (err is not null) return err;

        // Lines are grouped per order, item and description, so duplicate lines for one item on
        // one order merge into one row. Example: qty 10, consumed 4, factor 12 and line_total 500
        // give ordered 120, processed 48 and balance 72 in base units, and balance value 500 × 72
        // / 120 = 300. Over-consumption (consumed 12 of 10) is capped by LEAST and floored by
        // GREATEST, so balance is 0 and the row drops out. The zero-ordered case avoids division
        // by zero.
        const string sql = """
WITH source AS (
  SELECT d.id AS doc_id,
         CASE WHEN d.doc_type = 'SO' THEN 'SALES' ELSE 'PURCHASE' END AS side,
         d.doc_no, d.doc_date::text AS doc_date, d.due_date::text AS due_date,
         p.code AS party_code, p.name AS party_name,
         d.lpo_no, d.lpo_date::text AS lpo_date, d.location, l.item_id,
         COALESCE(i.code, '') AS item_code,
         COALESCE(l.description, i.name, '') AS item_name,
         SUM(l.qty * l.factor) AS ordered_qty,
         -- consumed_qty is in the LINE's own unit, exactly like qty (the engine
         -- compares them directly), so both are scaled by factor to base units here.
         SUM(LEAST(l.consumed_qty, l.qty) * l.factor) AS processed_qty,
         SUM(GREATEST(l.qty - l.consumed_qty, 0) * l.factor) AS balance_qty,
         SUM(l.line_total) AS ordered_value
  FROM doc d
  JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
  LEFT JOIN item i ON i.id = l.item_id
  LEFT JOIN party p ON p.id = d.party_id
  WHERE d.company_id = @CompanyId
    AND d.doc_type IN ('SO', 'PO')
    AND d.status IN ('SUBMITTED', 'AMENDED')
    AND NOT d.is_deleted
    AND NOT COALESCE((d.extra->'wf'->>'closed')::boolean, false)   -- closed short / auto-closed (Document Workflow)
    AND (@Side IS NULL OR (CASE WHEN d.doc_type = 'SO' THEN 'SALES' ELSE 'PURCHASE' END) = @Side)
    AND (@Lpo IS NULL OR d.lpo_no ILIKE @Lpo OR d.location ILIKE @Lpo)
    AND (@Party IS NULL OR UPPER(p.code) = @Party)
    AND (@BranchCodes::text[] IS NULL
         OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
  GROUP BY d.id, d.doc_type, d.doc_no, d.doc_date, d.due_date, p.code, p.name,
           d.lpo_no, d.lpo_date, d.location,
           l.item_id, i.code, COALESCE(l.description, i.name, '')
),
balanced AS (
  SELECT s.side, s.doc_no, s.doc_date, s.due_date, s.party_code, s.party_name,
         s.lpo_no, s.lpo_date, s.location,
         s.item_code, s.item_name, s.ordered_qty,
         s.processed_qty,
         s.balance_qty,
         s.ordered_value,
         CASE WHEN s.ordered_qty = 0 THEN 0
              ELSE s.ordered_value * s.balance_qty / s.ordered_qty
         END AS balance_value
  FROM source s
)
SELECT side AS Side, doc_no AS DocNo, doc_date AS Date, due_date AS DueDate,
       party_name AS PartyName, party_code AS PartyCode,
       lpo_no AS LpoNo, lpo_date AS LpoDate, location AS Location,
       item_code AS ItemCode, item_name AS ItemName,
       ordered_qty AS OrderedQty, processed_qty AS ProcessedQty, balance_qty AS BalanceQty,
       ordered_value AS OrderedValue, balance_value AS BalanceValue,
       CASE WHEN balance_qty <= 0 THEN 'Closed' ELSE 'Pending' END AS Status
FROM balanced
WHERE balance_qty > 0
ORDER BY due_date NULLS LAST, doc_date, doc_no, item_code
""";

        // Columns are aliased in PascalCase so Dapper maps them by name onto PendingOrderRowDto
        // properties.
        var rows = await conn.QueryAsync<PendingOrderRowDto>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            Side = sideFilter,
            Lpo = lpoFilter,
            Party = partyFilter,
            BranchCodes = branchCodes!
        }, cancellationToken: ct));

        // AsList returns the buffered result as a list; an empty result still yields 200 with an
        // empty array.
        return Results.Ok(rows.AsList());
    }

    /// <summary>Open-item rows SQL for AR (<paramref name="ar"/>) or AP: one row per open item with
    /// its total, settled amount, balance, kind and days overdue. Unless <paramref name="overdueOnly"/>,
    /// rows carry an age bucket, are filtered by @Party and (for AP) the supplier invoice reference;
    /// otherwise only overdue debit items are returned, oldest first, limited by @Top.
    /// Branch-scoped via @BranchCodes.</summary>
    private static string OpenItemRowsSql(bool ar, bool overdueOnly)
    {
        // Days are counted from the due date, or from the document date when there is none. For
        // example, a bill due 45 days before @AsOf gives 45, and one due 10 days after gives -10.
        const string daysExpr = "(@AsOf::date - COALESCE(d.due_date, d.doc_date))";
        // bill is a SQL predicate on alias d; where it is true the row is treated as a bill, and
        // otherwise the open item's own amount (oi.own) is used.
        var bill = PartyLedgerSql.IsBill(ar, "d");
        // The settled-amount column is named received for AR and paid for AP, so callers see the
        // term matching the ledger side.
        var bucketCol = ar ? "received" : "paid";
        // In the full listing, negative day counts are floored to 0, so not-yet-due items show 0
        // days overdue; overdue-only mode keeps the raw value because its filter already requires
        // it to be above 0.
        var daysFilter = overdueOnly ? daysExpr : "GREATEST(" + daysExpr + ", 0)";
        // Buckets use the raw day count, so a not-yet-due item (-10) falls into '0-30' and 45 days
        // falls into '31-60'; the trailing comma lets the fragment sit before the lpoNo column or
        // vanish entirely.
        var bucketExpr = overdueOnly ? "" : $$"""
         CASE WHEN {{daysExpr}} <= 30 THEN '0-30'
              WHEN {{daysExpr}} <= 60 THEN '31-60'
              WHEN {{daysExpr}} <= 90 THEN '61-90'
              ELSE '90+' END AS "bucket",
""";
        // The supplier invoice reference is read from the document's extra JSON only for AP in the
        // full listing; NULLIF turns an empty string into null.
        var refExpr = overdueOnly || ar ? "" : ", NULLIF(d.extra->>'supplierInvoiceNo','') AS \"reference\" ";
        // Balances within 0.005 of zero are treated as settled. The full listing keeps credits,
        // which are negative balances such as unapplied credit, and applies the party filter;
        // overdue-only mode keeps only positive balances past due.
        var filter = overdueOnly ? $"AND oi.balance > 0.005 AND {daysExpr} > 0" : "AND ABS(oi.balance) > 0.005 AND (@Party IS NULL OR UPPER(p.code) = @Party)";
        // The overdue-only mode puts the oldest and then largest debts first and caps the count
        // with @Top; the full listing groups by party name and then date order.
        var orderBy = overdueOnly ? $"ORDER BY {daysExpr} DESC, oi.balance DESC LIMIT @Top" : "ORDER BY p.name, d.doc_date, d.doc_no";
        // The CTE text from PartyLedgerSql.OpenItemsCte must be named oi, because the SELECT joins
        // and filters on oi.item_id, oi.party_id, oi.own and oi.balance. The settled amount is the
        // document total from MoneyMath.BaseDocTotalSql minus the remaining balance, floored at 0.
        return $"WITH {PartyLedgerSql.OpenItemsCte(ar, "oi")}\r\n" + $$"""
SELECT d.id AS "docId", d.doc_type AS "docType", d.doc_no AS "docNo", d.doc_date::text AS "date", d.due_date::text AS "dueDate",
       p.name AS "partyName", COALESCE(p.code,'') AS "partyCode",
       COALESCE(br.code,'') AS "branchCode",
       CASE WHEN {{bill}} THEN {{MoneyMath.BaseDocTotalSql("d", "grand_total")}} ELSE oi.own END AS "grandTotal",
       GREATEST((CASE WHEN {{bill}} THEN {{MoneyMath.BaseDocTotalSql("d", "grand_total")}} ELSE oi.own END) - oi.balance, 0) AS "{{bucketCol}}",
       oi.balance AS "balance",
       CASE WHEN {{bill}} THEN 'Bill' WHEN oi.balance > 0 THEN 'Debit not tied to a bill' ELSE 'Unapplied credit' END AS "itemKind",
       {{daysFilter}} AS "daysOverdue",
{{bucketExpr}}
       d.lpo_no AS "lpoNo", d.lpo_date::text AS "lpoDate", d.notes AS "remarks"{{refExpr}}
FROM oi
JOIN doc d ON d.id = oi.item_id
JOIN party p ON p.id = oi.party_id
LEFT JOIN branch br ON br.id = d.branch_id
WHERE (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
  {{filter}}
{{orderBy}}
""";

    }

    /// <summary>Outstanding by party and bill.
    /// kind: AR (receivables) or AP (payables). Optional branch, same as other reports.
    /// Ageing is measured against asOf (defaults to the company's local today).</summary>
    public static async Task<IResult> OutstandingBillwiseAsync(
        string? kind, string? asOf, string? party, string? branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Outstanding uses the FinanceCore gate, unlike pending orders, which need
        // InventoryAdvanced.
        var gated = ApiErrors.FeatureGate(ent, Feature.FinanceCore);
        if (gated is not null) return gated;
        // kind is trimmed and upper-cased, so " ar " is accepted, while a null or other value
        // fails the pattern check.
        var k = kind?.Trim().ToUpperInvariant();
        if (k is not ("AR" or "AP")) return ApiErrors.Validation("kind must be 'AR' or 'AP'.");
        // The company's local today is fetched before parsing so that TryDate can use it as the
        // default when asOf is missing.
        var today = await LocalTodayAsync(db, scope, ct);
        // The validation message expects a YYYY-MM-DD value; the parsed date is passed back to SQL
        // as an ISO string and cast with ::date there.
        if (!TryDate(asOf, today, out var asOfDate)) return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        var partyFilter = string.IsNullOrWhiteSpace(party) ? null : party.Trim().ToUpperInvariant();
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, err) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (err is not null) return err;
        // Only the full-listing mode is used here, so @Top is never needed in the parameter
        // object.
        var sql = OpenItemRowsSql(k == "AR", false);
        // Untyped QueryAsync returns dynamic rows keyed by the quoted camelCase aliases in the
        // SQL.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            AsOf = Iso(asOfDate),
            Party = partyFilter,
            BranchCodes = branchCodes,
        }, cancellationToken: ct));
        // ReportRows converts the dynamic rows, and the list is wrapped in a rows property,
        // matching the other finance reports.
        return Results.Ok(new { rows = ReportRows(rows) });
    }
}
