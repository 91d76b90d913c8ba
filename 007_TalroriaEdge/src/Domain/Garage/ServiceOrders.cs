using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The service-order chain's doctype hooks: JC/AWV/purchase validation against the linked job,
/// JC side effects at post (job-center upsert), invoice effects on the job at post/cancel.
/// </summary>
public static class ServiceOrders
{
    /// <summary>
    /// Matches an amend suffix only at the very end of the number, such as "/A1" or "/A12". A
    /// similar segment in the middle of the number is left alone.
    /// </summary>
    private static readonly Regex AmendSuffix = new(@"/A\d+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The job's default operational centre code: JC no with an amend suffix peeled off
    /// (<c>JC2026/0012/A1</c> → <c>JC2026-0012</c>). Delimiter-agnostic by design.
    /// </summary>
    public static string JobCenterCodeFor(string docNo)
        => Normalize(AmendSuffix.Replace((docNo ?? "").Trim(), ""), keepTrailingDash: false);

    /// <summary>
    /// The key under which the job's operational centres are reserved:
    /// the JC numbering prefix + separator, normalized with its trailing dash kept.
    /// </summary>
    public static string ReservedPrefixFor(string prefix, string separator)
        => Normalize(prefix + separator, keepTrailingDash: true);

    /// <summary>
    /// Whether a job-centre code lies in the namespace reserved for job cards: it starts with the
    /// reserved prefix, and either the prefix ends in a dash or a digit follows the prefix.
    /// Returns false when the reserved prefix is empty.
    /// </summary>
    public static bool IsReservedJobCenterCode(string code, string reservedPrefix)
    {
        // An empty prefix would match every code, so it reserves nothing.
        if (reservedPrefix.Length == 0) return false;
        string normalized = Normalize(code ?? "", keepTrailingDash: true);
        if (!normalized.StartsWith(reservedPrefix, StringComparison.Ordinal)) return false;
        // With a prefix ending in a dash, everything after it is reserved. "JC-" reserves
        // "JC-ANY". Without one, only a following digit counts. With "JC", "JC2026-0012" is
        // reserved but "JCB-1" is not.
        return reservedPrefix.EndsWith('-')
            || (normalized.Length > reservedPrefix.Length
                && char.IsDigit(normalized[reservedPrefix.Length]));
    }

    /// <summary>The normalizer for centre keys: uppercased, anything but letters, digits and dashes
    /// becomes a dash, runs of dashes collapse to one, and the edge dashes are trimmed (only the
    /// leading ones when <paramref name="keepTrailingDash"/> is set).</summary>
    private static string Normalize(string value, bool keepTrailingDash)
    {
        // Uppercasing is culture-invariant, so the same input yields the same key on every server.
        char[] s = new string(value.Trim().ToUpperInvariant()
            .Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-')
            .ToArray()).ToCharArray();
        string collapsed = new(s);
        // One Replace pass cannot shrink every run, so the loop repeats until no double dash is
        // left. "A---B" becomes "A--B" and then "A-B".
        while (collapsed.Contains("--", StringComparison.Ordinal))
            collapsed = collapsed.Replace("--", "-", StringComparison.Ordinal);
        // The trailing dash is kept for prefixes so that "JC" + "/" becomes "JC-". That keeps the
        // dash-ending rule in IsReservedJobCenterCode working.
        return keepTrailingDash ? collapsed.TrimStart('-') : collapsed.Trim('-');
    }

    /// <summary>
    /// The code of the live job centre bound to the job, or null when there is none.
    /// </summary>
    public static Task<string?> JobCenterCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct)
        => conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT code FROM job_center\r\n" +
            "WHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted\r\n" +
            "LIMIT 1",
            new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));

    /// <summary>Post-side hook: a posting JC upserts its operational job centre (name = doc's
    /// vehicle/customer label); a posting SI marks its job invoiced.</summary>
    public static async Task AfterPostAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, string docType,
        string docNo, Guid userId, CancellationToken ct)
    {
        if (docType == "SI") { await MarkJobInvoicedAsync(conn, tx, companyId, docId, docNo, userId, ct); return; }
        if (docType != "JC") return;

        // The centre bound to this job keeps its code; an unbound job derives it from its JC no.
        var own = await conn.QuerySingleOrDefaultAsync<CenterRow>(new CommandDefinition(
            "SELECT id AS Id, code AS Code\r\n" +
            "FROM job_center\r\n" +
            "WHERE company_id = @CompanyId AND garage_job_id = @DocId\r\n" +
            "ORDER BY is_deleted, updated_at DESC\r\n" +
            "LIMIT 1\r\n" +
            "FOR UPDATE",
            new { CompanyId = companyId, DocId = docId }, tx, cancellationToken: ct));

        // A bound centre keeps its existing code even when an amend changed the JC number. Only an
        // unbound job derives a code.
        string code = own?.Code ?? JobCenterCodeFor(docNo);
        // The centre's name: vehicle plate and customer name, falling back to the code.
        string? name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT left(COALESCE(NULLIF(concat_ws(' · ',\r\n" +
            "         NULLIF(btrim(a.plate_display), ''),\r\n" +
            "         NULLIF(btrim(p.name), '')), ''), @Code), 200)\r\n" +
            "FROM doc d\r\n" +
            "LEFT JOIN garage_vehicle a ON a.id = d.garage_vehicle_id\r\n" +
            "LEFT JOIN party p ON p.id = d.party_id\r\n" +
            "WHERE d.id = @DocId",
            new { DocId = docId, Code = code }, tx, cancellationToken: ct)) ?? code;

        if (own is not null)
        {
            // Clearing is_deleted revives a recycled centre. is_active is not set here because
            // SyncJobCenterActiveAsync sets it below from the JC status.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE job_center SET name = @Name, is_deleted = false, updated_by = @UserId\r\n" +
                "WHERE id = @Id",
                new { Id = own.Id, Name = name, UserId = userId }, tx, cancellationToken: ct));
        }
        else
        {
            // A centre that already holds the code belongs to something else.
            Guid? taken = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM job_center WHERE company_id = @CompanyId AND code = @Code FOR UPDATE",
                new { CompanyId = companyId, Code = code }, tx, cancellationToken: ct));
            if (taken.HasValue)
                throw CodeTaken(code);

            try
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO job_center (company_id, code, name, parent_id, is_active, garage_job_id, updated_by)\r\n" +
                    "VALUES (@CompanyId, @Code, @Name, NULL, true, @DocId, @UserId)",
                    new { CompanyId = companyId, Code = code, Name = name, DocId = docId,
                        UserId = userId }, tx, cancellationToken: ct));
            }
            catch (PostgresException ex) when (ex.SqlState == "23505")
            {
                throw CodeTaken(code);
            }
        }

        // Posting places the job in its workflow (idempotent for an already placed job).
        await WorkflowEngine.EnsurePlacedAsync(conn, tx, companyId, docId, userId, ct);

        // Runs after the upsert so both the new and the revived centre end up active or inactive
        // according to the JC status.
        await SyncJobCenterActiveAsync(conn, tx, companyId, docId, userId, ct);

        // Runs on every post, so reposting with an unchanged odometer adds no second reading.
        await RecordIntakeReadingAsync(conn, tx, companyId, docId, docNo, userId, ct);

        await GarageEstimateService.EnsureQuoteRevisionAsync(conn, tx, companyId, docId, userId, ct);
    }

    /// <summary>
    /// Takes the job's invoice lock; refuses when the job is being updated by someone else.
    /// </summary>
    public static async Task<IAsyncDisposable> LockJobForInvoiceAsync(
        NpgsqlConnection conn, Guid docId, CancellationToken ct)
    {
        // The caller owns the returned locks and must dispose them. When busy, the method throws
        // without returning them.
        var (locks, busy) = await GarageJobLock.InvoiceLockAsync(conn, docId, ct);
        if (busy)
            throw new TalroriaPostingException("CONCURRENT_UPDATE",
                "This job is being updated by someone else. Try again in a moment.");
        return locks;
    }

    /// <summary>
    /// A posted invoice moves its job along: INTAKE/AWAITING_APPROVAL → APPROVED; when the job's
    /// flow status is Invoiced, on to INVOICED (through WORK_DONE when still IN_PROGRESS), and to
    /// DELIVERED when the job was already released. The job's author is stamped when it moved.
    /// </summary>
    private static async Task MarkJobInvoicedAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid siId, string siNo,
        Guid userId, CancellationToken ct)
    {
        var job = await conn.QuerySingleOrDefaultAsync<InvoicedJobRow>(new CommandDefinition(
            "SELECT j.id AS JobId, j.extra->>'flowStatus' AS FlowStatus, j.workflow_state AS State\r\n" +
            "FROM doc si\r\n" +
            "JOIN doc j ON j.id = si.garage_job_id AND j.company_id = si.company_id AND j.doc_type = 'JC' AND NOT j.is_deleted\r\n" +
            "WHERE si.id = @SiId AND si.company_id = @CompanyId",
            new { SiId = siId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (job is null) return;

        bool moved = false;
        // The approval runs first, so the INVOICED move below starts from the job's updated
        // position.
        if (job.State is "INTAKE" or "AWAITING_APPROVAL")
            moved = await WorkflowEngine.SystemPlaceAsync(
                conn, tx, companyId, job.JobId, job.State, "APPROVED",
                "Approved by invoice " + siNo, ct);

        if (job.FlowStatus == "Invoiced")
        {
            // A job still in progress is completed first, then invoiced.
            for (int step = 0; step < 2; step++)
            {
                var pos = await WorkflowEngine.PositionAsync(conn, tx, companyId, job.JobId, null, ct);
                var toInvoiced = pos.Moves.FirstOrDefault(m => m.ToStateCode == "INVOICED");
                if (toInvoiced is not null)
                {
                    // Uses |= so an approval that already moved the job still counts.
                    moved |= (await WorkflowEngine.ApplyAsync(
                        conn, tx, companyId, job.JobId, toInvoiced.TransitionId, null,
                        "Invoiced on " + siNo, ct, true)).Item1;
                    break;
                }
                // Only IN_PROGRESS is completed on the way. Other states are never forced toward
                // INVOICED.
                var toDone = pos.StateCode == "IN_PROGRESS"
                    ? pos.Moves.FirstOrDefault(m => m.ToStateCode == "WORK_DONE")
                    : null;
                if (toDone is null) break;
                var stepResult = await WorkflowEngine.ApplyAsync(
                    conn, tx, companyId, job.JobId, toDone.TransitionId, null,
                    "Work completed on invoice " + siNo, ct, true);
                // If completion did not apply, the loop stops rather than retrying the same step.
                if (!stepResult.Item1) break;
                moved = true;
            }
        }

        // Released before it was invoiced? Then it is delivered now.
        if (job.FlowStatus == "Invoiced")
        {
            // Any live release for the job counts, whatever its date. Delivery happens only if the
            // job now sits in INVOICED with a DELIVERED move available.
            var gatePass = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT gate_pass_no FROM garage_release\r\n" +
                "WHERE company_id = @CompanyId AND garage_job_id = @JobId AND kind = 'RELEASE' AND NOT is_deleted LIMIT 1",
                new { CompanyId = companyId, JobId = job.JobId }, tx, cancellationToken: ct));
            if (gatePass is not null)
            {
                var pos = await WorkflowEngine.PositionAsync(conn, tx, companyId, job.JobId, null, ct);
                var deliver = pos.StateCode == "INVOICED"
                    ? pos.Moves.FirstOrDefault(m => m.ToStateCode == "DELIVERED")
                    : null;
                if (deliver is not null)
                    moved |= (await WorkflowEngine.ApplyAsync(
                        conn, tx, companyId, job.JobId, deliver.TransitionId, null,
                        "Delivered — released earlier on " + gatePass, ct, true)).Item1;
            }
        }

        // Stamp the author, and only when something actually moved.
        if (moved)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET updated_by = @UserId WHERE id = @JobId AND company_id = @CompanyId",
                new { UserId = userId, JobId = job.JobId, CompanyId = companyId }, tx, cancellationToken: ct));
    }

    /// <summary>Cancel-side hook: when a cancelled invoice leaves its job in INVOICED while the
    /// job's flow status is no longer Invoiced, the job steps back to WORK_DONE and the author
    /// is stamped.</summary>
    public static async Task AfterCancelAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, string docType,
        string docNo, Guid userId, CancellationToken ct)
    {
        if (docType != "SI") return;
        // The result is a nullable tuple, so a missing or deleted job comes back as null rather
        // than a default tuple.
        var job = await conn.QuerySingleOrDefaultAsync<(Guid JobId, string State, string? FlowStatus)?>(new CommandDefinition(
            "SELECT j.id, j.workflow_state, j.extra->>'flowStatus'\r\n" +
            "FROM doc si\r\n" +
            "JOIN doc j ON j.id = si.garage_job_id AND j.company_id = si.company_id AND j.doc_type = 'JC' AND NOT j.is_deleted\r\n" +
            "WHERE si.id = @SiId AND si.company_id = @CompanyId",
            new { SiId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        // Steps back only when the job is in INVOICED and its flow status no longer says Invoiced.
        // A job already delivered stays where it is.
        if (job is not { } found || found.State != "INVOICED" || found.FlowStatus == "Invoiced") return;

        bool moved = await WorkflowEngine.SystemPlaceAsync(
            conn, tx, companyId, found.JobId,
            "INVOICED", "WORK_DONE",
            "Invoice " + docNo + " cancelled — back to Work Completed", ct);

        if (moved)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET updated_by = @UserId WHERE id = @JobId AND company_id = @CompanyId",
                new { UserId = userId, JobId = found.JobId, CompanyId = companyId }, tx, cancellationToken: ct));
    }

    private static TalroriaPostingException CodeTaken(string code) =>
        new("JOB_CENTER_CODE_TAKEN",
            "Job center code '" + code + "' already exists and does not belong to this job card. " +
            "Rename or remove it in Settings \u25B8 Job Centers (check the recycle bin), or change the " +
            "JC numbering in Settings \u25B8 Numbering, then submit again.");

    /// <summary>
    /// Intake receipt: the JC's odometerIn is recorded as the vehicle's IN reading with the note
    /// "Intake on {doc_no}". An unchanged reading is left alone; a changed one voids the previous
    /// IN reading and records the new one. A reading below the last one is recorded confirmed,
    /// with a note naming the last reading.
    /// </summary>
    private static async Task RecordIntakeReadingAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId,
        string docNo, Guid userId, CancellationToken ct)
    {
        var jc = await conn.QuerySingleAsync<IntakeRow>(new CommandDefinition(
            "SELECT garage_vehicle_id AS AssetId, extra->>'odometerIn' AS OdometerIn, extra->>'receivedAt' AS ReceivedAt\r\n" +
            "FROM doc WHERE id = @DocId",
            new { DocId = docId }, tx, cancellationToken: ct));
        // A JC without a vehicle, or with a blank or unreadable odometer, records nothing and does
        // not fail the post. NumberStyles.Number accepts thousands separators, so "12,345.5"
        // parses.
        if (jc.AssetId is not { } assetId ||
            !decimal.TryParse(jc.OdometerIn, NumberStyles.Number, CultureInfo.InvariantCulture, out var odometer))
            return;

        // The latest live IN reading of this JC.
        var existing = await conn.QuerySingleOrDefaultAsync<LiveReadingRow>(new CommandDefinition(
            "SELECT r.id AS Id, r.garage_vehicle_id AS AssetId, r.reading_value AS Value\r\n" +
            "FROM garage_vehicle_reading r\r\n" +
            "WHERE r.company_id = @CompanyId AND r.doc_id = @DocId AND r.phase = 'IN' AND " + GarageSql.LiveReading("r") + "\r\n" +
            "ORDER BY r.read_at DESC, r.row_version DESC\r\n" +
            "LIMIT 1",
            new { CompanyId = companyId, DocId = docId }, tx, cancellationToken: ct));
        // A changed vehicle counts as a change even with the same value. The old reading is voided
        // and the new one is recorded on the new vehicle.
        if (existing is not null && existing.Value == odometer && existing.AssetId == assetId)
            return;
        if (existing is not null)
            Ensure(await VehicleReadingStore.VoidAsync(conn, tx, companyId, userId, existing.Id,
                "Changed on " + docNo, ct));

        // A missing or unparsable receivedAt falls back to the current UTC time, so the reading
        // always has a timestamp.
        DateTimeOffset readAt = DateTimeOffset.TryParse(jc.ReceivedAt, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var parsed) ? parsed : DateTimeOffset.UtcNow;
        var write = new ReadingWrite(assetId, "ODO_KM", odometer, readAt,
            docId, "IN", "Intake on " + docNo, false, null, "");
        var outcome = await VehicleReadingStore.RecordAsync(conn, tx, companyId, userId, write, ct);
        // A reading lower than the vehicle's last one is not refused at intake. It is re-sent with
        // ConfirmBelowLast, and the note records the last value, for example "12,345.5".
        if (outcome.ErrorCode == "READING_BELOW_LAST")
        {
            // A missing LastValue is shown as "0".
            string lastText = outcome.LastValue.GetValueOrDefault().ToString("#,0.####", CultureInfo.InvariantCulture);
            outcome = await VehicleReadingStore.RecordAsync(conn, tx, companyId, userId, write with
            {
                Note = "Below last reading " + lastText + " — recorded at intake on " + docNo,
                ConfirmBelowLast = true
            }, ct);
        }
        // Any remaining write error throws and aborts the whole post.
        Ensure(outcome);
    }

    private static void Ensure(ReadingWriteOutcome outcome)
    {
        // Falls back to the error code when the store gives no message.
        if (outcome.ErrorCode is { } code)
            throw new TalroriaPostingException(code, outcome.ErrorMessage ?? code);
    }

    /// <summary>The job's centre is active exactly while its job card is submitted or amended.</summary>
    public static Task SyncJobCenterActiveAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId,
        Guid? userId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            "UPDATE job_center jc\r\n" +
            "SET is_active = v.active, updated_by = @UserId\r\n" +
            "FROM (SELECT d.id, (d.status IN ('SUBMITTED','AMENDED')) AS active\r\n" +
            "      FROM doc d\r\n" +
            "      WHERE d.id = @DocId AND d.company_id = @CompanyId AND d.doc_type = 'JC') v\r\n" +
            "WHERE jc.garage_job_id = v.id AND NOT jc.is_deleted AND jc.is_active IS DISTINCT FROM v.active",
            new { DocId = docId, CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));

    /// <summary>
    /// Submit-side check of the job a document is linked to: a JC must be editable; a purchase
    /// (PI) or material issue (ADJ) needs an open job; an AWV needs an open, not closed, editable
    /// job card with the same customer, vehicle and currency.
    /// </summary>
    public static async Task ValidateLinkedJobAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, string docType,
        CancellationToken ct)
    {
        if (docType == "JC")
        {
            // A JC only needs its own edit lock check. Its customer and vehicle are not compared
            // with anything.
            await GarageJobEditLock.EnsureEditableAsync(conn, tx, companyId, docId, ct);
            return;
        }
        if (docType is "PI" or "ADJ")
        {
            // The materials flag adds the closed-job and edit-lock checks that a plain purchase
            // skips.
            await ValidatePurchaseJobAsync(conn, tx, companyId, docId, ct, materials: docType == "ADJ");
            return;
        }
        // Any other doc type passes without checks.
        if (docType != "AWV") return;

        var awv = await conn.QuerySingleAsync<AwvRow>(new CommandDefinition(
            "SELECT garage_job_id AS JobId, party_id AS PartyId, garage_vehicle_id AS AssetId, currency AS Currency\r\n" +
            "FROM doc WHERE id = @Id AND company_id = @CompanyId",
            new { Id = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        // An AWV with no job and an AWV pointing at an unknown or deleted JC get the same error.
        JobState? job = awv.JobId.HasValue
            ? await LoadJobStateAsync(conn, tx, companyId, awv.JobId.Value, ct)
            : null;
        if (job is null)
            throw new TalroriaPostingException("JOB_NOT_OPEN",
                "serviceOrderId must reference a job card (JC) in this company.");
        if (job.Status is not ("SUBMITTED" or "AMENDED"))
            throw new TalroriaPostingException("JOB_NOT_OPEN",
                $"Job card {job.DocNo} is {job.Status}; additional work can only be added to a submitted job card.");
        if (job.WorkflowTerminal)
            throw new TalroriaPostingException("JOB_CLOSED",
                $"Job card {job.DocNo} is {job.WorkflowStateName ?? job.WorkflowState}; additional work cannot be added to a closed job.");

        // JobId is known to be set here, because a non-null job could only have been loaded from
        // it.
        await GarageJobEditLock.EnsureEditableAsync(conn, tx, companyId, awv.JobId.Value, ct);

        // Both sides are nullable, so two missing customers count as matching. A code of "none"
        // shows that the job card has no customer.
        if (awv.PartyId != job.PartyId)
        {
            string? partyCode = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT code FROM party WHERE id = @Id",
                new { Id = job.PartyId }, tx, cancellationToken: ct));
            throw new TalroriaPostingException("VALIDATION",
                "An AWV's customer must be the job card's customer (" + (partyCode ?? "none") + ").");
        }
        // A missing vehicle on only one side fails. The message gives the job's vehicle id so a
        // client can resend it.
        if (awv.AssetId != job.AssetId)
            throw new TalroriaPostingException("VALIDATION",
                $"An AWV's vehicle is the job card's vehicle; omit assetId or send {job.AssetId}.");
        // Currency codes are compared ignoring case, so "usd" matches "USD".
        if (!string.Equals(awv.Currency, job.Currency, StringComparison.OrdinalIgnoreCase))
            throw new TalroriaPostingException("VALIDATION",
                "An AWV's currency must be the job card's currency (" + job.Currency + ").");
    }

    private static async Task ValidatePurchaseJobAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, CancellationToken ct,
        bool materials = false)
    {
        Guid? linkedJob = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT garage_job_id FROM doc WHERE id = @Id AND company_id = @CompanyId",
            new { Id = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        // A purchase or issue linked to no job passes.
        if (linkedJob is not { } jobId) return;

        var job = await LoadJobStateAsync(conn, tx, companyId, jobId, ct);
        // A missing, deleted or unsubmitted JC is reported as cancelled in both messages.
        if (job is null || job.Status is not ("SUBMITTED" or "AMENDED"))
            throw new TalroriaPostingException("JOB_NOT_OPEN", materials
                ? "This job card was cancelled, so materials cannot be issued to it."
                : "This job card was cancelled. Remove this purchase from the job, or buy without a job.");
        // Only material issues are refused on a terminal job. A purchase may still post against a
        // finished job, unless its workflow state is CANCELLED.
        if (materials && job.WorkflowTerminal)
            throw new TalroriaPostingException("JOB_CLOSED",
                $"Job {job.DocNo} is {job.WorkflowStateName ?? job.WorkflowState}, so materials cannot be issued to it.");
        // This compares the state code itself, so it applies even when the workflow has no state
        // definition marking it terminal.
        if (string.Equals(job.WorkflowState, "CANCELLED", StringComparison.Ordinal))
            throw new TalroriaPostingException("JOB_CLOSED",
                "Job " + job.DocNo + " was cancelled. Remove this purchase from the job, or buy without a job.");
        if (materials)
            await GarageJobEditLock.EnsureEditableAsync(conn, tx, companyId, jobId, ct);
    }

    /// <summary>A job card cannot be cancelled while submitted or amended documents are linked to it.</summary>
    public static async Task EnsureNoLiveLinkedDocsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, string docType,
        string docNo, CancellationToken ct)
    {
        // Only JC cancellation is guarded. Other doc types return at once.
        if (docType != "JC") return;
        var children = (await conn.QueryAsync<LinkedDocRow>(new CommandDefinition(
            "SELECT doc_no AS DocNo, doc_type AS DocType, status AS Status\r\n" +
            "FROM doc\r\n" +
            "WHERE company_id = @CompanyId AND garage_job_id = @DocId\r\n" +
            "  AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted\r\n" +
            "ORDER BY doc_date, doc_no",
            new { CompanyId = companyId, DocId = docId }, tx, cancellationToken: ct))).AsList();
        // Deleted, draft and cancelled children do not block the cancellation.
        if (children.Count == 0) return;

        string list = string.Join(", ",
            children.Select(c => c.DocNo + " (" + PostingEngine.TitleStatus(c.Status) + ")"));
        // With a single child, the hint names its document type. With several, the hint stays
        // generic.
        string hint = children.Count == 1
            ? "Cancel the " + PostingEngine.DocNoun(children[0].DocType) + " first."
            : "Cancel child documents first.";
        throw new TalroriaPostingException("CHAIN_CHILDREN", $"{docNo} has {list}. {hint}");
    }

    /// <summary>The job card's state with its workflow state, share-locked; null when there is no such job card.</summary>
    public static Task<JobState?> LoadJobStateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<JobState?>(new CommandDefinition(
            "SELECT d.id AS Id, d.doc_no AS DocNo, d.status AS Status, d.party_id AS PartyId,\r\n" +
            "       d.garage_vehicle_id AS AssetId, d.salesman_id AS SalesmanId, d.branch_id AS BranchId,\r\n" +
            "       d.currency AS Currency, d.fx_rate AS FxRate,\r\n" +
            "       d.workflow_state AS WorkflowState, ws.name AS WorkflowStateName,\r\n" +
            "       COALESCE(ws.is_terminal, false) AS WorkflowTerminal\r\n" +
            "FROM doc d\r\n" +
            "LEFT JOIN workflow_definition wd ON wd.company_id = d.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted\r\n" +
            "LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = d.workflow_state AND NOT ws.is_deleted\r\n" +
            "WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted\r\n" +
            "FOR SHARE OF d",
            new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));

    private sealed class CenterRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
    }

    private sealed class IntakeRow
    {
        public Guid? AssetId { get; set; }
        public string? OdometerIn { get; set; }
        public string? ReceivedAt { get; set; }
    }

    private sealed class LiveReadingRow
    {
        public Guid Id { get; set; }
        public Guid AssetId { get; set; }
        public decimal Value { get; set; }
    }

    private sealed class InvoicedJobRow
    {
        public Guid JobId { get; set; }
        public string? FlowStatus { get; set; }
        public string? State { get; set; }
    }

    private sealed class AwvRow
    {
        public Guid? JobId { get; set; }
        public Guid? PartyId { get; set; }
        public Guid? AssetId { get; set; }
        public string Currency { get; set; } = "";
    }

    private sealed class LinkedDocRow
    {
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
    }
}
