using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Talroria.Edge.Data;
using Talroria.Edge.Update;

namespace Talroria.Edge.Update;

/// <summary>
/// Fail-closed gate run BEFORE any migration SQL. It captures a pre-upgrade snapshot
/// via the <see cref="IPreUpgradeSnapshot"/> service; if that capture fails (when
/// required), it throws and the migrations are aborted — migrations never touch a
/// database that has no snapshot. Migration failures are recorded on the update
/// recovery record.
/// </summary>
public static class MigrationSnapshotGate
{
    /// <summary>
    /// Captures a pre-upgrade snapshot before moving from <paramref name="fromSchema"/>
    /// to the last of <paramref name="pendingVersions"/>, or decides there is nothing to
    /// take one of.
    /// </summary>
    /// <remarks>
    /// No snapshot is taken when nothing is pending, when snapshots are disabled, on a
    /// Development host, on a demo database, or on a fresh install; those cases log and
    /// return rather than fail.
    /// </remarks>
    public static void EnsurePreUpgradeSnapshot(
        IServiceProvider services,
        int appliedCount,
        string fromSchema,
        IReadOnlyList<string> pendingVersions,
        string toVersion,
        ILogger logger)
    {
        // With nothing pending there is no transition, so the configuration is never read.
        if (pendingVersions.Count == 0) return;
        var config = services.GetRequiredService<IConfiguration>();
        // A missing key falls back to the default (enabled), not to "off": an absent
        // setting must not silently remove the safety net.
        if (!config.GetValue("Talroria:Update:PreUpgradeSnapshot:Enabled", true))
        {
            logger.LogInformation(
                "Pre-upgrade snapshot disabled by config — applying {Count} migration(s) without one.",
                pendingVersions.Count);
            return;
        }
        var environment = services.GetService<IHostEnvironment>();
        // With no host environment registered, this is not treated as Development and the checks
        // carry on.
        if (environment is not null && environment.IsDevelopment())
        {
            logger.LogDebug("Pre-upgrade snapshot skipped (Development host).");
            return;
        }
        // A demo database holds no customer data, so there is no "before" worth capturing.
        if (DataMode.IsDemo)
        {
            logger.LogDebug("Pre-upgrade snapshot skipped (demo database).");
            return;
        }
        // A database with nothing applied yet is a fresh install — there is no prior
        // state to restore to.
        if (appliedCount == 0)
        {
            logger.LogInformation(
                "Fresh install — no pre-upgrade snapshot (applying {Count} migration(s) to a new database).",
                pendingVersions.Count);
            return;
        }
        // As with Enabled, a missing key means required, so the gate fails closed by default.
        var required = config.GetValue("Talroria:Update:PreUpgradeSnapshot:Required", true);
        var service = services.GetService<IPreUpgradeSnapshot>();
        var recovery = services.GetService<IUpdateRecovery>();

        // Skipping the service is allowed only when Required=false; otherwise its absence aborts
        // just like a failed capture.
        if (service is null)
        {
            var msg = "Pre-upgrade snapshot service is not registered but pending migrations exist.";
            if (required)
                throw new InvalidOperationException(msg + " Aborting migrations (fail-closed).");
            logger.LogError("{Msg} Proceeding because Talroria:Update:PreUpgradeSnapshot:Required=false.", msg);
            return;
        }
        // ToSchema is the last pending entry, so pendingVersions must be in apply order;
        // FromVersion is null when no recovery record is registered.
        var ctx = new PreUpgradeContext(
            FromVersion: recovery?.Current().FromVersion,
            ToVersion: toVersion,
            FromSchema: fromSchema,
            ToSchema: pendingVersions[^1],
            PendingCount: pendingVersions.Count);
        // This call blocks until the capture finishes, because the gate has to complete before any
        // migration SQL runs; no cancellation is passed, so the capture is not cut short.
        try
        {
            // Gate: throws if the snapshot cannot be produced/verified.
            var result = service.CaptureAsync(ctx, CancellationToken.None).GetAwaiter().GetResult();
            logger.LogWarning(
                "Pre-upgrade snapshot {Run} complete ({File}) — proceeding with {Count} migration(s).",
                result.RunId, result.FileName, pendingVersions.Count);
        }
        catch (Exception ex) when (!required)
        {
            // This filter runs first and swallows the failure only when it is opted out; otherwise
            // the next catch wraps it.
            logger.LogError(ex,
                "Pre-upgrade snapshot FAILED, but Talroria:Update:PreUpgradeSnapshot:Required=false — proceeding with migrations WITHOUT a snapshot (operator opted out of fail-closed).");
        }
        catch (Exception ex)
        {
            // Fail-closed: no snapshot, no migrations.
            throw new InvalidOperationException(
                "Pre-upgrade snapshot failed and could not protect the database, so migrations were aborted (fail-closed). " +
                "The database is unchanged and on its previous version. Fix the backup configuration and restart, or set " +
                "Talroria:Update:PreUpgradeSnapshot:Required=false to boot without a snapshot (NOT recommended). Cause: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Records a migration failure on the update recovery record so the failed state and
    /// the snapshot taken before it can be found for a restore.
    /// </summary>
    public static void RecordMigrationFailure(IServiceProvider services, string failedVersion,
        Exception error, ILogger logger)
    {
        // Recording must never replace the migration error, so every exception here is logged and
        // dropped.
        try
        {
            var recovery = services.GetService<IUpdateRecovery>();
            if (recovery is null) return;
            var rec = recovery.Current();
            // Only a record that shows a snapshot was taken gets marked; otherwise there is
            // nothing to point a restore at, and a record that is already marked is left as it is.
            if (rec.State != UpdateRecoveryState.SnapshotTaken) return;
            recovery.Write(rec with
            {
                State = UpdateRecoveryState.MigrationFailed,
                FailedMigration = failedVersion,
                FailureDetail = error.Message,
                FailedAt = DateTimeOffset.UtcNow
            });
            // This log reports the snapshot from the record that was read before the write, and
            // that is the snapshot taken before this migration.
            logger.LogError(
                "Migration {Version} failed. A pre-upgrade snapshot ({File}, id {Run}) is available to restore from — see Settings ▸ Backup, or the update-recovery record.",
                failedVersion, rec.SnapshotFile, rec.SnapshotRunId);
        }
        catch (Exception recErr)
        {
            logger.LogWarning(recErr, "Could not write migration-failure recovery record for {Version}.", failedVersion);
        }
    }
}
