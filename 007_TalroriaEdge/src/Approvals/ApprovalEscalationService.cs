using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Approvals;

/// <summary>Fires the "silence is an answer" transition. Every 60 seconds it walks
/// <c>approval_request</c> rows stuck in <c>PENDING</c>; for each it pulls the JSONB snapshot, finds the
/// level's <c>slaHours</c> + <c>escalateToLevel</c>, and when the stage's *last* activity (the most recent
/// <c>approval_action</c>, or <c>requested_at</c> if there are none) is older than the SLA it records an
/// <c>ESCALATE</c> action, advances <c>current_level</c>, and notifies the next stage. Targets outside the
/// snapshot's levels are skipped. Coordinated across replicas via a Postgres advisory lock so only one
/// instance ticks at a time.</summary>
public sealed class ApprovalEscalationService : BackgroundService
{
    /// <summary>Fixed advisory-lock key. Pure constant; must never collide with another advisory lock in
    /// the project.</summary>
    private const long AdvisoryLockKey = 6504703455448354898L;
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(60);

    private readonly NpgsqlDataSource _db;
    private readonly IEntitlements _ent;
    private readonly IHostEnvironment _env;
    private readonly ILogger<ApprovalEscalationService> _log;

    public ApprovalEscalationService(NpgsqlDataSource db, IEntitlements ent,
        IHostEnvironment env, ILogger<ApprovalEscalationService> log)
    { _db = db; _ent = ent; _env = env; _log = log; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Don't escalate in the showcase — it's a one-shot dataset and an ESCALATE would corrupt the tour.
        if (_env.IsDevelopment() || DataMode.IsDemo) return;
        // Tick length is fixed at 60 seconds. A tick that overruns only delays the next one, so
        // ticks never overlap within one instance.
        using var timer = new PeriodicTimer(Tick);
        while (await SafeWaitAsync(timer, stoppingToken))
        {
            try
            {
                // The check runs every tick, so a change in entitlement takes effect without a
                // restart.
                if (!_ent.Has(Feature.Approvals)) continue;
                await EscalateOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // One failed tick is logged and the loop keeps going; the next tick scans again
                // from scratch.
                _log.LogWarning(ex, "Approval escalation tick failed; will retry on the next tick.");
            }
        }
    }

    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        // Cancellation ends the loop by returning false instead of throwing.
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    private async Task EscalateOnceAsync(CancellationToken ct)
    {
        await using var conn = await _db.OpenConnectionAsync(ct);
        // Only the instance that wins the session-level lock runs the tick; the others return at
        // once and try again on their next tick.
        var lockHeld = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT pg_try_advisory_lock(@Key)", new { Key = AdvisoryLockKey }, cancellationToken: ct));
        if (!lockHeld) return;
        try
        {
            var due = (await conn.QueryAsync<DueRow>(new CommandDefinition(
                """
                SELECT r.id AS Id, r.company_id AS CompanyId, r.current_level AS Level,
                       r.doc_id AS DocId, r.doc_type AS DocType,
                       COALESCE(d.doc_no, '') AS DocNo,
                       r.matrix_snapshot::text AS Snapshot, r.requested_at AS RequestedAt,
                       COALESCE((SELECT MAX(a.acted_at) FROM approval_action a
                                 WHERE a.request_id = r.id), r.requested_at) AS LastActivity
                FROM approval_request r
                JOIN doc d ON d.id = r.doc_id
                WHERE r.state = 'PENDING' AND NOT r.is_deleted
                """, cancellationToken: ct))).AsList();

            foreach (var row in due)
            {
                var level = ApprovalMatrixEngine.SnapshotLevel(row.Snapshot, row.Level);
                // A missing, zero or negative SLA means this level never escalates.
                if (level?.SlaHours is not { } sla || sla <= 0) continue;
                if (level.EscalateToLevel is not { } target) continue;
                // An escalation to the same level would keep firing every tick, because the action
                // it appends resets LastActivity only to be due again later.
                if (target == row.Level) continue;
                // Due only once the whole SLA has passed since the latest action, or since
                // requested_at when there is none. Example: slaHours 24 with last activity at
                // 09:00 UTC stays pending until 09:00 UTC the next day.
                if (DateTime.UtcNow - row.LastActivity < TimeSpan.FromHours(sla)) continue;

                var maxLevel = ApprovalMatrixEngine.SnapshotTopLevel(row.Snapshot);
                // Targets outside 1..top level of the snapshot, or between its numbered levels, are
                // skipped, so a bad matrix never moves a request to a level with no approvers.
                if (target < 1 || target > maxLevel || ApprovalMatrixEngine.SnapshotLevel(row.Snapshot, target) is null) continue;

                await using var tx = await conn.BeginTransactionAsync(ct);
                // Re-reads the row under FOR UPDATE, because between the unlocked scan and this
                // transaction someone may have decided or moved the request. Without this check a
                // stale row would be escalated twice or after it was closed.
                var still = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    """
                    SELECT state = 'PENDING' AND current_level = @Level AND NOT is_deleted
                    FROM approval_request WHERE id = @Id FOR UPDATE
                    """,
                    new { Id = row.Id, Level = row.Level }, transaction: tx, cancellationToken: ct));
                // A missing row yields false here too, so deleted requests are skipped.
                if (!still) { await tx.RollbackAsync(ct); continue; }

                await ApprovalsApi.AppendAsync(conn, tx, row.CompanyId, row.Id, row.Level, null, "ESCALATE",
                    $"no decision within {sla}h — escalated to level {target}", null, ct);
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE approval_request SET current_level = @Target WHERE id = @Id",
                    new { Id = row.Id, Target = target }, transaction: tx, cancellationToken: ct));
                // Pending notices for this document are cleared before the new approvers are
                // notified, inside the same transaction, so a rollback leaves both unchanged.
                await Notifier.ClearPendingAsync(conn, tx, row.CompanyId, row.DocId, ct);

                var targetApprovers = await ApprovalMatrixEngine.ApproverIdsAsync(
                    conn, tx, row.CompanyId, row.Id, target, ct);
                await Notifier.NotifyAsync(conn, tx, row.CompanyId, targetApprovers,
                    "approval.escalated",
                    $"{row.DocType} {row.DocNo} was escalated to you",
                    $"No decision within {sla}h at step {row.Level}.",
                    "/approvals", row.DocId, ct);

                await tx.CommitAsync(ct);
                _log.LogInformation("Approval {RequestId} escalated from level {From} to {To} after {Sla}h.",
                    row.Id, row.Level, target, sla);
            }
        }
        finally
        {
            // The unlock must run on this same connection, because the lock belongs to the session
            // that took it.
            try { await conn.ExecuteAsync(new CommandDefinition(
                "SELECT pg_advisory_unlock(@Key)", new { Key = AdvisoryLockKey }, cancellationToken: ct)); }
            catch { /* lock is tied to the session — safe to ignore on connection teardown */ }
        }
    }

    private sealed record DueRow(Guid Id, Guid CompanyId, int Level, Guid DocId, string DocType,
        string DocNo, string Snapshot, DateTime RequestedAt, DateTime LastActivity);
}
