/*
 * Serves three stock reports from the stock ledger, each gated by the inventory-valuation feature,
 * scoped to the request's company and limited to the caller's effective branches through the
 * shared BranchClause. StockReportAsync totals quantities and value per stock item and derives
 * rates and stock-level flags in memory. StockGodownsAsync splits one item's quantities by
 * warehouse. ItemMovementAsync lists one item's ledger lines in a date range with a running
 * balance. All three treat a line as opening when it is dated before the start date or its voucher
 * is an opening-stock voucher; any other line counts as inward or outward.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Reports;

/// <summary>
/// The Stock Books group on the host: the stock summary, stock by godown and item movement, all read from
/// the stock ledger the vouchers post to. An opening stock voucher always counts as opening, whatever its date.
/// </summary>
internal static class StockBooksApi
{
    private const string BranchClause = """
(@BranchCodes::text[] IS NULL
 OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
""";

    /// <summary>
    /// Status holds one label chosen in priority order from the four flags, which are all kept so a
    /// row can be both Below min and Reorder.
    /// </summary>
    public sealed record StockRow(string ItemCode, string ItemName, bool Inactive, string GroupName, string Unit,
        decimal Opening, decimal Inward, decimal Outward, decimal Closing,
        decimal Rate, string RateSource, decimal Value, decimal SalesRate, decimal SalesValue,
        string Status, bool Negative, bool BelowMin, bool Low, bool OverMax);

    /// <summary>
    /// Items counts every returned row, InStock counts rows with positive closing, Reorder counts
    /// rows flagged Low, and Negative counts rows below zero; the quantity totals are sums over the
    /// rows.
    /// </summary>
    public sealed record StockResult(string AsOf, string From, int Items, int InStock, decimal StockValue, decimal SalesValue,
        int Reorder, int Negative, IReadOnlyList<StockRow> Rows,
        decimal Opening, decimal Inward, decimal Outward, decimal Closing);

    /// <summary>
    /// Dapper fills this by matching the query's column aliases to property names, so renaming a
    /// property means renaming its alias in the SQL.
    /// </summary>
    private sealed class StockRaw
    {
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public bool Inactive { get; set; }
        public string GroupName { get; set; } = "";
        public string Unit { get; set; } = "";
        public decimal ReorderLevel { get; set; }
        public decimal MinimumStock { get; set; }
        public decimal MaximumStock { get; set; }
        public decimal Opening { get; set; }
        public decimal Inward { get; set; }
        public decimal Outward { get; set; }
        public decimal Closing { get; set; }
        public decimal Value { get; set; }
        public decimal AvgCost { get; set; }
        public decimal PurchaseRate { get; set; }
        public decimal SalesRate { get; set; }
    }

    public static async Task<IResult> StockReportAsync(
        string? asOf, string? from, string? group, string? warehouse, string? search, string? nonZero,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var denied = ApiErrors.FeatureGate(ent, Feature.InventoryValuation);
        if (denied is not null) return denied;

        // asOf defaults to today and from defaults to the first of January of asOf's year.
        var asOfDate = DateOnly.FromDateTime(DateTime.Today);
        if (!string.IsNullOrWhiteSpace(asOf) && !LedgerBooksApi.TryDate(asOf, out asOfDate))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        var fromDate = new DateOnly(asOfDate.Year, 1, 1);
        if (!string.IsNullOrWhiteSpace(from) && !LedgerBooksApi.TryDate(from, out fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        // A from after asOf is pulled back to asOf, so the range is never inverted and every line
        // counts as opening.
        if (fromDate > asOfDate) fromDate = asOfDate;
        // Any value other than "false" (trimmed, case-insensitive), including null or "0", keeps
        // only items with non-zero closing stock.
        var onlyNonZero = !string.Equals(nonZero?.Trim(), "false", StringComparison.OrdinalIgnoreCase);

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (branches, branchErr) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchErr is not null) return branchErr;

        // The grp CTE walks item_group from the requested code through every descendant; with no
        // group, its anchor matches nothing and the group filter is skipped. Because mv sums all
        // lines up to asOf, the opening and inward/outward cases split those lines completely, so
        // Opening + Inward - Outward always equals Closing. An opening-stock voucher dated after
        // from but on or before asOf still lands in Opening. cost uses DISTINCT ON to keep each
        // item's latest moving average by doc date, then posted_at, then row_version. Inactive
        // items are listed only while they still hold stock.
        const string sql = $"""
WITH RECURSIVE grp AS (
    SELECT id FROM item_group WHERE company_id = @CompanyId AND UPPER(code) = UPPER(@Group::text) AND NOT is_deleted
    UNION ALL
    SELECT c.id FROM item_group c JOIN grp ON c.parent_id = grp.id WHERE NOT c.is_deleted
),
mv AS (
    SELECT s.item_id,
           -- An opening stock voucher is OPENING whatever its date (the rule the ledger books and Stock balance use): it is never an In.
           SUM(CASE WHEN d.doc_date < @From::date OR (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN s.qty_in - s.qty_out ELSE 0 END) AS opening,
           SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN s.qty_in ELSE 0 END) AS inward,
           SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN s.qty_out ELSE 0 END) AS outward,
           SUM(s.qty_in - s.qty_out) AS closing,
           SUM(s.value_delta) AS value
    FROM stock_ledger s
    JOIN doc d ON d.id = s.doc_id AND NOT d.is_deleted
    JOIN warehouse w ON w.id = s.warehouse_id
    WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND d.doc_date <= @AsOf::date
      AND (@Warehouse::text IS NULL OR UPPER(w.code) = UPPER(@Warehouse::text))
      AND {BranchClause}
    GROUP BY s.item_id
),
cost AS (
    SELECT DISTINCT ON (s.item_id) s.item_id, s.mavg_after
    FROM stock_ledger s JOIN doc d ON d.id = s.doc_id AND NOT d.is_deleted
    WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND d.doc_date <= @AsOf::date
    ORDER BY s.item_id, d.doc_date DESC, s.posted_at DESC, s.row_version DESC
)
SELECT i.code AS ItemCode, i.name AS ItemName, NOT i.is_active AS Inactive, COALESCE(ig.name, '') AS GroupName,
       COALESCE(u.code, '') AS Unit, COALESCE(i.reorder_level, 0) AS ReorderLevel,
       COALESCE(i.minimum_stock, 0) AS MinimumStock, COALESCE(i.maximum_stock, 0) AS MaximumStock,
       COALESCE(mv.opening, 0) AS Opening, COALESCE(mv.inward, 0) AS Inward, COALESCE(mv.outward, 0) AS Outward,
       COALESCE(mv.closing, 0) AS Closing, COALESCE(mv.value, 0) AS Value,
       COALESCE(cost.mavg_after, 0) AS AvgCost, COALESCE(pplr.rate, i.standard_cost, 0) AS PurchaseRate,
       COALESCE(splr.rate, i.min_price, 0) AS SalesRate
FROM item i
LEFT JOIN item_group ig ON ig.id = i.group_id
LEFT JOIN uom u ON u.id = i.base_uom
LEFT JOIN mv ON mv.item_id = i.id
LEFT JOIN cost ON cost.item_id = i.id
LEFT JOIN LATERAL (
    SELECT r.rate FROM price_list_rate r JOIN price_list pl ON pl.id = r.price_list_id
    WHERE pl.company_id = @CompanyId AND pl.kind = 'SALES' AND pl.is_default AND pl.is_active AND NOT pl.is_deleted
      AND r.item_id = i.id AND NOT r.is_deleted AND (r.uom_id IS NULL OR r.uom_id = i.base_uom)
    ORDER BY r.min_qty, r.valid_from DESC NULLS LAST LIMIT 1
) splr ON true
LEFT JOIN LATERAL (
    SELECT r.rate FROM price_list_rate r JOIN price_list pl ON pl.id = r.price_list_id
    WHERE pl.company_id = @CompanyId AND pl.kind = 'PURCHASE' AND pl.is_default AND pl.is_active AND NOT pl.is_deleted
      AND r.item_id = i.id AND NOT r.is_deleted AND (r.uom_id IS NULL OR r.uom_id = i.base_uom)
    ORDER BY r.min_qty, r.valid_from DESC NULLS LAST LIMIT 1
) pplr ON true
WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND i.item_type = 'STOCK'
  AND (i.is_active OR COALESCE(mv.closing, 0) <> 0)
  AND (@Group::text IS NULL OR i.group_id IN (SELECT id FROM grp))
  AND (@Search::text IS NULL OR i.code ILIKE '%' || @Search::text || '%' OR i.name ILIKE '%' || @Search::text || '%'
       OR EXISTS (SELECT 1 FROM item_alt_code ac WHERE ac.item_id = i.id AND NOT ac.is_deleted AND ac.code ILIKE '%' || @Search::text || '%')
       OR EXISTS (SELECT 1 FROM item_barcode bc WHERE bc.item_id = i.id AND NOT bc.is_deleted AND bc.barcode ILIKE '%' || @Search::text || '%'))
  AND (NOT @NonZero OR COALESCE(mv.closing, 0) <> 0)
ORDER BY i.code
""";
        // Blank filters are sent as null so the SQL's IS NULL tests switch them off; dates go as
        // ISO strings and are cast to date in the query.
        var db2 = await conn.QueryAsync<StockRaw>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            AsOf = LedgerBooksApi.Iso(asOfDate),
            From = LedgerBooksApi.Iso(fromDate),
            Group = string.IsNullOrWhiteSpace(group) ? null : group.Trim(),
            Warehouse = string.IsNullOrWhiteSpace(warehouse) ? null : warehouse.Trim(),
            Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(),
            NonZero = onlyNonZero,
            BranchCodes = branches
        }, cancellationToken: ct));
        var raw = db2.AsList();

        var rows = raw
            .Select(r =>
            {
                // Average cost is used only when positive, otherwise the purchase rate: AvgCost 0
                // and PurchaseRate 12 give rate 12 and the source "Purchase rate". Value is not
                // rate times closing; it is the summed value_delta from the ledger.
                var rate = r.AvgCost > 0 ? r.AvgCost : r.PurchaseRate;
                var neg = r.Closing < 0;
                var belowMin = r.MinimumStock > 0 && r.Closing < r.MinimumStock;
                // Each threshold counts only when set above zero, so an item with no reorder level
                // is never flagged Low.
                var low = r.ReorderLevel > 0 && r.Closing <= r.ReorderLevel;
                var overMax = r.MaximumStock > 0 && r.Closing > r.MaximumStock;
                // Checks run in priority order. Closing 5 with minimum 10 and reorder level 8 sets
                // both belowMin and low, but the status reads "Below min".
                var status = neg ? "Negative" : belowMin ? "Below min" : low ? "Reorder" : overMax ? "Over max" : "";
                // SalesValue is closing times sales rate, rounded to two places: closing 3 at
                // 10.50 gives 31.50.
                return new StockRow(r.ItemCode, r.ItemName, r.Inactive, r.GroupName, r.Unit, r.Opening, r.Inward, r.Outward, r.Closing,
                    rate, r.AvgCost > 0 ? "Average cost" : "Purchase rate", r.Value,
                    r.SalesRate, MoneyMath.Round2(r.Closing * r.SalesRate), status,
                    neg, belowMin, low, overMax);
            })
            .ToList();

        // The header totals are computed from the rows after filtering, so they match exactly what
        // the caller sees.
        return Results.Ok(new StockResult(
            LedgerBooksApi.Iso(asOfDate), LedgerBooksApi.Iso(fromDate), rows.Count,
            rows.Count(r => r.Closing > 0),
            rows.Sum(r => r.Value), rows.Sum(r => r.SalesValue), rows.Count(r => r.Low), rows.Count(r => r.Negative),
            rows, rows.Sum(r => r.Opening), rows.Sum(r => r.Inward), rows.Sum(r => r.Outward), rows.Sum(r => r.Closing)));
    }

    // ---- Stock by godown: one item on hand per warehouse ----

    public sealed record StockGodownRow(string Godown, decimal Opening, decimal Inward, decimal Outward, decimal Closing);

    /// <summary>
    /// Carries the item's identity and the resolved date range back with per-warehouse rows and
    /// their column totals.
    /// </summary>
    public sealed record StockGodownsResult(
        string ItemCode, string ItemName, string Unit, string AsOf, string From,
        IReadOnlyList<StockGodownRow> Rows,
        decimal Opening, decimal Inward, decimal Outward, decimal Closing);

    public static async Task<IResult> StockGodownsAsync(string? item, string? asOf, string? from,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var denied = ApiErrors.FeatureGate(ent, Feature.InventoryValuation);
        if (denied is not null) return denied;
        // Unlike the stock summary, this report needs an item code; the dates default and clamp
        // the same way.
        if (string.IsNullOrWhiteSpace(item)) return ApiErrors.Validation("item is required.");
        var asOfDate = DateOnly.FromDateTime(DateTime.Today);
        if (!string.IsNullOrWhiteSpace(asOf) && !LedgerBooksApi.TryDate(asOf, out asOfDate))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        var fromDate = new DateOnly(asOfDate.Year, 1, 1);
        if (!string.IsNullOrWhiteSpace(from) && !LedgerBooksApi.TryDate(from, out fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (fromDate > asOfDate) fromDate = asOfDate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (branches, branchErr) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchErr is not null) return branchErr;

        // Looks up the item by code, case-insensitively, among non-deleted stock items, returning
        // its id for the ledger query and its code, name and unit for the header.
        const string itemSql = """
SELECT i.id, i.code, i.name, COALESCE(u.code, '')
FROM item i LEFT JOIN uom u ON u.id = i.base_uom
WHERE i.company_id = @CompanyId AND UPPER(i.code) = UPPER(@Code) AND NOT i.is_deleted AND i.item_type = 'STOCK'
""";
        var key = await conn.QuerySingleOrDefaultAsync<(Guid id, string code, string name, string unit)?>(
            new CommandDefinition(itemSql, new { CompanyId = companyId, Code = item.Trim() }, cancellationToken: ct));
        // A missing, deleted or non-stock item yields not found rather than an empty report.
        if (key is null) return ApiErrors.NotFound($"Item '{item.Trim()}' not found.");

        // Grouped by warehouse id, so two warehouses with the same name stay separate rows. Only
        // warehouses with ledger lines up to asOf appear, and there is no warehouse filter here.
        // The name falls back to the code. The opening and inward/outward rule is the same as in
        // the stock summary.
        const string sql = $"""
SELECT COALESCE(w.name, w.code) AS Godown,
       SUM(CASE WHEN d.doc_date < @From::date OR (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN s.qty_in - s.qty_out ELSE 0 END) AS Opening,
       SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN s.qty_in ELSE 0 END) AS Inward,
       SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN s.qty_out ELSE 0 END) AS Outward,
       SUM(s.qty_in - s.qty_out) AS Closing
FROM stock_ledger s
JOIN doc d ON d.id = s.doc_id AND NOT d.is_deleted
JOIN warehouse w ON w.id = s.warehouse_id
WHERE s.company_id = @CompanyId AND s.item_id = @ItemId AND NOT s.is_deleted AND d.doc_date <= @AsOf::date AND {BranchClause}
GROUP BY w.id, w.name, w.code
ORDER BY COALESCE(w.name, w.code)
""";
        // Dapper builds each StockGodownRow through its constructor, matching the Godown, Opening,
        // Inward, Outward and Closing aliases.
        var found = await conn.QueryAsync<StockGodownRow>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            ItemId = key.Value.id,
            AsOf = LedgerBooksApi.Iso(asOfDate),
            From = LedgerBooksApi.Iso(fromDate),
            BranchCodes = branches
        }, cancellationToken: ct));
        var rows = found.AsList();
        return Results.Ok(new StockGodownsResult(
            key.Value.code, key.Value.name, key.Value.unit, LedgerBooksApi.Iso(asOfDate), LedgerBooksApi.Iso(fromDate), rows,
            rows.Sum(r => r.Opening), rows.Sum(r => r.Inward), rows.Sum(r => r.Outward), rows.Sum(r => r.Closing)));
    }

    // ---- Item movement: one item's receipts and issues ----

    public sealed record MovementRow(string Date, string DocType, string DocNo, string DocId, string StockLedgerId,
        string Party, string Godown, string AgainstType, string AgainstNo, string InvoicedType, string InvoicedNo,
        bool Reversal, bool OpeningStock, decimal Inward, decimal Outward, decimal Rate, decimal Balance);

    public sealed record MovementResult(
        string ItemCode, string ItemName, string GroupName, string Unit, string From, string To,
        decimal Opening, decimal Inward, decimal Outward, decimal Closing,
        IReadOnlyList<MovementRow> Rows);

    private sealed class MoveRaw
    {
        public string Date { get; set; } = "";
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string DocId { get; set; } = "";
        public string StockLedgerId { get; set; } = "";
        public string Party { get; set; } = "";
        public string Godown { get; set; } = "";
        public string AgainstType { get; set; } = "";
        public string AgainstNo { get; set; } = "";
        public string InvoicedType { get; set; } = "";
        public string InvoicedNo { get; set; } = "";
        public bool Reversal { get; set; }
        public bool OpeningStock { get; set; }
        public decimal Inward { get; set; }
        public decimal Outward { get; set; }
        public decimal Rate { get; set; }
    }

    public static async Task<IResult> ItemMovementAsync(string? item, string? from, string? to, string? warehouse,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var denied = ApiErrors.FeatureGate(ent, Feature.InventoryValuation);
        if (denied is not null) return denied;
        // Both from and to are passed straight to TryDate without defaults, so any value it
        // rejects is a validation error.
        if (string.IsNullOrWhiteSpace(item)) return ApiErrors.Validation("item is required.");
        if (!LedgerBooksApi.TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!LedgerBooksApi.TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (branches, branchErr) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchErr is not null) return branchErr;

        // Like the godown lookup but also returns the group name for the movement header.
        const string itemSql = """
SELECT i.id, i.code, i.name, COALESCE(ig.name, ''), COALESCE(u.code, '')
FROM item i LEFT JOIN item_group ig ON ig.id = i.group_id LEFT JOIN uom u ON u.id = i.base_uom
WHERE i.company_id = @CompanyId AND UPPER(i.code) = UPPER(@Code) AND NOT i.is_deleted AND i.item_type = 'STOCK'
""";
        var key = await conn.QuerySingleOrDefaultAsync<(Guid id, string code, string name, string group, string unit)?>(
            new CommandDefinition(itemSql, new { CompanyId = companyId, Code = item.Trim() }, cancellationToken: ct));
        if (key is null) return ApiErrors.NotFound($"Item '{item.Trim()}' not found.");

        // One parameter object serves both the opening query and the line query so their filters
        // stay identical.
        var args = new
        {
            CompanyId = companyId,
            ItemId = key.Value.id,
            From = LedgerBooksApi.Iso(fromDate),
            To = LedgerBooksApi.Iso(toDate),
            Warehouse = string.IsNullOrWhiteSpace(warehouse) ? null : warehouse.Trim(),
            BranchCodes = branches
        };
        // Opening is the net quantity of lines dated before from, plus opening-stock vouchers
        // dated up to to. An opening-stock voucher dated inside the range is therefore counted
        // here and left out of the line list, while one dated after to is ignored.
        const string openSql = $"""
SELECT COALESCE(SUM(s.qty_in - s.qty_out), 0)
FROM stock_ledger s JOIN doc d ON d.id = s.doc_id AND NOT d.is_deleted JOIN warehouse w ON w.id = s.warehouse_id
WHERE s.company_id = @CompanyId AND s.item_id = @ItemId AND NOT s.is_deleted
  AND (@Warehouse::text IS NULL OR UPPER(w.code) = UPPER(@Warehouse::text)) AND (d.doc_date < @From::date OR ((COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) AND d.doc_date <= @To::date)) AND {BranchClause}
""";
        var opening = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(openSql, args, cancellationToken: ct));

        // The WHERE excludes opening-stock vouchers, mirroring openSql, so no quantity is counted
        // twice. The Rate column prefers the document line's rate divided by its factor, which
        // guards against a zero factor: 120 per box at factor 12 gives 10. It then falls back to
        // the ledger rate, then to 0. src takes the earliest non-deleted source document, either
        // the direct reference or a source link. inv is filled only for DN documents: the earliest
        // submitted or amended SI or POS that references it. The ORDER BY fixes posting order,
        // which the running balance depends on.
        const string sql = $"""
SELECT d.doc_date::text AS Date, d.doc_type AS DocType, d.doc_no AS DocNo, d.id::text AS DocId, s.id::text AS StockLedgerId,
       COALESCE(p.name, '') AS Party, COALESCE(w.name, w.code) AS Godown,
       COALESCE(src.doc_type, '') AS AgainstType, COALESCE(src.doc_no, '') AS AgainstNo,
       COALESCE(inv.doc_type, '') AS InvoicedType, COALESCE(inv.doc_no, '') AS InvoicedNo,
       s.is_reversal AS Reversal,
       (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) AS OpeningStock,
       s.qty_in AS Inward, s.qty_out AS Outward,
       COALESCE(CASE WHEN dl.rate IS NOT NULL AND COALESCE(dl.factor, 1) <> 0 THEN dl.rate / COALESCE(dl.factor, 1) END, s.rate, 0) AS Rate
FROM stock_ledger s
JOIN doc d ON d.id = s.doc_id AND NOT d.is_deleted
JOIN warehouse w ON w.id = s.warehouse_id
LEFT JOIN doc_line dl ON dl.id = s.doc_line_id
LEFT JOIN party p ON p.id = d.party_id
LEFT JOIN LATERAL (
    SELECT sd.doc_type, sd.doc_no FROM doc sd
    WHERE NOT sd.is_deleted AND (sd.id = d.ref_doc_id
          OR sd.id IN (SELECT l.source_doc_id FROM doc_source_link l WHERE l.doc_id = d.id AND NOT l.is_deleted))
    ORDER BY sd.doc_date, sd.doc_no LIMIT 1
) src ON true
LEFT JOIN LATERAL (
    SELECT td.doc_type, td.doc_no FROM doc td
    WHERE d.doc_type = 'DN' AND td.doc_type IN ('SI', 'POS') AND NOT td.is_deleted AND td.status IN ('SUBMITTED', 'AMENDED')
      AND (td.ref_doc_id = d.id OR td.id IN (SELECT l.doc_id FROM doc_source_link l WHERE l.source_doc_id = d.id AND NOT l.is_deleted))
    ORDER BY td.doc_date, td.doc_no LIMIT 1
) inv ON true
WHERE s.company_id = @CompanyId AND s.item_id = @ItemId AND NOT s.is_deleted
  AND (@Warehouse::text IS NULL OR UPPER(w.code) = UPPER(@Warehouse::text)) AND d.doc_date BETWEEN @From::date AND @To::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) AND {BranchClause}
ORDER BY d.doc_date, s.posted_at, s.row_version
""";
        var found = await conn.QueryAsync<MoveRaw>(new CommandDefinition(sql, args, cancellationToken: ct));
        var raw = found.AsList();

        var rows = new List<MovementRow>(raw.Count);
        // The balance starts at opening and is advanced by each row in query order. Opening 10,
        // then 5 in, then 3 out, gives balances of 15 and 12.
        var balance = opening;
        var totalIn = 0m;
        var totalOut = 0m;
        foreach (var r in raw)
        {
            balance += r.Inward - r.Outward;
            totalIn += r.Inward;
            totalOut += r.Outward;
            rows.Add(new MovementRow(r.Date, r.DocType, r.DocNo, r.DocId, r.StockLedgerId, r.Party, r.Godown,
                r.AgainstType, r.AgainstNo, r.InvoicedType, r.InvoicedNo, r.Reversal, r.OpeningStock,
                r.Inward, r.Outward, r.Rate, balance));
        }

        // Closing is derived as opening plus total in minus total out, which equals the last row's
        // balance, or opening when there are no rows.
        return Results.Ok(new MovementResult(
            key.Value.code, key.Value.name, key.Value.group, key.Value.unit,
            LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate),
            opening, totalIn, totalOut, opening + totalIn - totalOut, rows));
    }
}
