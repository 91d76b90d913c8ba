using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// The operational reports — views over data the engine already keeps live and integral:
/// the delivered/invoiced counters on doc_line, the batch tags on stock movements, the
/// stock ledger's own running balances. Every number shown must agree with the records and
/// the sales register, so each query reads those sources directly rather than carrying a
/// copy of the totals. Owner branch visibility is applied to SQL, and totals are scoped by
/// the current company only.
///
/// Delivery notes carry no due date. "Due" is therefore defined as not yet fully invoiced —
/// a delivery note whose remaining quantity is positive — which is the honest question an
/// operator asks of an undated document.
/// </summary>
internal static partial class ReportsApi
{
    /// <summary>
    /// Delivery notes against their invoicing progress — one row per delivery note,
    /// from the delivery note's own line counters. Invoices built from a note (spec 29) draw
    /// "Against Delivery Note" lines that increment <c>consumed_qty</c>, so the note's
    /// delivered quantity and its remaining quantity are already the record; nothing is
    /// recomputed from the invoices here.
    /// </summary>
    public static async Task<IResult> DeliveryNoteStatusAsync(
        string? from, string? to, string? status, string? party, string? branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Operational);
        if (gate is not null) return gate;

        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        // NOTINVOICED and NOT-INVOICED are accepted as spellings of NOT_INVOICED. PENDING is
        // anything not fully invoiced, so it overlaps PARTIAL and NOT_INVOICED.
        var statusFilter = status?.Trim().ToUpperInvariant();
        if (statusFilter is "NOTINVOICED" or "NOT-INVOICED") statusFilter = "NOT_INVOICED";
        if (statusFilter is not (null or "" or "INVOICED" or "PENDING" or "PARTIAL" or "NOT_INVOICED"))
            return ApiErrors.Validation("status must be 'INVOICED', 'PARTIAL', 'NOT_INVOICED', 'PENDING' or blank.");
        // A blank status means no filter, the same as an omitted one.
        if (statusFilter == "") statusFilter = null;

        // The party is matched on its upper-cased code, so the match ignores case.
        var partyFilter = string.IsNullOrWhiteSpace(party) ? null : party.Trim().ToUpperInvariant();
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // This resolves the branch codes the user may see, narrowed by the branch argument. A
        // non-null guard is returned as the response before any report query runs. Null codes mean
        // no branch restriction.
        var (branchCodes, branchGuard) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchGuard is not null) return branchGuard;

        // Rows with nothing delivered count as 'Not Invoiced'. LEAST and GREATEST clamp
        // over-consumption per line, so invoicedQty never exceeds deliveredQty and remainingQty
        // never goes negative. The ORDER BY puts rows that are still open first, by largest
        // remaining quantity.
        const string sql = @"
SELECT dn.doc_no AS ""docNo"", dn.doc_date::text AS ""date"",
       p.name AS ""partyName"", COALESCE(p.code,'') AS ""partyCode"",
       COALESCE(br.code,'') AS ""branchCode"",
       dn.grand_total AS ""grandTotal"", COALESCE(dn.lpo_no,'') AS ""lpoNo"",
       dn.lpo_date::text AS ""lpoDate"", dn.notes AS ""remarks"",
       q.delivered_qty AS ""deliveredQty"",
       q.invoiced_qty AS ""invoicedQty"",
       q.remaining_qty AS ""remainingQty"",
       CASE WHEN q.delivered_qty <= 0 THEN 'Not Invoiced'
            WHEN q.remaining_qty <= 0 THEN 'Invoiced'
            WHEN q.invoiced_qty > 0 THEN 'Partly Invoiced'
            ELSE 'Not Invoiced' END AS ""invoiceStatus"",
       inv.invoice_nos AS ""invoiceNo"", inv.invoice_dates AS ""invoiceDate""
FROM doc dn
JOIN party p ON p.id = dn.party_id
LEFT JOIN branch br ON br.id = dn.branch_id
-- Delivered vs invoiced, straight off the line counters the posting engine maintains.
CROSS JOIN LATERAL (
    SELECT COALESCE(SUM(l.qty), 0) AS delivered_qty,
           COALESCE(SUM(LEAST(l.consumed_qty, l.qty)), 0) AS invoiced_qty,
           COALESCE(SUM(GREATEST(l.qty - l.consumed_qty, 0)), 0) AS remaining_qty
    FROM doc_line l
    WHERE l.doc_id = dn.id AND NOT l.is_deleted
) q
-- Which invoices drew from it: the consumption rows themselves (each carries the
-- target SI), so every number above drills to the invoice that consumed it.
-- Reached through source_LINE_id, not source_doc_id: 0022 indexes the line
-- (ix_doc_line_consumption_source) and the DN's own lines are indexed by doc_id, so
-- this stays two index lookups per row instead of a scan of the consumption table.
LEFT JOIN LATERAL (
    SELECT string_agg(si.doc_no, ', ' ORDER BY si.doc_date, si.doc_no) AS invoice_nos,
           string_agg(si.doc_date::text, ', ' ORDER BY si.doc_date, si.doc_no) AS invoice_dates
    FROM (
        SELECT DISTINCT c.target_doc_id AS doc_id
        FROM doc_line sl
        JOIN doc_line_consumption c
          ON c.source_line_id = sl.id AND NOT c.is_deleted
        WHERE sl.doc_id = dn.id AND NOT sl.is_deleted
    ) t
    JOIN doc si ON si.id = t.doc_id AND si.doc_type = 'SI' AND NOT si.is_deleted
                AND si.status IN ('SUBMITTED','AMENDED')
) inv ON TRUE
WHERE dn.company_id = @CompanyId AND dn.doc_type = 'DN' AND dn.party_id IS NOT NULL
  AND dn.status IN ('SUBMITTED','AMENDED') AND NOT dn.is_deleted
  AND dn.doc_date BETWEEN @From::date AND @To::date
  AND (@Party IS NULL OR UPPER(p.code) = @Party)
  AND (@BranchCodes::text[] IS NULL
       OR dn.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
  AND (@Status IS NULL
       OR (@Status = 'INVOICED' AND q.delivered_qty > 0 AND q.remaining_qty <= 0)
       OR (@Status = 'PENDING' AND (q.delivered_qty <= 0 OR q.remaining_qty > 0))
       OR (@Status = 'PARTIAL' AND q.invoiced_qty > 0 AND q.remaining_qty > 0)
       OR (@Status = 'NOT_INVOICED' AND q.invoiced_qty <= 0))
ORDER BY (q.delivered_qty > 0 AND q.remaining_qty <= 0), q.remaining_qty DESC,
         dn.doc_date DESC, dn.doc_no";

        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate),
            Party = partyFilter, Status = statusFilter, BranchCodes = branchCodes,
        }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Batches that are expiring soon, from the live batch ledger: the outstanding
    /// quantity of a batch is the sum of its movements in its warehouse up to the as-of
    /// date, and only batches with a positive quantity left are listed.
    /// </summary>
    public static async Task<IResult> BatchExpiryAsync(
        string? asOf, string? days, string? warehouse,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        // The default as-of date is today in the company's local time, not the server's.
        var today = await LocalTodayAsync(db, scope, ct);
        if (!TryDate(asOf, today, out var asOfDate)) return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");

        // NumberStyles.None rejects signs and spaces, so a negative or malformed value falls back
        // to the 90-day window rather than failing.
        if (!int.TryParse(days, NumberStyles.None, CultureInfo.InvariantCulture, out int windowDays)) windowDays = 90;
        var warehouseFilter = string.IsNullOrWhiteSpace(warehouse) ? null : warehouse.Trim().ToUpperInvariant();

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (branchCodes, branchGuard) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchGuard is not null) return branchGuard;

        // The batch quantity is summed from movements dated up to asOf, so it is a point-in-time
        // figure. The 0.0005 floor drops batches whose remainder is only rounding dust. Expiry
        // dates already past still fall in the window, so they show with a negative daysToExpire.
        const string sql = @"
SELECT i.code AS ""itemCode"", i.name AS ""itemName"", b.batch_no AS ""batchNo"",
       b.expiry_date::text AS ""expiryDate"", (b.expiry_date - @AsOf::date) AS ""daysToExpire"",
       w.code AS ""warehouseCode"", b.balance_qty AS ""balanceQty"", b.balance_value AS ""balanceValue""
FROM (
    SELECT s.item_id, s.warehouse_id, l.batch_no, l.expiry_date,
           SUM(s.qty_in - s.qty_out) AS balance_qty, SUM(s.value_delta) AS balance_value
    FROM stock_ledger s
    JOIN doc_line l ON l.id = s.doc_line_id
    JOIN doc d ON d.id = s.doc_id
    WHERE s.company_id = @CompanyId AND NOT s.is_deleted
      AND l.batch_no IS NOT NULL AND l.expiry_date IS NOT NULL
      AND d.doc_date <= @AsOf::date
    GROUP BY s.item_id, s.warehouse_id, l.batch_no, l.expiry_date
    HAVING SUM(s.qty_in - s.qty_out) > 0.0005
) b
JOIN item i ON i.id = b.item_id
JOIN warehouse w ON w.id = b.warehouse_id
WHERE b.expiry_date <= @AsOf::date + (@Days || ' days')::interval
  AND (@Warehouse IS NULL OR w.code = @Warehouse)
  AND (@BranchCodes::text[] IS NULL
       OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
ORDER BY b.expiry_date, i.code";

        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId, AsOf = Iso(asOfDate), Days = windowDays,
            Warehouse = warehouseFilter, BranchCodes = branchCodes,
        }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Stock status — the live ledger balance of every item that carries stock levels or
    /// a balance, flagged against its levels. Negative and below-minimum items are the ones
    /// the desk acts on.
    /// </summary>
    public static async Task<IResult> StockStatusAsync(
        string? status, string? search,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        // The search is a substring match and is not escaped, so % and _ typed by the user act as
        // wildcards in ILIKE.
        var searchFilter = string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim() + "%";
        // LOW is an extra value that matches both NEGATIVE and BELOW MIN. Any other value that
        // matches no status returns an empty list without an error.
        var statusFilter = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant();

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (branchCodes, branchGuard) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchGuard is not null) return branchGuard;

        // The balance per item is the balance_qty on the newest ledger row for each item and
        // warehouse, ordered by posted_at and then row_version. The balances are then summed
        // across the visible warehouses. Items with no ledger row and no stock levels are left
        // out.
        const string sql = @"
WITH bal AS (
    SELECT b.item_id, SUM(b.balance_qty) AS total_qty
    FROM (
        SELECT DISTINCT ON (s.item_id, s.warehouse_id)
               s.item_id, s.warehouse_id, s.balance_qty
        FROM stock_ledger s
        JOIN warehouse w ON w.id = s.warehouse_id
        WHERE s.company_id = @CompanyId AND NOT s.is_deleted
          AND (@BranchCodes::text[] IS NULL
               OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
        ORDER BY s.item_id, s.warehouse_id, s.posted_at DESC, s.row_version DESC
    ) b
    GROUP BY b.item_id
),
flagged AS (
    SELECT i.code AS item_code, i.name AS item_name,
           COALESCE(bal.total_qty, 0) AS balance_qty,
           i.minimum_stock, i.maximum_stock, i.reorder_level,
           CASE
             WHEN COALESCE(bal.total_qty, 0) < 0 THEN 'NEGATIVE'
             WHEN i.minimum_stock IS NOT NULL AND COALESCE(bal.total_qty, 0) < i.minimum_stock THEN 'BELOW MIN'
             WHEN i.maximum_stock IS NOT NULL AND COALESCE(bal.total_qty, 0) > i.maximum_stock THEN 'OVER MAX'
             ELSE 'OK'
           END AS status
    FROM item i
    LEFT JOIN bal ON bal.item_id = i.id
    WHERE i.company_id = @CompanyId AND NOT i.is_deleted
      AND (i.minimum_stock IS NOT NULL OR i.maximum_stock IS NOT NULL
           OR i.reorder_level IS NOT NULL OR bal.total_qty IS NOT NULL)
      AND (@Search IS NULL OR i.code ILIKE @Search OR i.name ILIKE @Search)
)
SELECT item_code AS ""itemCode"", item_name AS ""itemName"", balance_qty AS ""balanceQty"",
       minimum_stock AS ""minimumStock"", maximum_stock AS ""maximumStock"",
       reorder_level AS ""reorderLevel"", status AS ""status""
FROM flagged
WHERE (@Status IS NULL OR status = @Status OR (@Status = 'LOW' AND status IN ('NEGATIVE', 'BELOW MIN')))
ORDER BY CASE status WHEN 'NEGATIVE' THEN 0 WHEN 'BELOW MIN' THEN 1 WHEN 'OVER MAX' THEN 2 ELSE 3 END,
         item_code";

        var rows = await conn.QueryAsync(new CommandDefinition(sql, new {
            CompanyId = companyId, Search = searchFilter, Status = statusFilter, BranchCodes = branchCodes,
        }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Reorder — items at or below their reorder level in a warehouse, with the item's
    /// reorder quantity and the supplier and rate of its latest purchase.
    /// </summary>
    public static async Task<IResult> ReorderAsync(
        string? warehouse, string? search,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        // Warehouse codes are upper-cased here and compared exactly in SQL, so stored codes are
        // expected to be upper-case.
        var warehouseFilter = string.IsNullOrWhiteSpace(warehouse) ? null : warehouse.Trim().ToUpperInvariant();
        var searchFilter = string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim() + "%";

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (branchCodes, branchGuard) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchGuard is not null) return branchGuard;

        // The balance here is per warehouse, not per item total, so an item can show once for each
        // warehouse at or below its level. The latest purchase is the newest submitted or amended
        // PI or GRN line of any warehouse, with ties on date broken by doc_no.
        const string sql = @"
SELECT i.code AS ""itemCode"", i.name AS ""itemName"", w.code AS ""warehouseCode"",
       bal.balance_qty AS ""balanceQty"", i.reorder_level AS ""reorderLevel"",
       i.reorder_qty AS ""reorderQty"",
       COALESCE(last.party_name, '') AS ""lastSupplierName"", COALESCE(last.rate, 0) AS ""lastRate""
FROM (
    SELECT DISTINCT ON (s.item_id, s.warehouse_id)
           s.item_id, s.warehouse_id, s.balance_qty
    FROM stock_ledger s
    WHERE s.company_id = @CompanyId AND NOT s.is_deleted
    ORDER BY s.item_id, s.warehouse_id, s.posted_at DESC, s.row_version DESC
) bal
JOIN item i ON i.id = bal.item_id AND NOT i.is_deleted
JOIN warehouse w ON w.id = bal.warehouse_id
LEFT JOIN LATERAL (
    SELECT p.name AS party_name, l.rate
    FROM doc_line l JOIN doc d ON d.id = l.doc_id LEFT JOIN party p ON p.id = d.party_id
    WHERE l.item_id = i.id AND d.company_id = @CompanyId AND d.doc_type IN ('PI', 'GRN')
      AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted AND NOT l.is_deleted
    ORDER BY d.doc_date DESC, d.doc_no DESC LIMIT 1
) last ON true
WHERE i.reorder_level IS NOT NULL AND bal.balance_qty <= i.reorder_level
  AND (@Warehouse IS NULL OR w.code = @Warehouse)
  AND (@BranchCodes::text[] IS NULL
       OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
  AND (@Search IS NULL OR i.code ILIKE @Search OR i.name ILIKE @Search)
ORDER BY i.code, w.code";

        var rows = await conn.QueryAsync(new CommandDefinition(sql, new {
            CompanyId = companyId, Warehouse = warehouseFilter, Search = searchFilter, BranchCodes = branchCodes,
        }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Item velocity — goods-out over a period against the current balance. Days of cover
    /// is balance ÷ average daily consumption over the window: the honest "how long will
    /// this last at the pace we are actually selling", with dead stock (no movement in the
    /// period) shown as having no cover figure at all rather than an infinite one.
    /// </summary>
    public static async Task<IResult> ItemVelocityAsync(
        string? from, string? to, string? warehouse,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var warehouseFilter = string.IsNullOrWhiteSpace(warehouse) ? null : warehouse.Trim().ToUpperInvariant();
        // Inclusive day count: 1 to 30 June gives 30. If to is before from, the difference is zero
        // or negative and is raised to 1, so the divisor is never zero. Example: 60 sold over 30
        // days with 40 in stock gives 40 / (60/30) = 20.0 days of cover.
        int periodDays = Math.Max(toDate.DayNumber - fromDate.DayNumber + 1, 1);

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (branchCodes, branchGuard) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchGuard is not null) return branchGuard;

        // sold_qty is net of returns, because SR movements subtract their qty_in. When returns
        // equal or exceed sales, sold_qty is zero or below and daysOfCover comes out NULL, the
        // same as for dead stock.
        const string sql = @"
SELECT i.code AS ""itemCode"", i.name AS ""itemName"",
       COALESCE(mv.sold_qty, 0) AS ""soldQty"", COALESCE(bal.balance_qty, 0) AS ""balanceQty"",
       CASE WHEN COALESCE(mv.sold_qty, 0) <= 0 THEN NULL
            ELSE ROUND(COALESCE(bal.balance_qty, 0) / (mv.sold_qty / @PeriodDays::numeric), 1)
       END AS ""daysOfCover"",
       mv.last_sold_on::text AS ""lastSoldOn"",
       COALESCE(bal.balance_value, 0) AS ""balanceValue"",
       COALESCE(@Warehouse, '') AS ""warehouseCode""
FROM item i
LEFT JOIN (
    SELECT s.item_id,
           SUM(CASE WHEN d.doc_type IN ('SI', 'POS') THEN s.qty_out
                    WHEN d.doc_type = 'SR' THEN -s.qty_in ELSE 0 END) AS sold_qty,
           MAX(CASE WHEN d.doc_type IN ('SI', 'POS') THEN d.doc_date END) AS last_sold_on
    FROM stock_ledger s
    JOIN doc d ON d.id = s.doc_id
    JOIN warehouse w ON w.id = s.warehouse_id
    WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND NOT d.is_deleted
      AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_date BETWEEN @From::date AND @To::date
      AND (@Warehouse IS NULL OR w.code = @Warehouse)
      AND (@BranchCodes::text[] IS NULL
           OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
    GROUP BY s.item_id
) mv ON mv.item_id = i.id
LEFT JOIN (
    SELECT item_id, SUM(balance_qty) AS balance_qty, SUM(balance_value) AS balance_value
    FROM (
        SELECT DISTINCT ON (s.item_id, s.warehouse_id)
               s.item_id, s.warehouse_id, s.balance_qty, s.balance_value
        FROM stock_ledger s
        JOIN warehouse w ON w.id = s.warehouse_id
        WHERE s.company_id = @CompanyId AND NOT s.is_deleted
          AND (@Warehouse IS NULL OR w.code = @Warehouse)
          AND (@BranchCodes::text[] IS NULL
               OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
        ORDER BY s.item_id, s.warehouse_id, s.posted_at DESC, s.row_version DESC
    ) latest
    GROUP BY item_id
) bal ON bal.item_id = i.id
WHERE i.company_id = @CompanyId AND NOT i.is_deleted
  AND (mv.sold_qty IS NOT NULL OR bal.balance_qty IS NOT NULL)
ORDER BY COALESCE(mv.sold_qty, 0) DESC, i.code";

        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate),
            Warehouse = warehouseFilter, PeriodDays = periodDays, BranchCodes = branchCodes,
        }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }
}
