using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Estimate first: the customer answers an estimate before the job card is submitted. There is one estimate
/// per job card. Approving it, whole or line by line, submits the job card in the same transaction, and a
/// decline records why.
///
/// Approve and decline carry an <c>idempotencyKey</c>, so a retry returns the recorded answer and never a
/// second decision.
/// </summary>
public static partial class GarageEstimateFirstApi
{
    static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    const int MaxReason = 500;
    const int MaxLpoNo = 100;

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/estimate-first-settings", GetSettingsAsync);
        api.MapPut("/garage/estimate-first-settings", PutSettingsAsync);
        api.MapGet("/garage/estimate-first/open", OpenListAsync);
        api.MapGet("/garage/estimate-first/summary", SummaryAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/estimate-first", CreateAsync);
        api.MapGet("/garage/jobs/{jobId:guid}/estimate-first", GetAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/estimate-first/approve", ApproveAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/estimate-first/decline", DeclineAsync);
        api.MapGet("/garage/jobs/{jobId:guid}/estimate-first/print", PrintAsync);
    }

    /// <summary>The company switch. Both verbs sit behind <see cref="GarageAccess.Gate"/>.</summary>
    public static async Task<IResult> GetSettingsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } refusal) return refusal;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var on = await GarageEstimateFirst.IsEnabledAsync(conn, null, companyId, ct);
        return Results.Ok(new EstimateFirstSettingsDto(on));
    }

    public static async Task<IResult> PutSettingsAsync(
        EstimateFirstSettingsDto req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } refusal) return refusal;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await GarageEstimateFirst.SetEnabledAsync(conn, null, companyId, userId, req?.Enabled ?? false, ct);
        var now = await GarageEstimateFirst.IsEnabledAsync(conn, null, companyId, ct);
        return Results.Ok(new EstimateFirstSettingsDto(now));
    }

    const string OpenSql = @"
SELECT d.id AS JobId, e.est_no AS EstNo, v.plate_display AS Plate, p.name AS Customer, d.grand_total AS Total,
       d.extra->>'receivedAt' AS ReceivedAt, d.doc_date::text AS DocDate,
       GREATEST(talroria_local_today(@CompanyId) - d.doc_date, 0)::int AS AgeDays, d.branch_id AS BranchId
FROM garage_job_estimate e
JOIN doc d ON d.id = e.garage_job_id AND d.company_id = e.company_id AND d.status = 'DRAFT' AND NOT d.is_deleted
LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id
LEFT JOIN party p ON p.id = d.party_id
WHERE e.company_id = @CompanyId AND e.status = 'OPEN' AND NOT e.is_deleted
  AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
ORDER BY d.doc_date, e.est_no
LIMIT 500";

    sealed class OpenRow
    {
        public Guid JobId { get; set; }
        public string EstNo { get; set; } = "";
        public string? Plate { get; set; }
        public string? Customer { get; set; }
        public decimal Total { get; set; }
        public string? ReceivedAt { get; set; }
        public string DocDate { get; set; } = "";
        public int AgeDays { get; set; }
        public Guid? BranchId { get; set; }
    }

    /// <summary>The holding area. Estimates awaiting the customer, oldest first, capped at 500.</summary>
    public static async Task<IResult> OpenListAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } refusal) return refusal;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        var canSee = GarageAccess.CanSeePrices(user);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<OpenRow>(new CommandDefinition(OpenSql, new { CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowed }, cancellationToken: ct));
        return Results.Ok(rows.Select(r => new OpenEstimateRowDto(
            r.JobId, r.EstNo, r.Plate ?? "", r.Customer ?? "", canSee ? r.Total : null, r.ReceivedAt ?? r.DocDate, r.AgeDays, r.BranchId)).ToList());
    }

    const string SummarySql = @"
SELECT count(*) FILTER (WHERE e.status = 'OPEN' AND d.status = 'DRAFT')::int AS Open,
       COALESCE(sum(d.grand_total) FILTER (WHERE e.status = 'OPEN' AND d.status = 'DRAFT'), 0) AS OpenTotal,
       COALESCE(max(GREATEST(talroria_local_today(@CompanyId) - d.doc_date, 0)) FILTER (WHERE e.status = 'OPEN' AND d.status = 'DRAFT'), 0)::int AS OldestAgeDays,
       count(*) FILTER (WHERE e.status = 'APPROVED' AND d.doc_date >= talroria_local_today(@CompanyId) - @Days)::int AS Approved,
       count(*) FILTER (WHERE e.status = 'DECLINED' AND d.doc_date >= talroria_local_today(@CompanyId) - @Days)::int AS Declined
FROM garage_job_estimate e
JOIN doc d ON d.id = e.garage_job_id AND d.company_id = e.company_id AND NOT d.is_deleted
WHERE e.company_id = @CompanyId AND NOT e.is_deleted AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))";

    /// <summary>The screen's header: how many are waiting, how much they are worth, how long the oldest has
    /// waited, and the approve rate over the window.</summary>
    public static async Task<IResult> SummaryAsync(
        int? days, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } refusal) return refusal;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);
        var window = Math.Clamp(days ?? 90, 1, 3660);
        await using var conn = await db.OpenConnectionAsync(ct);
        var r = await conn.QuerySingleAsync<(int Open, decimal OpenTotal, int OldestAgeDays, int Approved, int Declined)>(
            new CommandDefinition(SummarySql, new { CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowed, Days = window }, cancellationToken: ct));

        var decided = r.Approved + r.Declined;
        return Results.Ok(new EstimateFirstSummaryDto(
            r.Open,
            GarageAccess.CanSeePrices(user) ? r.OpenTotal : null,
            r.OldestAgeDays,
            r.Approved,
            r.Declined,
            decided == 0 ? null : Math.Round(100m * r.Approved / decided, 1, MidpointRounding.AwayFromZero)));
    }

    public static async Task<IResult> CreateAsync(
        Guid jobId, CreateEstimateRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, DocNumbering numbering, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } refusal) return refusal;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            await GarageJobLock.LockAsync(conn, tx, jobId, ct);
            var (job, missing) = await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, jobId, user, true, ct);
            if (missing is not null) return missing;

            // An existing estimate is the answer
            var existing = await GarageEstimateFirst.ForJobAsync(conn, tx, jobId, ct);
            if (existing is not null)
                return Results.Ok(await DtoAsync(conn, tx, existing, user, ct));

            if (job.Status != "DRAFT")
                return ApiErrors.Conflict("JOB_NOT_DRAFT", $"Job card {job.DocNo} is already {job.Status.ToLowerInvariant()}; it needs no estimate number.");
            if (!await GarageEstimateFirst.IsEnabledAsync(conn, tx, companyId, ct))
                return ApiErrors.Conflict("ESTIMATE_FIRST_OFF", "Estimate first is off. Turn it on in Settings > Workshop, or submit the job card.");

            // A job made from a quotation needs no estimate: the quotation is its estimate.
            if (await FromQuoteAsync(conn, tx, jobId, ct))
                return ApiErrors.Conflict("QUOTE_JOB", "This job card was made from a quotation: the quotation is its estimate. Submit the job card.");

            // One open estimate per vehicle. Lock the car, so two job cards for one car cannot both draft an
            // estimate at once.
            await conn.ExecuteAsync(new CommandDefinition(
                @"SELECT pg_advisory_xact_lock(hashtextextended('talroria-garage-est-vehicle:' || d.garage_vehicle_id::text, 0))
FROM doc d WHERE d.id = @JobId AND d.garage_vehicle_id IS NOT NULL",
                new { JobId = jobId }, tx, cancellationToken: ct));
            var openOnCar = await OtherOpenEstimateAsync(conn, tx, companyId, jobId, ct);
            if (openOnCar is not null)
                return ApiErrors.Conflict("VEHICLE_HAS_OPEN_ESTIMATE", $"This car already has estimate {openOnCar} waiting for the customer. Open it, or decline it first.");

            var (row, _) = await GarageEstimateFirst.CreateAsync(conn, tx, numbering, companyId, job.BranchId, jobId, userId, ct);

            await tx.CommitAsync(ct);
            return Results.Created($"/api/v1/garage/jobs/{jobId}/estimate-first", await DtoAsync(conn, null, row, user, ct));
        }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
    }

    /// <summary>True when the job card was made from a quotation: its reference document, or one of its
    /// source links, is a quotation (SQ).</summary>
    internal static Task<bool> FromQuoteAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid jobId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            @"SELECT EXISTS (SELECT 1 FROM doc j LEFT JOIN doc q ON q.id = j.ref_doc_id
               WHERE j.id = @JobId AND (q.doc_type = 'SQ'
                  OR EXISTS (SELECT 1 FROM doc_source_link sl JOIN doc sq ON sq.id = sl.source_doc_id AND sq.doc_type = 'SQ'
                             WHERE sl.doc_id = j.id AND NOT sl.is_deleted)))",
            new { JobId = jobId }, tx, cancellationToken: ct));

    /// <summary>Another OPEN estimate on this job card's vehicle, or null. The caller holds the car's lock, so the
    /// check and the insert cannot interleave with a second estimate for the same car.</summary>
    static Task<string?> OtherOpenEstimateAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT e.est_no FROM doc j
JOIN doc o ON o.company_id = j.company_id AND o.garage_vehicle_id = j.garage_vehicle_id AND o.id <> j.id
          AND o.doc_type = 'JC' AND o.status = 'DRAFT' AND NOT o.is_deleted
JOIN garage_job_estimate e ON e.garage_job_id = o.id AND e.status = 'OPEN' AND NOT e.is_deleted
WHERE j.id = @JobId AND j.company_id = @CompanyId AND j.garage_vehicle_id IS NOT NULL
ORDER BY e.est_no LIMIT 1",
            new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));

    public static async Task<IResult> GetAsync(
        Guid jobId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } refusal) return refusal;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (_, missing) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (missing is not null) return missing;
        var row = await GarageEstimateFirst.ForJobAsync(conn, null, jobId, ct);
        if (row is null) return ApiErrors.NotFound("This job card has no estimate.");
        return Results.Ok(await DtoAsync(conn, null, row, user, ct));
    }

    /// <summary>The job card's estimate for the hub, with the total hidden when the caller may not see
    /// prices.</summary>
    internal static async Task<EstimateFirstDto?> ForHubAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid jobId, bool canSeePrices, CancellationToken ct)
    {
        var row = await GarageEstimateFirst.ForJobAsync(conn, tx, jobId, ct);
        if (row is null) return null;
        var dto = await DtoAsync(conn, tx, row, null, ct);
        return canSeePrices ? dto : dto with { Total = null };
    }

    static async Task<EstimateFirstDto> DtoAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, GarageEstimateFirst.Row r, TalroriaUser? user, CancellationToken ct)
    {
        // (total, received, issued) — one header row
        var (total, received, issued) = await conn.QuerySingleAsync<(decimal Total, string? ReceivedAt, string DocDate)>(new CommandDefinition(
            "SELECT grand_total AS Total, extra->>'receivedAt' AS ReceivedAt, doc_date::text AS DocDate FROM doc WHERE id = @JobId",
            new { JobId = r.JobId }, tx, cancellationToken: ct));

        return new EstimateFirstDto(
            r.Id, r.JobId, r.EstNo, r.Status, r.ApprovedJobNo, r.LpoNo, r.LpoDate, r.DecidedAt is { } decided ? GarageAccess.Iso(decided) : null, r.DecidedByName, r.DeclineReason, r.RowVersion,
            r.ApproverName, r.Channel, GarageAccess.CanSeePrices(user) ? total : null, received ?? issued);
    }

    // ---------------------------------------------------------------- the decision

    sealed record ApproveOutcome(ApproveEstimateResult Result, bool Replay);
    sealed class ApproveRefusal(IResult result) : Exception { public IResult Result { get; } = result; }

    /// <summary>The customer's yes: records the approval, submits the job card and moves it on the job board
    /// (<see cref="ApproveCoreAsync"/>); the same key with the same request answers the recorded result again.
    /// Written from the route map, after <see cref="DeclineAsync"/>.</summary>
    public static async Task<IResult> ApproveAsync(
        Guid jobId, ApproveEstimateRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } refusal) return refusal;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);

        var key = (req?.IdempotencyKey ?? "").Trim();
        if (!GarageEstimatesApi.IdempotencyKeyPattern.IsMatch(key)) return IdempotencyKeyInvalid();
        var payloadHash = GarageEstimatesApi.PayloadHash("estimate-first/approve", jobId, req! with { IdempotencyKey = "" });
        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            var outcome = await ApproveCoreAsync(db, conn, tx, posting, companyId, userId, user, jobId, req!, key, payloadHash, ct);
            if (!outcome.Replay) await tx.CommitAsync(ct);
            return Results.Ok(outcome.Result);
        }
        catch (ApproveRefusal r) { return r.Result; }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
        catch (PostgresException ex) when (ex.SqlState == "23505" && ex.ConstraintName == "ux_garage_job_estimate_key")
        { return IdempotencyKeyReused(); }
        catch (PostgresException ex) when (ex.SqlState == "40P01") { return GarageEstimatesApi.ConcurrentUpdate(); }
    }

    /// <summary>True when the job card still has an open estimate.</summary>
    static async Task<bool> StillOpenAsync(NpgsqlDataSource db, Guid jobId, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await GarageEstimateFirst.OpenEstimateForAsync(conn, null, jobId, ct);
        return row is not null;
    }

    static async Task<ApproveOutcome> ApproveCoreAsync(
        NpgsqlDataSource db, NpgsqlConnection conn, NpgsqlTransaction tx, IPostingEngine posting,
        Guid companyId, Guid userId, TalroriaUser? user, Guid jobId, ApproveEstimateRequest req, string key, string payloadHash, CancellationToken ct)
    {
        await GarageJobLock.LockAsync(conn, tx, jobId, ct);
        var (job, missing) = await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, jobId, user, true, ct);
        if (missing is not null) throw new ApproveRefusal(missing);
        var est = await GarageEstimateFirst.ForJobAsync(conn, tx, jobId, ct, forUpdate: true)
                  ?? throw new ApproveRefusal(ApiErrors.NotFound("This job card has no estimate."));

        // The same key AND the same request is a retry — the recorded answer, nothing new.
        if (est.IdempotencyKey is not null && string.Equals(est.IdempotencyKey, key, StringComparison.Ordinal))
        {
            if (!string.Equals(est.PayloadHash, payloadHash, StringComparison.Ordinal) || est.Result is null)
                throw new ApproveRefusal(IdempotencyKeyReused());
            var recorded = JsonSerializer.Deserialize<ApproveEstimateResult>(est.Result, WebJson)
                           ?? throw new ApproveRefusal(IdempotencyKeyReused());
            return new ApproveOutcome(recorded, Replay: true);
        }
        var keyTaken = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_job_estimate WHERE company_id = @CompanyId AND idempotency_key = @Key AND id <> @Id)",
            new { CompanyId = companyId, Key = key, Id = est.Id }, tx, cancellationToken: ct));
        if (keyTaken) throw new ApproveRefusal(IdempotencyKeyReused());

        if (est.Status != "OPEN" || job.Status != "DRAFT") throw new ApproveRefusal(Decided());
        if (req!.RowVersion != est.RowVersion)
            throw new ApproveRefusal(ApiErrors.Conflict("ROW_VERSION_CONFLICT", $"Estimate {est.EstNo} was changed by someone else. Reload it and try again."));
        if (req.JobRowVersion != job.RowVersion)
            throw new ApproveRefusal(ApiErrors.Conflict("ROW_VERSION_CONFLICT", $"Estimate {est.EstNo} was changed by someone else. Reload it and try again."));

        var approverName = NullIfBlank(req.ApproverName);
        var channel = NullIfBlank(req.Channel)?.ToUpperInvariant();
        if (approverName is null || channel is null)
            throw new ApproveRefusal(GarageErrors.Validation("APPROVER_REQUIRED", "approverName and channel are required to record an approval."));
        if (GarageEstimatesApi.ValidateChannel(channel, req.EvidenceAttachmentId) is { } channelProblem) throw new ApproveRefusal(channelProblem);
        if (await GarageEstimatesApi.ValidateAttachmentAsync(conn, tx, jobId, req.EvidenceAttachmentId, ct) is { } evidenceProblem)
            throw new ApproveRefusal(evidenceProblem);

        var (decidedAt, decidedAtProblem) = GarageEstimatesApi.ParseDecidedAt(req.DecidedAt, job.DocDate);
        if (decidedAtProblem is not null) throw new ApproveRefusal(decidedAtProblem);

        // The LPO number and date, both optional
        var lpoNo = NullIfBlank(req.LpoNo);
        if (lpoNo is not null && lpoNo.Length > MaxLpoNo)
            throw new ApproveRefusal(GarageErrors.Validation("LPO_NO_TOO_LONG", $"The LPO number is {MaxLpoNo} characters at most."));
        DateOnly? lpoDate = null;
        if (NullIfBlank(req.LpoDate) is { } lpoDateRaw)
        {
            if (!DateOnly.TryParseExact(lpoDateRaw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
                throw new ApproveRefusal(GarageErrors.Validation("LPO_DATE_INVALID", "The LPO date must be a date (yyyy-MM-dd)."));
            lpoDate = parsed;
        }

        // ---- The scope: the whole estimate, or line by line. ----
        var scope = (req.Scope ?? "").Trim().ToUpperInvariant();
        if (scope is not ("WHOLE" or "LINES"))
            throw new ApproveRefusal(GarageErrors.Validation("SCOPE_INVALID", "scope must be WHOLE or LINES."));
        var whole = scope == "WHOLE";

        var drafted = (await ServiceApprovalReader.LoadAsync(conn, tx, companyId, jobId, ct))
            .Where(s => s.IsJobCardLine).ToList();
        if (drafted.Count == 0)
            throw new ApproveRefusal(GarageErrors.Validation("NOTHING_TO_APPROVE", "This estimate has no lines. Add the work first."));

        var decisionOf = new Dictionary<Guid, string>();
        if (whole)
        {
            foreach (var s in drafted) decisionOf[s.Line.DocLineId] = "APPROVED";
        }
        else
        {
            foreach (var d in req.Lines ?? [])
            {
                var dec = (d.Decision ?? "").Trim().ToUpperInvariant();
                if (dec is not ("APPROVED" or "DECLINED"))
                    throw new ApproveRefusal(GarageErrors.Validation("DECISION_INVALID", "Each line is APPROVED or DECLINED."));
                if (drafted.All(s => s.Line.DocLineId != d.DocLineId))
                    throw new ApproveRefusal(GarageErrors.Validation("LINE_NOT_FOUND", "A line of the answer is not a line of this estimate. Reload it."));
                if (!decisionOf.TryAdd(d.DocLineId, dec))
                    throw new ApproveRefusal(GarageErrors.Validation("DUPLICATE_LINE", "A line is answered twice."));
            }
            if (drafted.Any(s => !decisionOf.ContainsKey(s.Line.DocLineId)))
                throw new ApproveRefusal(GarageErrors.Validation("LINES_INCOMPLETE", "Approve or decline every line of the estimate."));
        }

        var approvedCount = decisionOf.Values.Count(v => v == "APPROVED");
        if (approvedCount == 0)
            throw new ApproveRefusal(GarageErrors.Validation("NOTHING_APPROVED", "Approve at least one line, or use Decline estimate."));

        // ---- The answer is recorded before the job card is submitted.
        await conn.ExecuteAsync(new CommandDefinition(@"UPDATE doc SET lpo_no = COALESCE(@LpoNo, lpo_no), lpo_date = COALESCE(@LpoDate::date, lpo_date), updated_by = @UserId
WHERE id = @JobId AND company_id = @CompanyId",
            new { LpoNo = lpoNo, LpoDate = lpoDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), UserId = userId, JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));

        await conn.ExecuteAsync(new CommandDefinition(@"UPDATE garage_job_estimate
SET status = 'APPROVED', decided_at = @DecidedAt, decided_by = @UserId, approver_name = @ApproverName,
    approver_phone = @ApproverPhone, channel = @Channel, evidence_attachment_id = @EvidenceId,
    lpo_no = COALESCE(@LpoNo, lpo_no), lpo_date = COALESCE(@LpoDate::date, lpo_date),
    idempotency_key = @Key, payload_hash = @PayloadHash, updated_by = @UserId
WHERE id = @Id",
            new { DecidedAt = decidedAt.UtcDateTime, UserId = userId, ApproverName = approverName, ApproverPhone = NullIfBlank(req.ApproverPhone), Channel = channel,
                  EvidenceId = req.EvidenceAttachmentId, LpoNo = lpoNo, LpoDate = lpoDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                  Key = key, PayloadHash = payloadHash, Id = est.Id }, tx, cancellationToken: ct));

        // Every line is issued and decided — the lines not approved too.
        var submit = await posting.SubmitAsync(conn, tx, jobId, userId, ct);
        var jobNo = submit.DocNo!;
        var issued = await GarageEstimateService.IssueRevisionAsync(conn, tx, companyId, jobId, userId, "ISSUED", null, null, null, null, ct);

        // The job card's lines, read again after the submit.
        var states = (await ServiceApprovalReader.LoadAsync(conn, tx, companyId, jobId, ct))
            .Where(s => s.IsJobCardLine).ToList();
        var note = GarageApprovalProof.CleanNote(NullIfBlank(req.Note));

        var forApproved = states.Where(s => decisionOf.TryGetValue(s.Line.DocLineId, out var dec) && dec == "APPROVED").ToList();
        var proof = await GarageApprovalProof.CheckAsync(db, conn, tx, companyId, jobId, channel, forApproved, req.Proof, req.EvidenceAttachmentId, ct);
        if (proof.Error is not null) throw new ApproveRefusal(proof.Error);

        var rows = new List<DecisionInsert>();
        foreach (var s in states)
        {
            var decision = decisionOf.TryGetValue(s.Line.DocLineId, out var k) ? k : "DECLINED";
            var approved = decision == "APPROVED";
            rows.Add(GarageEstimateService.Snapshot(s, issued.RevisionId, decision,
                whole ? "WHOLE_JOB" : "LINE", job.Currency, approverName, NullIfBlank(req.ApproverPhone), channel,
                approved ? (proof.EvidenceAttachmentId ?? req.EvidenceAttachmentId) : req.EvidenceAttachmentId,
                null,
                approved ? GarageApprovalProof.WithTag(note, proof.Tag) : (note ?? ""), decidedAt));
        }
        await GarageEstimateService.RecordDecisionsAsync(conn, tx, companyId, jobId, userId, Guid.NewGuid(), rows, null, payloadHash, ct);

        var (boardMoved, boardWarning) = await GarageEstimatesApi.MaybeMoveToApprovedAsync(conn, tx, companyId, jobId, user, note ?? $"Estimate {est.EstNo} approved", ct);

        var result = new ApproveEstimateResult(jobId, est.EstNo, BaseNo(jobNo), approvedCount, rows.Count - approvedCount, boardMoved, boardWarning);

        await conn.ExecuteAsync(new CommandDefinition(@"UPDATE garage_job_estimate SET approved_job_no = @JobNo, result = @Result::jsonb, updated_by = @UserId WHERE id = @Id",
            new { JobNo = result.JobNo, Result = JsonSerializer.Serialize(result, WebJson), UserId = userId, Id = est.Id }, tx, cancellationToken: ct));

        return new ApproveOutcome(result, Replay: false);
    }

    // ---------------------------------------------------------------- decline

    public static async Task<IResult> DeclineAsync(
        Guid jobId, DeclineEstimateRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } refusal) return refusal;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);

        var key = (req?.IdempotencyKey ?? "").Trim();
        if (!GarageEstimatesApi.IdempotencyKeyPattern.IsMatch(key)) return IdempotencyKeyInvalid();
        var reason = NullIfBlank(req!.Reason);
        if (reason is null) return GarageErrors.Validation("REASON_REQUIRED", "Say why the customer declined the estimate.");
        if (reason.Length > MaxReason) return GarageErrors.Validation("REASON_TOO_LONG", $"The reason is {MaxReason} characters at most.");
        var payloadHash = GarageEstimatesApi.PayloadHash("estimate-first/decline", jobId, req with { IdempotencyKey = "" });
        var channel = NullIfBlank(req.Channel)?.ToUpperInvariant();
        if (channel is not null && !GarageApprovalChannels.All.Contains(channel, StringComparer.Ordinal))
            return GarageErrors.Validation("CHANNEL_INVALID", "channel must be one of " + string.Join(", ", GarageApprovalChannels.All) + ".");

        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            await GarageJobLock.LockAsync(conn, tx, jobId, ct);
            var (job, missing) = await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, jobId, user, true, ct);
            if (missing is not null) return missing;
            var est = await GarageEstimateFirst.ForJobAsync(conn, tx, jobId, ct, forUpdate: true);
            if (est is null) return ApiErrors.NotFound("This job card has no estimate.");

            if (est.IdempotencyKey is not null && string.Equals(est.IdempotencyKey, key, StringComparison.Ordinal))
                return string.Equals(est.PayloadHash, payloadHash, StringComparison.Ordinal)
                    ? Results.Ok(await DtoAsync(conn, tx, est, user, ct))
                    : IdempotencyKeyReused();

            if (est.Status != "OPEN" || job.Status != "DRAFT") return Decided();
            if (req.RowVersion != est.RowVersion)
                return ApiErrors.Conflict("ROW_VERSION_CONFLICT", $"Estimate {est.EstNo} was changed by someone else. Reload it and try again.");

            await conn.ExecuteAsync(new CommandDefinition(@"UPDATE garage_job_estimate
SET status = 'DECLINED', decided_at = now(), decided_by = @UserId, decline_reason = @Reason,
    approver_name = @ApproverName, channel = @Channel, idempotency_key = @Key, payload_hash = @PayloadHash, updated_by = @UserId
WHERE id = @Id",
                new { UserId = userId, Reason = reason, ApproverName = NullIfBlank(req.ApproverName), Channel = channel, Key = key, PayloadHash = payloadHash, Id = est.Id }, tx, cancellationToken: ct));

            var row = await GarageEstimateFirst.ForJobAsync(conn, tx, jobId, ct);
            var dto = await DtoAsync(conn, tx, row!, user, ct);
            await tx.CommitAsync(ct);
            return Results.Ok(dto);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505" && ex.ConstraintName == "ux_garage_job_estimate_key")
        { return IdempotencyKeyReused(); }
        catch (PostgresException ex) when (ex.SqlState == "40P01") { return GarageEstimatesApi.ConcurrentUpdate(); }
    }

    // ---------------------------------------------------------------- print

    /// <summary>
    /// The estimate's paper: resolves the chosen template and returns its layout with the filled payload.
    /// </summary>
    public static async Task<IResult> PrintAsync(
        Guid jobId, string? paper, string? variant, string? lang, Guid? templateId,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } refusal) return refusal;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (_, missing) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (missing is not null) return missing;
        var est = await GarageEstimateFirst.ForJobAsync(conn, null, jobId, ct);
        if (est is null) return ApiErrors.NotFound("This job card has no estimate.");
        var data = await GarageEstimatePrint.BuildDraftPayloadAsync(conn, companyId, jobId, est.EstNo, ct, maskAmounts: !GarageAccess.CanSeePrices(user), lang: lang);
        if (data is null) return ApiErrors.NotFound("This job card has no estimate.");
        var r = await GarageDocPrint.ResolveAsync(conn, companyId, "JCE", new GarageDocPrint.Request(paper, variant, lang, templateId), templateId, ct, data: data);
        var payload = r.Data ?? data;
        using var layout = JsonDocument.Parse(r.Layout);
        return Results.Ok(new GaragePrintResolvedDto(r.TemplateId, r.TemplateName, r.Choice.Paper, r.Choice.Variant, r.Generated, layout.RootElement.Clone(), payload.ToPayload(true)));
    }

    // ---------------------------------------------------------------- shared edges

    /// <summary>Why this draft may not be submitted before its estimate is approved, or null.</summary>
    internal static Task<string?> ApproveFirstAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid jobId, CancellationToken ct) =>
        GarageEstimateFirst.DraftRefusalAsync(conn, tx, jobId, ct);

    static string BaseNo(string docNo) => Regex.Replace(docNo.Trim(), @"/A\d+$", "");

    static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    static IResult Decided() => ApiErrors.Conflict("ESTIMATE_DECIDED", "This estimate is already decided. Reload to see it.");

    static IResult IdempotencyKeyReused() => ApiErrors.Conflict("IDEMPOTENCY_KEY_REUSED", "This idempotencyKey was already used for a different request. Send a new key.");

    static IResult IdempotencyKeyInvalid() => GarageErrors.Validation("IDEMPOTENCY_KEY_INVALID", "idempotencyKey must be 12-120 characters of letters, digits, '_', '.', ':' or '-'.");
}
