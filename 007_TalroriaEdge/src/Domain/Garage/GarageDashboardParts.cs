/*
 * Builds the parts-counter dashboard from several reads. It splits the shelf shortfalls into
 * below-zero and short, queries items at or below their reorder level, and sorts movers into dead
 * and slow. It also reads the most used parts and the purchase orders with nothing received
 * against them. Each source becomes KPIs plus a list capped at five rows, and the list totals
 * count every row. Money figures, including stock value at period end and at the previous period
 * end, appear only when c.Cost is set. Without it, the dead and slow rows show quantities.
 */
using Dapper;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The Dashboard for the parts counter. It reads EXACTLY what the parts report
/// reads and opens the same report, so the two can never disagree.
/// </summary>
public static class GarageDashboardParts
{
    public const string Id = "parts";
    /// <summary>
    /// Marks the stock value KPI when the value is negative or any item is below zero.
    /// </summary>
    public const string BelowZeroBasis = "BELOW_ZERO";

    private static string Quantity(decimal v) => GarageStockReservation.Text(v);

    public static async Task<DashView> LoadAsync(DashContext c, CancellationToken ct)
    {
        var p = c.Period;
        var notes = c.Scope.NewNotes();
        static DashKpiDto K(string l, string f, decimal? v, decimal? pv, string good, string? basis, string? page)
            => GarageDashboardKit.Kpi(l, f, v, pv, good, basis, page);

        // ONE shelf function. Below zero and short for an approved job.
        var shortfalls = await GarageStockReservation.ShortfallsAsync(c.Conn, c.Tx, c.CompanyId, ct);
        // The Negative flag puts each shortfall into exactly one of the two lists.
        var below = shortfalls.Where(s => s.Negative).ToList();
        var short_ = shortfalls.Where(s => !s.Negative).ToList();

        // On hand is summed from non-deleted ledger rows. Items below zero are left out, since the
        // shortfall list already shows them. Only active STOCK items that have a reorder level
        // count. A level of 10 includes an item with 10 on hand but not one with 11. The lowest on
        // hand comes first.
        var reorder = (await c.Conn.QueryAsync<ReorderRow>(new CommandDefinition(
            """
            SELECT i.id AS Id, i.code AS Code, i.name AS Name, h.on_hand AS OnHand, i.reorder_level AS Level
            FROM item i
            JOIN LATERAL (SELECT COALESCE(SUM(s.qty_in - s.qty_out), 0) AS on_hand FROM stock_ledger s WHERE s.item_id = i.id AND NOT s.is_deleted) h ON TRUE
            WHERE i.company_id = @C AND NOT i.is_deleted AND i.is_active AND i.item_type = 'STOCK' AND i.reorder_level IS NOT NULL AND h.on_hand >= 0
              AND h.on_hand <= i.reorder_level
            ORDER BY h.on_hand, i.code
            """,
            new { C = c.CompanyId }, c.Tx, cancellationToken: ct))).ToList();

        // Passes 90 days as the dead-stock threshold to the mover classification.
        var movers = await GarageItemMovements.MoversAsync(c.Conn, c.Tx, c.CompanyId, p.From, p.To, deadDays: 90,
            c.AllBranches, c.Allowed, ct);
        // Dead and slow items count only while some quantity is still on hand.
        var dead = movers.Where(m => m.MoverClass == "DEAD" && m.QtyOnHand > 0m).ToList();
        var slow = movers.Where(m => m.MoverClass == "SLOW" && m.QtyOnHand > 0m).ToList();

        var kpis = new List<DashKpiDto>();
        // Owner only. A counter colleague never sees money here.
        if (c.Cost)
        {
            var value = await StockValueAsOfAsync(c, p.To, ct);
            var valuePrev = await StockValueAsOfAsync(c, p.PrevTo, ct);
            // "NONE" gives the stock value no good direction. The previous value comes from the
            // previous period end.
            kpis.Add(K("Stock value", "money", value, valuePrev, "NONE",
                value < 0m || below.Count > 0 ? BelowZeroBasis : null, "garage-parts-report"));
        }
        // The count KPIs carry no previous value, so they are not compared.
        kpis.Add(K("Items below zero", "count", below.Count, null, "DOWN", null, null));
        kpis.Add(K("Short for approved jobs", "count", short_.Count, null, "DOWN", null, null));
        kpis.Add(K("At or below reorder level", "count", reorder.Count, null, "DOWN", null, "reorder"));
        if (c.Cost)
        {
            // Sums the value on hand of the dead items kept above.
            kpis.Add(K("Dead stock value", "money", dead.Sum(m => m.ValueOnHand), null, "DOWN", null, "garage-parts-report"));
        }

        // Below-zero rows come first, then the lowest Available, then the code ignoring case. The
        // count is the gap. Example: on hand of -3 gives 3, and needed 5 with 2 on hand gives 3.
        var shortRows = shortfalls
            .OrderBy(s => s.Negative ? 0 : 1).ThenBy(s => s.Available).ThenBy(s => s.ItemCode, StringComparer.OrdinalIgnoreCase)
            .Take(5).Select(s => GarageDashboardKit.Row(
                "item", s.ItemId.ToString(), $"{s.ItemCode} {s.ItemName}".Trim(),
                s.Negative ? Quantity(s.OnHand) : $"{Quantity(s.OnHand)} / {Quantity(s.Needed)}",
                Math.Abs(s.Negative ? s.OnHand : s.Needed - s.OnHand), "count",
                s.Negative ? "Below zero" : "Short")).ToList();

        // The value shows only when some stock is on hand. Zero on hand leaves no value and tags
        // the row "Out of stock".
        var reorderRows = reorder.Take(5).Select(r => GarageDashboardKit.Row(
            "item", r.Id.ToString(), $"{r.Code} {r.Name}".Trim(), $"{Quantity(r.OnHand)} / {Quantity(r.Level)}",
            r.OnHand > 0m ? r.OnHand : null, "count", r.OnHand > 0m ? null : "Out of stock")).ToList();

        // Dead rows come first, then the highest value, then the code. With cost the value shows
        // as money and is null when not positive. Without cost the row shows the quantity instead.
        var deadSlowRows = dead.Concat(slow).OrderBy(m => m.MoverClass == "DEAD" ? 0 : 1).ThenByDescending(m => m.ValueOnHand)
            .ThenBy(m => m.ItemCode, StringComparer.Ordinal).Take(5).Select(m => c.Cost
                ? GarageDashboardKit.Row("item", m.ItemId.ToString(), $"{m.ItemCode} {m.ItemName}".Trim(), Quantity(m.QtyOnHand),
                    m.ValueOnHand > 0m ? m.ValueOnHand : null, "money", m.MoverClass == "DEAD" ? "Dead stock" : "Slow moving")
                : GarageDashboardKit.Row("item", m.ItemId.ToString(), $"{m.ItemCode} {m.ItemName}".Trim(), null,
                    m.QtyOnHand, "count", m.MoverClass == "DEAD" ? "Dead stock" : "Slow moving")).ToList();

        // Most used parts in the period.
        var (usage, _) = await GarageUsage.LoadAsync(c.Conn, c.Tx, c.CompanyId, new UsageFilter(p.From, p.To, "item", null,
            "PART", null, null, null, c.AllBranches, c.Allowed, GarageJobBoard.DefaultMaxRows), ct);
        // Drops rows without an item id or with no positive quantity. That filter is what
        // ItemId!.Value below relies on.
        var used = usage.Where(r => r.ItemId != null && r.Qty > 0m).OrderByDescending(r => r.Qty).ThenBy(r => r.ItemCode, StringComparer.Ordinal)
            .ToList();
        var usedRows = used
            .Take(5).Select(r => GarageDashboardKit.Row("item", r.ItemId!.Value.ToString(),
                $"{r.ItemCode} {r.ItemName}".Trim(), null, r.Qty, "count")).ToList();

        // Orders on the system with nothing received against them.
        var orders = (await c.Conn.QueryAsync<OrderRow>(new CommandDefinition(
            """
            SELECT po.id AS Id, po.doc_no AS DocNo, po.doc_date AS DocDate, p.name AS Supplier
            FROM doc po
            LEFT JOIN party p ON p.id = po.party_id
            WHERE po.company_id = @C AND po.doc_type = 'PO' AND po.status IN ('SUBMITTED', 'AMENDED') AND NOT po.is_deleted
              AND (@All OR po.branch_id = ANY(@Allowed))
              AND NOT EXISTS (SELECT 1 FROM doc ch WHERE ch.company_id = po.company_id AND ch.ref_doc_id = po.id AND ch.doc_type IN ('GRN', 'PI') AND NOT ch.is_deleted)
              AND NOT EXISTS (SELECT 1 FROM doc_line cl JOIN doc_line pl ON pl.id = cl.ref_line_id JOIN doc ch ON ch.id = cl.doc_id
                              WHERE pl.doc_id = po.id AND ch.doc_type IN ('GRN', 'PI') AND NOT ch.is_deleted AND NOT cl.is_deleted)
            ORDER BY po.doc_date, po.doc_no
            """,
            new { C = c.CompanyId, All = c.AllBranches, Allowed = c.Allowed.ToArray() }, c.Tx, cancellationToken: ct))).ToList();
        // The query keeps only submitted or amended orders that no GRN or PI references, either by
        // header or through any line, within the allowed branches. The KPI appears only when at
        // least one such order exists.
        if (orders.Count > 0)
        {
            kpis.Add(K("Orders waiting for the goods", "count", orders.Count, null, "NONE", null, null));
        }
        var ordersRows = orders.Take(5).Select(o =>
        {
            // Age is the number of days from the order date to today, clamped at 0. An age of 0
            // shows no value. Example: an order dated 3 days ago shows 3.
            var age = Math.Max(0, c.Scope.Today.DayNumber - DateOnly.FromDateTime(o.DocDate).DayNumber);
            return GarageDashboardKit.Row("text", null, o.DocNo, o.Supplier, age > 0 ? age : null,
                "days");
        }).ToList();

        // The parts dashboard returns no trend and no health score.
        return new DashView(kpis, [], GarageDashboardKit.Lists([
            GarageDashboardKit.List("Parts short", shortfalls.Count, null, shortRows),
            GarageDashboardKit.List("Reorder", reorder.Count, "reorder", reorderRows),
            GarageDashboardKit.List("Dead and slow stock", dead.Count + slow.Count, "garage-parts-report", deadSlowRows),
            GarageDashboardKit.List("Most used parts", used.Count, "garage-parts-report", usedRows),
            GarageDashboardKit.List("Orders waiting for the goods", orders.Count, null, ordersRows),
        ]), null, notes);
    }

    /// <summary>Stock value as of a date. Read from the ledger in one place and not computed twice.</summary>
    public static Task<decimal> StockValueAsOfAsync(DashContext c, DateOnly asOf, CancellationToken ct)
        => c.Conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(s.value_delta), 0)
            FROM stock_ledger s
            LEFT JOIN doc d ON d.id = s.doc_id
            WHERE s.company_id = @C AND NOT s.is_deleted AND COALESCE(d.doc_date, s.posted_at::date) <= @AsOf::date
            """,
            new { C = c.CompanyId, AsOf = asOf.ToDateTime(TimeOnly.MinValue) }, c.Tx, cancellationToken: ct));

    /// <summary>
    /// Dapper fills these by the column aliases in the reorder query.
    /// </summary>
    private sealed class ReorderRow { public Guid Id { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = ""; public decimal OnHand { get; set; } public decimal Level { get; set; } }
    /// <summary>
    /// Supplier can be null because the party join is a LEFT JOIN.
    /// </summary>
    private sealed class OrderRow { public Guid Id { get; set; } public string DocNo { get; set; } = ""; public DateTime DocDate { get; set; } public string? Supplier { get; set; } }
}
