/*
 * Works out and guards the billing of a garage job card in partial stage invoices. ApprovedAsync
 * totals the job's billable lines into ApprovedFigures, and LoadStagesAsync reads the job's stage
 * invoices with their ledger deductions, credit notes and outstanding amounts. Room, BilledOf,
 * GrossLeft and PaidOf fold those rows into figures, and Compute turns a typed percentage or
 * amount into a stage net. ValidateStageAsync and ValidateStageCreditAsync run the same loaders
 * and helpers and throw TalroriaPostingException with the shared codes. Every query runs on the
 * caller's connection and transaction, so the figures and the checks read the same uncommitted
 * rows.
 */
using System.Globalization;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

// The logic that the garage stage invoice and its credit note share: the approved
// figures of a job, what stage invoices may still bill, and the checks run before
// either is posted. A stage invoice is changed only by a credit note that gives it
// back in full, and only once no invoice has deducted it.
//
// Money is rounded with MoneyMath.
public static class GarageStageBilling
{
    /// <summary>
    /// The document type of a stage invoice, compared against doc.doc_type here and in
    /// RefuseAmendOrCancel and ValidateStageCreditAsync.
    /// </summary>
    public const string DocType = "STI";

    // Refusal codes the invoice checks raise and the views translate. One set, so the
    // credit note and the calculator agree.
    public const string InsuredCode = "GARAGE_STAGE_INSURED";
    public const string PayerSplitCode = "GARAGE_STAGE_PAYER_SPLIT";
    public const string MixedVatCode = "GARAGE_STAGE_MIXED_VAT";
    public const string CeilingCode = "GARAGE_STAGE_CEILING";
    public const string AmountCode = "GARAGE_STAGE_AMOUNT";
    public const string NothingApprovedCode = "GARAGE_STAGE_NOTHING_APPROVED";
    public const string CustomerOnlyCode = "GARAGE_STAGE_CUSTOMER_ONLY";
    public const string NoJobCode = "GARAGE_STAGE_NO_JOB";
    public const string TenderCode = "GARAGE_STAGE_TENDER";
    public const string CreditNoteOnlyCode = "GARAGE_STAGE_CREDIT_NOTE_ONLY";
    public const string AppliedCode = "GARAGE_STAGE_APPLIED";
    public const string CreditFullCode = "GARAGE_STAGE_CREDIT_FULL";
    public const string CreditedCode = "GARAGE_STAGE_CREDITED";
    public const string NotPostedCode = "GARAGE_STAGE_NOT_POSTED";

    public const string InsuredMessage =
        "This job has an insurance claim. Stage invoices are for the customer's own jobs only.";
    public const string PayerSplitMessage =
        "Another customer pays some lines of this job. Stage invoices are for jobs the customer pays alone.";
    public const string MixedVatMessage =
        "The approved lines of this job carry different VAT rates. A stage invoice needs one VAT rate.";
    public const string NothingApprovedMessage =
        "Nothing is approved on this job yet. Get the customer's approval first.";

    // A stage invoice is changed only by its credit note.
    public static void RefuseAmendOrCancel(string docType, string docNo)
    {
        // Documents of any other type pass through untouched, so a caller may run this for every
        // document it amends or cancels.
        if (docType != DocType) return;
        throw new TalroriaPostingException(
            CreditNoteOnlyCode,
            docNo + " is a stage invoice. It cannot be changed or cancelled. " +
            "Make its credit note instead (job, Money tab, Stage invoices).");
    }

    // The approved figures of a job, worked out from the billable lines of its job
    // card: a client sends a percentage and a job id, never a total. The posting
    // checks and the calculator both read this, so the figures cannot differ between
    // the two.
    public sealed record ApprovedFigures(
        decimal Net, decimal Vat, decimal Gross,
        IReadOnlyList<decimal> Rates, Guid? TaxCodeId,
        // The net of the approved work still open, in proportion to the open
        // quantity of each line.
        decimal OpenNet = 0m)
    {
        /// <summary>
        /// Lines without a tax code add a rate of 0 to Rates, so a job that mixes taxed and untaxed
        /// lines counts as mixed VAT.
        /// </summary>
        public bool MixedVat => Rates.Count > 1;
        /// <summary>
        /// Zero both when nothing is billable and when rates are mixed; ValidateStageAsync compares
        /// each stage line's rate with this value.
        /// </summary>
        public decimal Rate => Rates.Count == 1 ? Rates[0] : 0m;
    }

    public static async Task<ApprovedFigures> ApprovedAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, CancellationToken ct)
    {
        // Only lines that JobLineStates marks Billable enter the totals; the rest of the job card
        // is ignored.
        var lines = (await JobLineStates.LoadAsync(conn, tx, companyId, jobId, ct))
            .Where(s => s.Billable).ToList();

        var taxIds = lines.Where(l => l.TaxCodeId.HasValue)
            .Select(l => l.TaxCodeId!.Value).Distinct().ToArray();
        // With no tax codes on the lines the lookup is skipped and every line gets a rate of 0.
        var rates = taxIds.Length == 0
            ? new Dictionary<Guid, decimal>()
            : (await conn.QueryAsync<(Guid Id, decimal Rate)>(
                new CommandDefinition(
                    "SELECT id, rate FROM tax_code WHERE id = ANY(@Ids)",
                    new { Ids = taxIds }, transaction: tx, cancellationToken: ct)))
                .ToDictionary(r => r.Id, r => r.Rate);
        // A tax code missing from tax_code also falls back to 0.
        decimal RateOf(JobLineState l) => l.TaxCodeId.HasValue &&
            rates.TryGetValue(l.TaxCodeId.Value, out var r) ? r : 0m;

        var distinctRates = lines.Select(RateOf).Distinct().OrderBy(r => r).ToList();
        // The job's tax code is the one used on the most billable lines; a tie goes to the smaller
        // Guid, so the choice does not depend on line order. It is null when no line has a tax
        // code.
        var taxId = lines
            .Where(l => l.TaxCodeId.HasValue)
            .GroupBy(l => l.TaxCodeId!.Value)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .Select(g => (Guid?)g.Key)
            .FirstOrDefault();

        decimal net = 0m, vat = 0m, gross = 0m, openNet = 0m;
        foreach (var l in lines)
        {
            // Net is taken as the line total less its VAT, so Net plus Vat always equals Gross.
            net += l.LineTotal - l.VatAmt;
            vat += l.VatAmt;
            gross += l.LineTotal;
            // The net of what is still open follows the quantity.
            if (l.Qty != 0m && l.OpenQty > 0m)
                openNet += (l.LineTotal - l.VatAmt) * l.OpenQty / l.Qty;
        }
        // OpenNet is left unrounded here; Room rounds it to dp.
        return new ApprovedFigures(net, vat, gross, distinctRates, taxId, openNet);
    }

    // What is left of the job's approved amount that stage invoices may
    // still bill. The lesser of:
    //  * the approved net less everything the live stages billed, and
    //  * the open net less what of the live stages is not deducted yet.
    // Never below zero. `excludeDocId` leaves one stage invoice out.
    public static decimal Room(
        ApprovedFigures approved, IEnumerable<StageRow> stages, int dp,
        Guid? excludeDocId = null)
    {
        // Despite its name, `cleared` sums the part of each live stage that is not deducted yet. A
        // negative remainder counts as zero.
        decimal billed = 0m, cleared = 0m;
        // Credited or unposted stages are not Live and add nothing. `excludeDocId` drops the
        // invoice being validated, so it is not counted against itself.
        foreach (var s in stages.Where(s => s.Live &&
            (excludeDocId is null || s.DocId != excludeDocId)))
        {
            billed += s.Net;
            cleared += Math.Max(s.Net - s.ClearedNet, 0m);
        }
        // Example: approved Net 1000 and OpenNet 600, with live stages of 300 (ClearedNet 100) and
        // 200 (ClearedNet 0). billed = 500 and cleared = 200 + 200 = 400, so Room = min(1000 −
        // 500, 600 − 400) = 200.
        return Math.Max(
            Math.Min(
                approved.Net - billed,
                MoneyMath.Round(approved.OpenNet, dp) - cleared),
            0m);
    }

    // Two refusals say this and must not say it twice differently.
    public static string InvoicedRoomMessage(decimal room) =>
        room <= 0m
            ? "The approved work of this job is already invoiced. " +
              "A stage invoice bills only work that is not invoiced yet."
            : $"Part of this job is already invoiced. A stage invoice bills " +
              $"only work that is not invoiced yet: {room:0.00#} " +
              "before VAT is left.";

    // The gross of a stage not yet deducted: the share of the gross that its
    // deducted net covers comes off.
    public static decimal GrossLeft(StageRow s, int dp)
    {
        // A stage with no positive net has nothing left to deduct, which also avoids dividing by
        // zero below.
        if (s.Net <= 0m) return 0m;
        // ClearedNet is clamped to between 0 and the net, so an over-deduction or a reversal
        // cannot push the result outside 0 to Gross.
        var cleared = Math.Min(Math.Max(s.ClearedNet, 0m), s.Net);
        // Example: Net 100, Gross 120, ClearedNet 40 gives 120 − round(120 × 40 / 100) = 120 − 48
        // = 72. With ClearedNet 150 it gives 0.
        return s.Gross - MoneyMath.Round(s.Gross * cleared / s.Net, dp);
    }

    // Cash received against live stage invoices: the posted gross
    // less the outstanding one, kept between zero and the gross.
    public static decimal PaidOf(IEnumerable<StageRow> stages) =>
        stages.Where(s => s.Live)
            .Sum(s => Math.Min(Math.Max(s.Gross - s.Outstanding, 0m), s.Gross));

    // A stage invoice of the job, posted or not, with its credit note if any and
    // what was deducted and paid against it.
    public sealed class StageRow
    {
        /// <summary>
        /// The fields map by name onto the column aliases of the LoadStagesAsync query.
        /// </summary>
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public int StageNo { get; set; }
        public decimal Percent { get; set; }
        public decimal Net { get; set; }
        public decimal Vat { get; set; }
        public decimal Gross { get; set; }
        public Guid? CreditNoteId { get; set; }
        public string? CreditNoteNo { get; set; }
        // What invoices (SI) deducted of the stage on the stage billing account.
        public decimal AppliedNet { get; set; }
        // Everything booked on the stage billing account against the stage.
        public decimal ClearedNet { get; set; }
        /// <summary>
        /// The receivable debits posted by the stage invoice itself less the receivable credits
        /// posted against it, as read by LoadStagesAsync.
        /// </summary>
        public decimal Outstanding { get; set; }
        public string? Note { get; set; }

        /// <summary>
        /// Only these two statuses count as posted; every other status leaves the row out of all
        /// totals.
        /// </summary>
        public bool Posted => Status is "SUBMITTED" or "AMENDED";
        /// <summary>
        /// A stage stops being live as soon as one posted credit note refers to it.
        /// </summary>
        public bool Live => Posted && CreditNoteId is null;
    }

    public static async Task<IReadOnlyList<StageRow>> LoadStagesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        // StageNo and Percent come from the document's extra JSON; a missing or empty key reads as
        // 0. AppliedNet counts only StageBilling entries made by SI documents, while ClearedNet
        // counts StageBilling entries from any document. The lateral join picks the earliest
        // posted SR credit note referring to the stage. Rows are ordered by date, with unposted
        // ones last within a date.
        return (await conn.QueryAsync<StageRow>(
            new CommandDefinition(
                // Applied = deducted on invoices (SI), Cleared = all StageBilling entries against the stage.
                @"SELECT d.id AS DocId, d.doc_no AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
       d.status AS Status,
       COALESCE(NULLIF(d.extra->>'stageNo', '')::int, 0) AS StageNo,
       COALESCE(NULLIF(d.extra->>'stagePercent', '')::numeric, 0) AS Percent,
       d.taxable AS Net, d.vat_total AS Vat, d.grand_total AS Gross, d.notes AS Note,
       cn.id AS CreditNoteId, cn.doc_no AS CreditNoteNo,
       COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
                 JOIN account a ON a.id = g.account_id AND a.account_type = 'StageBilling'
                 JOIN doc x ON x.id = g.doc_id AND x.doc_type = 'SI'
                 WHERE g.against_doc_id = d.id AND NOT g.is_deleted), 0) AS AppliedNet,
       COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
                 JOIN account a ON a.id = g.account_id AND a.account_type = 'StageBilling'
                 WHERE g.against_doc_id = d.id AND NOT g.is_deleted), 0) AS ClearedNet,
       COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
                 JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
                 WHERE g.doc_id = d.id AND NOT g.is_deleted), 0)
       - COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g
                   JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
                   WHERE g.against_doc_id = d.id AND NOT g.is_deleted), 0) AS Outstanding
FROM doc d
LEFT JOIN LATERAL (SELECT c.id, c.doc_no FROM doc c
                   WHERE c.company_id = d.company_id AND c.ref_doc_id = d.id AND c.doc_type = 'SR'
                     AND c.status IN ('SUBMITTED', 'AMENDED') AND NOT c.is_deleted
                   ORDER BY c.doc_date, c.doc_no LIMIT 1) cn ON true
WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type = 'STI' AND NOT d.is_deleted
ORDER BY d.doc_date, d.posted_at NULLS LAST, d.doc_no",
                new { CompanyId = companyId, JobId = jobId }, transaction: tx, cancellationToken: ct)))
            .AsList();
    }

    // The posted stage invoices of the job for this customer, with what each put
    // on the stage billing account and what was deducted against it since. No
    // stage billing account: none.
    public static async Task<IReadOnlyList<JobAdvanceCandidate>> LoadCandidatesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, Guid partyId, CancellationToken ct)
    {
        // The first active, non-group StageBilling account by code is the one read. Both sums
        // below are restricted to it.
        var stageBilling = await conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition(
                @"SELECT id FROM account
WHERE company_id = @CompanyId AND account_type = 'StageBilling' AND NOT is_group AND is_active AND NOT is_deleted
ORDER BY code LIMIT 1",
                new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // Without such an account no candidates are returned and no further query runs.
        if (stageBilling is null) return Array.Empty<JobAdvanceCandidate>();

        // Only posted stage invoices of this job made out to this party are returned. NetPosted is
        // what the stage credited to the account; NetApplied is what was debited against it since.
        return (await conn.QueryAsync<JobAdvanceCandidate>(
            new CommandDefinition(
                @"SELECT d.id AS DocId, d.doc_no AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
       btrim(d.currency) AS Currency, d.fx_rate AS FxRate, d.grand_total AS Gross,
       COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g
                 WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0) AS NetPosted,
       COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
                 WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0) AS NetApplied
FROM doc d
WHERE d.company_id = @CompanyId AND d.doc_type = 'STI' AND d.garage_job_id = @JobId AND d.party_id = @PartyId
  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
ORDER BY d.doc_date, d.posted_at, d.doc_no",
                new { CompanyId = companyId, JobId = jobId, PartyId = partyId, AccountId = stageBilling },
                transaction: tx, cancellationToken: ct)))
            .AsList();
    }

    // What the live stage invoices of a job already billed: their totals, the
    // share of the approved net (two decimals), what is left and how many.
    public sealed record Billed(
        decimal Net, decimal Vat, decimal Gross, decimal Percent, decimal Remaining, int Count);

    /// <summary>
    /// Only live stages are summed, matching Room and PaidOf.
    /// </summary>
    public static Billed BilledOf(IEnumerable<StageRow> stages, decimal approvedNet, int dp)
    {
        decimal net = 0m, vat = 0m, gross = 0m;
        int count = 0;
        foreach (var s in stages.Where(s => s.Live))
        {
            net += s.Net;
            vat += s.Vat;
            gross += s.Gross;
            count++;
        }
        // The share is rounded to two places whatever dp is. Example: 250 billed of 1000 approved
        // gives 25.00% with 750 remaining. With no positive approved net the share is 0.
        var percent = approvedNet > 0m ? MoneyMath.Round(net * 100m / approvedNet, 2) : 0m;
        return new Billed(net, vat, gross, percent, Math.Max(approvedNet - net, 0m), count);
    }

    // What the form may send: a percentage, or an amount, never both. A percentage
    // is taken of the whole approved amount; the stage that brings the billed share
    // to exactly 100% takes everything left, so rounding leaves nothing behind.
    // Stages may not go above 100% of the approved amount nor above what is left.
    // `room` is `Room`, telling a large honest amount from one the posting refuses.
    public static (StageAmount? Amount, Refusal? Error)
        Compute(decimal approvedNet, decimal billedNet, decimal? percent, decimal? amount,
                int dp, decimal? room = null)
    {
        // The checks run in order, and the first refusal is returned with a null amount. Exactly
        // one of the two tuple members is set.
        if (approvedNet <= 0m)
            return (null, new Refusal(NothingApprovedCode, NothingApprovedMessage));
        // This refuses both "neither given" and "both given".
        if (percent.HasValue == amount.HasValue)
            return (null, new Refusal(AmountCode, "Type a percentage or an amount for this stage."));

        // `left` compares the approved net with all billed stages. `room` further below also
        // weighs what is still open on the job.
        var left = approvedNet - billedNet;
        if (left <= 0m)
            return (null, new Refusal(CeilingCode,
                "The whole approved amount of this job is already billed in stages."));

        decimal net;
        decimal shown;
        var takes = false;
        if (percent.HasValue)
        {
            shown = percent.Value;
            if (shown <= 0m || shown > 100m)
                return (null, new Refusal(AmountCode,
                    "The percentage must be more than 0 and not more than 100."));
            // The billed share is rounded to two places before adding, so it matches the
            // percentage the form shows. Example: 333.33 billed of 1000 is 33.33%, and typing 70
            // is refused with "66.67% is left to bill".
            var billedPercent = MoneyMath.Round(billedNet * 100m / approvedNet, 2);
            if (billedPercent + percent.Value > 100m)
                return (null, new Refusal(CeilingCode,
                    $"Stages may not go above 100% of the approved amount. " +
                    $"{100m - billedPercent:0.##}% is left to bill."));
            // Example: with 33.33% billed, typing 66.67 takes `left` = 666.67 exactly rather than
            // round(666.7), so the stages add up to the approved net with no rounding remainder.
            if (billedPercent + percent.Value == 100m)
            {
                net = left;
                takes = true;
            }
            else
            {
                // Example: 50% of 1000 gives a net of 500, rounded to dp places.
                net = MoneyMath.Round(approvedNet * percent.Value / 100m, dp);
            }
        }
        else
        {
            var typed = amount!.Value;
            if (typed <= 0m)
                return (null, new Refusal(AmountCode, "The amount must be more than 0."));
            // The typed amount is rounded first, so the remainder test and the percentage use the
            // rounded net. Example: typing 666.67 with 666.67 left takes the remainder and shows
            // round(66.667, 2) = 66.67%.
            net = MoneyMath.Round(typed, dp);
            takes = net == left;
            shown = MoneyMath.Round(net * 100m / approvedNet, 2);
        }
        // Rounding can bring a tiny percentage or amount down to zero, for instance 0.004 at two
        // places.
        if (net <= 0m)
            return (null, new Refusal(AmountCode,
                "This stage comes to nothing. Type a larger percentage or amount."));
        // This is the ceiling for a typed amount; the percentage path checks its ceiling in
        // percent above.
        if (net > left)
            return (null, new Refusal(CeilingCode,
                $"This stage ({net:0.00#}) is more than what is left to bill ({left:0.00#}) of the approved amount."));
        // Checked only when the caller passes a room, so the calculator can refuse what posting
        // would refuse.
        if (room is { } r && net > r)
            return (null, new Refusal(CeilingCode, InvoicedRoomMessage(r)));
        return (new StageAmount(net, shown, takes), null);
    }

    public sealed record Refusal(string Code, string Message);
    // The net of one stage, its percentage of the approved amount, and whether it
    // takes everything left to bill.
    public sealed record StageAmount(decimal Net, decimal Percent, bool TakesRemainder);

    /// <summary>
    /// Example: net 500 at rate 20 gives VAT 100.00 at two places. The rate is a percentage, as
    /// read from tax_code.rate.
    /// </summary>
    public static decimal StageVat(decimal net, decimal rate, int dp) =>
        MoneyMath.Round(net * rate / 100m, dp);

    // What the stage is called: its number, the job and its percentage.
    public static string Title(int stageNo, string jobNo, decimal percent) =>
        $"Stage {stageNo} of {jobNo} ({percent.ToString("0.##", CultureInfo.InvariantCulture)}%)";

    // The refusal a job may carry at all: an insurance claim, another customer
    // paying some lines, a VAT rate that differs across the approved lines, or
    // nothing approved.
    public static async Task<Refusal?> JobRefusalAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, ApprovedFigures approved,
        CancellationToken ct)
    {
        // The checks run in a fixed order and only the first refusal is returned. An insurance
        // claim outranks a payer split, a payer split outranks mixed VAT, and mixed VAT outranks
        // an empty approval.
        var insured = await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM garage_insurance_claim WHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted)",
                new { CompanyId = companyId, JobId = jobId }, transaction: tx, cancellationToken: ct));
        if (insured)
            return new Refusal(InsuredCode, InsuredMessage);
        // A split reported by GarageLinePayer gets the payer-split refusal.
        if (await GarageLinePayer.HasSplitAsync(conn, tx, companyId, jobId, ct))
            return new Refusal(PayerSplitCode, PayerSplitMessage);
        if (approved.MixedVat)
            return new Refusal(MixedVatCode, MixedVatMessage);
        if (approved.Net <= 0m)
            return new Refusal(NothingApprovedCode, NothingApprovedMessage);
        return null;
    }

    // The checks run before posting a stage invoice: a client sends a percentage
    // and a job id, never a total.
    public static async Task ValidateStageAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId,
        Guid companyId, Guid? jobId, Guid? partyId, int dp,
        CancellationToken ct)
    {
        // A missing job fails before any query runs.
        if (jobId is not { } job)
            throw new TalroriaPostingException(NoJobCode,
                "A stage invoice must belong to a job card.");

        // The job card must be a posted JC document of this company. Its party, read here, is the
        // only customer a stage invoice may go to.
        var jobParty = await conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition(
                @"SELECT party_id FROM doc WHERE id = @JobId AND company_id = @CompanyId AND doc_type = 'JC'
  AND status IN ('SUBMITTED', 'AMENDED') AND NOT is_deleted",
                new { JobId = job, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        if (jobParty is null)
            throw new TalroriaPostingException(NoJobCode, "A stage invoice must belong to a saved job card.");
        // A null `partyId` also differs from the job's party and is refused.
        if (partyId != jobParty)
            throw new TalroriaPostingException(CustomerOnlyCode,
                "A stage invoice is made out to the job's own customer only.");

        // The approved figures are recomputed from the job card here, so totals stored on the
        // stage invoice are never trusted.
        var approved = await ApprovedAsync(conn, tx, companyId, job, ct);
        var refusal = await JobRefusalAsync(conn, tx, companyId, job, approved, ct);
        if (refusal is not null)
            throw new TalroriaPostingException(refusal.Code, refusal.Message);

        // A stage invoice is refused if any payment line with a non-zero amount is recorded on it.
        if (await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM doc_payment WHERE doc_id = @DocId AND NOT is_deleted AND amount <> 0)",
                new { DocId = docId }, transaction: tx, cancellationToken: ct)))
            throw new TalroriaPostingException(TenderCode,
                "A stage invoice takes no payment of its own. Save it, then take the payment with a receipt.");

        var lines = (await conn.QueryAsync<(decimal Qty, decimal Rate, decimal DiscAmt, decimal DiscPct, decimal? TaxRate)>(
            new CommandDefinition(
                @"SELECT l.qty, l.rate, l.disc_amt, l.disc_pct, t.rate
FROM doc_line l LEFT JOIN tax_code t ON t.id = l.tax_code_id
WHERE l.doc_id = @DocId AND NOT l.is_deleted",
                new { DocId = docId }, transaction: tx, cancellationToken: ct))).AsList();
        // A line without a tax code counts as rate 0, which passes only when the job's approved
        // lines have no single non-zero rate. With no lines at all nothing is refused here, and
        // the net check below refuses instead.
        if (lines.Any(l => (l.TaxRate ?? 0m) != approved.Rate))
            throw new TalroriaPostingException(MixedVatCode,
                "A stage invoice carries the job's own VAT rate only.");

        // The net before tax, read from the saved lines, so what is checked is what
        // is posted.
        decimal net = 0m;
        // Each line is rounded to dp before summing. This is the same formula
        // ValidateStageCreditAsync sums for the credit note, where only the total is rounded.
        foreach (var l in lines)
            net += MoneyMath.Round(l.Qty * l.Rate - l.DiscAmt - l.Qty * l.Rate * l.DiscPct / 100m, dp);

        // The other live stage invoices of the job; this one itself is left out.
        var stages = await LoadStagesAsync(conn, tx, companyId, job, ct);
        // Only live stages count, and the invoice itself is left out, so checking it again does
        // not count it twice.
        var billed = stages.Where(s => s.Live && s.DocId != docId).Sum(s => s.Net);

        // The approved-amount ceiling is tested before the room, so a stage that passes it can
        // still be refused by Room.
        if (net <= 0m)
            throw new TalroriaPostingException(AmountCode, "A stage invoice must come to more than nothing.");
        if (billed + net > approved.Net)
            throw new TalroriaPostingException(CeilingCode,
                $"Stage invoices may not add up to more than the approved amount of the job ({approved.Net:0.00#} before VAT); {Math.Max(approved.Net - billed, 0m):0.00#} is left.");
        // Example: approved 1000 with 500 billed passes the ceiling for a new 300. If only 200 of
        // the open work is not yet covered by undeducted stages, the room is 200 and the 300 is
        // refused.
        var room = Room(approved, stages, dp, excludeDocId: docId);
        if (net > room)
            throw new TalroriaPostingException(CeilingCode, InvoicedRoomMessage(room));
    }

    // The checks run before posting a credit note that references a stage invoice.
    // A credit note referencing some other document type is not this one's business.
    public static async Task ValidateStageCreditAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid creditDocId,
        Guid companyId, Guid refDocId, int dp, CancellationToken ct)
    {
        // The lookup is scoped to the company. A missing reference, or one that is not a stage
        // invoice, makes the method return with no checks.
        var reference = await conn.QuerySingleOrDefaultAsync<(string DocType, string DocNo, string Status, decimal Net, Guid? JobId)?>(
            new CommandDefinition(
                "SELECT doc_type, doc_no, status, taxable, garage_job_id FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = refDocId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        if (reference is not { } refDoc || refDoc.DocType != DocType) return;
        var refNo = refDoc.DocNo;
        var refNet = refDoc.Net;
        // A credit note may only refer to a stage invoice that was posted as submitted or amended.
        if (refDoc.Status is not ("SUBMITTED" or "AMENDED"))
            throw new TalroriaPostingException(NotPostedCode,
                refNo + " is not a saved stage invoice, so there is nothing to credit.");

        // The credit note being validated is left out, so checking it again does not find itself.
        // Only one posted credit note per stage is allowed.
        var already = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition(
                @"SELECT doc_no FROM doc WHERE company_id = @CompanyId AND ref_doc_id = @Id AND doc_type = 'SR' AND id <> @CreditId
  AND status IN ('SUBMITTED', 'AMENDED') AND NOT is_deleted LIMIT 1",
                new { CompanyId = companyId, Id = refDocId, CreditId = creditDocId }, transaction: tx, cancellationToken: ct));
        if (already is not null)
            throw new TalroriaPostingException(CreditedCode,
                refNo + " is already credited by " + already + ".");

        // A stage still deducted on an invoice (SI) is credited only once that
        // invoice is cancelled; the refusal names those invoices.
        var cleared = (await conn.QueryAsync<string>(
            new CommandDefinition(
                @"SELECT x.doc_no FROM gl_entry g
JOIN account a ON a.id = g.account_id AND a.account_type = 'StageBilling'
JOIN doc x ON x.id = g.doc_id AND x.doc_type = 'SI'
WHERE g.against_doc_id = @Id AND NOT g.is_deleted
GROUP BY x.doc_no HAVING SUM(g.debit - g.credit) <> 0
ORDER BY x.doc_no", new { Id = refDocId }, transaction: tx, cancellationToken: ct))).AsList();
        if (cleared.Count > 0)
            throw new TalroriaPostingException(AppliedCode,
                refNo + " is already deducted on invoice " + string.Join(", ", cleared) +
                ". Cancel that invoice first, then credit the stage invoice.");

        // Net sums the credit note's lines unrounded and is rounded below. Grand adds the document
        // discount to the after-tax discount from the extra JSON, where a missing or empty key
        // reads as 0.
        var credit = await conn.QuerySingleAsync<(decimal Net, decimal Grand, bool Pays)>(
            new CommandDefinition(
                @"SELECT COALESCE((SELECT SUM(l.qty * l.rate - l.disc_amt - l.qty * l.rate * l.disc_pct / 100) FROM doc_line l
                 WHERE l.doc_id = @Id AND NOT l.is_deleted), 0),
       d.doc_discount + COALESCE(NULLIF(d.extra->>'discountAfterTax', '')::numeric, 0),
       EXISTS (SELECT 1 FROM doc_payment p WHERE p.doc_id = @Id AND NOT p.is_deleted AND p.amount <> 0)
FROM doc d WHERE d.id = @Id",
                new { Id = creditDocId }, transaction: tx, cancellationToken: ct));
        // The credit note must carry the same tax codes as the stage invoice, no
        // discount, and give back the stage's whole net.
        var sameTax = await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                @"SELECT NOT EXISTS (
  (SELECT tax_code_id FROM doc_line WHERE doc_id = @CreditId AND NOT is_deleted
   EXCEPT SELECT tax_code_id FROM doc_line WHERE doc_id = @StageId AND NOT is_deleted)
  UNION ALL
  (SELECT tax_code_id FROM doc_line WHERE doc_id = @StageId AND NOT is_deleted
   EXCEPT SELECT tax_code_id FROM doc_line WHERE doc_id = @CreditId AND NOT is_deleted))",
                new { CreditId = creditDocId, StageId = refDocId }, transaction: tx, cancellationToken: ct));
        // A credit note with a non-zero payment line is refused before its amount is checked.
        if (credit.Pays)
            throw new TalroriaPostingException(TenderCode,
                "The credit note of a stage invoice pays nothing out. The credit stays on the customer's account; refund it from there if needed.");
        // Example: for a stage of net 500 the credit lines must round to exactly 500, with no
        // discount and the same tax codes. A credit of 499.99 or 500.01 is refused.
        if (credit.Grand != 0m || !sameTax || MoneyMath.Round(credit.Net, dp) != refNet)
            throw new TalroriaPostingException(CreditFullCode,
                $"A stage invoice is credited in full only. The credit note must give back all of {refNo} ({refNet:0.00#} before VAT).");
    }
}
