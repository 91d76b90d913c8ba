using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talroria.Edge.Backup;
using Talroria.Edge.Security;

namespace Talroria.Edge.Update;

/// <summary>
/// Implements <see cref="IPreUpgradeSnapshot"/>. Records a point-in-time snapshot of the OLD
/// install before migrations run, so the adopted build's schema migrations don't outpace the
/// on-disk prior build with no recorded recoverable state.
///
/// <para>Reuses the Backup engine's encryption-free dump path
/// (<see cref="IBackupService.RunUnencryptedAsync"/>) rather than re-dumping. The snapshot row is
/// authored as a <c>backup_run</c> row with the distinct <c>PRE_UPDATE</c> trigger, and
/// PRE_UPDATE snapshots are pruned on their own retention schedule.</para>
///
/// <para>Target selection: the Edge schedule's target when it is a LOCAL or DRIVE folder;
/// otherwise the first LOCAL or DRIVE target — never a CLOUD target, because an
/// <i>unencrypted</i> dump may not leave local disk. If none is usable the capture FAILS CLOSED
/// with an actionable error rather than silently uploading a plaintext dump.</para>
/// </summary>
public sealed class PreUpgradeSnapshotService : IPreUpgradeSnapshot
{
    private readonly Npgsql.NpgsqlDataSource _db;
    private readonly IBackupService _backup;
    private readonly IBackupRetention _retention;
    private readonly IBackupScheduleStore _scheduleStore;
    private readonly IUpdateRecovery _recovery;
    private readonly BackupOptions _options;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<PreUpgradeSnapshotService> _log;

    public PreUpgradeSnapshotService(
        Npgsql.NpgsqlDataSource db,
        IBackupService backup,
        IBackupRetention retention,
        IBackupScheduleStore scheduleStore,
        IUpdateRecovery recovery,
        BackupOptions options,
        IServiceScopeFactory scopes,
        ILogger<PreUpgradeSnapshotService> log)
    {
        _db = db;
        _backup = backup;
        _retention = retention;
        _scheduleStore = scheduleStore;
        _recovery = recovery;
        _options = options;
        _scopes = scopes;
        _log = log;
    }

    public async Task<PreUpgradeSnapshotResult> CaptureAsync(PreUpgradeContext ctx, CancellationToken ct)
    {
        // Resolve the target before any row is written, so a missing LOCAL or DRIVE target fails
        // with no backup_run record and no recovery marker change.
        var target = ResolveTarget();
        if (target is null)
        {
            throw new BackupToolException("PRE_UPDATE_NO_TARGET",
                "A pre-upgrade snapshot is required before migrations, but no usable LOCAL or DRIVE backup target is configured (an unencrypted snapshot may only be written to local disk). " +
                "Configure Talroria:Backup:Targets, or an operator may set Talroria:Update:PreUpgradeSnapshot:Required=false to boot without one (NOT recommended for a production update).");
        }

        // This id ties together the backup_run row, the recovery marker, the audit entries and the
        // returned result.
        var runId = Guid.NewGuid();
        await using var conn = await _db.OpenConnectionAsync(ct);

        // Track the run immediately so a crash mid-dump leaves a visible RUNNING record
        // rather than an unaccounted-for file.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO backup_run
                (id, company_id, trigger, status, gfs_class, target_id, target_kind, target_path, updated_by)
            VALUES (@Id, NULL, 'PRE_UPDATE', 'RUNNING', 'DAILY', @TargetId, @TargetKind, @TargetPath, NULL)
            """,
            new { Id = runId, TargetId = target.Id, TargetKind = target.Kind, TargetPath = target.Path }, cancellationToken: ct));

        try
        {
            // Logged at warning level so the snapshot shows up alongside migration output;
            // FromSchema is null on a fresh database.
            _log.LogWarning("Pre-upgrade snapshot starting before {Pending} pending migration(s) (schema {FromSchema} → {ToSchema}, version {ToVersion}) → target {Target}",
                ctx.PendingCount, ctx.FromSchema ?? "(fresh)", ctx.ToSchema, ctx.ToVersion, target.Id);

            // Plain (unencrypted) dump of the whole database.
            var outcome = await _backup.RunUnencryptedAsync(target, ct);

            // WRITTEN replaces target_path with the file path the dump actually produced, so the
            // row points at the real file rather than only the configured folder.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE backup_run
                SET status = 'WRITTEN', finished_at = now(), file_name = @FileName,
                    size_bytes = @Size, sha256 = @Sha, target_path = @Path
                WHERE id = @Id
                """,
                new { Id = runId, FileName = outcome.FileName, Size = outcome.SizeBytes, Sha = outcome.Sha256, Path = outcome.FilePath }, cancellationToken: ct));

            // Mirror the snapshot onto the recovery marker.
            _recovery.Write(new UpdateRecoveryRecord
            {
                State = UpdateRecoveryState.SnapshotTaken,
                FromVersion = ctx.FromVersion,
                ToVersion = ctx.ToVersion,
                FromSchema = ctx.FromSchema,
                ToSchema = ctx.ToSchema,
                SnapshotRunId = runId,
                SnapshotFile = outcome.FileName,
                SnapshotPath = outcome.FilePath,
                SnapshotSha256 = outcome.Sha256,
                SnapshotTakenAt = DateTimeOffset.UtcNow,
            });

            // Auditing swallows its own errors, so an audit outage never fails a snapshot that is
            // already written and recorded.
            await AuditAsync("update.snapshot.written", runId, new
            {
                trigger = "PRE_UPDATE",
                target = target.Id,
                file = outcome.FileName,
                bytes = outcome.SizeBytes,
                sha256 = outcome.Sha256,
                fromSchema = ctx.FromSchema,
                toSchema = ctx.ToSchema,
                toVersion = ctx.ToVersion,
            }, ct);

            _log.LogWarning("Pre-upgrade snapshot written: {File} ({Size} bytes) — migrations may proceed. Snapshot id {Run}.",
                outcome.FileName, outcome.SizeBytes, runId);

            // Age the PRE_UPDATE snapshots out on their own schedule.
            // Non-fatal: a prune problem must never fail an otherwise-good snapshot.
            try
            {
                // This runs only after a successful write, so the snapshot just taken counts
                // toward the KeepPreUpgrade limit.
                await _retention.PrunePreUpgradeSnapshotsAsync(_options.KeepPreUpgrade, ct);
            }
            catch (Exception pruneEx)
            {
                _log.LogWarning(pruneEx, "Pre-upgrade snapshot: retention prune failed (non-fatal).");
            }

            return new PreUpgradeSnapshotResult(runId, outcome.FileName, outcome.FilePath,
                outcome.SizeBytes, outcome.Sha256, target.Id);
        }
        catch (Exception ex)
        {
            // BackupToolException codes, including failures raised by the dump, are kept; any
            // other exception is recorded as PRE_UPDATE_SNAPSHOT_FAILED.
            var code = ex is BackupToolException bex ? bex.Code : "PRE_UPDATE_SNAPSHOT_FAILED";
            // Best-effort FAILED record on the (still-usable) ledger connection — CancellationToken.None
            // so it still lands if the caller's token already cancelled.
            try
            {
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE backup_run
                    SET status = 'FAILED', finished_at = now(), error_code = @Code, error_detail = @Detail
                    WHERE id = @Id
                    """,
                    new { Id = runId, Code = code, Detail = ex.Message }, cancellationToken: CancellationToken.None));
            }
            catch (Exception recEx)
            {
                _log.LogWarning(recEx, "Pre-upgrade snapshot: could not record FAILED for {Run}", runId);
            }

            // The marker is set to SnapshotFailed even when the FAILED ledger update did not land,
            // so recovery still sees the failure.
            _recovery.Write(new UpdateRecoveryRecord
            {
                State = UpdateRecoveryState.SnapshotFailed,
                FromVersion = ctx.FromVersion,
                ToVersion = ctx.ToVersion,
                FromSchema = ctx.FromSchema,
                ToSchema = ctx.ToSchema,
                FailureDetail = ex.Message,
                FailedAt = DateTimeOffset.UtcNow,
            });

            // CancellationToken.None so the failure audit is still attempted after the caller's
            // token has cancelled.
            await AuditAsync("update.snapshot.failed", runId, new { trigger = "PRE_UPDATE", code, error = ex.Message }, CancellationToken.None);
            _log.LogError(ex, "Pre-upgrade snapshot {Run} FAILED — migrations must not proceed.", runId);
            // Rethrow the original exception rather than wrapping it, so callers still see the
            // BackupToolException code.
            throw; // Fail-closed: the caller must NOT migrate.
        }
    }

    /// <summary>Edge schedule target if LOCAL or DRIVE; else the first LOCAL or DRIVE target.
    /// Never a CLOUD target (unencrypted dump must not leave local disk). Null = none usable.</summary>
    private BackupTarget? ResolveTarget()
    {
        string? scheduleTarget = null;
        // A schedule store that cannot be read is treated as having no scheduled target, and
        // selection falls back to the first local target.
        try { scheduleTarget = _scheduleStore.Get().TargetId; } catch { }

        var scheduled = _options.FindTarget(scheduleTarget);
        if (scheduled is not null && scheduled.Kind is "LOCAL" or "DRIVE")
            return scheduled;

        // Order in Targets decides the fallback; null here makes CaptureAsync fail with
        // PRE_UPDATE_NO_TARGET.
        return _options.Targets.FirstOrDefault(x => x.Kind is "LOCAL" or "DRIVE");
    }

    private async Task AuditAsync(string evt, Guid runId, object data, CancellationToken ct)
    {
        try
        {
            // A fresh scope per write, because this service holds no scoped services of its own.
            await using var scope = _scopes.CreateAsyncScope();
            var audit = scope.ServiceProvider.GetRequiredService<IAuditWriter>();
            await audit.WriteAsync(evt, entity: "backup", entityId: runId, data: data, ct: ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Pre-upgrade snapshot: audit '{Evt}' failed", evt);
        }
    }
}
