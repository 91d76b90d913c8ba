using System.Globalization;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Stock parts still to be issued on service jobs that are approved or already being worked. These are held against on-hand
/// stock until they are issued.
/// </summary>
public static class GarageStockReservation
{
    /// <summary>The workflow states in which a job's still-unissued stock parts are held.</summary>
    public static readonly string[] ReservingStates = ["APPROVED", "IN_PROGRESS", "WORK_DONE"];

    /// <summary>
    /// When excludeJobId is set, that job's parts are left out of the total; null counts every
    /// reserving job.
    /// </summary>
    public static async Task<IReadOnlyList<ReservedPart>> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? excludeJobId, CancellationToken ct)
    {
        var jobs = (await conn.QueryAsync<(Guid id, string doc_no)>(new CommandDefinition(@"
SELECT d.id, d.doc_no
FROM doc d
WHERE d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted AND d.status IN ('SUBMITTED','AMENDED')
  AND d.workflow_state = ANY(@States) AND (@Exclude::uuid IS NULL OR d.id <> @Exclude)
  AND NOT COALESCE(" + JobComeback.WarrantySql("d") + @", false)   -- a warranty comeback's parts are issued as materials: nothing is held back",
            new { CompanyId = companyId, States = ReservingStates, Exclude = excludeJobId }, tx, cancellationToken: ct))).AsList();
        return await PartsOfAsync(conn, tx, companyId, jobs, ct);
    }

    /// <summary>The still-unissued stock parts of one job. Same read LoadAsync makes company-wide, for a single job.</summary>
    public static async Task<IReadOnlyList<ReservedPart>> NeededByJobAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, string jobNo, CancellationToken ct)
        => await PartsOfAsync(conn, tx, companyId, [(jobId, jobNo)], ct);

    private static async Task<IReadOnlyList<ReservedPart>> PartsOfAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, List<(Guid id, string doc_no)> jobs, CancellationToken ct)
    {
        // Returning early skips both the approval read and the line query when there are no job
        // ids.
        if (jobs.Count == 0)
            return Array.Empty<ReservedPart>();

        // All jobs' approval states are read in one batch rather than one read per job.
        var all = await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, jobs.Select(j => j.id).ToArray(), ct);
        var open = new List<(Guid jobId, string jobNo, Guid lineId, Guid itemId, decimal qty, decimal consumed)>();
        // The result keeps the order of the jobs passed in. A job with no approval states in the
        // batch contributes no parts.
        foreach (var job in jobs)
            if (all.TryGetValue(job.id, out var states))
                foreach (var s in states)
                    if (s.Billable && s.Line.ItemType == "STOCK" && s.Line.ItemId is { } itemId && s.Line.Qty - s.Line.ConsumedQty > 0)
                        open.Add((job.id, job.doc_no, s.Line.DocLineId, itemId, s.Line.Qty, s.Line.ConsumedQty));
        // Returning early skips the line query when no part is still open.
        if (open.Count == 0)
            return Array.Empty<ReservedPart>();

        // Factor and warehouse of each open line; a line without its own warehouse takes the document's.
        var extras = (await conn.QueryAsync<LineExtra>(new CommandDefinition(@"
SELECT l.id AS Id, l.factor AS Factor, COALESCE(l.warehouse_id, d.warehouse_id) AS WarehouseId
FROM doc_line l JOIN doc d ON d.id = l.doc_id
WHERE l.id = ANY(@Ids)", new { Ids = open.Select(o => o.lineId).ToArray() }, tx, cancellationToken: ct))).ToDictionary(e => e.Id);

        return open.Select(o =>
        {
            LineExtra? extra;
            extras.TryGetValue(o.lineId, out extra);
            // A line missing from the join gets Guid.Empty as its warehouse, and ForWarehouse
            // counts such parts against every warehouse. Worked example: qty 10, consumed 4,
            // factor 12 gives 6 × 12 = 72 base units.
            return new ReservedPart(o.jobId, o.jobNo, o.itemId,
                extra?.WarehouseId ?? System.Guid.Empty, OpenBaseQty(o.qty, o.consumed, extra?.Factor ?? 1m));   // a line not found reads factor 1
        }).ToList();
    }

    /// <summary>Open reservation per item, in the item's base unit. Every part of an item is held, whatever the warehouse.</summary>
    public static Dictionary<Guid, decimal> ByItem(IEnumerable<ReservedPart> parts)
        => parts.GroupBy(p => p.ItemId).ToDictionary(g => g.Key, g => g.Sum(p => p.BaseQty));

    /// <summary>Open reservation of an item in one warehouse, including parts that have no warehouse.</summary>
    public static decimal ForWarehouse(IEnumerable<ReservedPart> parts, System.Guid itemId, System.Guid warehouseId)
        => parts.Where(p => p.ItemId == itemId && (p.WarehouseId == warehouseId || p.WarehouseId == System.Guid.Empty)).Sum(p => p.BaseQty);

    /// <summary>Open quantity converted to the item's base unit; a factor of zero or less counts as 1.</summary>
    public static decimal OpenBaseQty(decimal qty, decimal consumedQty, decimal factor)
        => Math.Max(0m, qty - consumedQty) * (factor <= 0m ? 1 : factor);

    /// <summary>Stock left after the reservation. Negative when more is reserved than is on hand.</summary>
    public static decimal Available(decimal onHand, decimal reserved) => onHand - reserved;

    /// <summary>A quantity for a user-facing message, rounded to four places with trailing zeros dropped.</summary>
    public static string Text(decimal v) => decimal.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>One row of the estimate-line join.</summary>
    private sealed class LineExtra
    {
        public Guid Id { get; set; }
        /// <summary>
        /// The factor is the multiplier from the line's unit to the item's base unit. OpenBaseQty
        /// treats zero or less as 1.
        /// </summary>
        public decimal Factor { get; set; }
        public Guid? WarehouseId { get; set; }
    }

    /// <summary>Stock on hand per item (base unit), summed over the stock ledger across all warehouses.</summary>
    public static async Task<Dictionary<Guid, decimal>> OnHandByItemAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> itemIds, CancellationToken ct)
        => (await conn.QueryAsync<(Guid item_id, decimal qty)>(new CommandDefinition(@"
SELECT item_id, COALESCE(SUM(qty_in - qty_out), 0)
FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = ANY(@Ids) AND NOT is_deleted
GROUP BY item_id",
            new { CompanyId = companyId, Ids = itemIds.ToArray() }, tx, cancellationToken: ct))).ToDictionary(r => r.item_id, r => r.qty);

    /// <summary>Items whose open reservations exceed on-hand stock, plus any stock item whose on-hand balance is already
    /// negative. Ordered by item code.</summary>
    public static async Task<IReadOnlyList<StockShortfall>> ShortfallsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        // No job is excluded here, so the figure is the company-wide open reservation.
        var reserved = ByItem(await LoadAsync(conn, tx, companyId, null, ct));
        // This scans every stock item in the company, not only the reserved ones, so it finds
        // negative balances that no open job touches.
        var negative = (await conn.QueryAsync<(Guid id, string code, string name, decimal qty)>(new CommandDefinition(@"
SELECT i.id, i.code, i.name, SUM(s.qty_in - s.qty_out)
FROM stock_ledger s JOIN item i ON i.id = s.item_id AND i.item_type = 'STOCK'
WHERE s.company_id = @CompanyId AND NOT s.is_deleted
GROUP BY i.id, i.code, i.name HAVING SUM(s.qty_in - s.qty_out) < 0",
            new { CompanyId = companyId }, tx, cancellationToken: ct))).ToList();
        if (reserved.Count == 0 && negative.Count == 0)
            return Array.Empty<StockShortfall>();
        // With nothing reserved, only negative-balance rows can result, so the on-hand and name
        // reads are skipped.
        var onHand = reserved.Count == 0 ? new Dictionary<Guid, decimal>() : await OnHandByItemAsync(conn, tx, companyId, reserved.Keys, ct);
        var names = reserved.Count == 0 ? new Dictionary<Guid, (Guid id, string code, string name)>()
            : (await conn.QueryAsync<(Guid id, string code, string name)>(new CommandDefinition(@"SELECT id, code, name FROM item WHERE id = ANY(@Ids)", new { Ids = reserved.Keys.ToArray() }, tx, cancellationToken: ct)))
                .ToDictionary(r => r.id);

        // An item with reservations but no ledger rows reads on-hand 0, so all of its need counts
        // as short.
        var rows = reserved
            .Select(r => new { r.Key, need = r.Value, have = onHand.GetValueOrDefault(r.Key) })
            .Where(r => r.need > r.have)
            .Select(r => new StockShortfall(r.Key, names[r.Key].code, names[r.Key].name, r.need, r.have, Available(r.have, r.need)))
            .ToList();
        // An item already listed for its reservation is not listed again as negative, so each item
        // appears once. A reserved item whose balance is also below zero shows as a reservation
        // shortfall, not with Negative set.
        rows.AddRange(negative.Where(n => rows.All(r => r.ItemId != n.id))
            .Select(n => new StockShortfall(n.id, n.code, n.name, 0m, n.qty, n.qty, Negative: true)));
        // Items are ordered by code ignoring case, so "ab1" and "AB2" sort together.
        return rows.OrderBy(s => s.ItemCode, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
