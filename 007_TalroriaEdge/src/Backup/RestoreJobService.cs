using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Backup;

/// <summary>
/// Runs restores as jobs. A plain call would hold the browser's request open for the
/// whole of it, and the answer might never reach the screen, because the connection
/// dies with the database underneath it.
///
/// A job survives the swap's teardown. It can be cancelled up to the moment the swap
/// becomes irreversible. And it says each phase as it passes, which is what makes a long
/// restore look like progress instead of a hang.
/// </summary>
public sealed class RestoreJobService : IRestoreJobs
{
    private readonly BackupOptions _options;
    private readonly IBackupService _backup;
    private readonly ILiveRestoreEngine _engine;
    private readonly IMaintenanceGate _gate;
    private readonly NpgsqlDataSource _db;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<RestoreJobService> _log;

    private readonly ConcurrentDictionary<Guid, Job> _jobs = new();
    private readonly object _order = new();
    private readonly List<Guid> _sequence = new();
    private const int KeepJobs = 10;

    public RestoreJobService(BackupOptions options, IBackupService backup, ILiveRestoreEngine engine, IMaintenanceGate gate,
        NpgsqlDataSource db, IServiceScopeFactory scopes, ILogger<RestoreJobService> log)
    {
        _options = options;
        _backup = backup;
        _engine = engine;
        _gate = gate;
        _db = db;
        _scopes = scopes;
        _log = log;
    }

    public BackupRestoreJobDto Start(RestoreJobRequest request)
    {
        // One at a time, and refuse the second even before it is queued. A restore is not
        // idempotent — two of them would fight over the same standby database.
        var slot = _engine.TryAcquire();
        if (slot is null)
        {
            if (request.PassphraseUtf8 is not null)
            {
                // A refused request never reaches RunAsync, whose finally block is where the
                // passphrase is otherwise wiped. It has to be zeroed here or it would stay in
                // memory.
                CryptographicOperations.ZeroMemory(request.PassphraseUtf8);
            }
            throw new RestoreBusyException();
        }

        var job = new Job(request);
        _jobs[job.Id] = job;
        lock (_order)
        {
            _sequence.Add(job.Id);
            // Only the last ten jobs are kept. When an eleventh starts, the oldest is dropped from
            // both collections, and Get, Cancel and WaitAsync for it then behave as for an unknown
            // id.
            while (_sequence.Count > KeepJobs)
            {
                _jobs.TryRemove(_sequence[0], out _);
                _sequence.RemoveAt(0);
            }
        }

        // RunAsync is started without being awaited, so Start returns at once with the first
        // snapshot. The slot travels with the job and is released only in RunAsync's finally
        // block, so it stays held for the whole restore and not just this call.
        _ = Task.Run(() => RunAsync(job, slot));
        return job.Snapshot();
    }

    public BackupRestoreJobDto? Get(Guid id) => _jobs.TryGetValue(id, out var j) ? j.Snapshot() : null;

    public BackupRestoreJobDto? Latest()
    {
        lock (_order)
        {
            // The read happens under the same lock as the trimming in Start, so the last id cannot
            // be removed between the count check and the lookup.
            return _sequence.Count == 0 ? null : _jobs.TryGetValue(_sequence[^1], out var j) ? j.Snapshot() : null;
        }
    }

    public bool Cancel(Guid id) => _jobs.TryGetValue(id, out var j) && j.TryCancel();

    /// <summary>For the dry-run, which is short enough to hold the request open for.</summary>
    public async Task<BackupRestoreJobDto> WaitAsync(Guid id, CancellationToken ct)
    {
        if (!_jobs.TryGetValue(id, out var job))
        {
            throw new InvalidOperationException("Unknown restore job.");
        }

        // The token only stops this wait. The job itself goes on and still finishes on its own.
        await job.Done.Task.WaitAsync(ct);
        return job.Snapshot();
    }

    private async Task RunAsync(Job job, IDisposable slot)
    {
        var req = job.Request;
        string? plain = null;       // the decrypted file, which we made and must delete
        var ownsPlain = false;
        PreparedRestore? prepared = null;
        IDisposable? gate = null;
        SafetyOutcome? safety = null;
        var swapped = false;
        var ct = job.Token;

        // What the job records about its own ending. Decided below, but applied only at the
        // end of the finally block, after the cleanup has run.
        Action outcome = () => job.Fail("RESTORE_FAILED", "The restore ended unexpectedly.", swapped);

        try
        {
            job.SetPhase("checking");

            if (!File.Exists(req.ArtifactPath))
            {
                throw new BackupToolException("ARTIFACT_ABSENT",
                    "That backup file is missing from disk, so it cannot be restored.");
            }

            var kind = BackupArchive.Detect(req.ArtifactPath);
            job.Kind = kind;

            switch (kind)
            {
                case ArchiveKind.Unknown:
                    throw new BackupToolException("RESTORE_NOT_TALRORIA",
                        BackupArchive.NotOursMessage(req.ArtifactPath));
                case ArchiveKind.Encrypted:
                    var pass = req.PassphraseUtf8;
                    if (pass is null || pass.Length == 0)
                    {
                        throw new BackupToolException("PASSPHRASE_REQUIRED",
                            "This backup is encrypted. Enter the passphrase it was written with.");
                    }
                    plain = await DecryptAsync(req.ArtifactPath, req.PassphraseUtf8, ct);
                    ownsPlain = true;
                    break;
                default:
                    // A plain dump restores directly.
                    plain = req.ArtifactPath;
                    break;
            }

            prepared = await _engine.PrepareAsync(plain, new RestoreOptions(true, ReplaceCurrent: true),
                job.SetPhase, ct);
            job.Prepared(prepared);

            if (req.DryRun)
            {
                outcome = () => job.Succeed(
                    "This backup can be restored. It was restored into a temporary copy and checked; "
                    + "nothing on this computer was changed.");

                // The dry-run is what produces the Verified badge in the history list —
                // it has to say so, or pressing it changes nothing a person can see. The
                // result lands on the row; a backup that was never listed yet gets one.
                try { await MarkSourceVerifiedAsync(req, prepared, job.Elapsed); }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Could not record the dry-run result on the backup's history row.");
                }
                await AuditAsync("backup.restore.checked", job, new
                {
                    File = req.FileName,
                    prepared.TocEntries,
                }, CancellationToken.None);
                return;
            }

            // The safety backup is taken while the database is still the live one. A
            // failure here stops the restore.
            job.SetPhase("safety");
            gate = _gate.Enter("Talroria is being restored from a backup.");
            // This delay observes the job's token, so a cancel pressed during it ends as a
            // cancellation while the live database is still untouched.
            await Task.Delay(TimeSpan.FromMilliseconds(1500), ct);

            safety = await TakeSafetyBackupAsync(kind, req, ct);
            job.Safety(safety.FileName);

            // Past this line there is no safe middle to stop in. The cancel button is
            // turned off before the swap begins, so a cancel cannot land mid-swap.
            job.LockCancel();
            ct.ThrowIfCancellationRequested();
            job.SetPhase("swapping");
            // No token is passed, so once the swap has begun it runs to its end whatever the
            // cancel button says.
            var swap = await _engine.SwapAsync(prepared);
            if (!swap.Ok)
            {
                throw new BackupToolException("RESTORE_SWAP_FAILED",
                    swap.Problem ?? "The restored copy could not be activated.");
            }
            swapped = true;

            // The gate is released as soon as the swap succeeds, before the history and audit
            // writes. Those steps are best-effort and must not hold the maintenance gate shut.
            gate.Dispose();
            gate = null;

            // The restored database's own history predates the safety backup just taken,
            // so record it there, then the source file. Recorded best-effort: the restore
            // itself is already done.
            job.SetPhase("finishing");
            try { await RecordSafetyAsync(safety, req); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not record the safety backup in the restored database's history.");
            }
            try { await MarkSourceVerifiedAsync(req, prepared, job.Elapsed); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not put the restored file back into the restored database's history.");
            }

            // Written to the new database, which is the account of the lifetime it belongs to.
            await AuditAsync("backup.restore.done", job, new
            {
                File = req.FileName,
                prepared.TocEntries,
                SafetyFile = safety.FileName,
                Applied = prepared.MigrationsApplied,
                Warnings = prepared.Warnings,
            }, CancellationToken.None);

            outcome = () => job.SucceedSwapped(
                "The backup was restored. Talroria is running on the restored data. Everyone must sign in again.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested && !swapped)
        {
            outcome = () => job.Cancelled("The restore was cancelled. Nothing was changed — your current data is intact.");
        }
        catch (BackupCryptoException ex)
        {
            // The reason travels with the exception, so a wrong passphrase is not reported
            // as a damaged file.
            outcome = () => job.Fail("BACKUP_UNREADABLE", ex.Message, signIn: false);
        }
        catch (BackupToolException ex)
        {
            _log.LogWarning("Restore of {File} stopped: {Code} {Message}", req.FileName, ex.Code, ex.Message);
            // signIn follows swapped. After a swap every session belongs to the replaced database,
            // so everyone has to sign in again even though the job failed.
            outcome = () => job.Fail(ex.Code, ex.Message, signIn: swapped);
            // Only before the swap: once the live database HAS been replaced there is
            // nothing of the OLD one left to write this to.
            if (!swapped)
            {
                await AuditAsync("backup.restore.failed", job, new
                {
                    File = req.FileName,
                    ex.Code,
                    ex.Message,
                }, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Restore of {File} failed unexpectedly", req.FileName);
            // A failure AFTER the swap leaves the database as it already is; a failure
            // before it leaves the old one running. Saying which is the whole of the honesty.
            var text = swapped
                ? "The restore completed, but a final step failed: " + ex.Message
                : "The restore failed, so nothing was changed — your current data is intact. " + ex.Message;
            outcome = () => job.Fail("RESTORE_FAILED", text, signIn: swapped);
        }
        finally
        {
            // The staging database is dropped the moment it is not going to be swapped
            // in — every way out, including a cancel and an unexpected exception.
            try { if (!swapped) await _engine.DiscardAsync(prepared); }
            catch (Exception ex) { _log.LogWarning(ex, "Could not discard the staging database."); }

            // Only on a path that did NOT complete; after a successful swap it was
            // already recorded in the restored database.
            if (safety is not null && !swapped)
            {
                try { await RecordSafetyAsync(safety, req); }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Could not record the safety backup in the history.");
                }
            }

            if (ownsPlain && plain is not null)
            {
                TryDelete(plain);
            }

            gate?.Dispose();
            if (req.PassphraseUtf8 is not null)
            {
                CryptographicOperations.ZeroMemory(req.PassphraseUtf8);
            }
            slot.Dispose();

            // The outcome is applied only after every cleanup step. Until then a snapshot still
            // reads RUNNING, so a caller never sees "done" while the staging copy, the plaintext
            // file or the slot are still held.
            outcome();
            // TrySetResult wakes anyone in WaitAsync. Done was created with
            // RunContinuationsAsynchronously, so the waiter resumes on its own thread rather than
            // inside this finally block.
            job.Done.TrySetResult();
        }
    }

    private async Task<string> DecryptAsync(string artifactPath, byte[] passphraseUtf8, CancellationToken ct)
    {
        Directory.CreateDirectory(_options.StagingDir);
        // The "N" format gives 32 hex digits without hyphens, so each decrypted file has a unique
        // name in the staging directory.
        var plainPath = Path.Combine(_options.StagingDir, $"restore-{Guid.NewGuid():N}.pgdump");
        try
        {
            await using var src = File.OpenRead(artifactPath);
            var (header, rawHeader) = await BackupEnvelope.ReadHeaderWithHashAsync(src, ct);
            var key = BackupEnvelope.DeriveKey(passphraseUtf8, header.Salt, header.MemoryKiB, header.Iterations, header.Parallelism);
            try
            {
                // FileShare.None keeps anything else from opening the plaintext while it is being
                // written.
                await using var dst = new FileStream(plainPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
                await BackupEnvelope.ReadAsync(src, dst, key, header, rawHeader, ct);
            }
            finally
            {
                // The derived key is zeroed even when reading or writing fails partway.
                CryptographicOperations.ZeroMemory(key);
            }
            return plainPath;
        }
        catch
        {
            // A wrong passphrase or a cancel can leave a partly written plaintext file behind. It
            // is deleted before the exception goes on.
            TryDelete(plainPath);
            throw;
        }
    }

    /// <summary>
    /// A backup of the database AS IT STANDS, in the source's own state: a plain restore
    /// begets a plain safety backup, an encrypted one an encrypted one under the same
    /// passphrase.
    /// </summary>
    private async Task<SafetyOutcome> TakeSafetyBackupAsync(ArchiveKind sourceKind, RestoreJobRequest req, CancellationToken ct)
    {
        // The safety backup is encrypted only when the source was encrypted and a non-empty
        // passphrase is at hand. Otherwise it is written plain.
        var encrypted = sourceKind == ArchiveKind.Encrypted
            && req.PassphraseUtf8 is { Length: > 0 };

        var target = req.TargetId is null ? null : _options.FindTarget(req.TargetId);
        // An encrypted safety backup may go to any target that is not CLOUD, while a plain one
        // only to LOCAL or DRIVE. The requested target is used when it fits; otherwise the first
        // fitting target in the configured list is taken.
        var chosen = encrypted
            ? target is { Kind: not "CLOUD" } ? target : _options.Targets.FirstOrDefault(t => t.Kind != "CLOUD")
            : target is { Kind: "LOCAL" or "DRIVE" } ? target : _options.Targets.FirstOrDefault(t => t.Kind is "LOCAL" or "DRIVE");

        if (chosen is null)
        {
            throw new BackupToolException("SAFETY_BACKUP_FAILED",
                "There is no place to write the safety backup of your current data, so the restore was NOT started (your live data is untouched).");
        }

        // The backup refuses to run while another is running.
        await using var lockConn = await _db.OpenConnectionAsync(ct);
        // Advisory locks belong to the session, so the same connection that took the lock has to
        // release it. That is why lockConn is held open until the finally block below.
        var got = await lockConn.ExecuteScalarAsync<bool>(
            new CommandDefinition("SELECT pg_try_advisory_lock(hashtext('talroria.backup.run'))",
                cancellationToken: ct));
        if (!got)
        {
            throw new BackupToolException("BACKUP_IN_PROGRESS",
                "A backup is already running. Wait for it to finish, then restore. Nothing was changed.");
        }

        byte[]? key = null;
        try
        {
            BackupOutcome outcome;
            if (encrypted)
            {
                // Every safety backup gets a fresh 16-byte salt, with the key parameters fixed
                // rather than copied from the source's header. The backup is under the same
                // passphrase but not the same key.
                var salt = RandomNumberGenerator.GetBytes(16);
                key = BackupEnvelope.DeriveKey(req.PassphraseUtf8!, salt, memoryKiB: 65536, iterations: 3, parallelism: 4);
                outcome = await _backup.RunAsync(chosen, key, salt, ct);
            }
            else
            {
                outcome = await _backup.RunUnencryptedAsync(chosen, ct);
            }
            return new SafetyOutcome(chosen, outcome, encrypted);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            throw new BackupToolException("SAFETY_BACKUP_FAILED",
                "The safety backup of your current data failed, so the restore was NOT started (your live data is untouched): " + ex.Message);
        }
        finally
        {
            if (key is not null)
            {
                CryptographicOperations.ZeroMemory(key);
            }
            try { await lockConn.ExecuteAsync("SELECT pg_advisory_unlock(hashtext('talroria.backup.run'))"); }
            catch { /* session drop releases it */ }
        }
    }

    /// <summary>
    /// After the swap: the restored database's own history does not contain the backup we
    /// just took, so put it there — otherwise it exists on disk but never appears in the
    /// list.
    ///
    /// Recorded as <c>WRITTEN</c>, which is what a backup is. "Verified" means the backup
    /// was restored and checked — see <see cref="MarkSourceVerifiedAsync"/>.
    /// </summary>
    private async Task RecordSafetyAsync(SafetyOutcome s, RestoreJobRequest req)
    {
        await using var conn = await _db.OpenConnectionAsync();
        await conn.ExecuteAsync(@"INSERT INTO backup_run
  (id, company_id, trigger, status, gfs_class, target_id, target_kind, target_path,
   file_name, size_bytes, sha256, finished_at, updated_by)
VALUES
  (@Id, NULL, 'PRE_RESTORE', 'WRITTEN', 'DAILY', @TargetId, @Kind, @Path,
   @File, @Size, @Sha, now(), NULL)", new
        {
            Id = Guid.NewGuid(),
            TargetId = s.Target.Id,
            Kind = s.Target.Kind,
            Path = s.Outcome.FilePath,
            File = s.Outcome.FileName,
            Size = s.Outcome.SizeBytes,
            Sha = s.Outcome.Sha256,
        });
    }

    /// <summary>
    /// Marks the restored file's history row as verified, putting back any status that had
    /// escalated: a backup that had been found Missing or Corrupt and is now restored in
    /// full is no longer that.
    ///
    /// Runs on its own Npgsql connection, because this row may be written after the swap.
    ///
    /// When the backup had no row, one is written, so the badge appears next to the copy
    /// it is actually about.
    /// </summary>
    private async Task MarkSourceVerifiedAsync(RestoreJobRequest req, PreparedRestore prepared, TimeSpan elapsed)
    {
        long claimed = 0;
        // When the file cannot be read, claimed stays 0. That value then also becomes the size of
        // a newly inserted row that has no Source.
        try { claimed = new System.IO.FileInfo(req.ArtifactPath).Length; }
        catch { }

        var detail = RestoreVerifier.Describe(new RestoreVerifyResult(
            true, prepared.StagingDb, claimed, prepared.TocEntries,
            prepared.Counts, new Dictionary<string, long>(), new List<string>(),
            elapsed, prepared.Evidence, null));

        await using var conn = await _db.OpenConnectionAsync();
        // Matched on both file name and path. If several rows share them, only the most recently
        // started non-deleted one is updated.
        var existing = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(@"SELECT id FROM backup_run
WHERE NOT is_deleted AND file_name = @File AND target_path = @Path
ORDER BY started_at DESC LIMIT 1", new { File = req.FileName, Path = req.ArtifactPath }));

        if (existing is { } id)
        {
            await conn.ExecuteAsync(new CommandDefinition(@"UPDATE backup_run
SET status = 'VERIFIED', restore_verified_at = now(), restore_verify_detail = @Detail::jsonb,
    error_code = NULL, error_detail = NULL, artifact_state = 'PRESENT'
WHERE id = @Id", new { Id = id, Detail = detail }));
            return;
        }

        var s = req.Source;
        await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO backup_run
  (id, company_id, trigger, status, gfs_class, target_id, target_kind, target_path, file_name,
   size_bytes, sha256, finished_at, restore_verified_at, restore_verify_detail, updated_by)
VALUES
  (@Id, NULL, 'MANUAL', 'VERIFIED', 'DAILY', @TargetId, @Kind, @Path, @File,
   @Size, @Sha, now(), now(), @Detail::jsonb, NULL)", new
        {
            Id = Guid.NewGuid(),
            TargetId = s?.TargetId ?? "restored",
            Kind = s?.TargetKind ?? "LOCAL",
            Path = req.ArtifactPath,
            File = req.FileName,
            Size = s?.SizeBytes ?? claimed,
            Sha = s?.Sha256,
            Detail = detail,
        }));
    }

    private async Task AuditAsync(string evt, Job job, object data, CancellationToken ct)
    {
        try
        {
            await using var scope = _scopes.CreateAsyncScope();
            var audit = scope.ServiceProvider.GetRequiredService<IAuditWriter>();
            // The audit writer is resolved from a fresh scope because this service outlives any
            // request scope. A failure to audit is only logged and never changes the job's result.
            await audit.WriteAsync(evt, "backup", null, new { job.Id, job.Request.RequestedByName, Data = data }, ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Restore audit '{Evt}' failed", evt);
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* left for boot cleanup */ }
    }

    /// <summary>Where the pre-restore backup landed, and how it was written.</summary>
    private sealed record SafetyOutcome(BackupTarget Target, BackupOutcome Outcome, bool Encrypted)
    {
        public string FileName => Outcome.FileName;
    }

    private sealed class Job
    {
        public Job(RestoreJobRequest request)
        {
            Request = request;
            Id = Guid.NewGuid();
            Started = DateTime.UtcNow;
        }

        public Guid Id { get; }
        public RestoreJobRequest Request { get; }
        public DateTime Started { get; }
        /// <summary>
        /// Elapsed is computed on every read, so it keeps growing after the job ends. The dry-run
        /// and the swap read it at the moment they record the result.
        /// </summary>
        public TimeSpan Elapsed => DateTime.UtcNow - Started;
        public ArchiveKind Kind { get; set; }
        public CancellationToken Token => _cts.Token;
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        private readonly CancellationTokenSource _cts = new();
        private readonly object _lock = new();
        private string _phase = "checking";
        private string _state = "RUNNING";
        private string? _message;
        private string? _code;
        private DateTime? _finished;
        private bool _canCancel = true;
        private bool _signIn;
        private string? _safety;
        private PreparedRestore? _prepared;

        public void SetPhase(string phase)
        {
            lock (_lock)
            {
                _phase = phase;
            }
        }

        public void Prepared(PreparedRestore p)
        {
            lock (_lock)
            {
                _prepared = p;
            }
        }

        public void Safety(string? file)
        {
            lock (_lock)
            {
                _safety = file;
            }
        }

        public void LockCancel()
        {
            lock (_lock)
            {
                _canCancel = false;
            }
        }

        public bool TryCancel()
        {
            lock (_lock)
            {
                // A cancel is refused once the job has finished or after LockCancel. It only
                // signals the token; the job itself decides where it stops.
                if (_state != "RUNNING" || !_canCancel)
                {
                    return false;
                }
                _cts.Cancel();
                return true;
            }
        }

        public void Succeed(string message) => Finish("SUCCEEDED", "done", message, null, false);
        public void SucceedSwapped(string message) => Finish("SUCCEEDED", "done", message, null, true);
        public void Cancelled(string message) => Finish("CANCELLED", "done", message, null, false);
        /// <summary>
        /// Fail keeps the current phase instead of "done", so the snapshot shows where the restore
        /// stopped.
        /// </summary>
        public void Fail(string code, string message, bool signIn) => Finish("FAILED", _phase, message, code, signIn);

        private void Finish(string state, string phase, string? message, string? code, bool signIn)
        {
            lock (_lock)
            {
                _state = state;
                _phase = phase;
                _message = message;
                _code = code;
                _finished = DateTime.UtcNow;
                _canCancel = false;
                _signIn = signIn;
            }
        }

        public BackupRestoreJobDto Snapshot()
        {
            lock (_lock)
            {
                var p = _prepared;
                return new BackupRestoreJobDto(
                    Id,
                    _state,
                    _phase,
                    Request.DryRun,
                    Request.FileName,
                    BackupArchive.Label(Kind),
                    Iso(Started),
                    _finished is null ? null : Iso(_finished.Value),
                    _message,
                    _code,
                    p?.Warnings.ToList() ?? new List<string>(),
                    _state == "FAILED" && _message is not null ? new List<string> { _message } : new List<string>(),
                    p is null ? new Dictionary<string, long>() : new Dictionary<string, long>(p.Counts),
                    p?.TocEntries ?? 0,
                    p?.MigrationsApplied.ToList() ?? new List<string>(),
                    _safety,
                    _canCancel && _state == "RUNNING",
                    _signIn,
                    p?.Evidence);
            }
        }

        /// <summary>
        /// SpecifyKind makes the "O" format end with Z, marking the time as UTC, even if the value
        /// was stored without a kind.
        /// </summary>
        private static string Iso(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("O");
    }
}
