using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The job-card → sales document conversion (SI from the Payment screen's Invoice button, PFI
/// from the Parts screen), shared by the two Garage sub-APIs. Carries the locked build (garage
/// lock → open-balance lines only), the inactive customer and vehicle refusals, the job-card
/// Job Center gates (GARAGE-1), the automatic advance settlement (GARAGE-3b), the centre
/// carry-over (GARAGE-3c) and the cost-gated selling figures (GARAGE-2).
/// </summary>
internal static class GarageJobConvert
{
    // ---- wire vocabulary shared with the insurance sub-API ----

    /// <summary>Refusal code for a comeback no-bill job.</summary>
    internal const string WarrantyNoBillCode = "GARAGE_WARRANTY_NO_BILL";

    /// <summary>The plain sentence the refusal and the job banner are built on, so they never drift.</summary>
    internal const string NothingToBillMessage = "There is nothing to invoice yet. A job line is invoiced once the customer has approved it.";

    /// <summary>Refusal code for converting a garage job card that still carries a header discount.</summary>
    internal const string HeaderDiscountReason = "HEADER_DISCOUNT";

    /// <summary>Delegates to <see cref="GarageLineGuard.ClosedForBilling"/> so every path asks the same question.</summary>
    internal static bool ClosedForBilling(string? workflowState, bool workflowTerminal)
        => GarageLineGuard.ClosedForBilling(workflowState, workflowTerminal);

    /// <summary>One job card, optionally row-locked, with its party and current state.</summary>
    internal static async Task<JobCardRow?> LoadJobAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, bool forUpdate,
        CancellationToken ct)
    {
        // The lock covers only the doc row, not the joined party or workflow rows, which outer
        // joins could not lock.
        var locking = forUpdate ? "FOR UPDATE OF d" : "";
        return await conn.QuerySingleOrDefaultAsync<JobCardRow>(new CommandDefinition(
            $"""
SELECT d.id AS Id, d.doc_no AS DocNo, d.status AS Status, d.branch_id AS BranchId, d.party_id AS PartyId,
       p.code AS PartyCode, p.name AS PartyName, d.garage_vehicle_id AS AssetId, btrim(d.currency) AS Currency,
       d.doc_discount AS DocDiscount, d.extra::text AS Extra, d.extra->>'flowStatus' AS FlowStatus,
       d.workflow_state AS WorkflowState, ws.name AS WorkflowStateName,
       COALESCE(ws.is_terminal, false) AS WorkflowTerminal
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
LEFT JOIN workflow_definition wd ON wd.company_id = d.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = d.workflow_state AND NOT ws.is_deleted
WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted
{locking}
""",
            new { JobId = jobId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// The refusal for a job the bill cannot be built from, or null when it can be built.
    /// <para>Wants only the row <see cref="LoadJobAsync"/> returns: status and workflow-closed are columns,
    /// the comeback marker is the Extra it reads anyway.</para>
    /// </summary>
    internal static Refusal? NotBillable(JobCardRow job) =>
        job.Status is not ("SUBMITTED" or "AMENDED")
            ? new Refusal(409, "JOB_NOT_OPEN",
                job.Status == "CANCELLED"
                    ? $"Job card {job.DocNo} is cancelled, so it cannot be invoiced."
                    : $"Job card {job.DocNo} is not submitted yet, so it cannot be invoiced.")
            : ClosedForBilling(job.WorkflowState, job.WorkflowTerminal)
                ? new Refusal(409, "JOB_CLOSED",
                    $"Job {job.DocNo} is {job.WorkflowStateName ?? job.WorkflowState}, so it cannot be invoiced.")
                : JobComeback.Parse(job.Extra) is { ZeroBill: true }
                    ? new Refusal(409, WarrantyNoBillCode,
                        JobActionRules.Sentence("WARRANTY_NO_BILL"))
                    : null;

    /// <summary>The refusal for a job card that carries a discount on the whole job, or null when it has none.</summary>
    internal static Refusal? DocDiscount(JobCardRow job) =>
        job.DocDiscount == 0
            ? null
            : new Refusal(422, "GARAGE_DOC_DISCOUNT",
                $"Job card {job.DocNo} has a discount on the whole job. Put the discount on the job lines, then invoice it.");

    /// <summary>
    /// Builds (or, for a refresh, brings up to date) the draft document. <c>draftDocId</c> empty
    /// takes the job's whole open balance as a new draft and refuses while any draft of the same
    /// kind and customer for this job already exists; <c>draftDocId</c> given rebuilds that draft
    /// from the job's open balance.
    /// </summary>
    internal static async Task<(JobConvertOutcome? Outcome, IResult? Error)> BuildDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, Guid jobId,
        string to, Guid? partyOverride, bool applyAdvances, Guid? draftDocId, CancellationToken ct)
    {
        // The target is checked before any lock or read, so a bad value costs no database work.
        if (to is not ("SI" or "PFI"))
            return (null, GarageErrors.Validation("GARAGE_CONVERT_TARGET", "to must be SI or PFI."));

        // The job lock is taken before the row lock and before any line state is read, so two
        // conversions of one job run one after the other and cannot both copy the same open
        // balance.
        await GarageJobLock.LockAsync(conn, tx, jobId, ct);
        var job = await LoadJobAsync(conn, tx, companyId, jobId, forUpdate: true, ct);
        if (job is null) return (null, ApiErrors.NotFound($"Job card {jobId} not found."));
        var notBillable = NotBillable(job);
        if (notBillable is not null) return (null, notBillable.ToResult());

        // The party the operator chose at the Convert prompt is the one charged, and the one
        // worth checking, together with the job's car.
        var inactive = await GarageInactiveRefusal.CheckPartyAndCarAsync(
            conn, tx, to, partyOverride ?? job.PartyId, job.AssetId, ct);
        if (inactive is not null) return (null, inactive);

        // A header-level discount changes the economic total, so a job card with a doc discount
        // refuses conversion outright (a line discount still converts).
        if (DocDiscount(job) is { } docDiscount) return (null, docDiscount.ToResult());

        // LIMIT 1 takes one centre when several rows match; which one is not fixed by an order.
        var jobCenter = await conn.QuerySingleOrDefaultAsync<CenterRow>(new CommandDefinition(
            """
SELECT code AS Code, is_active AS IsActive FROM job_center
WHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted
LIMIT 1
""",
            new { CompanyId = companyId, JobId = jobId }, transaction: tx, cancellationToken: ct));
        // Centre gate: a missing or inactive centre is named rather than silently charged.
        if (jobCenter is null)
            return (null, ApiErrors.Conflict("GARAGE_JOB_CENTER_MISSING",
                $"Job card {job.DocNo} has no Job Center. Ask your manager to amend the job card, then try again."));
        // An inactive centre is refused rather than copied, so the draft never names a
        // switched-off centre.
        if (!jobCenter.IsActive)
            return (null, ApiErrors.Conflict("GARAGE_JOB_CENTER_INACTIVE",
                $"Job Center {jobCenter.Code} is switched off. Reactivate {jobCenter.Code} in Settings ▸ Job Centers, then try again."));

        // The same party is used for the inactive check, the draft lookup and the new header, so
        // they always agree.
        var partyId = partyOverride ?? job.PartyId;
        // The drafts are row-locked so a concurrent refresh or post of one of them waits for this
        // transaction.
        var drafts = (await conn.QueryAsync<DraftRow>(new CommandDefinition(
            """
SELECT d.id AS Id, d.doc_no AS DocNo FROM doc d
WHERE d.company_id = @CompanyId AND d.doc_type = @To AND d.status = 'DRAFT' AND d.garage_job_id = @JobId
  AND d.party_id = @PartyId AND NOT d.is_deleted
ORDER BY d.doc_date, d.doc_no
FOR UPDATE OF d
""",
            new { CompanyId = companyId, To = to, JobId = jobId, PartyId = partyId },
            transaction: tx, cancellationToken: ct))).AsList();

        var refreshing = draftDocId.HasValue;
        var keepCounter = Array.Empty<Guid>();
        // Lines marked addedAtBilling are read before the draft's lines are retired, because after
        // retirement they are deleted and would not be carried into the rebuild.
        if (refreshing && draftDocId is { } refreshingDocId)
            keepCounter = (await conn.QueryAsync<Guid>(new CommandDefinition(
                """
SELECT id FROM doc_line
WHERE doc_id = @DocId AND NOT is_deleted AND COALESCE((extra->>'addedAtBilling')::boolean, false)
ORDER BY line_no, id
""",
                new { DocId = refreshingDocId }, transaction: tx, cancellationToken: ct))).ToArray();
        // Without a refresh, any existing draft of this kind, job and party refuses the build,
        // since a second draft would bill the same open balance twice.
        if (!refreshing && drafts.Count > 0)
            return (null, ApiErrors.Conflict("GARAGE_DRAFT_EXISTS",
                $"{drafts[0].DocNo} is already open for this job. Open it, or use Refresh from job."));
        // A refresh may only rebuild a draft found above: same job, kind, party and still DRAFT.
        if (draftDocId is { } wanted && drafts.All(d => d.Id != wanted))
            return (null, GarageErrors.Validation("GARAGE_DRAFT_NOT_OF_JOB", "That draft does not belong to this job."));

        var states = await JobLineStates.LoadAsync(conn, tx, companyId, jobId, ct);
        // A job with an insurance claim leaves its job-card lines to the insurer, unless the
        // operator chose another party to bill.
        var fiscallyLinked = !partyOverride.HasValue && await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_insurance_claim WHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted)",
            new { CompanyId = companyId, JobId = jobId }, transaction: tx, cancellationToken: ct));

        var take = new List<JobLineState>();
        var skipped = new List<JobConvertSkippedLineDto>();
        foreach (var state in states)
        {
            // A line is either fully billed or not billable; the non-billable reason is the line's
            // own state. The checks are ordered, so a line already billed is reported as such
            // before any party or insurer reason.
            if (!state.Billable || state.OpenQty <= 0) skipped.Add(Skip(state, state.Billable ? "FULLY_BILLED" : state.State));
            else if (partyOverride.HasValue && state.DocType == "AWV") skipped.Add(Skip(state, "CUSTOMER_PAID"));
            else if (fiscallyLinked && state.DocType == "JC") skipped.Add(Skip(state, "INSURER_PAID"));
            else take.Add(state);
        }
        // Nothing to take refuses before any header is written, so a refusal leaves no empty draft
        // behind.
        if (take.Count == 0)
            return (null, GarageErrors.Validation("GARAGE_NOTHING_TO_BILL", NothingToBillMessage));

        // The header extra is built once and used only for a new draft; a refresh rewrites just
        // the centre code on the existing extra.
        var headerExtra = HeaderExtra(job, jobCenter.Code);

        Guid docId;
        if (refreshing)
        {
            // The refusal above only lets a refresh through when draftDocId is among the locked
            // drafts of this job, kind and party, so the draft is known to be a live DRAFT here.
            docId = draftDocId!.Value;
            // The draft's current lines are retired below any line number it holds, so the
            // rebuilt lines number from 1 again.
            await conn.ExecuteAsync(new CommandDefinition(
                """
WITH moved AS (
    SELECT id,
           row_number() OVER (ORDER BY line_no, id) AS rn,
           COALESCE((SELECT min(line_no) FROM doc_line WHERE doc_id = @DocId), 0) AS min_line_no
    FROM doc_line
    WHERE doc_id = @DocId AND NOT is_deleted
)
UPDATE doc_line l
SET line_no = LEAST(m.min_line_no, 0)::int - m.rn::int,
    is_deleted = true,
    updated_by = @UserId
FROM moved m
WHERE l.id = m.id
""",
                new { DocId = docId, UserId = userId },
                transaction: tx, cancellationToken: ct));
            // The previous advance applications are dropped here, because the rebuilt total may no
            // longer cover them; the prefill below writes them again only when asked and only for
            // an SI.
            await conn.ExecuteAsync(new CommandDefinition(
                """
UPDATE doc
SET extra = (COALESCE(extra, '{}'::jsonb) - 'advanceApplications') || jsonb_build_object('jobCenterCode', @Centre::text),
    garage_vehicle_id = COALESCE(garage_vehicle_id, @AssetId::uuid),
    updated_by = @UserId
WHERE id = @DocId
""",
                new { DocId = docId, Centre = jobCenter.Code, AssetId = job.AssetId, UserId = userId },
                transaction: tx, cancellationToken: ct));
        }
        else
        {
            // A copy of the job card's header: branch, currency, rate, price list, salesman, LPO,
            // location and manual reference ride along; the number is a unique draft placeholder.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
INSERT INTO doc
  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id, currency, fx_rate,
   price_list_id, salesman_id, payment_terms_days, due_date, doc_discount, rounding, ref_doc_id,
   lpo_no, lpo_date, location, manual_ref, garage_job_id, garage_vehicle_id, extra, updated_by)
SELECT jc.company_id, jc.branch_id, @To, @DocNo, talroria_local_today(), 'DRAFT', @PartyId, jc.warehouse_id, jc.currency, jc.fx_rate,
       jc.price_list_id, jc.salesman_id, terms.days,
       talroria_local_today() + terms.days, 0, 0, jc.id,
       jc.lpo_no, jc.lpo_date, jc.location, jc.manual_ref, jc.id, jc.garage_vehicle_id, @Extra::jsonb, @UserId
FROM doc jc
-- FX-A1 credit terms: the job card's own days, else a CREDIT customer's credit days, else due on receipt
CROSS JOIN LATERAL (
    SELECT COALESCE(NULLIF(jc.payment_terms_days, 0),
                    (SELECT p.credit_days FROM party p WHERE p.id = @PartyId AND p.type = 'CREDIT' AND p.credit_days > 0), 0) AS days
) terms
WHERE jc.id = @JobId AND jc.company_id = @CompanyId
RETURNING id
""",
                new { To = to, DocNo = $"DRAFT-{Guid.NewGuid():N}", PartyId = partyId,
                    Extra = headerExtra.ToJsonString(), UserId = userId, JobId = jobId, CompanyId = companyId },
                transaction: tx, cancellationToken: ct));
        }

        // Only the open balance is copied — a re-copy would double the bill. Each line carries the
        // source line into ref_line_id.
        foreach (var state in take)
            await conn.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO doc_line
  (doc_id, line_no, item_id, description, qty, uom_id, factor, rate, disc_pct, disc_amt, tax_code_id,
   vat_amt, line_total, warehouse_id, rack_id, batch_no, expiry_date, serial_nos, ref_line_id, extra, updated_by)
SELECT @DocId, COALESCE((SELECT MAX(line_no) FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted), 0) + 1,
       s.item_id, s.description, @Qty, s.uom_id, s.factor, s.rate, s.disc_pct,
       CASE WHEN s.qty = 0 THEN 0 ELSE round(s.disc_amt * @Qty / s.qty, 2) END,
       s.tax_code_id,
       CASE WHEN s.qty = 0 THEN 0 ELSE round(s.vat_amt * @Qty / s.qty, 2) END,
       CASE WHEN s.qty = 0 THEN 0 ELSE round(s.line_total * @Qty / s.qty, 2) END,
       s.warehouse_id, s.rack_id, s.batch_no, s.expiry_date, s.serial_nos, s.id, '{}'::jsonb, @UserId
FROM doc_line s WHERE s.id = @Src
""",
                new { DocId = docId, Src = state.LineId, Qty = state.OpenQty, UserId = userId },
                transaction: tx, cancellationToken: ct));
        // Lines added on the draft at billing carry over in full, with no link back to a job line.
        foreach (var carry in keepCounter)
            await conn.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO doc_line
  (doc_id, line_no, item_id, description, qty, uom_id, factor, rate, disc_pct, disc_amt, tax_code_id,
   vat_amt, line_total, warehouse_id, rack_id, batch_no, expiry_date, serial_nos, ref_line_id, extra, updated_by)
SELECT @DocId, COALESCE((SELECT MAX(line_no) FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted), 0) + 1,
       s.item_id, s.description, s.qty, s.uom_id, s.factor, s.rate, s.disc_pct, s.disc_amt, s.tax_code_id,
       s.vat_amt, s.line_total, s.warehouse_id, s.rack_id, s.batch_no, s.expiry_date, s.serial_nos, NULL, s.extra, @UserId
FROM doc_line s WHERE s.id = @Src
""",
                new { DocId = docId, Src = carry, UserId = userId },
                transaction: tx, cancellationToken: ct));

        // Totals are summed from the live lines only, so the retired lines of a refresh drop out.
        // Example: lines of 105 and 52.50 with VAT of 5 and 2.50 give grand 157.50, vat 7.50,
        // taxable 150.
        await conn.ExecuteAsync(new CommandDefinition(
            """
UPDATE doc d
SET taxable = t.taxable, vat_total = t.vat, grand_total = t.grand, subtotal = t.taxable
FROM (SELECT COALESCE(SUM(line_total - vat_amt), 0) AS taxable, COALESCE(SUM(vat_amt), 0) AS vat,
             COALESCE(SUM(line_total), 0) AS grand
      FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted) t
WHERE d.id = @DocId
""",
            new { DocId = docId }, transaction: tx, cancellationToken: ct));
        // The card's named driver goes onto the document too.
        await GarageDriver.CopyJobDriverToDocAsync(conn, tx, companyId, docId, ct);

        IReadOnlyList<JobAdvancePick> applied = [], notApplied = [];
        // Advances are prefilled only for an SI; a PFI never takes advances.
        if (applyAdvances && to == "SI")
            (applied, notApplied) = await PrefillAdvancesAsync(conn, tx, companyId, docId, ct);
        return (new JobConvertOutcome(docId, refreshing, take.Count, skipped,
            applied.ToList(), notApplied.ToList()), null);
    }

    private static JobConvertSkippedLineDto Skip(JobLineState state, string reason) =>
        new(state.LineId, state.DocNo, state.LineNo, state.ItemCode, state.RevisionNo, reason);

    /// <summary>
    /// The header extra of the document the conversion creates: the job's customer centres and
    /// terms codes and the job-card Job Center (GARAGE-1), so the create screen shows them selected.
    /// </summary>
    private static JsonObject HeaderExtra(JobCardRow job, string jobCenterCode)
    {
        var extra = new JsonObject { ["jobCenterCode"] = jobCenterCode };
        try
        {
            // Only non-blank string values are copied; a missing, non-object or unparsable Extra
            // leaves just the centre code.
            if (!string.IsNullOrWhiteSpace(job.Extra) &&
                JsonNode.Parse(job.Extra) is JsonObject customer)
                foreach (var key in new[] { "costCenterCode", "projectCenterCode", "paymentTermCode", "priceListCode", "salespersonCode" })
                    if (customer[key] is JsonValue value && value.TryGetValue<string>(out var code) && !string.IsNullOrWhiteSpace(code))
                        extra[key] = code;
        }
        catch (JsonException) { }
        return extra;
    }

    /// <summary>
    /// Picks the customer's advances on file for this job against an invoice in the given
    /// currency with the given room: what can be applied, then what cannot. Advances whose
    /// balance is already spent are left out of the not-applied list and reported in
    /// <see cref="AdvancePicks.Spent"/>.
    /// </summary>
    internal static async Task<AdvancePicks> PickAdvancesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId,
        Guid partyId, string invoiceCurrency, decimal room, CancellationToken ct)
    {
        var candidates = await JobAdvancePicker.LoadCandidatesAsync(conn, tx, companyId, jobId, partyId, ct);
        // A missing base currency falls back to AED; the value is trimmed to match the btrim'd
        // invoice currency.
        var baseCurrency = ((await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT btrim(base_currency) FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, transaction: tx, cancellationToken: ct))) ?? "AED").Trim();
        var (applied, notApplied) = JobAdvancePicker.Pick(candidates, invoiceCurrency, baseCurrency, room, 2);
        // The settlement ledger says which advances are spent rather than merely not taken.
        var spent = candidates.Where(JobMoneyQueries.AdvanceSpent).Select(c => c.DocId).ToHashSet();
        return new AdvancePicks(candidates, applied, [.. notApplied.Where(p => !spent.Contains(p.DocId))], spent);
    }

    /// <summary>
    /// Picks the advances a draft invoice can take and records them in the draft's
    /// advanceApplications; an empty pick clears what an earlier build left there.
    /// </summary>
    internal static async Task<(IReadOnlyList<JobAdvancePick> Applied, IReadOnlyList<JobAdvancePick> NotApplied)> PrefillAdvancesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid draftId, CancellationToken ct)
    {
        (IReadOnlyList<JobAdvancePick>, IReadOnlyList<JobAdvancePick>) none = ([], []);
        var draft = await conn.QuerySingleOrDefaultAsync<DraftHeader>(new CommandDefinition(
            """
SELECT garage_job_id AS JobId, party_id AS PartyId, btrim(currency) AS Currency, grand_total AS Grand,
       doc_discount AS Discount, COALESCE(NULLIF(extra->>'discountAfterTax', ''), '0')::numeric AS AfterTax,
       COALESCE((SELECT SUM(p.amount) FROM doc_payment p WHERE p.doc_id = doc.id AND NOT p.is_deleted), 0) AS Tendered
FROM doc WHERE id = @DraftId AND company_id = @CompanyId AND doc_type = 'SI' AND NOT is_deleted
""",
            new { DraftId = draftId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // A draft that is not an SI, or has no job or party, gets no advances and its extra is
        // left as it is.
        if (draft?.JobId is not { } jobId || draft.PartyId is not { } partyId) return none;
        // A header discount makes the payable amount the discounted, post-tax total, so the room
        // is taken on what the invoice actually comes to. No header discount keeps the line total,
        // which is why this costs the common case nothing.
        var grand = draft.Grand;
        // Only a header discount or after-tax discount needs the payable total; currency decimals
        // default to 2 when the currency row is missing.
        if (draft.Discount != 0 || draft.AfterTax != 0)
        {
            var decimals = (await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                "SELECT decimals FROM currency WHERE code = @Code",
                new { Code = draft.Currency }, transaction: tx, cancellationToken: ct))) ?? 2;
            grand = await DocsApi.PayableTotalAsync(conn, tx, draftId, decimals, ct);
        }

        // The room is worked out from the payable total less what is already tendered on the
        // draft.
        var picks = await PickAdvancesAsync(conn, tx, companyId, jobId, partyId, draft.Currency,
            JobMoneyQueries.AdvanceRoom(grand, draft.Tendered), ct);
        var (applied, notApplied) = (picks.Applied, picks.NotApplied);

        // An empty pick clears advanceApplications, so the create screen does not apply stale
        // advances.
        if (applied.Count == 0)
        {
            // An empty pick wipes whatever an earlier build left behind, so the create screen does
            // not re-apply advances that are no longer available.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET extra = COALESCE(extra, '{}'::jsonb) - 'advanceApplications' WHERE id = @DraftId",
                new { DraftId = draftId }, transaction: tx, cancellationToken: ct));
            return (applied, notApplied);
        }

        var applications = new JsonArray();
        // Ids are written as strings and amounts as JSON numbers, one entry per applied advance.
        foreach (var pick in applied)
            applications.Add(new JsonObject { ["docId"] = pick.DocId.ToString(), ["amount"] = JsonValue.Create(pick.Amount) });
        await conn.ExecuteAsync(new CommandDefinition(
            """
UPDATE doc SET extra = jsonb_set(COALESCE(extra, '{}'::jsonb), '{advanceApplications}', @List::jsonb)
WHERE id = @DraftId
""",
            new { DraftId = draftId, List = applications.ToJsonString() }, transaction: tx, cancellationToken: ct));
        return (applied, notApplied);
    }

    /// <summary>The figure, or null for a caller who may not see it.</summary>
    internal static decimal? Mask(decimal value, bool canSee) => canSee ? value : null;

    /// <summary>The date as <c>YYYY-MM-DD</c> — the same serialisation the wire DTOs use for dates.</summary>
    internal static string Iso(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    internal sealed class JobCardRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? BranchId { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public Guid? AssetId { get; set; }
        public string? Currency { get; set; } = "";
        public decimal DocDiscount { get; set; }
        public string? Extra { get; set; }
        public string? FlowStatus { get; set; }
        public string? WorkflowState { get; set; }
        public string? WorkflowStateName { get; set; }
        public bool WorkflowTerminal { get; set; }
    }

    /// <summary>The refusal an endpoint ends with, in the API error wire shape.</summary>
    internal sealed record Refusal(int Status, string Code, string Message)
    {
        internal IResult ToResult() => Results.Json(new ApiError(Code, Message), statusCode: Status);
    }

    private sealed class CenterRow
    {
        public bool IsActive { get; set; }
        public string Code { get; set; } = "";
    }

    private sealed class DraftRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
    }

    /// <summary>One draft as the invoice advance prefill reads it.</summary>
    private sealed class DraftHeader
    {
        public Guid? JobId { get; set; }
        public Guid? PartyId { get; set; }
        public string Currency { get; set; } = "";
        public decimal Grand { get; set; }
        public decimal Discount { get; set; }
        public decimal AfterTax { get; set; }
        public decimal Tendered { get; set; }
    }

    /// <summary>
    /// What the advances on file for one job could and could not be taken against, and the candidates
    /// they came from; <see cref="Spent"/> is what separates a settled advance from one
    /// that could not be taken.
    /// </summary>
    internal sealed record AdvancePicks(
        IReadOnlyList<JobAdvanceCandidate> Candidates, IReadOnlyList<JobAdvancePick> Applied, IReadOnlyList<JobAdvancePick> NotApplied,
        IReadOnlySet<Guid> Spent);
}
