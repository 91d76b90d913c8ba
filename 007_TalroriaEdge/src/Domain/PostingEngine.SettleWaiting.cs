/*
 * Settles a company's open true-up slices from provisional sales against receipt-line capacity,
 * writes new OPEN slices for uncovered sale quantity, and prices the settled share of a landed
 * amount. Settlement runs in stages: load and filter open slices, group them per item and, for
 * layer-cost items, per carrying basis, then plan chunks against receipt capacity. Each receipt
 * line's remaining capacity is reduced by what earlier groups already planned on it. Unless it is
 * a dry run, the plan is then executed. All reads and writes use the caller's connection and
 * transaction, so nothing commits here.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Domain;

/// <summary>
/// Plans the settlement of a company's open true-up slices against receipt lines,
/// optionally restricted to one item, a sale-date cutoff and a set of branches.
/// Unless it is a dry run, the plan is executed on the caller's open connection and
/// transaction.
/// </summary>
public sealed partial class PostingEngine
{
    private async Task<SettleSummary> SettleWaitingCoreAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        TrueUpCtx ctx, Guid companyId, Guid userId, Guid? itemId, bool dryRun, DateOnly? upTo,
        DateOnly? maxSaleDate, CancellationToken ct, IReadOnlyCollection<Guid>? branchIds = null)
    {
        // The base currency is only used when the plan is executed; a missing value falls back to
        // a fixed default code.
        var baseCurrency = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, tx, cancellationToken: ct)) ?? "AED";

        // ── load this company's open slices (optionally one item, optionally up to a day, optionally some branches)
        var allSlices = await LoadOpenSlicesAsync(conn, tx, companyId, itemId, null, ct);
        var slices = allSlices;
        // The cutoff is inclusive, so a slice sold on the cutoff day is kept.
        if (maxSaleDate is { } cutoff) slices = slices.Where(s => s.SaleDate <= cutoff).ToList();
        // A null branch set means no branch filter, while an empty set drops every slice and
        // yields an empty plan.
        if (branchIds is not null) slices = slices.Where(s => branchIds.Contains(s.BranchId)).ToList();

        var plan = new List<SettleChunk>();
        foreach (var itemGroup in slices.GroupBy(s => s.ItemId))
        {
            var method = NormalizeCostMethod(await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT cost_method FROM item WHERE id = @ItemId", new { ItemId = itemGroup.Key }, tx, cancellationToken: ct)));
            // Layer-cost items settle per carrying basis; slices without one form a single group.
            var basisGroups = new List<IGrouping<Guid?, OpenSlice>>();
            // Groups are planned in list order, so the no-basis group runs first and gets the
            // first claim on any receipt line it shares with later groups.
            if (IsLayerCost(method))
            {
                var noBasis = itemGroup.Where(s => s.CarryingBasis is null).ToList();
                if (noBasis.Count > 0) basisGroups.Add(new Grouping(null, noBasis));
                basisGroups.AddRange(itemGroup.Where(s => s.CarryingBasis is not null).GroupBy(s => s.CarryingBasis));
            }
            else
                basisGroups.Add(new Grouping(null, itemGroup));

            // ── planned balance per RECEIPT LINE for this item: two item-level trim loops
            // must never both take the full un-sold remainder ─────────────────────────────
            var planned = new Dictionary<Guid, (decimal Qty, decimal Value)>();

            foreach (var scope in basisGroups)
            {
                var receipts = await LoadReceiptCapacityAsync(conn, tx, companyId, itemGroup.Key, scope.Key, upTo, ct);
                // For example, a line with 10 remaining and 4 already planned by an earlier group
                // offers 6. A line with 10 already planned drops out.
                receipts = receipts.Select(r => planned.TryGetValue(r.LineId, out var p)
                                       ? r with { SettledQty = r.SettledQty + p.Qty, SettledValue = r.SettledValue + p.Value } : r)
                                   .Where(r => r.Qty - r.SettledQty > 0m).ToList();
                // When a scope has no capacity left, its slices stay open and get no chunks.
                if (receipts.Count == 0) continue;
                // Marks where this scope's chunks begin, so only they are added to the planned
                // totals below.
                int before = plan.Count;
                if (ctx.Basis == "DAY_AVERAGE")
                {
                    // One group at the receipt's day cost for every slice sold that same day.
                    foreach (var day in receipts.GroupBy(r => r.Date))
                    {
                        // Slices sold on a day with no receipt in this scope get no chunk under
                        // day-average.
                        var daySlices = scope.Where(s => s.SaleDate == day.Key).ToList();
                        if (daySlices.Count > 0)
                            plan.AddRange(await BuildPlanWithSerialsAsync(conn, tx, daySlices, day.ToList(), "DAY_AVERAGE", ct));
                    }
                }
                else
                {
                    plan.AddRange(await BuildPlanWithSerialsAsync(conn, tx, scope.ToList(), receipts, "MATCHED", ct));
                }
                // Accumulates planned quantity per receipt line for the next scope. Only the
                // quantity is read back when capacity is reduced.
                foreach (var ch in plan.Skip(before))
                {
                    planned.TryGetValue(ch.Line.LineId, out var p0);
                    planned[ch.Line.LineId] = (p0.Qty + ch.Qty, p0.Value + ch.ActualValue);
                }
            }
        }

        var proposals = plan.Select(ch => new SettleProposal(
            ch.Slice.SaleDocId, ch.Slice.SaleDocNo, ch.Slice.SaleDocLineId, ch.Slice.ItemId,
            ch.Line.DocId, ch.Line.DocNo, ch.Line.LineId, ch.Qty, ch.Slice.ProvRate, ch.ProvValue,
            ch.ActualRate, ch.ActualValue, ch.Delta)).ToList();

        // A dry run or an empty plan returns the same summary shape without writing anything.
        if (dryRun || plan.Count == 0)
            return new SettleSummary(plan.GroupBy(ch => (ch.Slice.ItemId, ch.Line.LineId)).Count(), plan.Count,
                                     plan.Sum(ch => ch.Delta), proposals);

        // The balance and layer caches are fresh for each run and are shared by every chunk of the
        // plan. One timestamp stamps all rows.
        var itemStates = new Dictionary<Guid, CostingEngine.ItemBalance>();
        var layerCache = new Dictionary<(Guid ItemId, Guid WhId), List<CostingEngine.CostLayer>>();
        var ts = DateTime.UtcNow;
        await ExecuteSettlementPlanAsync(conn, tx, companyId, baseCurrency, plan, itemStates, layerCache, userId, ts, ct);
        // Reports the distinct item/receipt-line pairs, the chunk count and the total delta.
        return new SettleSummary(plan.GroupBy(ch => (ch.Slice.ItemId, ch.Line.LineId)).Count(), plan.Count,
                                 plan.Sum(ch => ch.Delta), proposals);
    }
    /// <summary>OPEN true-up rows for the uncovered part of a provisional sale line: one row
    /// per provisional serial unit on this doc (each must settle alone), then one plain row
    /// for the rest. The provisional value is split pro-rata over the rows; the line's cost
    /// goes on the first row only.</summary>
    private async Task RecordOpenSliceAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        DocHeader doc, CalcLine line, Guid itemId, Guid warehouseId, StockMove move,
        CostingEngine.ProvisionalSlice slice, DateTime ts, Guid userId, CancellationToken ct)
    {
        // Resolve the provisional serial unit(s) on this doc.
        var provisionalUnits = new List<Guid>();
        // Serials are trimmed and upper-cased on both sides. Only units still on this doc and
        // flagged provisional match, and they are ordered by serial number so rows are assigned in
        // a stable order.
        if (line.SerialNos is { Count: > 0 })
            provisionalUnits = (await conn.QueryAsync<Guid>(new CommandDefinition(
                @"SELECT id FROM serial_unit
WHERE company_id = @CompanyId AND current_doc_id = @DocId AND provisional_sale AND NOT is_deleted
  AND upper(serial_no) = ANY(@Serials)
ORDER BY serial_no", new { CompanyId = doc.CompanyId, DocId = doc.Id,
                Serials = line.SerialNos.Select(s => s.Trim().ToUpperInvariant()).ToArray() },
                tx, cancellationToken: ct))).AsList();
        // Serial rows are capped by the uncovered quantity. For example, 5 units with 2.5
        // uncovered give 2 serial rows and a plain row of 0.5, and 2 units with 3.5 uncovered give
        // 2 serial rows and a plain row of 1.5.
        int serialQty = (int)Math.Min(provisionalUnits.Count, slice.Uncovered);
        decimal plainQty = slice.Uncovered - serialQty;

        // The move's value delta is negated to get the cost.
        var totalCost = -move.ValueDelta;                 // the line's cost, carried by the first row only
        decimal cum = 0m;
        bool costPosted = false;
        for (int i = 1; i <= serialQty; i++)
        {
            // A cumulative rounded share keeps the portions summing exactly. With a value of 100
            // over 3 uncovered, the cumulative shares are 33.3333, 66.6667 and 100, so the
            // portions are 33.3333, 33.3334 and 33.3333.
            decimal cumE = i >= slice.Uncovered ? slice.ProvValue : MoneyMath.Round4(slice.ProvValue * i / slice.Uncovered);
            decimal portion = cumE - cum; cum = cumE;
            await InsertTrueUpRowAsync(conn, tx, doc.CompanyId, "OPEN", itemId, warehouseId, doc.Id, line.LineId,
                null, null, null, null, provisionalUnits[i - 1], 1m, slice.ProvRate, null, portion, null,
                costPosted ? 0m : totalCost, line.BaseQty, false, ts, userId, ct);
            costPosted = true;
        }
        // The plain row takes whatever value the serial rows left, so all rows add up to the
        // provisional value. If there were no serial rows, it also carries the cost. With nothing
        // uncovered, no row is written.
        if (plainQty > 0m)
        {
            await InsertTrueUpRowAsync(conn, tx, doc.CompanyId, "OPEN", itemId, warehouseId, doc.Id, line.LineId,
                null, null, null, null, null, plainQty, slice.ProvRate, null, slice.ProvValue - cum, null,
                costPosted ? 0m : totalCost, line.BaseQty, false, ts, userId, ct);
        }
    }

    /// <summary>Share of a landed amount that belongs to the settled quantity of the GRN
    /// lines: amount × settled ÷ confirmed stock, or the whole amount once the settled
    /// quantity reaches the confirmed stock. Confirmed stock = qty_in − qty_out across the
    /// GRN's lines. Returns (cost, lines, grnQty, settledQty).</summary>
    private static async Task<(decimal Cost, IReadOnlyList<Guid> GrnLines, decimal Bought, decimal SettledOfGrn)> LandedSoldShareAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, IReadOnlyList<Guid> grnLines,
        decimal amount, CancellationToken ct)
    {
        // An empty line list returns zeros without querying.
        if (grnLines.Count == 0) return (0m, grnLines, 0m, 0m);
        var settled = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            @"SELECT COALESCE(-SUM(qty_delta), 0) FROM cost_trueup_ledger
WHERE receipt_doc_line_id = ANY(@Lines) AND kind = 'SETTLE' AND NOT is_deleted",
            new { Lines = grnLines.ToArray() }, tx, cancellationToken: ct));
        // Settle rows hold negative quantity deltas, so the sum is negated. A zero or negative
        // total counts as nothing settled.
        if (settled <= 0m) return (0m, grnLines, 0m, 0m);    // nothing settled yet
        // Confirmed stock, not gross purchase: qty_in − qty_out of the GRN lines' ledger rows.
        decimal gPurchased = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            @"SELECT COALESCE(SUM(qty_in - qty_out), 0) FROM stock_ledger WHERE doc_line_id = ANY(@Lines) AND NOT is_deleted",
            new { Lines = grnLines.ToArray() }, tx, cancellationToken: ct));
        // Without confirmed stock, no share is taken and the division below is never reached.
        if (gPurchased <= 0m) return (0m, grnLines, 0m, 0m);
        // For example, an amount of 900 with 30 settled of 120 confirmed gives 225. Once 120 or
        // more is settled, the whole 900 is returned.
        decimal cost = settled >= gPurchased ? amount : MoneyMath.Round4(amount * settled / gPurchased);
        return (cost, grnLines, gPurchased, settled);
    }
}
