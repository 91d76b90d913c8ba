/*
 * Spreads pending landed charges over the sales that consumed the charged receipt lines, and
 * previews how much of a sale would be costed provisionally. For each pending charge,
 * PostLandedTrueUpAsync reads the net quantity each sale line consumed and hands the charge's
 * share out line by line in sale-date order. Per sale it then writes a companion document with its
 * lines, SETTLE ledger rows and a balanced journal, and refreshes the sale line costs, all on the
 * caller's connection and transaction. Both previews compare each stock line with on-hand stock
 * through a running tally, so earlier lines use up the balance first.
 */
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>Post-Submit landed true-up: spread every pending landed charge over the sales that consumed the
    /// receipt lines. Per sale a doc_type = 'CTU' companion doc is created carrying one line per sale line, a SETTLE
    /// row per line in cost_trueup_ledger and a balanced settlement GL journal; the sale line costs are then refreshed.</summary>
    private async Task PostLandedTrueUpAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        DocHeader doc, IReadOnlyList<LandedPending> pending, Guid userId, DateTime ts, CancellationToken ct)
    {
        // The accounts are loaded once and reused for every CTU journal built below.
        var accounts = await _gl.LoadAccountsAsync(conn, tx, doc.CompanyId, ct);
        foreach (var p in pending)
        {
            // Summing and negating qty_delta turns outgoing movements into positive consumed
            // quantity, so deltas of -5 and +2 give Qty 3. HAVING drops groups that net to zero or
            // less, and only live SUBMITTED or AMENDED sales count. The ORDER BY fixes the order
            // in which the share is handed out.
            var lines = (await conn.QueryAsync<(Guid SaleDocId, Guid SaleLineId, Guid? Serial, Guid ItemId,
                Guid Wh, Guid ReceiptDocId, Guid ReceiptLineId, decimal Qty, decimal BaseQty, DateTime SaleDate, string SaleNo, Guid? Branch)>(
                new CommandDefinition(
                @"SELECT t.sale_doc_id AS SaleDocId, t.sale_doc_line_id AS SaleLineId, t.serial_unit_id AS Serial, t.item_id AS ItemId,
       t.warehouse_id AS Wh, t.receipt_doc_id AS ReceiptDocId, t.receipt_doc_line_id AS ReceiptLineId,
       -SUM(t.qty_delta) AS Qty, MAX(t.line_base_qty) AS BaseQty, d.doc_date AS SaleDate, d.doc_no AS SaleNo, d.branch_id AS Branch
FROM cost_trueup_ledger t JOIN doc d ON d.id = t.sale_doc_id
WHERE t.receipt_doc_line_id = ANY(@Lines) AND t.kind = 'SETTLE' AND NOT t.is_deleted
  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
GROUP BY t.sale_doc_id, t.sale_doc_line_id, t.serial_unit_id, t.item_id, t.warehouse_id, t.receipt_doc_id,
         t.receipt_doc_line_id, d.doc_date, d.doc_no, d.branch_id
HAVING -SUM(t.qty_delta) > 0
ORDER BY d.doc_date, MIN(t.posted_at), t.sale_doc_line_id",
                new { Lines = p.GrnLines.ToArray() }, tx, cancellationToken: ct))).AsList();
            // If no consumption survives, this charge has nothing to settle.
            if (lines.Count == 0) continue;
            var totalQty = lines.Sum(x => x.Qty);
            var shares = new List<decimal>();
            // cum tracks quantity already allocated and cumShare the amount already allocated, so
            // each ChunkValue call can see what earlier lines received.
            decimal cum = 0, cumShare = 0;
            foreach (var x in lines)
            {
                // ChunkValue gets the whole share, the total quantity, the position reached, this
                // line's quantity and the amount already assigned.
                var share = CostingEngine.ChunkValue(p.Share, totalQty, cum, x.Qty, cumShare);
                shares.Add(share);
                cum += x.Qty; cumShare += share;
            }
            // Shares are paired with lines by index, and grouping by sale gives one CTU document
            // per sale, in order of first appearance.
            foreach (var grp in lines.Select((x, i) => (x, share: shares[i])).GroupBy(t => t.x.SaleDocId))
            {
                var first = grp.First().x;
                // The document total is the sum of its line shares, so the document, its lines and
                // the journal all carry the same amount.
                var total = grp.Sum(t => t.share);
                // Branch, warehouse and sale date come from the group's first line, and doc.Id
                // links the CTU document back to the posting document.
                var (ctuId, ctuNo, ctu) = await CreateCtuDocAsync(conn, tx, doc.CompanyId, doc.BaseCurrency,
                    first.Branch, first.Wh, first.SaleDate, doc.DocDate, total, doc.Id,
                    new { system = true, source = "COST_TRUEUP_LANDED", saleDocId = first.SaleDocId, saleDocNo = first.SaleNo, receiptDocId = first.ReceiptDocId },
                    userId, ts, ct);
                var lineNo = 0;
                foreach (var (x, share) in grp)
                {
                    // The CTU line has zero qty and rate, holds the share in line_total, and
                    // points at the sale line through ref_line_id.
                    await conn.ExecuteAsync(new CommandDefinition(
                        @"INSERT INTO doc_line (doc_id, line_no, item_id, qty, factor, rate, line_total, warehouse_id, ref_line_id, extra, updated_by)
VALUES (@DocId, @LineNo, @ItemId, 0, 1, 0, @Share, @Wh, @SaleLineId, @Extra::jsonb, @UserId)",
                        new { DocId = ctuId, LineNo = ++lineNo, x.ItemId, Share = share, Wh = x.Wh, SaleLineId = x.SaleLineId,
                              Extra = JsonSerializer.Serialize(new { landedCost = true, share }), UserId = userId },
                        tx, cancellationToken: ct));
                    // This records the share against both the sale line and the receipt line, tied
                    // to the new CTU document.
                    await InsertTrueUpRowAsync(conn, tx, doc.CompanyId, "SETTLE", x.ItemId, x.Wh, x.SaleDocId, x.SaleLineId,
                        x.ReceiptDocId, x.ReceiptLineId, ctuId, null, x.Serial, 0m, 0m, null, 0m, null, share, x.BaseQty, false, ts, userId, ct);
                }
                // The journal is built from the total alone, with every other context amount left
                // at zero.
                var rows = _gl.Build("CTU", accounts, new GlContext(null, 0m, 0m, 0m, 0m, Array.Empty<PaymentLeg>(),
                    total, 0m, 0m, null, null, null, 0m, 0m, null, null, 0m, 0m, 0m, 0m, null, 0m, 0m, 0m, null, 0m, 0.01m, false));
                // The exception aborts the posting partway through, after this transaction has
                // already received the CTU document and lines.
                if (rows.Sum(r => r.Debit) != rows.Sum(r => r.Credit))
                    throw new TalroriaPostingException("UNBALANCED", "Σdebit != Σcredit posting CTU " + ctuNo + ".");
                // Entry numbers restart at 1 for each CTU document.
                var entryNo = 1;
                foreach (var ap in rows)
                    await InsertGlRowAsync(conn, tx, ctu, entryNo++, ap.AccountId, ap.Debit, ap.Credit, null,
                        "Landed cost true-up " + ctuNo + ": " + first.SaleNo + " / " + doc.DocNo, null, false, ts, userId, ct);
                // Costs are refreshed only after the journal rows exist, once per sale line with
                // that line's own share.
                foreach (var (x, share) in grp)
                    await RefreshSaleLineCostAsync(conn, tx, x.SaleLineId, share, ts, userId, ct);
            }
        }
    }

    /// <summary>Preview, per STOCK line of a saved SI / DN / POS doc, the quantity that would be costed provisionally
    /// because the on-hand balance (per warehouse for layer-costed items) does not cover it.</summary>
    internal static async Task<IReadOnlyList<(int LineNo, string Code, decimal Qty, decimal BaseQty)>> PreviewProvisionalAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid docId, CancellationToken ct)
    {
        var result = new List<(int LineNo, string Code, decimal Qty, decimal BaseQty)>();
        // Without any true-up context, nothing is costed provisionally and the list stays empty.
        var ctx = await LoadTrueUpCtxAsync(conn, tx, companyId, ct);
        if (!ctx.Any) return result;
        // A missing document, or one from another company, yields a default tuple whose null
        // DocType fails the type check below.
        var head = await conn.QuerySingleOrDefaultAsync<(string DocType, Guid? Ref, string Extra, Guid? Wh)>(new CommandDefinition(
            "SELECT doc_type AS DocType, ref_doc_id AS Ref, extra::text AS Extra, warehouse_id AS Wh FROM doc WHERE id = @DocId AND company_id = @CompanyId",
            new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (head.DocType is not ("SI" or "DN" or "POS")) return result;
        // An SI that references a stock-moving DN (noStock not true) moves no stock itself.
        if (head.DocType == "SI" && head.Ref is { } si && await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT doc_type = 'DN' AND NOT COALESCE((extra->'wf'->>'noStock')::boolean, false) FROM doc WHERE id = @Id",
            new { Id = si }, tx, cancellationToken: ct)))
            return result;                                                                // the referenced DN owns the stock movement
        if (UpdateStockOff(head.Extra)) return result;                                    // explicit per-transaction stock-off
        // Base quantity is qty times factor, and a line without a warehouse falls back to the
        // document's warehouse.
        var lines = (await conn.QueryAsync<(int LineNo, Guid ItemId, string Code, decimal BaseQty, Guid? Wh, string? Method)>(new CommandDefinition(
            @"SELECT l.line_no AS LineNo, l.item_id AS ItemId, i.code AS Code, l.qty * l.factor AS BaseQty,
       COALESCE(l.warehouse_id, d.warehouse_id) AS Wh, i.cost_method AS Method
FROM doc_line l JOIN doc d ON d.id = l.doc_id JOIN item i ON i.id = l.item_id
WHERE l.doc_id = @DocId AND NOT l.is_deleted AND i.item_type = 'STOCK'
ORDER BY l.line_no",
            new { DocId = docId }, tx, cancellationToken: ct))).AsList();
        // taken holds the base quantity already claimed by earlier lines for each item, or item
        // and warehouse pair.
        var taken = new Dictionary<(Guid Item, Guid? Wh), decimal>();
        foreach (var l in lines)
        {
            if (!await TrueUpAppliesAsync(conn, tx, ctx, companyId, l.ItemId, ct)) continue;
            var layer = IsLayerCost(NormalizeCostMethod(l.Method));
            // Layer-costed items count stock only in the line's warehouse, while other items count
            // across the whole company.
            var qoh = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            @"SELECT COALESCE(SUM(qty_in - qty_out), 0) FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @ItemId AND NOT is_deleted AND (NOT @Layer OR warehouse_id = @Wh)",
            new { CompanyId = companyId, ItemId = l.ItemId, Layer = layer, Wh = l.Wh }, tx, cancellationToken: ct));
            // Non-layer items use a null warehouse in the key, so all their lines share one tally.
            var key = (l.ItemId, (Guid?)(layer ? l.Wh : null));
            taken.TryGetValue(key, out var prevTaken);
            // This is the stock still available after earlier lines. With qoh 10 and 8 taken, 2
            // remains, and a 5-unit line is then 3 provisional.
            var shortfall = Math.Max(0m, qoh - prevTaken);
            var provisionalQty = l.BaseQty - Math.Min(l.BaseQty, shortfall);
            // The full base quantity is added even when part of it is provisional, so later lines
            // see the balance exhausted.
            taken[key] = prevTaken + l.BaseQty;
            if (provisionalQty > 0m) result.Add((l.LineNo, l.Code, provisionalQty, l.BaseQty));
        }
        return result;
    }

    /// <summary>Live-lines variant of the above for unsaved lines: the same per-line guards and reads, taking each line's
    /// Qty as its base quantity.</summary>
    internal static async Task<IReadOnlyList<(int LineNo, string Code, decimal Qty, decimal BaseQty)>> PreviewProvisionalLinesAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        IReadOnlyList<(int LineNo, Guid ItemId, decimal Qty, Guid? Wh)> lines, CancellationToken ct)
    {
        var result = new List<(int LineNo, string Code, decimal Qty, decimal BaseQty)>();
        var ctx = await LoadTrueUpCtxAsync(conn, tx, companyId, ct);
        if (!ctx.Any) return result;
        var taken = new Dictionary<(Guid Item, Guid? Wh), decimal>();
        foreach (var l in lines)
        {
            // The item is looked up per line; an unknown item returns null and is skipped by the
            // check that follows.
            var info = await conn.QuerySingleOrDefaultAsync<(string Code, string? Method, string ItemType)?>(new CommandDefinition(
                "SELECT code AS Code, cost_method AS Method, item_type AS ItemType FROM item WHERE id = @Id",
                new { Id = l.ItemId }, tx, cancellationToken: ct));
            if (info is not { ItemType: "STOCK" }) continue;
            if (!await TrueUpAppliesAsync(conn, tx, ctx, companyId, l.ItemId, ct)) continue;
            var layer = IsLayerCost(NormalizeCostMethod(info.Value.Method));
            var qoh = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                @"SELECT COALESCE(SUM(qty_in - qty_out), 0) FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @ItemId AND NOT is_deleted AND (NOT @Layer OR warehouse_id = @Wh)",
                new { CompanyId = companyId, ItemId = l.ItemId, Layer = layer, Wh = l.Wh }, tx, cancellationToken: ct));
            var key = (l.ItemId, (Guid?)(layer ? l.Wh : null));
            taken.TryGetValue(key, out var prevTaken);
            var shortfall = Math.Max(0m, qoh - prevTaken);
            // Qty is used directly as the base quantity, with no factor applied.
            var provisionalQty = l.Qty - Math.Min(l.Qty, shortfall);
            taken[key] = prevTaken + l.Qty;
            if (provisionalQty > 0m) result.Add((l.LineNo, info.Value.Code, provisionalQty, l.Qty));
        }
        return result;
    }

    /// <summary>
    /// Returns true only for a JSON false or a trimmed, case-insensitive "false"; a missing
    /// property, true, numbers or other strings leave stock on.
    /// </summary>
    private static bool UpdateStockOff(string extra) // doc.extra.updateStock — false or the string "false" turns stock off
    {
        // Empty or blank extra keeps stock on without being parsed.
        if (string.IsNullOrWhiteSpace(extra)) return false;
        try
        {
            using var j = JsonDocument.Parse(extra);
            return j.RootElement.TryGetProperty("updateStock", out var us)
                && (us.ValueKind == JsonValueKind.False
                    || (us.ValueKind == JsonValueKind.String && string.Equals(us.GetString()?.Trim(), "false", StringComparison.OrdinalIgnoreCase)));
        }
        catch (JsonException) { return false; }   // unparseable extra → stock stays on
    }
}
