/*
 * Builds a stock analysis report for an as-of date. One SQL query sums the stock ledger per item
 * and warehouse, the rows are folded into per-item totals in memory, and headline figures plus
 * chart and table blocks are derived from those totals. Two further queries give the monthly value
 * movements and the value held before the trend window, and these are accumulated into month-end
 * values. The group (with its sub-groups), warehouse and branch filters are written the same way
 * in all three queries. SRow holds one query row, SItem one item's totals, and small helpers build
 * rows, ageing bands and position labels.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reports;

internal static partial class AnalysisBooksApi
{
    /// <summary>For every stocked item: quantity and value in total and per warehouse, with receipt/issue dates.
    /// Value comes from the stock ledger's value_delta, split into the stock on hand at the as-of date and the
    /// cost issued in the range. Stagnation, ageing, ABC split, stock position and a month-end trend.</summary>
    public static async Task<IResult> StockAsync(NpgsqlDataSource db, RequestScope scope, IEntitlements ent, string? from, string? asOf, string? group, string? warehouse, CancellationToken ct)
    {
        // The entitlement check runs before date parsing and before any database work, so a gated
        // caller gets no validation errors and opens no connection.
        if (ApiErrors.FeatureGate(ent, Feature.Inventory) is { } gate) return gate;
        // f is the start of the range and t the as-of date. Stock on hand is taken up to t
        // regardless of f; f only bounds the issue figures.
        var (f, t, rangeError) = Range(from, asOf);
        if (rangeError is not null) return ApiErrors.Validation(rangeError);
        // The connection is bound to await using before the error check, so it is also disposed on
        // the error path; a null resource in a using statement is simply skipped.
        var o = await OpenAsync(db, scope, null, ct);
        await using var conn = o.Conn!;
        if (o.Error is not null) return o.Error;

        // opening-stock vouchers do not count as movement
        const string openingDoc = "(COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock'))";

        // movement per item and warehouse up to the as-of date
        var mvSql = $"""
            WITH RECURSIVE grp AS (
                SELECT id FROM item_group WHERE company_id = @CompanyId AND UPPER(code) = UPPER(@Group::text) AND NOT is_deleted
                UNION ALL
                SELECT c.id FROM item_group c JOIN grp ON c.parent_id = grp.id WHERE NOT c.is_deleted
            ),
            mv AS (
                SELECT s.item_id, s.warehouse_id,
                       SUM(s.qty_in - s.qty_out) AS qty, SUM(s.value_delta) AS val,
                       MAX(d.doc_date) FILTER (WHERE s.qty_in > 0) AS last_in,
                       MAX(d.doc_date) FILTER (WHERE s.qty_out > 0 AND NOT {openingDoc}) AS last_out,
                       COALESCE(SUM(s.qty_out) FILTER (WHERE d.doc_date >= @From::date AND NOT {openingDoc}), 0) AS out_qty,
                       COALESCE(SUM(-s.value_delta) FILTER (WHERE s.qty_out > 0 AND d.doc_date >= @From::date AND NOT {openingDoc}), 0) AS out_val
                FROM stock_ledger s
                JOIN doc d ON d.id = s.doc_id AND NOT d.is_deleted
                JOIN warehouse w ON w.id = s.warehouse_id
                WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND d.doc_date <= @AsOf::date
                  AND (@Warehouse::text IS NULL OR UPPER(w.code) = UPPER(@Warehouse::text))
                  AND (@BranchCodes::text[] IS NULL OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                GROUP BY s.item_id, s.warehouse_id
            )
            SELECT i.id AS ItemId, i.code AS ItemCode, i.name AS ItemName, COALESCE(ig.code, '') AS GroupCode, COALESCE(ig.name, 'No group') AS GroupName,
                   COALESCE(ib.name, 'No brand') AS BrandName, w.id AS WarehouseId, COALESCE(NULLIF(w.name, ''), w.code) AS Warehouse,
                   mv.qty AS Qty, mv.val AS Val, mv.last_in AS LastIn, mv.last_out AS LastOut, mv.out_qty AS OutQty, mv.out_val AS OutVal,
                   COALESCE(i.reorder_level, 0) AS ReorderLevel, COALESCE(i.minimum_stock, 0) AS MinimumStock, COALESCE(i.maximum_stock, 0) AS MaximumStock,
                   i.is_active AS Active
            FROM mv
            JOIN item i ON i.id = mv.item_id
            JOIN warehouse w ON w.id = mv.warehouse_id
            LEFT JOIN item_group ig ON ig.id = i.group_id
            LEFT JOIN item_brand ib ON ib.id = i.brand_id
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND {StockItems.Sql("i")}
              AND (@Group::text IS NULL OR i.group_id IN (SELECT id FROM grp))
            """;
        // A null Group, Warehouse or BranchCodes turns its filter off in the SQL. The grp CTE
        // matches the group code case-insensitively and then adds every non-deleted descendant
        // group. last_out, out_qty and out_val skip opening-stock documents, so loading opening
        // balances never counts as an issue. out_qty and out_val count only documents dated from
        // @From. Qty and Val cover everything up to @AsOf.
        var rows = (await conn.QueryAsync<SRow>(new CommandDefinition(mvSql,
            new { o.CompanyId, AsOf = Iso(t), From = Iso(f), Group = N(group), Warehouse = N(warehouse), BranchCodes = o.Branches }, cancellationToken: ct))).AsList();

        // per item, totals across warehouses
        var byItem = rows.GroupBy(r => r.ItemId).Select(g =>
        {
            // Item attributes come from the item join and are identical on every warehouse row of
            // that item, so the first row supplies them. Max over the nullable dates ignores nulls
            // and gives null only when every warehouse has none.
            var first = g.First();
            return new SItem
            {
                ItemCode = first.ItemCode, ItemName = first.ItemName, GroupCode = first.GroupCode, GroupName = first.GroupName,
                BrandName = first.BrandName, ReorderLevel = first.ReorderLevel, MinimumStock = first.MinimumStock,
                MaximumStock = first.MaximumStock, Active = first.Active,
                Qty = g.Sum(x => x.Qty), Val = g.Sum(x => x.Val), OutQty = g.Sum(x => x.OutQty), OutVal = g.Sum(x => x.OutVal),
                LastIn = g.Max(x => x.LastIn), LastOut = g.Max(x => x.LastOut),
            };
        }).ToList();
        // stocked items: positive qty, or negative (worth a look)
        var stocked = byItem.Where(i => i.Qty != 0 && (i.Active || i.Qty != 0)).ToList();

        var figures = new List<AnFigure>();
        var blocks = new List<AnBlock>();
        // This total includes the value of negative-quantity items, so it can differ from the
        // in-stock value used in the dead-stock and turnover figures.
        var totalVal = stocked.Sum(i => i.Val);
        var inStock = stocked.Where(i => i.Qty > 0).ToList();
        var negative = stocked.Where(i => i.Qty < 0).ToList();
        // Both ends are inclusive: with a reorder level of 10, a quantity of 10 counts as low and
        // 11 does not. A level of 0 or less disables the check.
        var lowStock = stocked.Where(i => i.Qty >= 0 && i.ReorderLevel > 0 && i.Qty <= i.ReorderLevel).ToList();
        // The cutoff is midnight 180 days before the as-of date. An item is dead when it has never
        // been issued outside opening vouchers, or was last issued before that cutoff.
        var cutoff = t.AddDays(-180).ToDateTime(TimeOnly.MinValue);
        var dead = inStock.Where(i => i.LastOut is null || i.LastOut < cutoff).ToList();

        figures.Add(new AnFigure("value", "Stock value", An.R2(totalVal), "money", $"{inStock.Count} items in stock"));
        figures.Add(new AnFigure("negative", "Negative stock", negative.Count, "count", negative.Count == 0 ? "none" : $"value {An.R2(negative.Sum(i => i.Val)):N2}", negative.Count > 0 ? "bad" : "good"));
        figures.Add(new AnFigure("reorder", "At or under reorder level", lowStock.Count, "count", null, lowStock.Count > 0 ? "bad" : null));
        figures.Add(new AnFigure("dead", "Not sold in 180 days", An.R2(dead.Sum(i => i.Val)), "money", $"{dead.Count} items, {An.PctOf(dead.Sum(i => i.Val), inStock.Sum(i => i.Val))}% of stock value", dead.Count > 0 ? "bad" : null));
        // Turnover is cost issued in the range divided by the value of positive-stock items. For
        // example, 5,000 issued against 2,000 on hand gives 2.5. The numerator also includes
        // issues of negative-stock items. When the denominator is zero or less, the figure is 0 to
        // avoid dividing by it.
        figures.Add(new AnFigure("turn", "Stock turnover in the range", (inStock.Sum(i => i.Val) <= 0 ? 0m : Math.Round(stocked.Sum(i => i.OutVal) / inStock.Sum(i => i.Val), 2)), "ratio", "cost issued / stock value"));

        // by group, by brand, by warehouse
        string[] valQty = ["Stock value", "Quantity"];
        string[] typ = ["money", "qty"];
        // The key joins code and name so that groups sharing a name stay apart. An empty code
        // marks the "No group" bucket, which gets no group link.
        var byGroup = stocked.GroupBy(i => $"{i.GroupCode}|{i.GroupName}").Select(g => GroupRow(g.Key, g.First().GroupName, g.Sum(x => x.Val), g.Sum(x => x.Qty),
            string.IsNullOrEmpty(g.First().GroupCode) ? null : "group:" + g.First().GroupCode)).ToList();
        blocks.Add(An.Block("by-group", "Stock value by category", "donut", valQty, typ, An.Top(byGroup), plot: 1));
        var byBrand = stocked.GroupBy(i => i.BrandName).Select(g => GroupRow(g.Key, g.Key, g.Sum(x => x.Val), g.Sum(x => x.Qty), null)).ToList();
        blocks.Add(An.Block("by-brand", "Stock value by brand", "bars", valQty, typ, An.Top(byBrand)));
        // Warehouse rows are kept only for items whose overall quantity is non-zero. An item with
        // +5 in one warehouse and -5 in another totals 0, so it is left out of every warehouse
        // bar.
        var itemIds = stocked.Select(i => i.ItemCode).ToHashSet();
        var byWarehouse = rows.Where(r => itemIds.Contains(r.ItemCode)).GroupBy(r => r.Warehouse).Select(g => GroupRow(g.Key, g.Key, g.Sum(x => x.Val), g.Sum(x => x.Qty), null)).ToList();
        blocks.Add(An.Block("by-warehouse", "Stock value by warehouse", "bars", valQty, typ, An.Top(byWarehouse)));

        // ABC: classify stocked positive value items by cumulative share
        var abcProc = stocked.Where(i => i.Val > 0).OrderByDescending(i => i.Val).ToList();
        var totalAbc = abcProc.Sum(i => i.Val);
        decimal run = 0;
        // All three classes are seeded, so an empty class still shows up as a zero row.
        var abc = new Dictionary<string, (int Count, decimal Val)> { ["A"] = (0, 0), ["B"] = (0, 0), ["C"] = (0, 0) };
        foreach (var i in abcProc)
        {
            // The class depends on the running share before the item is added, so the item that
            // crosses 80% is still A. With values 70, 20 and 10: the first sees 0% (A), the second
            // sees 70% (A), and the third sees 90% (B), which leaves C empty.
            var crNote = totalAbc == 0 ? "C" : run / totalAbc < 0.80m ? "A" : run / totalAbc < 0.95m ? "B" : "C";
            abc[crNote] = (abc[crNote].Count + 1, abc[crNote].Val + i.Val);
            run += i.Val;
        }
        // The block is added only when at least one item has a positive value.
        if (abcProc.Count > 0)
        {
            blocks.Add(An.Block("abc", "ABC classification by stock value", "column", ["Stock value", "Items"], ["money", "count"],
                new[] { "A", "B", "C" }.Select(y => An.Row(y, "Class " + y, [abc[y].Val, abc[y].Count])).ToList(),
                1, "A = the items making the first 80% of the value, B = the next 15%, C = the rest. Items with a positive value only."));
        }

        // ageing: last receipt
        var bands = new[] { ("0 to 30 days", 0, 30), ("31 to 90 days", 31, 90), ("91 to 180 days", 91, 180), ("181 to 365 days", 181, 365), ("Over a year", 366, int.MaxValue) };
        // Each band counts the days from the last receipt to the as-of date and is inclusive at
        // both ends. Items with no receipt date fall into no band, so the band totals can be less
        // than the in-stock totals.
        var ageingRows = bands.Select(b => ThisRow(inStock, t, b)).ToList();
        blocks.Add(An.Block("ageing", "Stock ageing by last receipt", "column", ["Stock value", "Items"], ["money", "count"], ageingRows, 1,
            "Days since the item last came in (purchase, production, transfer or opening), for items with stock."));

        // position
        var positionRows = stocked.GroupBy(i => Position(i)).Select(g => An.Row(g.Key, g.Key, [g.Count(), g.Sum(x => x.Val)])).OrderBy(r => r.Key == "Normal" ? 1 : 0).ToList();
        // The ordering puts Normal last. OrderBy is stable, so the other classes keep the order in
        // which GroupBy first met them.
        blocks.Add(An.Block("position", "Stock position", "bars", ["Items", "Stock value"], ["count", "money"], positionRows));

        // what to do
        var watch = stocked.Where(i => i.Qty < 0 || (i.ReorderLevel > 0 && i.Qty <= i.ReorderLevel)).OrderBy(i => i.Qty - i.ReorderLevel).Take(10).Select(i => An.Row(i.ItemCode, i.ItemName, [i.Qty, i.ReorderLevel], "item:" + i.ItemCode, i.ItemCode)).ToList();
        // The list is sorted by quantity minus reorder level, so the largest shortfall comes first
        // and only ten rows are shown. The block is omitted when nothing qualifies.
        if (watch.Count > 0)
            blocks.Add(An.Block("watch", "Negative and low stock", "table", ["On hand", "Reorder level"], ["qty", "qty"], watch));
        // Items are ranked by cost issued in the range rather than by quantity, and only items
        // with a positive issued quantity are considered.
        var topSold = stocked.Where(i => i.OutQty > 0).OrderByDescending(i => i.OutVal).Take(10).Select(i => An.Row(i.ItemCode, i.ItemName, [i.OutVal, i.OutQty], "item:" + i.ItemCode, i.ItemCode)).ToList();
        if (topSold.Count > 0)
            blocks.Add(An.Block("movers", "Fastest moving items (cost issued)", "bars", ["Cost issued", "Quantity issued"], ["money", "qty"], topSold, 1,
                "Goods issued from the start of the range, valued at cost. Opening-stock vouchers are not movement."));

        // trend: month endings
        var months = new List<DateOnly>();
        var startM = new DateOnly(t.Year, t.Month, 1);
        // The loop produces twelve first-of-month dates, ending with the month that contains the
        // as-of date.
        for (var x = startM.AddMonths(-11); x <= t; x = x.AddMonths(1)) months.Add(x);
        // The window starts at the first of these months; the balance query below sums all ledger
        // value before it.
        var first = months[0];
        var tSql = $"""
            SELECT to_char(d.doc_date, 'YYYY-MM'), SUM(s.value_delta)
            FROM stock_ledger s JOIN doc d ON d.id = s.doc_id AND NOT d.is_deleted JOIN warehouse w ON w.id = s.warehouse_id JOIN item i ON i.id = s.item_id
            WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND d.doc_date >= @FirstMonth::date AND d.doc_date <= @AsOf::date AND {StockItems.Sql("i")}
              AND (@Warehouse::text IS NULL OR UPPER(w.code) = UPPER(@Warehouse::text))
              AND (@BranchCodes::text[] IS NULL OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
              AND (@Group::text IS NULL OR i.group_id IN (WITH RECURSIVE g AS (SELECT id FROM item_group WHERE company_id = @CompanyId AND UPPER(code) = UPPER(@Group::text) AND NOT is_deleted UNION ALL SELECT c.id FROM item_group c JOIN g ON c.parent_id = g.id WHERE NOT c.is_deleted) SELECT id FROM g))
            GROUP BY 1
            """;
        // Keys from to_char 'YYYY-MM' match the month keys formatted below. A month with no
        // movement is absent from the dictionary, so TryGetValue leaves it at 0.
        var delta = (await conn.QueryAsync<(string M, decimal V)>(new CommandDefinition(tSql, new { o.CompanyId, AsOf = Iso(t), FirstMonth = Iso(first), Group = N(group), Warehouse = N(warehouse), BranchCodes = o.Branches }, cancellationToken: ct))).ToDictionary(x => x.M, x => x.V);
        var bSql = $"""
            SELECT COALESCE(SUM(s.value_delta), 0)
            FROM stock_ledger s JOIN doc d ON d.id = s.doc_id AND NOT d.is_deleted JOIN warehouse w ON w.id = s.warehouse_id JOIN item i ON i.id = s.item_id
            WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND d.doc_date < @FirstMonth::date AND {StockItems.Sql("i")}
              AND (@Warehouse::text IS NULL OR UPPER(w.code) = UPPER(@Warehouse::text))
              AND (@BranchCodes::text[] IS NULL OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
              AND (@Group::text IS NULL OR i.group_id IN (WITH RECURSIVE g AS (SELECT id FROM item_group WHERE company_id = @CompanyId AND UPPER(code) = UPPER(@Group::text) AND NOT is_deleted UNION ALL SELECT c.id FROM item_group c JOIN g ON c.parent_id = g.id WHERE NOT c.is_deleted) SELECT id FROM g))
            """;
        // COALESCE makes the balance 0 when there is no earlier ledger value, so the scalar read
        // never meets a null.
        var before = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(bSql, new { o.CompanyId, FirstMonth = Iso(first), Group = N(group), Warehouse = N(warehouse), BranchCodes = o.Branches }, cancellationToken: ct));
        var running = before;
        var trendRows = new List<AnRow>();
        foreach (var m in months)
        {
            var key = m.ToString("yyyy-MM");
            delta.TryGetValue(key, out var move);
            // Each point is the opening balance plus the cumulative movement. For example, a
            // balance of 1,000 with movements of +200 and -50 gives 1,200 and then 1,150. The last
            // month runs only to the as-of date.
            running += move;
            trendRows.Add(An.Row(key, key, [running, move]));
        }
        // The totals row holds the final running value and the sum of the month movements. With
        // twelve months, the list is never empty.
        blocks.Add(new AnBlock("trend", "Stock value at month end", "line", ["Stock value", "Movement in the month"], ["money", "money"], Plot: 1, trendRows, [trendRows.Count == 0 ? 0 : trendRows[^1].Values[0], trendRows.Sum(r => r.Values[1])], "The last point is the stock ledger valuation at the as-of date."));

        // The final argument is true when no item has a non-zero quantity.
        return Results.Ok(new AnResult("STOCK", Iso(f), Iso(t), figures, blocks, stocked.Count == 0));
    }

    /// <summary>
    /// One row per item and warehouse, filled by Dapper through the column aliases in the stock
    /// query.
    /// </summary>
    private sealed class SRow
    {
        public Guid ItemId { get; set; }
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string GroupCode { get; set; } = "";
        public string GroupName { get; set; } = "";
        public string BrandName { get; set; } = "";
        public Guid WarehouseId { get; set; }
        public string Warehouse { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal Val { get; set; }
        public DateTime? LastIn { get; set; }
        public DateTime? LastOut { get; set; }
        public decimal OutQty { get; set; }
        public decimal OutVal { get; set; }
        public decimal ReorderLevel { get; set; }
        public decimal MinimumStock { get; set; }
        public decimal MaximumStock { get; set; }
        public bool Active { get; set; }
    }

    /// <summary>
    /// One item's totals across the warehouses it has ledger rows in, built from SRow groups.
    /// </summary>
    private sealed class SItem
    {
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string GroupCode { get; set; } = "";
        public string GroupName { get; set; } = "";
        public string BrandName { get; set; } = "";
        public decimal ReorderLevel { get; set; }
        public decimal MinimumStock { get; set; }
        public decimal MaximumStock { get; set; }
        public bool Active { get; set; }
        public decimal Qty { get; set; }
        public decimal Val { get; set; }
        public decimal OutQty { get; set; }
        public decimal OutVal { get; set; }
        public DateTime? LastIn { get; set; }
        public DateTime? LastOut { get; set; }
    }

    /// <summary>
    /// Value comes first and quantity second, matching the "Stock value", "Quantity" column order
    /// of the group, brand and warehouse blocks.
    /// </summary>
    private static AnRow GroupRow(string k, string label, decimal v, decimal q, string? to) => An.Row(k, label, [v, q], to, null);
    /// <summary>
    /// Day counts come from DayNumber differences; the band label also forms the row key.
    /// </summary>
    private static AnRow ThisRow(List<SItem> items, DateOnly t, (string L, int Lo, int Hi) b)
    {
        var n = items.Where(i => i.LastIn is { } d && t.DayNumber - DateOnly.FromDateTime(d).DayNumber is var days && days >= b.Lo && days <= b.Hi).ToList();
        return An.Row("ageing" + b.L, b.L, [n.Sum(x => x.Val), n.Count]);
    }
    /// <summary>
    /// The checks run in order: Negative, then Low, then Overstocked. With a reorder level of 10
    /// and a maximum of 8, a quantity of 9 is Low, not Overstocked. A level or maximum of 0 or less
    /// disables its check.
    /// </summary>
    private static string Position(SItem i)
    {
        if (i.Qty < 0) return "Negative";
        if (i.ReorderLevel > 0 && i.Qty <= i.ReorderLevel) return "Low";
        if (i.MaximumStock > 0 && i.Qty >= i.MaximumStock) return "Overstocked";
        return "Normal";
    }
}
