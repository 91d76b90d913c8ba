/*
 * Decides how a cancel request for a job-related document is handled before the general document
 * cancel runs. RunAsync loads the document's type, status, links and row version. It sends job
 * cards to the job-cancel flow. For posted documents it requires a reason, and for AWV documents
 * also checks the permission and the job's rules. After a successful cancel of a document linked
 * to a job, NoteAsync writes the reason onto that job's history.
 */
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>The reason a document is cancelled with. Both the document and its job keep
/// what the business said about the edit it was cancelled for.</summary>
internal static class GarageDocCancelGuard
{
    internal const int MinReason = 5, MaxReason = 300;
    internal const string ReasonCode = "CANCEL_REASON_REQUIRED";

    internal static async Task<Microsoft.AspNetCore.Http.IResult> RunAsync(Guid id, DocCancelRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users,
        Domain.IPostingEngine posting, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);

        DocRow row;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            row = await conn.QuerySingleOrDefaultAsync<DocRow>(new CommandDefinition(
                @"SELECT d.doc_type AS DocType, d.status AS Status, d.doc_no AS DocNo, d.row_version AS RowVersion, d.garage_job_id AS JobId,
       d.garage_vehicle_id AS VehicleId, " + GarageSql.QuickMarked("d") + @" AS Quick
FROM doc d WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted",
                new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        }
        if (row is null) return null;

        // A document counts as job work when it is a job card or an AWV, has a job or vehicle
        // link, or is quick-marked; any one of these is enough.
        var job = row.DocType == "JC" || row.DocType == "AWV" || row.JobId is not null ||
                  row.VehicleId is not null || row.Quick;
        if (!job) return null;                      // a garage sales / purchase document

        var user = await users.GetAsync(ct);
        // A null request or reason gives null, and the reason is trimmed before any length check,
        // so "  ab  " counts as 2 characters.
        var reason = req?.Reason?.Trim();

        // Job cards are routed here before the status and reason checks below, so those checks
        // never apply to them.
        if (row.DocType == "JC")
        {
            var gate = GarageAccess.Gate(ent);
            if (gate is not null) return gate;

            // An estimate is closed from Decline, not from Cancel.
            if (row.Status == "DRAFT")
            {
                // A draft job card that has an estimate is refused with a conflict before its
                // permission is checked.
                await using var c = await db.OpenConnectionAsync(ct);
                if (await GarageEstimateFirst.ForJobAsync(c, null, id, ct) is not null)
                    return ApiErrors.Conflict("ESTIMATE_USE_DECLINE",
                        "Use Decline estimate to close an estimate.");
            }

            if (user is not null && (!user.Has("garage.job.cancel")))
                return ApiErrors.Forbidden("Missing permission garage.job.cancel: a job is cancelled from the job's Cancel job, by a manager.");
            // The document's row version and the reason (empty when none was sent) are passed on,
            // and the job-cancel result is returned unchanged.
            return await GarageJobCancelApi.CancelAsync(id, new JobCancelRequest(row.RowVersion, reason ?? ""),
                ent, db, scope, users, posting, ct);
        }

        // Other documents are only guarded once posted (SUBMITTED or AMENDED); drafts and any
        // other status return null.
        if (row.Status != "SUBMITTED" && row.Status != "AMENDED") return null;

        if (reason is null || reason.Length < MinReason)
            return GarageErrors.Validation(ReasonCode, $"Say why this document is cancelled (at least {MinReason} characters).");

        if (row.DocType == "AWV")
        {
            var gate = GarageAccess.Gate(ent);
            if (gate is not null) return gate;
            if (user is not null && !user.Has("garage.extra.direct"))
                return ApiErrors.Forbidden("Missing permission garage.extra.direct: only the people who make additional work may cancel it.");
            // When the additional work is linked to a job, that job's CANCEL_LINE rule can still
            // stop the cancel, and its non-null result becomes the response.
            if (row.JobId is { } lineJobId)
            {
                await using var c = await db.OpenConnectionAsync(ct);
                var rule = await GarageJobRules.CheckAsync(c, null, companyId, lineJobId, "CANCEL_LINE", ct);
                if (rule is not null) return rule;
            }
        }

        var cancel = await DocsApi.CancelAsync(id, ent, db, scope, users, posting, ct);
        // The note is written only when the general cancel returns a 2xx status result and the
        // document has a job link; other outcomes are returned without a note.
        if (cancel is Microsoft.AspNetCore.Http.IStatusCodeHttpResult { StatusCode: >= 200 and < 300 } &&
            row.JobId.HasValue)
            await NoteAsync(db, scope, companyId, row.JobId.Value, row, reason, ct);
        return cancel;
    }

    // -- the same a plain Cancel leaves on the job's own history ------------------------------

    private static async Task NoteAsync(NpgsqlDataSource db, RequestScope scope, Guid companyId,
        Guid jobId, DocRow row, string reason, CancellationToken ct)
    {
        var userId = await scope.UserIdAsync(ct);
        // The reason here is never null and is at least MinReason long, because only the
        // non-job-card path reaches NoteAsync.
        var text = $"Cancelled {row.DocType} {GarageWorkBaseNo(row.DocNo)}: {reason}";
        await using var conn = await db.OpenConnectionAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by, at)
            VALUES (@CompanyId, @UserId, 'garage.job.note', 'doc', @JobId, jsonb_build_object('text', @Text::text), @UserId, clock_timestamp())
            """,
            new { CompanyId = companyId, UserId = userId, JobId = jobId,
                  Text = text.Length > 500 ? text[..500] : text }, cancellationToken: ct));
    }

    /// <summary>
    /// Strips a trailing "/A" followed by digits, so "JC-12/A3" becomes "JC-12"; a null number
    /// becomes an empty string.
    /// </summary>
    private static string GarageWorkBaseNo(string docNo) =>
        Regex.Replace(docNo ?? "", @"/A\d+$", "");

    private sealed class DocRow
    {
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
        public string DocNo { get; set; }
        public long RowVersion { get; set; }
        public Guid? JobId { get; set; }
        public Guid? VehicleId { get; set; }
        public bool Quick { get; set; }
    }
}
