/*
 * Turns a journal document's JSON lines into VAT rows, and costs an outgoing stock move. The VAT
 * path parses the document's Extra JSON and checks each tax code against active, non-deleted rows
 * in the tax_code table. It then merges the lines into buckets. The stock path may first look up a
 * fallback cost. It then hands the move to the costing engine, using either cost layers or the
 * plain balance.
 */
using System.Text.Json;
using System.Linq;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    internal enum PostingOp { Submit, Amend, Cancel }

    /// <summary>
    /// Returns an empty list when Extra is blank or has no "lines" array, or when every line is
    /// skipped. Lines without a non-blank string taxCode are skipped silently.
    /// </summary>
    private static async Task<List<VatRow>> ForeignCurrencyJournalVatAsync(PostingEngine.DocHeader doc, NpgsqlConnection conn, NpgsqlTransaction? tx, CancellationToken ct)
    {
        using var lines = JsonDocument.Parse(string.IsNullOrWhiteSpace(doc.Extra) ? "{}" : doc.Extra);
        if (!lines.RootElement.TryGetProperty("lines", out var draftJson) || draftJson.ValueKind != JsonValueKind.Array)
            return new List<VatRow>();

        var drafts = new List<JournalVatDraft>();
        foreach (var draft in draftJson.EnumerateArray())
        {
            if (!draft.TryGetProperty("taxCode", out var codeJson) || codeJson.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(codeJson.GetString()))
                continue;
            // Codes are trimmed and upper-cased here, so " vat5 " and "VAT5" name the same code.
            var taxCode = codeJson.GetString()!.Trim().ToUpperInvariant();
            var direction = RequiredJournalVatDirection(draft, taxCode);
            var taxable = RequiredJournalVatDecimal(draft, "taxable", taxCode, doc.DocDecimals);
            var vat = RequiredJournalVatDecimal(draft, "vat", taxCode, doc.DocDecimals);
            if (taxable == 0m && vat == 0m) continue;   // empty draft carries no VAT truth.
            drafts.Add(new JournalVatDraft(taxCode, direction, taxable, vat));
        }
        if (drafts.Count == 0) return new List<VatRow>();

        var codes = drafts.Select(d => d.TaxCode)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var rows = await conn.QueryAsync<AdvanceTaxRow>(new CommandDefinition(
            @"SELECT code AS Code, id AS TaxCodeId, rate AS Rate,
       vat_box_sale AS BoxSale, vat_box_purchase AS BoxPurchase
FROM tax_code
WHERE code = ANY(@Codes) AND is_active AND NOT is_deleted",
            new { Codes = codes }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        var byCode = rows.AsList().ToDictionary(t => t.Code, StringComparer.OrdinalIgnoreCase);
        // If any draft's code has no matching row, the whole call fails with JV_TAX; no partial
        // result is returned.
        foreach (var draft in drafts)
            if (!byCode.ContainsKey(draft.TaxCode)) throw new TalroriaPostingException("JV_TAX",
                $"JV taxCode '{draft.TaxCode}' is not active.");

        // Bucket by Direction|TaxCodeId|Vat201Box.
        return drafts.Select(d =>
            {
                var r = byCode[d.TaxCode];
                // Only the direction "OUTPUT" takes the sale box; every other direction takes the
                // purchase box.
                return new VatRow(d.Direction, r.TaxCodeId, d.Taxable, d.Vat,
                    d.Direction == "OUTPUT" ? r.BoxSale : r.BoxPurchase);
            })
            .GroupBy(v => (v.Direction, v.TaxCodeId, v.Vat201Box))
            .Select(g => new VatRow(g.Key.Direction, g.Key.TaxCodeId,
                g.Sum(v => v.Taxable), g.Sum(v => v.Vat), g.Key.Vat201Box))
            // Buckets that net to 0/0 carry no tax truth.
            .Where(v => v.Taxable != 0m || v.Vat != 0m)
            .ToList();
    }

    private async Task<StockMove> ApplyOutAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid itemId, CostingEngine.ItemBalance balance, decimal qty, string method,
        Dictionary<(Guid ItemId, Guid WarehouseId), List<CostingEngine.CostLayer>>? layerCache, Guid warehouseId, CancellationToken ct)
    {
        string? orphan = null;
        // Fallback is tried only when stock on hand is short of qty and the moving average is zero
        // or negative.
        if (balance.Qty < qty && balance.Mavg <= 0m)
        {
            var (fb, orph) = await FallbackCostAsync(conn, tx, companyId, itemId, ct);
            // Only a positive fallback replaces Mavg. If none is found, the orphan marker becomes
            // "NONE".
            if (fb > 0m) balance.Mavg = fb;
            orphan = fb > 0m ? orph : "NONE";
        }
        var move = IsLayerCost(method)
            ? _costing.ApplyLayerOut(balance, await LayerBalanceAsync(
                layerCache, conn, tx, companyId, itemId, warehouseId, method, ct), qty, method)
            : _costing.ApplyOut(balance, qty);
        // The fallback tag is written only when costing produced no layer JSON of its own, so
        // existing layer details are kept.
        if (orphan is not null && move.CostLayerJson is null)
            move = move with { CostLayerJson = JsonSerializer.Serialize(
                new Dictionary<string, string> { ["source"] = "NEGATIVE-FALLBACK", ["orphan"] = orphan }) };
        return move;
    }
}
