using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>The job card a garage estimate or work entry is made on, loaded once for every garage handler.</summary>
internal static partial class GarageEstimatesApi
{
    /// <summary>A job card's head with its workflow state from the company's active JC workflow.</summary>
    internal sealed class JobRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public DateTime DocDate { get; set; }
        public string Status { get; set; } = "";
        public Guid? PartyId { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public Guid? AssetId { get; set; }
        public Guid? BranchId { get; set; }
        public string Currency { get; set; } = "";
        public string? WorkflowState { get; set; }
        public string? WorkflowStateName { get; set; }
        public bool WorkflowTerminal { get; set; }
        public long RowVersion { get; set; }
        public Guid? VehicleId { get; set; }
        public string? Plate { get; set; }
        public decimal DocDiscount { get; set; }
        public string? Extra { get; set; }
        public string? EstNo { get; set; }
    }

    /// <summary>
    /// The job card, or a 404 when it is not a live job card of the company or lies in a branch the user
    /// cannot use (the same answer, so its existence is not revealed). forUpdate locks the row.
    /// </summary>
    internal static async Task<(JobRow Job, IResult? Refusal)> LoadJobAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid companyId, Guid jobId, TalroriaUser? user, bool forUpdate, CancellationToken ct)
    {
        var job = await conn.QuerySingleOrDefaultAsync<JobRow>(new CommandDefinition(
            """
            SELECT j.id AS Id, j.doc_no AS DocNo, j.doc_date AS DocDate, j.status AS Status, j.party_id AS PartyId,
                   p.code AS PartyCode, p.name AS PartyName, j.asset_id AS AssetId, j.branch_id AS BranchId,
                   btrim(j.currency) AS Currency, j.workflow_state AS WorkflowState, ws.name AS WorkflowStateName,
                   COALESCE(ws.is_terminal, false) AS WorkflowTerminal, j.row_version AS RowVersion,
                   j.garage_vehicle_id AS VehicleId, v.plate_display AS Plate, j.doc_discount AS DocDiscount, j.extra::text AS Extra,
                   (SELECT e.est_no FROM garage_job_estimate e WHERE e.garage_job_id = j.id AND NOT e.is_deleted
                    ORDER BY e.est_no LIMIT 1) AS EstNo
            FROM doc j
            LEFT JOIN party p ON p.id = j.party_id
            LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id
            LEFT JOIN workflow_definition wd ON wd.company_id = j.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
            LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = j.workflow_state AND NOT ws.is_deleted
            WHERE j.id = @JobId AND j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted
            """ + (forUpdate ? "\nFOR UPDATE OF j" : ""),
            new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));
        var denied = job is not null && user is not null && !user.EffectiveAllBranches
                     && (job.BranchId is null || !user.CanUseBranch(job.BranchId.Value));
        if (job is null || denied)
            return (null!, ApiErrors.NotFound($"Job card {jobId} not found."));
        return (job, null);
    }

    /// <summary>The idempotency keys the estimate routes accept: 12-120 letters, digits, '_', '.', ':' or '-'.</summary>
    internal static readonly Regex IdempotencyKeyPattern = new("^[A-Za-z0-9_.:-]{12,120}$", RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>An estimate revision's number as printed and listed: the job number with S and the revision, e.g. JC-00031-S1.</summary>
    internal static string DocNoDisplay(string jobDocNo, int revisionNo) =>
        string.Create(CultureInfo.InvariantCulture, $"{jobDocNo}-S{revisionNo}");

    /// <summary>A job-card line that a whole-job answer covers: issued to the customer as it stands and not withdrawn.</summary>
    internal static bool CoveredByWholeJob(ServiceLineState s) =>
        s.IsJobCardLine && s.IssueState == "ISSUED" && s.Decision != "WITHDRAWN";

    /// <summary>True when the user holds the permission; no signed-in user means a system call, which may.</summary>
    internal static bool Has(TalroriaUser? user, string permission) => user is null || user.Has(permission);

    /// <summary>The 409 for a write that lost a deadlock to another writer of the same job.</summary>
    internal static IResult ConcurrentUpdate() =>
        ApiErrors.Conflict("CONCURRENT_UPDATE", "Someone else is changing this job right now. Try again.");

    /// <summary>An estimate rule's refusal, with its own code and status.</summary>
    internal static IResult EstimateError(GarageEstimateException ex) =>
        Results.Json(new ApiError(ex.Code, ex.Message, null, null), statusCode: ex.Status);

    /// <summary>
    /// The hash a replay is told apart by: route, job and request body (with the key cleared by the caller),
    /// so the same key sent to another route or job is a conflict rather than a replay.
    /// </summary>
    internal static string PayloadHash(string route, Guid jobId, object request)
    {
        var text = $"{route}|{jobId:D}|{JsonSerializer.Serialize(request, request.GetType(), WebJson)}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// The job is still open for the action and unchanged since the client read it: a submitted or amended
    /// card that the job rules allow the action on, at the row version the client holds.
    /// </summary>
    internal static Task<IResult?> CheckOpenAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        JobRow job, long jobRowVersion, CancellationToken ct, string action)
    {
        if (job.Status is not ("SUBMITTED" or "AMENDED"))
            return Task.FromResult<IResult?>(ApiErrors.Conflict("JOB_NOT_OPEN",
                $"Job card {job.DocNo} is {job.Status.ToLowerInvariant()}; submit it first."));
        var verdict = JobActionRules.Evaluate(new JobRuleFacts(job.Status, job.WorkflowState), action);
        if (!verdict.Allowed) return Task.FromResult<IResult?>(GarageJobRules.Refusal(verdict));
        return Task.FromResult<IResult?>(jobRowVersion != job.RowVersion
            ? ApiErrors.Conflict("ROW_VERSION_CONFLICT", $"Job card {job.DocNo} was changed by someone else. Reload it and try again.")
            : null);
    }

    /// <summary>The approval channel is one the garage records, and a signature comes with its picture.</summary>
    internal static IResult? ValidateChannel(string channel, Guid? evidenceAttachmentId)
    {
        if (!GarageApprovalChannels.All.Contains(channel, StringComparer.Ordinal))
            return GarageErrors.Validation("CHANNEL_INVALID", $"channel must be one of {string.Join(", ", GarageApprovalChannels.All)}.");
        return channel == "SIGNATURE" && evidenceAttachmentId is null
            ? GarageErrors.Validation("EVIDENCE_REQUIRED", "A signature approval needs the signature picture.")
            : null;
    }

    /// <summary>The evidence, when given, is a live attachment of this job card.</summary>
    internal static async Task<IResult?> ValidateAttachmentAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid jobId,
        Guid? attachmentId, CancellationToken ct)
    {
        if (attachmentId is null) return null;
        var found = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM doc_attachment WHERE id = @Id AND doc_id = @JobId AND NOT is_deleted)",
            new { Id = attachmentId, JobId = jobId }, tx, cancellationToken: ct));
        return found ? null : GarageErrors.Validation("EVIDENCE_NOT_FOUND", "The evidence is not an attachment of this job card.");
    }

    /// <summary>
    /// When the customer decided: now when not given; otherwise a time with its zone, not in the future and not
    /// before the job card's date.
    /// </summary>
    internal static (DateTimeOffset DecidedAt, IResult? Problem) ParseDecidedAt(string? text, DateTime jobDate)
    {
        var now = DateTimeOffset.UtcNow;
        if (string.IsNullOrWhiteSpace(text)) return (now, null);
        if (!DateTimeOffset.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            || !Regex.IsMatch(text.Trim(), @"(Z|z|[+-]\d{2}(:?\d{2})?)$"))
            return (now, GarageErrors.Validation("DECIDED_AT_INVALID", "decidedAt must be a date and time with its time zone."));
        if (at > now.AddMinutes(1))
            return (now, GarageErrors.Validation("DECIDED_AT_FUTURE", "decidedAt cannot be in the future."));
        if (DateOnly.FromDateTime(at.UtcDateTime) < DateOnly.FromDateTime(jobDate).AddDays(-1))
            return (now, GarageErrors.Validation("DECIDED_AT_BEFORE_JOB", "decidedAt cannot be before the job card's date."));
        return (at, null);
    }

    /// <summary>
    /// Moves a job still at intake or awaiting approval to approved once work is approved, by the approve move
    /// the workflow offers the user. A move the workflow refuses leaves the job where it is and says why.
    /// </summary>
    internal static async Task<(bool Moved, string? Warning)> MaybeMoveToApprovedAsync(NpgsqlConnection conn,
        NpgsqlTransaction tx, Guid companyId, Guid jobId, TalroriaUser? user, string note, CancellationToken ct)
    {
        var position = await WorkflowEngine.PositionAsync(conn, tx, companyId, jobId, user, ct);
        if (position.StateCode is not (FsmJobCard.Intake or FsmJobCard.AwaitingApproval)) return (false, null);
        var move = position.Moves.FirstOrDefault(m => m.Code is "APPROVE" or "APPROVE_AT_INTAKE" && m.ToStateCode == FsmJobCard.Approved)
                   ?? position.Moves.FirstOrDefault(m => m.ToStateCode == FsmJobCard.Approved);
        if (move is null) return (false, "The job board has no approve move from here; move the job by hand.");
        var (ok, error, _) = await WorkflowEngine.ApplyAsync(conn, tx, companyId, jobId, move.TransitionId, user, note, ct);
        return ok ? (true, null) : (false, error);
    }
}

