/*
 * Runs after an update: polls a health endpoint until it reports healthy, the timeout passes or
 * the token is cancelled, then optionally checks that the ledger nets to zero. If both pass, the
 * recovery record is marked Healthy. Otherwise the record is marked HealthFailed and rollback runs
 * in a fixed order. The previous binaries are restored first, and only if that succeeds is the
 * pre-update snapshot restored into the live database. The record is then marked RolledBack. Each
 * stage writes an audit event, and a failed audit is logged without stopping the flow.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Backup;
using Talroria.Edge.Security;

namespace Talroria.Edge.Update;

/// <summary>
/// Polls the health URL until it answers healthy or the deadline passes. If it never does, rolls back:
/// the previous binaries are put back and the pre-update database snapshot is restored. A healthy answer
/// marks the recovery record healthy.
/// </summary>
public sealed class UpdateHealthGateService(
    IHealthProbe probe,
    IPreviousBuildRestorer binaries,
    IRestoreVerifier restore,
    IUpdateRecovery recovery,
    NpgsqlDataSource db,
    IServiceScopeFactory scopes,
    IConfiguration config,
    ILogger<UpdateHealthGateService> log) : IUpdateHealthGate
{
    public async Task<UpdateHealthResult> VerifyAndRollbackAsync(UpdateHealthRequest req, CancellationToken ct)
    {
        // The URL is taken from the request first, then from configuration, then from the loopback
        // default.
        var healthUrl = !string.IsNullOrWhiteSpace(req.HealthUrl)
            ? req.HealthUrl
            : config["Talroria:Update:HealthUrl"] ?? "http://127.0.0.1:8543/healthz";

        // With a 60 s timeout and a 5 s poll interval, probes that fail quickly give about 12
        // attempts. A probe that starts just before the deadline can finish after it.
        var deadline = DateTimeOffset.UtcNow + req.Timeout;
        var attempts = 0;
        // If the loop never runs, because the timeout is zero or the token is already cancelled,
        // this failed placeholder stands with 0 attempts, and rollback follows.
        var last = new HealthProbeResult(false, null, "not probed");

        while (DateTimeOffset.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            attempts++;
            last = await probe.CheckAsync(healthUrl, ct);
            if (last.Ok) break;

            // Cancellation during the wait ends polling. The last result is still failed, so
            // rollback follows.
            try { await Task.Delay(req.PollInterval, ct); }
            catch (OperationCanceledException) { break; }
        }

        var httpHealthy = last.Ok;
        // Defaults to true, so when the trial-balance check is skipped the HTTP verdict alone
        // decides.
        var bookkeepingBalanced = true;
        string? trialBalance = null;

        if (httpHealthy && req.CheckTrialBalance)
            (bookkeepingBalanced, trialBalance) = await TrialBalanceHealthyAsync(ct);

        if (httpHealthy && bookkeepingBalanced)
        {
            // The with expression copies the current record and changes only State.
            recovery.Write(recovery.Current() with { State = UpdateRecoveryState.Healthy });
            await AuditAsync("update.health.passed", new { url = healthUrl, attempts, tb = trialBalance }, ct);
            log.LogInformation("Update health check passed after {Attempts} probe(s).", attempts);
            return new UpdateHealthResult(true, false, attempts, false, false, null, $"Healthy after {attempts} probe(s).");
        }

        // The trial-balance reason is used only when HTTP passed, so a failed endpoint always
        // reports the probe's last detail.
        var reason = httpHealthy
            ? $"trial balance is not zero after update ({trialBalance})"
            : $"health endpoint never became healthy in {req.Timeout.TotalSeconds:0}s (last: {last.Detail})";

        log.LogError("Update UNHEALTHY — {Reason}. Rolling back.", reason);

        var record = recovery.Current();
        // Snapshot values in the request take precedence over those on the recovery record.
        var snapshotPath = req.SnapshotPath ?? record.SnapshotPath;
        var snapshotRunId = req.SnapshotRunId ?? record.SnapshotRunId;

        // HealthFailed is written before any rollback step, so a run that stops partway leaves
        // this state and reason on record.
        recovery.Write(record with
        {
            State = UpdateRecoveryState.HealthFailed,
            FailureDetail = reason,
            FailedAt = DateTimeOffset.UtcNow
        });

        await AuditAsync("update.health.failed",
            new { url = healthUrl, attempts, reason, snapshotRunId, snapshot = snapshotPath }, ct);

        // No binary swapper: the database is left untouched.
        if (!binaries.IsAvailable)
        {
            log.LogError("{Detail}", "Automatic rollback is unavailable on this in-place installation. The database was left untouched; run the previous installer before restoring its snapshot.");
            await AuditAsync("update.rollback.unavailable", new { reason, snapshotRunId }, ct);
            return new UpdateHealthResult(false, false, attempts, false, false, snapshotPath,
                $"Update failed health checks: {reason}. Automatic rollback is unavailable on this in-place installation. The database was left untouched; run the previous installer before restoring its snapshot.");
        }

        // Binaries first: the database must not be restored under incompatible binaries.
        var binariesRolledBack = false;
        // A thrown exception is treated the same as a false result.
        try { binariesRolledBack = await binaries.RestorePreviousBuildAsync(ct); }
        catch (Exception ex) { log.LogError(ex, "Binary rollback failed."); }

        // Without restored binaries the snapshot is never applied, and the result reports no
        // rollback.
        if (!binariesRolledBack)
        {
            log.LogError("{Detail}", "The previous binaries could not be restored, so the database snapshot was left untouched.");
            await AuditAsync("update.rollback.binary-failed", new { reason, snapshotRunId }, ct);
            return new UpdateHealthResult(false, false, attempts, false, false, snapshotPath,
                $"Update failed health checks: {reason}. The previous binaries could not be restored, so the database snapshot was left untouched.");
        }

        var dbRestored = false;
        var dbDetail = "no snapshot on record to restore";

        // If the path is empty or the file is gone, dbRestored stays false. The record is still
        // marked RolledBack, because the binaries were restored.
        if (!string.IsNullOrWhiteSpace(snapshotPath) && File.Exists(snapshotPath))
        {
            try
            {
                var result = await restore.RestoreUnencryptedIntoLiveAsync(snapshotPath, ct);
                dbRestored = result.Ok;
                // For example: "restored 412 objects, row_version sealed at 9031", or the
                // restore's problems joined with " · ".
                dbDetail = result.Ok
                    ? $"restored {result.TocEntries} objects, row_version sealed at {result.RowVersionSeq}"
                    : "restore failed: " + string.Join(" · ", result.Problems);

                if (!result.Ok) log.LogError("Snapshot restore during rollback FAILED: {Detail}", dbDetail);
            }
            catch (Exception ex)
            {
                dbDetail = "restore threw: " + ex.Message;
                log.LogError(ex, "Snapshot restore during rollback threw.");
            }
        }
        else
        {
            log.LogError("Rollback could not restore the database — snapshot path missing or gone: {Path}", snapshotPath);
        }

        // Current() is read again instead of reusing record, so the HealthFailed reason and time
        // written above are kept alongside the rollback fields.
        recovery.Write(recovery.Current() with
        {
            State = UpdateRecoveryState.RolledBack,
            RolledBackAt = DateTimeOffset.UtcNow,
            BinaryRolledBack = binariesRolledBack,
            DatabaseRestored = dbRestored
        });

        await AuditAsync("update.rolledback",
            new { reason, binariesRolledBack, dbRestored, dbDetail, snapshotRunId, snapshot = snapshotPath }, ct);

        var detail = $"Rolled back: {reason}. Binaries flipped: {binariesRolledBack}. Database: {dbDetail}.";
        log.LogWarning("Update rollback complete. {Detail}", detail);

        // RolledBack is true even when the database was not restored, so callers must check
        // DatabaseRestored separately.
        return new UpdateHealthResult(false, true, attempts, binariesRolledBack, dbRestored, snapshotPath, detail);
    }

    /// <summary>
    /// Trial balance only: debits and credits across live ledger entries must net to zero.
    /// </summary>
    private async Task<(bool Healthy, string Detail)> TrialBalanceHealthyAsync(CancellationToken ct)
    {
        // Sums debit minus credit over entries where neither the entry nor its document is
        // deleted. COALESCE turns an empty ledger into 0, which counts as balanced.
        const string sql = """
            SELECT COALESCE(SUM(g.debit - g.credit), 0)
            FROM gl_entry g
            JOIN doc d ON d.id = g.doc_id
            WHERE NOT g.is_deleted AND NOT d.is_deleted
            """;

        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            var delta = await conn.ExecuteScalarAsync<decimal>(new Dapper.CommandDefinition(sql, cancellationToken: ct));
            // The tolerance is below half a tenth of a cent: a delta of 0.0004 passes, while 0.001
            // fails and reports "delta=0.001".
            return (Math.Abs(delta) < 0.0005m, $"delta={delta:0.####}");
        }
        catch (Exception ex)
        {
            // A bookkeeping probe that cannot run must not strand the update. Fall back to the
            // HTTP verdict and say so plainly.
            log.LogWarning(ex, "Trial-balance health probe could not run; not counting it against the update.");
            // "unavailable" is returned with a healthy verdict, so it appears in the passed audit
            // event as tb.
            return (true, "unavailable");
        }
    }

    private async Task AuditAsync(string evt, object data, CancellationToken ct)
    {
        try
        {
            // Each event gets its own async scope, so the audit writer is resolved and disposed
            // per call. Any failure is logged as a warning and swallowed.
            await using var scope = scopes.CreateAsyncScope();
            var audit = scope.ServiceProvider.GetRequiredService<IAuditWriter>();
            await audit.WriteAsync(evt, entity: "update", data: data, ct: ct);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Update health-gate: audit '{Evt}' failed", evt);
        }
    }
}
