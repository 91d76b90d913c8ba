/*
 * Admin endpoints that preview, run and list one company's data reset, with Dapper queries over an
 * Npgsql data source. Preview and run share two checks: server-wide blockers from BlockersAsync
 * and per-company blockers and filed-VAT warnings from CompanySafeguardsAsync. RunAsync repeats
 * every preview check. It then validates the confirmation name and backup passphrase, takes a
 * backup through BackupRunsApi and restore-tests it. Only after that does it hand the company to
 * DataResetService.ExecuteAsync. HistoryAsync reads back the audit rows that a reset leaves under
 * the "admin.data-reset" event.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Backup;
using Talroria.Edge.Data;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Wipes ONE company's business data so the operator can hand the server to the
/// customer clean. Gated on the backups feature: a reset only runs after a safety backup has been taken
/// and restore-verified.
/// </summary>
internal static class DataResetApi
{
    /// <summary>
    /// Blockers stop a run outright. Warnings are only shown. FiledVatPeriods holds the period
    /// labels that RunAsync requires the caller to acknowledge before it proceeds.
    /// </summary>
    internal sealed record ResetSafeguards(
        List<string> Blockers, List<string> Warnings, List<string> FiledVatPeriods);

    /// <summary>
    /// Counted in UTF-16 characters by string.Length, so an 11-character passphrase is rejected and
    /// a 12-character one passes.
    /// </summary>
    const int MinPassphraseLength = 12;

    /// <summary>
    /// Read-only: it counts what each scope would remove and reports backup readiness, but changes
    /// nothing, so its CanRun answer can be stale by the time RunAsync executes.
    /// </summary>
    public static async Task<IResult> PreviewAsync(IEntitlements ent, BackupOptions options, BackupConfigState configState,
        NpgsqlDataSource db, RequestScope scope, IRestoreJobs jobs, IMaintenanceGate gate,
        IPgToolLocator tools, IBackupService backup, CancellationToken ct)
    {
        // A non-null result from FeatureGate is the ready-made error response, returned unchanged.
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var companyName = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT name FROM company WHERE id = @C AND NOT is_deleted",
            new { C = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // A missing or soft-deleted company row gives 404 before any blocker or row count is
        // computed.
        if (companyName is null) return ApiErrors.NotFound("This company no longer exists.");

        // Company-level blockers are appended to the server-wide list, so a single CanRun flag
        // covers both kinds.
        var blockers = await BlockersAsync(conn, jobs, gate, ct);
        var safeguards = await CompanySafeguardsAsync(conn, companyId, ct);
        blockers.AddRange(safeguards.Blockers);

        // Both scopes are counted on every preview, so the client can compare them without a
        // second request.
        var txRows = await DataResetService.PreviewAsync(conn, companyId, DataResetScope.Transactions, ct);
        var allRows = await DataResetService.PreviewAsync(conn, companyId, DataResetScope.AllBusinessData, ct);

        // Each scope's total is the sum of its per-table Rows, so tables with 2 and 5 rows show 7.
        var scopes = new List<DataResetScopeDto>
        {
            new("TRANSACTIONS",
                "Transactions only",
                "Every document, voucher, ledger row, POS/HR/VAT transaction and their numbering. Masters stay untouched.",
                txRows, txRows.Sum(r => r.Rows)),
            new("ALL_BUSINESS_DATA",
                "Transactions + items, parties and price lists",
                "Everything above, plus items, customers/suppliers, BOMs, price lists, discount rules and any custom " +
                "chart-of-accounts entries nothing else still uses.",
                allRows, allRows.Sum(r => r.Rows)),
        };

        // The preview reports on the first non-CLOUD target only; RunAsync may use a different
        // target when the request names one.
        var backupState = await BackupStateAsync(conn, options, configState, tools, backup, ct);

        return Results.Ok(new DataResetPreviewDto(
            DataMode.Current(), // the tool only ever operates on the LIVE company DB
            companyId, companyName,
            CanRun: blockers.Count == 0,
            Blockers: blockers, Scopes: scopes,
            AlwaysKept: DataResetService.AlwaysKept.ToList(),
            Backup: backupState,
            Warnings: safeguards.Warnings, FiledVatPeriods: safeguards.FiledVatPeriods));
    }

    /// <summary>
    /// Order matters: every cheap check and all input validation come before the backup, and the
    /// backup must be taken and restore-verified before any data is deleted. Any failure before
    /// ExecuteAsync returns an error with the company data untouched.
    /// </summary>
    public static async Task<IResult> RunAsync(DataResetRunRequestDto? req, IEntitlements ent,
        BackupOptions options, BackupConfigState configState, IBackupService backupSvc, IRestoreVerifier verifier,
        IRestoreJobs jobs, IMaintenanceGate gate, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit,
        Microsoft.Extensions.Logging.ILoggerFactory logs, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        if (req is null) return ApiErrors.Validation("A scope, the company name and a backup passphrase are required.");
        // An unknown scope is rejected before any database connection is opened.
        if (!DataResetScopes.TryParse(req.Scope, out var scopeEnum))
            return ApiErrors.Validation("scope must be TRANSACTIONS or ALL_BUSINESS_DATA.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);

        string? companyName;
        // Re-check EVERYTHING at click time: preview is advisory, this is the gate.
        await using (var precheck = await db.OpenConnectionAsync(ct))
        {
            // This connection is disposed at the end of the block, before the backup starts, so it
            // is not held open while the backup and verification run.
            companyName = await precheck.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT name FROM company WHERE id = @C AND NOT is_deleted",
                new { C = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct));
            if (companyName is null) return ApiErrors.NotFound("This company no longer exists.");

            var blockers = await BlockersAsync(precheck, jobs, gate, ct);
            var safeguards = await CompanySafeguardsAsync(precheck, companyId, ct);
            blockers.AddRange(safeguards.Blockers);
            // All blocker messages are joined with spaces into one conflict message, so the caller
            // sees every reason at once.
            if (blockers.Count > 0) return ApiErrors.Conflict("DATA_RESET_BLOCKED", string.Join(" ", blockers));

            // Filed VAT returns are not a blocker. They only need explicit acknowledgement, which
            // is reported as a 422 with its own error code.
            if (safeguards.FiledVatPeriods.Count > 0 && !req.AcknowledgeFiledVat)
                return Results.Json(new ApiError("FILED_VAT_NOT_ACKNOWLEDGED",
                    $"{safeguards.FiledVatPeriods.Count} filed VAT return(s) would be removed " +
                    $"({string.Join(", ", safeguards.FiledVatPeriods)}). Tick the box confirming you keep your own " +
                    "copies and the safety backup, then run the reset again."), statusCode: 422);

            // The typed name is trimmed, then compared ordinally and case-sensitively, so "acme
            // ltd" does not confirm "Acme Ltd". A null value counts as an empty string and fails.
            if (!string.Equals((req.ConfirmName ?? "").Trim(), companyName, StringComparison.Ordinal))
                return ApiErrors.Validation("Type the company name exactly to confirm: \"" + companyName +
                    "\". This cannot be undone except by restoring the safety backup.");
        }

        // The passphrase itself is not trimmed, so leading and trailing spaces count toward its
        // length and must match the confirmation.
        var passphrase = req.BackupPassphrase ?? "";
        if (passphrase.Length < MinPassphraseLength)
            return ApiErrors.Validation($"The safety-backup passphrase must be at least {MinPassphraseLength} characters.");
        // This check runs after the length check, so a short passphrase is always reported as too
        // short rather than as a mismatch.
        if (!string.Equals(passphrase, req.BackupPassphraseConfirm, StringComparison.Ordinal))
            return ApiErrors.Validation("The two backup passphrases do not match. They must be identical, or the safety " +
                "backup this reset takes first can never be opened again.");

        if (!configState.IsUsable)
            return ApiErrors.Conflict("BACKUP_NOT_CONFIGURED",
                "A working backup destination is required before this can run: " + configState.Problem);
        // An explicit target id wins. Otherwise the first configured target whose Kind is not
        // "CLOUD" is used, the same choice the preview reports.
        var target = options.FindTarget(req.BackupTargetId) ??
                     options.ConfiguredTargets.FirstOrDefault(t => t.Kind != "CLOUD");
        if (target is null) return ApiErrors.Conflict("BACKUP_NOT_CONFIGURED", "No backup destination is configured.");
        // Checking reachability before the backup avoids starting a long backup that cannot be
        // written.
        var (reachable, note) = await BackupRunsApi.ProbeTargetAsync(target, ct);
        if (!reachable) return ApiErrors.Conflict("TARGET_UNAVAILABLE", note ?? "That backup destination is not available.");

        // When backupFailure is null, backupRow is treated as present and dereferenced with the
        // null-forgiving operator below.
        var (backupRow, backupFailure) = await BackupRunsApi.RunBackupCoreAsync(
            target, passphrase, backupSvc, db, scope, audit, logs, ct);
        if (backupFailure is not null) return backupFailure;

        // Two failure paths exist: the verification could not run at all, or it ran and did not
        // pass. Both stop the reset, but their messages differ in how far the backup can be
        // trusted.
        var (verify, _, verifyFailure) = await BackupRunsApi.VerifyBackupCoreAsync(
            backupRow!.id, passphrase, verifier, db, scope, audit, ct);
        if (verifyFailure is not null)
            return ApiErrors.Conflict("BACKUP_NOT_VERIFIED",
                "The safety backup was taken but could not be restore-tested, so the reset did not run. "
                + "The backup is in your history if you want to investigate it directly.");
        if (verify is null || !verify.Passed)
            return ApiErrors.Conflict("BACKUP_NOT_VERIFIED",
                "The safety backup did not pass its restore test, so the reset did not run. Nothing was changed. "
                + "The unverified backup is in your history — do not rely on it as a restore point.");

        // A missing user record still produces an actor, named "unknown", so the reset audit row
        // always has a name.
        var actor = new DataResetActor(userId, user?.Username ?? "unknown");
        await using var conn = await db.OpenConnectionAsync(ct);
        DataResetOutcome r;
        try
        {
            // backupVerified is passed as true because this point is reached only after the
            // verification passed.
            r = await DataResetService.ExecuteAsync(conn, companyId, scopeEnum, actor,
                backupRow.id, backupRow.file_name, backupVerified: true, ct);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes a 409 with its message; any other exception
            // propagates to the caller unchanged.
            return ApiErrors.Conflict("DATA_RESET_FAILED", ex.Message);
        }
        // The duration is rounded to one decimal place, so 12.34 s is reported as 12.3. The
        // summary counts only tables with at least one removed row.
        return Results.Ok(new DataResetResultDto(
            DataResetScopes.Wire(scopeEnum), companyId, companyName, backupRow.id,
            backupRow.file_name ?? "", target.Id, BackupVerified: true,
            r.Removed, r.TotalRemoved, r.NumberingSeriesReset, r.AuditId,
            Math.Round(r.Duration.TotalSeconds, 1),
            $"{r.TotalRemoved:N0} rows removed across {r.Removed.Count(kv => kv.Value > 0)} tables. " +
            $"Safety backup {backupRow.file_name} was taken and restore-verified first — restore it to undo this."));
    }

    /// <summary>
    /// Returns at most the 100 newest resets for the current company, newest first. The id breaks
    /// ties between rows with the same timestamp.
    /// </summary>
    public static async Task<IResult> HistoryAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Missing JSON keys fall back to '', 0 or false through COALESCE. The actor comes from the
        // live username when the user row still exists, otherwise from the name stored in the
        // audit data.
        var rows = await conn.QueryAsync<HistoryRow>(new CommandDefinition(
            """
            SELECT a.id AS AuditId, a.at AS At,
                   COALESCE(u.username::text, a.data->>'actor') AS Actor,
                   COALESCE(a.data->>'scope', '') AS Scope,
                   COALESCE((a.data->>'totalRemoved')::bigint, 0) AS TotalRemoved,
                   COALESCE((a.data->>'numberingSeriesReset')::int, 0) AS NumberingSeriesReset,
                   a.data->>'backupFile' AS BackupFile,
                   COALESCE((a.data->>'backupVerified')::boolean, false) AS BackupVerified,
                   COALESCE((a.data->>'durationMs')::bigint, 0) AS DurationMs
            FROM audit_log a
            LEFT JOIN app_user u ON u.id = a.user_id
            WHERE a.event = @Event AND a.company_id = @C AND NOT a.is_deleted
            ORDER BY a.at DESC, a.id DESC
            LIMIT 100
            """,
            new { Event = "admin.data-reset", C = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // A timestamp of Unspecified kind is taken as already UTC, and any other kind is converted
        // to UTC. A duration of 1534 ms is returned as 1.5 seconds.
        return Results.Ok(rows.Select(r => new DataResetHistoryDto(
            r.AuditId, new DateTimeOffset(r.At.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(r.At, DateTimeKind.Utc) : r.At.ToUniversalTime()),
            r.Actor, r.Scope, r.TotalRemoved, r.NumberingSeriesReset, r.BackupFile, r.BackupVerified,
            Math.Round(r.DurationMs / 1000d, 1))).ToList());
    }

    /// <summary>
    /// Three independent queries, all scoped to companyId and skipping soft-deleted rows. The first
    /// two produce blockers and the third produces warnings plus the period list.
    /// </summary>
    internal static async Task<ResetSafeguards> CompanySafeguardsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var blockers = new List<string>();
        var warnings = new List<string>();

        // Open shifts: cash may be handed over mid-count and a Z never produced. Resetting under an open
        // shift would silently void a cash count the operator is still relying on — make them close it.
        var openShifts = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT terminal FROM pos_shift
            WHERE company_id = @C AND closed_at IS NULL AND NOT is_deleted
            ORDER BY opened_at
            """, new { C = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
        // The count includes every open shift, but the till list is de-duplicated, so two open
        // shifts on till T1 read "2 POS shift(s) ... (till T1)".
        if (openShifts.Count > 0)
            blockers.Add(openShifts.Count + " POS shift(s) are still open (till " + string.Join(", ", openShifts.Distinct())
                + "). Close every shift first (POS > Shifts), so no cash count is lost.");

        // Queued/sending e-invoices: the queue references the document being removed, so it cannot drain
        // once its document is gone — it would be a permanent FAILED row nobody can explain.
        var pendingEinvoice = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT count(*) FROM einvoice_queue
            WHERE company_id = @C AND status IN ('QUEUED','SENDING') AND NOT is_deleted
            """, new { C = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Only QUEUED and SENDING rows block; entries in any other status do not stop the reset.
        if (pendingEinvoice > 0)
            blockers.Add(pendingEinvoice + " e-invoice(s) are queued to be sent to the tax system. "
                + "Let them finish, or cancel them under VAT > E-invoices, first.");

        // Filed VAT: the only legal record of declared tax. Warn — never silently remove.
        var filed = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT COALESCE(NULLIF(period_label, ''), period) FROM vat_return
            WHERE company_id = @C AND status = 'FILED' AND NOT is_deleted
            ORDER BY COALESCE(period_start, filed_at::date), period
            """, new { C = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
        // Each label is period_label, or period when the label is empty or null. The same list is
        // returned as FiledVatPeriods for the acknowledgement check.
        if (filed.Count > 0)
            warnings.Add(filed.Count + " FILED VAT return(s) (" + string.Join(", ", filed)
                + ") would be removed. Filed returns are legal records: keep your copies from the tax authority's "
                + "portal and the safety backup this reset takes, for as long as the law requires.");

        // An empty blockers list here means nothing company-specific stops the reset.
        return new ResetSafeguards(blockers, warnings, filed);
    }

    /// <summary>
    /// Checks that do not depend on the company: data mode, a running restore, and registered sync
    /// devices.
    /// </summary>
    static async Task<List<string>> BlockersAsync(NpgsqlConnection conn, IRestoreJobs jobs, IMaintenanceGate gate, CancellationToken ct)
    {
        var blockers = new List<string>();
        if (DataMode.Current() != "live")
            blockers.Add("This runs against the LIVE company database only. You are currently in Demo mode.");
        // Either an active maintenance gate or a latest restore job still in the RUNNING state
        // blocks the reset.
        if (gate.IsActive || jobs.Latest()?.State == "RUNNING")
            blockers.Add("A backup restore is running. Wait for it to finish first.");

        // Registered sync devices: wiping this company would leave branch/mobile clients pulling outbox
        // rows that reference business data that is gone. Not a thing to do silently.
        var devices = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT count(*) FROM sync_device WHERE NOT is_deleted", flags: CommandFlags.Buffered, cancellationToken: ct));
        // The count covers every non-deleted sync_device row, with no company filter, so any one
        // device adds this blocker.
        if (devices > 0)
            blockers.Add("Sync devices are registered for this company — resetting would desync every branch/mobile " +
                "device. Remove them first.");
        return blockers;
    }

    /// <summary>
    /// Collects the backup readiness shown in the preview: configuration from configState, the
    /// pg_dump/pg_restore tools from BackupRunsApi.ToolsStateAsync.
    /// </summary>
    static async Task<DataResetBackupStateDto> BackupStateAsync(NpgsqlConnection conn, BackupOptions options,
        BackupConfigState configState, IPgToolLocator tools, IBackupService backup, CancellationToken ct)
    {
        var (toolsOk, toolsProblem) = await BackupRunsApi.ToolsStateAsync(tools, backup, ct);
        var target = options.ConfiguredTargets.FirstOrDefault(t => t.Kind != "CLOUD");
        var targetAvailable = false; string? targetNote = null;
        // The target probe is skipped when no non-CLOUD target exists, leaving TargetAvailable
        // false and TargetNote null.
        if (target is not null) (targetAvailable, targetNote) = await BackupRunsApi.ProbeTargetAsync(target, ct);

        // The aggregate query always returns exactly one row, so QuerySingleAsync does not throw
        // on an empty table. The MAX values come back null and the count comes back 0.
        var recent = await conn.QuerySingleAsync<(DateTimeOffset? LastRunAt, DateTimeOffset? LastVerifiedAt, long FreshCount)>(new CommandDefinition(
            """
            SELECT
              MAX(started_at) FILTER (WHERE status <> 'RUNNING')                                       AS "LastRunAt",
              MAX(restore_verified_at)                                                                  AS "LastVerifiedAt",
              COUNT(*) FILTER (WHERE status IN ('WRITTEN','VERIFIED') AND started_at > now() - interval '24 hours') AS "FreshCount"
            FROM backup_run WHERE NOT is_deleted
            """, flags: CommandFlags.Buffered, cancellationToken: ct));

        // FreshBackupExists is true when at least one run with status WRITTEN or VERIFIED started
        // within the past 24 hours.
        return new DataResetBackupStateDto(
            Configured: configState.IsUsable, ConfigProblem: configState.Problem,
            ToolsAvailable: toolsOk, ToolsProblem: toolsProblem,
            TargetId: target?.Id, TargetLabel: target?.Label, TargetPath: target?.Path,
            TargetAvailable: targetAvailable, TargetNote: targetNote,
            LastRunAt: recent.LastRunAt?.ToString("O"),
            LastVerifiedAt: recent.LastVerifiedAt?.ToString("O"),
            FreshBackupExists: recent.FreshCount > 0);
    }

    /// <summary>
    /// Property names match the SQL column aliases, which is how Dapper maps each audit row onto
    /// this record.
    /// </summary>
    private sealed record HistoryRow(
        Guid AuditId,
        DateTime At,
        string? Actor,
        string Scope,
        long TotalRemoved,
        int NumberingSeriesReset,
        string? BackupFile,
        bool BackupVerified,
        long DurationMs);
}
