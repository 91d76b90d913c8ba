/*
 * Prices inward and outward stock moves against an in-memory ItemBalance, under either a moving
 * average or FIFO/LIFO cost layers. Each Apply method changes the balance, and the layer list when
 * it is given one, in place. It returns a StockMove holding the quantities, rate, value delta, the
 * balance after the move and a cost_layer json. LoadBalanceAsync and LoadLayersAsync read and lock
 * ledger rows inside the caller's transaction, so the balance and layers they return are meant to
 * be changed by the Apply methods in that same transaction. LoadLayersAsync rebuilds a warehouse's
 * queue by replaying the ledger. It reads back the SETTLE, LAYER-VALUE-ADJUST and provisional
 * markers that the Apply methods write into cost_layer.
 */
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// Moving-average and FIFO/LIFO costing and stock-move building. Math is kept in decimal; amounts and
/// rates are rounded to 4dp with MoneyMath.Round4.
/// </summary>
public sealed class CostingEngine
{
    /// <summary>
    /// Web defaults give camelCase names, so LayerSlice and LayerAdjustment records serialize as
    /// qty, rate, value and so on, matching the lowercase keys that the readers below look up.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Row read for balance computation; the query aliases the snake_case columns to these names.</summary>
    public sealed class ItemBalance
    {
        public decimal Qty;
        public decimal Value;
        public decimal Mavg;

        /// <summary>QC HOLD: while set, outward moves keep the carrying mAvg and inward moves accrue
        /// their rate only for the part that does not refill a deficit.</summary>
        public bool HoldOpen;

        /// <summary>QC HOLD: set once the hold status has been checked for this balance.</summary>
        public bool HoldChecked;
    }

    /// <summary>
    /// Reads the newest non-deleted row for the item across the whole company, ordered by posted_at
    /// and then row_version, and locks it with FOR UPDATE inside the caller's transaction. When
    /// there is no row, a zeroed balance is returned. HoldOpen is not selected, so it starts false.
    /// </summary>
    public async Task<ItemBalance> LoadBalanceAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid itemId, CancellationToken ct)
    {
        const string sql = """
            SELECT balance_qty AS Qty, balance_value AS Value, mavg_after AS Mavg
            FROM stock_ledger
            WHERE company_id = @CompanyId AND item_id = @ItemId AND NOT is_deleted
            ORDER BY posted_at DESC, row_version DESC
            LIMIT 1
            FOR UPDATE
            """;
        // A transaction-scoped advisory lock per item makes concurrent postings for the same
        // item serialize on the running balance, so a waiter reads the row the first one added.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext(@CompanyId::text), hashtext(@ItemId::text))",
            new { CompanyId = companyId, ItemId = itemId }, transaction: tx, cancellationToken: ct));
        var row = await conn.QuerySingleOrDefaultAsync<ItemBalance>(new CommandDefinition(sql, new { CompanyId = companyId, ItemId = itemId }, transaction: tx, cancellationToken: ct));
        return row ?? new ItemBalance();
    }

    /// <summary>
    /// Inward stock: rate = value / qty (the inward value is the item unit cost for the quantity),
    /// mAvg = balance value / balance qty after the move.
    /// </summary>
    public StockMove ApplyIn(ItemBalance b, decimal qty, decimal inValue)
    {
        if (qty <= 0) throw new TalroriaPostingException("BAD_QTY", $"IN movement requires positive qty, got {qty}.");
        var value = MoneyMath.Round4(inValue);
        // The rate is derived from the already rounded value, so Rate × qty reproduces ValueDelta:
        // 10 units worth 50 give a rate of 5.
        var rate = MoneyMath.Round4(value / qty);
        // The pre-move quantity and average are captured before the balance is changed, because
        // the hold branch weights them.
        var prevQty = b.Qty;
        var prevMavg = b.Mavg;
        b.Qty += qty;
        b.Value += value;
        // The hold branch runs only once the inward has made the balance positive. Otherwise the
        // else branch applies, even while on hold.
        if (b.HoldOpen && b.Qty > 0)
        {
            // QC HOLD accrual: the part of this inward that refills an earlier deficit adds no rate;
            // the previously covered stock keeps its mAvg and only the covered remainder of this
            // inward contributes its rate, weighted over the whole on-hand.
            var newUnc = Math.Max(0m, -prevQty);
            // When prevQty is negative, covered equals the new b.Qty. Otherwise it equals qty and
            // prevCovered equals prevQty. Either way the divisor is prevCovered + covered.
            // Example: prevQty −2, in 5 at 6 gives covered 3 and mAvg 18/3 = 6. Example: prevQty 4
            // at 5, in 6 at 6 gives (20 + 36)/10 = 5.6. b.Value is not used here.
            var prevCovered = Math.Max(0m, prevQty);
            var covered = qty - newUnc;
            var newMavg = prevCovered * prevMavg + covered * rate;
            b.Mavg = MoneyMath.Round4(newMavg / b.Qty);
        }
        else
        {
            // While the balance stays at or below zero, the old average is kept unless it is zero,
            // in which case this inward's rate seeds it. Example: Qty −5 with mAvg 0, in 3 at 7,
            // gives Qty −2 and mAvg 7.
            b.Mavg = b.Qty > 0 ? MoneyMath.Round4(b.Value / b.Qty) : (b.Mavg == 0m ? rate : b.Mavg);
        }
        return new StockMove(QtyIn: qty, QtyOut: 0m, Rate: rate, ValueDelta: value, BalanceQty: b.Qty, BalanceValue: b.Value, MavgAfter: b.Mavg, CostLayerJson: null);
    }

    /// <summary>
    /// Inward stock under FIFO/LIFO: the moving average stays maintained alongside the layer queue,
    /// and each inward pushes its own cost layer, recorded in the move's cost_layer json.
    /// </summary>
    public StockMove ApplyLayerIn(ItemBalance b, List<CostLayer> layers, decimal qty, decimal inValue)
    {
        var m = ApplyIn(b, qty, inValue);
        // The layer is pushed without a DocId, so AddLayer merges it only into a trailing layer
        // that has the same rate and no DocId.
        AddLayer(layers, qty, m.Rate);
        var json = JsonSerializer.Serialize(new { method = "LAYER-IN", added = new[] { new LayerSlice(qty, m.Rate, m.ValueDelta) } }, Json);
        return m with { CostLayerJson = json };
    }

    /// <summary>Outward stock: cost = qty * current mAvg; the quantity does not change the average.</summary>
    /// <remarks>While a QC hold is open the carrying mAvg is kept unchanged.</remarks>
    public StockMove ApplyOut(ItemBalance b, decimal qty)
    {
        if (qty <= 0) throw new TalroriaPostingException("BAD_QTY", $"OUT movement requires positive qty, got {qty}.");
        // The issue is priced at the current average. Example: Qty 10, Value 50, mAvg 5, out 4
        // gives a value of 20, leaving Qty 6, Value 30, mAvg 5.
        var rate = b.Mavg;
        var value = MoneyMath.Round4(qty * rate);
        b.Qty -= qty;
        b.Value -= value;
        // When the issue empties the stock or takes it negative, the issue rate stays as the
        // average instead of dividing by a non-positive quantity.
        b.Mavg = b.Qty > 0 ? (b.HoldOpen ? rate : MoneyMath.Round4(b.Value / b.Qty)) : rate;
        return new StockMove(QtyIn: 0m, QtyOut: qty, Rate: rate, ValueDelta: -value, BalanceQty: b.Qty, BalanceValue: b.Value, MavgAfter: b.Mavg, CostLayerJson: null);
    }

    /// <summary>
    /// Outward where the unit cost is computed by a criterion outside the running average.
    /// The per-unit rate is rounded to 4dp for ledger consistency, so the posted ValueDelta is
    /// qty*rounded(rate) and may differ from qty*exact rate by less than a cent; the unit rate is
    /// computed by the caller.
    /// </summary>
    public StockMove ApplyOutAtRate(ItemBalance b, decimal qty, decimal unitRate)
    {
        if (qty <= 0) throw new TalroriaPostingException("BAD_QTY", $"OUT movement requires positive qty, got {qty}.");
        var value = MoneyMath.Round4(qty * unitRate);
        // Rate is re-derived from the rounded value so that Rate × qty matches ValueDelta. For qty
        // 3 at 1.23456, the value is 3.7037 and the rate is 1.2346.
        var rate = MoneyMath.Round4(value / qty);
        // The average is captured before the balance moves. A hold, or a non-positive result,
        // keeps it unchanged; the issue's own rate never becomes the average.
        var mAvg = b.Mavg;
        b.Qty -= qty;
        b.Value -= value;
        b.Mavg = b.Qty > 0 ? (b.HoldOpen ? mAvg : MoneyMath.Round4(b.Value / b.Qty)) : mAvg;
        return new StockMove(QtyIn: 0m, QtyOut: qty, Rate: rate, ValueDelta: -value, BalanceQty: b.Qty, BalanceValue: b.Value, MavgAfter: b.Mavg, CostLayerJson: null);
    }

    /// <summary>
    /// PENDING-COST OUT: the covered part (on-hand) is issued at the carrying mAvg; the UNCOVERED
    /// deficit part is priced at the given provisional rate, so a deficit issue does not value at 0.
    /// When the balance ends negative, the mAvg takes the provisional rate. Returns the provisional
    /// slice so the caller can stamp the move's cost_layer.
    /// </summary>
    public StockMove ApplyOutProvisional(ItemBalance b, decimal qty, decimal provRate, out ProvisionalSlice slice)
    {
        if (qty <= 0) throw new TalroriaPostingException("BAD_QTY", $"OUT movement requires positive qty, got {qty}.");
        // Covered is capped by the stock on hand and is zero when the balance is already negative.
        // With Qty 3 and an issue of 5, covered is 3 and uncovered is 2.
        var covered = Math.Min(qty, Math.Max(0m, b.Qty));
        var uncovered = qty - covered;
        if (uncovered <= 0)
        {
            // fully covered — identical to the plain OUT
            slice = new ProvisionalSlice(qty, 0m, 0m, 0m);
            // The slice reports everything as covered with zero provisional value. The move's json
            // stays null, as it does for a plain OUT.
            return ApplyOut(b, qty);
        }

        var prov = MoneyMath.Round4(provRate);
        var coveredValue = MoneyMath.Round4(covered * b.Mavg);
        var uncoveredValue = MoneyMath.Round4(uncovered * prov);
        // Example: Qty 3, Value 15, mAvg 5, out 5 at provisional 6. Covered value is 15 and
        // uncovered value is 12, so value is 27 and the rate is 5.4. The balance becomes Qty −2,
        // Value −12, mAvg 6.
        var value = coveredValue + uncoveredValue;
        var rate = MoneyMath.Round4(value / qty);
        b.Qty -= qty;
        b.Value -= value;
        b.Mavg = b.Qty > 0 ? MoneyMath.Round4(b.Value / b.Qty) : prov;
        slice = new ProvisionalSlice(covered, uncovered, prov, uncoveredValue);
        return new StockMove(QtyIn: 0m, QtyOut: qty, Rate: rate, ValueDelta: -value, BalanceQty: b.Qty, BalanceValue: b.Value, MavgAfter: b.Mavg, CostLayerJson: ProvisionalJson(slice));
    }

    /// <summary>
    /// This json shape is what ProvisionalRate reads back during replay to price the uncovered part
    /// of the row.
    /// </summary>
    private static string ProvisionalJson(ProvisionalSlice s) =>
        JsonSerializer.Serialize(new { provisional = new { qty = s.Uncovered, rate = s.ProvRate, value = s.ProvValue } }, Json);

    /// <summary>
    /// PENDING-COST OUT under FIFO/LIFO (the layer-method counterpart of
    /// <see cref="ApplyOutProvisional"/>): the on-hand part is consumed from the cost queue at its
    /// layer rates; the UNCOVERED deficit part is priced at the given provisional rate. The cost_layer
    /// json records the consumed layers and the provisional part.
    /// </summary>
    public StockMove ApplyLayerOutProvisional(ItemBalance b, List<CostLayer> layers, decimal qty, string method,
        decimal provRate, out ProvisionalSlice slice)
    {
        if (qty <= 0) throw new TalroriaPostingException("BAD_QTY", $"OUT movement requires positive qty, got {qty}.");
        var method2 = method == "LIFO" ? "LIFO" : "FIFO";
        // Coverage is measured against the queue's positive layer quantity, not against b.Qty.
        var layerQty = layers.Where(l => l.Qty > 0).Sum(l => l.Qty);
        var covered = Math.Min(qty, layerQty);
        var uncovered = qty - covered;
        if (uncovered <= 0)
        {
            slice = new ProvisionalSlice(qty, 0m, 0m, 0m);
            // The fully covered case goes through the plain layer OUT, whose json has no
            // provisional key, so replay prices it at the row rate.
            return ApplyLayerOut(b, layers, qty, method2);
        }

        var prov = MoneyMath.Round4(provRate);
        // The provisional rate is passed as the fallback for any quantity that ConsumeLayers
        // cannot find in the queue. The slices' values are summed and rounded before the uncovered
        // value is added.
        var coveredSlices = covered > 0 ? ConsumeLayers(layers, covered, method2, prov) : new List<LayerSlice>();
        var uncoveredValue = MoneyMath.Round4(uncovered * prov);
        var value = MoneyMath.Round4(coveredSlices.Sum(x => x.Value)) + uncoveredValue;
        var rate = MoneyMath.Round4(value / qty);
        b.Qty -= qty;
        b.Value -= value;
        b.Mavg = b.Qty > 0 ? MoneyMath.Round4(b.Value / b.Qty) : prov;
        slice = new ProvisionalSlice(covered, uncovered, prov, uncoveredValue);
        var json = JsonSerializer.Serialize(new
        {
            method = method2,
            consumed = coveredSlices,
            provisional = new { qty = uncovered, rate = prov, value = uncoveredValue },
        }, Json);
        return new StockMove(QtyIn: 0m, QtyOut: qty, Rate: rate, ValueDelta: -value, BalanceQty: b.Qty, BalanceValue: b.Value, MavgAfter: b.Mavg, CostLayerJson: json);
    }

    /// <summary>
    /// Deferred value settlement: a pure value move with qty=0. The running mAvg is re-based on the
    /// new balance when stock is on hand; the move carries a SETTLE marker.
    /// </summary>
    public StockMove ApplySettlement(ItemBalance b, decimal delta, decimal qty, decimal actualRate, Guid receiptDocId)
    {
        // The sign is inverted: a delta of −12 raises the balance value by 12. The average is
        // rebased only while stock is on hand; otherwise it is left as it was.
        var value = MoneyMath.Round4(-delta);
        if (value == 0m) throw new TalroriaPostingException("BAD_VALUE", "A settlement with no value change needs no stock row.");
        b.Value += value;
        if (b.Qty > 0) b.Mavg = MoneyMath.Round4(b.Value / b.Qty);
        // The qty, actualRate and receiptDocId values go only into the marker. With deficit
        // tracking, the replay reads them to take units for this receipt out of the absorbed pool.
        var json = JsonSerializer.Serialize(new { method = "SETTLE", qty = qty, rate = actualRate, receiptDocId = receiptDocId }, Json);
        return new StockMove(QtyIn: 0m, QtyOut: 0m, Rate: 0m, ValueDelta: value, BalanceQty: b.Qty, BalanceValue: b.Value, MavgAfter: b.Mavg, CostLayerJson: json);
    }

    /// <summary>Reversal of a deferred value settlement: a pure value move with qty=0 that echoes the
    /// SETTLE marker, so the layer playback treats it like its settlement twin.</summary>
    public StockMove ApplySettlementReversal(ItemBalance b, decimal netValue, decimal qty, decimal actualRate,
        Guid receiptDocId)
    {
        // As with a settlement, a negative netValue raises the balance value.
        var value = MoneyMath.Round4(-netValue);
        if (value == 0m) throw new TalroriaPostingException("BAD_VALUE", "A settlement reversal with no value change needs no stock row.");
        b.Value += value;
        if (b.Qty > 0) b.Mavg = MoneyMath.Round4(b.Value / b.Qty);
        // The json is identical to the settlement's. LoadLayersAsync tells the two apart only by
        // the row's is_reversal flag: a reversal adds the units to the absorbed pool, and a
        // settlement removes them.
        var json = JsonSerializer.Serialize(new
        {
            method = "SETTLE",
            qty = qty,
            rate = actualRate,
            receiptDocId = receiptDocId,
        }, Json);
        return new StockMove(QtyIn: 0m, QtyOut: 0m, Rate: 0m, ValueDelta: value, BalanceQty: b.Qty, BalanceValue: b.Value, MavgAfter: b.Mavg, CostLayerJson: json);
    }

    /// <summary>Value share of one chunk of a move's settle target.
    /// <c>before</c> = qty already processed, <c>take</c> = this chunk's qty, <c>allocatedSoFar</c> =
    /// the value shares the earlier chunks got; the last chunk absorbs the 4dp remainder so the value
    /// shares sum exactly to the target.</summary>
    public static decimal ChunkValue(decimal total, decimal qty, decimal before, decimal take, decimal allocatedSoFar)
    {
        if (qty <= 0) return 0m;
        // A chunk's share is the rounded cumulative target minus what earlier chunks already got.
        // Example: total 10, qty 3, chunks of 1 give 3.3333, then 6.6667 − 3.3333 = 3.3334, then
        // 10 − 6.6667 = 3.3333, which sums to exactly 10. A qty of zero or less yields 0.
        return before + take >= qty ? total - allocatedSoFar : MoneyMath.Round4(total * (before + take) / qty) - allocatedSoFar;
    }

    /// <summary>Valuation correction with quantity unchanged (explicit total value rather than
    /// qty × rate). Positive delta increases value; negative decreases it. The running mAvg is
    /// rebased from the new value.</summary>
    public StockMove ApplyValueAdjustment(ItemBalance b, decimal valueDelta)
    {
        var value = MoneyMath.Round4(valueDelta);
        if (value == 0m) throw new TalroriaPostingException("BAD_VALUE", "Value adjustment cannot be zero.");
        // Rate is the per-unit change of the correction. With no stock on hand it is 0, and the
        // value still moves while the average stays as it was.
        var rate = b.Qty > 0 ? MoneyMath.Round4(value / b.Qty) : 0m;
        b.Value += value;
        if (b.Qty > 0) b.Mavg = MoneyMath.Round4(b.Value / b.Qty);
        var json = JsonSerializer.Serialize(new { method = "VALUE-ADJUST", value = value }, Json);
        return new StockMove(QtyIn: 0m, QtyOut: 0m, Rate: rate, ValueDelta: value, BalanceQty: b.Qty, BalanceValue: b.Value, MavgAfter: b.Mavg, CostLayerJson: json);
    }

    /// <summary>Queue-aware version of <see cref="ApplyValueAdjustment"/>: the value is spread over the
    /// FIFO/LIFO layers by their value and their rates are restated, so the layer queue and the
    /// stock-ledger balance do not split.</summary>
    public StockMove ApplyLayerValueAdjustment(ItemBalance b, List<CostLayer> layers, decimal valueDelta)
    {
        var value = MoneyMath.Round4(valueDelta);
        if (value == 0m) throw new TalroriaPostingException("BAD_VALUE", "Value adjustment cannot be zero.");
        // The layers are restated first. When the queue has no positive layer value, the helper
        // changes nothing and returns an empty list, yet the balance below still takes the full
        // value.
        var adjustments = ApplyLayerValueAdjustment(layers, value);
        var rate = b.Qty > 0 ? MoneyMath.Round4(value / b.Qty) : 0m;
        b.Value += value;
        if (b.Qty > 0) b.Mavg = MoneyMath.Round4(b.Value / b.Qty);
        // During replay, TryReadLayerValueAdjust recognises this marker and reapplies the same
        // value to the rebuilt queue at this row's point in the order.
        var json = JsonSerializer.Serialize(new { method = "LAYER-VALUE-ADJUST", value = value, adjusted = adjustments }, Json);
        return new StockMove(QtyIn: 0m, QtyOut: 0m, Rate: rate, ValueDelta: value, BalanceQty: b.Qty, BalanceValue: b.Value, MavgAfter: b.Mavg, CostLayerJson: json);
    }

    /// <summary>
    /// Outward under FIFO/LIFO: consume the cost layer queue oldest-first (FIFO) or newest-first (LIFO);
    /// any shortfall past the queue (or an empty queue) is priced at the running mAvg. The moving
    /// average stays maintained alongside.
    /// </summary>
    public StockMove ApplyLayerOut(ItemBalance b, List<CostLayer> layers, decimal qty, string method)
    {
        if (qty <= 0) throw new TalroriaPostingException("BAD_QTY", $"OUT movement requires positive qty, got {qty}.");
        var method2 = method == "LIFO" ? "LIFO" : "FIFO";
        // Any quantity beyond the queue is priced at the current average. The layer list passed in
        // is consumed in place.
        var consumed = ConsumeLayers(layers, qty, method2, b.Mavg);
        var value = MoneyMath.Round4(consumed.Sum(x => x.Value));
        var rate = MoneyMath.Round4(value / qty);
        b.Qty -= qty;
        b.Value -= value;
        // When the stock runs out, the average takes this blended layer rate.
        b.Mavg = b.Qty > 0 ? MoneyMath.Round4(b.Value / b.Qty) : rate;
        var json = JsonSerializer.Serialize(new { method = method2, consumed = consumed }, Json);
        return new StockMove(QtyIn: 0m, QtyOut: qty, Rate: rate, ValueDelta: -value, BalanceQty: b.Qty, BalanceValue: b.Value, MavgAfter: b.Mavg, CostLayerJson: json);
    }

    /// <summary>
    /// Reversal of an existing move: the net quantity and value of the original are taken back, and
    /// the average is recomputed from the restored value/qty when stock is on hand.
    /// </summary>
    public StockMove ApplyReversal(ItemBalance b, decimal netQty, decimal netValue)
    {
        // netQty and netValue are the original move's net effect. Reversing an issue of 4 at 5
        // (netQty −4, netValue −20) gives rate 5, adds 4 units and 20 value, and records QtyIn 4.
        var rate = netQty != 0m ? MoneyMath.Round4(Math.Abs(netValue / netQty)) : 0m;
        b.Qty -= netQty;
        b.Value -= netValue;
        b.Mavg = b.Qty > 0 ? MoneyMath.Round4(b.Value / b.Qty) : b.Mavg;
        // The move is recorded as QtyIn = −netQty. A reversed outward therefore shows positive
        // QtyIn, which replay restores from consumedByDoc. A reversed inward shows negative QtyIn,
        // which replay removes from the layers.
        return new StockMove(QtyIn: -netQty, QtyOut: 0m, Rate: rate, ValueDelta: -netValue, BalanceQty: b.Qty, BalanceValue: b.Value, MavgAfter: b.Mavg, CostLayerJson: null);
    }

    /// <summary>One cost layer in the FIFO/LIFO queue: a quantity carried at its unit rate, with the
    /// originating inward's document id (null for layers without one) so a cancelled/edited
    /// inward's layer can be removed by identity.</summary>
    public sealed class CostLayer
    {
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        /// <summary>
        /// Only layers added from replayed inward rows carry a DocId. Layers from ApplyLayerIn,
        /// restored layers and value-adjusted layers keep null or lose it.
        /// </summary>
        public Guid? DocId { get; set; }
    }

    /// <summary>Split of a provisional outward between the covered part and the uncovered deficit,
    /// with the provisional rate and value of the deficit.</summary>
    public readonly record struct ProvisionalSlice(decimal Covered, decimal Uncovered, decimal ProvRate, decimal ProvValue);

    /// <summary>Rebuilds the FIFO/LIFO layer queue of an item in a warehouse by replaying its stock
    /// ledger in posting order. <paramref name="trackDeficit"/> switches the replay to negative-stock
    /// aware processing: inwards first fill the deficit left by earlier uncovered outwards, outwards
    /// price their uncovered part at their recorded provisional rate, and SETTLE markers feed and drain
    /// the absorbed-units pool. Pure projection — nothing is persisted.</summary>
    public async Task<List<CostLayer>> LoadLayersAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid itemId, Guid warehouseId, string method, CancellationToken ct, bool trackDeficit = false)
    {
        // Rows are scoped to one warehouse and replayed in posting order, with row_version as the
        // tie-break. Every row is locked for the rest of the transaction.
        const string sql = """
            SELECT qty_in AS QtyIn, qty_out AS QtyOut, rate AS Rate, value_delta AS ValueDelta,
                   cost_layer::text AS CostLayerJson, is_reversal AS IsReversal, doc_id AS DocId
            FROM stock_ledger
            WHERE company_id = @CompanyId AND item_id = @ItemId AND warehouse_id = @WarehouseId
              AND NOT is_deleted
            ORDER BY posted_at, row_version
            FOR UPDATE
            """;
        var moves = await conn.QueryAsync<LayerLedgerRow>(new CommandDefinition(sql, new { CompanyId = companyId, ItemId = itemId, WarehouseId = warehouseId }, transaction: tx, cancellationToken: ct));
        var layers = new List<CostLayer>();
        var m = method == "LIFO" ? "LIFO" : "FIFO";
        // Slices consumed by each outward document, in consumption order, so that a later reversal
        // can put back exactly what that document took.
        var consumedByDoc = new Dictionary<Guid, List<TrackedSlice>>();
        // Units issued with no layer behind them. Later inwards refill this before they add any
        // layer.
        decimal deficit = 0m;
        // Units that settlement reversals return, held per receipt at their rate for uncovered
        // slices to draw on when they are restored.
        var absorbedPool = new List<AbsorbedUnits>();
        foreach (var row in moves)
        {
            // Without tracking, SETTLE rows fall through to the ordinary branches. Because they
            // carry no quantity, only the value-adjust check runs, and it finds no match.
            if (trackDeficit && TryReadSettle(row.CostLayerJson, out var settleQty, out var settleRate, out var settleDocId))
            {
                // A SETTLE row moves no layer: a reversal adds its units to the absorbed pool,
                // a settlement takes them from the pool.
                if (row.IsReversal)
                {
                    absorbedPool.Add(new AbsorbedUnits(settleDocId, settleQty, settleRate));
                    continue;
                }
                TakeFromPool(absorbedPool, settleDocId, settleQty);
                continue;
            }
            // DeficitState's lambdas capture the local deficit, so RestoreConsumed can lower it in
            // place.
            if (row.QtyIn > 0 && row.IsReversal)
                RestoreConsumed(layers, consumedByDoc, row.DocId, row.QtyIn, RowRate(row), m, trackDeficit ? new DeficitState(() => deficit, v => deficit = v, absorbedPool) : null);
            else if (row.QtyIn > 0)
            {
                // An IN first settles the queue's deficit; only the surplus adds a layer.
                var remaining = row.QtyIn;
                // Example: a deficit of 3 and an inward of 5 leave a deficit of 0 and add a layer
                // of 2 tagged with the row's DocId. RemoveFromLayers later matches that tag first.
                var fill = Math.Min(deficit, remaining);
                deficit -= fill;
                remaining -= fill;
                if (remaining > 0) AddLayer(layers, remaining, RowRate(row), row.DocId);
            }
            else if (row.QtyIn < 0)
            {
                // A reversed inward removes its units from the queue. What cannot be found becomes
                // deficit, and pool entries for that receipt are dropped.
                deficit += RemoveFromLayers(layers, -row.QtyIn, RowRate(row), row.DocId);
                if (trackDeficit) absorbedPool.RemoveAll(x => x.ReceiptDocId == row.DocId);
            }

            if (row.QtyOut > 0)
            {
                // With tracking, a shortfall is priced at the row's recorded provisional rate, or
                // at its row rate when it has none. Without tracking, the row rate is always used.
                var slices = ConsumeLayersTracked(layers, row.QtyOut, m, trackDeficit ? ProvisionalRate(row.CostLayerJson) ?? RowRate(row) : RowRate(row));
                if (trackDeficit)
                {
                    // Only with tracking do uncovered units add to the deficit. Otherwise the
                    // deficit grows only from unmatched inward reversals.
                    deficit += slices.Where(x => x.Uncovered).Sum(x => x.Qty);
                }
                if (!consumedByDoc.TryGetValue(row.DocId, out var bucket)) consumedByDoc[row.DocId] = bucket = new List<TrackedSlice>();
                bucket.AddRange(slices);
            }

            // A layer value adjustment restates the rates of the layers left in the queue.
            if (TryReadLayerValueAdjust(row.CostLayerJson, out var vadjValue))
                ApplyLayerValueAdjustment(layers, vadjValue);
        }
        return layers;
    }

    /// <summary>A row's cost rate: the stored rate, else the derivation from value/qty.</summary>
    private static decimal RowRate(LayerLedgerRow row)
        => row.Rate != 0m ? row.Rate : row.QtyIn != 0m ? MoneyMath.Round4(Math.Abs(row.ValueDelta / row.QtyIn)) : 0m;

    /// <summary>
    /// A reversal of a consuming move restores the slices consumed under its doc_id to the queue,
    /// newest first, at the consumed rate. With deficit tracking, an uncovered slice first nets the
    /// deficit, then draws from the absorbed pool at its rates, and any rest keeps the slice's rate.
    /// An unmatched remainder returns at the fallback rate. Under LIFO the slices are appended to the
    /// queue; under FIFO they are put in front.
    /// </summary>
    private static void RestoreConsumed(List<CostLayer> layers, Dictionary<Guid, List<TrackedSlice>> consumedByDoc, Guid docId, decimal qty, decimal fallbackRate, string method,
        DeficitState? deficitState = null)
    {
        var slices = new List<TrackedSlice>();
        var remaining = qty;
        if (consumedByDoc.TryGetValue(docId, out var bucket))
        {
            // Walks the document's slices from the newest, trimming or removing them from the
            // bucket so that a second reversal cannot restore them again. Inserting at index 0
            // leaves the list ordered oldest-consumed first.
            for (var i = bucket.Count - 1; i >= 0 && remaining > 0; i--)
            {
                var take = Math.Min(bucket[i].Qty, remaining);
                var slice = bucket[i];
                remaining -= take;
                if (take >= bucket[i].Qty) bucket.RemoveAt(i);
                else bucket[i] = bucket[i] with { Qty = bucket[i].Qty - take };
                if (deficitState != null && slice.Uncovered)
                {
                    // The restored part of an uncovered slice first reduces the deficit; the rest is
                    // taken from the absorbed pool, and what the pool does not cover keeps the
                    // slice's own rate.
                    var deficit = deficitState.Get();
                    // Example: an uncovered slice of 3, a deficit of 1 and a pool holding 1 at
                    // 5.5. The deficit drops to 0, 1 unit is restored at 5.5, and 1 unit at the
                    // slice's rate. The deficit part adds no layer.
                    var reduce = Math.Min(deficit, take);
                    deficitState.Set(deficit - reduce);
                    var absorb = take - reduce;
                    for (var p = deficitState.Pool.Count - 1; p >= 0 && absorb > 0; p--)
                    {
                        var pooled = Math.Min(deficitState.Pool[p].Qty, absorb);
                        slices.Insert(0, new TrackedSlice(pooled, deficitState.Pool[p].Rate));
                        absorb -= pooled;
                        if (pooled >= deficitState.Pool[p].Qty) deficitState.Pool.RemoveAt(p);
                        else deficitState.Pool[p] = deficitState.Pool[p] with { Qty = deficitState.Pool[p].Qty - pooled };
                    }
                    if (absorb > 0) slices.Insert(0, new TrackedSlice(absorb, slice.Rate));
                }
                else slices.Insert(0, new TrackedSlice(take, slice.Rate, false));
            }
        }
        // Quantity with no recorded consumption under this document comes back at the row's own
        // rate.
        if (remaining > 0) slices.Insert(0, new TrackedSlice(remaining, MoneyMath.Round4(fallbackRate), false));
        // Under LIFO the list is appended in reverse, so the first-consumed slice ends on top of
        // the stack. Under FIFO it is inserted in order at the front. In both cases the restored
        // layers carry no DocId.
        if (method == "LIFO")
            foreach (var r in slices.AsEnumerable().Reverse()) AddLayer(layers, r.Qty, r.Rate);
        else
            layers.InsertRange(0, slices.Select(r => new CostLayer { Qty = r.Qty, Rate = MoneyMath.Round4(r.Rate) }));
    }

    /// <summary>Remove up to <paramref name="qty"/> from the queue, newest first: layers of the same
    /// document first, then layers at the inward's rate, then any layers. Returns the unmatched
    /// remainder for the caller's deficit.</summary>
    private static decimal RemoveFromLayers(List<CostLayer> layers, decimal qty, decimal rate, Guid docId)
    {
        var r2 = MoneyMath.Round4(rate);
        var remaining = qty;
        // Three passes, each walking from the newest layer. Example: remove 5 with a same-document
        // layer of 3, a same-rate layer of 1 and another layer of 4. This takes 3, then 1, then 1,
        // and leaves 3 in the last layer.
        for (var pass = 0; pass < 3 && remaining > 0; pass++)
            for (var i = layers.Count - 1; i >= 0 && remaining > 0; i--)
            {
                if (pass == 0 && layers[i].DocId != docId) continue; // exact origin first
                if (pass == 1 && layers[i].Rate != r2) continue; // then matching rate
                var take = Math.Min(layers[i].Qty, remaining);
                layers[i].Qty -= take;
                remaining -= take;
                if (layers[i].Qty <= 0) layers.RemoveAt(i);
            }
        return remaining;
    }

    private static void AddLayer(List<CostLayer> layers, decimal qty, decimal rate, Guid? docId = null)
    {
        // Zero or negative quantities add nothing. Rates are rounded so that merge comparisons and
        // later rate matching use the same precision.
        if (qty <= 0) return;
        var r = MoneyMath.Round4(rate);
        // Only the last layer can merge, and only when both rate and DocId match. Otherwise the
        // queue order would change.
        if (layers.Count > 0 && layers[^1].Rate == r && layers[^1].DocId == docId) layers[^1].Qty += qty;
        else layers.Add(new CostLayer { Qty = qty, Rate = r, DocId = docId });
    }

    /// <summary>
    /// Dapper fills this positional record through its constructor, matching the aliased column
    /// names to the parameter names.
    /// </summary>
    private sealed record LayerLedgerRow(decimal QtyIn, decimal QtyOut, decimal Rate, decimal ValueDelta, string? CostLayerJson, bool IsReversal, Guid DocId);

    /// <summary>A layer slice taken during consumption: <paramref name="Uncovered"/> marks the
    /// negative-stock portion priced at the fallback rate by <see cref="ConsumeLayersCore"/>.</summary>
    private sealed record TrackedSlice(decimal Qty, decimal Rate, bool Uncovered = false);
    /// <summary>
    /// The common output of ConsumeLayersCore, projected either to LayerSlice for json or to
    /// TrackedSlice for replay.
    /// </summary>
    private sealed record CoreSlice(decimal Qty, decimal Rate, decimal Value, bool Uncovered);

    /// <summary>Units held in the absorbed pool for one source receipt at their rate.</summary>
    private sealed record AbsorbedUnits(Guid ReceiptDocId, decimal Qty, decimal Rate);

    /// <summary>Deficit-tracking hooks threaded through <see cref="RestoreConsumed"/>: read and write
    /// access to the replay's deficit and the absorbed-units pool.</summary>
    private sealed class DeficitState(Func<decimal> get, Action<decimal> set, List<AbsorbedUnits> pool)
    {
        public Func<decimal> Get { get; } = get;
        public Action<decimal> Set { get; } = set;
        public List<AbsorbedUnits> Pool { get; } = pool;
    }

    /// <summary>
    /// Take up to <paramref name="qty"/> units of the receipt from the absorbed pool, newest first.
    /// Units not found in the pool are ignored.
    /// </summary>
    private static void TakeFromPool(List<AbsorbedUnits> pool, Guid receiptDocId, decimal qty)
    {
        // Only entries for the same receipt are reduced, newest first. A settlement larger than
        // what the pool holds leaves the pool unchanged for the excess.
        var remaining = qty;
        for (var i = pool.Count - 1; i >= 0 && remaining > 0; i--)
        {
            if (pool[i].ReceiptDocId != receiptDocId) continue;
            var take = Math.Min(pool[i].Qty, remaining);
            remaining -= take;
            if (take >= pool[i].Qty) pool.RemoveAt(i);
            else pool[i] = pool[i] with { Qty = pool[i].Qty - take };
        }
    }

    /// <summary>Parse the SETTLE marker stamped on settlement rows
    /// (<c>{"method":"SETTLE","qty":..,"rate":..,"receiptDocId":..}</c>).</summary>
    private static bool TryReadSettle(string? costLayerJson, out decimal qty, out decimal rate, out Guid receiptDocId)
    {
        qty = 0m;
        rate = 0m;
        receiptDocId = Guid.Empty;
        // A cheap substring check skips parsing on most rows. Parsing then confirms that method is
        // exactly SETTLE.
        if (string.IsNullOrWhiteSpace(costLayerJson) || !costLayerJson.Contains("SETTLE", StringComparison.Ordinal)) return false;
        try
        {
            using var doc = JsonDocument.Parse(costLayerJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("method", out var m) || m.GetString() != "SETTLE") return false;
            // A missing key, a wrong value kind or a malformed Guid throws one of the caught
            // exceptions. The method then returns false, and the row is replayed as an ordinary
            // move.
            qty = root.GetProperty("qty").GetDecimal();
            rate = root.GetProperty("rate").GetDecimal();
            receiptDocId = root.GetProperty("receiptDocId").GetGuid();
            return true;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    private static bool TryReadLayerValueAdjust(string? costLayerJson, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(costLayerJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(costLayerJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("method", out var method) || !string.Equals(method.GetString(), "LAYER-VALUE-ADJUST", StringComparison.Ordinal)) return false;
            if (!root.TryGetProperty("value", out var valueElement)) return false;
            value = valueElement.GetDecimal();
            // A zero value reports false, so the replay leaves the layer rates untouched.
            return value != 0m;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>Read the provisional rate from a PENDING-COST OUT's cost_layer json
    /// (<see cref="ApplyOutProvisional"/>, <see cref="ApplyLayerOutProvisional"/>); null when the
    /// row carries none.</summary>
    private static decimal? ProvisionalRate(string? costLayerJson)
    {
        // Json from LAYER-IN, SETTLE and plain layer outs has no provisional key, so the caller
        // falls back to the row rate.
        if (string.IsNullOrWhiteSpace(costLayerJson) || !costLayerJson.Contains("provisional", StringComparison.Ordinal)) return null;
        try
        {
            using var doc = JsonDocument.Parse(costLayerJson);
            return doc.RootElement.TryGetProperty("provisional", out var prov) && prov.TryGetProperty("rate", out var rate)
                ? rate.GetDecimal()
                : (decimal?)null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private static List<LayerSlice> ConsumeLayers(List<CostLayer> layers, decimal qty, string method, decimal fallbackRate)
        => ConsumeLayersCore(layers, qty, method, fallbackRate).Select(x => new LayerSlice(x.Qty, x.Rate, x.Value)).ToList();

    private static List<TrackedSlice> ConsumeLayersTracked(List<CostLayer> layers, decimal qty, string method, decimal fallbackRate)
        => ConsumeLayersCore(layers, qty, method, fallbackRate).Select(x => new TrackedSlice(x.Qty, x.Rate, x.Uncovered)).ToList();

    /// <summary>Consumes the queue from the front (FIFO) or the back (LIFO); a shortfall past the queue
    /// (or an empty queue) is priced at the fallback rate and marked uncovered.</summary>
    private static List<CoreSlice> ConsumeLayersCore(List<CostLayer> layers, decimal qty, string method, decimal fallbackRate)
    {
        var remaining = qty;
        var slices = new List<CoreSlice>();
        while (remaining > 0 && layers.Count > 0)
        {
            // Each pass takes from the front under FIFO or from the back under LIFO, and changes
            // the shared CostLayer objects in place.
            var index = method == "LIFO" ? layers.Count - 1 : 0;
            var layer = layers[index];
            var take = Math.Min(layer.Qty, remaining);
            // Each slice is rounded separately. Callers round the sum again, so a multi-layer
            // issue can differ from qty × the blended rate in the last place.
            var value = MoneyMath.Round4(take * layer.Rate);
            slices.Add(new CoreSlice(take, layer.Rate, value, false));
            layer.Qty -= take;
            remaining -= take;
            if (layer.Qty <= 0) layers.RemoveAt(index);
        }
        if (remaining > 0)
        {
            // Quantity with no on-hand cost behind it.
            var rate = MoneyMath.Round4(fallbackRate);
            // Marked uncovered so that replay can count these units as deficit and later refill or
            // restore them.
            slices.Add(new CoreSlice(remaining, rate, MoneyMath.Round4(remaining * rate), true));
        }
        return slices;
    }

    private sealed record LayerSlice(decimal Qty, decimal Rate, decimal Value);
    private sealed record LayerAdjustment(decimal Qty, decimal BeforeRate, decimal Delta, decimal AfterRate);

    private static List<LayerAdjustment> ApplyLayerValueAdjustment(List<CostLayer> layers, decimal value)
    {
        var active = layers.Where(l => l.Qty > 0).ToList();
        if (active.Count == 0) return new List<LayerAdjustment>();
        // Layers are weighted by their rounded values. When there are no positive layers or their
        // total value is not positive, nothing changes.
        var totalValue = active.Sum(l => MoneyMath.Round4(l.Qty * l.Rate));
        if (totalValue <= 0m) return new List<LayerAdjustment>();
        var rows = new List<LayerAdjustment>();
        var allocated = 0m;
        for (var i = 0; i < active.Count; i++)
        {
            var layer = active[i];
            var before = layer.Rate;
            var layerValue = MoneyMath.Round4(layer.Qty * before);
            // The last layer takes the rounding remainder so the deltas sum to the value exactly.
            // Example: 10@5 and 10@3 with +8 give deltas 5 and 3, and rates 5.5 and 3.3.
            var delta = i == active.Count - 1 ? value - allocated : MoneyMath.Round4(value * layerValue / totalValue);
            allocated += delta;
            var after = MoneyMath.Round4((layerValue + delta) / layer.Qty);
            // The active list holds the same CostLayer references, so this restates the rate in
            // the caller's queue.
            layer.Rate = after;
            rows.Add(new LayerAdjustment(layer.Qty, before, delta, after));
        }
        return rows;
    }
}
