using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Data;

namespace Talroria.Edge.Domain;

/// <summary>
/// Posting sequence for stock / sales one-offs / purchases — the C++ SP_FirstSalesVerify,
/// SP_RePostItems and SP_VerifyAccounts collapsed into a single ordered, transactional pass.
/// It validates, recomputes every document figure itself (never trusting the client's totals),
/// moves stock and cost, and writes the matched stock_ledger / gl_entry / vat_entry rows. The whole run is
/// one PostgreSQL transaction: any failure rolls the document back to draft and nothing posts.
///
/// ORDERING — on submit, per document:  validate → allocate ids → compute lines, totals, tax
/// (VAT vs RCM) → stock moves (consume/credit) → GL lines (stock DR/CR, cost, tax, party, discount, rounding)
/// → VAT ledger rows (+/-, RCM columns) → party outstanding delta → lock & mark.
/// Amend is the mirror image: reverse the document's own rows, flip is_reversal, re-number, re-post with user edits.
/// </summary>
public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>Compute lines, recompute the document, compute VAT/RCM rows and the gross/net/vat split.</summary>
    private static DocCalc Compute(
        DocHeader doc, List<LineData> lines, bool ignoreDocDiscount = false, decimal? targetGross = null,
        bool ignoreAfterTax = false)
    {
        // An empty document is refused before anything is computed, which also keeps widest at a
        // valid index.
        if (lines.Count == 0) throw new TalroriaPostingException("NO_LINES", $"Document {doc.DocNo} has no lines to post.");
        var decimals = doc.DocDecimals;

        // 1 + 2: per-line gross less the line discount, the document gross from the rounded line nets,
        //        then the document discount prorated over the lines.
        var net = new decimal[lines.Count];
        var lineSum = 0m;
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            var amount = l.Qty * l.Rate;
            // Only the percentage discount is rounded to 4 places here; the fixed DiscAmt is taken
            // as given, and the unrounded net feeds lineSum.
            net[i] = amount - l.DiscAmt - MoneyMath.Round4(amount * l.DiscPct / 100m);
            lineSum += net[i];
        }
        var docGross = 0m;
        for (var i = 0; i < lines.Count; i++)
            docGross += MoneyMath.Round(net[i], decimals);
        // The reverse document discount: a companyless caller passes the target gross
        // explicitly, because `doc.Gross` there is the SIGNED portal gross already including the prorated,
        // recomputed discount — rescaling the nets from it would divide them by a fraction and leave the
        // document outside the portal's rounding tolerance. The widest line absorbs the rounding: posting runs
        // in DocDecimals, the portal's invoice_total in 4.
        var discount = ignoreDocDiscount ? 0m : doc.DocDiscount;
        // With a target gross, each non-widest line takes its rounded share of the discount and
        // the largest net line absorbs the remainder, so the shares sum exactly to the discount.
        // Example: discount 10, nets 30/30/40, decimals 2: shares 3.00 and 3.00, the 40 line takes
        // 4.00.
        if (discount != 0m && lineSum != 0m && targetGross.HasValue)
        {
            // Ties keep the earliest index because the comparison is strict; with all lines equal,
            // line 0 absorbs.
            var widest = 0;
            for (var i = 1; i < lines.Count; i++)
                if (net[i] > net[widest]) widest = i;
            var absorbed = 0m;
            for (var i = 0; i < lines.Count; i++)
            {
                if (i == widest) continue;
                var share = MoneyMath.Round(net[i] * discount / lineSum, decimals);
                net[i] -= share;
                absorbed += share;
            }
            net[widest] -= discount - absorbed;
        }
        else if (discount != 0m && lineSum != 0m)
        {
            DocDiscountMath.ProrateBeforeTax(net, lineSum, discount);
        }

        var built = new List<CalcLine>(lines.Count);
        decimal gross = 0m, vat = 0m;

        // The lines' effective rates, an RCM charge's zero included. Kept separate from the figures because
        // DocDiscountMath.ScaleForAfterTax below may rewrite `net` without recomputing it.
        var lineRates = new decimal[lines.Count];
        for (var i = 0; i < lines.Count; i++)
            lineRates[i] = string.Equals(lines[i].TaxKind, "RCM", StringComparison.OrdinalIgnoreCase) ? 0m : lines[i].TaxRate ?? 0m;

        // The invoice's Discount-after-tax. An insurer invoice carries the claim's excess here:
        // its total is a fact, not a sum, so it is fitted to the portal's gross instead and is refused rather
        // than combined. An invoice with no gross carries only the excess.
        var afterTax = !ignoreAfterTax && DocDiscountMath.Carries(doc.DocType)
            ? MoneyMath.Round(doc.DiscountAfterTax, decimals)
            : 0m;
        // This check runs before any figures are computed, so an insurer invoice with a discount
        // after tax is refused without partial work.
        if (afterTax != 0m && targetGross.HasValue)
            throw new TalroriaPostingException("DISCOUNT_AFTER_TAX_INSURER",
                $"Document {doc.DocNo}: an insurer invoice carries the claim's excess and its total is fixed; it cannot also carry a discount after tax.");

        var figures = DocDiscountMath.Figures(net, lineRates, decimals);
        var undiscountedGross = 0m;
        foreach (var f in figures) undiscountedGross += f.Net + f.Vat;
        if (afterTax != 0m)
        {
            var refusal = DocDiscountMath.Refusal(afterTax, undiscountedGross);
            if (refusal is { } r)
                throw new TalroriaPostingException(r.Code, $"Document {doc.DocNo}: {r.Message}");
            // Scaling rewrites net in place, so figures must be recomputed from it; lineRates stay
            // as computed above.
            DocDiscountMath.ScaleForAfterTax(net, undiscountedGross, afterTax);
            figures = DocDiscountMath.Figures(net, lineRates, decimals);
        }

        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            var va = figures[i].Vat;
            var ne = figures[i].Net;
            var li = ne + va;
            // gross accumulates nets only; vat is kept apart so the total can add rounding on top.
            gross += ne; vat += va;
            built.Add(new CalcLine(l.LineId, l.LineNo, l.ItemId, l.ItemType, l.CostMethod, l.WarehouseId, l.RackId,
                l.Qty, l.Qty * l.Factor, ne, va, li, l.TaxCodeId, l.BoxSale, l.BoxPurchase, l.RefLineId, l.Extra,
                l.SerialNos, l.TrackSerial, l.TaxKind, l.RcmCategoryId,
                // A reverse-charge line carries no VAT of its own; the tax it self-assesses rides beside it.
                string.Equals(l.TaxKind, "RCM", StringComparison.OrdinalIgnoreCase) ? MoneyMath.Round(ne * (l.TaxRate ?? 0m) / 100m, decimals) : 0m));
        }

        // 3 rounding. A recompute seeds cNetAmt from the stored DOCUMENT_DISCOUNT_RECOMPUTED marker,
        // not from the tender residue already on the row; a fresh document still inherits it.
        var rounding = targetGross.HasValue || !DocDiscountMath.HasRecomputedMarker(doc.Extra) ? doc.Rounding : 0m;
        // Reverse, the case above: the caller's target gross decides, and the rounding closes
        // it — provided it is a rounding residue at all: one unit at the done document's decimals per line,
        // otherwise the document's own rounding stays.
        if (targetGross.HasValue)
        {
            var target = targetGross.GetValueOrDefault();
            var residue = target - (gross + vat);
            var unit = 1m / (decimal)Math.Pow(10, decimals);
            // Only a residue of at most one unit per line is taken as rounding. Example: 2
            // decimals, 3 lines, unit 0.01, so up to 0.03 either way; a larger gap keeps the
            // document's own rounding.
            if (Math.Abs(residue) <= unit * lines.Count) rounding = residue;
        }
        var total = gross + vat + rounding;
        if (afterTax != 0m)
        {
            // With a discount after tax, rounding is whatever the rescaled lines miss against
            // undiscountedGross less the discount, and the total is fixed to that figure whatever the lines
            // sum to.
            rounding = undiscountedGross - afterTax - (gross + vat);
            if (Math.Abs(rounding) > DocDiscountMath.MaxRoundingAbsorbed(lines.Count, decimals))
                throw new TalroriaPostingException("DISCOUNT_AFTER_TAX_ROUNDING",
                    $"Document {doc.DocNo}: the discount after tax cannot be spread over the lines to the {decimals}-decimal precision of {doc.Currency}.");
            total = undiscountedGross - afterTax;
        }

        return new DocCalc(built, docGross, gross, vat, rounding, total, afterTax);
    }

    // ---- reversal + re-post (the heart of amend) ---------------
    private async Task InsertReversalsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid userId,
        DateTime ts, Dictionary<Guid, CostingEngine.ItemBalance> balances, CancellationToken ct, bool isAmendment = false)
    {
        // isAmendment marks the reversal half of an amend (or a CTU undone by one); the rows written are the same.
        // SP_DeleteData for a stock move: negate each ledger row.
        var stockRows = await conn.QueryAsync<(Guid ItemId, Guid WarehouseId, decimal NetQty, decimal NetValue)>(new CommandDefinition(
            "SELECT item_id AS ItemId, warehouse_id AS WarehouseId,\r\n       SUM(qty_in - qty_out) AS NetQty, SUM(value_delta) AS NetValue\r\nFROM stock_ledger WHERE doc_id = @DocId AND NOT is_deleted\r\nGROUP BY item_id, warehouse_id\r\nHAVING SUM(qty_in - qty_out) <> 0 OR SUM(value_delta) <> 0",
            new { DocId = doc.Id }, tx, cancellationToken: ct));
        foreach (var row in stockRows.AsList())
        {
            // Balances are shared through the dictionary, so several rows for one item see each
            // other's reversal in order.
            var balance = await BalanceAsync(balances, conn, tx, doc.CompanyId, row.ItemId, ct);
            var move = _costing.ApplyReversal(balance, row.NetQty, row.NetValue);
            await InsertStockRowAsync(conn, tx, doc, null, row.ItemId, row.WarehouseId, null, move, true, ts, userId, ct);
        }

        // SP_DeleteData for GL: mirror each account/party grouping. Expense lines carry their own
        // against_doc_id (for invoices), so the reversal must key that grouping too — reversing a
        // vendor invoice otherwise pulls those rows into the AP reversal's bucket and survives the amend.
        var glNets = await conn.QueryAsync<(Guid AccountId, Guid? AgainstDocId, Guid? PartyId, Guid? CostCenterId, Guid? JobCenterId, Guid? ProjectCenterId, decimal Debit, decimal Credit)>(new CommandDefinition(
            "SELECT account_id AS AccountId, against_doc_id AS AgainstDocId, party_id AS PartyId,\r\n       cost_center_id AS CostCenterId, job_center_id AS JobCenterId, project_center_id AS ProjectCenterId,\r\n       SUM(debit) AS Debit, SUM(credit) AS Credit\r\nFROM gl_entry WHERE doc_id = @DocId AND NOT is_deleted\r\nGROUP BY account_id, against_doc_id, party_id, cost_center_id, job_center_id, project_center_id\r\nHAVING SUM(debit) <> 0 OR SUM(credit) <> 0",
            new { DocId = doc.Id }, tx, cancellationToken: ct));
        // Reversal GL rows continue the document's entry numbering rather than restarting it.
        var entryNo = await NextEntryNoAsync(conn, tx, doc.Id, ct);
        foreach (var row in glNets.AsList())
            await InsertGlRowAsync(conn, tx, doc, entryNo++, row.AccountId, -row.Debit, -row.Credit, row.PartyId,
                $"Reversal {doc.DocType} {doc.DocNo}", row.AgainstDocId, true, ts, userId, ct,
                row.CostCenterId, row.JobCenterId, row.ProjectCenterId);

        // VAT rows are mirrored per direction, tax code, box, RCM category and emirate, so each
        // box of the return nets to zero for this document.
        var vatRows = await conn.QueryAsync<(string Direction, Guid? TaxCodeId, short? Box, decimal Taxable, decimal Vat, Guid? RcmCategoryId, string EmirateCode)>(new CommandDefinition(
            "SELECT direction AS Direction, tax_code_id AS TaxCodeId, vat201_box AS Box,\r\n       SUM(taxable) AS Taxable, SUM(vat) AS Vat, rcm_category_id AS RcmCategoryId,\r\n       emirate_code AS EmirateCode\r\nFROM vat_entry WHERE doc_id = @DocId AND NOT is_deleted\r\nGROUP BY direction, tax_code_id, vat201_box, rcm_category_id, emirate_code\r\nHAVING SUM(taxable) <> 0 OR SUM(vat) <> 0",
            new { DocId = doc.Id }, tx, cancellationToken: ct));
        foreach (var row in vatRows.AsList())
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO vat_entry\r\n  (company_id, doc_id, direction, tax_code_id, taxable, vat, vat201_box,\r\n   rcm_category_id, emirate_code, posted_at, updated_by)\r\nVALUES\r\n  (@CompanyId, @DocId, @Direction, @TaxCodeId, @Taxable, @Vat, @Box,\r\n   @RcmCategoryId, @EmirateCode, @Ts, @UserId)",
                new { doc.CompanyId, DocId = doc.Id, row.Direction, row.TaxCodeId, Taxable = -row.Taxable, Vat = -row.Vat,
                      Box = row.Box, row.RcmCategoryId, row.EmirateCode, Ts = ts, UserId = userId }, tx, cancellationToken: ct));

        // SP_VerifyAccounts reversal branch: negate this document's fact rows, re-keyed against
        // its own id so the bucket balances to zero on its own.
        await FactWriter.ReverseForDocAsync(conn, tx, doc.Id, userId, ts, ct);
    }

    // ---- small persistence helpers ----------------------------------------

    private static Task<int> InsertStockRowAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid? docLineId,
        Guid itemId, Guid warehouseId, Guid? rackId, StockMove m, bool isReversal, DateTime ts, Guid userId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO stock_ledger\r\n  (company_id, doc_id, doc_line_id, item_id, warehouse_id, rack_id,\r\n   qty_in, qty_out, rate, value_delta, balance_qty, balance_value, mavg_after,\r\n    cost_layer, is_reversal, posted_at, updated_by)\r\nVALUES\r\n  (@CompanyId, @DocId, @DocLineId, @ItemId, @WarehouseId, @RackId,\r\n   @QtyIn, @QtyOut, @Rate, @ValueDelta, @BalanceQty, @BalanceValue, @MavgAfter,\r\n    @CostLayerJson::jsonb, @IsReversal, @Ts, @UserId)",
            new { doc.CompanyId, DocId = doc.Id, DocLineId = docLineId, ItemId = itemId, WarehouseId = warehouseId,
                  RackId = rackId, m.QtyIn, m.QtyOut, m.Rate, m.ValueDelta, m.BalanceQty, m.BalanceValue,
                  m.MavgAfter, m.CostLayerJson, IsReversal = isReversal, Ts = ts, UserId = userId }, tx, cancellationToken: ct));

    /// <summary>
    /// Centre ids default to null, so callers without centre data post rows with no centre.
    /// </summary>
    private static Task<int> InsertGlRowAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, int entryNo,
        Guid accountId, decimal debit, decimal credit, Guid? partyId, string narration, Guid? againstDocId,
        bool isReversal, DateTime ts, Guid userId, CancellationToken ct,
        Guid? costCenterId = null, Guid? jobCenterId = null, Guid? projectCenterId = null) =>
        conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO gl_entry\r\n  (company_id, doc_id, entry_no, account_id, debit, credit, party_id,\r\n   against_doc_id, narration, cost_center_id, job_center_id, project_center_id, is_reversal, posted_at, updated_by)\r\nVALUES\r\n  (@CompanyId, @DocId, @EntryNo, @AccountId, @Debit, @Credit, @PartyId,\r\n   @AgainstDocId, @Narration, @CostCenterId, @JobCenterId, @ProjectCenterId, @IsReversal, @Ts, @UserId)",
            new { doc.CompanyId, DocId = doc.Id, EntryNo = entryNo, AccountId = accountId,
                  Debit = debit, Credit = credit, PartyId = partyId, AgainstDocId = againstDocId,
                  Narration = narration, CostCenterId = costCenterId, JobCenterId = jobCenterId, ProjectCenterId = projectCenterId, IsReversal = isReversal,
                  Ts = ts, UserId = userId }, tx, cancellationToken: ct));

    private static async Task<Guid?> ResolveCostCenterIdAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        // Blank or whitespace codes resolve to null without a query.
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Only active, undeleted centres of this company match; the trimmed code is compared
        // exactly, and LIMIT 1 picks an arbitrary row if codes repeat.
        return await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM cost_center\r\nWHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted\r\nLIMIT 1",
            new { CompanyId = companyId, Code = code!.Trim() }, tx, cancellationToken: ct));
    }

    private static async Task<IReadOnlyList<JournalLine>> ResolveJournalCostCentersAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        IReadOnlyList<JournalLine> lines,
        CancellationToken ct)
    {
        // Codes are deduplicated case-insensitively so each distinct code is queried once.
        var codes = lines
            .Select(l => l.CostCenterCode)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (codes.Count == 0) return lines;

        var byCode = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in codes)
        {
            var id = await ResolveCostCenterIdAsync(conn, tx, companyId, code, ct);
            // Unknown or inactive codes are left out of the map, so their lines keep whatever
            // CostCenterId they already had.
            if (id.HasValue) byCode[code] = id.Value;
        }

        return lines.Select(l =>
        {
            var code = l.CostCenterCode;
            // A whitespace-only code passes this check but finds no key after trimming, so the
            // line is returned unchanged.
            if (code is null || code.Length == 0) return l;
            // Lookup is case-insensitive on the trimmed code, matching how the dictionary was
            // filled; the query itself matched the case of the first spelling seen.
            return byCode.TryGetValue(code.Trim(), out var id)
                ? l with { CostCenterId = id }
                : l;
        }).ToList();
    }

    private static async Task<Guid?> ResolveJobCenterIdAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        return await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM job_center\r\nWHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted\r\nLIMIT 1",
            new { CompanyId = companyId, Code = code!.Trim() }, tx, cancellationToken: ct));
    }

    private static async Task<IReadOnlyList<JournalLine>> ResolveJournalJobCentersAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyList<JournalLine> lines, CancellationToken ct)
    {
        var codes = lines
            .Select(l => l.JobCenterCode)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (codes.Count == 0) return lines;

        var byCode = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in codes)
        {
            var id = await ResolveJobCenterIdAsync(conn, tx, companyId, code, ct);
            // As for cost centres, an unresolved job code leaves the line untouched rather than
            // failing.
            if (id.HasValue) byCode[code] = id.Value;
        }

        return lines.Select(l =>
        {
            var code = l.JobCenterCode;
            if (code is null || code.Length == 0) return l;
            return byCode.TryGetValue(code.Trim(), out var id)
                ? l with { JobCenterId = id }
                : l;
        }).ToList();
    }

    private static async Task<Guid?> ResolveProjectCenterIdAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        return await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM project_center\r\nWHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted\r\nLIMIT 1",
            new { CompanyId = companyId, Code = code!.Trim() }, tx, cancellationToken: ct));
    }

    private static async Task<IReadOnlyList<JournalLine>> ResolveJournalProjectCentersAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyList<JournalLine> lines, CancellationToken ct)
    {
        var codes = lines
            .Select(l => l.ProjectCenterCode)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (codes.Count == 0) return lines;

        var byCode = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in codes)
        {
            var id = await ResolveProjectCenterIdAsync(conn, tx, companyId, code, ct);
            // As for cost centres, an unresolved project code leaves the line untouched rather
            // than failing.
            if (id.HasValue) byCode[code] = id.Value;
        }

        return lines.Select(l =>
        {
            var code = l.ProjectCenterCode;
            if (code is null || code.Length == 0) return l;
            return byCode.TryGetValue(code.Trim(), out var id)
                ? l with { ProjectCenterId = id }
                : l;
        }).ToList();
    }

    private static Task<int> InsertVatRowAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, VatRow v,
        DateTime ts, Guid userId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO vat_entry\r\n  (company_id, doc_id, direction, tax_code_id, taxable, vat, vat201_box,\r\n   rcm_category_id, emirate_code, posted_at, updated_by)\r\nVALUES\r\n  (@CompanyId, @DocId, @Direction, @TaxCodeId, @Taxable, @Vat, @Vat201Box,\r\n   @RcmCategoryId, @EmirateCode, @Ts, @UserId)",
            new { doc.CompanyId, DocId = doc.Id, v.Direction, v.TaxCodeId, v.Taxable, v.Vat,
                  v.Vat201Box, v.RcmCategoryId,
                  EmirateCode = v.EmirateCode ?? doc.EmirateCode, Ts = ts, UserId = userId }, tx, cancellationToken: ct));
}
