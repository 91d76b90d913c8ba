/*
 * Turns posted documents into ledger rows and stock effects: journal lines become base-currency GL
 * rows with optional invoice allocations, and stock receipts and value changes are applied under
 * average or layer costing. Landed cost on purchase invoices is moved from service value into
 * stock, and inbound serial numbers are registered. Item balances and cost layers are held in
 * caller-owned dictionaries, so every call made in one transaction reuses the first loaded balance
 * or layer list. All database work runs on the passed connection and transaction.
 */
using System.Data;
using Dapper;
using Npgsql;
using Talroria.Contracts.Documents;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Builds one or more base-currency GL rows per non-zero journal line and rejects the journal
    /// unless base debits equal base credits exactly. Plain lines are converted by telescoping
    /// running totals: for lines of 10, 10 and 10 the debits are ToBase(10)-ToBase(0),
    /// ToBase(20)-ToBase(10) and ToBase(30)-ToBase(20), which sum to ToBase(30).
    /// </summary>
    private static async Task<List<GlRow>> BuildJournalGlRowsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        DocHeader doc,
        IReadOnlyDictionary<string, AccountRef> byCode,
        IReadOnlyDictionary<string, AccountRef> accountsByType,
        IReadOnlyList<JournalLine> lines,
        FxContext fx,
        CancellationToken ct)
    {
        var rows = new List<GlRow>();
        decimal totalDebit = 0m, totalCredit = 0m;
        decimal plainDebitDoc = 0m, plainCreditDoc = 0m;
        foreach (var l in lines)
        {
            // Lines with neither side set are ignored and produce no row, so a document of only
            // zero lines ends in NO_LINES.
            if (l.Debit == 0m && l.Credit == 0m) continue;
            if (!byCode.TryGetValue(l.AccountCode, out var a))
                throw new TalroriaPostingException("ACCOUNT_MAP",
                    $"{doc.DocType} line account code '{l.AccountCode}' does not exist in this company's chart.");

            if (l.Allocations is { Count: > 0 } allocations)
            {
                // A line must be single-sided because the debit/credit side alone decides the
                // allocation direction and the side of every row emitted below.
                if (l.Debit > 0 && l.Credit > 0)
                    throw new TalroriaPostingException("JV_ALLOC_SIDE",
                        $"{doc.DocType} line '{l.AccountCode}' carries both debit and credit — allocations require a single-sided line.");
                bool isReceivable;
                // Receivable is checked first, so an account mapped to both types is treated as
                // receivable.
                if (accountsByType.TryGetValue("Receivable", out var recv) && recv.Id == a.Id) isReceivable = true;
                else if (accountsByType.TryGetValue("Payable", out var pay) && pay.Id == a.Id) isReceivable = false;
                else throw new TalroriaPostingException("JV_ALLOC_CONTROL",
                    $"{doc.DocType} line '{l.AccountCode}' is not this company's Receivable/Payable control account — allocations require a control-account line.");
                if (l.PartyId is not { } party) throw new TalroriaPostingException("JV_ALLOC_PARTY", $"{doc.DocType} line '{l.AccountCode}' carries allocations but no party.");

                decimal lineAmountDoc = l.Debit > 0 ? l.Debit : l.Credit;
                decimal picksDoc = allocations.Sum(p => p.Amount);
                // Allocations may exceed the line by at most half a document-currency unit before
                // the line is rejected.
                if (picksDoc > lineAmountDoc + fx.DocHalfUnit)
                    throw new TalroriaPostingException("JV_ALLOC_OVER",
                        $"{doc.DocType} line '{l.AccountCode}' allocations {picksDoc} exceed the line's own amount {lineAmountDoc}.");

                bool isDebitLine = l.Debit > 0;
                // A debit on the receivable account or a credit on the payable account goes to
                // AllocateReinstateAsync; the opposite sides go to AllocateManualAsync.
                IReadOnlyList<InvoiceAllocation> applied = isDebitLine == isReceivable
                    ? await AllocateReinstateAsync(conn, tx, doc, party, a.Id, isReceivable, allocations, ct)
                    : await AllocateManualAsync(conn, tx, doc, party, a.Id, isReceivable, allocations, ct);

                // Each applied allocation becomes its own row tagged with the allocated document's
                // id, using the base amount returned by the allocation call rather than a fresh
                // conversion.
                foreach (var ia in applied)
                {
                    if (isDebitLine)
                    {
                        rows.Add(new GlRow(a.Id, a.Code, ia.BaseAmount, 0m, party, l.Narration, ia.DocId, l.CostCenterId, l.JobCenterId, l.ProjectCenterId));
                        totalDebit += ia.BaseAmount;
                    }
                    else
                    {
                        rows.Add(new GlRow(a.Id, a.Code, 0m, ia.BaseAmount, party, l.Narration, ia.DocId, l.CostCenterId, l.JobCenterId, l.ProjectCenterId));
                        totalCredit += ia.BaseAmount;
                    }
                }

                // Whatever the allocations leave over is posted as an untagged row; for a 100 line
                // with 60 allocated, 40 is converted on its own. A residual no larger than half a
                // unit is dropped.
                decimal residualDoc = lineAmountDoc - picksDoc;
                if (residualDoc > fx.DocHalfUnit)
                {
                    decimal residualBase = fx.ToBase(residualDoc);
                    if (isDebitLine)
                    {
                        rows.Add(new GlRow(a.Id, a.Code, residualBase, 0m, party, l.Narration, null, l.CostCenterId, l.JobCenterId, l.ProjectCenterId));
                        totalDebit += residualBase;
                    }
                    else
                    {
                        rows.Add(new GlRow(a.Id, a.Code, 0m, residualBase, party, l.Narration, null, l.CostCenterId, l.JobCenterId, l.ProjectCenterId));
                        totalCredit += residualBase;
                    }
                }
            }
            else
            {
                // Each plain line's base amount is the change in the converted running total, so
                // rounding never accumulates across plain lines.
                decimal debit = fx.ToBase(plainDebitDoc + l.Debit) - fx.ToBase(plainDebitDoc),
                    credit = fx.ToBase(plainCreditDoc + l.Credit) - fx.ToBase(plainCreditDoc);
                plainDebitDoc += l.Debit; plainCreditDoc += l.Credit;
                rows.Add(new GlRow(a.Id, a.Code, debit, credit, l.PartyId, l.Narration, null, l.CostCenterId, l.JobCenterId, l.ProjectCenterId));
                totalDebit += debit; totalCredit += credit;
            }
        }
        if (rows.Count == 0) throw new TalroriaPostingException("NO_LINES", $"{doc.DocType} has no non-zero lines in extra->'lines'.");
        // Compared exactly in base currency; lines without allocations are converted on running
        // totals, so their rounding matches the converted document totals.
        if (totalDebit != totalCredit)
            throw new TalroriaPostingException("UNBALANCED", $"{doc.DocType} Σdebit {totalDebit} != Σcredit {totalCredit} — journal must balance.");
        return rows;
    }

    /// <summary>Loads an item's stock balance once per transaction, then returns the cached value.</summary>
    private async Task<CostingEngine.ItemBalance> BalanceAsync(
        Dictionary<Guid, CostingEngine.ItemBalance> cache, NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid itemId, CancellationToken ct)
    {
        // The cache is keyed by item only, so later calls for the same item in any warehouse get
        // the first loaded balance.
        if (!cache.TryGetValue(itemId, out var b)) cache[itemId] = b = await _costing.LoadBalanceAsync(conn, tx, companyId, itemId, ct);
        return b;
    }

    /// <summary>
    /// Loads cost layers once per item and warehouse; the method argument only matters on that
    /// first load.
    /// </summary>
    private async Task<List<CostingEngine.CostLayer>> LayerBalanceAsync(
        Dictionary<(Guid ItemId, Guid WarehouseId), List<CostingEngine.CostLayer>> cache,
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid itemId, Guid warehouseId,
        string method, CancellationToken ct)
    {
        var key = (itemId, warehouseId);
        if (!cache.TryGetValue(key, out var layers))
            cache[key] = layers = await _costing.LoadLayersAsync(conn, tx, companyId, itemId, warehouseId, method, ct);
        return layers;
    }

    private async Task<StockMove> ApplyInAsync(
        Dictionary<(Guid ItemId, Guid WarehouseId), List<CostingEngine.CostLayer>> layerCache,
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid itemId, Guid warehouseId, string method, CostingEngine.ItemBalance balance,
        decimal qty, decimal value, CancellationToken ct)
    {
        // Average methods need only the item balance; FIFO and LIFO also need the warehouse's
        // layer list.
        if (!IsLayerCost(method)) return _costing.ApplyIn(balance, qty, value);
        var layers = await LayerBalanceAsync(layerCache, conn, tx, companyId, itemId, warehouseId, method, ct);
        return _costing.ApplyLayerIn(balance, layers, qty, value);
    }

    /// <summary>
    /// Finds a cost for an item with no usable balance: the rate of the latest positive receipt,
    /// otherwise the item's standard cost rounded to four places, otherwise zero with no source.
    /// </summary>
    private static async Task<(decimal Cost, string? Source)> FallbackCostAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid itemId, CancellationToken ct)
    {
        var rate = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            @"SELECT rate FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @ItemId AND qty_in > 0 AND rate > 0 AND NOT is_deleted
ORDER BY posted_at DESC, row_version DESC LIMIT 1",
            new { CompanyId = companyId, ItemId = itemId }, tx, cancellationToken: ct, flags: CommandFlags.Buffered));
        // Ties on posted_at are broken by the highest row_version, so the result is deterministic.
        if (rate is > 0) return (rate.Value, "LAST_RECEIPT");
        var standard = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "SELECT standard_cost FROM item WHERE id = @Id",
            new { Id = itemId }, tx, cancellationToken: ct, flags: CommandFlags.Buffered));
        // A null, zero or negative standard cost yields (0, null), which tells the caller no
        // fallback was found.
        return standard is > 0 ? (MoneyMath.Round4(standard.Value), "STANDARD") : (0m, null);
    }

    private async Task<StockMove> ApplyValueAdjustAsync(
        Dictionary<(Guid ItemId, Guid WarehouseId), List<CostingEngine.CostLayer>> layerCache,
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid itemId, Guid warehouseId, string method, CostingEngine.ItemBalance balance,
        decimal valueDelta, CancellationToken ct)
    {
        // Same split as ApplyInAsync, but for a value change with no quantity.
        if (!IsLayerCost(method)) return _costing.ApplyValueAdjustment(balance, valueDelta);
        var layers = await LayerBalanceAsync(layerCache, conn, tx, companyId, itemId, warehouseId, method, ct);
        return _costing.ApplyLayerValueAdjustment(balance, layers, valueDelta);
    }

    private static bool IsLayerCost(string method) => method is "FIFO" or "LIFO";

    /// <summary>
    /// Null, blank or unrecognised methods fall back to MAVG; " weighted " trims and upper-cases to
    /// WEIGHTED and maps to WAVG.
    /// </summary>
    private static string NormalizeCostMethod(string? method) => method?.Trim().ToUpperInvariant() switch
    {
        "FIFO" => "FIFO",
        "LIFO" => "LIFO",
        "WAVG" or "WEIGHTED" or "WEIGHTED AVERAGE" => "WAVG",
        _ => "MAVG",
    };

    /// <summary>
    /// SI and POS lines sourced from a DN move nothing, since DN itself is listed as moving stock;
    /// likewise PI lines sourced from a GRN. SR lines move stock unless the return action is SCRAP.
    /// Unlisted types never move stock.
    /// </summary>
    private static bool LineMovesStock(string docType, CalcLine line, string? headerRefDocType, IReadOnlyDictionary<Guid, string> sourceTypesByLine) =>
        docType switch
        {
            "SI" or "POS" => SourceTypeFor(line, headerRefDocType, sourceTypesByLine) is not "DN",
            "SR" => SalesReturnAction(line) is not "SCRAP",
            "DN" or "PR" or "GRN" or "STN" or "ADJ" or "MFG" => true,
            "PI" => SourceTypeFor(line, headerRefDocType, sourceTypesByLine) is not "GRN",
            _ => false,
        };

    /// <summary>
    /// A per-line source type wins over the header's reference type.
    /// </summary>
    private static string? SourceTypeFor(CalcLine line, string? headerRefDocType, IReadOnlyDictionary<Guid, string> sourceTypesByLine) =>
        sourceTypesByLine.TryGetValue(line.LineId, out var raw) ? raw : headerRefDocType;

    /// <summary>
    /// Moves landedCost out of the invoice's service value into the stock value of GRN-sourced
    /// lines, applying a value adjustment per item and warehouse and returning the adjusted stock
    /// and service nets.
    /// </summary>
    private async Task<(decimal StockNetAtPost, decimal ServiceNetAtPost)> ApplyLandedCostAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        DocHeader doc,
        IReadOnlyList<CalcLine> lines,
        IReadOnlyDictionary<Guid, string> sourceTypesByLine,
        decimal landedCost,
        List<(CalcLine L, Guid ItemId, Guid Wh, StockMove Move)> stockRows,
        Dictionary<Guid, decimal> costAtPost,
        Dictionary<Guid, CostingEngine.ItemBalance> balances,
        Dictionary<(Guid ItemId, Guid WarehouseId), List<CostingEngine.CostLayer>> layerCache,
        decimal piStockNet,
        decimal piServiceNet,
        CancellationToken ct)
    {
        // The landed cost must already be inside the service lines, since it is subtracted from
        // their net.
        if (piServiceNet < landedCost)
            throw new TalroriaPostingException("LANDED_COST",
                $"PI landedCost {landedCost} must be included in non-stock freight/service lines before posting.");

        // Passing null as the header type means only lines with their own GRN source qualify.
        var targets = lines
            .Where(l => l.ItemType == "STOCK" && l.ItemId is not null && SourceTypeFor(l, null, sourceTypesByLine) == "GRN")
            .Select(l => (Line: l, ItemId: l.ItemId!.Value, WarehouseId: l.WarehouseId ?? doc.WarehouseId))
            .ToList();
        if (targets.Count == 0)
            throw new TalroriaPostingException("LANDED_COST", "PI landedCost requires at least one GRN-sourced stock line.");
        if (targets.Any(t => t.WarehouseId is null))
            throw new TalroriaPostingException("NO_WAREHOUSE", "PI landedCost target lines require a warehouse.");

        decimal totalBasis = targets.Sum(t => t.Line.Net);
        if (totalBasis <= 0m)
            throw new TalroriaPostingException("LANDED_COST", "PI landedCost allocation requires positive stock-line value.");

        decimal adjustedStockNet = piStockNet + landedCost;
        decimal adjustedServiceNet = piServiceNet - landedCost;
        // Lines are merged by item and warehouse; each group's representative is its
        // lowest-numbered line, and groups are processed in that line order.
        var groups = targets
            .GroupBy(t => (t.ItemId, WarehouseId: t.WarehouseId!.Value))
            .Select(g => (
                g.Key.ItemId,
                g.Key.WarehouseId,
                Basis: g.Sum(x => x.Line.Net),
                Line: g.OrderBy(x => x.Line.LineNo).First().Line))
            .OrderBy(g => g.Line.LineNo)
            .ToList();

        decimal allocated = 0m;
        for (int i = 0; i < groups.Count; i++)
        {
            var g = groups[i];
            // The last group takes the remainder so the amounts sum exactly to landedCost: 100
            // split over bases 1, 1, 1 gives 33.3333, 33.3333 and 33.3334.
            decimal amount = i == groups.Count - 1
                ? landedCost - allocated
                : MoneyMath.Round4(landedCost * g.Basis / totalBasis);
            allocated += amount;
            // A zero share creates no stock row and no cost entry.
            if (amount == 0m) continue;

            string costMethod = NormalizeCostMethod(g.Line.CostMethod);
            var bal = await BalanceAsync(balances, conn, tx, doc.CompanyId, g.ItemId, ct);
            var move = IsLayerCost(costMethod)
                ? _costing.ApplyLayerValueAdjustment(bal, await LayerBalanceAsync(layerCache, conn, tx, doc.CompanyId, g.ItemId, g.WarehouseId, costMethod, ct), amount)
                : _costing.ApplyValueAdjustment(bal, amount);
            stockRows.Add((g.Line, g.ItemId, g.WarehouseId, move));
            // The post-adjustment average cost is stored under the representative line only.
            costAtPost[g.Line.LineId] = move.MavgAfter;
        }

        return (adjustedStockNet, adjustedServiceNet);
    }

    // ---------- SERIAL register ----------

    private static async Task RegisterInboundSerialsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        DocHeader doc, IReadOnlyList<CalcLine> lines,
        string? headerRefDocType, IReadOnlyDictionary<Guid, string> sourceTypesByLine,
        Guid userId, CancellationToken ct)
    {
        // Only GRN and PI documents register serials; all other types return without touching the
        // database.
        if (doc.DocType != "GRN" && doc.DocType != "PI") return;
        // Duplicates are caught across every line of the document, ignoring case, matching the
        // upper() comparison used against the table.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            var moves = LineMovesStock(doc.DocType, line, headerRefDocType, sourceTypesByLine);
            var serials = (line.SerialNos ?? Array.Empty<string>()).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            // Non-moving lines are skipped before any serial rule, so a PI line sourced from a GRN
            // needs no serials.
            if (!moves) continue;
            if (line.TrackSerial && serials.Length == 0)
                throw new TalroriaPostingException("SERIAL_REQUIRED", $"Line {line.LineNo}: serial-tracked item requires serialNos.");
            if (serials.Length == 0) continue;
            var itemId = line.ItemId ?? throw new TalroriaPostingException("SERIAL_ITEM", $"Line {line.LineNo}: serialNos require an item.");
            // Base quantity must be whole and equal the serial count; 3 units need 3 serials, and
            // 2.5 units always fail.
            if (line.BaseQty != decimal.Truncate(line.BaseQty) || serials.Length != line.BaseQty)
                throw new TalroriaPostingException("SERIAL_COUNT", $"Line {line.LineNo}: serialNos count must equal base quantity {line.BaseQty}.");
            // The line's warehouse is used first, then the document's.
            var warehouseId = line.WarehouseId ?? doc.WarehouseId ?? throw new TalroriaPostingException("NO_WAREHOUSE", $"Line {line.LineNo}: serialNos require a warehouse.");
            foreach (var serial in serials)
                if (!seen.Add(serial)) throw new TalroriaPostingException("SERIAL_DUPLICATE", $"Line {line.LineNo}: duplicate serial '{serial}' in this document.");

            // Reports the alphabetically first serial already registered for the company, ignoring
            // case, before any of this line's serials are inserted.
            var exists = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                @"SELECT serial_no
FROM serial_unit
WHERE company_id = @CompanyId AND upper(serial_no) = ANY(@Serials) AND NOT is_deleted
ORDER BY serial_no
LIMIT 1",
                new { CompanyId = doc.CompanyId, Serials = serials.Select(x => x.ToUpperInvariant()).ToArray() }, tx, cancellationToken: ct, flags: CommandFlags.Buffered));
            if (exists is not null) throw new TalroriaPostingException("SERIAL_EXISTS", $"Serial '{exists}' already exists in this company.");

            foreach (var serial in serials)
            {
                // Each serial is inserted as IN_STOCK in the resolved warehouse and rack, linked
                // to this document inside the same transaction.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO serial_unit
  (company_id, item_id, serial_no, status, warehouse_id, rack_id, current_doc_id, updated_by)
VALUES
  (@CompanyId, @ItemId, @SerialNo, 'IN_STOCK', @WarehouseId, @RackId, @DocId, @UserId)",
                    new
                    {
                        CompanyId = doc.CompanyId,
                        ItemId = itemId,
                        SerialNo = serial,
                        WarehouseId = warehouseId,
                        RackId = line.RackId,
                        DocId = doc.Id,
                        UserId = userId,
                    }, tx, cancellationToken: ct, flags: CommandFlags.Buffered));
            }
        }
    }
}
