// Data reset (#42) — HTTP surface for Talroria.Edge.Data.DataResetService.
//
// A destructive, irreversible operation, so the shape of every endpoint here is deliberate:
//
//   * PREVIEW is read-only: it shows what a reset WOULD delete, and the exact reason it is currently refusing,
//     before anything is committed.
//   * RUN checks everything, in order:
//       1. entitlement (re-established server-side; this is not a UI guard),
//       2. company id + user id resolved from the session, NEVER the request body,
//       3. no backup restore in flight / live mode only / no sync devices,
//       4. the company name typed back exactly (ConfirmName) — an accidental-dispatch guard,
//       5. a safety backup, right now, to a target that is actually reachable, encrypted with the
//          passphrase the owner just typed — and then restore-VERIFIED against that same passphrase. A backup that
//          cannot be decrypted is useless as a safety net, so refusing to delete data over it is the whole point.
//       6. only then, the delete.
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Preview and run share the entitlement gate, company lookup and blocker list, so a reset the
/// preview allows is checked again identically on run.
/// </summary>
internal static class DataResetApi
{
    /// <summary>Minimum length for the safety-backup passphrase typed into the confirmation screen.</summary>
    private const int MinPassphraseLength = 12;

    /// <summary>GET /data-reset/preview — what a reset would do, what it would delete, and whether it is currently allowed.</summary>
    public static async Task<IResult> PreviewAsync(
        IEntitlements ent, Backup.BackupOptions options, Backup.BackupConfigState configState,
        NpgsqlDataSource db, RequestScope scope, Backup.IRestoreJobs jobs, Backup.IMaintenanceGate gate, CancellationToken ct)
    {
        // Preview sits behind the same DataImport entitlement as run, so the deletion counts are
        // not shown to tenants who cannot reset.
        IResult? gate2 = ApiErrors.FeatureGate(ent, Feature.DataImport);
        if (gate2 is not null) return gate2;

        Guid companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        string? companyName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT name FROM company WHERE id = @C AND NOT is_deleted", new { C = companyId }, cancellationToken: ct));
        // A soft-deleted company is treated as missing, so neither preview nor run acts on it.
        if (companyName is null) return ApiErrors.NotFound("This company no longer exists.");

        var blockers = await BlockersAsync(conn, jobs, gate, ct);

        // Per-table counts for BOTH scopes (only the selected one is deleted). TRANSACTIONS ⊆ ALL_BUSINESS_DATA.
        var transactionRows = await Data.DataResetService.PreviewAsync(conn, companyId, Data.DataResetScope.Transactions, ct);
        // Both scopes are counted even though only one will run, so the UI can compare them; the
        // Transactions set is contained in the AllBusinessData set.
        var allRows = await Data.DataResetService.PreviewAsync(conn, companyId, Data.DataResetScope.AllBusinessData, ct);

        var scopes = new List<DataResetScopeDto>
        {
            new("TRANSACTIONS", "Transactions only",
                "Every document, voucher, ledger row, POS/HR/VAT transaction and their numbering. Masters stay untouched.",
                transactionRows, transactionRows.Sum(r => r.Rows)),
            new("ALL_BUSINESS_DATA", "Transactions + items, parties and price lists",
                "Everything above, plus items, customers/suppliers, BOMs, price lists, discount rules and any custom chart-of-accounts entries nothing else still uses.",
                allRows, allRows.Sum(r => r.Rows)),
        };

        var backupState = await BackupStateAsync(conn, options, configState, ct);

        // AllowedToRun reflects only the blockers; the name confirmation, passphrase and backup
        // checks are applied only on run.
        return Results.Ok(new DataResetPreviewDto(
            Data.DataMode.Current(), companyId, companyName,
            AllowedToRun: blockers.Count == 0, Blockers: blockers,
            Scopes: scopes, AlwaysKept: Data.DataResetService.AlwaysKept.ToList(),
            Backup: backupState));
    }

    /// <summary>
    /// POST /data-reset/run. Blocking — the safety backup, its restore test and the delete all run to completion
    /// inside the response.
    /// </summary>
    public static async Task<IResult> RunAsync(
        DataResetRunRequestDto? req, IEntitlements ent,
        Backup.BackupOptions options, Backup.BackupConfigState configState, Backup.IBackupService backupSvc,
        Backup.IRestoreVerifier verifier, Backup.IRestoreJobs jobs, Backup.IMaintenanceGate gate,
        NpgsqlDataSource db, RequestScope scope, Security.IAuditWriter audit, ILoggerFactory logs, CancellationToken ct)
    {
        IResult? gate2 = ApiErrors.FeatureGate(ent, Feature.DataImport);
        if (gate2 is not null) return gate2;

        if (req is null)
            return ApiErrors.Validation("A scope, the company name and a backup passphrase are required.");

        // The scope is validated before any database or backup work, so a bad value costs nothing.
        if (!Data.DataResetScopes.TryParse(req.Scope, out var scopeEnum))
            return ApiErrors.Validation("scope must be TRANSACTIONS or ALL_BUSINESS_DATA.");

        // ===== Identity — resolved from the session, NEVER from the request body ===============
        Guid companyId = await scope.CompanyIdAsync(ct);
        // Company and user come only from the session; the request body carries no identity, so a
        // body cannot point the reset at another company.
        Guid userId = await scope.UserIdAsync(ct);
        Security.TalroriaUser? user = await scope.UserAsync(ct);

        string companyName;
        await using (var precheck = await db.OpenConnectionAsync(ct))
        {
            string? name = await precheck.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT name FROM company WHERE id = @C AND NOT is_deleted", new { C = companyId }, cancellationToken: ct));
            if (name is null) return ApiErrors.NotFound("This company no longer exists.");
            companyName = name;

            var blockers = await BlockersAsync(precheck, jobs, gate, ct);
            // All blockers are joined into one message so the owner sees every reason at once
            // rather than one per attempt.
            if (blockers.Count > 0) return ApiErrors.Conflict("DATA_RESET_BLOCKED", string.Join(" ", blockers));

            // Typed back exactly — no trimming the company's own name away, no casing forgiveness.
            if (!string.Equals((req.ConfirmName ?? "").Trim(), companyName, StringComparison.Ordinal))
            {
                return ApiErrors.Validation(
                    "Type the company name exactly to confirm: \"" + companyName +
                    "\". This cannot be undone except by restoring the safety backup.");
            }
        }

        // A missing passphrase becomes empty and fails the length check rather than throwing.
        string passphrase = req.BackupPassphrase ?? "";
        if (passphrase.Length < MinPassphraseLength)
            return ApiErrors.Validation($"The safety-backup passphrase must be at least {MinPassphraseLength} characters.");

        // The owner types it twice because it encrypts the only way back — a single typo
        // would mean the safety backup they just took can never be opened. Refusing here is free; refusing after
        // the (potentially large) backup has been taken would not be.
        if (!string.Equals(passphrase, req.BackupPassphraseConfirm, StringComparison.Ordinal))
            return ApiErrors.Validation("The two backup passphrases do not match. They must be identical, or the safety backup this reset takes first can never be opened again.");

        // =============================================================== SAFETY BACKUP ===
        if (!configState.IsUsable)
        {
            return ApiErrors.Conflict("BACKUP_NOT_CONFIGURED",
                "A working backup destination is required before this can run: " + configState.Problem);
        }

        // An unknown or absent target id falls back to the first non-CLOUD target; if none exists
        // the run is refused.
        var target = options.FindTarget(req.BackupTargetId) ??
                     options.ConfiguredTargets.FirstOrDefault(t => t.Kind != "CLOUD");
        if (target is null) return ApiErrors.Conflict("BACKUP_NOT_CONFIGURED", "No backup destination is configured.");

        // The target is probed before the backup starts so an unreachable destination fails fast
        // instead of after a long backup.
        var (targetOk, targetProblem) = await BackupRunsApi.ProbeTargetAsync(target, ct);
        if (!targetOk) return ApiErrors.Conflict("TARGET_UNAVAILABLE", targetProblem ?? "That backup destination is not available.");

        var (backupRow, backupErr) = await BackupRunsApi.RunBackupCoreAsync(target, passphrase, backupSvc, db, scope, audit, logs, ct);
        if (backupErr is not null) return backupErr;

        // Verification uses the same passphrase as the backup, proving that the key just typed can
        // actually decrypt it.
        var (verify, verifiedRow, verifyErr) = await BackupRunsApi.VerifyBackupCoreAsync(backupRow.id, passphrase, verifier, db, scope, audit, ct);
        // A verify error and a failed verification both stop the reset; data is never deleted over
        // an unconfirmed backup.
        if (verifyErr is not null)
            return ApiErrors.Conflict("BACKUP_NOT_VERIFIED",
                "The safety backup was taken but could not be restore-tested, so the reset did not run. The backup is in your history if you want to investigate it directly.");
        if (verify is null || !verify.Passed)
        {
            // A backup we could not confirm is no safety net at all.
            return ApiErrors.Conflict("BACKUP_NOT_VERIFIED",
                "The safety backup did not pass its restore test, so the reset did not run. Nothing was changed. " +
                "The unverified backup is in your history — do not rely on it as a restore point.");
        }

        // =============================================================== RESET ===
        var actor = new Data.DataResetActor(userId, user?.Username ?? "unknown");

        // The delete uses a fresh connection, opened only after the backup and its restore test
        // have both succeeded.
        await using var conn = await db.OpenConnectionAsync(ct);
        Data.DataResetOutcome outcome;
        try
        {
            // backupVerified is passed as true only because every path that reaches this line has
            // passed the checks above.
            outcome = await Data.DataResetService.ExecuteAsync(
                conn, companyId, scopeEnum, actor,
                safetyBackupRunId: backupRow.id, safetyBackupFile: backupRow.file_name, backupVerified: true, ct: ct);
        }
        catch (InvalidOperationException ioe) { return ApiErrors.Conflict("DATA_RESET_FAILED", ioe.Message); }

        // The note counts only tables with at least one removed row; e.g. 1,204 rows across 3
        // tables while other tables removed none.
        return Results.Ok(new DataResetResultDto(
            Scope: Data.DataResetScopes.Wire(scopeEnum), CompanyId: companyId, CompanyName: companyName,
            SafetyBackupRunId: backupRow.id, SafetyBackupFile: backupRow.file_name ?? "", BackupTargetId: target.Id, BackupVerified: true,
            Removed: outcome.Removed, TotalRemoved: outcome.TotalRemoved, NumberingSeriesReset: outcome.NumberingSeriesReset,
            AuditId: outcome.AuditId, DurationSeconds: Math.Round(outcome.Duration.TotalSeconds, 1),
            Note: $"{outcome.TotalRemoved:N0} rows removed across {outcome.Removed.Count(kv => kv.Value > 0)} tables. " +
                  $"Safety backup {backupRow.file_name} was taken and restore-verified first — restore it to undo this."));
    }

    // ------------------------------------------------------------------ checks ------------------

    private static async Task<List<string>> BlockersAsync(
        NpgsqlConnection conn, Backup.IRestoreJobs jobs, Backup.IMaintenanceGate gate, CancellationToken ct)
    {
        var blockers = new List<string>();

        // Demo mode blocks the reset, since it is meant only for the live company database.
        if (Data.DataMode.Current() != "live")
            blockers.Add("This runs against the LIVE company database only. You are currently in Demo mode.");

        // A restore in flight is detected either by the maintenance gate or by the latest restore
        // job still being RUNNING.
        if (gate.IsActive || jobs.Latest()?.State == "RUNNING")
            blockers.Add("A backup restore is running. Wait for it to finish first.");

        // Any non-deleted sync device blocks the reset, since registered devices would be left out
        // of step with the emptied data.
        long syncDevices = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT count(*) FROM sync_device WHERE NOT is_deleted", cancellationToken: ct));
        if (syncDevices > 0)
            blockers.Add("Sync devices are registered for this company — resetting would desync every branch/mobile device. Remove them first.");

        return blockers;
    }

    private static async Task<Talroria.Contracts.DataResetBackupStateDto> BackupStateAsync(
        NpgsqlConnection conn, Backup.BackupOptions options, Backup.BackupConfigState configState, CancellationToken ct)
    {
        // Preview always reports the first non-CLOUD target, the same one run falls back to when
        // no target id is given.
        var target = options.ConfiguredTargets.FirstOrDefault(t => t.Kind != "CLOUD");
        bool targetAvailable = false; string? targetNote = null;
        if (target is not null) (targetAvailable, targetNote) = await BackupRunsApi.ProbeTargetAsync(target, ct);

        // One row: last finished run, last restore-verified run, and how many good backups are from the last 24 hours.
        var (last, verified, fresh) = await conn.QuerySingleAsync<(DateTimeOffset? lastRunAt, DateTimeOffset? lastVerifiedAt, long freshCount)>(new CommandDefinition(
            @"SELECT
  MAX(started_at) FILTER (WHERE status <> 'RUNNING')                                       AS ""LastRunAt"",
  MAX(restore_verified_at)                                                                  AS ""LastVerifiedAt"",
  COUNT(*) FILTER (WHERE status IN ('WRITTEN','VERIFIED') AND started_at > now() - interval '24 hours') AS ""FreshCount""
FROM backup_run WHERE NOT is_deleted", cancellationToken: ct));

        // Ready reflects configuration only; target reachability is reported separately in
        // TargetAvailable.
        return new Talroria.Contracts.DataResetBackupStateDto(
            Ready: configState.IsUsable,
            Blocker: configState.Problem,
            Automatic: true, Reason: null,
            TargetId: target?.Id, TargetLabel: target?.Label, TargetPath: target?.Path,
            TargetAvailable: targetAvailable, TargetNote: targetNote,
            LastRunAt: last?.ToString("O"), LastVerifiedAt: verified?.ToString("O"),
            FreshBackupAvailable: fresh > 0);
    }
}
