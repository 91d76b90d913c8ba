/*
 * Applies customer or supplier advances to a document and provides the VAT, fixed-asset, currency,
 * reopen and stock checks that posting runs. Each database helper takes the same open connection
 * and transaction, so its reads see the rows this posting has already written. Advance application
 * parses the picks from the document's JSON extra and loads each advance's posted and applied
 * balance in one query. It then passes the picks to the allocator and, for each allocation, slices
 * VAT and measures the exchange difference. The JSON readers validate the extra or single journal
 * lines, and the stock check compares a per-cell net taken before submission with one recomputed
 * after it.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using System.Data;
using System.Text.Json;
using Talroria.Contracts;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Advance application. The document's extra carries a list of {docId, amount} picks
    /// (under <c>advanceApplications</c>, or the applied kind's own key). Each picked
    /// advance must be a posted advance of the matching kind for this party; the picks are
    /// allocated against the advance's control account, their VAT is sliced, and the
    /// exchange difference against the advance's own rate is measured.
    /// </summary>
    private static async Task<(List<AdvanceApplicationLeg> Apps, List<VatRow> Reversals)> BuildAdvanceApplicationsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        IReadOnlyDictionary<string, AccountRef> accounts, FxContext fx, CancellationToken ct,
        AppliedKind? kind = null)
    {
        var apps = new List<AdvanceApplicationLeg>();
        // A null kind reads the generic "advanceApplications" key; a kind names its own key.
        var picks = ParseVoucherAllocations(doc.Extra, kind?.ExtraKey ?? "advanceApplications")
            .Select(p => (p.DocId, Amount: MoneyMath.Round(p.Amount, doc.DocDecimals))).ToList();
        var reversals = new List<VatRow>();  // this doc's own VAT contribution, reversed where paid
        // With no picks, nothing is queried and the document needs no party.
        if (picks.Count == 0) return (apps, reversals);

        var party = doc.PartyId
            ?? throw new TalroriaPostingException("NO_PARTY", $"{doc.DocType} needs a party before an advance can be applied to it.");

        // Same advance twice would double-count the app lookup; refuse it outright.
        var dup = picks.GroupBy(p => p.DocId).FirstOrDefault(g => g.Count() > 1);
        // Two picks of one advance, such as {A, 100} and {A, 50}, fail here instead of being
        // summed.
        if (dup is not null)
            throw new TalroriaPostingException("ADVANCE_DUPLICATE", $"Advance {dup.Key} is listed more than once on this document.");

        // Only SI and ACN count as sales; every other type takes the supplier side.
        bool isSales = doc.DocType is "SI" or "ACN";
        // An AppliedKind names its own advance doc type and control account;
        // otherwise the generic customer/supplier advance applies.
        string advanceType = kind?.DocType ?? (isSales ? "ADR" : "ADP");
        // Which balance counts against this document's control account.
        var control = GlMapper.Resolve(accounts, kind?.ControlAccountType
            ?? (isSales ? "CustomerAdvance" : "SupplierAdvance"));
        // A sales advance is measured as a credit balance and a purchase advance as a debit
        // balance. postedSign reads the advance's own entries in that direction, and appliedSign
        // reads the opposite entries that other documents booked against it, so both come out
        // positive. For example, a sales advance credited 1000 and later debited 400 by invoices
        // gives PostedNet 1000 and AppliedNet 400.
        bool isDebitBalance = !isSales;
        string postedSign = isDebitBalance ? "g.debit - g.credit" : "g.credit - g.debit";
        string appliedSign = isDebitBalance ? "g.credit - g.debit" : "g.debit - g.credit";

        // One round trip for everything the picks need to be approved: the advance's
        // open balance and its gross (doc currency).
        var raw = (await conn.QueryAsync<AdvanceStateRow>(new CommandDefinition(
            $@"SELECT d.id AS DocId, d.doc_no AS DocNo,
       COALESCE((SELECT SUM({postedSign}) FROM gl_entry g
                 WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
         AS PostedNet,
       COALESCE((SELECT SUM({appliedSign}) FROM gl_entry g
                 WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
         AS AppliedNet,
       d.grand_total AS GrossDoc
FROM doc d
WHERE d.id = ANY(@Ids) AND d.company_id = @CompanyId AND d.party_id = @PartyId
  AND d.doc_type = @AdvanceType AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
  AND (NOT @SameJob OR d.garage_job_id = @JobId::uuid)",
            new
            {
                Ids = picks.Select(p => p.DocId).ToArray(),
                doc.CompanyId, PartyId = party, AccountId = control.Id,
                AdvanceType = advanceType,
                // An applied kind on an invoice pins the advance to the SAME JOB the
                // invoice is for; doc.ServiceOrderId is the invoice's link.
                SameJob = kind is not null && doc.DocType == "SI",
                JobId = doc.ServiceOrderId,
            }, transaction: tx, cancellationToken: ct))).ToDictionary(s => s.DocId);

        // An id that the query filtered out is missing from raw and rejects the whole document
        // before any allocation. It is filtered out if it has the wrong company, party, type or
        // status, is deleted, or on an invoice with an applied kind belongs to another job.
        foreach (var (id, _) in picks)
            if (!raw.ContainsKey(id))
                throw new TalroriaPostingException("ADVANCE_TARGET", kind is not null && doc.DocType == "SI"
                    ? $"{id} is not a posted stage invoice of this invoice's job and customer — an invoice deducts only its own job's stage invoices."
                    : $"{id} is not a posted {advanceType} for this party — only an advance of the " +
                    $"matching kind can be applied to a {doc.DocType}.");

        // raw still holds each advance's balances from before this document, and each allocation's
        // BaseAmount drives everything below.
        var allocs = await AllocateManualAsync(conn, tx, doc, party, control.Id, isDebitBalance, picks, ct);
        foreach (var alloc in allocs)
        {
            var s = raw[alloc.DocId];
            decimal applyNet = alloc.BaseAmount;   // doc/base TERMS
            // An allocation of zero or less adds no leg and reverses no VAT.
            if (applyNet <= 0m) continue;
            // VAT first: the slice decides how much of the advance's VAT this application reverses.
            var slice = await SliceAdvanceVatAsync(conn, tx, doc,
                alloc.DocId, s.PostedNet, s.AppliedNet, applyNet, ct);
            // Reversed VAT rows from all advances are collected into one list and returned with
            // the legs.
            reversals.AddRange(slice.Reversals);
            decimal vatReversed = slice.VatReversed;
            // EXCHANGE DIFFERENCE. The share of the advance's gross applied now, converted
            // at this document's rate, less the net applied and the VAT reversed. Zero when
            // the document is in the company currency or the advance has no posted net.
            decimal fxDiff = 0m;
            if (s.PostedNet > 0m && !fx.IsIdentity)
            {
                // The gross share is taken as the difference of two rounded cumulative shares, so
                // successive applications add up exactly to the rounded gross. Example at two
                // decimals: GrossDoc 1050, PostedNet 1000, AppliedNet 400 and applyNet 300 give
                // round(735.00) − round(420.00) = 315.
                decimal grossApplied = MoneyMath.Round(
                    s.GrossDoc * (s.AppliedNet + applyNet) / s.PostedNet, doc.DocDecimals)
                    - MoneyMath.Round(s.GrossDoc * s.AppliedNet / s.PostedNet, doc.DocDecimals);
                // Continuing the example: if the slice reverses 15 and ToBase turns 315 into 320,
                // fxDiff is 320 − (300 + 15) = 5.
                fxDiff = fx.ToBase(grossApplied) - (applyNet + vatReversed);
            }
            // Carry the kind's control account type so the leg lands on the right account;
            // a null kind leaves it unset.
            apps.Add(new AdvanceApplicationLeg(alloc.DocId, applyNet, vatReversed, fxDiff, kind?.ControlAccountType));
        }
        return (apps, reversals);
    }

    /// <summary>
    /// Returns the VAT code for an advance document, together with its rate and its sale and
    /// purchase VAT boxes.
    /// </summary>
    private static async Task<AdvanceTaxRow> ResolveAdvanceTaxCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CancellationToken ct)
    {
        // An explicit taxCode extra is looked up as given; without one, the first active
        // standard-rated code is used. An unresolved code is an error.
        string? requested = OptionalDocStringExtra(doc.Extra, "taxCode", doc.DocType);
        AdvanceTaxRow? tax;
        if (requested is null)
        {
            // Standard-rated codes with a positive rate are ranked: the code SR5 first, then the
            // highest rate, then by code. This keeps the choice stable when several codes tie.
            tax = await conn.QuerySingleOrDefaultAsync<AdvanceTaxRow>(new CommandDefinition(
                @"SELECT id AS TaxCodeId, code AS Code, rate AS Rate,
       vat_box_sale AS BoxSale, vat_box_purchase AS BoxPurchase
FROM tax_code
WHERE kind = 'SR' AND rate > 0 AND is_active AND NOT is_deleted
ORDER BY CASE WHEN code = 'SR5' THEN 0 ELSE 1 END, rate DESC, code
LIMIT 1",
            transaction: tx, cancellationToken: ct));
        }
        else
        {
            // The requested code is matched exactly, case included, and only deleted rows are
            // excluded.
            tax = await conn.QuerySingleOrDefaultAsync<AdvanceTaxRow>(new CommandDefinition(
                @"SELECT id AS TaxCodeId, code AS Code, rate AS Rate,
       vat_box_sale AS BoxSale, vat_box_purchase AS BoxPurchase
FROM tax_code
WHERE code = @Code AND NOT is_deleted", new { Code = requested }, transaction: tx,
                cancellationToken: ct));
        }

        // Both paths end here, and the message tells whether the default or the requested code was
        // not found.
        if (tax is null)
            throw new TalroriaPostingException("ADVANCE_TAX",
                requested is null
                    ? $"{doc.DocType} requires an active standard-rated VAT code."
                    : $"{doc.DocType} taxCode '{requested}' is not active.");
        return tax;
    }

    /// <summary>
    /// Returns true only for an adjustment JV whose credits array has an account of
    /// CustomerAdvance, SupplierAdvance or StageBilling, in any letter case. Malformed JSON or a
    /// missing or non-array credits property gives false.
    /// </summary>
    private static bool AdjustmentAppliesAdvance(string? extra)
    {
        if (!IsAdjustmentJv(extra)) return false;
        try
        {
            using var doc = JsonDocument.Parse(extra!);
            if (!doc.RootElement.TryGetProperty("credits", out var credits) ||
                credits.ValueKind != JsonValueKind.Array) return false;
            foreach (var credit in credits.EnumerateArray())
                if (credit.TryGetProperty("account", out var a) && a.ValueKind == JsonValueKind.String &&
                    (string.Equals(a.GetString(), "CustomerAdvance", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(a.GetString(), "SupplierAdvance", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(a.GetString(), "StageBilling", StringComparison.OrdinalIgnoreCase)))
                    return true;
        }
        catch (JsonException) { }
        return false;
    }

    /// <summary>True when any journal line carries a taxCode.</summary>
    private static bool CarriesJournalVat(string? extraJson)
    {
        // Blank extra, malformed JSON, a missing or non-array lines property, and non-object lines
        // all count as no VAT. A taxCode made only of spaces does not count either.
        if (string.IsNullOrWhiteSpace(extraJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(extraJson);
            if (!doc.RootElement.TryGetProperty("lines", out var lines) ||
                lines.ValueKind != JsonValueKind.Array) return false;
            foreach (var line in lines.EnumerateArray())
            {
                if (line.ValueKind != JsonValueKind.Object) continue;
                if (line.TryGetProperty("taxCode", out var t) &&
                    t.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(t.GetString()))
                    return true;
            }
        }
        catch (JsonException) { return false; }
        return false;
    }

    private static AssetPurchaseExtra ParseAssetPurchaseExtra(string? extraJson, int docDecimals)
    {
        // Blank extra parses as an empty object, so it fails on the first missing field with a
        // posting error. Non-blank text that is not JSON throws from the parser instead.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(extraJson) ? "{}" : extraJson);
        var root = doc.RootElement;
        decimal Dec(string prop)
        {
            // Only JSON numbers are accepted here, so a numeric string such as "100" fails, unlike
            // in the journal VAT reader below.
            if (!root.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.Number)
                throw new TalroriaPostingException("AP_TOTALS", $"AP requires a numeric extra->'{prop}'.");
            return MoneyMath.Round(v.GetDecimal(), docDecimals);
        }
        // The account code is checked before any amount, then trimmed and upper-cased, so " fa01 "
        // becomes FA01.
        string? accountCode = root.TryGetProperty("fixedAssetAccountCode", out var a) && a.ValueKind == JsonValueKind.String
            ? a.GetString()?.Trim() : null;
        if (string.IsNullOrWhiteSpace(accountCode))
            throw new TalroriaPostingException("AP_ASSET_ACCOUNT", "AP requires extra->'fixedAssetAccountCode'.");
        var taxable = Dec("taxable");
        // The check runs on the rounded value, so an amount that rounds to zero at the document's
        // decimals is refused. VAT may be zero but not negative.
        if (taxable <= 0m) throw new TalroriaPostingException("AP_TOTALS", "AP taxable amount must be greater than zero.");
        var vat = Dec("vat");
        if (vat < 0m) throw new TalroriaPostingException("AP_TOTALS", "AP vat amount cannot be negative.");
        return new AssetPurchaseExtra(accountCode.ToUpperInvariant(), taxable, vat);
    }

    /// <summary>Resolves a non-group Fixed Asset account of the company by its code.</summary>
    private static async Task<AccountRef> ResolveFixedAssetAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string accountCode, CancellationToken ct)
    {
        // The match is exact, case included, and accepts only a non-group, undeleted FixedAsset
        // account of this company. No row gives null.
        var row = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code)?>(new CommandDefinition(
            @"SELECT id AS Id, code AS Code
FROM account
WHERE company_id = @CompanyId AND code = @Code AND account_type = 'FixedAsset'
  AND NOT is_group AND NOT is_deleted",
            new { CompanyId = companyId, Code = accountCode }, transaction: tx, cancellationToken: ct));
        if (row is null)
            throw new TalroriaPostingException("AP_ASSET_ACCOUNT",
                $"Account '{accountCode}' is not an active Fixed Asset account in this company's chart.");
        return new AccountRef(row.Value.Id, row.Value.Code);
    }

    /// <summary>
    /// Converts journal lines' debits and credits to base currency; an identity rate
    /// returns the lines unchanged.
    /// </summary>
    private static IReadOnlyList<JournalLine> ToBaseJournalLines(FxContext fx, IReadOnlyList<JournalLine> lines)
    {
        // The identity rate returns the same list instance. Otherwise a new list converts each
        // line's debit and credit separately, and the with-expression keeps every other field.
        if (fx.IsIdentity) return lines;
        var converted = new List<JournalLine>(lines.Count);
        foreach (var line in lines)
            converted.Add(line with { Debit = fx.ToBase(line.Debit), Credit = fx.ToBase(line.Credit) });
        return converted;
    }

    /// <summary>
    /// Converts VAT rows' taxable and VAT amounts to base currency, dropping rows that
    /// end up with neither; an identity rate returns the rows unchanged.
    /// </summary>
    private static List<VatRow> ToBaseVatRows(FxContext fx, List<VatRow> rows)
    {
        if (fx.IsIdentity) return rows;
        // A row is dropped only when both converted amounts are zero, so a zero-VAT row with a
        // nonzero taxable amount stays.
        return rows.Select(v => v with
        {
            Taxable = fx.ToBase(v.Taxable),
            Vat = fx.ToBase(v.Vat),
        }).Where(v => v.Taxable != 0m || v.Vat != 0m).ToList();
    }

    /// <summary>A taxed journal line must state vatDirection INPUT or OUTPUT.</summary>
    private static string RequiredJournalVatDirection(JsonElement line, string taxCode)
    {
        // A missing or non-string vatDirection fails. The value is trimmed and upper-cased, so "
        // input " passes as INPUT, while the error message echoes the value as sent.
        if (!line.TryGetProperty("vatDirection", out var v) || v.ValueKind != JsonValueKind.String)
            throw new TalroriaPostingException("JV_TAX", $"JV taxCode '{taxCode}' requires vatDirection INPUT or OUTPUT.");
        string? direction = v.GetString()?.Trim().ToUpperInvariant();
        if (direction is not ("INPUT" or "OUTPUT"))
            throw new TalroriaPostingException("JV_TAX", $"JV taxCode '{taxCode}' has invalid vatDirection '{v.GetString()}'.");
        return direction;
    }

    /// <summary>
    /// A required numeric property of a taxed journal line, given as a JSON number or a
    /// numeric string, rounded to the document's decimals.
    /// </summary>
    private static decimal RequiredJournalVatDecimal(JsonElement line, string property, string taxCode, int docDecimals)
    {
        // A missing or null property is reported as missing, which is a separate error from a
        // value that is present but not numeric.
        if (!line.TryGetProperty(property, out var v) || v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            throw new TalroriaPostingException("JV_TAX", $"JV taxCode '{taxCode}' requires {property}.");
        decimal value;
        // Strings are parsed with the invariant culture and NumberStyles.Number, which allows
        // thousands separators and a sign, so "-1,234.50" reads as -1234.50. Rounding follows
        // either path.
        if (v.ValueKind == JsonValueKind.Number)
            value = v.GetDecimal();
        else if (v.ValueKind == JsonValueKind.String &&
                 decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
            value = parsed;
        else
            throw new TalroriaPostingException("JV_TAX", $"JV taxCode '{taxCode}' {property} must be a number.");
        return MoneyMath.Round(value, docDecimals);
    }

    /// <summary>
    /// Journal re-open check. Only a JV whose extra source is PDC_BOUNCE, posted in the
    /// base currency, may re-open settled documents. Each line that lists
    /// <c>Reopens</c> must sit on the Receivable or Payable control account, and no
    /// re-opened amount may exceed what is currently settled against that document on
    /// that account.
    /// </summary>
    private static async Task ValidateReopensAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        IReadOnlyDictionary<string, AccountRef> byCode, IReadOnlyDictionary<string, AccountRef> accountsByType,
        IReadOnlyList<JournalLine> lines, CancellationToken ct)
    {
        string? source = ExtraString(doc.Extra, "source");
        // These two checks run before any line is looked at, so a journal of the wrong kind or
        // currency fails even when no line reopens anything.
        if (doc.DocType != "JV" || !string.Equals(source, "PDC_BOUNCE", StringComparison.Ordinal))
            throw new TalroriaPostingException("REOPEN_NOT_ALLOWED", "Only a PDC bounce journal may re-open settled documents.");
        if (!string.Equals(doc.Currency?.Trim(), doc.BaseCurrency?.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new TalroriaPostingException("REOPEN_CURRENCY", "A PDC bounce journal is posted in the base currency.");

        // Lines with no Reopens, or with an empty list, are not checked.
        foreach (var line in lines.Where(l => l.Reopens is { Count: > 0 }))
        {
            // The line's account must be the exact account mapped to Receivable or Payable by
            // type. Receivable is tried first, and Payable only when that fails.
            bool receivable = byCode.TryGetValue(line.AccountCode, out var account) &&
                accountsByType.TryGetValue("Receivable", out var receivableAccount) && receivableAccount.Id == account.Id;
            bool payable = !receivable && byCode.ContainsKey(line.AccountCode) &&
                accountsByType.TryGetValue("Payable", out var payableAccount) && payableAccount.Id == account.Id;
            if (!receivable && !payable)
                throw new TalroriaPostingException("REOPEN_ACCOUNT",
                    $"Account {line.AccountCode} is not a Receivable/Payable control account.");

            // Settlement reduces a receivable with credits and a payable with debits, so the sign
            // flips to keep the settled amount positive.
            string knockExpr = receivable ? "g.credit - g.debit" : "g.debit - g.credit";
            foreach (var (docId, amount) in line.Reopens!)
            {
                // Only entries against this document on this exact account count, and deleted
                // entries or a deleted or other-company target are left out. No matching rows
                // gives null, read as zero, so reopening a document that was never settled fails
                // for any positive amount.
                decimal settled = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
                    $@"SELECT SUM({knockExpr}) FROM gl_entry g
JOIN doc t ON t.id = g.against_doc_id
WHERE g.against_doc_id = @DocId AND g.account_id = @AccountId AND NOT g.is_deleted
  AND t.company_id = @CompanyId AND NOT t.is_deleted",
                    new { DocId = docId, AccountId = account!.Id, doc.CompanyId },
                    transaction: tx, cancellationToken: ct)) ?? 0m;
                // For example, with 500 settled, reopening 600 fails and reopening 500 passes.
                // Nothing in this loop writes, so two entries for the same document are each
                // compared with the same settled amount.
                if (amount > settled)
                    throw new TalroriaPostingException("REOPEN_OVER",
                        $"Cannot re-open {amount} on {docId}: only {settled} is currently settled against it.");
            }
        }
    }

    /// <summary>Per-(item,warehouse) stock NET (qty_in − qty_out) for one document.</summary>
    private static async Task<Dictionary<(Guid ItemId, Guid WarehouseId), decimal>> DocStockNetAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct)
    {
        // Sums only this document's undeleted stock rows per cell, so a call before a change and a
        // call after it give comparable nets.
        var rows = await conn.QueryAsync<(Guid ItemId, Guid WarehouseId, decimal Net)>(new CommandDefinition(
            @"SELECT item_id AS ItemId, warehouse_id AS WarehouseId, SUM(qty_in - qty_out) AS Net
FROM stock_ledger WHERE doc_id = @DocId AND NOT is_deleted
GROUP BY item_id, warehouse_id",
            new { DocId = docId }, transaction: tx, cancellationToken: ct));
        return rows.ToDictionary(r => (r.ItemId, r.WarehouseId), r => r.Net);
    }

    /// <summary>
    /// Reject a submit whose stock net SHRINKS an (item,warehouse) that previously
    /// netted POSITIVE, when the cell's balance would end negative. Skipped when the
    /// company permits negative stock; each shrunk cell is also skipped when its own
    /// warehouse permits it.
    /// </summary>
    private static async Task EnsureNoForbiddenNegativeStockAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        Dictionary<(Guid ItemId, Guid WarehouseId), decimal> before, CancellationToken ct)
    {
        // The before map must come from DocStockNetAsync in the same transaction, taken before the
        // stock change, and this read must follow the change.
        var after = await DocStockNetAsync(conn, tx, doc.Id, ct);
        // Only cells that netted positive before and net less now count, and a cell missing
        // afterward reads as zero. For example, a receipt of +10 cancelled to 0 or amended to +4
        // is shrunk, while a cell at zero or below before is never checked.
        var shrunk = before.Where(b => b.Value > 0m && after.GetValueOrDefault(b.Key) < b.Value)
            .Select(b => b.Key).ToList();
        if (shrunk.Count == 0) return;
        // The negative-stock permission is the company's, or else the warehouse's of each cell.
        if (!await CompanyPermitsNegativeStockAsync(conn, tx, doc.CompanyId, ct))
        {
            // Without company permission, each shrunk cell is skipped only when its own warehouse
            // allows negative stock.
            foreach (var (item, wh) in shrunk)
            {
                if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                        "SELECT allow_negative FROM warehouse WHERE id = @Wh",
                        new { Wh = wh }, transaction: tx, cancellationToken: ct)))
                    continue;
                decimal remaining;
                // remaining is the item's whole balance in that warehouse across the company, not
                // only this document's rows. For example, receiving 10, selling 7 and then
                // cancelling the receipt leaves −7 and is rejected. If a later receipt of 9
                // exists, the result is +2 and passes.
                remaining = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                    @"SELECT COALESCE(SUM(qty_in - qty_out), 0) FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @Item AND warehouse_id = @Wh AND NOT is_deleted",
                    new { doc.CompanyId, Item = item, Wh = wh }, transaction: tx, cancellationToken: ct));
                if (remaining < 0m)
                    throw new TalroriaPostingException("NEGATIVE_STOCK",
                        $"{doc.DocNo} cannot be cancelled or amended this way: the goods it received have already been sold or moved, " +
                        $"so this would leave {remaining} on hand, and negative stock is blocked.");
            }
        }
    }
}
