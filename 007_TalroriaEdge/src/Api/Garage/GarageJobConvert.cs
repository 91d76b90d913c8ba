/*
 * Builds or refreshes a draft sales invoice (SI) or proforma (PFI) from a submitted job card, all
 * within the caller's transaction. BuildDraftAsync takes the job lock and the job-card row lock,
 * then runs the refusals in order: job state, payer, inactive party or car, whole-job discount,
 * Job Center and existing drafts. It then sorts each job line into taken or skipped by payer,
 * insurer and open quantity, and applies any part-billing picks. Taken lines are copied at a share
 * of their amounts proportional to the billed quantity, the header totals are recomputed, and for
 * an SI to the job's own customer the stage knock-offs are prefilled before advances.
 * RepickStagesAsync repeats the stage and advance prefill later, on its own transaction.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Converts a submitted job card's OPEN, BILLABLE lines into a draft sales invoice (SI) or proforma (PFI), or refreshes
/// an existing draft from the job. One job card has at most one open draft per target type and payer. Lines added at
/// billing time on a refreshed draft are carried over. For a sales invoice the draft's stage and advance knock-offs
/// are prefilled. The whole write runs inside the caller's transaction.
/// </summary>
internal static class GarageJobConvert
{
    /// <summary>
    /// Refusal code returned by NotBillable when the job's comeback record says it bills nothing;
    /// internal so callers can match on it.
    /// </summary>
    internal const string WarrantyNoBillCode = "GARAGE_WARRANTY_NO_BILL";

    /// <summary>
    /// Shared with other callers; BuildDraftAsync returns it when no line is left to take after the
    /// payer, insurer and part-pick filters.
    /// </summary>
    internal const string NothingToBillMessage = "There is nothing to invoice yet. A job line is invoiced once the customer has approved it.";

    internal const string HeaderDiscountReason = "HEADER_DISCOUNT";

    /// <summary>
    /// The LEFT JOINs keep the job card even when the company has no active JC workflow or the
    /// state code is unknown. In that case WorkflowStateName is null and WorkflowTerminal is false
    /// through the COALESCE.
    /// </summary>
    private const string JobCardSql =
        """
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
        """;

    /// <summary>
    /// LIMIT 1 makes the query return at most one Job Center for the job, even if several rows link
    /// to it.
    /// </summary>
    private const string CentreSql =
        """
        SELECT code AS Code, is_active AS IsActive FROM job_center
        WHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted
        LIMIT 1
        """;

    /// <summary>
    /// Drafts of the given type for this job and party, oldest first by date and number, so
    /// drafts[0] is the one named in the "already open" refusal. FOR UPDATE row-locks them for the
    /// rest of the transaction.
    /// </summary>
    private const string DraftsSql =
        """
        SELECT d.id AS Id, d.doc_no AS DocNo FROM doc d
        WHERE d.company_id = @CompanyId AND d.doc_type = @To AND d.status = 'DRAFT' AND d.garage_job_id = @JobId
          AND d.party_id = @PartyId AND NOT d.is_deleted
        ORDER BY d.doc_date, d.doc_no
        FOR UPDATE OF d
        """;

    private const string DeleteLinesSql =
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
        """;

    /// <summary>
    /// Removes both knock-off keys so stale stage or advance applications do not survive a refresh;
    /// they are prefilled again afterwards when they apply. It resets jobCenterCode, and the
    /// vehicle is only filled when the draft has none. The other dimension codes are not copied
    /// again.
    /// </summary>
    private const string RefreshHeaderSql =
        """
        UPDATE doc
        SET extra = (COALESCE(extra, '{}'::jsonb) - 'advanceApplications' - 'stageApplications' - 'freeService') || jsonb_build_object('jobCenterCode', @Centre::text),
            garage_vehicle_id = COALESCE(garage_vehicle_id, @AssetId::uuid),
            updated_by = @UserId
        WHERE id = @DocId
        """;

    /// <summary>Whether the job card's workflow state closes it for invoicing.</summary>
    internal static bool ClosedForBilling(string? workflowState, bool workflowTerminal) =>
        GarageLineGuard.ClosedForBilling(workflowState, workflowTerminal);

    /// <summary>Loads the job card header, optionally row-locking it.</summary>
    internal static Task<JobCardRow?> LoadJobAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, bool forUpdate, CancellationToken ct)
    {
        // FOR UPDATE OF d is appended only when asked, so the lock covers the doc row and not the
        // joined party or workflow rows.
        return conn.QuerySingleOrDefaultAsync<JobCardRow?>(new CommandDefinition(
            JobCardSql + "\n" + (forUpdate ? "FOR UPDATE OF d" : ""),
            new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));
    }

    /// <summary>Refuses a job card that is not submitted, is in a closed workflow state, or is a warranty comeback that bills nothing.</summary>
    internal static Refusal? NotBillable(JobCardRow job)
    {
        // Only SUBMITTED and AMENDED pass. A cancelled job gets its own message, and every other
        // status, such as a draft, is reported as not submitted.
        if (job.Status is not ("SUBMITTED" or "AMENDED"))
        {
            return new Refusal(409, "JOB_NOT_OPEN", job.Status == "CANCELLED"
                ? "Job card " + job.DocNo + " is cancelled, so it cannot be invoiced."
                : "Job card " + job.DocNo + " is not submitted yet, so it cannot be invoiced.");
        }

        // The closed-state test is delegated to GarageLineGuard with the terminal flag from the
        // workflow join.
        if (ClosedForBilling(job.WorkflowState, job.WorkflowTerminal))
        {
            return new Refusal(409, "JOB_CLOSED", $"Job {job.DocNo} is {job.WorkflowStateName ?? job.WorkflowState}, so it cannot be invoiced.");
        }

        // The comeback is read from the job card's extra JSON; a job without one is billable on
        // this count.
        var comeback = JobComeback.Parse(job.Extra);
        if (comeback != null && comeback.ZeroBill)
        {
            return new Refusal(409, WarrantyNoBillCode, JobActionRules.Sentence("WARRANTY_NO_BILL"));
        }

        return null;
    }

    /// <summary>Refuses a job card carrying a discount on the whole job.</summary>
    internal static Refusal? DocDiscount(JobCardRow job)
    {
        // Any non-zero whole-job discount, positive or negative, is refused.
        if (job.DocDiscount == 0)
        {
            return null;
        }

        return new Refusal(422, "GARAGE_DOC_DISCOUNT", "Job card " + job.DocNo + " has a discount on the whole job. Put the discount on the job lines, then invoice it.");
    }

    /// <summary>
    /// Creates the draft (or refreshes <paramref name="draftDocId"/>) from the job card's open billable lines, totals it
    /// and, for a sales invoice to the job's own customer, prefills stage and advance knock-offs.
    /// </summary>
    /// <returns>The conversion's outcome, or the error result when the request is refused.</returns>
    internal static async Task<(JobConvertOutcome? Outcome, IResult? Error)> BuildDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, Guid jobId, string to,
        Guid? partyOverride, bool applyAdvances, Guid? draftDocId, CancellationToken ct,
        IReadOnlyList<(Guid LineId, decimal Qty)>? parts = null, Guid? payerPartyId = null)
    {
        // The target is checked before any lock is taken, so a bad request never blocks other
        // writers on the job.
        if (to is not ("SI" or "PFI"))
        {
            return (null, GarageErrors.Validation("GARAGE_CONVERT_TARGET", "to must be SI or PFI."));
        }

        // The job lock is taken before the row-locked reload, so concurrent conversions of the
        // same job run one after another and each sees the lines the previous one billed.
        await GarageJobLock.LockAsync(conn, tx, jobId, ct);
        var job = await LoadJobAsync(conn, tx, companyId, jobId, true, ct);
        if (job == null)
        {
            return (null, ApiErrors.NotFound($"Job card {jobId} not found."));
        }

        if (NotBillable(job) is { } notBillable)
        {
            return (null, notBillable.ToResult());
        }

        // A payer request counts only without a party override and only when it names someone
        // other than the job's customer. Asking for the job's own customer is the same as asking
        // for nobody.
        Guid? payer = partyOverride is null && payerPartyId is { } requested && requested != job.PartyId ? requested : null;
        if (payer is { } payerId)
        {
            // Splitting who pays is refused on insured jobs, because the insurer and customer
            // split already applies there.
            if (await GarageLinePayerApi.InsuredAsync(conn, tx, companyId, jobId, ct))
            {
                return (null, GarageErrors.Validation("GARAGE_PAYER_INSURED", "This job has an insurance claim: the insurance company and the customer are already billed separately. Who pays cannot be split here."));
            }

            var problem = await GarageLinePayerApi.PartyProblemAsync(conn, tx, companyId, payerId, ct);
            if (problem != null)
            {
                return (null, GarageErrors.Validation("GARAGE_PAYER_INVALID", problem));
            }
        }

        // Precedence is override, then the separate payer, then the job's customer. This party
        // decides which drafts count as "the" draft and which lines are taken.
        var partyId = partyOverride ?? payer ?? job.PartyId;

        // Checked for the chosen party, not the job's customer, together with the job's car.
        var inactive = await GarageInactiveRefusal.CheckPartyAndCarAsync(conn, tx, to, partyId, job.AssetId, ct);
        if (inactive != null)
        {
            return (null, inactive);
        }

        if (DocDiscount(job) is { } discount)
        {
            return (null, discount.ToResult());
        }

        // A missing Job Center and a switched-off one get different refusals, because the code is
        // copied into the draft's extra.
        var centre = await conn.QuerySingleOrDefaultAsync<CenterRow>(new CommandDefinition(
            CentreSql, new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
        if (centre == null)
        {
            return (null, ApiErrors.Conflict("GARAGE_JOB_CENTER_MISSING", "Job card " + job.DocNo + " has no Job Center. Ask your manager to amend the job card, then try again."));
        }

        if (!centre.IsActive)
        {
            return (null, ApiErrors.Conflict("GARAGE_JOB_CENTER_INACTIVE", $"Job Center {centre.Code} is switched off. Reactivate {centre.Code} in Settings ▸ Job Centers, then try again."));
        }

        // Loaded and locked before the refresh checks below, so a draft cannot be posted or
        // deleted while it is being rebuilt.
        var drafts = (await conn.QueryAsync<DraftRow>(new CommandDefinition(
            DraftsSql, new { CompanyId = companyId, To = to, JobId = jobId, PartyId = partyId }, tx, cancellationToken: ct))).AsList();

        var refreshing = draftDocId.HasValue;
        Guid[] keepCounter = [];
        if (draftDocId is { } refreshId)
        {
            // Read before DeleteLinesSql soft-deletes these rows. The copy step later selects them
            // by id without filtering is_deleted, so they can still be copied after the delete.
            keepCounter = (await conn.QueryAsync<Guid>(new CommandDefinition(
                """
                SELECT id FROM doc_line
                WHERE doc_id = @DocId AND NOT is_deleted AND COALESCE((extra->>'addedAtBilling')::boolean, false)
                ORDER BY line_no, id
                """,
                new { DocId = refreshId }, tx, cancellationToken: ct))).ToArray();
        }

        // Creating a new draft is refused while one exists for the same type, job and party; the
        // caller must refresh instead.
        if (!refreshing && drafts.Count > 0)
        {
            return (null, ApiErrors.Conflict("GARAGE_DRAFT_EXISTS", drafts[0].DocNo + " is already open for this job. Open it, or use Refresh from job."));
        }

        // The draft to refresh must be among the locked drafts, which means the same target type,
        // job and party. A draft of another payer or type is therefore refused.
        if (draftDocId is { } wanted && drafts.All(d => d.Id != wanted))
        {
            return (null, GarageErrors.Validation("GARAGE_DRAFT_NOT_OF_JOB", "That draft does not belong to this job."));
        }

        var states = await JobLineStates.LoadAsync(conn, tx, companyId, jobId, ct);

        // Insurer splitting is ignored when an explicit party override is given.
        var insured = partyOverride is null && await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_insurance_claim WHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted)",
            new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));

        // Without an override, each line's assigned payer is loaded. With an override the map
        // stays empty and the per-line payer test below is skipped.
        IReadOnlyDictionary<Guid, Guid> payers = partyOverride is null
            ? await GarageLinePayer.LoadAsync(conn, tx, companyId, jobId, ct)
            : new Dictionary<Guid, Guid>();

        var take = new List<JobLineState>();
        var skipped = new List<JobConvertSkippedLineDto>();
        foreach (var state in states)
        {
            // A line is open only when it is billable and still has quantity to bill.
            var open = state.Billable && state.OpenQty > 0;
            // PayerOf is given the job's customer as the fallback. A line whose resolved payer is
            // not this draft's party is skipped as OTHER_PAYER, and the continue keeps it out of
            // the checks below.
            if (open && partyOverride is null && GarageLinePayer.PayerOf(payers, state.LineId, job.PartyId) != partyId)
            {
                skipped.Add(Skip(state, "OTHER_PAYER"));
                continue;
            }

            // With an override, lines from AWV documents are left out as customer-paid. Without
            // one, on an insured job, lines of the job card itself are left out as insurer-paid.
            if (open && partyOverride is not null && state.DocType == "AWV")
            {
                skipped.Add(Skip(state, "CUSTOMER_PAID"));
            }
            else if (open && insured && state.DocType == "JC")
            {
                skipped.Add(Skip(state, "INSURER_PAID"));
            }
            else if (open)
            {
                take.Add(state);
            }
            else
            {
                // A closed line is reported as FULLY_BILLED when it is billable, and otherwise
                // under its own state, such as an unapproved line.
                skipped.Add(Skip(state, state.Billable ? "FULLY_BILLED" : state.State));
            }
        }

        IReadOnlyDictionary<Guid, decimal>? picked = null;
        if (parts != null)
        {
            // JobPartBilling.Pick turns the requested line quantities into a line-to-quantity map,
            // or a refusal that is returned as a validation error.
            var (chosen, partRefusal) = JobPartBilling.Pick(states, parts);
            if (partRefusal != null)
            {
                return (null, GarageErrors.Validation(partRefusal.Code, partRefusal.Message));
            }

            foreach (var lineId in chosen.Keys)
            {
                // Any picked line that the filters above did not take refuses the whole request.
                // The message follows the reason the line was skipped, and OTHER_PAYER gets its
                // own code.
                if (take.All(t => t.LineId != lineId))
                {
                    var skippedAs = skipped.FirstOrDefault(x => x.SourceLineId == lineId)?.State;
                    var line = states.First(x => x.LineId == lineId);
                    // The label falls back from description to item code to "Line n".
                    var label = line.Description ?? line.ItemCode ?? $"Line {line.LineNo}";
                    var code = skippedAs == "OTHER_PAYER" ? "GARAGE_LINE_PAYER" : "GARAGE_PART_LINE";
                    var message = skippedAs switch
                    {
                        "OTHER_PAYER" => label + " is paid by another customer. Invoice it on that customer's invoice.",
                        "INSURER_PAID" => label + " is paid by the insurance company. Invoice it from the insurance invoices.",
                        "CUSTOMER_PAID" => label + " is paid by the customer, not the insurance company.",
                        _ => label + " cannot be invoiced now."
                    };
                    return (null, GarageErrors.Validation(code, message));
                }
            }

            // Open lines the user did not pick are reported as NOT_PICKED, and take shrinks to the
            // picked ones; their quantities come from picked when the lines are inserted.
            foreach (var notPicked in take.Where(t => !chosen.ContainsKey(t.LineId)))
            {
                skipped.Add(Skip(notPicked, "NOT_PICKED"));
            }

            take = take.Where(t => chosen.ContainsKey(t.LineId)).ToList();
            picked = chosen;
        }

        // Checked after part picks as well, so picking nothing open also ends here without writing
        // anything.
        if (take.Count == 0)
        {
            return (null, GarageErrors.Validation("GARAGE_NOTHING_TO_BILL", NothingToBillMessage));
        }

        var extra = HeaderExtra(job, centre.Code);
        Guid docId;
        if (refreshing)
        {
            // The refresh path keeps the existing draft row and only deletes its lines and resets
            // its header extra, so its id and number stay the same.
            docId = draftDocId!.Value;
            await conn.ExecuteAsync(new CommandDefinition(
                DeleteLinesSql, new { DocId = docId, UserId = userId }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                RefreshHeaderSql, new { DocId = docId, Centre = centre.Code, AssetId = job.AssetId, UserId = userId }, tx, cancellationToken: ct));
        }
        else
        {
            // The draft number is a unique placeholder, "DRAFT-" followed by 32 hex digits. The
            // date is the company's local today, and the due date is today plus the resolved days;
            // for example, 30 credit days give today + 30. The header discount and rounding start
            // at zero, and both ref_doc_id and garage_job_id point at the job card.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id, currency, fx_rate,
                   price_list_id, salesman_id, payment_terms_days, due_date, doc_discount, rounding, ref_doc_id,
                   lpo_no, lpo_date, location, manual_ref, garage_job_id, garage_vehicle_id, extra, updated_by)
                SELECT jc.company_id, jc.branch_id, @To, @DocNo, talroria_local_today(jc.company_id), 'DRAFT', @PartyId, jc.warehouse_id, jc.currency, jc.fx_rate,
                       jc.price_list_id, jc.salesman_id, terms.days,
                       talroria_local_today(jc.company_id) + terms.days, 0, 0, jc.id,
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
                new
                {
                    To = to,
                    DocNo = $"DRAFT-{Guid.NewGuid():N}",
                    PartyId = partyId,
                    Extra = extra.ToJsonString(),
                    UserId = userId,
                    JobId = jobId,
                    CompanyId = companyId
                },
                tx, cancellationToken: ct));
        }

        // Lines are inserted one at a time, each numbered one past the current highest live line.
        // This gives 1, 2, 3… in take order after a refresh cleared the live lines.
        foreach (var line in take)
        {
            // Discount, VAT and total are scaled by the billed share of the source quantity and
            // rounded to 2 places. Example: a source line of qty 4 and total 100.00 billed for 1
            // gets 100×1/4 = 25.00. A zero source quantity gives zeros rather than a division by
            // zero. ref_line_id links the copy back to its job line.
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
                new { DocId = docId, Src = line.LineId, Qty = picked == null ? line.OpenQty : picked[line.LineId], UserId = userId },
                tx, cancellationToken: ct));
        }

        // Lines added on the draft at billing time survive a refresh as copies without a job-line link.
        foreach (var counterLineId in keepCounter)
        {
            // Copies keep the original quantity, amounts and extra. Because extra keeps the
            // addedAtBilling flag, the next refresh carries them over again.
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
                new { DocId = docId, Src = counterLineId, UserId = userId },
                tx, cancellationToken: ct));
        }

        // Totals are recomputed from the live lines only. Taxable is total minus VAT, so a line of
        // 105.00 with 5.00 VAT adds 100.00 taxable. Subtotal is set equal to taxable, and a draft
        // with no lines gets zeros.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE doc d
            SET taxable = t.taxable, vat_total = t.vat, grand_total = t.grand, subtotal = t.taxable
            FROM (SELECT COALESCE(SUM(line_total - vat_amt), 0) AS taxable, COALESCE(SUM(vat_amt), 0) AS vat,
                         COALESCE(SUM(line_total), 0) AS grand
                  FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted) t
            WHERE d.id = @DocId
            """,
            new { DocId = docId }, tx, cancellationToken: ct));

        if (to == "SI")
        {
            // A sales invoice is flagged freeService only when it has at least one live line and
            // every line has zero rate and zero total. A draft with no lines, or with any priced
            // line, is left as it is.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc d
                SET extra = COALESCE(d.extra, '{}'::jsonb) || '{"freeService": true}'::jsonb
                WHERE d.id = @DocId AND d.grand_total = 0
                  AND EXISTS (SELECT 1 FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted)
                  AND NOT EXISTS (SELECT 1 FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted AND (rate <> 0 OR line_total <> 0))
                """,
                new { DocId = docId }, tx, cancellationToken: ct));
        }

        // The job's driver is copied onto the draft after the lines and totals are written.
        await GarageDriver.CopyJobDriverToDocAsync(conn, tx, companyId, docId, ct);

        IReadOnlyList<JobAdvancePick> applied = [];
        IReadOnlyList<JobAdvancePick> notApplied = [];
        IReadOnlyList<JobAdvancePick> stages = [];
        // Knock-offs apply only to a sales invoice for the job's own customer, when the caller
        // asks for them. Stages run first, and the amount they knock off is passed to the advances
        // as already taken.
        if (applyAdvances && to == "SI" && partyId == job.PartyId)
        {
            var (stagePicks, knocked) = await PrefillStagesAsync(conn, tx, companyId, docId, ct);
            stages = stagePicks;
            (applied, notApplied) = await PrefillAdvancesAsync(conn, tx, companyId, docId, ct, knocked);
        }

        // The taken count covers only lines pulled from the job; carried-over billing-time lines
        // are not counted.
        return (new JobConvertOutcome(docId, refreshing, take.Count, skipped, applied.ToList(), notApplied.ToList(), stages.ToList()), null);
    }

    /// <summary>
    /// Builds the skip record from the job line's identity fields and the reason code.
    /// </summary>
    private static JobConvertSkippedLineDto Skip(JobLineState s, string state) =>
        new(s.LineId, s.DocNo, s.LineNo, s.ItemCode, s.RevisionNo, state);

    /// <summary>The draft's header extra: the Job Center code plus the job card's dimension codes that are set.</summary>
    private static JsonObject HeaderExtra(JobCardRow job, string jobCenterCode)
    {
        // Only string values that are not blank are copied for the listed keys; numbers, objects
        // and blank text are left out.
        var extra = new JsonObject { ["jobCenterCode"] = jobCenterCode };
        try
        {
            // Blank job extra, or JSON that is not an object, leaves only the Job Center code.
            if (!string.IsNullOrWhiteSpace(job.Extra) && JsonNode.Parse(job.Extra) is JsonObject source)
            {
                foreach (var key in new[] { "costCenterCode", "projectCenterCode", "paymentTermCode", "priceListCode", "salespersonCode" })
                {
                    if (source[key] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
                    {
                        extra[key] = text;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // A malformed job extra just leaves the draft with the Job Center code.
        }

        return extra;
    }

    /// <summary>The job card's row shape for conversion.</summary>
    internal sealed class JobCardRow
    {
        /// <summary>
        /// Filled by Dapper from the column aliases in JobCardSql; the names must match those
        /// aliases.
        /// </summary>
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? BranchId { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public Guid? AssetId { get; set; }
        public string Currency { get; set; } = "";
        public decimal DocDiscount { get; set; }
        public string? Extra { get; set; }
        public string? FlowStatus { get; set; }
        public string? WorkflowState { get; set; }
        public string? WorkflowStateName { get; set; }
        /// <summary>
        /// False when the job has no matching workflow state, because of the COALESCE in
        /// JobCardSql.
        /// </summary>
        public bool WorkflowTerminal { get; set; }
    }

    /// <summary>A refusal to convert, returned as an API error with its HTTP status.</summary>
    internal sealed record Refusal(int Status, string Code, string Message)
    {
        /// <summary>
        /// The status code carried by the refusal, 409 or 422 here, becomes the HTTP status of the
        /// JSON error.
        /// </summary>
        internal IResult ToResult() => Results.Json(new ApiError(Code, Message, null, null), statusCode: Status);
    }

    /// <summary>The job card's Job Center's code and active flag.</summary>
    private sealed class CenterRow
    {
        /// <summary>
        /// Filled from CentreSql; the code is written into the draft's jobCenterCode.
        /// </summary>
        public string Code { get; set; } = "";
        public bool IsActive { get; set; }
    }

    private sealed class DraftRow
    {
        /// <summary>
        /// Only the id and number are read: the id to match a refresh target, and the number for
        /// the "already open" message.
        /// </summary>
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
    }

    /// <summary>The draft's header figures that the knock-off prefills read.</summary>
    private sealed class DraftHeader
    {
        /// <summary>
        /// Shared by both prefill queries. AfterTax is the numeric discountAfterTax from extra,
        /// with missing or blank treated as 0. Tendered is the sum of the draft's live payments.
        /// </summary>
        public Guid? JobId { get; set; }
        public Guid? PartyId { get; set; }
        public string Currency { get; set; } = "";
        public decimal Grand { get; set; }
        public decimal Discount { get; set; }
        public decimal AfterTax { get; set; }
        public decimal Tendered { get; set; }
    }

    /// <summary>The advance candidates of a job, the picks that fit the invoice, the picks that did not, and the already spent ones.</summary>
    /// <param name="Spent">Candidates whose advance is already spent; they are left out of <c>NotApplied</c>.</param>
    internal sealed record AdvancePicks(IReadOnlyList<JobAdvanceCandidate> Candidates, IReadOnlyList<JobAdvancePick> Applied, IReadOnlyList<JobAdvancePick> NotApplied, IReadOnlySet<Guid> Spent);

    /// <summary>Loads the job's open advances and picks them against the room left on the invoice.</summary>
    internal static async Task<AdvancePicks> PickAdvancesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, Guid partyId,
        string invoiceCurrency, decimal room, CancellationToken ct)
    {
        // The currency falls back to a fixed default code when the company row has none. Picking
        // always uses 2 decimal places here.
        var candidates = await JobAdvancePicker.LoadCandidatesAsync(conn, tx, companyId, jobId, partyId, ct);
        var companyCurrency = (await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            """
            SELECT btrim(base_currency) FROM company WHERE id = @CompanyId
            """,
            new { CompanyId = companyId }, tx, cancellationToken: ct)) ?? "AED").Trim();

        var (applied, notApplied) = JobAdvancePicker.Pick(candidates, invoiceCurrency, companyCurrency, room, 2);
        // Candidates whose advance is already spent are removed from NotApplied, so the caller is
        // not told they failed to fit; the spent ids are still returned.
        var spent = candidates.Where(JobMoneyQueries.AdvanceSpent).Select(c => c.DocId).ToHashSet();
        return new AdvancePicks(candidates, applied, [.. notApplied.Where(p => !spent.Contains(p.DocId))], spent);
    }

    /// <summary>Prefill the draft's advance knock-offs (<c>advanceApplications</c>), or clear them when none apply.</summary>
    /// <param name="takenByStages">The part of the invoice already taken by stage knock-offs.</param>
    internal static async Task<(IReadOnlyList<JobAdvancePick> Applied, IReadOnlyList<JobAdvancePick> NotApplied)> PrefillAdvancesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid draftId, CancellationToken ct, decimal takenByStages = 0)
    {
        (IReadOnlyList<JobAdvancePick> Applied, IReadOnlyList<JobAdvancePick> NotApplied) none = ([], []);
        // Unlike the stage query, this one does not require DRAFT status, only a live SI of the
        // company.
        var draft = await conn.QuerySingleOrDefaultAsync<DraftHeader>(new CommandDefinition(
            """
            SELECT garage_job_id AS JobId, party_id AS PartyId, btrim(currency) AS Currency, grand_total AS Grand,
                   doc_discount AS Discount, COALESCE(NULLIF(extra->>'discountAfterTax', ''), '0')::numeric AS AfterTax,
                   COALESCE((SELECT SUM(p.amount) FROM doc_payment p WHERE p.doc_id = doc.id AND NOT p.is_deleted), 0) AS Tendered
            FROM doc WHERE id = @DraftId AND company_id = @CompanyId AND doc_type = 'SI' AND NOT is_deleted
            """,
            new { DraftId = draftId, CompanyId = companyId }, tx, cancellationToken: ct));
        // A missing draft, or one with no job or no party, returns empty lists without touching
        // its extra.
        if (draft?.JobId is not { } jobId || draft.PartyId is not { } partyId)
        {
            return none;
        }

        // With a header discount the payable total differs from the stored grand total.
        var grand = draft.Grand;
        // The payable total is fetched only when there is a header discount. It uses the decimals
        // of the draft's currency, or 2 when that currency row is missing.
        if (draft.Discount != 0 || draft.AfterTax != 0)
        {
            var companyDecimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                "SELECT decimals FROM currency WHERE code = @Code",
                new { Code = draft.Currency }, tx, cancellationToken: ct)) ?? 2;
            grand = await DocsApi.PayableTotalAsync(conn, tx, draftId, companyDecimals, ct);
        }

        // The room for advances is what AdvanceRoom leaves after stage knock-offs, floored at
        // zero. Example: a room of 300 with 120 taken by stages leaves 180; with 350 taken it
        // leaves 0.
        var picks = await PickAdvancesAsync(conn, tx, companyId, jobId, partyId, draft.Currency,
            Math.Max(JobMoneyQueries.AdvanceRoom(grand, draft.Tendered) - takenByStages, 0), ct);

        // With no picks, the key is removed rather than stored as an empty list.
        if (picks.Applied.Count == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET extra = COALESCE(extra, '{}'::jsonb) - 'advanceApplications' WHERE id = @DraftId",
                new { DraftId = draftId }, tx, cancellationToken: ct));
        }
        else
        {
            // Stored as an array of {docId, amount} objects, the same shape StoredPicks reads for
            // stages.
            var applicationList = new JsonArray();
            foreach (var pick in picks.Applied)
            {
                applicationList.Add(new JsonObject { ["docId"] = pick.DocId.ToString(), ["amount"] = JsonValue.Create(pick.Amount) });
            }

            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc SET extra = jsonb_set(COALESCE(extra, '{}'::jsonb), '{advanceApplications}', @List::jsonb)
                WHERE id = @DraftId
                """,
                new { DraftId = draftId, List = applicationList.ToJsonString() }, tx, cancellationToken: ct));
        }

        return (picks.Applied, picks.NotApplied);
    }

    /// <summary>
    /// Prefill the draft's stage knock-offs (<c>stageApplications</c>) from the job's billed stages, when the draft is
    /// for the job's own customer, or clear them when none apply.
    /// </summary>
    /// <returns>The stage picks and the amount they knock off the invoice.</returns>
    internal static async Task<(IReadOnlyList<JobAdvancePick> Applied, decimal Knocked)> PrefillStagesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid draftId, CancellationToken ct)
    {
        // Stays 0 unless stage picks are made; it is what PrefillAdvancesAsync later subtracts
        // from its room.
        var knock = 0m;
        var draft = await conn.QuerySingleOrDefaultAsync<DraftHeader>(new CommandDefinition(
            """
            SELECT garage_job_id AS JobId, party_id AS PartyId, btrim(currency) AS Currency, grand_total AS Grand,
                   doc_discount AS Discount, COALESCE(NULLIF(extra->>'discountAfterTax', ''), '0')::numeric AS AfterTax,
                   COALESCE((SELECT SUM(p.amount) FROM doc_payment p WHERE p.doc_id = doc.id AND NOT p.is_deleted), 0) AS Tendered
            FROM doc WHERE id = @DraftId AND company_id = @CompanyId AND doc_type = 'SI' AND status = 'DRAFT' AND NOT is_deleted
            """,
            new { DraftId = draftId, CompanyId = companyId }, tx, cancellationToken: ct));
        IReadOnlyList<JobAdvancePick> applied = [];
        // A draft that is not a live SI in DRAFT status returns nothing and writes nothing.
        if (draft == null)
        {
            return (applied, knock);
        }

        // Stages are picked only when the draft's party equals the job card's current party, read
        // fresh from the job row.
        if (draft.JobId is { } jobId && draft.PartyId is { } partyId
            && await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT party_id FROM doc WHERE id = @JobId", new { JobId = jobId }, tx, cancellationToken: ct)) == partyId)
        {
            var candidates = await GarageStageBilling.LoadCandidatesAsync(conn, tx, companyId, jobId, partyId, ct);

            if (candidates.Count > 0)
            {
                // This reads the decimals of the draft's currency, with 2 as the fallback; the
                // value is also used for the picks and knock-offs below.
                var companyDecimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                    "SELECT decimals FROM currency WHERE code = @Code",
                    new { Code = draft.Currency }, tx, cancellationToken: ct)) ?? 2;
                var grand = draft.Grand;
                if (draft.Discount != 0 || draft.AfterTax != 0)
                {
                    grand = await DocsApi.PayableTotalAsync(conn, tx, draftId, companyDecimals, ct);
                }

                var companyCurrency = (await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                    """
                    SELECT btrim(base_currency) FROM company WHERE id = @CompanyId
                    """,
                    new { CompanyId = companyId }, tx, cancellationToken: ct)) ?? "AED").Trim();

                // Stages get the full AdvanceRoom and are not reduced by anything else, which is
                // why they are picked before advances. Only the applied picks are kept.
                applied = JobAdvancePicker.Pick(candidates, draft.Currency, companyCurrency,
                    JobMoneyQueries.AdvanceRoom(grand, draft.Tendered), companyDecimals).Item1;
                var byId = candidates.ToDictionary(c => c.DocId);
                // Each pick's knock-off is worked out from its own candidate and summed, so the
                // total follows KnockOff's rounding per pick.
                foreach (var pick in applied)
                    knock += JobAdvancePicker.KnockOff(byId[pick.DocId], pick.Amount, companyDecimals);
            }
        }

        // The key is only removed when it is present and the draft is still DRAFT, so a draft
        // without stage picks is not rewritten.
        if (applied.Count == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET extra = COALESCE(extra, '{}'::jsonb) - 'stageApplications' WHERE id = @DraftId AND status = 'DRAFT' AND extra ? 'stageApplications'",
                new { DraftId = draftId }, tx, cancellationToken: ct));
            return (applied, knock);
        }

        var applicationList = new JsonArray();
        foreach (var pick in applied)
        {
            applicationList.Add(new JsonObject { ["docId"] = pick.DocId.ToString(), ["amount"] = JsonValue.Create(pick.Amount) });
        }

        // The status guard repeats the DRAFT check at write time, so a draft that left DRAFT
        // status is not changed.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE doc SET extra = jsonb_set(COALESCE(extra, '{}'::jsonb), '{stageApplications}', @List::jsonb)
            WHERE id = @DraftId AND status = 'DRAFT'
            """,
            new { DraftId = draftId, List = applicationList.ToJsonString() }, tx, cancellationToken: ct));
        return (applied, knock);
    }

    /// <summary>
    /// Re-picks a draft sales invoice's stage knock-offs on its own transaction under the job lock; when the stage picks
    /// changed and the draft is for the job's own customer, its advance knock-offs are re-picked too.
    /// </summary>
    internal static async Task RepickStagesAsync(NpgsqlDataSource db, Guid companyId, Guid draftId, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // Read without a transaction. InvoiceBilled says whether the job already has a submitted
        // or amended STI, and InDoc is the job card's party.
        var row = await conn.QuerySingleOrDefaultAsync<(Guid? JobId, Guid? PartyId, string? Stored, bool InvoiceBilled, Guid? InDoc)?>(
            new CommandDefinition(
                """
                SELECT d.garage_job_id, d.party_id, (d.extra->'stageApplications')::text,
                       EXISTS (SELECT 1 FROM doc s WHERE s.company_id = d.company_id AND s.garage_job_id = d.garage_job_id AND s.doc_type = 'STI'
                                 AND s.status IN ('SUBMITTED', 'AMENDED') AND NOT s.is_deleted),
                       (SELECT j.party_id FROM doc j WHERE j.id = d.garage_job_id)
                FROM doc d
                WHERE d.id = @Id AND d.company_id = @CompanyId AND d.doc_type = 'SI' AND d.status = 'DRAFT' AND NOT d.is_deleted
                """,
                new { Id = draftId, CompanyId = companyId }, cancellationToken: ct));
        // Nothing is done when the draft is gone, or when it holds no stage picks and the job has
        // no billed STI yet, since there is nothing to re-pick.
        if (row is not { } draft || (draft.Stored == null && !draft.InvoiceBilled))
        {
            return;
        }

        // A draft not linked to a job simply loses its stage picks; no lock or transaction is
        // needed for that.
        if (draft.JobId is not { } jobId)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET extra = extra - 'stageApplications' WHERE id = @Id AND status = 'DRAFT'",
                new { Id = draftId }, cancellationToken: ct));
            return;
        }

        // The job lock is taken inside the new transaction, so the re-pick cannot interleave with
        // a conversion of the same job.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        await GarageJobLock.LockAsync(conn, tx, jobId, ct);
        var (stages, knocked) = await PrefillStagesAsync(conn, tx, companyId, draftId, ct);
        // New picks become "docId:amount" joined by ";", with amounts in invariant culture and
        // trailing zeros dropped, so 150.50 and 150.5 compare equal. No picks gives null.
        var picked = stages.Count == 0
            ? null
            : string.Join(";", stages.Select(p => $"{p.DocId}:{p.Amount.ToString("0.##########", CultureInfo.InvariantCulture)}"));
        // Advances are re-picked only when the stage picks changed and the draft is for the job's
        // own customer, because the advance room depends on the stage knock-off.
        if (picked != StoredPicks(draft.Stored) && draft.PartyId is { } partyId && partyId == draft.InDoc)
        {
            await PrefillAdvancesAsync(conn, tx, companyId, draftId, ct, knocked);
        }

        // Committing here makes the stage write and any advance write land together; an exception
        // before this leaves neither.
        await tx.CommitAsync(ct);
    }

    /// <summary>The stored <c>stageApplications</c> list in the <c>docId:amount</c> form RepickStagesAsync compares against.</summary>
    private static string? StoredPicks(string? stored)
    {
        // A blank value, a non-array or an empty array all give null, matching the null that
        // RepickStagesAsync builds for no picks, so none before and none after counts as
        // unchanged.
        if (string.IsNullOrWhiteSpace(stored) || JsonNode.Parse(stored) is not JsonArray items || items.Count == 0)
        {
            return null;
        }

        // Each entry is turned into the same "docId:amount" text as the new picks, in stored
        // order, so an unchanged list gives an identical string.
        return string.Join(";", items.Select(item =>
        {
            var id = item?["docId"]?.GetValue<string>() ?? "";
            var amount = item?["amount"] is JsonValue value && value.TryGetValue<decimal>(out var number) ? number : 0m;
            return $"{(Guid.TryParse(id, out var guid) ? guid : Guid.Empty)}:{amount.ToString("0.##########", CultureInfo.InvariantCulture)}";
        }));
    }

    /// <summary>A money value, or null when the viewer may not see it.</summary>
    internal static decimal? Mask(decimal value, bool canSee) => canSee ? value : null;

    /// <summary>A date as ISO <c>yyyy-MM-dd</c> text.</summary>
    internal static string Iso(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
