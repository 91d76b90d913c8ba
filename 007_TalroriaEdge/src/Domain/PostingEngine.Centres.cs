/*
 * Provides four helpers for the posting engine. The first resolves center codes through a
 * dictionary owned by the caller; the second uses it to put the centres a document names on its
 * journal rows. The third costs outbound stock, seeding a fallback average when
 * needed before handing off to `_costing`. The fourth reads journal VAT lines from the document's
 * Extra JSON, checks them against `tax_code` rows in the same transaction, and returns summed
 * VatRow totals. Both caches are passed in, so they last as long as the caller keeps them.
 */
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Resolve a cost, job or project center code to its id. One lookup per distinct code per posting, not per row.
    /// </summary>
    private static async Task<Guid?> ResolveCenterIdAsync(
        Dictionary<(char Kind, string Code), Guid?> cache,
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        DocHeader doc,
        char kind,
        string code,
        CancellationToken ct)
    {
        // A blank or whitespace code returns null without querying or caching anything.
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }
        // The key is trimmed and upper-cased, so " cc1" and "CC1" share one cache entry.
        var key = (kind, code.Trim().ToUpperInvariant());
        if (cache.TryGetValue(key, out var hit))
        {
            return hit;
        }
        // Any kind other than 'C' or 'J' goes to the project center lookup.
        var id = kind switch
        {
            'C' => await ResolveCostCenterIdAsync(conn, tx, doc.CompanyId, code, ct),
            'J' => await ResolveJobCenterIdAsync(conn, tx, doc.CompanyId, code, ct),
            _ => await ResolveProjectCenterIdAsync(conn, tx, doc.CompanyId, code, ct),
        };
        // Null results are cached too, so an unknown code is queried only once per cache.
        cache[key] = id;
        return id;
    }

    /// <summary>
    /// The document's centres on its journal: the cost, job and project centre its header names go on
    /// every row that has none; lines naming their own centres then share out the rows their role
    /// weighs, as LineDimensionSplitter maps them.
    /// </summary>
    private static async Task<List<GlRow>> ApplyCentresAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        IReadOnlyList<CalcLine> lines, IReadOnlyList<(CalcLine Line, Guid ItemId, Guid WarehouseId, StockMove Move)> stockRows,
        List<GlRow> rows, CancellationToken ct)
    {
        var cache = new Dictionary<(char Kind, string Code), Guid?>();
        async Task<(Guid? Cost, Guid? Job, Guid? Project)> CentresOf(string? extra) => (
            await ResolveCenterIdAsync(cache, conn, tx, doc, 'C', ExtraString(extra, "costCenterCode") ?? "", ct),
            await ResolveCenterIdAsync(cache, conn, tx, doc, 'J', ExtraString(extra, "jobCenterCode") ?? "", ct),
            await ResolveCenterIdAsync(cache, conn, tx, doc, 'P', ExtraString(extra, "projectCenterCode") ?? "", ct));
        var head = await CentresOf(doc.Extra);
        rows = rows.Select(r => r with
        {
            CostCenterId = r.CostCenterId ?? head.Cost, JobCenterId = r.JobCenterId ?? head.Job, ProjectCenterId = r.ProjectCenterId ?? head.Project,
        }).ToList();
        var shares = new List<LineShare>();
        foreach (var l in lines)
        {
            var c = await CentresOf(l.Extra);
            var stock = l.ItemId is not null && !string.Equals(l.ItemType, "SERVICE", StringComparison.OrdinalIgnoreCase);
            shares.Add(new LineShare(c.Cost, c.Job, c.Project, l.Net, stock ? l.Net : 0m, stock ? 0m : l.Net, l.Vat,
                Math.Abs(stockRows.Where(s => s.Line.LineId == l.LineId).Sum(s => s.Move.ValueDelta))));
        }
        var hasLineCentres = shares.Any(s => s.CostCenterId is not null || s.JobCenterId is not null || s.ProjectCenterId is not null);
        return LineDimensionSplitter.Split(doc.DocType, rows, shares, hasLineCentres, doc.DocDecimals);
    }

    /// <summary>
    /// Cost an outbound move. When stock goes negative with no moving average, a fallback cost is used and its
    /// source is recorded on the move.
    /// </summary>
    private async Task<StockMove> ApplyOutAsync(
        Dictionary<(Guid, Guid), List<CostingEngine.CostLayer>> layerCache,
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid itemId,
        Guid warehouseId,
        CostingEngine.ItemBalance balance,
        decimal qty,
        string method,
        CancellationToken ct)
    {
        string? fallbackSource = null;
        // The fallback applies only when the requested quantity exceeds stock on hand and there is
        // no positive moving average. For example, on hand 2, qty 5 and Mavg 0 takes this branch.
        if (balance.Qty < qty && balance.Mavg <= 0m)
        {
            var (rate, source) = await FallbackCostAsync(conn, tx, companyId, itemId, ct);
            if (rate > 0m)
            {
                // The balance is changed in place, so the fallback rate becomes the average that
                // ApplyOut or ApplyLayerOut costs with, and it stays on the caller's balance
                // object.
                balance.Mavg = rate;
            }
            // "NONE" records that a fallback was tried but returned no positive rate.
            fallbackSource = rate > 0m ? source : "NONE";
        }
        StockMove move;
        if (IsLayerCost(method))
        {
            var layers = await LayerBalanceAsync(layerCache, conn, tx, companyId, itemId, warehouseId, method, ct, false);
            move = _costing.ApplyLayerOut(balance, layers, qty, method);
        }
        else
        {
            move = _costing.ApplyOut(balance, qty);
        }
        // JSON written by the costing step is kept. The fallback note is added only when that step
        // left CostLayerJson null.
        if (fallbackSource != null && move.CostLayerJson == null)
        {
            move.CostLayerJson = JsonSerializer.Serialize(new { method = "NEGATIVE-FALLBACK", source = fallbackSource });
        }
        return move;
    }

    /// <summary>
    /// VAT rows of a journal document: every line with a tax code must name an active tax code, and unless the
    /// document is customs-assessed its VAT must match the code's rate within a rounding tolerance.
    /// </summary>
    private static async Task<List<VatRow>> JournalVatRowsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CancellationToken ct)
    {
        // A missing Extra parses as an empty object, so the method returns an empty list.
        using var extra = JsonDocument.Parse(string.IsNullOrWhiteSpace(doc.Extra) ? "{}" : doc.Extra);
        if (!extra.RootElement.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
        {
            return new List<VatRow>();
        }
        var drafts = new List<JournalVatDraft>();
        foreach (var line in lines.EnumerateArray())
        {
            if (!line.TryGetProperty("taxCode", out var taxCode)
                || taxCode.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(taxCode.GetString()))
            {
                // Lines without a non-blank string taxCode are skipped rather than rejected.
                continue;
            }
            var code = taxCode.GetString()!.Trim().ToUpperInvariant();
            var direction = RequiredJournalVatDirection(line, code);
            var taxable = RequiredJournalVatDecimal(line, "taxable", code, doc.DocDecimals);
            var vat = RequiredJournalVatDecimal(line, "vat", code, doc.DocDecimals);
            // Lines whose taxable and VAT amounts are both zero are dropped before validation.
            if (taxable != 0m || vat != 0m)
            {
                drafts.Add(new JournalVatDraft(code, direction, taxable, vat));
            }
        }
        if (drafts.Count == 0)
        {
            return new List<VatRow>();
        }
        // A single query fetches all distinct codes.
        var codes = drafts.Select(d => d.TaxCode).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var rows = (await conn.QueryAsync<AdvanceTaxRow>(
            new CommandDefinition(
                """
                SELECT code AS Code, id AS TaxCodeId, rate AS Rate,
                       vat_box_sale AS BoxSale, vat_box_purchase AS BoxPurchase
                FROM tax_code
                WHERE code = ANY(@Codes) AND NOT is_deleted
                """,
                new { Codes = codes },
                tx,
                cancellationToken: ct))).AsList();
        var byCode = rows.ToDictionary(t => t.Code, StringComparer.OrdinalIgnoreCase);
        foreach (var d in drafts)
        {
            if (!byCode.ContainsKey(d.TaxCode))
            {
                // A code that is missing or deleted aborts the whole posting.
                throw new TalroriaPostingException("JV_TAX", "JV taxCode '" + d.TaxCode + "' is not active.");
            }
        }
        var customsAssessed = string.Equals(ExtraString(doc.Extra, "source"), "IMPORT_VAT", StringComparison.Ordinal);
        // When source is IMPORT_VAT, the rate check is skipped entirely.
        foreach (var d in drafts.Where(_ => !customsAssessed))
        {
            var expected = MoneyMath.Round(d.Taxable * byCode[d.TaxCode].Rate / 100m, doc.DocDecimals);
            // The tolerance grows with the number of drafts: 3 drafts give 0.02 + 0.015 = 0.035.
            // At a rate of 5 on a taxable amount of 100, the expected VAT is 5.00, so 5.03 passes
            // and 5.04 throws.
            if (Math.Abs(d.Vat - expected) > 0.02m + 0.005m * drafts.Count)
            {
                throw new TalroriaPostingException(
                    "JV_VAT_MISMATCH",
                    $"Tax code {d.TaxCode} is {byCode[d.TaxCode].Rate}%: VAT on a taxable amount of {d.Taxable} is {expected}, not {d.Vat}.");
            }
        }
        // Rows are summed per direction, tax code and box. Groups that net to zero are dropped, so
        // lines of +100/+5 and -100/-5 on one code yield nothing.
        return drafts
            .Select(d =>
            {
                var t = byCode[d.TaxCode];
                // OUTPUT uses the sale box. Every other direction uses the purchase box.
                return new VatRow(d.Direction, t.TaxCodeId, d.Taxable, d.Vat, d.Direction == "OUTPUT" ? t.BoxSale : t.BoxPurchase, null, null);
            })
            .GroupBy(v => (v.Direction, v.TaxCodeId, v.Vat201Box))
            .Select(g => new VatRow(g.Key.Direction, g.Key.TaxCodeId, g.Sum(v => v.Taxable), g.Sum(v => v.Vat), g.Key.Vat201Box, null, null))
            .Where(v => v.Taxable != 0m || v.Vat != 0m)
            .ToList();
    }
}
