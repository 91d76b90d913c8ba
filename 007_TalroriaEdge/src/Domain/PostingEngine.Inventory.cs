/*
 * Posts the inventory side of a document on the caller's connection and optional transaction. It
 * spreads a purchase invoice's landed cost over stock lines, retires and then re-registers serial
 * units, turns stock value movements into ledger rows, and reads each sales-return line's action.
 * ApplyLandedCostAsync appends to the caller's stockRows and costAtPost collections, and
 * BuildAdjustmentGlRowsAsync reads rows of that same tuple shape. RegisterInboundSerialsAsync
 * calls RetireDocSerialsAsync before it reads any line, so this document's earlier serial rows are
 * soft-deleted before the duplicate checks run. Transfer-claimed serials are moved on only after
 * all lines are registered.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Moves landedCost out of the service net and into stock value, splitting it across
    /// GRN-sourced stock lines by their net. For each item and warehouse it adds a stock move to
    /// stockRows or queues a LandedPending entry, then returns the adjusted stock and service nets.
    /// </summary>
    private async Task<(decimal StockNet, decimal ServiceNet)> ApplyLandedCostAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        DocHeader doc,
        IReadOnlyList<CalcLine> lines,
        IReadOnlyDictionary<Guid, string> sourceTypesByLine,
        decimal landedCost,
        List<(CalcLine Line, Guid ItemId, Guid WarehouseId, StockMove Move)> stockRows,
        Dictionary<Guid, decimal> costAtPost,
        Dictionary<Guid, CostingEngine.ItemBalance> balances,
        Dictionary<(Guid ItemId, Guid WarehouseId), List<CostingEngine.CostLayer>> layerCache,
        decimal piStockNet,
        decimal piServiceNet,
        List<LandedPending> landedPending,
        CancellationToken ct)
    {
        // The landed cost must already be counted inside the service lines, because it is
        // subtracted from them below. With service net 50 and landedCost 80, this throws.
        if (piServiceNet < landedCost)
            throw new TalroriaPostingException("LANDED_COST",
                $"PI landedCost {landedCost} must be included in non-stock freight/service lines before posting.");

        // Only stock lines that have an item and a GRN source type receive a share. A line without
        // its own warehouse takes the header warehouse.
        var targets = lines
            .Where(l => l.ItemType == "STOCK" && l.ItemId.HasValue &&
                        SourceTypeFor(l, null, sourceTypesByLine) == "GRN")
            .Select(l => (Line: l, ItemId: l.ItemId!.Value, WarehouseId: l.WarehouseId ?? doc.WarehouseId))
            .ToList();
        if (targets.Count == 0)
            throw new TalroriaPostingException("LANDED_COST",
                "PI landedCost requires at least one GRN-sourced stock line.");
        // This fires only when both the line and the header have no warehouse.
        if (targets.Any(t => t.WarehouseId == null))
            throw new TalroriaPostingException("NO_WAREHOUSE",
                "PI landedCost target lines require a warehouse.");

        // The total line net is the divisor for proration, so a zero or negative total can't be
        // split and is refused.
        var totalBasis = targets.Sum(t => t.Line.Net);
        if (totalBasis <= 0m)
            throw new TalroriaPostingException("LANDED_COST",
                "PI landedCost allocation requires positive stock-line value.");

        // The returned nets always shift the full landedCost, even when part of it goes to
        // landedPending instead of a stock row.
        var adjustedStockNet = piStockNet + landedCost;
        var adjustedServiceNet = piServiceNet - landedCost;

        // Lines are grouped by item and warehouse, and their nets are summed into the group basis.
        // Each group is represented by its lowest-numbered line, and groups are sorted by that
        // number, so the group that takes the remainder is always the same one.
        var groups = targets
            .GroupBy(t => new { t.ItemId, WarehouseId = t.WarehouseId!.Value })
            .Select(g => new
            {
                g.Key.ItemId,
                g.Key.WarehouseId,
                Basis = g.Sum(x => x.Line.Net),
                Line = g.OrderBy(x => x.Line.LineNo).First().Line
            })
            .OrderBy(g => g.Line.LineNo)
            .ToList();

        decimal allocated = 0m;
        for (int gi = 0; gi < groups.Count; gi++)
        {
            var g = groups[gi];
            // Every group but the last is rounded to four places, and the last takes what is left,
            // so the shares add up exactly. Example: landedCost 100 with bases 1 and 2 gives
            // 33.3333 and then 66.6667.
            var amount = gi == groups.Count - 1
                ? landedCost - allocated
                : MoneyMath.Round4(landedCost * g.Basis / totalBasis);
            allocated += amount;
            // A zero share is still added to allocated, which keeps the remainder correct, but it
            // produces no move.
            if (amount == 0m)
                continue;

            // LandedSoldShareAsync receives the group's RefLineIds and its share. Any landedOffset
            // it returns is queued in landedPending, together with the serial ids and counts it
            // reports, instead of going into stock value.
            var (landedOffset, sourceSerialIds, soldToDate, soldSinceOpposite) =
                await LandedSoldShareAsync(conn, tx, doc, targets
                    .Where(t => t.ItemId == g.ItemId && t.WarehouseId == g.WarehouseId)
                    .Select(t => t.Line.RefLineId).Where(x => x.HasValue).Select(x => x!.Value).ToList(),
                    amount, ct);
            if (landedOffset != 0m)
                landedPending.Add(new LandedPending(g.ItemId, g.WarehouseId, sourceSerialIds,
                    landedOffset, soldToDate, soldSinceOpposite));
            // Only the part of the share left after the offset adjusts stock. When the offset
            // takes the whole share, no stock row is written for the group.
            var stockAmount = amount - landedOffset;
            if (stockAmount == 0m)
                continue;

            var costMethod = NormalizeCostMethod(g.Line.CostMethod);
            var bal = await BalanceAsync(balances, conn, tx, doc.CompanyId, g.ItemId, ct);
            // Layer-costed items adjust the layer balance for this item and warehouse, read
            // through layerCache. Other methods adjust the item balance in the caller's balances
            // dictionary.
            var m = IsLayerCost(costMethod)
                ? _costing.ApplyLayerValueAdjustment(bal,
                    await LayerBalanceAsync(layerCache, conn, tx, doc.CompanyId, g.ItemId, g.WarehouseId,
                        costMethod, ct, false),
                    stockAmount)
                : _costing.ApplyValueAdjustment(bal, stockAmount);
            stockRows.Add((g.Line, g.ItemId, g.WarehouseId, m));
            // The cost after posting is stored under the group's representative line, not under
            // every line in the group.
            costAtPost[g.Line.LineId] = m.MavgAfter;
        }

        return (adjustedStockNet, adjustedServiceNet);
    }

    // Retires the in-stock serials this document holds and the ones it lists that a
    // pending transfer has claimed; returns those transfer claims.
    private static async Task<IReadOnlyList<HeldByTransfer>> RetireDocSerialsAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, DocHeader doc, Guid userId, CancellationToken ct)
    {
        // Finds in-stock serials that this document lists, matched case-insensitively, and that a
        // submitted or amended STN currently holds. The STN line must list the same serial and
        // name a toWarehouseId. Each hit returns the transfer id and its destination warehouse.
        var held = (await conn.QueryAsync<HeldByTransfer>(new CommandDefinition(
            transaction: tx, cancellationToken: ct, commandText: """
            SELECT su.serial_no AS SerialNo, d.id AS TransferDocId, (tl.extra->>'toWarehouseId')::uuid AS ToWarehouseId
            FROM serial_unit su
            JOIN doc d ON d.id = su.current_doc_id AND d.doc_type = 'STN' AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
            JOIN doc_line tl ON tl.doc_id = d.id AND NOT tl.is_deleted
                 AND upper(su.serial_no) IN (SELECT upper(x) FROM unnest(tl.serial_nos) AS x)
            WHERE su.company_id = @CompanyId AND su.status = 'IN_STOCK' AND NOT su.is_deleted
              AND upper(su.serial_no) IN (SELECT upper(x) FROM doc_line gl CROSS JOIN LATERAL unnest(gl.serial_nos) AS x
                                          WHERE gl.doc_id = @DocId AND NOT gl.is_deleted)
              AND tl.extra->>'toWarehouseId' IS NOT NULL
            """, parameters: new { CompanyId = doc.CompanyId, DocId = doc.Id }))).AsList();
        // Soft-deletes serials this document currently holds, plus the transfer-held ones found
        // above. When held is empty, ANY over the empty array matches nothing, so only this
        // document's own serials are retired.
        await conn.ExecuteAsync(new CommandDefinition(transaction: tx, cancellationToken: ct, commandText: """
            UPDATE serial_unit SET is_deleted = true, updated_by = @UserId
            WHERE company_id = @CompanyId AND status = 'IN_STOCK' AND NOT is_deleted
              AND (current_doc_id = @DocId
                   OR upper(serial_no) = ANY(@HeldUpper))
            """, parameters: new
        {
            CompanyId = doc.CompanyId,
            DocId = doc.Id,
            UserId = userId,
            HeldUpper = held.Select(h => h.SerialNo.ToUpperInvariant()).ToArray()
        }));
        // Serials listed here whose current document is an SR, and which have cost true-up rows,
        // are flagged provisional_sale. The bound step in RegisterInboundSerialsAsync then clears
        // that flag and does not insert those serials again.
        await conn.ExecuteAsync(new CommandDefinition(transaction: tx, cancellationToken: ct, commandText: """
            UPDATE serial_unit su SET provisional_sale = true, updated_by = @UserId
            WHERE su.company_id = @CompanyId AND su.status = 'IN_STOCK' AND NOT su.provisional_sale AND NOT su.is_deleted
              AND su.current_doc_id IN (SELECT id FROM doc WHERE company_id = @CompanyId AND doc_type = 'SR')
              AND EXISTS (SELECT 1 FROM cost_trueup_ledger t WHERE t.serial_unit_id = su.id)
              AND upper(su.serial_no) IN (SELECT upper(x) FROM doc_line l CROSS JOIN LATERAL unnest(l.serial_nos) AS x
                                          WHERE l.doc_id = @DocId AND NOT l.is_deleted)
            """, parameters: new { CompanyId = doc.CompanyId, DocId = doc.Id, UserId = userId }));
        return held;
    }

    private static async Task RegisterInboundSerialsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        DocHeader doc, IReadOnlyList<CalcLine> lines, string? headerRefDocType,
        IReadOnlyDictionary<Guid, string> sourceTypesByLine, Guid userId, CancellationToken ct)
    {
        // Other document types return before anything is retired.
        if (doc.DocType is not ("GRN" or "PI" or "ADJ" or "OST"))
            return;

        // Must run before the loop: it clears this document's earlier live rows so the
        // SERIAL_EXISTS check does not trip on them, and it sets the provisional flags the bound
        // step relies on.
        var heldByTransfer = await RetireDocSerialsAsync(conn, tx, doc, userId, ct);

        // Duplicate detection spans only this document's own lines.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            var stockMoveLine = LineMovesStock(doc.DocType, line, headerRefDocType, sourceTypesByLine,
                UpdatesStock(doc));
            // A stock-adjustment line whose extra has no direction also counts as not IN. Such
            // lines skip every check below, including the required-serial check.
            if (OpeningStock.IsStockAdjustment(doc.DocType) && !string.Equals(
                    ExtraString(line.Extra, "direction"), "IN", StringComparison.OrdinalIgnoreCase))
                continue; // outbound adjustments register no serials

            // Entries are trimmed, and empty or whitespace-only entries are dropped before
            // counting.
            var serials = (line.SerialNos ?? Array.Empty<string>())
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

            // A serial-tracked line that moves stock must list serials, except on stock-adjustment
            // types, where an empty list just skips the line.
            if (stockMoveLine && line.TrackSerial && serials.Length == 0 &&
                !OpeningStock.IsStockAdjustment(doc.DocType))
                throw new TalroriaPostingException("SERIAL_REQUIRED",
                    $"Line {line.LineNo}: serial-tracked item requires serialNos.");

            if (!stockMoveLine || serials.Length == 0)
                continue;
            if (line.ItemId == null)
                throw new TalroriaPostingException("SERIAL_ITEM", $"Line {line.LineNo}: serialNos require an item.");
            // Base quantity must be a whole number equal to the serial count. A quantity of 2.5
            // always fails, and 3 serials with a quantity of 3 pass.
            if (line.BaseQty != decimal.Truncate(line.BaseQty) || serials.Length != line.BaseQty)
                throw new TalroriaPostingException("SERIAL_COUNT",
                    $"Line {line.LineNo}: serialNos count must equal base quantity {line.BaseQty}.");

            // Uses the line warehouse first, then the header warehouse, and throws if neither is
            // set.
            var warehouseId = line.WarehouseId ?? doc.WarehouseId ??
                              throw new TalroriaPostingException("NO_WAREHOUSE",
                                  $"Line {line.LineNo}: serialNos require a warehouse.");
            foreach (var serial in serials)
            {
                // The set ignores case and spans every line, so AB1 on one line and ab1 on another
                // fail the document.
                if (!seen.Add(serial))
                    throw new TalroriaPostingException("SERIAL_DUPLICATE",
                        $"Line {line.LineNo}: duplicate serial '{serial}' in this document.");
            }

            // Provisionally sold units of this item that come back in lose the
            // provisional flag and are not registered again.
            var bound = (await conn.QueryAsync<string>(new CommandDefinition(
                transaction: tx, cancellationToken: ct,
                commandText: """
                    UPDATE serial_unit SET provisional_sale = false, updated_by = @UserId
                    WHERE company_id = @CompanyId AND upper(serial_no) = ANY(@Upper) AND provisional_sale AND status IN ('SOLD', 'IN_STOCK')
                      AND item_id = @ItemId AND NOT is_deleted
                    RETURNING upper(serial_no)
                    """,
                parameters: new
                {
                    CompanyId = doc.CompanyId,
                    UserId = userId,
                    ItemId = line.ItemId.Value,
                    Upper = serials.Select(x => x.ToUpperInvariant()).ToArray()
                }))).ToHashSet(StringComparer.Ordinal);
            // Serials whose provisional flag was just cleared for this item are compared in upper
            // case and removed from the list, so they are neither checked nor inserted.
            if (bound.Count > 0)
                serials = serials.Where(x => !bound.Contains(x.ToUpperInvariant())).ToArray();

            // A serial number identifies exactly one unit. A receipt naming a serial
            // that is already registered is refused; a sold unit comes back through a
            // Sales Return.
            var owner = await conn.QuerySingleOrDefaultAsync<(string SerialNo, string Status)?>(
                new CommandDefinition(transaction: tx, commandText: """
                    SELECT serial_no AS SerialNo, status AS Status
                    FROM serial_unit
                    WHERE company_id = @CompanyId AND upper(serial_no) = ANY(@Serials) AND NOT is_deleted
                    ORDER BY serial_no
                    LIMIT 1
                    """, parameters: new { CompanyId = doc.CompanyId, Serials = serials.Select(x => x.ToUpperInvariant()).ToArray() },
                    cancellationToken: ct));
            // One live row among the remaining serials fails the whole document. ORDER BY makes
            // the reported serial the lowest one among them.
            if (owner != null)
                throw new TalroriaPostingException("SERIAL_EXISTS",
                    $"Serial '{owner.Value.SerialNo}' is already in the serial register (status {owner.Value.Status}), " +
                    "so it cannot be received again. A serial number enters stock once: to take a sold unit back use " +
                    "a Sales Return; if this is a different unit, give it its own serial number.");

            foreach (var serial in serials)
            {
                // The conflict update fires only when the existing row is soft-deleted. It revives
                // that row for this item, warehouse and document and clears its warranty dates,
                // while a live row is left untouched.
                await conn.ExecuteAsync(new CommandDefinition(transaction: tx, commandText: """
                    INSERT INTO serial_unit
                      (company_id, item_id, serial_no, status, warehouse_id, rack_id, current_doc_id, updated_by)
                    VALUES
                      (@CompanyId, @ItemId, @SerialNo, 'IN_STOCK', @WarehouseId, @RackId, @DocId, @UserId)
                    ON CONFLICT (company_id, serial_no) DO UPDATE
                      SET item_id = EXCLUDED.item_id, status = 'IN_STOCK', warehouse_id = EXCLUDED.warehouse_id,
                          rack_id = EXCLUDED.rack_id, current_doc_id = EXCLUDED.current_doc_id,
                          warranty_start = NULL, warranty_end = NULL, is_deleted = false, updated_by = EXCLUDED.updated_by
                      WHERE serial_unit.is_deleted
                    """, parameters: new
                    {
                        CompanyId = doc.CompanyId,
                        ItemId = line.ItemId.Value,
                        SerialNo = serial,
                        WarehouseId = warehouseId,
                        line.RackId,
                        DocId = doc.Id,
                        UserId = userId
                    }, cancellationToken: ct));
            }
        }
        // Serials a pending transfer has claimed move on to the transfer's destination
        // warehouse and are held by that transfer; they stay IN_STOCK.
        foreach (var h in heldByTransfer)
            await conn.ExecuteAsync(new CommandDefinition(transaction: tx, commandText: """
                UPDATE serial_unit
                SET sold_from_warehouse_id = warehouse_id, warehouse_id = @ToWarehouseId, current_doc_id = @TransferDocId, updated_by = @UserId
                WHERE company_id = @CompanyId AND upper(serial_no) = @Upper AND status = 'IN_STOCK' AND current_doc_id = @DocId AND NOT is_deleted
                """, parameters: new
                {
                    CompanyId = doc.CompanyId,
                    DocId = doc.Id,
                    UserId = userId,
                    h.ToWarehouseId,
                    h.TransferDocId,
                    Upper = h.SerialNo.ToUpperInvariant()
                }, cancellationToken: ct));
    }
    // ADJ lines carrying accountCode are valuation-only: put/take the net
    // value movement against the named account instead of the fallback account.
    private async Task<List<GlRow>> BuildAdjustmentGlRowsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        DocHeader doc,
        IReadOnlyList<(CalcLine Line, Guid ItemId, Guid WarehouseId, StockMove Move)> stockRows,
        IReadOnlyDictionary<string, AccountRef> accounts, CancellationToken ct, string fallbackAccountType = "Expense")
    {
        var rows = new List<GlRow>();
        // An empty list returns before any account is resolved.
        if (stockRows.Count == 0)
            return rows;

        // Inventory and the fallback account are resolved once. Every line debits or credits
        // inventory against either the fallback or the account named by its code.
        var inventory = GlMapper.Resolve(accounts, "Inventory");
        var fallback = GlMapper.Resolve(accounts, fallbackAccountType);
        IReadOnlyDictionary<string, AccountRef>? codeAccounts = null;
        foreach (var (line, _, _, move) in stockRows)
        {
            var amount = move.ValueDelta;
            if (amount == 0m)
                continue;
            var accountCode = OptionalLineStringExtra(line, "accountCode");
            var counter = fallback;
            // Opening Stock requires an account code on every line whose value delta is not zero.
            // Zero-delta lines were already skipped above.
            if (doc.DocType == "OST" && string.IsNullOrWhiteSpace(accountCode))
                throw new TalroriaPostingException("ACCOUNT_CODE",
                    $"Line {line.LineNo}: an Opening Stock line needs its opening-balance account (accountCode).");
            if (!string.IsNullOrWhiteSpace(accountCode))
            {
                // Accounts by code are loaded at most once, and only when some line names a code.
                codeAccounts ??= await _gl.LoadAccountsByCodeAsync(conn, tx, doc.CompanyId, ct);
                // A code missing from the loaded map throws instead of falling back.
                if (!codeAccounts.TryGetValue(accountCode, out counter!))
                    throw new TalroriaPostingException("ACCOUNT_CODE",
                        $"Line {line.LineNo}: accountCode '{accountCode}' is not an active posting account.");
            }

            var narration = doc.DocType == "OST" ? $"Opening Stock line {line.LineNo}" : $"{doc.DocType} line {line.LineNo}";
            // A positive delta debits Inventory and credits the counter account. A negative delta
            // swaps the sides using its absolute value, so -40 debits the counter 40 and credits
            // Inventory 40.
            if (amount > 0m)
            {
                rows.Add(new GlRow(inventory.Id, inventory.Code, amount, 0m, null, narration));
                rows.Add(new GlRow(counter.Id, counter.Code, 0m, amount, null, narration));
            }
            else
            {
                var take = -amount;
                rows.Add(new GlRow(counter.Id, counter.Code, take, 0m, null, narration));
                rows.Add(new GlRow(inventory.Id, inventory.Code, 0m, take, null, narration));
            }
        }

        return rows;
    }
    // SR per-line decision in extra.returnAction: RESTOCK (the default) or SCRAP.
    // Any other value is a failed preflight, not a guess.
    private static string SalesReturnAction(CalcLine line)
    {
        // A missing or blank extra means restock.
        if (string.IsNullOrWhiteSpace(line.Extra))
            return "RESTOCK";
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(line.Extra);
            // An absent or null returnAction also defaults to RESTOCK.
            if (!doc.RootElement.TryGetProperty("returnAction", out var element) ||
                element.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null)
                return "RESTOCK";
            if (element.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // The value is trimmed and upper-cased, so " scrap " becomes SCRAP, and a blank
                // string defaults to RESTOCK.
                var value = element.GetString()?.Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(value))
                    return "RESTOCK";
                if (value is "RESTOCK" or "SCRAP")
                    return value;
            }
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Only malformed JSON ends up here, and it is reported with the parser's message.
            throw new TalroriaPostingException("BAD_LINE_EXTRA", $"Line {line.LineNo}: SR line extra is not valid JSON: {ex.Message}");
        }
        // Reached when returnAction is a non-string value, such as a number or boolean, or any
        // other text, such as REPAIR.
        throw new TalroriaPostingException("RETURN_ACTION", $"Line {line.LineNo}: returnAction must be RESTOCK or SCRAP.");
    }
}
