/*
 * Keeps a running per-item stock balance (quantity, value and moving average) and, optionally, a
 * list of cost layers, and applies in, out, value-adjustment and reversal movements to them. Each
 * Apply method changes the given ItemBalance and layer list in place and returns a StockMove
 * holding the deltas and the balance after the movement. LoadBalanceAsync and LoadLayersAsync read
 * state inside the caller's transaction under row locks, so the Apply methods then work on current
 * data. All money figures are rounded to four decimals through MoneyMath.Round4.
 */
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed class CostingEngine
{
    /// <summary>
    /// Web defaults write camelCase names, so LayerSlice and LayerAdjustment serialize as qty,
    /// rate, value and so on inside cost-layer JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // ─── Balance ──────────────────────────────────────────────────────────────
    public sealed class ItemBalance { public decimal Qty, Value, Mavg; }

    /// <summary>
    /// Quantity still on hand at one unit rate; it is mutable because consumption and value
    /// adjustments edit layers in place.
    /// </summary>
    public sealed class CostLayer
    {
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
    }

    public async Task<ItemBalance> LoadBalanceAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid itemId, CancellationToken ct)
    {
        // Takes the newest non-deleted row, with row_version breaking ties on posted_at, and locks
        // it for the rest of the transaction.
        const string sql = @"SELECT balance_qty AS Qty, balance_value AS Value, mavg_after AS Mavg
FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @ItemId AND NOT is_deleted
ORDER BY posted_at DESC, row_version DESC
LIMIT 1
FOR UPDATE";
        // A transaction-scoped advisory lock per item makes concurrent postings for the same
        // item serialize on the running balance, including when no ledger row exists yet.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext(@CompanyId::text), hashtext(@ItemId::text))",
            new { CompanyId = companyId, ItemId = itemId }, tx, cancellationToken: ct));
        var b = await conn.QuerySingleOrDefaultAsync<ItemBalance>(new CommandDefinition(
            sql, new { CompanyId = companyId, ItemId = itemId }, tx, cancellationToken: ct));
        // With no ledger row the balance starts at zero, so the first IN sets Mavg from its own
        // rate.
        return b ?? new ItemBalance();
    }

    // ─── Movement application ─────────────────────────────────────────────────
    public StockMove ApplyIn(ItemBalance b, decimal qty, decimal inValue)
    {
        if (qty <= 0) throw new TalroriaPostingException("BAD_QTY", $"IN movement requires positive qty, got {qty}.");
        var v = MoneyMath.Round4(inValue);
        var rate = MoneyMath.Round4(v / qty);
        b.Qty += qty; b.Value += v;
        // Example: Qty 10, Value 100 plus an IN of 5 worth 60 gives rate 12, then Qty 15, Value
        // 160, Mavg 10.6667. If Qty is still not positive, the old Mavg is kept, or the IN rate
        // when Mavg was zero.
        b.Mavg = b.Qty > 0 ? MoneyMath.Round4(b.Value / b.Qty) : (b.Mavg == 0 ? rate : b.Mavg);
        return new StockMove(qty, 0, rate, v, b.Qty, b.Value, b.Mavg);
    }

    public StockMove ApplyLayerIn(ItemBalance b, List<CostLayer> layers, decimal qty, decimal inValue)
    {
        // ApplyIn checks qty first, so no layer is added for a rejected movement; the layer takes
        // the rounded IN rate.
        var m = ApplyIn(b, qty, inValue);
        AddLayer(layers, qty, m.Rate);
        var layerJson = JsonSerializer.Serialize(new { method = "LAYER-IN",
            layers = new[] { new LayerSlice(qty, m.Rate, m.ValueDelta) } }, Json);
        return m with { CostLayerJson = layerJson };
    }

    public StockMove ApplyOut(ItemBalance b, decimal qty)
    {
        if (qty <= 0) throw new TalroriaPostingException("BAD_QTY", $"OUT movement requires positive qty, got {qty}.");
        // Example: from Qty 15, Value 160, Mavg 10.6667, an OUT of 5 costs 53.3335, leaving Qty
        // 10, Value 106.6665, Mavg 10.6667.
        var rate = b.Mavg;                       // rate before the OUT applies
        var v = MoneyMath.Round4(qty * rate);    // out-value from the balance Mavg, not the display rate
        b.Qty -= qty; b.Value -= v;
        // When stock reaches zero or below, Mavg stays at the pre-OUT rate rather than dividing by
        // a non-positive quantity.
        b.Mavg = b.Qty > 0 ? MoneyMath.Round4(b.Value / b.Qty) : rate;
        return new StockMove(0, qty, rate, -v, b.Qty, b.Value, b.Mavg);
    }

    public StockMove ApplyValueAdjustment(ItemBalance b, decimal valueDelta)
    {
        var v = MoneyMath.Round4(valueDelta);
        if (v == 0) throw new TalroriaPostingException("BAD_VALUE", "Value adjustment cannot be zero.");
        // Rate is the adjustment per unit on hand; with no stock it is 0, Value still moves and
        // Mavg stays as it was.
        var rate = b.Qty > 0 ? MoneyMath.Round4(v / b.Qty) : 0m;
        b.Value += v;
        if (b.Qty > 0) b.Mavg = MoneyMath.Round4(b.Value / b.Qty);
        var layerJson = JsonSerializer.Serialize(new { method = "VALUE-ADJUST", value = v }, Json);
        return new StockMove(0, 0, rate, v, b.Qty, b.Value, b.Mavg, CostLayerJson: layerJson);
    }

    public StockMove ApplyLayerValueAdjustment(ItemBalance b, List<CostLayer> layers, decimal valueDelta)
    {
        var v = MoneyMath.Round4(valueDelta);
        if (v == 0) throw new TalroriaPostingException("BAD_VALUE", "Value adjustment cannot be zero.");
        // Layers are re-rated first, and the per-layer results are stored in the JSON so
        // LoadLayersAsync can replay them later.
        var applied = ApplyLayerValueAdjustment(layers, v);
        var rate = b.Qty > 0 ? MoneyMath.Round4(v / b.Qty) : 0m;
        b.Value += v;
        if (b.Qty > 0) b.Mavg = MoneyMath.Round4(b.Value / b.Qty);
        var layerJson = JsonSerializer.Serialize(new
        {
            method = "LAYER-VALUE-ADJUST",
            value = v,
            adjustments = applied
        }, Json);
        return new StockMove(0, 0, rate, v, b.Qty, b.Value, b.Mavg, CostLayerJson: layerJson);
    }

    public StockMove ApplyLayerOut(ItemBalance b, List<CostLayer> layers, decimal qty, string method)
    {
        if (qty <= 0) throw new TalroriaPostingException("BAD_QTY", $"OUT movement requires positive qty, got {qty}.");
        // Any method other than "LIFO" is costed as FIFO.
        var m = method == "LIFO" ? "LIFO" : "FIFO";
        // Mavg prices any quantity beyond what the layers hold.
        var usedLayers = ConsumeLayers(layers, qty, m, b.Mavg);
        var v = MoneyMath.Round4(usedLayers.Sum(x => x.Value));
        // Example FIFO: layers 10@5 and 10@7, OUT 15 costs 50 + 35 = 85, so the blended rate is
        // 5.6667.
        var rate = MoneyMath.Round4(v / qty);
        b.Qty -= qty; b.Value -= v;
        b.Mavg = b.Qty > 0 ? MoneyMath.Round4(b.Value / b.Qty) : rate;
        var layerJson = JsonSerializer.Serialize(new { method = m, layers = usedLayers }, Json);
        return new StockMove(0, qty, rate, -v, b.Qty, b.Value, b.Mavg, CostLayerJson: layerJson);
    }

    // Reversal is additive: apply the negation of a prior movement.
    public StockMove ApplyReversal(ItemBalance b, decimal netQty, decimal netValue)
    {
        // Rate is a magnitude only. Reversing an IN of 5 worth 60 passes netQty 5 and netValue 60,
        // giving QtyIn -5, value -60 and rate 12.
        var rate = netQty != 0 ? MoneyMath.Round4(Math.Abs(netValue / netQty)) : 0;
        b.Qty -= netQty; b.Value -= netValue;
        b.Mavg = b.Qty > 0 ? MoneyMath.Round4(b.Value / b.Qty) : b.Mavg;
        // The negated quantity goes into QtyIn, so a reversed IN yields a negative QtyIn that
        // LoadLayersAsync replays as a consumption.
        return new StockMove(-netQty, 0, rate, -netValue, b.Qty, b.Value, b.Mavg);
    }

    private sealed record LayerLedgerRow(
        decimal QtyIn,
        decimal QtyOut,
        decimal Rate,
        decimal ValueDelta,
        string? CostLayerJson);

    public async Task<List<CostLayer>> LoadLayersAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid itemId, Guid warehouseId, string method, CancellationToken ct)
    {
        // Unlike the balance query this one is per warehouse, and it sorts ascending so rows
        // replay in posting order.
        const string sql = @"SELECT qty_in AS QtyIn, qty_out AS QtyOut, rate AS Rate, value_delta AS ValueDelta,
       cost_layer::text AS CostLayerJson
FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @ItemId AND warehouse_id = @WarehouseId
  AND NOT is_deleted
ORDER BY posted_at, row_version
FOR UPDATE";
        var rows = await conn.QueryAsync<LayerLedgerRow>(new CommandDefinition(
            sql, new { CompanyId = companyId, ItemId = itemId, WarehouseId = warehouseId }, tx, cancellationToken: ct));

        var layers = new List<CostLayer>();
        var m = method == "LIFO" ? "LIFO" : "FIFO";
        foreach (var row in rows)
        {
            // A positive QtyIn adds a layer and a negative QtyIn (a reversal) consumes one, using
            // the same FIFO/LIFO rule as outgoing rows.
            if (row.QtyIn > 0)
                AddLayer(layers, row.QtyIn, RowRate(row));
            else if (row.QtyIn < 0)
                ConsumeLayers(layers, -row.QtyIn, m, RowRate(row));
            if (row.QtyOut > 0)
                ConsumeLayers(layers, row.QtyOut, m, RowRate(row));
            // Only rows written by ApplyLayerValueAdjustment re-rate layers during replay; plain
            // VALUE-ADJUST rows leave them unchanged.
            if (TryReadLayerValueAdjust(row.CostLayerJson, out var valueAdjust))
                ApplyLayerValueAdjustment(layers, valueAdjust);
        }
        return layers;
    }

    /// <summary>
    /// Uses the stored rate when it is nonzero, else derives it from value over QtyIn, else 0.
    /// </summary>
    private static decimal RowRate(LayerLedgerRow row) =>
        row.Rate != 0 ? row.Rate :
        row.QtyIn != 0 ? MoneyMath.Round4(Math.Abs(row.ValueDelta / row.QtyIn)) :
        0;

    /// <summary>
    /// Non-positive quantities are ignored; a new quantity at the same rounded rate as the last
    /// layer is merged into it instead of opening a layer.
    /// </summary>
    private static void AddLayer(List<CostLayer> layers, decimal qty, decimal rate)
    {
        if (qty <= 0) return;
        var roundedRate = MoneyMath.Round4(rate);
        if (layers.Count > 0 && layers[^1].Rate == roundedRate)
            layers[^1].Qty += qty;
        else
            layers.Add(new CostLayer { Qty = qty, Rate = roundedRate });
    }

    private sealed record LayerSlice(decimal Qty, decimal Rate, decimal Value);

    private sealed record LayerAdjustment(decimal Qty, decimal BeforeRate, decimal Delta, decimal AfterRate);

    /// <summary>
    /// Spreads the value over layers with positive qty in proportion to their value. Example: 10@5
    /// (50) and 10@7 (70), total 120, adjustment 12 gives delta 5 and rate 5.5, then 7 and rate
    /// 7.7.
    /// </summary>
    private static List<LayerAdjustment> ApplyLayerValueAdjustment(List<CostLayer> layers, decimal value)
    {
        var active = layers.Where(l => l.Qty > 0).ToList();
        if (active.Count == 0)
            return [];
        var totalValue = active.Sum(l => MoneyMath.Round4(l.Qty * l.Rate));
        // With no positive total value nothing is re-rated and an empty list is returned, though
        // the caller still moves the balance.
        if (totalValue <= 0)
            return [];

        var applied = new List<LayerAdjustment>();
        var remaining = 0m;
        for (var i = 0; i < active.Count; i++)
        {
            var layer = active[i];
            var beforeRate = layer.Rate;
            var beforeValue = MoneyMath.Round4(layer.Qty * beforeRate);
            // The last layer takes whatever is left, so the deltas add up to exactly the
            // adjustment despite per-layer rounding.
            var delta = i == active.Count - 1 ? value - remaining : MoneyMath.Round4(value * beforeValue / totalValue);
            remaining += delta;
            var afterRate = MoneyMath.Round4((beforeValue + delta) / layer.Qty);
            layer.Rate = afterRate;
            applied.Add(new LayerAdjustment(layer.Qty, beforeRate, delta, afterRate));
        }

        return applied;
    }

    private static List<LayerSlice> ConsumeLayers(List<CostLayer> layers, decimal qty, string method, decimal fallbackRate)
    {
        var remaining = qty;
        var used = new List<LayerSlice>();
        while (remaining > 0 && layers.Count > 0)
        {
            // FIFO draws from the oldest layer at the front, LIFO from the newest at the back;
            // emptied layers are removed.
            var index = method == "LIFO" ? layers.Count - 1 : 0;
            var layer = layers[index];
            var take = Math.Min(layer.Qty, remaining);
            var value = MoneyMath.Round4(take * layer.Rate);
            used.Add(new LayerSlice(take, layer.Rate, value));
            layer.Qty -= take;
            remaining -= take;
            if (layer.Qty <= 0) layers.RemoveAt(index);
        }
        // A shortfall becomes an extra slice at the fallback rate that belongs to no layer.
        if (remaining > 0)
        {
            var rate = MoneyMath.Round4(fallbackRate);
            used.Add(new LayerSlice(remaining, rate, MoneyMath.Round4(remaining * rate)));
        }
        return used;
    }

    /// <summary>
    /// True only for LAYER-VALUE-ADJUST JSON that has a nonzero value; empty or malformed JSON
    /// counts as no adjustment.
    /// </summary>
    private static bool TryReadLayerValueAdjust(string? costLayerJson, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(costLayerJson))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(costLayerJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("method", out var method) || method.GetString() != "LAYER-VALUE-ADJUST")
                return false;
            if (!root.TryGetProperty("value", out var valueProp))
                return false;
            value = valueProp.GetDecimal();
            return value != 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
