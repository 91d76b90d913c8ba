/*
 * Spreads purchase charges received on a posting batch over the goods they cover, and manages
 * provisional sale costs. For each item and warehouse group, the charge is split three ways: a
 * provisional sold share is queued for the true-up ledger, the share on received qty no longer
 * held goes to COGS, and the rest revalues stock through a value adjustment. The COGS part is then
 * shared out over the group's allocations. Provisional-cost settings are read from a JSON setting
 * into a TrueUpCtx, which also caches per-item answers, group parents and ledger presence across
 * calls. Open provisional sale slices are matched oldest first against receipt lines to plan
 * settlement chunks.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

// Spread of a received charge onto the batch's goods: the share on goods
// still in stock lands on stock via the weighted average, the share on goods
// already sold goes straight to COGS.
public sealed partial class PostingEngine
{
    /// Spreads every received-charge group and splits the part that went to
    /// COGS back over that group's allocations.
    private async Task<(decimal, decimal)> ApplyReceivedChargesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, ChargePlan plan,
        List<(CalcLine, Guid, Guid, StockMove)> stockRows, Dictionary<Guid, decimal> costAtPost,
        Dictionary<Guid, CostingEngine.ItemBalance> balances,
        Dictionary<(Guid, Guid), List<CostingEngine.CostLayer>> layerCache,
        List<LandedPending> landedPending, CancellationToken ct)
    {
        // Every group's amount ends up in exactly one total: toCogs gets only the normal sold
        // share returned below, so the parked provisional share is counted under toStock.
        decimal toStock = 0m, toCogs = 0m;
        foreach (var g in plan.Received)
        {
            // A zero group produces no stock move, no pending true-up and no COGS split.
            if (g.Amount == 0m) continue;
            var cogsHere = await SpreadOnReceivedGoodsAsync(
                conn, tx, doc, g, stockRows, costAtPost, balances, layerCache,
                landedPending, ct);
            if (cogsHere != 0m)
            {
                // Only non-direct allocations of the same item and warehouse share the group's
                // COGS, each in proportion to its own Amount.
                var part = plan.Allocations
                    .Where(a => !a.Direct && a.ItemId == g.ItemId && a.WarehouseId == g.WarehouseId)
                    .ToList();
                var partTotal = part.Sum(a => a.Amount);
                decimal run = 0m;
                for (int i = 0; i < part.Count; i++)
                {
                    // The last allocation takes the remainder so the parts sum exactly to
                    // cogsHere. Example: cogsHere 10 over three equal allocations gives 3.3333,
                    // 3.3333 and 3.3334.
                    var part_ = i == part.Count - 1
                        ? cogsHere - run
                        : MoneyMath.Round4(cogsHere * part[i].Amount / partTotal);
                    part[i].CogsAmount = part_;
                    run += part_;
                }
            }
            toStock += g.Amount - cogsHere;
            toCogs += cogsHere;
        }
        return (toStock, toCogs);
    }

    /// One (item, warehouse) group's allocated amount spread onto that
    /// item's goods received on the batch. The provisional sold share is
    /// parked for the true-up ledger; of the rest, the share of the received
    /// qty no longer held goes to COGS and the remainder joins stock.
    /// Returns the amount that went to COGS.
    private async Task<decimal> SpreadOnReceivedGoodsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        ReceivedGroup g, List<(CalcLine, Guid, Guid, StockMove)> stockRows,
        Dictionary<Guid, decimal> costAtPost, Dictionary<Guid, CostingEngine.ItemBalance> balances,
        Dictionary<(Guid, Guid), List<CostingEngine.CostLayer>> layerCache,
        List<LandedPending> landedPending, CancellationToken ct, bool stampCost = true)
    {
        // Item1 is the provisional sold share's amount and Item4 its qty, which is taken off the
        // received qty below; a row is queued only when the amount is nonzero.
        var trueUp = await LandedSoldShareAsync(
            conn, tx, doc, g.StockLineIds, g.Amount, ct);
        if (trueUp.Item1 != 0m)
            landedPending.Add(new LandedPending(
                g.ItemId, g.WarehouseId, trueUp.Item2, trueUp.Item1, trueUp.Item3,
                trueUp.Item4));

        // The received qty: the net ledger rows of the receipt docs of these
        // lines, capped at the group's qty.
        var received = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            @"SELECT COALESCE(SUM(qty_in - qty_out), 0) FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @ItemId AND warehouse_id = @Wh AND NOT is_deleted
  AND doc_id IN (SELECT doc_id FROM doc_line WHERE id = ANY(@Lines))",
            new { doc.CompanyId, ItemId = g.ItemId, Wh = g.WarehouseId,
                  Lines = g.StockLineIds.ToArray() }, tx, cancellationToken: ct));
        // When the ledger shows no positive net receipt, the group's own qty is used instead.
        received = received <= 0m ? g.Qty : Math.Min(received, g.Qty);

        // Open qty is the received qty not already covered by the provisional sold share, never
        // below zero.
        var open = Math.Max(0m, received - trueUp.Item4);

        // The part of the open qty still held: the remaining layers of these
        // receipt docs for a layer method, else the warehouse's on-hand.
        decimal held;
        // The layer path is used only when the method keeps layers and the group knows its receipt
        // docs; otherwise warehouse on-hand stands in for what is still held.
        if (IsLayerCost(g.CostMethod) && g.StockDocIds.Count > 0)
        {
            var layers = await LayerBalanceAsync(layerCache, conn, tx,
                doc.CompanyId, g.ItemId, g.WarehouseId, g.CostMethod, ct, false);
            // Layers without a DocId are never counted, because they cannot be traced to these
            // receipts.
            held = layers.Where(x => x.DocId != null
                && g.StockDocIds.Contains(x.DocId.Value)).Sum(x => x.Qty);
        }
        else
        {
            var onHand = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT COALESCE(SUM(qty_in - qty_out), 0) FROM stock_ledger WHERE company_id = @CompanyId AND item_id = @ItemId AND warehouse_id = @Wh AND NOT is_deleted",
                new { doc.CompanyId, ItemId = g.ItemId, Wh = g.WarehouseId }, tx, cancellationToken: ct));
            held = Math.Min(open, Math.Max(0m, onHand));
        }
        // This clamps held to the range 0 to open for both branches, so soldQty below is also
        // between 0 and open.
        held = Math.Min(open, Math.Max(0m, held));
        var soldQty = open - held;

        // Example: Amount 100, provisional share 20 on 2 units, received 10, held 6. Then open is
        // 8, soldQty is 2, normalSold = Round4(100*2/10) = 20, and stockAmount is 60. When nothing
        // is held, the whole non-provisional remainder goes to COGS.
        var normalSold = soldQty <= 0m
            ? 0m
            : soldQty >= open
                ? g.Amount - trueUp.Item1
                : MoneyMath.Round4(g.Amount * soldQty / received);
        var stockAmount = g.Amount - trueUp.Item1 - normalSold;
        // Returning here means no value adjustment, no stock row and no cost stamp.
        if (stockAmount == 0m) return normalSold; // fully sold: nothing for stock

        // Balances and layers come from the shared caches, so several groups of one item in a
        // batch build on the same running state.
        var balance = await BalanceAsync(balances, conn, tx, doc.CompanyId, g.ItemId, ct);
        var move = await ApplyValueAdjustAsync(
            layerCache, conn, tx, doc.CompanyId, g.ItemId, g.WarehouseId, g.CostMethod,
            balance, stockAmount, ct);
        // The move is keyed to the group's anchor line, and the caller gets it through stockRows.
        stockRows.Add((g.Anchor, g.ItemId, g.WarehouseId, move));
        // When stampCost is false, the caller's costAtPost map keeps whatever cost it already had
        // for the anchor line.
        if (stampCost) costAtPost[g.Anchor.LineId] = move.MavgAfter;
        return normalSold;
    }

    // ---------- Provisional-cost detection + settings ----------

    /// Reads the provisionalCost block of the company's inventory.costing
    /// setting; a missing or malformed setting leaves the defaults.
    private static async Task<TrueUpCtx> LoadTrueUpCtxAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        // Any return before parsing completes hands back this context with its own defaults.
        var ctx = new TrueUpCtx();
        var raw = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            @"SELECT value::text FROM app_setting
WHERE company_id = @CompanyId AND key = 'inventory.costing' AND NOT is_deleted",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(raw)) return ctx;

        try
        {
            // Malformed JSON throws here, before any field is set, and the catch below then
            // returns the defaults.
            using var json = JsonDocument.Parse(raw);
            if (!json.RootElement.TryGetProperty("provisionalCost", out var pc)
                || pc.ValueKind != JsonValueKind.Object)
                return ctx;

            // String settings are trimmed and upper-cased, so " matched" reads as MATCHED; a
            // missing or non-string value takes the fallback.
            string Setting(string name, string fallback) =>
                pc.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString()!.Trim().ToUpperInvariant()
                    : fallback;

            // Only a JSON true enables; the string "true" or the number 1 leaves it false.
            ctx.Enabled = pc.TryGetProperty("enabled", out var enabled)
                && enabled.ValueKind == JsonValueKind.True;
            ctx.Source = Setting("source", "LAST_PURCHASE");
            ctx.Settle = Setting("settle", "AUTO");
            ctx.Basis = Setting("basis", "MATCHED");
            ctx.RequireConfirm = pc.TryGetProperty("requireConfirm", out var confirm)
                && confirm.ValueKind == JsonValueKind.True;

            if (pc.TryGetProperty("autoSettle", out var auto) && auto.ValueKind == JsonValueKind.Object)
            {
                ctx.AutoEnabled = auto.TryGetProperty("enabled", out var autoEnabled)
                    && autoEnabled.ValueKind == JsonValueKind.True;
                // The time must match hh:mm exactly, such as "02:30"; anything else leaves
                // AutoTime at its default.
                if (auto.TryGetProperty("time", out var time) && time.ValueKind == JsonValueKind.String
                    && TimeSpan.TryParseExact(time.GetString(), "hh\\:mm", CultureInfo.InvariantCulture, out var at))
                    ctx.AutoTime = at;
            }

            if (pc.TryGetProperty("groups", out var groups) && groups.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in groups.EnumerateObject())
                {
                    // Keys that are not GUIDs and non-string values are ignored, and each setting
                    // is stored upper-cased for the ON comparison later.
                    if (!Guid.TryParse(p.Name, out var groupId)) continue;
                    if (p.Value.ValueKind == JsonValueKind.String)
                        ctx.Groups[groupId] = p.Value.GetString()!.Trim().ToUpperInvariant();
                }
            }
        }
        catch (JsonException)
        {
        }
        return ctx;
    }

    /// Whether provisional cost applies to the item: the nearest item group
    /// (walking up at most 32 parents) with an explicit setting decides,
    /// else the global switch. The result is cached per item.
    private static async Task<bool> TrueUpAppliesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, TrueUpCtx ctx, Guid companyId, Guid itemId,
        CancellationToken ct)
    {
        // When nothing is configured, every item answers false without any query.
        if (!ctx.Any) return false;
        if (ctx.Items.TryGetValue(itemId, out var known)) return known.Item3;

        // An unknown item reads as the default tuple: no group and zero standard cost.
        var row = await conn.QuerySingleOrDefaultAsync<(Guid?, decimal)>(new CommandDefinition(
            "SELECT group_id AS GroupId, COALESCE(standard_cost, 0) AS Standard FROM item WHERE id = @ItemId",
            new { ItemId = itemId }, tx, cancellationToken: ct));
        // The global switch is the starting answer, and an explicit group setting overrides it in
        // either direction.
        var applies = ctx.Enabled;
        if (ctx.Groups.Count > 0 && row.Item1.HasValue)
        {
            // The parent map is loaded once per context and reused for later items.
            ctx.GroupParents ??= (await conn.QueryAsync<(Guid, Guid?)>(new CommandDefinition(
                    "SELECT id AS Id, parent_id AS Parent FROM item_group WHERE company_id = @CompanyId AND NOT is_deleted",
                    new { CompanyId = companyId }, tx, cancellationToken: ct)))
                .ToDictionary(x => x.Item1, x => x.Item2);

            var group = row.Item1;
            // The walk stops at the first group with a setting, at a root, or after 32 steps, so a
            // cycle in parent links cannot loop forever.
            for (var depth = 0; group.HasValue && depth < 32; depth++)
            {
                var id = group.Value;
                if (ctx.Groups.TryGetValue(id, out var setting))
                {
                    // Any setting other than ON, such as OFF, turns the item off.
                    applies = setting == "ON";
                    break;
                }
                group = ctx.GroupParents.TryGetValue(id, out var parent) ? parent : null;
            }
        }
        // The standard cost cached here is what ProvisionalRateAsync reads, so an item not yet
        // checked here gets a zero standard there.
        ctx.Items[itemId] = (row.Item1, row.Item2, applies);
        return applies;
    }

    /// The provisional unit rate for the item per the configured source,
    /// falling back through last purchase and standard cost; 0 if none.
    private static async Task<decimal> ProvisionalRateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, TrueUpCtx ctx, Guid companyId, Guid itemId,
        CancellationToken ct)
    {
        // ZERO skips every lookup.
        if (ctx.Source == "ZERO") return 0m;
        var standard = ctx.Items.TryGetValue(itemId, out var known) ? known.Item2 : 0m;

        decimal? rate;
        // Each source tries its own rate first and falls back in order. STANDARD uses a positive
        // standard, else the last purchase. AVG_RECENT tries the recent average, then the last
        // purchase, then the standard. Any other value tries the last purchase, then the standard.
        switch (ctx.Source)
        {
            case "STANDARD":
                rate = standard > 0m
                    ? standard
                    : await LastPurchaseRateAsync(conn, tx, companyId, itemId, ct);
                break;
            case "AVG_RECENT":
                rate = await RecentAverageRateAsync(conn, tx, companyId, itemId, ct)
                    ?? await LastPurchaseRateAsync(conn, tx, companyId, itemId, ct)
                    ?? (standard > 0m ? standard : default(decimal?));
                break;
            default:
                rate = await LastPurchaseRateAsync(conn, tx, companyId, itemId, ct)
                    ?? (standard > 0m ? standard : default(decimal?));
                break;
        }
        // A null rate, meaning nothing was found, becomes 0.
        return MoneyMath.Round4(rate.GetValueOrDefault());
    }

    /// Whether the company has any true-up ledger row; cached on the context.
    private static async Task<bool> TrueUpLedgerHasRowsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, TrueUpCtx ctx, Guid companyId, CancellationToken ct)
    {
        // After the first query, the answer is reused for the life of this context.
        if (ctx.LedgerHasRows.HasValue) return ctx.LedgerHasRows.Value;
        var hasRows = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM cost_trueup_ledger WHERE company_id = @CompanyId)",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        ctx.LedgerHasRows = hasRows;
        return hasRows;
    }

    // ---------- True-up ledger ----------

    private static Task<int> InsertTrueUpRowAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string kind, Guid itemId,
        Guid warehouseId, Guid saleDocId, Guid saleLineId, Guid? receiptDocId, Guid? receiptLineId,
        Guid? ctuDocId, Guid? returnDocId, Guid? serialUnitId, decimal qtyDelta, decimal provRate,
        decimal? actualRate, decimal provValueDelta, decimal? actualValue, decimal costEffect,
        decimal lineBaseQty, bool isReversal, DateTime ts, Guid userId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO cost_trueup_ledger
  (company_id, kind, item_id, warehouse_id, sale_doc_id, sale_doc_line_id, receipt_doc_id, receipt_doc_line_id,
   ctu_doc_id, return_doc_id, serial_unit_id, qty_delta, prov_rate, actual_rate, prov_value_delta, actual_value,
   cost_effect, line_base_qty, is_reversal, posted_at, updated_by)
VALUES
  (@CompanyId, @Kind, @ItemId, @WarehouseId, @SaleDocId, @SaleLineId, @ReceiptDocId, @ReceiptLineId,
   @CtuDocId, @ReturnDocId, @SerialUnitId, @QtyDelta, @ProvRate, @ActualRate, @ProvValueDelta, @ActualValue,
   @CostEffect, @LineBaseQty, @IsReversal, @Ts, @UserId)",
            new
            {
                CompanyId = companyId, Kind = kind, ItemId = itemId, WarehouseId = warehouseId,
                SaleDocId = saleDocId, SaleLineId = saleLineId, ReceiptDocId = receiptDocId,
                ReceiptLineId = receiptLineId, CtuDocId = ctuDocId, ReturnDocId = returnDocId,
                SerialUnitId = serialUnitId, QtyDelta = qtyDelta, ProvRate = provRate,
                ActualRate = actualRate, ProvValueDelta = provValueDelta, ActualValue = actualValue,
                CostEffect = costEffect, LineBaseQty = lineBaseQty, IsReversal = isReversal,
                Ts = ts, UserId = userId
            }, tx, cancellationToken: ct));

    /// The open provisional slices of posted sales (net qty still > 0),
    /// oldest sale first, optionally narrowed to one item and/or warehouse.
    private static async Task<List<OpenSlice>> LoadOpenSlicesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? itemId, Guid? warehouseId,
        CancellationToken ct)
    {
        // Grouping per sale line and serial unit nets the deltas, and a positive net means still
        // open. Only submitted or amended sale docs count, and slices come oldest first by doc
        // date, then earliest posting, with line and serial as tie-breakers.
        var rows = await conn.QueryAsync<OpenSlice>(new CommandDefinition(
            @"SELECT t.sale_doc_line_id AS SaleDocLineId, t.sale_doc_id AS SaleDocId, t.item_id AS ItemId,
       t.warehouse_id AS WarehouseId, t.serial_unit_id AS SerialUnitId,
       SUM(t.qty_delta) AS OpenQty, SUM(t.prov_value_delta) AS OpenProv,
       MAX(t.prov_rate) AS ProvRate, MAX(t.line_base_qty) AS LineBaseQty,
       d.doc_date AS SaleDocDate, d.doc_no AS SaleDocNo, d.branch_id AS SaleBranchId, d.doc_type AS SaleDocType
FROM cost_trueup_ledger t
JOIN doc d ON d.id = t.sale_doc_id
WHERE t.company_id = @CompanyId AND NOT t.is_deleted
  AND (@ItemId::uuid IS NULL OR t.item_id = @ItemId)
  AND (@WarehouseId::uuid IS NULL OR t.warehouse_id = @WarehouseId)
  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
GROUP BY t.sale_doc_line_id, t.sale_doc_id, t.item_id, t.warehouse_id, t.serial_unit_id,
         d.doc_date, d.doc_no, d.branch_id, d.doc_type
HAVING SUM(t.qty_delta) > 0
ORDER BY d.doc_date, MIN(t.posted_at), t.sale_doc_line_id, t.serial_unit_id",
            new { CompanyId = companyId, ItemId = itemId, WarehouseId = warehouseId },
            tx, cancellationToken: ct));
        return rows.AsList();
    }

    /// Matches the open slices, in order, against the receipt lines' unsettled
    /// qty. Each chunk carries its share of the slice's provisional value and
    /// its actual value, per line (MATCHED) or over the whole pool's average
    /// (DAY_AVERAGE).
    private static List<SettleChunk> BuildSettlementPlan(
        IReadOnlyList<OpenSlice> slices, IReadOnlyList<ReceiptLineState> lines, string basis)
    {
        var chunks = new List<SettleChunk>();
        // These are working copies, so the input line states are never changed; they track each
        // line's settled qty and value as chunks are planned.
        var settledQty = lines.Select(l => l.SettledQty).ToArray();
        var settledValue = lines.Select(l => l.SettledValue).ToArray();
        // Pool totals are the unsettled remainder of all lines together and are used only for
        // DAY_AVERAGE.
        var poolQty = lines.Sum(l => l.Qty - l.SettledQty);
        var poolValue = lines.Sum(l => l.Value - l.SettledValue);
        decimal dayQty = 0m, dayValue = 0m;
        int idx = 0;
        foreach (var slice in slices)
        {
            var qtyLeft = slice.OpenQty;
            var provLeft = slice.OpenProv;
            // idx carries over between slices, so each slice resumes at the line where the
            // previous one stopped.
            while (qtyLeft > 0m && idx < lines.Count)
            {
                // A line with no unsettled qty left moves the cursor on without making a chunk.
                var room = lines[idx].Qty - settledQty[idx];
                if (room <= 0m)
                {
                    idx++;
                }
                else
                {
                    var take = Math.Min(qtyLeft, room);
                    // The slice's last chunk takes all remaining provisional value, so the chunks
                    // sum exactly to OpenProv. Example: OpenQty 10, OpenProv 50, room 4 gives prov
                    // 20, then the next 6 take 30.
                    var prov = take >= qtyLeft ? provLeft : MoneyMath.Round4(provLeft * take / qtyLeft);
                    decimal value;
                    if (basis == "DAY_AVERAGE")
                    {
                        // DAY_AVERAGE values each chunk against the whole pool, passing the qty
                        // and value already taken from it this run.
                        value = CostingEngine.ChunkValue(poolValue, poolQty, dayQty, take, dayValue);
                        dayQty += take;
                        dayValue += value;
                    }
                    else
                    {
                        // MATCHED values the chunk against its own line, given what that line has
                        // settled so far.
                        value = CostingEngine.ChunkValue(lines[idx].Value, lines[idx].Qty,
                            settledQty[idx], take, settledValue[idx]);
                    }
                    settledQty[idx] += take;
                    settledValue[idx] += value;
                    chunks.Add(new SettleChunk(slice, lines[idx], take, prov, value));
                    qtyLeft -= take;
                    provLeft -= prov;
                }
            }
            // Once every line is full, the remaining slices get no chunks and stay open.
            if (idx >= lines.Count) break;
        }
        return chunks;
    }
}
