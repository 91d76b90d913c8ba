/*
 * Turns an adjustment voucher's JSON payload into balanced GL rows and VAT reversal rows, which
 * are returned together as an AdjustmentBuild. BuildAdjustmentJvGlRowsAsync drives the flow:
 * ParseAdjustmentJv reads the picks, each debit pick is allocated on the receivable or payable
 * control account, and each credit pick is allocated on its own account. An advance credit first
 * goes through AdvancePickToNetAsync, which strips VAT from a gross pick. It then goes through
 * SliceAdvanceVatAsync, which reverses the VAT share that matches the net just applied. Every
 * query runs on the caller's connection and transaction, so it sees postings made earlier in that
 * transaction.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Returns rows that balance: settled debit items sit on one side, and applied credits plus any
    /// reversed advance VAT sit on the other, with a difference row for what is left. Every
    /// validation failure throws a coded TalroriaPostingException instead of returning partial
    /// rows.
    /// </summary>
    private async Task<AdjustmentBuild> BuildAdjustmentJvGlRowsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, IReadOnlyDictionary<string, AccountRef> accounts, CancellationToken ct)
    {
        var party = (doc.PartyId ?? throw new TalroriaPostingException("NO_PARTY", "Adjustment JV requires a party."));
        // The parser rounds pick amounts to document decimals, and tolerance is 5 when the payload
        // omits it.
        var (kind, debits, credits, differenceCode, tolerance) = ParseAdjustmentJv(doc.Extra, doc.DocDecimals);
        if (debits.Count == 0 || credits.Count == 0)
            throw new TalroriaPostingException("ADJ_EMPTY", "Adjustment JV needs at least one debit and one credit item.");
        // Any kind other than "AP", in any case, is treated as a customer (receivable) adjustment,
        // and that includes the parser's default.
        var ar = !string.Equals(kind, "AP", StringComparison.OrdinalIgnoreCase);
        var primary = GlMapper.Resolve(accounts, ar ? "Receivable" : "Payable");

        // Debit items are keyed by document alone, so an invoice listed twice is rejected even
        // when the amounts differ.
        var dupDebit = debits.GroupBy(d => d.DocId).FirstOrDefault(g => g.Count() > 1);
        if (dupDebit is not null) throw new TalroriaPostingException("ADJ_DUPLICATE", $"Item {dupDebit.Key} is listed more than once under the debits - raise its amount instead.");
        // Credits are keyed by document plus upper-cased account type, and a missing type counts
        // as empty. The same document may therefore appear once for each distinct account type.
        var dupCredit = credits.GroupBy(c => (c.DocId, Type: (c.AccountType ?? "").ToUpperInvariant())).FirstOrDefault(g => g.Count() > 1);
        if (dupCredit is not null) throw new TalroriaPostingException("ADJ_DUPLICATE", $"Credit {dupCredit.Key.DocId} is listed more than once - raise its amount instead.");
        // Stage-billing credits are left out, so a stage invoice may be settled as a debit and
        // also applied as a stage-billing credit. FirstOrDefault yields Guid.Empty when nothing
        // overlaps.
        var overlap = debits.Select(d => d.DocId).Intersect(credits.Where(c => !string.Equals(c.AccountType, "StageBilling", StringComparison.OrdinalIgnoreCase)).Select(c => c.DocId)).FirstOrDefault();
        if (overlap != Guid.Empty) throw new TalroriaPostingException("ADJ_SELF", $"Document {overlap} cannot be both settled and used to settle.");

        var rows = new List<GlRow>();
        var vatReversals = new List<VatRow>();
        decimal settled = 0m, applied = 0m;

        // Debit items settle at full base value - the whole point of the JV.
        var settledAllocs = await AllocateManualAsync(conn, tx, doc, party,
            primary.Id, ar, debits.Select(d => (d.DocId, d.Amount)).ToList(), ct);
        foreach (var a in settledAllocs)
        {
            // Customer invoices are cleared by crediting the receivable, and supplier bills by
            // debiting the payable, in each case using the base amount the allocator returned.
            rows.Add(ar
                ? new GlRow(primary.Id, primary.Code, 0m, a.BaseAmount, party, "Adjustment — settle invoice", AgainstDocId: a.DocId)
                : new GlRow(primary.Id, primary.Code, a.BaseAmount, 0m, party, "Adjustment — settle bill", AgainstDocId: a.DocId));
            settled += a.BaseAmount;
        }

        // Credit items settle on their own account. An advance applies its
        // net amount; the VAT it carries is reversed slice by slice below.
        var advanceType = ar ? "CustomerAdvance" : "SupplierAdvance";
        foreach (var credit in credits)
        {
            // A credit with no account type is applied on the ledger's own control account.
            var type = string.IsNullOrWhiteSpace(credit.AccountType) ? (ar ? "Receivable" : "Payable") : credit.AccountType;
            var ctrl = GlMapper.Resolve(accounts, type);
            var isStageBilling = type.Equals("StageBilling", StringComparison.OrdinalIgnoreCase);
            // A stage invoice exists only on the customer side.
            if (isStageBilling && !ar) throw new TalroriaPostingException("ADJ_ADVANCE_KIND", "A supplier adjustment cannot apply a customer's stage invoice.");
            // Stage billing is treated as an advance from here on: its pick is converted to net
            // and its VAT is sliced.
            var isAdvanceAccount = type.Equals("CustomerAdvance", StringComparison.OrdinalIgnoreCase) || type.Equals("SupplierAdvance", StringComparison.OrdinalIgnoreCase) || isStageBilling;
            // An advance must category-match the ledger: a customer
            // adjustment only applies customer advances, a supplier only
            // supplier advances.
            if (isAdvanceAccount && !isStageBilling && !type.Equals(advanceType, StringComparison.OrdinalIgnoreCase))
                throw new TalroriaPostingException("ADJ_ADVANCE_KIND", ar
                    ? "A customer adjustment can only apply a customer advance."
                    : "A supplier adjustment can only apply a supplier advance.");
            // A plain credit uses its entered amount, while an advance pick is taken as
            // VAT-inclusive and turned into the net that sits on the advance account.
            var pickAmount = isAdvanceAccount ? await AdvancePickToNetAsync(conn, tx, doc, party, ctrl.Id, isDebitBalance: !ar, credit, ct) : credit.Amount;
            // The balance side is the reverse of the ledger's, because customer credits carry
            // credit balances and supplier credits carry debit balances.
            var allocs = await AllocateManualAsync(conn, tx, doc, party, ctrl.Id, isReceipt: !ar,
                new List<(Guid, decimal)> { (credit.DocId, pickAmount) }, ct);
            foreach (var a in allocs)
            {
                // These rows mirror the settle rows: a customer adjustment debits the credit
                // account, and a supplier adjustment credits it.
                rows.Add(ar
                    ? new GlRow(ctrl.Id, ctrl.Code, a.BaseAmount, 0m, party, "Adjustment — apply credit", AgainstDocId: a.DocId)
                    : new GlRow(ctrl.Id, ctrl.Code, 0m, a.BaseAmount, party, "Adjustment — apply credit", AgainstDocId: a.DocId));
                applied += a.BaseAmount;

                // VAT was recognised on the whole advance. Reverse the slice
                // this portion settles; the reversal rides THIS document's
                // vat_entry, so the original rows stay intact.
                if (isAdvanceAccount)
                {
                    // The base amount just allocated is passed in, so the slice covers exactly
                    // this portion.
                    var slice = await SliceAdvanceVatAsync(conn, tx, doc, a.DocId, ctrl.Id, isDebitBalance: !ar, a.BaseAmount, ct);
                    if (slice.VatReversed != 0m)
                    {
                        // A customer advance reverses output VAT with a debit, and a supplier
                        // advance reverses input VAT with a credit, on the same side as the
                        // applied row.
                        var taxAccount = GlMapper.Resolve(accounts, ar ? "VatOutput" : "VatInput");
                        rows.Add(ar
                            ? new GlRow(taxAccount.Id, taxAccount.Code, slice.VatReversed, 0m, null, "Advance VAT reversed", null)
                            : new GlRow(taxAccount.Id, taxAccount.Code, 0m, slice.VatReversed, null, "Advance VAT reversed", null));
                        // Counting the reversed VAT in applied makes that side gross, so it
                        // compares like for like with the full invoice value on the settled side.
                        applied += slice.VatReversed;
                    }
                    // These rows are added even when the VAT total is zero, because taxable
                    // amounts may still need reversing.
                    vatReversals.AddRange(slice.Reversals);
                }
            }
        }

        // Whatever the two sides do not clear is carried by the difference
        // row.
        var diff = MoneyMath.Round(settled - applied, doc.BaseDecimals);
        if (diff != 0m)
        {
            // Tolerance only matters when no account is chosen, because a chosen difference
            // account accepts a difference of any size.
            var writeOff = differenceCode is null
                && Math.Abs(diff) <= MoneyMath.Round(tolerance, doc.BaseDecimals);
            AccountRef diffAccount;
            if (differenceCode is not null)
            {
                if (!accounts.Values.Any(x => string.Equals(x.Code, differenceCode, StringComparison.OrdinalIgnoreCase)))
                    throw new TalroriaPostingException("ADJ_DIFF_ACCOUNT", $"Difference account '{differenceCode}' is not in the chart.");
                diffAccount = accounts.Values.First(x => string.Equals(x.Code, differenceCode, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                if (!writeOff)
                    throw new TalroriaPostingException("SIDES_UNEQUAL", $"Adjustment sides differ by {diff} and no difference account was chosen (tolerance {tolerance}).");
                diffAccount = GlMapper.Resolve(accounts, "RoundingDiff");
            }
            var abs = Math.Abs(diff);
            // The difference account takes whichever side balances the entry.
            var debitIt = ar ? diff > 0 : diff < 0;
            rows.Add(new GlRow(diffAccount.Id, diffAccount.Code, debitIt ? abs : 0m, debitIt ? 0m : abs, party, "Adjustment difference", null));
        }
        return new AdjustmentBuild(rows, vatReversals);
    }

    /// <summary>
    /// The net an advance pick carries onto its settling account - its
    /// outstanding balance stripped of the VAT the advance carries.
    /// </summary>
    private static async Task<decimal> AdvancePickToNetAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid party, Guid accountId, bool isDebitBalance, AdjustPick pick, CancellationToken ct)
    {
        var (item, fx, outstandingDoc) = await LoadOpenItemAsync(conn, tx, doc, party, accountId, isDebitBalance, pick.DocId, ct);
        // This half-unit serves as the rounding tolerance for every comparison with the pick
        // below.
        var tol = fx.DocHalfUnit;
        // An item with nothing left cannot be applied at all - say so, do not
        // invent a figure.
        if (outstandingDoc <= tol)
            throw new TalroriaPostingException("ALLOC_OVER", $"{item.DocNo} has nothing left to apply - it is already fully applied or settled.");
        const string sql =
            """
            SELECT COALESCE(SUM({0}), 0)
            FROM gl_entry g
            WHERE g.doc_id = @DocId AND g.against_doc_id IS NULL AND g.account_id = @AccountId AND NOT g.is_deleted
            """;
        // The chosen sign expression measures the advance's own balance side, and rows that apply
        // other documents against it are left out.
        var posted = await conn.ExecuteScalarAsync<decimal>(
            new CommandDefinition(string.Format(sql, isDebitBalance ? "g.debit - g.credit" : "g.credit - g.debit"), new { DocId = pick.DocId, AccountId = accountId }, transaction: tx, cancellationToken: ct));
        const string vatSql =
            """
            SELECT COALESCE(SUM(v.vat), 0) FROM vat_entry v
            JOIN doc d ON d.id = v.doc_id
            WHERE v.doc_id = @DocId AND NOT v.is_deleted AND d.doc_type IN ('ADR', 'ADP', 'STI')
            """;
        // Only VAT on documents of the listed types counts, so for any other document this is zero
        // and the pick passes through unchanged.
        var vat = await conn.ExecuteScalarAsync<decimal>(
            new CommandDefinition(vatSql, new { DocId = pick.DocId }, transaction: tx, cancellationToken: ct));
        if (posted <= 0m || vat <= 0m)
            return pick.Amount;
        // Tax-inclusive pick: its gross share, the amount the allocator caps
        // it against. Selecting the whole advance is common, so it is always
        // accepted in full.
        var grossShare = MoneyMath.Round(outstandingDoc * (posted + vat) / posted, doc.DocDecimals);
        if (pick.Amount > grossShare + tol)
            throw new TalroriaPostingException("ALLOC_OVER", $"Allocation {pick.Amount} exceeds {item.DocNo}'s remaining {grossShare} (including its VAT).");
        // A pick within tolerance of the gross share takes the whole outstanding net, which leaves
        // no rounding remainder on the advance.
        if (pick.Amount >= grossShare - tol)
            return outstandingDoc;
        // A partial pick is scaled by posted over gross: a pick of 525 against posted 1,000 and
        // VAT 50 gives a net of 500.
        return MoneyMath.Round(pick.Amount * posted / (posted + vat), doc.DocDecimals);
    }

    private static async Task<AdvanceVatSlice> SliceAdvanceVatAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid advanceDocId, Guid accountId, bool isDebitBalance, decimal applyNet, CancellationToken ct)
    {
        // own measures the advance's balance side, and against measures the opposite side, where
        // applications against the advance post.
        var own = isDebitBalance ? "g.debit - g.credit" : "g.credit - g.debit";
        var against = isDebitBalance ? "g.credit - g.debit" : "g.debit - g.credit";
        var sql =
            $"""
            SELECT COALESCE((SELECT SUM({own}) FROM gl_entry g
                             WHERE g.doc_id = @DocId AND g.against_doc_id IS NULL AND g.account_id = @AccountId AND NOT g.is_deleted), 0),
                   COALESCE((SELECT SUM({against}) FROM gl_entry g
                             WHERE g.against_doc_id = @DocId AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
            """;
        // postedNet is what the advance itself posted on the account, and appliedNet is what rows
        // referencing it have applied so far.
        var (postedNet, appliedNet) = await conn.QuerySingleAsync<(decimal, decimal)>(
            new CommandDefinition(sql, new { DocId = advanceDocId, AccountId = accountId }, transaction: tx, cancellationToken: ct));
        return await SliceAdvanceVatAsync(conn, tx, doc, advanceDocId, postedNet, appliedNet, applyNet, ct);
    }

    private static async Task<AdvanceVatSlice> SliceAdvanceVatAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid advanceDocId, decimal postedNet, decimal appliedNet, decimal applyNet, CancellationToken ct)
    {
        var reversals = new List<VatRow>();
        var vatReversed = 0m;
        // The early return covers an advance that posted nothing positive, and it also keeps
        // postedNet from being a zero divisor.
        if (postedNet <= 0m)
            return new AdvanceVatSlice(reversals, 0m);
        // Grouping by every reporting attribute keeps each reversal on the original's tax code,
        // return box, category and emirate. Groups that net to zero on both figures are dropped.
        const string sql =
            """
            SELECT direction AS Direction, tax_code_id AS TaxCodeId,
                   SUM(taxable) AS Taxable, SUM(vat) AS Vat, vat201_box AS Box,
                   rcm_category_id AS RcmCategoryId, emirate_code AS EmirateCode
            FROM vat_entry
            WHERE doc_id = @DocId AND NOT is_deleted
            GROUP BY direction, tax_code_id, vat201_box, rcm_category_id, emirate_code
            HAVING SUM(taxable) <> 0 OR SUM(vat) <> 0
            ORDER BY direction, vat201_box
            """;
        var groups = await conn.QueryAsync<AdvanceVatGroup>(
            new CommandDefinition(sql, new { DocId = advanceDocId }, transaction: tx, cancellationToken: ct));
        var before = appliedNet;
        var after = before + applyNet;
        foreach (var group in groups)
        {
            var taxable = Slice(group.Taxable);
            var vat = Slice(group.Vat);
            if (taxable != 0m || vat != 0m)
            {
                // The amounts are negated so that this document's VAT rows reduce what the advance
                // reported, while vatReversed keeps the positive VAT for the GL row.
                reversals.Add(new VatRow(group.Direction, group.TaxCodeId, -taxable, -vat, group.Box, group.RcmCategoryId, group.EmirateCode));
                vatReversed += vat;
            }
        }
        return new AdvanceVatSlice(reversals, vatReversed);

        // The share of a total that falls between what was applied before
        // and what is applied after this portion.
        decimal Slice(decimal total) =>
            MoneyMath.Round(total * after / postedNet, doc.BaseDecimals)
            - MoneyMath.Round(total * before / postedNet, doc.BaseDecimals);
    }

    private static (string Kind, List<AdjustPick> Debits, List<AdjustPick> Credits, string? DifferenceCode, decimal Tolerance) ParseAdjustmentJv(string? extra, int docDecimals)
    {
        var debits = new List<AdjustPick>();
        var credits = new List<AdjustPick>();
        // These defaults apply to any field the payload omits: a customer ledger, no difference
        // account and a tolerance of 5.
        var kind = "AR";
        string? differenceCode = null;
        var tolerance = 5m;
        // A blank payload returns empty lists, which the caller rejects as ADJ_EMPTY, and
        // malformed JSON throws from JsonDocument.Parse.
        if (string.IsNullOrWhiteSpace(extra))
            return (kind, debits, credits, differenceCode, tolerance);

        using var json = JsonDocument.Parse(extra);
        var root = json.RootElement;
        if (root.TryGetProperty("kind", out var kindEl) && kindEl.ValueKind == JsonValueKind.String)
            kind = kindEl.GetString() ?? "AR";
        if (root.TryGetProperty("differenceAccountCode", out var diffEl) && diffEl.ValueKind == JsonValueKind.String)
            differenceCode = string.IsNullOrWhiteSpace(diffEl.GetString()) ? null : diffEl.GetString()!.Trim();
        // The tolerance is read only from a JSON number, so a string value leaves the default in
        // place.
        if (root.TryGetProperty("writeOffTolerance", out var tolEl) && tolEl.ValueKind == JsonValueKind.Number)
            tolerance = tolEl.GetDecimal();
        Read(root, "debits", debits, docDecimals);
        Read(root, "credits", credits, docDecimals);
        return (kind, debits, credits, differenceCode, tolerance);

        static void Read(JsonElement root, string prop, List<AdjustPick> into, int decimals)
        {
            if (!root.TryGetProperty(prop, out var items) || items.ValueKind != JsonValueKind.Array)
                return;
            foreach (var item in items.EnumerateArray())
            {
                // An item that lacks docId or amount, or whose docId is not a parseable GUID, is
                // skipped silently. A non-string docId or a non-numeric amount throws from the
                // JSON reader instead.
                if (item.TryGetProperty("docId", out var idEl) && item.TryGetProperty("amount", out var amountEl) && Guid.TryParse(idEl.GetString(), out var docId))
                {
                    // A non-string account is treated as absent, so the credit falls back to the
                    // ledger's control account.
                    var account = item.TryGetProperty("account", out var accountEl) && accountEl.ValueKind == JsonValueKind.String ? accountEl.GetString() : null;
                    into.Add(new AdjustPick(docId, MoneyMath.Round(amountEl.GetDecimal(), decimals), account));
                }
            }
        }
    }

    /// <summary>
    /// The VAT is rounded and net is gross minus that VAT, so the two always sum back to gross. For
    /// example, gross 105 at rate 5 gives VAT 5.00 and net 100.00, and a rate of zero or below
    /// gives no VAT.
    /// </summary>
    private static AdvanceTaxSplit SplitAdvance(AdvanceTaxRow tax, decimal gross, int decimals)
    {
        var vat = tax.Rate <= 0m ? 0m : MoneyMath.Round(gross * tax.Rate / (100m + tax.Rate), decimals);
        return new AdvanceTaxSplit(tax.TaxCodeId, gross - vat, vat, tax.BoxSale, tax.BoxPurchase);
    }
}
