/*
 * Lists a garage job's linked documents and cancels the job, with LinkedDocsAsync and CancelAsync
 * both relying on BuildAsync to sort the job's documents into non-draft blockers and drafts and to
 * decide whether cancelling is allowed. CancelAsync checks the reason, row version and status,
 * refuses while blockers remain, and moves the workflow to Cancelled inside one transaction that
 * it commits. Only after that commit does it cancel the job card document through
 * DocsApi.CancelAsync as a separate step. Because the workflow move is already committed by then,
 * a failure or missing right in that last step comes back as a 200 result with a note rather than
 * as an error.
 */
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Cancel the whole service job: every document linked to the job must be cancelled or
/// reversed before the job card moves to Cancelled.
/// </summary>
public static class GarageJobCancelApi
{
    /// <summary>
    /// Error code sent in the 409 body when non-draft documents still block the cancel.
    /// </summary>
    public const string HasDocsCode = "GARAGE_JOB_HAS_DOCS";
    public const string CancelledState = "CANCELLED";

    /// <summary>
    /// Permission keys checked with user.Has; a null user is treated as holding both.
    /// </summary>
    public const string JobCancelKey = "garage.job.cancel";
    public const string DocCancelKey = "garage.cancel";

    /// <summary>
    /// Inclusive bounds on the trimmed reason length, so "  abc  " trims to 3 characters and is
    /// rejected.
    /// </summary>
    public const int MinReason = 5;
    public const int MaxReason = 500;

    public const string AskManagerNote =
        "The job is cancelled. Ask a manager to remove the job card (that needs the right to cancel garage documents).";

    public const string AlreadyCancelledNote = "This job is already cancelled.";

    /// <summary>GET /garage/jobs/{id}/linked-docs</summary>
    public static async Task<IResult> LinkedDocsAsync(Guid id, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate != null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // A not-found result from the loader is returned as is, before any transaction is opened.
        var (job, notFound) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct);
        if (notFound != null) return notFound;

        // RepeatableRead gives the document reader and the draft query in BuildAsync one
        // consistent snapshot.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var docs = await BuildAsync(conn, tx, companyId, job!, user, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(docs);
    }

    /// <summary>The documents linked to the job, partitioned by whether they stand in the
    /// way of cancelling.</summary>
    internal static async Task<JobLinkedDocsDto> BuildAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, GarageEstimatesApi.JobRow job, TalroriaUser? user, CancellationToken ct)
    {
        var canSeePrices = GarageAccess.CanSeePrices(user);
        var canSeeCost = canSeePrices && GarageAccess.CanSeeCost(user);
        // PI, ADJ and EXP amounts need the cost right and all others need the price right; since
        // canSeeCost already requires canSeePrices, hiding prices hides every amount.
        decimal? Money(string docType, decimal amount)
        {
            var cost = docType is "PI" or "ADJ" or "EXP";
            if (cost && !canSeeCost) return null;
            if (!cost && !canSeePrices) return null;
            return amount;
        }

        // Every non-draft document on the job blocks the cancel.
        var jobDocuments = await JobDocumentsReader.LoadAsync(conn, tx, companyId, job.Id, true, Array.Empty<Guid>(), ct);
        // Each non-draft document blocks; LINKED or TAGGED records whether the reader reports it
        // as linked by the job.
        var blocking = jobDocuments.Documents.Where(d => !d.IsDraft).Select(d => new JobLinkedDocDto(
            d.DocId, d.DocType, d.DocNo, d.Date, d.Status, d.PartyName,
            Money(d.DocType, d.Total), d.LinkedByJob ? "LINKED" : "TAGGED"))
            .ToList();

        // The drafts on the job, plus the drafts tagged to it that the reader did not return.
        var drafts = jobDocuments.Documents.Where(d => d.IsDraft).Select(d => new JobLinkedDocDto(
            d.DocId, d.DocType, d.DocNo, d.Date, d.Status, d.PartyName,
            Money(d.DocType, d.Total), "LINKED"))
            .ToList();
        // Drafts from the reader, kept so the tagged-draft query below adds no duplicates.
        var known = drafts.Select(d => d.DocId).ToHashSet();
        // Finds draft documents pointing at the job through garage_job_id, excluding job cards
        // (JC) and the job's own row, newest date and number first.
        var tagged = await conn.QueryAsync<DraftRow>(new CommandDefinition(
            @"SELECT d.id AS DocId, d.doc_type AS DocType, COALESCE(d.doc_no, '') AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
       d.status AS Status, p.name AS PartyName, COALESCE(d.grand_total, 0) AS Total
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.status = 'DRAFT' AND NOT d.is_deleted
  AND d.doc_type <> 'JC' AND d.id <> @JobId
ORDER BY d.doc_date DESC, d.doc_no DESC",
            new { CompanyId = companyId, JobId = job.Id }, tx, cancellationToken: ct));
        drafts.AddRange(tagged.Where(r => !known.Contains(r.DocId)).Select(r => new JobLinkedDocDto(
            r.DocId, r.DocType, r.DocNo, r.Date, r.Status, r.PartyName, Money(r.DocType, r.Total), "LINKED")));

        // Without a user both rights count as granted.
        var canCancel = user == null || user.Has(JobCancelKey);
        var canCancelDocs = user == null || user.Has(DocCancelKey);
        var jobCancelled = string.Equals(job.WorkflowState, CancelledState, StringComparison.Ordinal);

        // When the workflow is already Cancelled only the job card's own cancel remains, so the
        // document-cancel right is also required; a draft or cancelled job card is never
        // cancellable here.
        var canCancelJob = blocking.Count == 0 && canCancel
            && job.Status is "SUBMITTED" or "AMENDED"
            && (!jobCancelled || canCancelDocs);

        // The last flag tells the caller that amounts were withheld because prices are hidden.
        return new JobLinkedDocsDto(job.Id, BaseNo(job.DocNo), blocking, drafts, canCancelJob, canCancelDocs, !canSeePrices);
    }

    /// <summary>POST /garage/jobs/{id}/cancel : move the job's workflow to Cancelled, then
    /// cancel the job card. Refused while linked documents are still live.</summary>
    public static async Task<IResult> CancelAsync(Guid id, JobCancelRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, IPostingEngine posting,
        CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate != null) return gate;

        // The reason is trimmed before its length is checked, and a missing reason fails the same
        // way as a short one.
        var reason = req.Reason?.Trim();
        if (reason is null || reason.Length < MinReason || reason.Length > MaxReason)
            return GarageErrors.Validation("VALIDATION",
                $"reason is required ({MinReason} to {MaxReason} characters): say why the job is cancelled.");

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var workflowCancelled = false;
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            // Here the job is loaded inside the transaction, so the checks below and the workflow
            // move see the same data.
            var (job, notFound) = await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, id, user, true, ct);
            if (notFound != null) return notFound;
            // A job card whose document status is already CANCELLED returns 200 with nothing
            // changed, so repeating the request is harmless.
            if (job!.Status == CancelledState)
                return Results.Ok(new JobCancelResult(false, false, job.WorkflowState, AlreadyCancelledNote));
            // Optimistic concurrency: the client's row version must match the stored one exactly.
            if (req.RowVersion != job.RowVersion)
                return ApiErrors.Conflict("ROW_VERSION_CONFLICT",
                    $"Job card {BaseNo(job.DocNo)} was changed by someone else. Reload it and try again.");
            // Only SUBMITTED or AMENDED job cards can be cancelled; drafts are meant to be
            // deleted.
            if (job.Status is not ("SUBMITTED" or "AMENDED"))
                return ApiErrors.Conflict("JOB_NOT_OPEN",
                    $"Job card {BaseNo(job.DocNo)} is not submitted yet: delete the draft instead of cancelling it.");

            // The blockers are recomputed inside this transaction instead of trusting what the
            // client last saw.
            var docs = await BuildAsync(conn, tx, companyId, job, user, ct);
            if (docs.Blocking.Count > 0)
                return Results.Json(new JobHasDocsResponse(HasDocsCode,
                    $"Cancel or reverse these first: {string.Join(", ", docs.Blocking.Select(d => d.DocNo))}.", docs.Blocking),
                    statusCode: StatusCodes.Status409Conflict);

            // The job rules are checked without the amendment window: cancelling is the intent here.
            if (!string.Equals(job.WorkflowState, CancelledState, StringComparison.Ordinal))
            {
                // A non-null result is a refusal from the job rules and is returned unchanged.
                var refused = await GarageJobRules.CheckAsync(conn, tx, companyId, id, "CANCEL", ct);
                if (refused != null) return refused;

                // Move the workflow to Cancelled, preferring an allowed move.
                var position = await WorkflowEngine.PositionAsync(conn, tx, companyId, id, user, ct);
                // Several transitions may lead to Cancelled; an allowed one wins, otherwise the
                // first one is kept so its BlockedBecause can explain the refusal as forbidden
                // rather than as missing.
                var toCancelled = position.Moves.Where(m => string.Equals(m.ToStateCode, CancelledState, StringComparison.Ordinal)).ToList();
                var move = toCancelled.FirstOrDefault(m => m.Allowed) ?? toCancelled.FirstOrDefault();
                if (move == null)
                    return ApiErrors.Conflict("GARAGE_WORKFLOW", $"A job that is {position.StateName ?? job.WorkflowStateName ?? job.WorkflowState ?? "in this state"} cannot be cancelled.");
                if (!move.Allowed) return ApiErrors.Forbidden($"Cancelling this job {move.BlockedBecause}.");

                // The reason is recorded with the workflow transition.
                var (applied, err, _) = await WorkflowEngine.ApplyAsync(conn, tx, companyId, id, move.TransitionId, user, reason, ct);
                if (!applied) return ApiErrors.Conflict("GARAGE_WORKFLOW", err ?? "The job could not be moved to Cancelled.");
                // Stays false when an earlier call already moved the workflow and only the
                // document cancel is being retried.
                workflowCancelled = true;
            }
            // Committed before the document cancel, which is given the data source rather than
            // this connection, so the workflow move persists even if that step fails.
            await tx.CommitAsync(ct);
        }

        // Then the job card document itself, which needs the right to cancel garage documents.
        if (user != null && !user.Has(DocCancelKey))
            return Results.Ok(new JobCancelResult(workflowCancelled, false, CancelledState, AskManagerNote));

        // Cancelling the job card document is delegated to the general document cancel endpoint.
        var result = await DocsApi.CancelAsync(id, ent, db, scope, users, posting, ct);
        // A result that carries no status code is counted as 200.
        var status = result is IStatusCodeHttpResult s && s.StatusCode.HasValue
            ? s.StatusCode!.Value
            : StatusCodes.Status200OK;
        if (status is >= 200 and < 300)
            return Results.Ok(new JobCancelResult(workflowCancelled, true, CancelledState));

        // The message is taken from an ApiError body when there is one, otherwise the bare status
        // is reported, e.g. "status 409".
        var error = (result as IValueHttpResult)?.Value as ApiError;
        var message = error != null ? error.Message : $"status {status}";
        return Results.Ok(new JobCancelResult(workflowCancelled, false, CancelledState,
            $"The job is cancelled, but the job card itself was not: {message}"));
    }

    /// <summary>
    /// Matches a trailing amendment suffix such as "/A2", so "JC-0042/A2" becomes "JC-0042".
    /// </summary>
    private static readonly Regex AmendSuffix = new(@"/A\d+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A null number becomes an empty string.
    /// </summary>
    private static string BaseNo(string docNo) => AmendSuffix.Replace(docNo ?? "", "");

    /// <summary>
    /// Dapper maps the tagged-draft query into this by its column aliases; Date holds the text
    /// produced by to_char.
    /// </summary>
    private sealed class DraftRow
    {
        public Guid DocId { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public string? PartyName { get; set; }
        public decimal Total { get; set; }
    }
}
