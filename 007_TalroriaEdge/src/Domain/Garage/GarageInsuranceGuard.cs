using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

// =====================================================================
// Insurance excess booked through the existing documents. The two documents of
// an insurance job share one source (the same job card) but are opposite in
// kind, so they are checked apart:
//
//   ON THE EXCESS INVOICE (the SI a claim links as its excess invoice):
//   - nothing else carries the reserved excess item - the claim's excess item or
//     the insurance setting's excess item; an SR may name it only on lines that
//     reverse a claim's excess invoice
//   - licence (feature PackGarage)
//   - one line: the Insurance excess item × 1, @ net, the claim's VAT code, no
//     discount (doc or line), rounding the claim's, the claim's currency
//   - the customer, never the insurer
//
//   ON AN INSURER INVOICE (an SI, or its PFI, for the claim's insurer):
//   - licence + the claim's currency (INSURER_CURRENCY)
//   - every line at the claim's VAT rate and kind (INSURER_TAX_RATE) and the
//     claim's figures still current (EXCESS_RATE_CHANGED)
//   - every line from the job card; no additional work 'AWV' (INSURER_LINE_SOURCE)
//   - the header deduction equals the claim's excess net (INSURER_EXCESS_MISMATCH)
//     and never exceeds the insured work (EXCESS_EXCEEDS_INVOICE)
//   - a credit note reverses the WHOLE invoice (INSURER_SR_PARTIAL)
// =====================================================================
internal static class GarageInsuranceGuard
{
    internal const string ExcessReservedMessage =
        "The Insurance excess item can only be billed from an insurance job's Excess invoice action.";

    // GL adjustments and opening balances carry no item lines
    private static bool HasNoLines(string docType) =>
        docType is "RV" or "PV" or "JV" or "AP" or "ADR" or "ADP" or "EXP" or "CONTRA";

    public static async Task ValidateAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        PostingEngine.DocHeader doc, bool garageLicensed, CancellationToken ct)
    {
        if (HasNoLines(doc.DocType)) return; // no lines

        await ReservedExcessItemAsync(conn, tx, doc, garageLicensed, ct);

        if (doc.DocType is "SI" or "PFI"
            && doc.ServiceOrderId is { } jobId && doc.PartyId is { } partyId)
        {
            // The claim row is locked FOR UPDATE, so postings that touch the same claim within
            // their transactions queue on it. Every later check in this call then reads figures
            // that cannot change under it.
            var claim = await LoadClaimAsync(conn, tx, doc.CompanyId, jobId, forUpdate: true, ct);
            // An SI or PFI of an insured job goes down one of two paths: the insurer branch or the
            // job-customer branch. A party that is neither is not checked here. The claim's own
            // excess invoice is also skipped here, because ReservedExcessItemAsync already checked
            // it.
            if (claim is not null && claim.InsurerPartyId == partyId)
                await InsurerDocumentAsync(conn, tx, doc, claim, garageLicensed, ct);
            else if (claim is not null && partyId == claim.JobPartyId &&
                     claim.ExcessInvoiceId != doc.Id)
            {
                // The customer's invoice on an insured job may carry only additional work. The
                // first line that points back at a job card line is reported.
                var job = (await LoadLinesAsync(conn, tx, doc.Id, ct)).FirstOrDefault(l => l.SrcType == "JC");
                if (job is not null)
                    throw new TalroriaPostingException("INSURED_JOB_LINE",
                        $"Line {job.LineNo}: this job has insurance claim {ClaimLabel(claim)}, so job card lines go on the " +
                        "insurance invoice. Only additional work (AWV) goes on the customer's invoice.");
            }
        }

        if (doc.DocType is "SR")
            await InsurerCreditNoteAsync(conn, tx, doc, ct);
    }

    private static async Task ReservedExcessItemAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        PostingEngine.DocHeader doc, bool garageLicensed, CancellationToken ct)
    {
        // True when any live line names a reserved item. That is either the excess item of any
        // live claim in the company, or the item set in the 'garage.insurance' setting. The
        // setting holds the id as JSON text, so the item id is compared as text.
        bool holds = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(@"SELECT EXISTS (
  SELECT 1 FROM doc_line l
  WHERE l.doc_id = @DocId AND NOT l.is_deleted AND l.item_id IS NOT NULL
    AND (l.item_id IN (SELECT c.excess_item_id FROM garage_insurance_claim c WHERE c.company_id = @CompanyId AND NOT c.is_deleted)
         OR l.item_id::text IN (SELECT s.value->>'excessItemId' FROM app_setting s
                                WHERE s.company_id = @CompanyId AND s.key = 'garage.insurance' AND NOT s.is_deleted)))",
            new { DocId = doc.Id, CompanyId = doc.CompanyId }, tx, cancellationToken: ct));
        // an SI linked as a claim's excess invoice is shape-checked even when it lost the item
        if (!holds && !(doc.DocType == "SI" && await IsExcessInvoiceAsync(conn, tx, doc.Id, ct))) return;

        // Credit notes never reach the shape checks below. For an SR, the only rule is which of
        // its lines may carry the reserved item.
        if (doc.DocType == "SR")
        {
            // an SR may name the reserved item only on lines that reverse a claim's excess invoice
            int? foreignLine = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(@"SELECT l.line_no FROM doc_line l
WHERE l.doc_id = @DocId AND NOT l.is_deleted AND l.item_id IS NOT NULL
  AND (l.item_id IN (SELECT c.excess_item_id FROM garage_insurance_claim c WHERE c.company_id = @CompanyId AND NOT c.is_deleted)
       OR l.item_id::text IN (SELECT s.value->>'excessItemId' FROM app_setting s
                              WHERE s.company_id = @CompanyId AND s.key = 'garage.insurance' AND NOT s.is_deleted))
  AND NOT EXISTS (SELECT 1 FROM doc_line sl
                  JOIN garage_insurance_claim cc ON cc.excess_invoice_id = sl.doc_id AND NOT cc.is_deleted
                  WHERE sl.id = l.ref_line_id)
ORDER BY l.line_no LIMIT 1",
                new { DocId = doc.Id, CompanyId = doc.CompanyId }, tx, cancellationToken: ct));
            // A line with the reserved item that does not reverse a line of some claim's excess
            // invoice is refused. A line with no ref_line_id counts as not reversing.
            if (foreignLine is not null)
                throw new TalroriaPostingException("EXCESS_ITEM_RESERVED", ExcessReservedMessage);
            return;
        }

        // Any other document type that carries the reserved item is refused outright, a PFI
        // included.
        if (doc.DocType != "SI")
            throw new TalroriaPostingException("EXCESS_ITEM_RESERVED", ExcessReservedMessage);

        ClaimRow? claim = doc.ServiceOrderId is { } jobId
            ? await LoadClaimAsync(conn, tx, doc.CompanyId, jobId, forUpdate: true, ct)
            : null;
        // Only the SI that the job's claim links as its excess invoice may carry the item. When
        // the claim already has one, the message names it so the user can find it.
        if (claim is null || claim.ExcessInvoiceId != doc.Id)
        {
            string also = claim?.ExcessInvoiceId is { } excInv
                ? " This job's excess is on " + await DocNoAsync(conn, tx, excInv, ct) + "."
                : "";
            throw new TalroriaPostingException("EXCESS_ITEM_RESERVED", ExcessReservedMessage + also);
        }

        // The licence is checked only after the reserved-item rules. An unlicensed company is
        // still barred from misusing the item on other documents.
        if (!garageLicensed)
            throw new TalroriaPostingException("LICENSE_FEATURE",
                "Feature 'PackGarage' is not licensed; cannot post an excess invoice.");
        var lines = await LoadLinesAsync(conn, tx, doc.Id, ct);
        // Every field must equal the claim exactly. For example, with a claim excess net of 100.00
        // and rounding of 0.00, the invoice needs one line: excess item, qty 1, rate 100.00, no
        // discounts, not copied from another line, doc discount 0, rounding 0.00. The currency is
        // compared after trimming, ignoring case, against the claim's already-trimmed currency.
        bool exactShape = lines.Count == 1 && lines[0] is { } one
            && one.ItemId == claim.ExcessItemId && one.Qty == 1m && one.DiscPct == 0m && one.DiscAmt == 0m
            && one.Rate == claim.ExcessNet && one.TaxCodeId == claim.ExcessTaxCodeId
            && one.RefLineId is null
            && doc.DocDiscount == 0m && doc.Rounding == claim.ExcessRounding
            && string.Equals(doc.Currency.Trim(), claim.Currency, StringComparison.OrdinalIgnoreCase);
        if (!exactShape)
            throw new TalroriaPostingException("EXCESS_INVOICE_SHAPE",
                $"Excess invoice must match claim {ClaimLabel(claim)}: 1 line, the Insurance excess item × 1 @ {Money(claim.ExcessNet, doc.DocDecimals)}, the claim's VAT code, no " +
                $"discount, rounding {Money(claim.ExcessRounding, doc.DocDecimals)}. Refresh it from the job.");
        // the excess invoice is billed to the customer, never the insurer; a missing
        // party is refused too
        bool partyIsInsurer = doc.PartyId is { } partyId
            && await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT garage_is_insurer FROM party WHERE id = @Id", new { Id = partyId }, tx, cancellationToken: ct));
        // A missing party, the claim's own insurer, or any party flagged as an insurer is refused.
        // The flag check also blocks billing a different insurer.
        if (doc.PartyId is not { } billedParty || billedParty == claim.InsurerPartyId || partyIsInsurer)
            throw new TalroriaPostingException("EXCESS_PARTY",
                "The excess invoice is for the customer who pays the excess, not for the insurance company.");
        // The shape can match while the amount is zero. A zero or negative excess is still
        // refused.
        if (claim.ExcessAmount <= 0m)
            throw new TalroriaPostingException("EXCESS_ZERO",
                $"Claim {ClaimLabel(claim)} has no excess to invoice.");
        // The VAT rate may have changed since the claim was saved, so the stored split is
        // recomputed before posting.
        await EnsureFiguresCurrentAsync(conn, tx, claim, doc.DocDecimals, ct);
    }

    private static async Task InsurerDocumentAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        PostingEngine.DocHeader doc, ClaimRow claim, bool garageLicensed, CancellationToken ct)
    {
        // An insurer document is refused without the licence, even if every other rule holds.
        if (!garageLicensed)
            throw new TalroriaPostingException("LICENSE_FEATURE",
                "Feature 'PackGarage' is not licensed; cannot post an insurer invoice.");
        var lines = await LoadLinesAsync(conn, tx, doc.Id, ct);
        if (!string.Equals(doc.Currency.Trim(), claim.Currency, StringComparison.OrdinalIgnoreCase))
            throw new TalroriaPostingException("INSURER_CURRENCY",
                $"Insurance jobs are invoiced in {claim.Currency} only; this invoice is in {doc.Currency.Trim()}.");
        // the claim's VAT code is compared by rate and kind
        int? otherVatLine = await FirstLineWithOtherVatAsync(conn, tx, doc.Id, claim.ExcessTaxCodeId, ct);
        // This runs before the line-source checks, so a wrong VAT rate is reported first.
        if (otherVatLine is { } otherLine)
            throw new TalroriaPostingException("INSURER_TAX_RATE", OtherVatMessage(otherLine));
        // The figures are checked before the deduction. A stale ExcessNet would otherwise give a
        // misleading INSURER_EXCESS_MISMATCH.
        await EnsureFiguresCurrentAsync(conn, tx, claim, doc.DocDecimals, ct);
        var jobDisplay = Display(claim.JobNo);
        foreach (var l in lines)
        {
            // AWV is tested before the generic source check, so the user gets the more specific
            // message.
            if (l.SrcType == "AWV")
                throw new TalroriaPostingException("INSURER_LINE_SOURCE",
                    $"Line {l.LineNo}: additional work (AWV) on an insurance job is customer-paid; insurer-paid extras go through an " +
                    $"Additional Quotation on {jobDisplay}.");
            // A line passes only when it references a line whose document is a JC, and that
            // document is this claim's job. A manual line or a line from a JC of another job falls
            // through to the throw.
            if (l.RefLineId is not null && l.SrcType == "JC" && l.SrcDocId == claim.JobId) continue;
            throw new TalroriaPostingException("INSURER_LINE_SOURCE",
                $"Line {l.LineNo}: insurer invoice lines must come from job {jobDisplay}.");
        }
        int dp = doc.DocDecimals;
        // the excess is deducted once: an SI deducts nothing while another insurer
        // invoice of the claim is live; a proforma deducts the excess net or nothing
        if (doc.DocType == "SI")
        {
            // If the stamped insurer SI is another live document, this SI is a supplement and must
            // deduct 0. Otherwise it must deduct exactly ExcessNet, e.g. 100.00.
            decimal expected = await PrimaryLiveAsync(conn, tx, claim, doc.Id, ct) ? 0m : claim.ExcessNet;
            if (doc.DocDiscount != expected)
                throw new TalroriaPostingException("INSURER_EXCESS_MISMATCH",
                    $"Insurer invoice must deduct the excess net {Money(expected, dp)} recorded on claim {ClaimLabel(claim)} " +
                    $"(found {Money(doc.DocDiscount, dp)}). Refresh the draft from the job.");
        }
        else if (doc.DocDiscount != 0m && doc.DocDiscount != claim.ExcessNet)
            throw new TalroriaPostingException("INSURER_EXCESS_MISMATCH",
                $"Insurer proforma must deduct the excess net {Money(claim.ExcessNet, dp)} recorded on claim {ClaimLabel(claim)} " +
                $"(found {Money(doc.DocDiscount, dp)}). Refresh the draft from the job.");
        // the insured work is the line gross minus each line's own discounts
        decimal insured = 0m;
        foreach (var l in lines)
        {
            // Qty × rate before discounts. Only the percentage part is rounded to four places.
            var gross = l.Qty * l.Rate;
            // For example, qty 2 @ 50.00 with 10% and 5.00 off gives gross 100.00, a percentage
            // part of 10.00, and insured 85.00.
            insured += gross - l.DiscAmt - MoneyMath.Round4(gross * l.DiscPct / 100m);
        }
        // Equal is allowed: a deduction of 85.00 against 85.00 of insured work passes.
        if (insured < doc.DocDiscount)
            throw new TalroriaPostingException("EXCESS_EXCEEDS_INVOICE",
                $"The excess {Money(doc.DocDiscount, dp)} is larger than the insured work {Money(insured, dp)}; " +
                "invoice the customer for the whole job instead.");
    }

    // Is another insurer invoice of the claim already carrying the excess: the
    // claim's stamped insurer invoice is a different document and is SUBMITTED or AMENDED
    private static async Task<bool> PrimaryLiveAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        ClaimRow claim, Guid docId, CancellationToken ct)
    {
        // No stamp yet, or the stamp is this document itself, means no other invoice carries the
        // excess.
        if (claim.InsurerInvoiceId is not { } primaryId || primaryId == docId) return false;
        string? status = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT status FROM doc WHERE id = @Id AND NOT is_deleted", new { Id = primaryId }, tx, cancellationToken: ct));
        // A deleted or missing stamped document reads as null, so it counts as not live.
        return status is "SUBMITTED" or "AMENDED";
    }

    private static async Task InsurerCreditNoteAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        PostingEngine.DocHeader doc, CancellationToken ct)
    {
        // the source is the referenced SI, else the SI the SR's first line points at
        var source = await conn.QuerySingleOrDefaultAsync<SourceInvoiceRow>(new CommandDefinition(
            @"SELECT s.id AS Id, s.doc_no AS DocNo, s.doc_discount AS DocDiscount
FROM doc s
WHERE s.id = COALESCE(@RefDocId, (SELECT sl.doc_id FROM doc_line l JOIN doc_line sl ON sl.id = l.ref_line_id
                                  WHERE l.doc_id = @DocId AND NOT l.is_deleted ORDER BY l.line_no LIMIT 1))
  AND s.company_id = @CompanyId AND s.doc_type = 'SI' AND s.garage_job_id IS NOT NULL AND s.doc_discount <> 0
  AND EXISTS (SELECT 1 FROM garage_insurance_claim c
              WHERE c.company_id = s.company_id AND c.garage_job_id = s.garage_job_id
                AND c.insurer_party_id = s.party_id AND NOT c.is_deleted)",
            new { doc.RefDocId, DocId = doc.Id, doc.CompanyId }, tx, cancellationToken: ct));
        // Only SRs whose source is an insurer SI with a non-zero deduction on an insured job are
        // checked. Every other SR passes.
        if (source is null) return;
        // This finds the first source line that this SR reverses by less than its full qty.
        // Reversals spread over several SR lines are summed. Source lines the SR never references
        // count as 0.
        var partial = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            @"SELECT sl.line_no
FROM doc_line sl
WHERE sl.doc_id = @SourceId AND NOT sl.is_deleted
  AND COALESCE((SELECT SUM(r.qty) FROM doc_line r
                WHERE r.doc_id = @DocId AND NOT r.is_deleted AND r.ref_line_id = sl.id), 0) < sl.qty
ORDER BY sl.line_no LIMIT 1",
            new { SourceId = source.Id, DocId = doc.Id }, tx, cancellationToken: ct));
        // The header deduction must also be reversed in full. An SR that takes back every line but
        // not the whole deduction is still partial.
        if (partial is not null || doc.DocDiscount != source.DocDiscount)
            throw new TalroriaPostingException("INSURER_SR_PARTIAL",
                "A credit note on an insurer invoice must reverse the whole invoice in v1 (partial credit notes come with the claim workflow).");
    }

    internal sealed class ClaimRow
    {
        public Guid Id { get; set; }
        public Guid JobId { get; set; }
        public string JobNo { get; set; } = "";
        public Guid InsurerPartyId { get; set; }
        public string InsurerCode { get; set; } = "";
        public string? ClaimNo { get; set; }
        public string Currency { get; set; } = "";
        public Guid? JobPartyId { get; set; }
        public string ExcessVatMode { get; set; } = "";
        public decimal ExcessVat { get; set; }
        public decimal ExcessGross { get; set; }
        public Guid ExcessItemId { get; set; }
        public Guid ExcessTaxCodeId { get; set; }
        public decimal ExcessAmount { get; set; }
        public decimal ExcessNet { get; set; }
        public decimal ExcessRounding { get; set; }
        public Guid? ExcessInvoiceId { get; set; }
        public Guid? InsurerInvoiceId { get; set; }
    }

    private sealed class LineRow
    {
        public int LineNo { get; set; }
        public Guid? ItemId { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public decimal DiscAmt { get; set; }
        public Guid? TaxCodeId { get; set; }
        public Guid? RefLineId { get; set; }
        public Guid? SrcDocId { get; set; }
        public string? SrcType { get; set; }
        public string? SrcNo { get; set; }
    }

    private sealed class SourceInvoiceRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public decimal DocDiscount { get; set; }
    }

    /// <summary>
    /// QuerySingleOrDefault throws when more than one row comes back, so at most one live claim per
    /// job is assumed. The currency is trimmed here so callers can compare it directly.
    /// </summary>
    internal static Task<ClaimRow?> LoadClaimAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid jobId, bool forUpdate, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<ClaimRow>(new CommandDefinition(
            @"SELECT c.id AS Id, c.garage_job_id AS JobId, j.doc_no AS JobNo, c.insurer_party_id AS InsurerPartyId,
       ip.code AS InsurerCode, c.claim_no AS ClaimNo, btrim(c.currency) AS Currency,
       j.party_id AS JobPartyId, c.excess_vat_mode AS ExcessVatMode, c.excess_vat AS ExcessVat,
       c.excess_gross AS ExcessGross, c.excess_item_id AS ExcessItemId, c.excess_tax_code_id AS ExcessTaxCodeId,
       c.excess_amount AS ExcessAmount, c.excess_net AS ExcessNet, c.excess_rounding AS ExcessRounding,
       c.excess_invoice_id AS ExcessInvoiceId, c.insurer_invoice_id AS InsurerInvoiceId
FROM garage_insurance_claim c
JOIN doc j ON j.id = c.garage_job_id
JOIN party ip ON ip.id = c.insurer_party_id
WHERE c.company_id = @CompanyId AND c.garage_job_id = @JobId AND NOT c.is_deleted
" + (forUpdate ? "FOR UPDATE OF c" : ""), new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));

    private static async Task<List<LineRow>> LoadLinesAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid docId, CancellationToken ct) => (await conn.QueryAsync<LineRow>(new CommandDefinition(
        @"SELECT l.line_no AS LineNo, l.item_id AS ItemId, l.qty AS Qty, l.rate AS Rate, l.disc_pct AS DiscPct,
       l.disc_amt AS DiscAmt, l.tax_code_id AS TaxCodeId, l.ref_line_id AS RefLineId,
       sd.id AS SrcDocId, sd.doc_type AS SrcType, sd.doc_no AS SrcNo
FROM doc_line l
LEFT JOIN doc_line sl ON sl.id = l.ref_line_id
LEFT JOIN doc sd ON sd.id = sl.doc_id
WHERE l.doc_id = @DocId AND NOT l.is_deleted
ORDER BY l.line_no", new { DocId = docId }, tx, cancellationToken: ct))).AsList();

    private static Task<string?> DocNoAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid docId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT doc_no FROM doc WHERE id = @Id", new { Id = docId }, tx, cancellationToken: ct));

    // claim label for user-facing guard messages: the insurer's claim number when
    // captured, else the job number
    private static string ClaimLabel(ClaimRow claim) =>
        string.IsNullOrWhiteSpace(claim.ClaimNo) ? Display(claim.JobNo) : claim.ClaimNo!;

    // user-facing job references drop the amendment suffix
    private static readonly Regex AmendSuffix = new("/A\\d+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A null number becomes an empty string. For example, "JC-12/A2" is shown as "JC-12".
    /// </summary>
    private static string Display(string docNo) => AmendSuffix.Replace(docNo ?? "", "");

    // money figures in messages use the document's own number of decimals
    private static string Money(decimal value, int decimals) =>
        value.ToString("N" + MoneyMath.NormalizeDecimals(decimals).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    internal static string OtherVatMessage(int lineNo) =>
        $"Line {lineNo}: insurance jobs need one VAT rate on all lines, the same as the excess. Use the same VAT rate on every line of the job card.";

    /// <summary>
    /// A line with no tax code, or an unknown one, counts as different. A different code with the
    /// same rate and kind passes. An unknown claim code makes the cross join empty, so no line is
    /// reported.
    /// </summary>
    internal static Task<int?> FirstLineWithOtherVatAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid docId, Guid claimTaxCodeId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            @"SELECT l.line_no
FROM doc_line l
LEFT JOIN tax_code t ON t.id = l.tax_code_id
CROSS JOIN tax_code c
WHERE l.doc_id = @DocId AND NOT l.is_deleted AND c.id = @Claim
  AND (t.id IS NULL OR t.rate <> c.rate OR t.kind <> c.kind)
ORDER BY l.line_no LIMIT 1",
            new { DocId = docId, Claim = claimTaxCodeId }, tx, cancellationToken: ct));

    internal static string RateChangedMessage(string claimLabel) =>
        "The VAT rate changed since claim " + claimLabel + " was saved. Save the claim again, then continue.";

    // the claim's figures must still be what its VAT code's current rate computes
    private static async Task EnsureFiguresCurrentAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, ClaimRow claim, int dp, CancellationToken ct)
    {
        decimal? rate = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "SELECT rate FROM tax_code WHERE id = @Id", new { Id = claim.ExcessTaxCodeId }, tx, cancellationToken: ct));
        // If the claim's tax code cannot be found, no comparison is made and posting goes on.
        if (rate is null) return;
        ExcessSplit fresh;
        // When Split rejects its inputs, the -1 sentinels can never equal stored figures, so the
        // user is sent back to save the claim again.
        try { fresh = InsuranceExcessMath.Split(claim.ExcessAmount, claim.ExcessVatMode, rate.Value, dp); }
        catch (ArgumentOutOfRangeException) { fresh = new(-1, -1, -1, -1, -1); }
        // All four parts must match, so a change in rounding alone is enough to block posting.
        if (fresh.Net != claim.ExcessNet || fresh.Vat != claim.ExcessVat || fresh.Rounding != claim.ExcessRounding || fresh.Gross != claim.ExcessGross)
            throw new TalroriaPostingException("EXCESS_RATE_CHANGED", RateChangedMessage(ClaimLabel(claim)));
    }

    // the stamped insurer invoice cannot be cancelled while a later live insurer SI
    // of the same job exists: that SI must be cancelled first
    public static async Task EnsureInsurerInvoiceCancellableAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, PostingEngine.DocHeader si, CancellationToken ct)
    {
        // Only an SI of a job can be the stamped insurer invoice. Anything else passes.
        if (si.DocType is not "SI" || si.ServiceOrderId is not { } jobId) return;
        // This matches only when the document is the claim's stamped insurer invoice. It reports
        // the earliest other live insurer SI by date, then number.
        string? excessSi = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT o.doc_no
FROM garage_insurance_claim c
JOIN doc o ON o.company_id = c.company_id AND o.garage_job_id = c.garage_job_id AND o.party_id = c.insurer_party_id
          AND o.doc_type = 'SI' AND o.id <> @DocId AND o.status IN ('SUBMITTED', 'AMENDED') AND NOT o.is_deleted
WHERE c.company_id = @CompanyId AND c.garage_job_id = @JobId AND c.insurer_invoice_id = @DocId AND NOT c.is_deleted
ORDER BY o.doc_date, o.doc_no LIMIT 1",
            new { DocId = si.Id, si.CompanyId, JobId = jobId }, tx, cancellationToken: ct));
        if (excessSi is not null)
            throw new TalroriaPostingException("INSURER_PRIMARY_HAS_SUPPLEMENT",
                si.DocNo + " carries the excess deduction of the insurance claim, and " + excessSi +
                " was raised after it. Cancel " + excessSi + " first.");
    }

    /// <summary>
    /// Stamps a posted insurer SI as the claim's insurer invoice, unless it already is
    /// or another live insurer invoice of the claim holds the stamp.
    /// </summary>
    public static async Task StampAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        PostingEngine.DocHeader doc, Guid userId, CancellationToken ct)
    {
        // Only SIs are stamped. A PFI never holds the stamp.
        if (doc.DocType is not "SI"
            || doc.ServiceOrderId is not { } jobId || doc.PartyId is not { } partyId)
            return;
        var claim = await LoadClaimAsync(conn, tx, doc.CompanyId, jobId, forUpdate: true, ct);
        if (claim is null || claim.InsurerPartyId != partyId) return; // never an insurer document
        // Re-posting the stamped SI leaves the row unchanged, and updated_by is not touched.
        if (claim.InsurerInvoiceId == doc.Id) return; // idempotent - a repick keeps the stamp
        // A supplement never takes the stamp from a live primary. Once the primary is cancelled,
        // the next posted insurer SI takes it.
        if (await PrimaryLiveAsync(conn, tx, claim, doc.Id, ct)) return;
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_insurance_claim SET insurer_invoice_id = @DocId, updated_by = @UserId WHERE id = @ClaimId",
            new { DocId = doc.Id, UserId = userId, ClaimId = claim.Id }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Exactly one of the two is set. DeductGross is the excess gross to deduct, and FixedGross is
    /// a grand total to reproduce.
    /// </summary>
    internal sealed record ExactTarget(decimal? DeductGross, decimal? FixedGross);

    /// <summary>
    /// The exact target of an insurer document: for an SI or PFI whose deduction equals the
    /// claim's excess net, the claim's excess gross; for an SR whose deduction equals its
    /// source insurer SI's, that SI's grand total. No match - null.
    /// </summary>
    internal static async Task<ExactTarget?> ExactTargetAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        PostingEngine.DocHeader doc, CancellationToken ct)
    {
        // With no deduction, or no party, there is no exact target.
        if (doc.DocDiscount == 0m || doc.PartyId is not { } partyId) return null;
        if (doc.DocType is "SI" or "PFI"
            && doc.ServiceOrderId is { } jobId)
        {
            var claim = await LoadClaimAsync(conn, tx, doc.CompanyId, jobId, forUpdate: false, ct);
            // The lock is not taken because this only reads. A deduction that differs from
            // ExcessNet gives no target.
            return claim is not null && claim.InsurerPartyId == partyId && claim.ExcessNet == doc.DocDiscount
                ? new ExactTarget(DeductGross: claim.ExcessGross, FixedGross: null) : null;
        }
        if (doc.DocType is "SR")
        {
            // The tuple is nullable, so a missing or non-matching source comes back as null
            // instead of a default tuple.
            var source = await conn.QuerySingleOrDefaultAsync<(decimal DocDiscount, decimal GrandTotal)?>(new CommandDefinition(
                @"SELECT s.doc_discount AS DocDiscount, s.grand_total AS GrandTotal
FROM doc s
WHERE s.id = COALESCE(@RefDocId, (SELECT sl.doc_id FROM doc_line l JOIN doc_line sl ON sl.id = l.ref_line_id
                                  WHERE l.doc_id = @DocId AND NOT l.is_deleted ORDER BY l.line_no LIMIT 1))
  AND s.company_id = @CompanyId AND s.doc_type = 'SI' AND s.party_id = @PartyId AND s.garage_job_id IS NOT NULL
  AND s.status IN ('SUBMITTED', 'AMENDED') AND s.doc_discount <> 0
  AND EXISTS (SELECT 1 FROM garage_insurance_claim c
              WHERE c.company_id = s.company_id AND c.garage_job_id = s.garage_job_id
                AND c.insurer_party_id = s.party_id AND NOT c.is_deleted)",
                new { doc.RefDocId, DocId = doc.Id, doc.CompanyId, PartyId = partyId }, tx, cancellationToken: ct));
            // Only an SR that reverses the same deduction as its source aims at that source's
            // grand total.
            return source is { } src && src.DocDiscount == doc.DocDiscount
                ? new ExactTarget(DeductGross: null, FixedGross: src.GrandTotal)
                : null;
        }
        return null;
    }

    // a job card cannot be cancelled while its claim's excess invoice is live
    public static async Task EnsureJobCancellableAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        PostingEngine.DocHeader jc, CancellationToken ct)
    {
        // Only job cards are checked. Other documents pass untouched.
        if (jc.DocType != "JC") return;
        var excessInvoice = await conn.QuerySingleOrDefaultAsync<(string DocNo, string Status)?>(new CommandDefinition(
            @"SELECT i.doc_no AS DocNo, i.status AS Status
FROM garage_insurance_claim c
JOIN doc i ON i.id = c.excess_invoice_id AND NOT i.is_deleted
WHERE c.company_id = @CompanyId AND c.garage_job_id = @JobId AND NOT c.is_deleted
  AND i.status IN ('SUBMITTED', 'AMENDED')",
            new { jc.CompanyId, JobId = jc.Id }, tx, cancellationToken: ct));
        // An excess invoice that is cancelled, deleted or never linked does not block the job.
        if (excessInvoice is not { } live) return;
        throw new TalroriaPostingException("CHAIN_CHILDREN",
            $"{jc.DocNo} has {live.DocNo} ({PostingEngine.TitleStatus(live.Status)}), the insurance excess invoice. Cancel the invoice first.");
    }

    // whether the insurer target may be offered for this source: an SI or PFI of
    // the job whose party is the claim's insurer
    public static async Task<bool> AllowsInsurerTargetAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        PostingEngine.DocHeader doc, string sourceType, Guid sourceDocId, Guid? sourceServiceOrderId,
        bool garageLicensed, CancellationToken ct, IDictionary<Guid, bool>? cache = null)
    {
        // Unlicensed, or not an SI or PFI, means no insurer target is ever offered.
        if (!garageLicensed || doc.DocType is not ("SI" or "PFI")) return false;
        if (sourceType != "JC") return false;
        // the caller threads a cache so one order's menu costs one probe, not one per target
        if (doc.ServiceOrderId != sourceDocId || doc.PartyId is not { } partyId) return false;
        // Both outcomes are cached, so a false result is not probed again for the same job.
        if (cache is not null && cache.TryGetValue(sourceDocId, out bool hit)) return hit;
        // The party must still be a live customer, or both customer and supplier, flagged as an
        // insurer. A claim naming a party without that flag offers nothing.
        bool applicable = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            @"SELECT EXISTS (
  SELECT 1 FROM garage_insurance_claim c JOIN party p ON p.id = c.insurer_party_id
  WHERE c.company_id = @CompanyId AND c.garage_job_id = @Job AND c.insurer_party_id = @TargetParty
    AND NOT c.is_deleted AND p.garage_is_insurer AND p.kind IN ('CUSTOMER','BOTH') AND NOT p.is_deleted)",
            new { CompanyId = doc.CompanyId, Job = sourceDocId, TargetParty = partyId }, tx, cancellationToken: ct));
        if (cache is not null) cache[sourceDocId] = applicable;
        return applicable;
    }

    // user-facing hint suffix when the job belongs to another insurer
    public static async Task<string> InsurerHintAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        PostingEngine.DocHeader doc, Guid sourceDocId, CancellationToken ct)
    {
        // Only SI and PFI targets with a party get a hint. The empty string means no hint.
        if (doc.DocType is not ("SI" or "PFI") || doc.PartyId is not { } targetParty) return "";
        var claim = await LoadClaimAsync(conn, tx, doc.CompanyId, sourceDocId, forUpdate: false, ct);
        // The hint appears only when the job has a claim with a different insurer. No claim gives
        // an empty string.
        return claim is not null && claim.InsurerPartyId != targetParty
            ? " (claim " + ClaimLabel(claim) + " is with " + claim.InsurerCode + ")" : "";
    }

    /// <summary>Whether a live insurance claim links the document as its excess invoice.</summary>
    public static Task<bool> IsExcessInvoiceAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid docId, CancellationToken ct) => conn.ExecuteScalarAsync<bool>(
        new CommandDefinition("SELECT EXISTS (SELECT 1 FROM garage_insurance_claim WHERE excess_invoice_id = @DocId AND NOT is_deleted)",
            new { DocId = docId }, tx, cancellationToken: ct));
}
