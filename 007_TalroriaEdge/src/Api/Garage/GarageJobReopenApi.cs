using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Reopening a locked job: the supervised, audited release of amend-only. Invoicing locks a
/// progress/closed job (<see cref="GarageJobEditLock"/>); a MANAGER reopens it here with a reason,
/// after which Job card edits are live again. The reopen is recorded as a workflow history row
/// carrying the reason and the state it reopened from, and audited.
/// </summary>
public static class GarageJobReopenApi
{
    /// <summary>The permission a manager holds to reopen a locked job.</summary>
    public const string OverrideKey = "garage.release.override";

    /// <summary>The reason, min/max: short enough to keep the discipline, long enough to say why.</summary>
    public const int MinReason = 5;
    /// <summary>
    /// Bounds apply to the trimmed reason; "ok" (2 characters) or an all-space reason fails with
    /// VALIDATION.
    /// </summary>
    public const int MaxReason = 500;

    /// <summary>The wire shape of a job card's lock state; the job GET shapes splice these seven
    /// fields (one place, so the lock can never disagree between the two shapes).</summary>
    public static JobLockDto ToDto(GarageJobEditLock.State s) =>
        new(s.Locked, s.Reason, s.StateCode, s.Reopened, s.ReopenNote, s.ReopenedBy, s.ReopenedAt);

    public static async Task<IResult> ReopenAsync(Guid id, JobReopenRequest req, IEntitlements ent,
        Npgsql.NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, ApprovalPinGuard pins, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        // A null request yields a null reason and is rejected before any database work.
        var reason = req?.Reason?.Trim();
        if (reason is null || reason.Length < MinReason || reason.Length > MaxReason)
            return GarageErrors.Validation("VALIDATION",
                $"reason is required ({MinReason} to {MaxReason} characters): say why the job is reopened.");
        var cid = await scope.CompanyIdAsync(ct);
        var uid = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // Bearer sessions (mobile/field) carry no TalroriaUser and inherit the Garage entitlement as
        // their authority; cookie sessions need the explicit override permission.
        if (user is not null && !user.Has(OverrideKey))
            return ApiErrors.Forbidden($"Missing permission {OverrideKey}: only a manager can reopen a locked job.");
        // The PIN is checked on the open connection before the transaction begins, so a wrong PIN
        // never loads or locks the job.
        await using var conn = await db.OpenConnectionAsync(ct);
        // The user's own approval PIN gates the manager release, like every other manager action.
        if (await pins.CheckAsync(conn, uid, req.ApprovalPin, ct) is { } pinErr)
            return pinErr;
        await using var tx = await conn.BeginTransactionAsync(ct);
        // forWrite: true is requested here, unlike the note path, because this request writes a
        // workflow row for the job.
        var (job, jerr) = await GarageEstimatesApi.LoadJobAsync(conn, tx, cid, id, user, forUpdate: true, ct);
        if (jerr is not null) return jerr;
        var state = await GarageJobEditLock.ReadAsync(conn, tx, cid, id, ct);
        // A job already reopened and a job never locked both get 409 JOB_NOT_LOCKED, with
        // different messages.
        if (!state.Locked)
            return ApiErrors.Conflict("JOB_NOT_LOCKED",
                state.Reopened ? "This job is already open for changes."
                               : "This job is not locked; it can be changed as it is.");
        // The reopen's own history row carries the reason AND the state it reopened from (the
        // interval must say why it was released). The reopen is committed before its audit entry.
        await conn.ExecuteAsync(
            new CommandDefinition(
            """
            INSERT INTO doc_workflow_history (company_id, doc_id, definition_id, transition_id, from_state, to_state, actor_user_id, note, updated_by)
            SELECT @CompanyId, @DocId,
                   (SELECT wd.id FROM workflow_definition wd WHERE wd.company_id = @CompanyId AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted LIMIT 1),
                   NULL, @State, @State, @UserId, @Note, @UserId
            """,
            new { CompanyId = cid, DocId = id, State = state.StateCode, UserId = uid, Note = "Reopened for editing: " + reason }, transaction: tx, cancellationToken: ct));
        // The lock state is re-read inside the same transaction, so the response reflects the row
        // just inserted.
        var after = await GarageJobEditLock.ReadAsync(conn, tx, cid, id, ct);
        await tx.CommitAsync(ct);
        // The audit entry is written after the commit; if it fails, the reopen stays committed
        // with no audit entry.
        await audit.WriteAsync("garage.job.reopened", "doc", id,
            new { docNo = job.DocNo, fromState = state.StateCode, reason, userId = uid, userName = user?.Username }, ct);
        return Results.Ok(ToDto(after));
    }
}
