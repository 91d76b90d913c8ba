/*
 * Serves the approvals board of a job card and records customer decisions on its lines. The board
 * is read in one RepeatableRead transaction, and money fields are nulled when the user may not see
 * prices. Both write routes end in RecordCoreAsync. The whole-job route builds an APPROVED
 * decision for each pending job-card line, bound to that line's current hash. RecordCoreAsync
 * checks the request before opening a connection, then locks the job and replays or refuses a
 * reused idempotency key. It checks the job is open at the client's row version, issues unshown
 * lines, checks proof, inserts the rows, may move the workflow, and returns the refreshed board.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The customer's answers on a submitted job card, line by line (written from GarageApi's map call, GarageLineCancelApi's
/// call and the methods this class already holds): the approvals board (every line's issue state, latest decision and
/// the money by band), recording a batch of decisions, and approving the whole job at once. A decision is a new row
/// (<see cref="GarageEstimateService.RecordDecisionsAsync"/>) on the line's current terms; the job lock, the row
/// version and the idempotency key guard it like the other estimate writes.
/// </summary>
internal static partial class GarageEstimatesApi
{
    /// <summary>
    /// Permission required by RecordCoreAsync; the board read checks only the entitlement gate.
    /// </summary>
    private const string RecordKey = "garage.approval.record";

    /// <summary>
    /// Registers the three routes; the GET and the first POST share a path and are told apart by
    /// HTTP method.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{id:guid}/approvals", BoardAsync);
        api.MapPost("/garage/jobs/{id:guid}/approvals", RecordDecisionsAsync);
        api.MapPost("/garage/jobs/{id:guid}/approvals/whole-job", WholeJobAsync);
    }

    /// <summary>GET /garage/jobs/{id}/approvals — the approvals board.</summary>
    public static async Task<IResult> BoardAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // RepeatableRead makes the job head and the line states come from one snapshot, so totals
        // and row version agree.
        await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        // forUpdate is false: reading the board never locks the job row.
        var (job, refusal) = await LoadJobAsync(conn, tx, companyId, id, user, false, ct);
        if (refusal is not null) return refusal;
        var board = await BoardDtoAsync(conn, tx, companyId, job, user, ct);
        // Nothing was written; the commit only ends the snapshot.
        await tx.CommitAsync(ct);
        return Results.Ok(board);
    }

    /// <summary>The board as it reads inside the caller's transaction.</summary>
    private static async Task<ServiceApprovalBoardDto> BoardDtoAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        JobRow job, TalroriaUser? user, CancellationToken ct)
    {
        // When false, every rate, VAT, line total and band total goes out as null, and the board
        // carries a flag saying amounts are hidden.
        var canSee = GarageAccess.CanSeePrices(user);
        var states = await ServiceApprovalReader.LoadAsync(conn, tx, companyId, job.Id, ct);
        // Billed is true as soon as any line has consumed quantity, e.g. one line with ConsumedQty
        // 0.5.
        var billed = states.Any(s => s.Line.ConsumedQty > 0m);
        // Sums LineTotal over the lines matching a band, or null when prices are hidden. Bands can
        // overlap: a Revised line still Pending counts both in the pending band and in the
        // unissued-or-revised band, so the totals are not a split of the job.
        decimal? Sum(Func<ServiceLineState, bool> band) => canSee ? states.Where(band).Sum(s => s.Line.LineTotal) : null;
        var totals = new ServiceApprovalTotalsDto(
            Sum(s => s.IssueState != ServiceLineStateResolver.Unissued && s.Line.DocType == "JC"),
            Sum(s => s.Decision == ServiceLineStateResolver.Approved),
            Sum(s => s.Decision == ServiceLineStateResolver.Declined),
            Sum(s => s.Decision == ServiceLineStateResolver.Pending && s.IssueState != ServiceLineStateResolver.Unissued),
            Sum(s => s.IssueState is ServiceLineStateResolver.Unissued or ServiceLineStateResolver.Revised),
            Sum(s => s.Decision == ServiceLineStateResolver.Withdrawn),
            Sum(s => s.Decision == ServiceLineStateResolver.Direct),
            Sum(s => s.Billable));
        // The latest decision goes through ToDto, which gives null for a line never decided.
        var lines = states.Select(s => new ServiceLineStateDto(
            s.Line.DocId, s.Line.DocType, s.Line.DocNo, s.Line.LineKey, s.Line.LineNo, s.Line.ItemCode, s.Line.DisplayDescription,
            s.Line.Qty, s.Line.UomCode, canSee ? s.Line.Rate : null, canSee ? s.Line.VatAmt : null, canSee ? s.Line.LineTotal : null,
            s.CurrentHash, s.IssueState, s.RevisionNo, s.FirstRevisionNo, s.LatestRevisionNo, s.Origin, s.Decision, s.Stale,
            s.StaleFromDecision, s.Billable, s.Line.ConsumedQty > 0m, ToDto(s.Latest, job.DocNo, canSee)!, s.Line.ItemType)).ToList();
        // A null workflow state is sent as an empty string.
        return new ServiceApprovalBoardDto(job.Id, job.DocNo, job.RowVersion, job.WorkflowState ?? "", billed, lines, totals, !canSee,
            JobClosed: GarageLineGuard.ClosedForBilling(job.WorkflowState, job.WorkflowTerminal));
    }

    /// <summary>A recorded decision on the wire; null when the line has none.</summary>
    private static ServiceLineDecisionDto? ToDto(DecisionRow? d, string jobDocNo, bool canSee) => d is null ? null : new(
        d.Id, d.DocId, d.Decision, d.Basis, d.RevisionNo, d.RevisionNo is { } n ? DocNoDisplay(jobDocNo, n) : "",
        d.ApproverName ?? "", d.ApproverPhone ?? "", d.Channel, d.EvidenceAttachmentId, d.EvidenceDocId, d.EvidenceDocNo ?? "",
        d.Qty, canSee ? d.Rate : null, canSee ? d.LineTotal : null, d.LineHash, d.Note ?? "",
        GarageAccess.Iso(d.DecidedAt.UtcDateTime), GarageAccess.Iso(d.RecordedAt.UtcDateTime), d.RecordedBy, d.BatchId);

    /// <summary>POST /garage/jobs/{id}/approvals/whole-job — every line still waiting for the customer approved in one batch.</summary>
    public static async Task<IResult> WholeJobAsync(Guid id, ApproveWholeJobRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // This load and the state read below use no transaction and take no lock; RecordCoreAsync
        // reloads everything under the lock.
        var (job, refusal) = await LoadJobAsync(conn, null, companyId, id, user, false, ct);
        if (refusal is not null) return refusal;
        // Each line's CurrentHash is captured here and sent as the expected hash. If a line
        // changes before the lock is taken, the batch fails with LINE_CHANGED instead of approving
        // terms the caller never saw.
        var waiting = (await ServiceApprovalReader.LoadAsync(conn, null!, companyId, id, ct))
            .Where(s => s.IsJobCardLine && s.Decision == ServiceLineStateResolver.Pending).ToList();
        if (waiting.Count == 0)
            return GarageErrors.Validation("NOTHING_TO_APPROVE", "No line of this job is waiting for the customer.");
        // AutoIssue defaults to true here, so pending lines not yet shown in their current terms
        // are issued before approval. Rows are recorded with basis WHOLE_JOB.
        return await RecordCoreAsync(id, new RecordLineDecisionsRequest(req.JobRowVersion,
                waiting.Select(s => new LineDecisionInput(s.Line.LineKey, GarageDecisions.Approved, s.CurrentHash)).ToList(),
                req.ApproverName, req.ApproverPhone, req.Channel, req.EvidenceAttachmentId, req.DecidedAt, req.Note,
                req.AutoIssue ?? true, req.MoveWorkflow, req.IdempotencyKey, req.Proof),
            "WHOLE_JOB", ent, db, scope, ct);
    }

    /// <summary>POST /garage/jobs/{id}/approvals — one batch of decisions (APPROVED, DECLINED, WITHDRAWN), each on the
    /// line's current terms; AutoIssue first issues the lines the customer has not been shown yet.</summary>
    public static Task<IResult> RecordDecisionsAsync(Guid id, RecordLineDecisionsRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        RecordCoreAsync(id, req, "LINE", ent, db, scope, ct);

    /// <summary>
    /// Shared core of both write routes; basis is stored on every decision row of the batch.
    /// </summary>
    private static async Task<IResult> RecordCoreAsync(Guid id, RecordLineDecisionsRequest? req, string basis, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // A null user passes the check, since Has treats it as a system call.
        if (!Has(user, RecordKey)) return ApiErrors.Forbidden($"Missing permission {RecordKey}.");
        // Refuses a null request or an empty list; after this line req is known to be non-null.
        if (req?.Decisions is not { Count: > 0 }) return GarageErrors.Validation("NOTHING_DECIDED", "Send at least one line decision.");

        // A blank key means no replay protection. Otherwise the trimmed key must match the
        // pattern, so an 11-character key is refused.
        var key = string.IsNullOrWhiteSpace(req.IdempotencyKey) ? null : req.IdempotencyKey.Trim();
        if (key is not null && !IdempotencyKeyPattern.IsMatch(key))
            return GarageErrors.Validation("IDEMPOTENCY_KEY_INVALID", "idempotencyKey must be 12-120 characters of letters, digits, '_', '.', ':' or '-'.");
        // Keyed by LineKey, so TryAdd refuses a second entry for the same line even when both say
        // the same thing.
        var decisions = new Dictionary<Guid, (string Decision, string? Hash)>();
        foreach (var d in req.Decisions)
        {
            // Trimmed and upper-cased before comparing, so spacing and letter case in the sent
            // text do not matter; a null decision becomes empty and is refused.
            var dec = (d.Decision ?? "").Trim().ToUpperInvariant();
            if (dec is not (GarageDecisions.Approved or GarageDecisions.Declined or GarageDecisions.Withdrawn))
                return GarageErrors.Validation("DECISION_INVALID", "Each decision is APPROVED, DECLINED or WITHDRAWN.");
            if (!decisions.TryAdd(d.LineKey, (dec, d.ExpectedLineHash)))
                return GarageErrors.Validation("DUPLICATE_LINE", "A line is decided twice.");
        }
        // The customer's answers name who answered and how; the workshop's own withdrawals need neither.
        var customerAnswer = decisions.Values.Any(v => v.Decision != GarageDecisions.Withdrawn);
        var approverName = string.IsNullOrWhiteSpace(req.ApproverName) ? null : req.ApproverName.Trim();
        var channel = string.IsNullOrWhiteSpace(req.Channel) ? null : req.Channel.Trim().ToUpperInvariant();
        // A mixed batch, say one APPROVED and one WITHDRAWN, still counts as a customer answer and
        // needs both approver name and channel.
        if (customerAnswer && (approverName is null || channel is null))
            return GarageErrors.Validation("APPROVER_REQUIRED", "approverName and channel are required to record the customer's answer.");
        // The channel is validated whenever one is sent, even in a batch of withdrawals only.
        if (channel is not null && ValidateChannel(channel, req.EvidenceAttachmentId) is { } channelProblem) return channelProblem;
        // The hash covers the request as sent, not the normalised decisions, so a replay must
        // resend the same body.
        var payloadHash = PayloadHash("approvals", id, req with { IdempotencyKey = "" });

        // Estimate-rule errors, posting errors and deadlocks become responses; any other exception
        // propagates.
        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            // The lock is taken before the job row is read, so the row version compared later is
            // read after the lock.
            await GarageJobLock.LockAsync(conn, tx, id, ct);
            // forUpdate is true: the job row stays locked until commit or rollback.
            var (job, refusal) = await LoadJobAsync(conn, tx, companyId, id, user, true, ct);
            if (refusal is not null) return refusal;

            // The same key: the same request answers the board again, another request is refused.
            if (key is not null)
            {
                // The lookup is by company and key only; a key reused on another job or route
                // differs in payload hash and is refused.
                var seen = await conn.QueryFirstOrDefaultAsync<(Guid BatchId, string PayloadHash)?>(new CommandDefinition(
                    "SELECT batch_key, payload_hash FROM garage_line_approval WHERE company_id = @CompanyId AND idempotency_key = @Key LIMIT 1",
                    new { CompanyId = companyId, Key = key }, tx, cancellationToken: ct));
                // A replay writes nothing and returns the current board with the original batch
                // id. It runs before the row-version check, so a retry after a successful write
                // still gets an answer.
                if (seen is { } s)
                    return s.PayloadHash == payloadHash
                        ? Results.Ok(await BoardDtoAsync(conn, tx, companyId, job, user, ct) with { BatchId = s.BatchId })
                        : ApiErrors.Conflict("IDEMPOTENCY_KEY_REUSED", "This idempotency key was already used for a different request.");
            }

            // Any customer answer is judged by the Approval rule; a batch of withdrawals only is
            // judged by the CancelLine rule.
            if (await CheckOpenAsync(conn, tx, companyId, job, req.JobRowVersion, ct,
                    customerAnswer ? JobActionRules.Approval : JobActionRules.CancelLine) is { } notOpen)
                return notOpen;
            if (await ValidateAttachmentAsync(conn, tx, id, req.EvidenceAttachmentId, ct) is { } evidenceProblem) return evidenceProblem;
            // A blank decidedAt becomes the current time.
            var (decidedAt, decidedAtProblem) = ParseDecidedAt(req.DecidedAt, job.DocDate);
            if (decidedAtProblem is not null) return decidedAtProblem;

            var states = (await ServiceApprovalReader.LoadAsync(conn, tx, companyId, id, ct)).ToDictionary(s => s.Line.LineKey);
            foreach (var (lineKey, (decision, hash)) in decisions)
            {
                if (!states.TryGetValue(lineKey, out var state))
                    return GarageErrors.Validation("LINE_NOT_FOUND", "A decided line is not a line of this job card. Reload it.");
                // The expected hash is optional: when sent, it must equal the line's current hash
                // exactly (ordinal); when null, the line's terms are not checked.
                if (hash is not null && !string.Equals(hash, state.CurrentHash, StringComparison.Ordinal))
                    return ApiErrors.Conflict("LINE_CHANGED", $"Line {state.Line.LineNo} changed since you read it. Reload the job and decide again.");
                // Without AutoIssue, a non-withdrawal on a JC line that is Unissued or Revised is
                // refused. Lines of other document types are never blocked here.
                if (decision != GarageDecisions.Withdrawn && state.Line.DocType == "JC" && !req.AutoIssue
                    && state.IssueState is ServiceLineStateResolver.Unissued or ServiceLineStateResolver.Revised)
                    return GarageErrors.Validation("LINE_NOT_ISSUED",
                        $"Line {state.Line.LineNo} has not been shown to the customer in its current terms. Issue the estimate first.");
            }

            // Lines not yet shown to the customer are issued first, so each decision binds to a revision.
            int? revisionIssued = null;
            Guid? issuedId = null;
            // The same condition as the refusal above, so when AutoIssue is false this list is
            // always empty and no revision is issued.
            var toIssue = decisions.Where(kv => kv.Value.Decision != GarageDecisions.Withdrawn && states[kv.Key].Line.DocType == "JC"
                    && states[kv.Key].IssueState is ServiceLineStateResolver.Unissued or ServiceLineStateResolver.Revised)
                .Select(kv => kv.Key).ToList();
            if (toIssue.Count > 0)
            {
                // One revision covers all these lines; its number goes back in the response and
                // its id onto their decision rows.
                var issued = await GarageEstimateService.IssueRevisionAsync(conn, tx, companyId, id, userId,
                    GarageEstimateService.BasisIssued, req.Note, null, toIssue, null, ct);
                (revisionIssued, issuedId) = (issued.RevisionNo, issued.RevisionId);
                // States are reloaded so snapshots and proof checks see the lines as issued.
                states = (await ServiceApprovalReader.LoadAsync(conn, tx, companyId, id, ct)).ToDictionary(s => s.Line.LineKey);
            }

            // The cleaned note is used both on the decision rows and as the workflow note.
            var note = GarageApprovalProof.CleanNote(req.Note);
            var approvedStates = decisions.Where(kv => kv.Value.Decision == GarageDecisions.Approved).Select(kv => states[kv.Key]).ToList();
            GarageApprovalProof.Checked? proof = null;
            if (approvedStates.Count > 0)
            {
                proof = await GarageApprovalProof.CheckAsync(db, conn, tx, companyId, id, channel!, approvedStates, req.Proof,
                    req.EvidenceAttachmentId, ct);
                // Returning here disposes the transaction uncommitted, so a revision issued above
                // is rolled back as well.
                if (proof.Error is not null) return proof.Error;
            }

            var rows = new List<DecisionInsert>();
            foreach (var (lineKey, (decision, _)) in decisions)
            {
                var state = states[lineKey];
                // JC lines issued in this batch bind to the new revision; other JC lines look up
                // their latest revision; lines of other types get none.
                var revisionId = state.Line.DocType == "JC"
                    ? issuedId is { } fresh && toIssue.Contains(lineKey) ? fresh
                      : await GarageEstimateService.LatestRevisionForKeyAsync(conn, tx, id, lineKey, ct)
                    : null;
                var approved = decision == GarageDecisions.Approved;
                // Withdrawals-only batches fall back to the shop approver and channel DIRECT.
                // Approved rows prefer the proof's attachment and carry the proof tag on their
                // note.
                rows.Add(GarageEstimateService.Snapshot(state, revisionId, decision, basis, job.Currency,
                    approverName ?? GarageLineChanges.ShopApprover, string.IsNullOrWhiteSpace(req.ApproverPhone) ? null : req.ApproverPhone.Trim(),
                    channel ?? "DIRECT", approved ? proof?.EvidenceAttachmentId ?? req.EvidenceAttachmentId : req.EvidenceAttachmentId, null,
                    approved ? GarageApprovalProof.WithTag(note, proof?.Tag) : note ?? "", decidedAt));
            }
            // One batch id for every row of the request; it is stored with the key and payload
            // hash, and a replay returns it.
            var batchId = Guid.NewGuid();
            await GarageEstimateService.RecordDecisionsAsync(conn, tx, companyId, id, userId, batchId, rows, key, payloadHash, ct);

            // The workflow moves only when asked and at least one line was approved; a refused
            // move leaves the decisions recorded and returns a warning.
            var (moved, warning) = req.MoveWorkflow && approvedStates.Count > 0
                ? await MaybeMoveToApprovedAsync(conn, tx, companyId, id, user, note ?? "Approved by the customer", ct)
                : (false, null);
            // Reloaded so the response carries the new row version and workflow state.
            var (after, _) = await LoadJobAsync(conn, tx, companyId, id, user, false, ct);
            var board = await BoardDtoAsync(conn, tx, companyId, after, user, ct);
            await tx.CommitAsync(ct);
            // The board is extended with the batch id, the issued revision number, and whether the
            // workflow moved.
            return Results.Ok(board with { BatchId = batchId, RevisionIssued = revisionIssued, WorkflowMoved = moved, WorkflowNote = warning });
        }
        catch (GarageEstimateException ex) { return EstimateError(ex); }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected) { return ConcurrentUpdate(); }
    }
}
