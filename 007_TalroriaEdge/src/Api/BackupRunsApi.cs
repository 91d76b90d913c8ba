/*
 * Settings ▸ Backup: the history of backup runs (table backup_run), taking, verifying, downloading,
 * uploading and restoring them, the daily schedule and the cloud folder. The work itself is the Backup
 * engine's (IBackupService, IRestoreVerifier, IRestoreJobs, IBackupScheduleStore, ICloudBackupStore,
 * ISyncFolderDetector); this class records the runs and shapes the answers. DataResetApi takes its
 * safety backup through ProbeTargetAsync, RunBackupCoreAsync and VerifyBackupCoreAsync.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Backup;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Every public handler except CloudStatus opens with the Backups feature gate; CloudStatus instead
/// reports the entitlement in its answer, and the internal helpers have no gate.
/// </summary>
internal static class BackupRunsApi
{
    /// <summary>The same floor the data reset puts on the passphrase of its safety backup.</summary>
    const int MinPassphraseLength = 12;

    /// <summary>The word a real (not dry-run) restore must be confirmed with.</summary>
    const string RestoreConfirmWord = "RESTORE";

    /// <summary>One session-level lock for every backup writer (RestoreJobService takes the same one).</summary>
    const string BackupLockSql = "SELECT pg_try_advisory_lock(hashtext('talroria.backup.run'))";
    /// <summary>
    /// Must hash the same text as BackupLockSql, or it would release a different key; PostgreSQL
    /// answers false, with a warning, when this session does not hold the lock.
    /// </summary>
    const string BackupUnlockSql = "SELECT pg_advisory_unlock(hashtext('talroria.backup.run'))";

    /// <summary>
    /// restore_verify_detail is jsonb and is cast to text so it lands in RunRow's string property;
    /// these names must match RunRow's properties, as StatusAsync and LoadRunAsync both map through
    /// them.
    /// </summary>
    const string RunColumns = """
        id, started_at, finished_at, trigger, status, gfs_class, target_id, target_kind, target_path,
        file_name, size_bytes, sha256, artifact_state, restore_verified_at,
        restore_verify_detail::text AS restore_verify_detail, error_code, error_detail
        """;

    /// <summary>One backup_run row; the property names are the column names Dapper maps.</summary>
    internal sealed class RunRow
    {
        public Guid id { get; set; }
        public DateTime started_at { get; set; }
        public DateTime? finished_at { get; set; }
        /// <summary>
        /// Values written in this class: RUNNING, WRITTEN, FAILED and VERIFIED.
        /// </summary>
        public string trigger { get; set; } = "";
        public string status { get; set; } = "";
        /// <summary>
        /// Manual and uploaded runs are both recorded as DAILY here.
        /// </summary>
        public string? gfs_class { get; set; }
        public string? target_id { get; set; }
        public string? target_kind { get; set; }
        /// <summary>
        /// Inserted as the target folder, then replaced by the written file's full path;
        /// ArtifactAsync and DiscoveredFilesAsync treat it as the file path.
        /// </summary>
        public string? target_path { get; set; }
        public string? file_name { get; set; }
        public long? size_bytes { get; set; }
        public string? sha256 { get; set; }
        /// <summary>
        /// PRUNED makes ArtifactAsync refuse the run, and ArtifactAsync sets MISSING when the file
        /// is gone.
        /// </summary>
        public string artifact_state { get; set; } = "PRESENT";
        public DateTime? restore_verified_at { get; set; }
        /// <summary>
        /// The JSON text that RestoreVerifier.Describe produced; Summary turns it back into a
        /// summary.
        /// </summary>
        public string? restore_verify_detail { get; set; }
        public string? error_code { get; set; }
        /// <summary>
        /// A failed backup stores its error code here, a failed verification sets VERIFY_FAILED,
        /// and a passed verification clears both error fields.
        /// </summary>
        public string? error_detail { get; set; }
    }

    // ------------------------------------------------------------------ history / status ----------

    public static async Task<IResult> StatusAsync(IEntitlements ent, BackupOptions options, BackupConfigState state,
        IPgToolLocator tools, IBackupService backup, NpgsqlDataSource db, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        // Tool problems are reported inside the status rather than answered as an error.
        var (toolsOk, toolsProblem) = await ToolsStateAsync(tools, backup, ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The twenty newest live runs, newest first; they fill both the history list and the
        // last-run fields.
        var recent = (await conn.QueryAsync<RunRow>(new CommandDefinition(
            $"SELECT {RunColumns} FROM backup_run WHERE NOT is_deleted ORDER BY started_at DESC LIMIT 20",
            cancellationToken: ct))).ToList();
        // One row per target id. LastStatus is element 1 (PostgreSQL arrays start at 1) of the
        // finished runs' statuses ordered newest first, so a RUNNING run never counts, and it is
        // null when a target has only running runs. TotalRuns counts every live row, running and
        // failed ones included.
        var perTarget = (await conn.QueryAsync<TargetTotals>(new CommandDefinition(
            """
            SELECT target_id AS TargetId,
                   (array_agg(status ORDER BY started_at DESC) FILTER (WHERE status <> 'RUNNING'))[1] AS LastStatus,
                   MAX(started_at) FILTER (WHERE status <> 'RUNNING') AS LastRunAt,
                   MAX(restore_verified_at) AS LastVerifiedAt,
                   COUNT(*) FILTER (WHERE status = 'VERIFIED') AS VerifiedCount,
                   COUNT(*) AS TotalRuns
            FROM backup_run WHERE NOT is_deleted
            GROUP BY target_id
            """, cancellationToken: ct))).ToList();

        // The list follows the configured targets, matched to the totals by id without regard to
        // case; totals of a target id no longer configured are left out here but still add to the
        // overall sums below.
        var targets = options.Targets.Select(t =>
        {
            var s = perTarget.FirstOrDefault(x => string.Equals(x.TargetId, t.Id, StringComparison.OrdinalIgnoreCase));
            return new BackupTargetDto(t.Id, t.Kind, t.Label, t.Path,
                EncryptionEnabled: MustEncrypt(t),
                LastStatus: s?.LastStatus switch { null => "none", "FAILED" => "fail", _ => "ok" },
                LastRunAt: Iso(s?.LastRunAt), LastVerifiedAt: Iso(s?.LastVerifiedAt),
                VerifiedCount: (int)(s?.VerifiedCount ?? 0));
        }).ToList();

        // The newest finished run among the twenty recent rows; null when there are none or all of
        // them are RUNNING.
        var last = recent.FirstOrDefault(r => r.status != "RUNNING");
        // With an empty history, Max over the nullable times gives null and the sums give 0, so no
        // special case is needed.
        return Results.Ok(new BackupStatusDto(
            state.IsUsable, state.Problem, toolsOk, toolsProblem, targets,
            Iso(last?.started_at), last?.status,
            Iso(perTarget.Max(x => x.LastVerifiedAt)),
            (int)perTarget.Sum(x => x.VerifiedCount), (int)perTarget.Sum(x => x.TotalRuns),
            options.KeepDaily, options.KeepWeekly, options.KeepMonthly,
            recent.Select(ToDto).ToList(), options.MaxUploadBytes));
    }

    /// <summary>Whether the pg_dump / pg_restore matching the live server can be found.</summary>
    internal static async Task<(bool Ok, string? Problem)> ToolsStateAsync(IPgToolLocator tools, IBackupService backup,
        CancellationToken ct)
    {
        try
        {
            // Resolves the tools for the live server's major version; any failure other than
            // cancellation becomes (false, message), while cancellation still propagates.
            await tools.ResolveAsync(await backup.ServerMajorVersionAsync(ct), ct);
            return (true, null);
        }
        catch (BackupToolException ex) { return (false, ex.Message); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return (false, ex.Message); }
    }

    // ------------------------------------------------------------------ take a backup -------------

    public static async Task<IResult> RunAsync(BackupRunRequestDto? req, IEntitlements ent, BackupOptions options,
        BackupConfigState state, IBackupService backupSvc, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit,
        Microsoft.Extensions.Logging.ILoggerFactory logs, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        // An unusable configuration refuses the run before any target is looked at.
        if (!state.IsUsable)
            return ApiErrors.Conflict("BACKUP_NOT_CONFIGURED", "The backup configuration is not usable: " + state.Problem);

        BackupTarget? target;
        // A named target must exist, looked up by its trimmed id; with none named, the schedule's
        // default target is used, else the first configured one.
        if (!string.IsNullOrWhiteSpace(req?.TargetId))
        {
            target = options.FindTarget(req.TargetId.Trim());
            if (target is null) return ApiErrors.NotFound($"There is no backup destination '{req.TargetId}'.");
        }
        else target = BackupScheduleDefaults.DefaultTarget(options) ?? options.Targets.FirstOrDefault();
        if (target is null) return ApiErrors.Conflict("BACKUP_NOT_CONFIGURED", "No backup destination is configured.");

        // A blank passphrase means an unencrypted archive, which is refused for a CLOUD or SHARE
        // target.
        var passphrase = req?.Passphrase ?? "";
        if (passphrase.Length > 0)
        {
            // For example, an 11-character passphrase is refused, while 12 characters with an
            // identical confirmation pass; the comparison is ordinal, so case must match exactly.
            if (passphrase.Length < MinPassphraseLength)
                return ApiErrors.Validation($"The backup passphrase must be at least {MinPassphraseLength} characters.");
            if (!string.Equals(passphrase, req?.PassphraseConfirm, StringComparison.Ordinal))
                return ApiErrors.Validation("The two passphrases do not match.");
        }
        else if (MustEncrypt(target))
            return ApiErrors.Validation(
                $"A backup written to '{target.Label}' leaves this computer, so it must be encrypted: enter a passphrase.");

        // Probed before the lock and the history row, so an unreachable folder leaves no row
        // behind.
        var (reachable, note) = await ProbeTargetAsync(target, ct);
        if (!reachable) return ApiErrors.Conflict("TARGET_UNAVAILABLE", note ?? "That backup destination is not available.");

        var (row, failure) = await RunBackupCoreAsync(target, passphrase, backupSvc, db, scope, audit, logs, ct);
        return failure ?? Results.Ok(ToDto(row!));
    }

    /// <summary>
    /// Writes a probe file into the target's folder and removes it again: the folder exists (or can be
    /// made) and this process may write there.
    /// </summary>
    internal static async Task<(bool Ok, string? Note)> ProbeTargetAsync(BackupTarget target, CancellationToken ct)
    {
        // A blank or relative folder is refused before any disk access; a relative path would
        // resolve against the process's working directory.
        if (string.IsNullOrWhiteSpace(target.Path))
            return (false, $"The backup destination '{target.Label}' has no folder.");
        if (!Path.IsPathFullyQualified(target.Path))
            return (false, $"The folder of '{target.Label}' must be an absolute path (got '{target.Path}').");
        // A random, dot-led name cannot clash with a real backup, and DiscoveredFilesAsync skips
        // dot-led files.
        var probe = Path.Combine(target.Path, $".talroria-probe-{Guid.NewGuid():N}.tmp");
        try
        {
            // Creates the folder and any missing parents, so probing a folder that does not exist
            // yet makes it.
            Directory.CreateDirectory(target.Path);
            await File.WriteAllTextAsync(probe, "probe", ct);
            return (true, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only IO, access and unsupported-path errors become a note; others, such as a
            // cancelled write, propagate after the finally block.
            return (false, $"Cannot write to {target.Path}: {ex.Message}");
        }
        finally
        {
            // The probe is removed whether or not the write worked; a failed delete is ignored so
            // it cannot change the result.
            try { if (File.Exists(probe)) File.Delete(probe); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Takes one manual backup into <paramref name="target"/> and records it in backup_run: encrypted under
    /// <paramref name="passphrase"/>, or a plain archive when the passphrase is blank. Returns the written
    /// row, or the error answer (the row then stands as FAILED).
    /// </summary>
    internal static async Task<(RunRow? Row, IResult? Failure)> RunBackupCoreAsync(BackupTarget target, string? passphrase,
        IBackupService backupSvc, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit,
        Microsoft.Extensions.Logging.ILoggerFactory logs, CancellationToken ct)
    {
        var log = logs.CreateLogger("Talroria.Edge.Api.BackupRunsApi");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        // Advisory locks belong to the session: the connection that takes it holds it to the end.
        await using var conn = await db.OpenConnectionAsync(ct);
        // pg_try_advisory_lock answers at once: false means another session holds the lock, and
        // the run is refused without waiting and without writing a history row.
        if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition(BackupLockSql, cancellationToken: ct)))
            return (null, ApiErrors.Conflict("BACKUP_IN_PROGRESS", "A backup is already running. Wait for it to finish."));
        // The id is chosen here so the later FAILED or WRITTEN update can find the row.
        var runId = Guid.NewGuid();
        byte[]? key = null;
        try
        {
            // The row is written as RUNNING before the dump starts, so StatusAsync leaves it out
            // of the last status and ArtifactAsync refuses it until it finishes.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO backup_run (id, company_id, trigger, status, gfs_class, target_id, target_kind, target_path, updated_by)
                VALUES (@Id, @C, 'MANUAL', 'RUNNING', 'DAILY', @TargetId, @TargetKind, @TargetPath, @U)
                """,
                new { Id = runId, C = companyId, TargetId = target.Id, TargetKind = target.Kind, TargetPath = target.Path, U = userId },
                cancellationToken: ct));
            var encrypted = !string.IsNullOrEmpty(passphrase);
            BackupOutcome outcome;
            try
            {
                if (encrypted)
                {
                    // A fresh random salt for each backup; the salt and the derived key are both
                    // handed to the backup service.
                    var salt = RandomNumberGenerator.GetBytes(BackupEnvelope.SaltBytes);
                    var pass = BackupEnvelope.PassphraseBytes(passphrase!);
                    // The passphrase bytes are zeroed right after the key is derived, even when
                    // derivation throws; the key itself lives until the outer finally block.
                    try { key = BackupEnvelope.DeriveKey(pass, salt); }
                    finally { CryptographicOperations.ZeroMemory(pass); }
                    outcome = await backupSvc.RunAsync(target, key, salt, ct);
                }
                else outcome = await backupSvc.RunUnencryptedAsync(target, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A tool failure keeps its own code; any other failure is BACKUP_FAILED.
                var code = ex is BackupToolException bt ? bt.Code : "BACKUP_FAILED";
                log.LogWarning(ex, "Manual backup to {Target} failed", target.Id);
                // Written with no cancellation token, so the FAILED mark is not cut short by the
                // request's token.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE backup_run SET status = 'FAILED', finished_at = now(), error_code = @Code, error_detail = @Error, updated_at = now() WHERE id = @Id",
                    new { Id = runId, Code = code, Error = ex.Message }, cancellationToken: CancellationToken.None));
                return (null, ApiErrors.Conflict(code, "The backup failed: " + ex.Message));
            }

            // target_path now becomes the written file's full path, replacing the folder recorded
            // at the start.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE backup_run SET status = 'WRITTEN', finished_at = now(), file_name = @FileName,
                       size_bytes = @Size, sha256 = @Sha, target_path = @Path, updated_at = now()
                WHERE id = @Id
                """, new { Id = runId, outcome.FileName, Size = outcome.SizeBytes, Sha = outcome.Sha256, Path = outcome.FilePath },
                cancellationToken: ct));
            await audit.WriteAsync("backup.run", "backup", runId,
                new { File = outcome.FileName, Target = target.Id, Encrypted = encrypted, outcome.SizeBytes }, ct);
            // Reloaded on the same connection, still under the lock, so the answer is the stored
            // row.
            return (await LoadRunAsync(conn, runId, ct), null);
        }
        finally
        {
            // The derived key is zeroed on every exit, success or failure.
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            // Unlocked without the request's token; an Npgsql error here is ignored because the
            // lock ends with the session.
            try { await conn.ExecuteAsync(BackupUnlockSql); } catch (NpgsqlException) { /* the session's end releases it */ }
        }
    }

    // ------------------------------------------------------------------ verify --------------------

    public static async Task<IResult> VerifyAsync(Guid id, BackupVerifyRequestDto? req, IEntitlements ent,
        IRestoreVerifier verifier, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        var (r, row, failure) = await VerifyBackupCoreAsync(id, req?.Passphrase, verifier, db, scope, audit, ct);
        if (failure is not null) return failure;
        // Duration is rounded to one decimal place, so 12.34 seconds answers as 12.3.
        return Results.Ok(new BackupVerifyResultDto(r!.Passed, r.TocEntries, r.ArchiveBytes,
            Math.Round(r.Duration.TotalSeconds, 1), r.RestoredCounts, r.Problems, ToDto(row!),
            r.RestoredEvidence, r.LiveEvidence));
    }

    /// <summary>
    /// Restores one recorded backup into a throwaway database and compares it with the live one (the
    /// engine's RestoreVerifier); the verdict is written onto the run's row.
    /// </summary>
    internal static async Task<(RestoreVerifyResult? Result, RunRow? Row, IResult? Failure)> VerifyBackupCoreAsync(
        Guid runId, string? passphrase, IRestoreVerifier verifier, NpgsqlDataSource db, RequestScope scope,
        IAuditWriter audit, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // ArtifactAsync refuses unknown, running, pruned or vanished runs before the file is
        // opened.
        var (row, path, problem) = await ArtifactAsync(conn, runId, ct);
        if (problem is not null) return (null, row, problem);

        // Crypto and tool errors from detection or verification become conflict answers and leave
        // the row untouched; only a completed verification is recorded.
        RestoreVerifyResult result;
        try
        {
            // The kind is read from the file's content, not from its name.
            switch (BackupArchive.Detect(path!))
            {
                case ArchiveKind.Encrypted:
                    if (string.IsNullOrEmpty(passphrase))
                        return (null, row, ApiErrors.Validation("This backup is encrypted. Enter the passphrase it was written with."));
                    // The passphrase bytes are zeroed once the verifier returns or throws.
                    var pass = BackupEnvelope.PassphraseBytes(passphrase);
                    try { result = await verifier.VerifyAsync(path!, pass, ct); }
                    finally { CryptographicOperations.ZeroMemory(pass); }
                    break;
                case ArchiveKind.PgArchive:
                    result = await verifier.VerifyUnencryptedAsync(path!, ct);
                    break;
                default:
                    // Neither encrypted nor a PostgreSQL archive: refused, and no verdict is
                    // written.
                    return (null, row, ApiErrors.Conflict("RESTORE_NOT_TALRORIA", BackupArchive.NotOursMessage(path!)));
            }
        }
        catch (BackupCryptoException ex) { return (null, row, ApiErrors.Conflict("BACKUP_UNREADABLE", ex.Message)); }
        catch (BackupToolException ex) { return (null, row, ApiErrors.Conflict(ex.Code, ex.Message)); }

        // The verdict is written before the audit entry, and the row is reloaded afterwards so the
        // answer shows the new status.
        await RecordVerifyAsync(conn, runId, result, ct);
        // The audit action name follows the verdict.
        await audit.WriteAsync(result.Passed ? "backup.verify.passed" : "backup.verify.failed", "backup", runId,
            new { File = row!.file_name, result.TocEntries, Problems = result.Problems.Count }, ct);
        return (result, await LoadRunAsync(conn, runId, ct), null);
    }

    /// <summary>Writes a verify's verdict onto the run's row (the manual verify and the scheduled backup).</summary>
    internal static Task RecordVerifyAsync(NpgsqlConnection conn, Guid runId, RestoreVerifyResult result, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            result.Passed
                ? """
                  UPDATE backup_run SET status = 'VERIFIED', restore_verified_at = now(), restore_verify_detail = @Detail::jsonb,
                         error_code = NULL, error_detail = NULL, updated_at = now()
                  WHERE id = @Id
                  """
                : """
                  UPDATE backup_run SET restore_verify_detail = @Detail::jsonb, error_code = 'VERIFY_FAILED',
                         error_detail = @Problem, updated_at = now()
                  WHERE id = @Id
                  """,
            new { Id = runId, Detail = RestoreVerifier.Describe(result), Problem = result.Problems.FirstOrDefault() },
            cancellationToken: ct));

    // ------------------------------------------------------------------ download / import / upload -

    public static async Task<IResult> DownloadAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, IAuditWriter audit,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        await using var conn = await db.OpenConnectionAsync(ct);
        // A vanished file is marked MISSING here as well, before the conflict answer.
        var (row, path, problem) = await ArtifactAsync(conn, id, ct);
        if (problem is not null) return problem;
        // The download is audited before the file is sent.
        await audit.WriteAsync("backup.download", "backup", id, new { File = row!.file_name }, ct);
        // Range processing lets a client resume a large download; the file is offered under the
        // name recorded on the row.
        return Results.File(path!, "application/octet-stream", row.file_name, enableRangeProcessing: true);
    }

    /// <summary>
    /// Restores a plain archive that the operator put into a backup folder (<c>FileName</c> inside the
    /// target's folder) straight into the live database, and answers with the restore's summary. An
    /// encrypted file needs its passphrase and goes through the restore job instead.
    /// </summary>
    public static async Task<IResult> ImportAsync(BackupImportRequestDto? req, IEntitlements ent, BackupOptions options,
        IRestoreVerifier verifier, IMaintenanceGate gate, IAuditWriter audit, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        if (req is null || string.IsNullOrWhiteSpace(req.FileName))
            return ApiErrors.Validation("Name the backup file to import.");
        // A blank target id means the schedule's default target.
        var target = string.IsNullOrWhiteSpace(req.TargetId)
            ? BackupScheduleDefaults.DefaultTarget(options)
            : options.FindTarget(req.TargetId.Trim());
        if (target is null) return ApiErrors.NotFound("That backup destination is not configured.");
        var name = req.FileName.Trim();
        // Any directory part is refused: for "sub/x.dump", GetFileName gives "x.dump", which
        // differs from the name.
        if (Path.GetFileName(name) != name)
            return ApiErrors.Validation("Give the file's name only; it is looked for in the destination's folder.");
        var path = Path.Combine(target.Path, name);
        // A name like ".." has no directory part and passes the check above, so the combined path
        // must also pass BackupOptions.IsInside and exist.
        if (!BackupOptions.IsInside(target.Path, path) || !File.Exists(path))
            return ApiErrors.NotFound($"There is no file '{name}' in {target.Path}.");

        // Only a plain PostgreSQL archive falls through; encrypted files go to the restore job,
        // which takes a passphrase.
        switch (BackupArchive.Detect(path))
        {
            case ArchiveKind.Unknown:
                return ApiErrors.Conflict("RESTORE_NOT_TALRORIA", BackupArchive.NotOursMessage(path));
            case ArchiveKind.Encrypted:
                return ApiErrors.Conflict("PASSPHRASE_REQUIRED",
                    "This backup is encrypted. Upload it with its passphrase, or restore it from the history.");
        }

        // No backup_run row is written for an import, and the audit entry has no entity id.
        await audit.WriteAsync("backup.import.started", "backup", null, new { File = name, Target = target.Id }, ct);
        LiveRestoreResult r;
        // The maintenance gate is held only for the restore and is released by the using block
        // even if the restore throws.
        using (gate.Enter("Talroria is being restored from a backup."))
            r = await verifier.RestoreUnencryptedIntoLiveAsync(path, ct);
        // The answer is 200 whether or not the restore succeeded; Ok, the problem count and the
        // first problem carry the verdict.
        return Results.Ok(new BackupRestoreSummaryDto(r.Ok, r.TocEntries, new FileInfo(path).Length,
            Math.Round(r.Duration.TotalSeconds, 1), r.RestoredCounts, r.Problems.Count, r.Problems.FirstOrDefault() ?? ""));
    }

    /// <summary>
    /// Takes a backup file from a form upload (field "file") into a backup folder (field "targetId", else
    /// the default one) and lists it in the history. "applySchedule" = true points the daily backup at that
    /// folder; "restore" = true starts a restore job from the file ("passphrase", "confirm", "dryRun").
    /// </summary>
    public static async Task<IResult> UploadAsync(HttpRequest request, IEntitlements ent, BackupOptions options,
        BackupConfigState state, IBackupScheduleStore schedule, IRestoreJobs jobs, NpgsqlDataSource db, RequestScope scope,
        IAuditWriter audit, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        if (!request.HasFormContentType) return ApiErrors.Validation("Send the backup file as a form upload.");
        // Content-Length is checked before the form is read; when the header is absent, the
        // comparison with null is false, so the file's own length is checked again after reading.
        if (request.ContentLength > options.MaxUploadBytes)
            return ApiErrors.Validation($"The file is larger than the {options.MaxUploadMegabytes} MB upload limit.");
        var form = await request.ReadFormAsync(ct);
        // The field named "file" is preferred; otherwise the first file is taken.
        var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
        if (file is null || file.Length == 0) return ApiErrors.Validation("Choose the backup file to upload.");
        if (file.Length > options.MaxUploadBytes)
            return ApiErrors.Validation($"The file is larger than the {options.MaxUploadMegabytes} MB upload limit.");

        var targetId = form["targetId"].ToString();
        var target = string.IsNullOrWhiteSpace(targetId)
            ? BackupScheduleDefaults.DefaultTarget(options)
            : options.FindTarget(targetId.Trim());
        if (target is null) return ApiErrors.Conflict("BACKUP_NOT_CONFIGURED", "No backup destination is configured.");
        // The folder is probed before any bytes are written to it.
        var (reachable, note) = await ProbeTargetAsync(target, ct);
        if (!reachable) return ApiErrors.Conflict("TARGET_UNAVAILABLE", note ?? "That backup destination is not available.");

        // GetFileName drops any directory the client sent; a blank or dot-led name, which
        // discovery would skip, becomes "upload-" plus the UTC time.
        var name = Path.GetFileName(file.FileName ?? "");
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith('.')) name = $"upload-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
        // Written first under a hidden .partial name, which DiscoveredFilesAsync skips, so a
        // half-written upload never looks like a backup.
        var partial = Path.Combine(target.Path, $".{Guid.NewGuid():N}.partial");
        try
        {
            // CreateNew refuses an existing file, and the stream is closed before detection reads
            // the file.
            await using (var dst = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await file.CopyToAsync(dst, ct);
            var kind = BackupArchive.Detect(partial);
            // An unrecognised file is refused, and the finally block deletes the partial copy.
            if (kind == ArchiveKind.Unknown)
                return ApiErrors.Validation(BackupArchive.NotOursMessage(partial));
            var ext = BackupArchive.ExtensionFor(kind);
            // The kind's extension is added when the name lacks it.
            if (!name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) name += ext;
            var final = Path.Combine(target.Path, name);
            // On a clash, a UTC timestamp is added to the stem; the move below uses overwrite:
            // false, so it throws rather than replace a file that appeared meanwhile.
            if (File.Exists(final))
            {
                name = $"{Path.GetFileNameWithoutExtension(name)}-{DateTime.UtcNow:yyyyMMddHHmmss}{ext}";
                final = Path.Combine(target.Path, name);
            }
            // After the move the partial name no longer exists, so the finally block finds nothing
            // to delete.
            File.Move(partial, final, overwrite: false);

            string sha;
            long size;
            await using (var fs = File.OpenRead(final))
            {
                // The hash and size are taken from the file as it now lies on disk, the hash as
                // lower-case hex.
                sha = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                size = fs.Length;
            }

            var companyId = await scope.CompanyIdAsync(ct);
            var userId = await scope.UserIdAsync(ct);
            var runId = Guid.NewGuid();
            await using var conn = await db.OpenConnectionAsync(ct);
            // Recorded at once as WRITTEN with trigger UPLOAD; target_path holds the file's full
            // path, as for a backup taken here.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO backup_run (id, company_id, trigger, status, gfs_class, target_id, target_kind, target_path,
                                        file_name, size_bytes, sha256, finished_at, updated_by)
                VALUES (@Id, @C, 'UPLOAD', 'WRITTEN', 'DAILY', @TargetId, @TargetKind, @Path, @File, @Size, @Sha, now(), @U)
                """,
                new { Id = runId, C = companyId, TargetId = target.Id, TargetKind = target.Kind, Path = final, File = name,
                      Size = size, Sha = sha, U = userId }, cancellationToken: ct));
            await audit.WriteAsync("backup.upload", "backup", runId, new { File = name, Target = target.Id, size }, ct);

            // This check comes after the file is saved and recorded, so a refusal here still
            // leaves the upload in the history.
            if (IsTrue(form["applySchedule"]))
            {
                if (MustEncrypt(target))
                    return ApiErrors.Validation("The daily backup is written unencrypted, so it can only go to a folder on this computer or a drive.");
                // The schedule is switched on and pointed at this folder, and AutoDefault is
                // cleared.
                schedule.Set(schedule.Get() with { Enabled = true, TargetId = target.Id, AutoDefault = false });
            }

            BackupRestoreJobDto? job = null;
            if (IsTrue(form["restore"]))
            {
                var user = await scope.UserAsync(ct);
                var dryRun = IsTrue(form["dryRun"]);
                // A dry run needs no confirmation word.
                if (!dryRun && !IsConfirmed(form["confirm"].ToString()))
                    return ApiErrors.Validation($"Type {RestoreConfirmWord} to confirm that the current data is replaced.");
                var passphrase = form["passphrase"].ToString();
                // A plain archive may go with an empty passphrase.
                if (kind == ArchiveKind.Encrypted && passphrase.Length == 0)
                    return ApiErrors.Validation("This backup is encrypted. Enter the passphrase it was written with.");
                try
                {
                    // A RestoreBusyException becomes RESTORE_BUSY; the uploaded file and its row
                    // stay.
                    job = jobs.Start(new RestoreJobRequest(final, name, BackupEnvelope.PassphraseBytes(passphrase), target.Id,
                        dryRun, userId, user?.Username, new RestoreSource(target.Id, target.Kind, size, sha)));
                }
                catch (RestoreBusyException ex) { return ApiErrors.Conflict("RESTORE_BUSY", ex.Message); }
            }

            // job is null when no restore was asked for.
            var row = await LoadRunAsync(conn, runId, ct);
            return Results.Ok(new BackupUploadResultDto(ToDto(row!), job));
        }
        finally
        {
            // Removes the partial file on every exit; it still exists only when the upload stopped
            // before the move.
            try { if (File.Exists(partial)) File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // ------------------------------------------------------------------ restore jobs --------------

    public static async Task<IResult> RestoreAsync(Guid id, BackupRestoreRequestDto? req, IEntitlements ent,
        IRestoreJobs jobs, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        // This route always runs a real restore, so the confirmation word is required.
        return await StartRestoreAsync(id, req?.Passphrase, req?.Confirm, req?.TargetId, dryRun: false, jobs, db, scope, ct);
    }

    public static async Task<IResult> RestoreStartAsync(BackupRestoreStartDto? req, IEntitlements ent,
        IRestoreJobs jobs, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        // A body without RunId is refused; DryRun is taken from the body.
        if (req?.RunId is not { } runId) return ApiErrors.Validation("Choose the backup to restore.");
        return await StartRestoreAsync(runId, req.Passphrase, req.Confirm, req.TargetId, req.DryRun, jobs, db, scope, ct);
    }

    /// <summary>
    /// Starts a restore job on a recorded backup. A dry run (restore into a copy and check) is short
    /// enough to wait for; a real restore answers at once with the job, which the client polls.
    /// </summary>
    static async Task<IResult> StartRestoreAsync(Guid runId, string? passphrase, string? confirm, string? targetId,
        bool dryRun, IRestoreJobs jobs, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Confirmation is checked before any database work.
        if (!dryRun && !IsConfirmed(confirm))
            return ApiErrors.Validation($"Type {RestoreConfirmWord} to confirm that the current data is replaced.");
        RunRow? row;
        string? path;
        // The connection is disposed before the job starts, so this request holds none while the
        // job runs.
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            IResult? problem;
            (row, path, problem) = await ArtifactAsync(conn, runId, ct);
            if (problem is not null) return problem;
        }
        // An encrypted file needs a passphrase up front; a plain one goes with empty passphrase
        // bytes.
        if (BackupArchive.Detect(path!) == ArchiveKind.Encrypted && string.IsNullOrEmpty(passphrase))
            return ApiErrors.Validation("This backup is encrypted. Enter the passphrase it was written with.");

        var user = await scope.UserAsync(ct);
        BackupRestoreJobDto job;
        try
        {
            // The request's target id wins, else the row's, else an empty string; the source kind
            // falls back to LOCAL when the row has none.
            job = jobs.Start(new RestoreJobRequest(path!, row!.file_name ?? Path.GetFileName(path!),
                BackupEnvelope.PassphraseBytes(passphrase ?? ""),
                string.IsNullOrWhiteSpace(targetId) ? row.target_id ?? "" : targetId.Trim(),
                dryRun, user?.UserId, user?.Username,
                new RestoreSource(row.target_id ?? "", row.target_kind ?? "LOCAL", row.size_bytes, row.sha256)));
        }
        catch (RestoreBusyException ex) { return ApiErrors.Conflict("RESTORE_BUSY", ex.Message); }
        // A dry run is awaited and its finished job returned; a real restore returns the job as
        // started.
        if (dryRun) job = await jobs.WaitAsync(job.Id, ct);
        return Results.Ok(job);
    }

    public static IResult RestoreLatest(IEntitlements ent, IRestoreJobs jobs)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        // Answers 204 when no restore job is known.
        return jobs.Latest() is { } job ? Results.Ok(job) : Results.NoContent();
    }

    public static IResult RestoreStatus(Guid id, IEntitlements ent, IRestoreJobs jobs)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        return jobs.Get(id) is { } job ? Results.Ok(job) : ApiErrors.NotFound("There is no such restore job.");
    }

    public static IResult RestoreCancel(Guid id, IEntitlements ent, IRestoreJobs jobs)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        // An unknown job answers 404; a known one that Cancel refuses is a conflict, otherwise its
        // state after cancelling is returned.
        if (jobs.Get(id) is null) return ApiErrors.NotFound("There is no such restore job.");
        return jobs.Cancel(id)
            ? Results.Ok(jobs.Get(id))
            : ApiErrors.Conflict("RESTORE_NOT_CANCELLABLE", "This restore can no longer be cancelled.");
    }

    // ------------------------------------------------------------------ schedule ------------------

    public static IResult GetSchedule(IEntitlements ent, IBackupScheduleStore store)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        return Results.Ok(store.Get());
    }

    public static async Task<IResult> SetSchedule(BackupScheduleDto? req, IEntitlements ent, IBackupScheduleStore store,
        BackupOptions options, IAuditWriter audit, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        if (req is null) return ApiErrors.Validation("The schedule is required.");
        // Normalized by the DTO before any check.
        var s = req.Normalized();
        // Only an enabled schedule needs a target; a disabled one is saved with whatever target it
        // carries.
        if (s.Enabled)
        {
            var target = options.FindTarget(s.TargetId);
            if (target is null) return ApiErrors.Validation("Choose where the daily backup is written.");
            // ScheduledBackupService writes a plain archive; that may not leave this computer.
            if (MustEncrypt(target))
                return ApiErrors.Validation("The daily backup is written unencrypted, so it can only go to a folder on this computer or a drive.");
        }
        var current = store.Get();
        // Saving by hand clears AutoDefault, and a dismissed off-site prompt stays dismissed
        // because the two flags are ORed.
        s = s with { AutoDefault = false, OffsitePromptDismissed = s.OffsitePromptDismissed || current.OffsitePromptDismissed };
        store.Set(s);
        await audit.WriteAsync("backup.schedule.saved", "backup", null, new { s.Enabled, s.TargetId, s.TimeOfDay, s.Verify }, ct);
        // The answer is read back from the store.
        return Results.Ok(store.Get());
    }

    public static IResult DismissOffsitePrompt(IEntitlements ent, IBackupScheduleStore store)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        store.Set(store.Get() with { OffsitePromptDismissed = true });
        return Results.Ok(store.Get());
    }

    // ------------------------------------------------------------------ cloud folder --------------

    public static IResult CloudStatus(IEntitlements ent, ICloudBackupStore cloud, ISyncFolderDetector detector) =>
        Results.Ok(BuildCloudStatus(ent, cloud, detector));

    public static async Task<IResult> CloudSaveAsync(CloudBackupSaveDto? req, IEntitlements ent, ICloudBackupStore cloud,
        ISyncFolderDetector detector, BackupOptions options, IAuditWriter audit, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        if (req is null) return ApiErrors.Validation("The cloud folder settings are required.");
        // Disabling clears the saved folder and applies the empty setting to the options.
        if (!req.Enabled)
        {
            cloud.Save(null);
            cloud.ApplyTo(options);
            await audit.WriteAsync("backup.cloud.removed", "backup", null, null, ct);
            return Results.Ok(BuildCloudStatus(ent, cloud, detector));
        }
        var path = (req.Path ?? "").Trim();
        if (path.Length == 0 || !Path.IsPathFullyQualified(path))
            return ApiErrors.Validation("Choose the cloud folder by its full path.");
        // No passphrase is kept anywhere, and the daily backup is a plain archive: an encrypted
        // scheduled copy cannot be made without one.
        if (req.EncryptScheduled)
            return ApiErrors.Validation("Encrypted daily copies need a stored passphrase, which Talroria does not keep. " +
                "Take encrypted backups into the cloud folder by hand with Back up now.");
        // Built with the fixed cloud id and kind CLOUD, so MustEncrypt holds for it; the label
        // falls back to the provider, then to "Cloud folder".
        var target = new BackupTarget
        {
            Id = BackupOptions.CloudTargetId, Kind = "CLOUD", Path = path,
            Label = string.IsNullOrWhiteSpace(req.Label) ? (string.IsNullOrWhiteSpace(req.Provider) ? "Cloud folder" : req.Provider) : req.Label.Trim(),
            Provider = req.Provider ?? "",
        };
        // Probed, and created if missing, before it is saved, so an unwritable folder is never
        // stored.
        var (ok, note) = await ProbeTargetAsync(target, ct);
        if (!ok) return ApiErrors.Conflict("TARGET_UNAVAILABLE", note ?? "That folder cannot be written to.");
        cloud.Save(target);
        cloud.ApplyTo(options);
        await audit.WriteAsync("backup.cloud.saved", "backup", null, new { target.Provider, target.Path }, ct);
        return Results.Ok(BuildCloudStatus(ent, cloud, detector));
    }

    public static async Task<IResult> CloudProbeAsync(CloudFolderProbeDto? req, IEntitlements ent, ISyncFolderDetector detector,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        var path = (req?.Path ?? "").Trim();
        if (path.Length == 0 || !Path.IsPathFullyQualified(path))
            return ApiErrors.Validation("Give the folder's full path.");
        // The path doubles as the label so the note names it; the probe creates the folder if it
        // does not exist.
        var (ok, note) = await ProbeTargetAsync(new BackupTarget { Label = path, Path = path, Kind = "CLOUD" }, ct);
        // Which sync program owns the folder, when it sits inside one that was found; this is not a
        // claim that the folder is synced.
        var provider = detector.Scan().Folders
            .FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.Path) && BackupOptions.IsInside(f.Path, path))?.Provider ?? "";
        // Provider is empty when no detected sync folder contains the path.
        return Results.Ok(new CloudFolderProbeResultDto(ok, path, provider, note));
    }

    static CloudBackupStatusDto BuildCloudStatus(IEntitlements ent, ICloudBackupStore cloud, ISyncFolderDetector detector)
    {
        var current = cloud.Current();
        var scan = detector.Scan();
        // Available only checks that the folder exists now; nothing is written to it.
        var available = current is not null && Directory.Exists(current.Path);
        var note = current is null ? "No cloud folder is set."
            : available ? null : $"The folder {current.Path} cannot be found. Is the sync program still installed?";
        // The first flag reports the entitlement, as CloudStatus has no gate; the three passphrase
        // flags are always false, matching CloudSaveAsync's refusal of encrypted daily copies.
        return new CloudBackupStatusDto(
            ent.Has(Feature.Backups), current is not null, current?.Provider, current?.Label, current?.Path, available, note,
            EncryptScheduled: false, PassphraseStored: false, PassphraseReadable: false,
            scan.RunningAsService, scan.AccountName, scan.AccountNote,
            scan.Folders.Select(f => new CloudSyncFolderDto(f.Provider, f.Label, f.Path, f.Source, f.Exists, f.Writable, f.Note)).ToList());
    }

    // ------------------------------------------------------------------ discovery -----------------

    /// <summary>
    /// The backup files lying in the configured folders (top level), recognised by their content, with
    /// the history row each one already has.
    /// </summary>
    public static async Task<IResult> DiscoveredFilesAsync(IEntitlements ent, BackupOptions options, NpgsqlDataSource db,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Backups) is { } gated) return gated;
        var found = new List<(BackupTarget Target, FileInfo File, ArchiveKind Kind)>();
        var problems = new List<string>();
        foreach (var t in options.Targets)
        {
            // A missing folder is noted, and the other folders are still scanned.
            if (string.IsNullOrWhiteSpace(t.Path) || !Directory.Exists(t.Path))
            {
                problems.Add($"{t.Label}: the folder {t.Path} cannot be found.");
                continue;
            }
            try
            {
                // Only the top level of each folder is listed.
                foreach (var f in new DirectoryInfo(t.Path).EnumerateFiles())
                {
                    // Dot-led files, such as probes and partial uploads, and any .partial file are
                    // skipped.
                    if (f.Name.StartsWith('.') || f.Name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)) continue;
                    // Each file is opened to read its kind; unrecognised files are left out.
                    var kind = BackupArchive.Detect(f.FullName);
                    if (kind != ArchiveKind.Unknown) found.Add((t, f, kind));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An IO or access error notes the folder; files found in it before the error stay
                // listed.
                problems.Add($"{t.Label}: {ex.Message}");
            }
        }

        await using var conn = await db.OpenConnectionAsync(ct);
        var paths = found.Select(x => x.File.FullName).ToArray();
        // Rows are matched by exact path; when several live rows share a path, rows come newest
        // first and First keeps the newest one.
        var runs = (await conn.QueryAsync<(Guid Id, string Path)>(new CommandDefinition(
            "SELECT id, target_path FROM backup_run WHERE NOT is_deleted AND target_path = ANY(@Paths) ORDER BY started_at DESC",
            new { Paths = paths }, cancellationToken: ct)))
            .GroupBy(r => r.Path).ToDictionary(g => g.Key, g => g.First().Id);

        // Newest files first by last write time; RunId is null for a file with no history row.
        var files = found
            .OrderByDescending(x => x.File.LastWriteTimeUtc)
            .Select(x => new BackupDiscoveredFileDto(x.Target.Id, x.Target.Label, x.Target.Kind, x.Target.Provider,
                x.File.Name, x.File.Length, Iso(x.File.LastWriteTimeUtc), x.Kind == ArchiveKind.Encrypted,
                runs.TryGetValue(x.File.FullName, out var runId) ? runId : null))
            .ToList();
        return Results.Ok(new BackupDiscoveredFilesDto(files, problems));
    }

    // ------------------------------------------------------------------ shared steps --------------

    /// <summary>
    /// The run's row and its file; the answer when it cannot be used (unknown run, still running, or a file
    /// that is gone — the row is then marked MISSING — or lies outside every backup folder).
    /// </summary>
    static async Task<(RunRow? Row, string? Path, IResult? Problem)> ArtifactAsync(NpgsqlConnection conn, Guid runId,
        CancellationToken ct)
    {
        var row = await LoadRunAsync(conn, runId, ct);
        if (row is null) return (null, null, ApiErrors.NotFound("There is no such backup in the history."));
        // A running backup is refused, as its file is still being written.
        if (row.status == "RUNNING") return (row, null, ApiErrors.Conflict("BACKUP_RUNNING", "This backup is still being written."));
        var path = row.target_path;
        // PRUNED, or a row without a file name or path, is refused without touching the disk.
        if (string.IsNullOrEmpty(row.file_name) || string.IsNullOrEmpty(path) || row.artifact_state == "PRUNED")
            return (row, null, ApiErrors.Conflict("ARTIFACT_ABSENT", "This backup has no file any more."));
        if (!File.Exists(path))
        {
            // A file gone from disk marks the row MISSING at once, outside any transaction; since
            // only PRUNED is refused from the row alone, a MISSING run whose file reappears is
            // usable again.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE backup_run SET artifact_state = 'MISSING', updated_at = now() WHERE id = @Id",
                new { Id = runId }, cancellationToken: ct));
            return (row, null, ApiErrors.Conflict("ARTIFACT_ABSENT",
                $"The backup file is not where the history says it is: {path}"));
        }
        return (row, path, null);
    }

    /// <summary>
    /// Null for an unknown or deleted id.
    /// </summary>
    static async Task<RunRow?> LoadRunAsync(NpgsqlConnection conn, Guid id, CancellationToken ct) =>
        await conn.QuerySingleOrDefaultAsync<RunRow>(new CommandDefinition(
            $"SELECT {RunColumns} FROM backup_run WHERE id = @Id AND NOT is_deleted", new { Id = id }, cancellationToken: ct));

    /// <summary>A plain archive may not leave this computer: shares and cloud folders take encrypted backups only.</summary>
    static bool MustEncrypt(BackupTarget t) => t.Kind is "CLOUD" or "SHARE";

    /// <summary>
    /// bool.TryParse takes true or false in any case; anything else counts as true only when it is
    /// "1". So "True" and "1" are true, while "yes" and an absent field are false.
    /// </summary>
    static bool IsTrue(Microsoft.Extensions.Primitives.StringValues v) =>
        bool.TryParse(v.ToString(), out var b) ? b : v.ToString() == "1";

    /// <summary>
    /// Surrounding spaces and case are ignored, so " restore " confirms.
    /// </summary>
    static bool IsConfirmed(string? confirm) =>
        string.Equals((confirm ?? "").Trim(), RestoreConfirmWord, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// started_at is never null, so its Iso value is asserted non-null; a missing target id or kind
    /// becomes an empty string.
    /// </summary>
    internal static BackupRunDto ToDto(RunRow r) => new(
        r.id, Iso(r.started_at)!, Iso(r.finished_at), r.trigger, r.status, r.gfs_class, r.target_id ?? "",
        r.target_kind ?? "", r.file_name, r.size_bytes, r.sha256, r.artifact_state, Iso(r.restore_verified_at),
        r.error_code, r.error_detail, Summary(r.restore_verify_detail));

    /// <summary>The verification summary from the JSON RestoreVerifier.Describe wrote onto the row.</summary>
    static BackupRestoreSummaryDto? Summary(string? detail)
    {
        // No detail, as for a run never verified, gives no summary.
        if (string.IsNullOrWhiteSpace(detail)) return null;
        try
        {
            // A JSON null literal yields null; malformed JSON is caught below, so one bad row
            // cannot fail a listing.
            var d = JsonSerializer.Deserialize<VerifyDetail>(detail, DetailJson);
            if (d is null) return null;
            // Missing lists and maps become empty ones, and with no problems the first problem is
            // an empty string.
            var problems = d.Problems ?? new List<string>();
            return new BackupRestoreSummaryDto(d.Passed, d.TocEntries, d.Bytes, d.Seconds,
                d.Restored ?? new Dictionary<string, long>(), problems.Count, problems.FirstOrDefault() ?? "",
                d.RestoredEvidence, d.LiveEvidence);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Case-insensitive, so the record's members match the keys Describe writes whatever their
    /// case.
    /// </summary>
    static readonly JsonSerializerOptions DetailJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A key absent from the JSON leaves its member at the default: false, 0 or null.
    /// </summary>
    sealed record VerifyDetail(bool Passed, long Bytes, int TocEntries, double Seconds,
        Dictionary<string, long>? Restored, List<string>? Problems,
        BackupRestoreEvidenceDto? RestoredEvidence, BackupRestoreEvidenceDto? LiveEvidence);

    /// <summary>
    /// Filled from the aliased columns of StatusAsync's per-target query; the counts are long
    /// because COUNT returns bigint.
    /// </summary>
    sealed class TargetTotals
    {
        /// <summary>
        /// Runs with no target id group together under null.
        /// </summary>
        public string? TargetId { get; set; }
        public string? LastStatus { get; set; }
        public DateTime? LastRunAt { get; set; }
        public DateTime? LastVerifiedAt { get; set; }
        public long VerifiedCount { get; set; }
        public long TotalRuns { get; set; }
    }

    /// <summary>
    /// Local values are converted to UTC and Unspecified ones are taken as UTC as they stand; the
    /// "O" format then gives round-trip text ending in Z.
    /// </summary>
    static string? Iso(DateTime? utc) =>
        utc is { } d ? DateTime.SpecifyKind(d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d, DateTimeKind.Utc).ToString("O") : null;
}
