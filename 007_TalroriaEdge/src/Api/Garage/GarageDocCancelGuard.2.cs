/*
 * Intercepts a document cancel before the generic handler and returns null whenever the generic
 * path should proceed unchanged. It loads the document for the current company and ignores
 * documents that are neither JC nor AWV and are not linked to a job or vehicle or marked quick. A
 * JC is redirected to the job cancel with its row version. Any other submitted or amended garage
 * document needs a trimmed reason of at least MinReason characters. AWV also passes the access
 * gate, a permission and the job's CANCEL_LINE rule. After a successful generic cancel, a note
 * naming the document and reason is written against its job.
 */
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Checks a document cancel before the generic handler: a job goes to its own cancel, and a submitted
/// garage document needs a reason, which is then noted on its job.
/// </summary>
internal static class GarageDocCancelGuard
{
    /// <summary>
    /// Measured on the trimmed reason, so five spaces do not count.
    /// </summary>
    internal const int MinReason = 5;
    internal const int MaxReason = 300;
    internal const string ReasonCode = "CANCEL_REASON_REQUIRED";

    internal static async Task<IResult?> RunAsync(
        Guid id, DocCancelRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, IPostingEngine posting, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The lookup is scoped to the caller's company and skips soft-deleted rows. Quick is
        // whatever GarageSql.QuickMarked yields for alias d.
        var row = await conn.QuerySingleOrDefaultAsync<DocRow>(new CommandDefinition(
            "SELECT d.doc_type AS DocType, d.status AS Status, d.doc_no AS DocNo, d.row_version AS RowVersion, d.garage_job_id AS JobId,\r\n       d.garage_vehicle_id AS VehicleId, " + GarageSql.QuickMarked("d") + " AS Quick\r\nFROM doc d WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        // Unknown ids fall through to the generic handler, which gives its own answer.
        if (row is null) return null;
        // Example: a submitted SI with no job, no vehicle and no quick mark returns null and is
        // cancelled with no reason asked.
        if (row.DocType is not ("JC" or "AWV") && row.JobId is null && row.VehicleId is null && !row.Quick)
            return null;

        var user = await users.GetAsync(ct);
        var reason = req?.Reason?.Trim();

        if (row.DocType == "JC")
        {
            if (GarageAccess.Gate(ent) is { } gate) return gate;
            // Only a resolved user lacking the permission is refused here.
            if (user is not null && !user.Has("garage.job.cancel"))
                return ApiErrors.Forbidden("Missing permission garage.job.cancel: a job is cancelled from the job's Cancel job, by a manager.");
            // Jobs are cancelled whatever their status and without the length check above; the row
            // version lets the job cancel detect a concurrent change, and a missing reason is
            // passed as "".
            return await GarageJobCancelApi.CancelAsync(id, new JobCancelRequest(row.RowVersion, reason ?? ""), ent, db, scope, users, posting, ct);
        }

        // Drafts and other states are left to the generic handler and need no reason.
        if (row.Status != "SUBMITTED" && row.Status != "AMENDED") return null;

        if (reason is null || reason.Length < MinReason)
            return GarageErrors.Validation(ReasonCode,
                $"Say why this document is cancelled (at least {MinReason} characters).");

        if (row.DocType == "AWV")
        {
            if (GarageAccess.Gate(ent) is { } gate) return gate;
            if (user is not null && !user.Has("garage.extra.direct"))
                return ApiErrors.Forbidden("Missing permission garage.extra.direct: only the people who make additional work may cancel it.");
            // The job's rules may refuse cancelling a line of its additional work.
            if (row.JobId is Guid awvJob)
            {
                // The rule check gets its own connection and no transaction.
                await using var probe = await db.OpenConnectionAsync(ct);
                // A non-null result from the CANCEL_LINE rule is returned as the refusal, and
                // nothing is cancelled.
                if (await GarageJobRules.CheckAsync(probe, tx: null, companyId, awvJob, "CANCEL_LINE", ct, false) is { } bound)
                    return bound;
            }
        }

        var result = await DocsApi.CancelAsync(id, ent, db, scope, users, posting, ct);
        // The note is written only when the result reports a 2xx status and the document belongs
        // to a job.
        if (result is IStatusCodeHttpResult { StatusCode: >= 200 and < 300 } && row.JobId is Guid jobId)
            await NoteAsync(db, scope, companyId, jobId, row, reason, ct);
        return result;
    }

    private static async Task NoteAsync(NpgsqlDataSource db, RequestScope scope, Guid companyId, Guid jobId, DocRow row, string reason, CancellationToken ct)
    {
        var userId = await scope.UserIdAsync(ct);
        // For an AWV numbered "W-104/A3" with reason "customer declined", the note reads
        // "Cancelled AWV W-104: customer declined".
        var text = $"Cancelled {row.DocType} {GarageWorkBaseNo(row.DocNo)}: {reason}";
        await using var conn = await db.OpenConnectionAsync(ct);
        // The note goes to audit_log as event garage.job.note, keyed by the job's id, with its
        // text cut to 500 characters.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by, at)\r\nVALUES (@CompanyId, @UserId, 'garage.job.note', 'doc', @JobId, jsonb_build_object('text', @Text::text), @UserId, clock_timestamp())",
            new { CompanyId = companyId, UserId = userId, JobId = jobId, Text = text.Length <= 500 ? text : text[..500] }, cancellationToken: ct));
    }

    /// <summary>
    /// Only a trailing "/A" followed by digits is removed; other numbers pass through unchanged,
    /// and null becomes "".
    /// </summary>
    private static string GarageWorkBaseNo(string docNo) => Regex.Replace(docNo ?? "", @"/A\d+$", "");

    /// <summary>
    /// Dapper fills this row by the column aliases in the lookup query.
    /// </summary>
    private sealed class DocRow
    {
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
        public string DocNo { get; set; } = "";
        public long RowVersion { get; set; }
        public Guid? JobId { get; set; }
        public Guid? VehicleId { get; set; }
        public bool Quick { get; set; }
    }
}
