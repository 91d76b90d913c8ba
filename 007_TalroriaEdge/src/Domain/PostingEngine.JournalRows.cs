/*
 * Builds balanced ledger rows for journal-type documents and supplies the stock-costing helpers
 * the posting engine uses. Each journal line is converted to base currency. A control-account line
 * with allocations is split into one row per allocated document, plus a residual row for any
 * unallocated amount, and the whole journal must balance exactly. Item balances and
 * per-item-per-warehouse cost layers are cached in dictionaries the caller passes in, so later
 * lines for the same key reuse the object loaded first. FIFO/LIFO items go through layer-aware
 * costing calls and every other method through balance-only calls, while the remaining helpers
 * read stock_ledger to price returns and decide which documents and lines move stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>Journal posting: GL rows from extra->'lines', with party allocations on control-account lines.</summary>
    private static async Task<List<GlRow>> BuildJournalGlRowsAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, DocHeader doc,
        IReadOnlyDictionary<string, AccountRef> byCode, IReadOnlyDictionary<string, AccountRef> accountsByType,
        IReadOnlyList<JournalLine> lines, FxContext fx, CancellationToken ct)
    {
        // Rows and both running totals are kept in base currency, so the final balance check
        // compares converted amounts rather than document amounts.
        var rows = new List<GlRow>();
        decimal totalDebit = 0, totalCredit = 0;
        decimal docDebit = 0, docCredit = 0;

        foreach (var l in lines)
        {
            // A line with no debit and no credit produces no row; if every line is like this, the
            // NO_LINES check after the loop fails the posting.
            if (l.Debit == 0 && l.Credit == 0) continue;
            // An account code missing from the chart fails the whole posting instead of skipping
            // the line.
            if (!byCode.TryGetValue(l.AccountCode, out var account))
                throw new TalroriaPostingException("ACCOUNT_MAP",
                    doc.DocType + " line account code '" + l.AccountCode + "' does not exist in this company's chart.");

            // Party allocations: only a single-sided line tied to the company's control account.
            if (l.Allocations is { Count: > 0 })
            {
                // A line with both sides positive cannot be allocated, because the allocation
                // direction is decided by which side is non-zero.
                if (l.Debit > 0 && l.Credit > 0)
                    throw new TalroriaPostingException("JV_ALLOC_SIDE",
                        doc.DocType + " line '" + l.AccountCode + "' carries both debit and credit — allocations require a single-sided line.");
                bool isReceivable;
                // The line counts as receivable or payable only when its account id equals the
                // company's Receivable or Payable entry in accountsByType; any other account with
                // allocations throws.
                if (accountsByType.TryGetValue("Receivable", out var recv) && recv.Id == account.Id) isReceivable = true;
                else if (accountsByType.TryGetValue("Payable", out var pay) && pay.Id == account.Id) isReceivable = false;
                else throw new TalroriaPostingException("JV_ALLOC_CONTROL",
                    doc.DocType + " line '" + l.AccountCode + "' is not this company's Receivable/Payable control account — allocations require a control-account line.");
                if (l.PartyId is null) throw new TalroriaPostingException("JV_ALLOC_PARTY",
                    doc.DocType + " line '" + l.AccountCode + "' carries allocations but no party.");
                var party = l.PartyId.Value;
                // Amounts here are in document currency. Allocations may exceed the line only by
                // half a document unit: with a half unit of 0.005, picks of 100.004 on a 100 line
                // pass and 100.01 throw.
                var lineAmountDoc = l.Debit > 0 ? l.Debit : l.Credit;
                var picksDoc = l.Allocations.Sum(p => p.Amount);
                if (picksDoc > lineAmountDoc + fx.DocHalfUnit)
                    throw new TalroriaPostingException("JV_ALLOC_OVER",
                        $"{doc.DocType} line '{l.AccountCode}' allocations {picksDoc} exceed the line's own amount {lineAmountDoc}.");
                // Reinstating when the line is on the receivable's debit side (or payable's credit side).
                bool isDebitLine = l.Debit > 0;
                // True for a receivable debit or a payable credit, which go to
                // AllocateReinstateAsync; a receivable credit or a payable debit goes to
                // AllocateManualAsync.
                var applying = isReceivable == isDebitLine;
                var splits = applying
                    ? await AllocateReinstateAsync(conn, tx, doc, party, account.Id, isReceivable, l.Allocations, ct)
                    : await AllocateManualAsync(conn, tx, doc, party, account.Id, isReceivable, l.Allocations, ct);
                // Each split already carries a base amount and the document it settles, so its row
                // is added on the line's own side without another conversion.
                foreach (var s in splits)
                {
                    if (isDebitLine)
                    {
                        rows.Add(new GlRow(account.Id, account.Code, s.BaseAmount, 0m, party, l.Narration, s.DocId, l.CostCenterId, l.JobCenterId, l.ProjectCenterId, null));
                        totalDebit += s.BaseAmount;
                    }
                    else
                    {
                        rows.Add(new GlRow(account.Id, account.Code, 0m, s.BaseAmount, party, l.Narration, s.DocId, l.CostCenterId, l.JobCenterId, l.ProjectCenterId, null));
                        totalCredit += s.BaseAmount;
                    }
                }
                // The unallocated part is converted on its own and booked with no target document.
                // A residual within half a document unit is dropped, so the line books only its
                // split amounts.
                var unapplied = lineAmountDoc - picksDoc;
                if (unapplied > fx.DocHalfUnit)
                {
                    var baseUn = fx.ToBase(unapplied);
                    if (isDebitLine)
                    {
                        totalDebit += baseUn;
                        rows.Add(new GlRow(account.Id, account.Code, baseUn, 0m, party, l.Narration, null, l.CostCenterId, l.JobCenterId, l.ProjectCenterId, null));
                    }
                    else
                    {
                        totalCredit += baseUn;
                        rows.Add(new GlRow(account.Id, account.Code, 0m, baseUn, party, l.Narration, null, l.CostCenterId, l.JobCenterId, l.ProjectCenterId, null));
                    }
                }
                continue; // the residual is already base; skip the ×rate conversion below
            }

            // Without allocations each side is converted from its running document total, so the
            // rounding does not build up across lines. The party is optional and copied as given.
            var dBase = fx.ToBase(docDebit + l.Debit) - fx.ToBase(docDebit);
            var cBase = fx.ToBase(docCredit + l.Credit) - fx.ToBase(docCredit);
            docDebit += l.Debit;
            docCredit += l.Credit;
            rows.Add(new GlRow(account.Id, account.Code, dBase, cBase, l.PartyId, l.Narration, null, l.CostCenterId, l.JobCenterId, l.ProjectCenterId, null));
            totalDebit += dBase;
            totalCredit += cBase;
        }

        // Raised only after the loop, once zero lines have been skipped and every account has been
        // resolved.
        if (rows.Count == 0)
            throw new TalroriaPostingException("NO_LINES", doc.DocType + " has no non-zero lines in extra->'lines'.");
        // There is no tolerance here: the base totals built from the rows must be exactly equal.
        if (totalDebit != totalCredit)
            throw new TalroriaPostingException("UNBALANCED",
                $"{doc.DocType} Σdebit {totalDebit} != Σcredit {totalCredit} — journal must balance.");
        return rows;
    }

    private async Task<CostingEngine.ItemBalance> BalanceAsync(
        Dictionary<Guid, CostingEngine.ItemBalance> cache, NpgsqlConnection conn,
        NpgsqlTransaction tx, Guid companyId, Guid itemId, CancellationToken ct)
    {
        // The balance is loaded once per item and the same object is returned to later callers in
        // this posting.
        if (!cache.TryGetValue(itemId, out var balance))
            cache[itemId] = balance = await _costing.LoadBalanceAsync(conn, tx, companyId, itemId, ct);
        return balance;
    }

    private async Task<List<CostingEngine.CostLayer>> LayerBalanceAsync(
        Dictionary<(Guid ItemId, Guid WarehouseId), List<CostingEngine.CostLayer>> cache,
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        Guid itemId, Guid warehouseId, string method, CancellationToken ct, bool trackDeficit = false)
    {
        // The cache key is item plus warehouse. trackDeficit only affects the first load for a
        // key, because later calls return the cached list unchanged.
        var key = (itemId, warehouseId);
        if (!cache.TryGetValue(key, out var layers))
            cache[key] = layers = await _costing.LoadLayersAsync(conn, tx, companyId, itemId, warehouseId, method, ct, trackDeficit);
        return layers;
    }

    private async Task<StockMove> ApplyInAsync(
        Dictionary<(Guid ItemId, Guid WarehouseId), List<CostingEngine.CostLayer>> layerCache,
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        Guid itemId, Guid warehouseId, string method,
        CostingEngine.ItemBalance balance, decimal qty, decimal value, CancellationToken ct)
    {
        // Only FIFO and LIFO keep layers; every other normalised method updates the item balance
        // alone.
        if (!IsLayerCost(method))
            return _costing.ApplyIn(balance, qty, value);
        // Receipts always load layers with deficit tracking off.
        var layers = await LayerBalanceAsync(layerCache, conn, tx, companyId, itemId, warehouseId, method, ct, false);
        return _costing.ApplyLayerIn(balance, layers, qty, value);
    }

    /// <summary>Deficit fallback cost: the item's last (latest-posted) positive receipt rate
    /// at any warehouse, else the item's <c>standard_cost</c>; type 'LAST_RECEIPT' | 'STANDARD' | NULL.</summary>
    private static async Task<(decimal Fallback, string? Type)> FallbackCostAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid itemId, CancellationToken ct)
    {
        // Takes the newest positive-rate receipt across all warehouses of the company, with
        // row_version breaking ties between rows posted at the same time.
        var receipt = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            @"SELECT rate FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @ItemId AND qty_in > 0 AND rate > 0 AND NOT is_deleted
ORDER BY posted_at DESC, row_version DESC LIMIT 1", new { CompanyId = companyId, ItemId = itemId },
            transaction: tx, cancellationToken: ct));
        // The receipt rate is returned as stored, while the standard cost below is rounded to four
        // places.
        if (receipt is > 0m) return (receipt.Value, "LAST_RECEIPT");
        var std = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "SELECT standard_cost FROM item WHERE id = @Id", new { Id = itemId }, transaction: tx, cancellationToken: ct));
        // A missing, zero or negative standard cost yields zero with a null type, so callers can
        // tell that no fallback was found.
        return std is > 0m ? (MoneyMath.Round4(std.Value), "STANDARD") : (0m, null);
    }

    private async Task<StockMove> ApplyValueAdjustAsync(
        Dictionary<(Guid ItemId, Guid WarehouseId), List<CostingEngine.CostLayer>> layerCache,
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        Guid itemId, Guid warehouseId, string method,
        CostingEngine.ItemBalance balance, decimal valueDelta, CancellationToken ct)
    {
        // Value-only adjustments follow the same split as receipts: non-layer methods adjust the
        // balance, and layer methods spread the delta over the cached layers.
        if (!IsLayerCost(method))
            return _costing.ApplyValueAdjustment(balance, valueDelta);
        var layers = await LayerBalanceAsync(layerCache, conn, tx, companyId, itemId, warehouseId, method, ct, false);
        return _costing.ApplyLayerValueAdjustment(balance, layers, valueDelta);
    }

    /// <summary>PR: the origin document's still-live stock value per unit for the item;
    /// null for a return with no origin or no positive quantity and value.</summary>
    private static async Task<decimal?> PurchaseOriginRateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CalcLine l, Guid itemId, CancellationToken ct)
    {
        // A return that does not reference an origin document gets no origin rate.
        if (doc.RefDocId is not { } origin) return null;
        var row = await conn.QuerySingleOrDefaultAsync<(decimal Qty, decimal Value)?>(new CommandDefinition(
            @"SELECT SUM(qty_in - qty_out), SUM(value_delta) FROM stock_ledger
WHERE doc_id = @Origin AND item_id = @ItemId AND NOT is_deleted", new { Origin = origin, ItemId = itemId },
            transaction: tx, cancellationToken: ct));
        // Net origin quantity and value must both be positive. For example, 10 units still holding
        // 250 give an unrounded rate of 25.
        return row is { } r && r.Qty > 0m && r.Value > 0m ? r.Value / r.Qty : null;
    }

    /// <summary>
    /// The comparison is exact, so callers are expected to pass a value already run through
    /// NormalizeCostMethod.
    /// </summary>
    private static bool IsLayerCost(string method) =>
        method == "FIFO" || method == "LIFO";

    /// <summary>
    /// Input is trimmed and upper-cased, so "weighted average" maps to WAVG. Null, blank or
    /// unrecognised methods all fall back to MAVG.
    /// </summary>
    private static string NormalizeCostMethod(string? method) => method?.Trim().ToUpperInvariant() switch
    {
        "FIFO" => "FIFO",
        "LIFO" => "LIFO",
        "WAVG" or "WEIGHTED" or "WEIGHTED AVERAGE" => "WAVG",
        _ => "MAVG"
    };

    /// <summary>SR return-to-stock priced off its origin line; null when the return stands alone.</summary>
    private static async Task<decimal?> ReceivedStockValueAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, CalcLine line, CancellationToken ct)
    {
        // Only a line that references its origin line can be priced this way; otherwise the caller
        // values the return some other way.
        if (line.RefLineId is not { } origin) return null;
        // COALESCE turns an origin line with no live ledger rows into zero quantity and value,
        // which the next step treats as no price.
        var (qty, value) = await conn.QuerySingleOrDefaultAsync<(decimal Qty, decimal Value)>(new CommandDefinition(
            @"SELECT COALESCE(SUM(qty_out - qty_in), 0) AS Qty, COALESCE(-SUM(value_delta), 0) AS Value
FROM stock_ledger WHERE doc_line_id = @Line AND NOT is_deleted", new { Line = origin }, transaction: tx, cancellationToken: ct));
        // Applies the value the origin sale took out per unit to the returned quantity. For
        // example, 4 units issued at 100 with 2 returned give 100 / 4 * 2 = 50.00. An origin that
        // issued nothing yields null.
        return qty <= 0m ? null : MoneyMath.Round4(value / qty * line.BaseQty);
    }

    /// <summary>Footer gates: DN/GRN honour the <c>noStock</c> flag; <c>updateStock=false</c> on an
    /// SI/SR/PI/PR turns stock off; anything else reads true.</summary>
    private static bool UpdatesStock(DocHeader doc)
    {
        // DN and GRN depend only on the noStock flag and never look at updateStock.
        if (doc.DocType is "DN" or "GRN") return !WfFlag(doc.Extra, "noStock");
        // Other document types, and SI/SR/PI/PR with no extra JSON, always move stock.
        if (doc.DocType is not ("SI" or "SR" or "PI" or "PR") || string.IsNullOrWhiteSpace(doc.Extra)) return true;
        try
        {
            using var extra = JsonDocument.Parse(doc.Extra);
            // A missing updateStock property keeps stock on.
            if (!extra.RootElement.TryGetProperty("updateStock", out var el)) return true;
            // Only JSON false or the string "false" (trimmed, any case) turns stock off; numbers,
            // null and other strings leave it on. Malformed JSON is also treated as on.
            return el.ValueKind switch
            {
                JsonValueKind.False => false,
                JsonValueKind.String => !string.Equals(el.GetString()?.Trim(), "false", StringComparison.OrdinalIgnoreCase),
                _ => true
            };
        }
        catch (JsonException) { return true; }
    }

    /// <summary>Does this line move stock? SI/POS lines sourced from a DN, PI lines sourced from a GRN
    /// and SR lines marked SCRAP do not.</summary>
    private static bool LineMovesStock(
        string docType, CalcLine line, string? headerRefDocType,
        IReadOnlyDictionary<Guid, string> sourceTypesByLine, bool updatesStock = true) =>
        docType switch
        {
            "SI" or "POS" => updatesStock && SourceTypeFor(line, headerRefDocType, sourceTypesByLine) != "DN",
            "SR" => updatesStock && SalesReturnAction(line) != "SCRAP",
            "PR" => updatesStock,
            "DN" or "GRN" => updatesStock,
            "STN" or "ADJ" or "OST" or "MFG" => true,
            "PI" => updatesStock && SourceTypeFor(line, headerRefDocType, sourceTypesByLine) != "GRN",
            _ => false
        };

    /// <summary>DN vs GRN side of the dual-source asymmetry: the line's own captured source, else the header's.</summary>
    private static string? SourceTypeFor(
        CalcLine line, string? headerRefDocType,
        IReadOnlyDictionary<Guid, string> sourceTypesByLine) =>
        sourceTypesByLine.TryGetValue(line.LineId, out var t) ? t : headerRefDocType;
}
