using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Domain;

/// <summary>
/// A single stock movement in the form the cost replay uses: a quantity moved in one
/// direction, with the rate implied by the ledger row.
/// </summary>
/// <param name="Id">Ledger row id; carried through</param>
/// <param name="Kind">What sort of movement (see <see cref="ReplayKind"/>)</param>
/// <param name="Qty">Quantity moved, always non-negative; direction comes from <paramref name="Kind"/></param>
/// <param name="Rate">Rate implied by the row's value movement (valueDelta / qty)</param>
public sealed record ReplayMove(Guid Id, ReplayKind Kind, decimal Qty, decimal Rate);

/// <summary>What one ledger row cost — either the rate it came into stock at (inflow side),
/// or what taking it out of stock cost (outflow side).</summary>
/// <param name="UnitCost">Rate an inflow came in at, or the computed out-rate of an outflow</param>
/// <param name="AverageIn">Units of this outflow still unsettled when the walk ended, priced
/// at the residual rate</param>
/// <param name="UnsettledUnits">Units of this outflow that ran ahead of the stock on hand</param>
/// <param name="RunningAverageIn">Running average rate right after this move</param>
/// <param name="RunningQtyIn">Running quantity on hand right after this move</param>
public sealed record ReplayCost(
    Guid Id,
    ReplayKind Kind,
    decimal Qty,
    decimal UnitCost,
    decimal AverageIn,
    decimal UnsettledUnits,
    decimal RunningAverageIn,
    decimal RunningQtyIn);

/// <summary>The structural movements the replay treats distinctly: a fresh receipt, a return,
/// a transfer/adjustment that comes in at the running average, and an outflow.</summary>
public enum ReplayKind { Receipt, Return, AtAverageIn, Out }

/// <summary>
/// The shared cost replay.
///
/// Walks the movements of an item in order, keeping a running average. A receipt comes in at
/// its own rate; a return or a transfer/adjustment comes in at the running average. Outflows
/// take stock at the running average; any part of an outflow that runs ahead of the stock on
/// hand is held open and settled by the next receipt at that receipt's rate. Whatever is still
/// open when the walk ends is priced at a residual rate.
///
/// No database access — callers hand their materialised <see cref="LedgerRow"/>s over;
/// <see cref="ReplayItems"/>/<see cref="LineCosts"/> do the grouping and line totals.
/// </summary>
public static class StockCostReplay
{
    /// <param name="RowVersion">The ledger row's own monotonic version; the tiebreaker for
    /// rows on the same date and of the same document rank.</param>
    public sealed record LedgerRow(
        Guid Id,
        Guid DocId,
        Guid? DocLineId,
        Guid ItemId,
        Guid WarehouseId,
        DateOnly DocDate,
        long RowVersion,
        bool IsReversal,
        string DocType,
        decimal QtyIn,
        decimal QtyOut,
        decimal Rate,
        decimal ValueDelta,
        Guid? RefLineId = null);

    /// <summary>
    /// The core replay. <paramref name="moves"/> are walked in the order given, and one
    /// <see cref="ReplayCost"/> is emitted per move in that same order.
    /// <paramref name="masterCost"/> is the last-resort unit price: used when there is neither a
    /// running average nor a previous inflow rate, and for the residual left open at the end.
    /// </summary>
    public static IReadOnlyList<ReplayCost> Replay(IReadOnlyList<ReplayMove> moves, decimal masterCost)
    {
        var n = moves.Count;
        var results = new ReplayCost[n];
        var values = new decimal[n];          // value taken out by each outflow
        var unitCosts = new decimal[n];       // rate each inflow came in at
        var runningAverage = new decimal[n];  // running average right after this move
        var runningQty = new decimal[n];      // units on hand right after this move
        var unsettledUnits = new decimal[n];  // units of an outflow that ran ahead of stock
        var layers = new List<(int Index, decimal Qty)>();

        decimal qtyIn = 0m;
        decimal average = 0m;
        decimal lastInRate = 0m;

        for (int i = 0; i < n; i++)
        {
            var move = moves[i];
            if (move.Qty > 0m && move.Kind != ReplayKind.Out)
            {
                // A return or a transfer/adjustment has no rate of its own. It comes in at the
                // running average, then the last inflow rate, then the master cost, whichever is
                // first above zero.
                var seed = average > 0m ? average : lastInRate;
                var fallback = seed > 0m ? seed : masterCost;
                decimal inRate = move.Kind == ReplayKind.AtAverageIn || move.Kind == ReplayKind.Return
                    ? fallback
                    : Math.Max(move.Rate, 0m);
                decimal remaining = move.Qty;
                if (move.Kind == ReplayKind.Receipt)
                {
                    // A receipt settles outflows that ran ahead of stock at its own rate.
                    for (var l = 0; l < layers.Count && remaining > 0m; l++)
                    {
                        var take = Math.Min(remaining, layers[l].Qty);
                        if (take <= 0m) continue;
                        values[layers[l].Index] += take * inRate;
                        layers[l] = (layers[l].Index, layers[l].Qty - take);
                        remaining -= take;
                    }
                    // Layers that are fully settled are dropped, so later receipts and the
                    // residual pass see only what is still open.
                    layers.RemoveAll(x => x.Qty <= 0m);
                }

                if (remaining > 0m)
                {
                    // Only the part left after settling open outflows enters the average. With 10
                    // on hand at 5, a receipt of 10 at 8 and 4 units open, 6 remain, so the
                    // average becomes (50 + 48) / 16 = 6.125.
                    average = qtyIn > 0m ? ((qtyIn * average) + (remaining * inRate)) / (qtyIn + remaining) : inRate;
                    qtyIn += remaining;
                }
                // A zero rate never overwrites the last inflow rate, so fallbacks keep the last
                // real price.
                if (inRate > 0m) lastInRate = inRate;

                unitCosts[i] = inRate;
            }
            else if (move.Qty > 0m)
            {
                // The stock on hand is floored at 0, so an outflow never takes stock that isn't
                // there. Anything beyond it becomes an open layer.
                var identified = Math.Min(move.Qty, Math.Max(qtyIn, 0m));
                values[i] += identified * average;
                qtyIn -= identified;
                if (move.Qty - identified > 0m)
                {
                    layers.Add((i, move.Qty - identified));
                    unsettledUnits[i] = move.Qty - identified;
                }
                // An outflow records the average as the last rate. The residual and later
                // fallbacks then see the rate stock was actually leaving at.
                if (average > 0m) lastInRate = average;
            }
            runningAverage[i] = average;
            runningQty[i] = qtyIn;
        }

        // Outflows still open at the end are priced at the last known rate, falling back to
        // the master cost.
        var residualRate = average > 0m ? average : lastInRate > 0m ? lastInRate : masterCost;
        var layerUnsettled = new decimal[n];
        foreach (var (index, qty) in layers)
        {
            values[index] += qty * residualRate;
            // The open quantity is recorded per outflow index so it can be reported as that
            // outflow's leftover.
            layerUnsettled[index] = qty;
        }

        for (int i = 0; i < n; i++)
        {
            var move = moves[i];
            // An outflow's unit cost blends every rate it was priced at. For 10 out with 6 taken
            // at 5 (30) and 4 settled at 8 (32), the unit cost is 62 / 10 = 6.2.
            decimal unitCost = move.Kind == ReplayKind.Out
                ? (move.Qty > 0m ? values[i] / move.Qty : 0m)
                : unitCosts[i];
            results[i] = new ReplayCost(move.Id, move.Kind, move.Qty, unitCost, layerUnsettled[i],
                unsettledUnits[i], runningAverage[i], runningQty[i]);
        }

        return results;
    }

    // docType rank for the same-date tiebreak: an opening stock (OST) comes first, then
    // receipts (GRN/PI/MFG), then sale returns, then everything else.
    private static int Rank(LedgerRow r) => r.DocType switch
    {
        "OST" => 0,
        "GRN" or "PI" or "MFG" => 1,
        "SR" => 2,
        _ => 3,
    };

    /// <summary>
    /// Orders rows by date, document rank and row version, and turns each row with a positive
    /// quantity into a <see cref="ReplayMove"/>.
    /// </summary>
    public static IReadOnlyList<(LedgerRow Row, ReplayMove Move)> Order(IEnumerable<LedgerRow> liveRows)
    {
        var rows = new List<(LedgerRow Row, ReplayMove Move)>();

        // Rows are ordered by date, then rank, then row version, so the replay order is fully
        // determined. Receipts on a date precede that date's outflows.
        foreach (var r in liveRows.OrderBy(x => x.DocDate).ThenBy(Rank).ThenBy(x => x.RowVersion))
        {
            // A row with both quantities set is treated as an inflow, and its QtyOut is ignored.
            bool isIn = r.QtyIn > 0m;
            decimal qty = isIn ? r.QtyIn : r.QtyOut;
            // Rows with no quantity in the chosen direction produce no move and get no cost.
            if (qty <= 0m) continue;

            // An inflow's rate is taken from its value movement when that is positive: a value of
            // 100 over 8 units gives 12.5. Otherwise the stored rate is used.
            decimal rate = isIn && r.ValueDelta > 0m ? r.ValueDelta / r.QtyIn : r.Rate;
            rows.Add((r, new ReplayMove(r.Id, KindOf(r.DocType, isIn), qty, rate)));
        }

        return rows;
    }

    public static ReplayKind KindOf(string docType, bool isIn) =>
        !isIn ? ReplayKind.Out : docType switch
        {
            "SR" => ReplayKind.Return,
            "STN" or "ADJ" or "RECON" => ReplayKind.AtAverageIn,
            _ => ReplayKind.Receipt,
        };

    /// <summary>
    /// Replays every item present in <paramref name="rows"/> once, grouping internally.
    /// <paramref name="masterCostByItem"/> supplies each item's own master cost; a missing
    /// entry is treated as 0.
    /// </summary>
    public static IReadOnlyDictionary<Guid, ReplayCost> ReplayItems(
        IEnumerable<LedgerRow> rows,
        IReadOnlyDictionary<Guid, decimal> masterCostByItem)
    {
        var byId = new Dictionary<Guid, ReplayCost>();

        foreach (var itemRows in LiveRows(rows).GroupBy(r => r.ItemId))
        {
            var ordered = Order(itemRows);
            // An item with no master cost gets 0, so its last-resort price is zero.
            var master = masterCostByItem.TryGetValue(itemRows.Key, out var m) ? m : 0m;
            var results = Replay(ordered.Select(o => o.Move).ToList(), master);
            // Results are keyed by ledger row id, so they can be looked up per row across all
            // items.
            foreach (var rc in results) byId[rc.Id] = rc;
        }

        return byId;
    }

    /// <summary>
    /// A line's summed units, cost and unsettled units, derived from the per-move replay result.
    /// </summary>
    public static IReadOnlyDictionary<Guid, LineCost> LineCosts(
        IReadOnlyList<LedgerRow> rows,
        IReadOnlyDictionary<Guid, ReplayCost> costs)
    {
        var byLine = new Dictionary<Guid, LineCost>();

        foreach (var r in LiveRows(rows))
        {
            // Rows without a document line, or without a replay result, add nothing to any line.
            if (r.DocLineId is not { } lid) continue;
            if (!costs.TryGetValue(r.Id, out var c)) continue;

            // When the line is not yet present, acc stays null and the sums start from 0.
            byLine.TryGetValue(lid, out var acc);
            byLine[lid] = new LineCost(
                (acc?.Units ?? 0m) + c.Qty,
                (acc?.Cost ?? 0m) + c.UnitCost * c.Qty,
                (acc?.UnsettledUnits ?? 0m) + c.UnsettledUnits);
        }

        return byLine;
    }

    /// <summary>
    /// A document line's total units and cost, with the units that were unsettled.
    /// </summary>
    public sealed record LineCost(decimal Units, decimal Cost, decimal UnsettledUnits)
    {
        /// <summary>
        /// A line with zero units reports 0 instead of dividing by zero.
        /// </summary>
        public decimal UnitCost => Units == 0m ? 0m : Cost / Units;
        public decimal UnsettledShare => Units == 0m ? 0m : UnsettledUnits / Units;
    }

    // Keeps non-reversal rows with a quantity whose row version is later than the latest
    // reversal on the same doc/item/warehouse, and adds the value of current rows that refer
    // to a line onto that line's inflow row.
    public static IReadOnlyList<LedgerRow> LiveRows(IEnumerable<LedgerRow> rows)
    {
        // Reversals and value-only rows are kept here even without a quantity. They are needed for
        // the reversal cut-off and for landed value.
        var all = rows.Where(r => r.QtyIn != 0m || r.QtyOut != 0m || r.IsReversal || r.ValueDelta != 0m).ToList();

        var lastReversal = new Dictionary<(Guid Doc, Guid Item, Guid Warehouse), long>();
        foreach (var r in all.Where(r => r.IsReversal))
        {
            var key = (r.DocId, r.ItemId, r.WarehouseId);
            // Only the highest reversal version per document, item and warehouse matters.
            if (!lastReversal.TryGetValue(key, out var v) || r.RowVersion > v) lastReversal[key] = r.RowVersion;
        }

        bool IsCurrent(LedgerRow r)
        {
            // A row is current only if it is not a reversal and is newer than the latest reversal
            // on its key. Rows at or before that version are dropped.
            return !r.IsReversal && (!lastReversal.TryGetValue((r.DocId, r.ItemId, r.WarehouseId), out var v) || r.RowVersion > v);
        }

        var live = all.Where(r => IsCurrent(r) && (r.QtyIn != 0m || r.QtyOut != 0m)).ToList();
        // Value landing on an earlier line is added to that line's inflow row.
        var landed = all.Where(r => IsCurrent(r) && r.RefLineId is not null).GroupBy(r => r.RefLineId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.ValueDelta));
        if (landed.Count == 0) return live;
        // Landed value is added only to inflow rows carrying the referenced line id. It raises the
        // value that the replay's inflow rate is derived from.
        return live.Select(r => r.QtyIn > 0m && r.DocLineId is { } dl && landed.TryGetValue(dl, out var extra) ? r with { ValueDelta = r.ValueDelta + extra } : r).ToList();
    }
}
