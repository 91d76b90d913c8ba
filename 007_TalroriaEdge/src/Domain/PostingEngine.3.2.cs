/*
 * Turns a document's JSON extras and ledger history into posting inputs: advance applications with
 * their share of VAT reversed, an advance tax code, fixed-asset purchase totals and account, and
 * journal voucher lines. The database helpers run every query on the caller's connection and
 * transaction, so what they read matches what the caller will write. Each path parses JSON,
 * validates it, and throws TalroriaPostingException with a short code on bad input. Also included
 * are base-currency conversion of journal lines and VAT rows, and a helper that pins a contra
 * pick's party and allocations to the single Receivable/Payable line.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Reads advanceApplications picks, loads each advance's state on the advance control account,
    /// allocates, and for each positive allocation reverses a proportional slice of that advance's
    /// VAT. It returns one leg per applied advance and the negated VAT rows to post.
    /// </summary>
    private static async Task<(List<AdvanceApplicationLeg> Legs, List<VatRow> Reversals)> BuildAdvanceApplicationsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, IReadOnlyDictionary<string, AccountRef> accounts, CancellationToken ct)
    {
        var legs = new List<AdvanceApplicationLeg>();
        var reversals = new List<VatRow>();
        var picks = ParseVoucherAllocations(doc.Extra, "advanceApplications")
            .Select(p => (Advance: p.Id, Amount: p.Amount)).ToList();
        // Returns before the party check, so a document with no picks needs no party.
        if (picks.Count == 0) return (legs, reversals);

        var party = doc.PartyId ?? throw new TalroriaPostingException("NO_PARTY", $"{doc.DocType} needs a party before an advance can be applied to it.");
        // A repeated advance id is refused rather than merged, so each advance gets one allocation
        // and one reversal.
        var dupe = picks.GroupBy(p => p.Advance).FirstOrDefault(g => g.Count() > 1);
        if (dupe is not null)
            throw new TalroriaPostingException("ADVANCE_DUPLICATE", $"Advance {dupe.Key} is listed more than once on this document.");

        // A sales invoice (SI) applies customer advances (ADR) on CustomerAdvance; any other type
        // applies supplier advances (ADP) on SupplierAdvance, whose balance sits on the debit
        // side.
        var salesInvoice = doc.DocType == "SI";
        var advanceType = salesInvoice ? "ADR" : "ADP";
        var control = GlMapper.Resolve(accounts, salesInvoice ? "CustomerAdvance" : "SupplierAdvance");
        var isDebitBalance = !salesInvoice;
        // The sign expressions follow the control account's balance side. For a customer advance
        // credited 1000 and later debited 400 against it, PostedNet is 1000 and AppliedNet is 400.
        var notPosted = isDebitBalance ? "g.debit - g.credit" : "g.credit - g.debit";
        var applied   = isDebitBalance ? "g.credit - g.debit" : "g.debit - g.credit";
        // Ids belonging to another company, party, type or status, or that are deleted, return no
        // row and are caught by the check below.
        var states = (await conn.QueryAsync<AdvanceStateRow>(new CommandDefinition($@"SELECT d.id AS DocId, d.doc_no AS DocNo,
       COALESCE((SELECT SUM({notPosted}) FROM gl_entry g
                 WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
         AS PostedNet,
       COALESCE((SELECT SUM({applied}) FROM gl_entry g
                 WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
         AS AppliedNet
FROM doc d
WHERE d.id = ANY(@Ids) AND d.company_id = @CompanyId AND d.party_id = @PartyId
  AND d.doc_type = @AdvanceType AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted",
            new
            {
                Ids = picks.Select(p => p.Advance).ToArray(),
                doc.CompanyId,
                PartyId = party,
                AccountId = control.Id,
                AdvanceType = advanceType,
            }, transaction: tx, cancellationToken: ct))).ToDictionary(s => s.DocId);

        // Every pick must have matched the query; one bad id fails the whole document.
        foreach (var (advance, _) in picks)
            if (!states.ContainsKey(advance))
                throw new TalroriaPostingException("ADVANCE_TARGET", $"{advance} is not a posted {advanceType} for this party — only an advance of the " +
                                                                 $"matching kind can be applied to a {doc.DocType}.");

        // The allocation result supplies, per advance, the DocId and the BaseAmount used below.
        var allocation = await AllocateManualAsync(conn, tx, doc, party, control.Id, isDebitBalance, picks, ct);
        foreach (var alloc in allocation)
        {
            var state = states[alloc.DocId];
            var applyNet = alloc.BaseAmount;
            // A zero or negative allocation adds no leg and reverses no VAT.
            if (applyNet <= 0m) continue;

            var vatReversed = 0m;
            // VAT is reversed only when the advance itself posted a positive net to the control
            // account.
            if (state.PostedNet > 0m)
            {
                // Groups the advance's VAT by direction, code, box, RCM category and emirate,
                // dropping groups whose taxable and VAT both net to zero.
                var vatGroups = await conn.QueryAsync<AdvanceVatGroup>(new CommandDefinition(@"SELECT direction AS Direction, tax_code_id AS TaxCodeId,
       SUM(taxable) AS Taxable, SUM(vat) AS Vat, vat201_box AS Box,
       rcm_category_id AS RcmCategoryId, emirate_code AS EmirateCode
FROM vat_entry
WHERE doc_id = @DocId AND NOT is_deleted
GROUP BY direction, tax_code_id, vat201_box, rcm_category_id, emirate_code
HAVING SUM(taxable) <> 0 OR SUM(vat) <> 0
ORDER BY direction, vat201_box",
                    new { DocId = alloc.DocId }, transaction: tx, cancellationToken: ct));

                // before and after bracket this application within the advance's cumulative
                // applied amount. For example, AppliedNet 400 and applyNet 300 give 400 and 700.
                var before = state.AppliedNet;
                var after  = before + applyNet;
                foreach (var group in vatGroups)
                {
                    var taxable = ApportionReversal(group.Taxable, ref state, ref before, ref after);
                    var vat     = ApportionReversal(group.Vat,     ref state, ref before, ref after);
                    if (taxable == 0m && vat == 0m) continue;
                    // Rows are negated so they reverse the VAT the advance originally posted.
                    reversals.Add(new VatRow(group.Direction, group.TaxCodeId,
                        -taxable, -vat, group.Box, group.RcmCategoryId, group.EmirateCode));
                    // Only the VAT amount, not the taxable amount, is totalled onto the leg.
                    vatReversed += vat;
                }
            }
            legs.Add(new AdvanceApplicationLeg(alloc.DocId, applyNet, vatReversed));
        }
        return (legs, reversals);
    }

    /// <summary>
    /// With no taxCode extra, picks an active standard-rated code with a positive rate, preferring
    /// SR5, then the highest rate, then the lowest code. A named code is matched exactly, with no
    /// kind or rate filter. Either way, finding nothing throws ADVANCE_TAX.
    /// </summary>
    private static async Task<AdvanceTaxRow> ResolveAdvanceTaxCodeAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CancellationToken ct)
    {
        var wanted = OptionalDocStringExtra(doc.Extra, "taxCode", doc.DocType);
        const string cols = @"SELECT id AS TaxCodeId, code AS Code, rate AS Rate,
       vat_box_sale AS BoxSale, vat_box_purchase AS BoxPurchase
FROM tax_code";
        AdvanceTaxRow? tax = wanted is null
            ? await conn.QuerySingleOrDefaultAsync<AdvanceTaxRow>(new CommandDefinition(cols + @"
WHERE kind = 'SR' AND rate > 0 AND is_active AND NOT is_deleted
ORDER BY CASE WHEN code = 'SR5' THEN 0 ELSE 1 END, rate DESC, code
LIMIT 1", transaction: tx, cancellationToken: ct))
            : await conn.QuerySingleOrDefaultAsync<AdvanceTaxRow>(new CommandDefinition(cols + @"
WHERE code = @Code AND is_active AND NOT is_deleted", new { Code = wanted }, transaction: tx, cancellationToken: ct));
        return tax ?? throw new TalroriaPostingException("ADVANCE_TAX",
            wanted is null ? doc.DocType + " requires an active standard-rated VAT code." : doc.DocType + " taxCode '" + wanted + "' is not active.");
    }

    /*
     * True when a journal line carries a substantive taxCode, not the mere presence of the field.
     */
    private static bool CarriesJournalVat(string extraJson)
    {
        // Blank extras and malformed JSON both yield false instead of throwing.
        if (string.IsNullOrWhiteSpace(extraJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(extraJson);
            if (!doc.RootElement.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array) return false;
            foreach (var line in lines.EnumerateArray())
            {
                // Only object lines whose taxCode is a non-blank string count; a null or numeric
                // taxCode does not.
                if (line.ValueKind == JsonValueKind.Object &&
                    line.TryGetProperty("taxCode", out var code) &&
                    code.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(code.GetString()))
                    return true;
            }
        }
        catch (JsonException) { return false; }
        return false;
    }

    /// The extra keys a fixed-asset purchase needs: the asset account code and the taxable/VAT
    /// totals. Refuses a missing account code, a non-positive taxable amount, or negative VAT.
    private sealed record AssetPurchaseExtra(string FixedAssetAccountCode, decimal Taxable, decimal Vat);

    /// <summary>
    /// Blank extras parse as an empty object, so the error names the first missing key. Amounts are
    /// rounded before the range checks: with 2 decimals, a taxable of 0.004 becomes 0 and is
    /// refused. String-valued numbers are rejected here, unlike in the journal VAT helper.
    /// </summary>
    private static AssetPurchaseExtra ParseAssetPurchaseExtra(string extraJson, int docDecimals)
    {
        using var parsed = JsonDocument.Parse(string.IsNullOrWhiteSpace(extraJson) ? "{}" : extraJson);
        var root = parsed.RootElement;

        string Code(string prop)
        {
            // The account code is trimmed and upper-cased, which is the form the account lookup
            // compares against.
            var value = root.TryGetProperty(prop, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString()?.Trim() : null;
            if (string.IsNullOrWhiteSpace(value))
                throw new TalroriaPostingException("AP_ASSET_ACCOUNT", $"AP requires extra->'{prop}'.");
            return value.ToUpperInvariant();
        }

        decimal Dec(string prop)
        {
            if (!root.TryGetProperty(prop, out var element) || element.ValueKind != JsonValueKind.Number)
                throw new TalroriaPostingException("AP_TOTALS", $"AP requires a numeric extra->'{prop}'.");
            return MoneyMath.Round(element.GetDecimal(), docDecimals);
        }

        var asset = Code("fixedAssetAccountCode");
        var taxable = Dec("taxable");
        // Taxable is validated before vat is read, so a bad taxable is reported first.
        if (taxable <= 0m) throw new TalroriaPostingException("AP_TOTALS", "AP taxable amount must be greater than zero.");
        var vat = Dec("vat");
        if (vat < 0m) throw new TalroriaPostingException("AP_TOTALS", "AP vat amount cannot be negative.");
        return new AssetPurchaseExtra(asset, taxable, vat);
    }

    /// Resolves an active, non-group Fixed Asset account by its code in the company's chart.
    private static async Task<AccountRef> ResolveFixedAssetAccountAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string accountCode, CancellationToken ct)
    {
        // A nullable tuple makes a missing row come back as null, which becomes AP_ASSET_ACCOUNT.
        // Group, inactive and deleted accounts are excluded in the query.
        var account = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code)?>(new CommandDefinition(@"SELECT id AS Id, code AS Code
FROM account
WHERE company_id = @CompanyId AND code = @Code AND account_type = 'FixedAsset'
  AND NOT is_group AND is_active AND NOT is_deleted", new { CompanyId = companyId, Code = accountCode }, transaction: tx, cancellationToken: ct));
        return account.HasValue
            ? new AccountRef(account.Value.Id, account.Value.Code)
            : throw new TalroriaPostingException("AP_ASSET_ACCOUNT", $"Account '{accountCode}' is not an active Fixed Asset account in this company's chart.");
    }

    // ---- Journal -------------------------------------------------------------------------

    /// Multi-currency: converts document amounts to base currency; an identity context
    /// passes the lines and rows through unchanged.
    private static IReadOnlyList<JournalLine> ToBaseJournalLines(FxContext fx, IReadOnlyList<JournalLine> lines) =>
        fx.IsIdentity ? lines : lines.Select(l => l with { Debit = fx.ToBase(l.Debit), Credit = fx.ToBase(l.Credit) }).ToList();
    /// <summary>
    /// An identity context returns the same list. Otherwise, rows whose taxable and VAT both
    /// convert to zero are dropped, while journal lines are never filtered.
    /// </summary>
    private static List<VatRow> ToBaseVatRows(FxContext fx, List<VatRow> rows) =>
        fx.IsIdentity ? rows : rows.Select(v => v with { Taxable = fx.ToBase(v.Taxable), Vat = fx.ToBase(v.Vat) })
            .Where(v => v.Taxable != 0m || v.Vat != 0m).ToList();

    /// <summary>
    /// Direction is trimmed and compared case-insensitively, and the upper-cased form is returned.
    /// The error message echoes the raw value.
    /// </summary>
    private static string RequiredJournalVatDirection(JsonElement line, string taxCode)
    {
        if (!line.TryGetProperty("vatDirection", out var direction) ||
            direction.ValueKind != JsonValueKind.String)
            throw new TalroriaPostingException("JV_TAX", "JV taxCode '" + taxCode + "' requires vatDirection INPUT or OUTPUT.");

        var normalized = direction.GetString()?.Trim().ToUpperInvariant();
        if (normalized != "INPUT" && normalized != "OUTPUT")
            throw new TalroriaPostingException("JV_TAX",
                $"JV taxCode '{taxCode}' has invalid vatDirection '{direction.GetString()}'.");
        return normalized;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed in the invariant culture. Rounding happens
    /// before the negativity check, so -0.001 at 2 decimals rounds to zero and passes.
    /// </summary>
    private static decimal RequiredJournalVatDecimal(JsonElement line, string property, string taxCode, int docDecimals)
    {
        if (!line.TryGetProperty(property, out var element) ||
            element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            throw new TalroriaPostingException("JV_TAX", $"JV taxCode '{taxCode}' requires {property}.");

        decimal value;
        if (element.ValueKind == JsonValueKind.Number)
            value = element.GetDecimal();
        else if (element.ValueKind == JsonValueKind.String &&
                 decimal.TryParse(element.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
            value = parsed;
        else
            throw new TalroriaPostingException("JV_TAX", $"JV taxCode '{taxCode}' {property} must be a number.");

        var rounded = MoneyMath.Round(value, docDecimals);
        if (rounded < 0m)
            throw new TalroriaPostingException("JV_TAX", $"JV taxCode '{taxCode}' {property} cannot be negative.");
        return rounded;
    }

    /// JV body: extra->'lines' [{accountCode, debit, credit, narration?}]. Non-empty, non-negative.
    private static List<JournalLine> ParseJournalLines(string extraJson, int docDecimals)
    {
        // A blank extra becomes an empty object, so it fails with NO_LINES rather than a parse
        // error.
        using var parsed = JsonDocument.Parse(string.IsNullOrWhiteSpace(extraJson) ? "{}" : extraJson);
        if (!parsed.RootElement.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array || lines.GetArrayLength() == 0)
            throw new TalroriaPostingException("NO_LINES", "JV requires extra->'lines' — a non-empty array.");

        var result = new List<JournalLine>(lines.GetArrayLength());
        var index = 0;
        foreach (var l in lines.EnumerateArray())
        {
            // The index is 1-based so messages match what a user counts.
            index++;
            var code = l.TryGetProperty("accountCode", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            if (string.IsNullOrWhiteSpace(code))
                throw new TalroriaPostingException("JV_LINE", $"JV line {index}: accountCode is required.");
            // A missing or non-numeric debit or credit counts as zero, so a string amount is
            // silently zero. A line with both sides zero is accepted here.
            var debit = l.TryGetProperty("debit", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDecimal() : 0m;
            var credit = l.TryGetProperty("credit", out var cr) && cr.ValueKind == JsonValueKind.Number ? cr.GetDecimal() : 0m;
            if (debit < 0m || credit < 0m)
                throw new TalroriaPostingException("JV_LINE", $"JV line {index}: debit/credit must be non-negative (swap sides instead).");

            var narration = l.TryGetProperty("narration", out var nar) && nar.ValueKind == JsonValueKind.String ? nar.GetString() : null;
            // Centre codes are trimmed, and blank ones become null.
            var cost = l.TryGetProperty("costCenterCode", out var cc) && cc.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(cc.GetString()) ? cc.GetString()!.Trim() : null;
            var job = l.TryGetProperty("jobCenterCode", out var jc) && jc.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(jc.GetString()) ? jc.GetString()!.Trim() : null;
            var project = l.TryGetProperty("projectCenterCode", out var pc) && pc.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(pc.GetString()) ? pc.GetString()!.Trim() : null;
            Guid? linePartyId = null;
            // An unparseable partyId is ignored rather than refused.
            if (l.TryGetProperty("partyId", out var lpe) && lpe.ValueKind == JsonValueKind.String && Guid.TryParse(lpe.GetString(), out var lp))
                linePartyId = lp;
            List<(Guid DocId, decimal Amount)>? lineAllocations = null;
            if (l.TryGetProperty("allocations", out var av) && av.ValueKind == JsonValueKind.Array && av.GetArrayLength() > 0)
            {
                var alist = new List<(Guid, decimal)>();
                // Allocation entries without a parseable docId, or without a numeric amount, are skipped
                // silently. If none survive, the line carries no allocations at all, not an empty
                // list.
                foreach (var ae in av.EnumerateArray())
                    if (ae.TryGetProperty("docId", out var ad) && ad.ValueKind == JsonValueKind.String && ae.TryGetProperty("amount", out var aa) && aa.ValueKind == JsonValueKind.Number && Guid.TryParse(ad.GetString(), out var aid))
                        alist.Add((aid, aa.GetDecimal()));
                if (alist.Count > 0) lineAllocations = alist;
            }
            // Debit and credit are rounded after the sign check; allocation amounts are kept
            // unrounded.
            result.Add(new JournalLine(code!, MoneyMath.Round(debit, docDecimals), MoneyMath.Round(credit, docDecimals), narration, linePartyId, lineAllocations, CostCenterCode: cost, JobCenterCode: job, ProjectCenterCode: project));
        }
        return result;
    }

    /// Apply a contra pick's settlement to the single line that resolves to a Receivable or
    /// Payable leaf — the counterparty leg (the contra account on the other leg stays nil).
    /// Ill-shaped documents are named here in posting terms rather than left to fail deeper
    /// in as a bare allocation reason: no such leg means the picked party and allocations
    /// would settle nothing; more than one is ambiguous to settle.
    private static List<JournalLine> AttachContraHeaderAllocation(
        DocHeader doc, IReadOnlyDictionary<string, AccountRef> byCode,
        IReadOnlyDictionary<string, AccountRef> accountsByType,
        IReadOnlyList<JournalLine> lines, Guid party,
        List<(Guid DocId, decimal Amount)> allocations)
    {
        // Either control type may be absent from the map; the set then holds one id or none.
        var control = new HashSet<Guid>();
        if (accountsByType.TryGetValue("Receivable", out var receivable)) control.Add(receivable.Id);
        if (accountsByType.TryGetValue("Payable", out var payable)) control.Add(payable.Id);
        var matches = new List<int>();
        for (var i = 0; i < lines.Count; i++)
        {
            // Line codes missing from byCode are skipped here, not reported.
            if (byCode.TryGetValue(lines[i].AccountCode, out var acc) && control.Contains(acc.Id)) matches.Add(i);
        }
        // Exactly one counterparty line is required; zero or several fails with CONTRA_ALLOC_LEG
        // before any line is changed.
        if (matches.Count != 1)
            throw new TalroriaPostingException("CONTRA_ALLOC_LEG", matches.Count == 0
                ? $"{doc.DocType} carries a party and allocations but no line resolves to the Receivable/Payable control account."
                : $"{doc.DocType} carries a party and allocations but {matches.Count} lines resolve to a Receivable/Payable control account — expected exactly one.");
        var leg = matches[0];
        // Works on a copy, so the caller's list is untouched, and any party or allocations already
        // on that line are replaced.
        var list = new List<JournalLine>(lines);
        list[leg] = lines[leg] with
        {
            PartyId = party,
            Allocations = allocations.Select(a => (a.DocId, a.Amount)).ToList(),
        };
        return list;
    }
}
