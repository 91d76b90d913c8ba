using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;

namespace Talroria.Edge.Backup;

/// <summary>
/// PROVES a backup works. A backup that is never restored is a file with no
/// known value; this value turns one into attested fact:
///
///   encrypted archive → decrypt → pg_restore into a THROWAWAY database (never the live one)
///                     → count the core tables → print a verdict nobody can argue with
///
/// Two attestations, two blast radii: VerifyAsync (throwaway + drop) and
/// RestoreIntoLiveAsync (the live file). The verifier's cost on the machine is one full
/// copy
/// of the database's size, held on disk for the duration of a single request.
/// </summary>
public sealed class RestoreVerifier : IRestoreVerifier
{
    private readonly NpgsqlDataSource _db;
    private readonly IPgToolLocator _tools;
    private readonly IBackupService _backup;
    private readonly BackupOptions _options;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly ILiveRestoreEngine _engine;
    private readonly ILogger<RestoreVerifier> _log;

    public RestoreVerifier(
        NpgsqlDataSource db, IPgToolLocator tools, IBackupService backup,
        BackupOptions options, Microsoft.Extensions.Configuration.IConfiguration config,
        ILiveRestoreEngine engine, ILogger<RestoreVerifier> log)
    {
        _db = db; _tools = tools; _backup = backup; _options = options;
        _config = config; _engine = engine; _log = log;
    }

    public async Task<RestoreVerifyResult> VerifyAsync(
        string artifactPath, byte[] passphraseUtf8, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        if (!File.Exists(artifactPath))
            return new RestoreVerifyResult(false, "", 0, 0,
                new(), new(),
                new() { $"The backup file is not where the history says it is: {artifactPath}" },
                sw.Elapsed, null, null);

        // Decrypt to a staging file rather than streaming into psql: pg_restore wants a
        // seekable archive (that is what the custom format buys us), and a seekable file is
        // the cheaper place to find out whether it is whole than a 2 GiB stream.
        var plainPath = await DecryptToStagingAsync(artifactPath, passphraseUtf8, "verify", ct);

        try
        {
            return await AttestPlaintextAsync(plainPath, ownsPlainFile: true, sw, ct);
        }
        catch
        {
            // AttestPlaintextAsync already deletes an owned file in its finally, so this covers
            // only a throw before that block is entered, such as while resolving the server
            // version or tools; TryDelete tolerates the file being gone.
            TryDelete(plainPath);
            throw;
        }
    }

    /// <summary>
    /// Attest a snapshot whose archive is ALREADY PLAINTEXT — no decryption. Same throwaway
    /// discipline as VerifyAsync, but cheaper: the file is already plaintext, so no decrypt and
    /// no staging copy.
    /// </summary>
    public async Task<RestoreVerifyResult> VerifyUnencryptedAsync(
        string artifactPath, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        if (!File.Exists(artifactPath))
            return new RestoreVerifyResult(false, "", 0, 0,
                new(), new(),
                new() { $"The backup file is not where the history says it is: {artifactPath}" },
                sw.Elapsed, null, null);

        Directory.CreateDirectory(_options.StagingDir);
        return await AttestPlaintextAsync(artifactPath, ownsPlainFile: false, sw, ct);
    }

    /// <summary>
    /// The body shared by both doors: list the TOC, prove a scratch database restores
    /// from it, count the core tables and gather the evidence on both sides, drop the scratch.
    /// </summary>
    private async Task<RestoreVerifyResult> AttestPlaintextAsync(
        string plainPath, bool ownsPlainFile, Stopwatch sw, CancellationToken ct)
    {
        var problems = new List<string>();

        // Resolve pg_restore from the server's major version so the TOC read below uses that
        // same tool.
        var major = await _backup.ServerMajorVersionAsync(ct);
        var tools = await _tools.ResolveAsync(major, ct);

        // Second resolution plus a random suffix, so two verifies starting in the same second
        // still get distinct names.
        var scratch = $"talroria_verify_{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}";
        long archiveBytes = new FileInfo(plainPath).Length;
        int tocEntries = 0;
        var restored = new Dictionary<string, long>();
        var live = new Dictionary<string, long>();
        Talroria.Contracts.BackupRestoreEvidenceDto? restoredEvidence = null;
        Talroria.Contracts.BackupRestoreEvidenceDto? liveEvidence = null;

        try
        {
            // `pg_restore -l` proves the file parses as an archive at all before we spend a
            // database on it.
            var toc = await PgToolRunner.RunAsync(tools.PgRestorePath, ["--list", plainPath], password: null, ct: ct);
            if (toc.ExitCode != 0)
            {
                problems.Add($"The file is not a readable PostgreSQL archive: {Short(toc.Stderr)}");
                return Done();
            }

            // In `pg_restore --list` output, object lines start with a dump id and comment lines
            // start with ';', so counting digit-led lines counts objects.
            tocEntries = toc.Stdout.Split('\n')
                                   .Count(l => l.Length > 0 && char.IsDigit(l[0]));
            // An empty archive is recorded as a problem but still restored and counted, so the
            // report carries full numbers.
            if (tocEntries == 0)
                problems.Add("The archive contains no objects at all.");

            await CreateScratchAsync(scratch, ct);

            var target = new NpgsqlConnectionStringBuilder(_config.ResolveConnectionString());
            var restoreArgs = new List<string>
            {
                $"--host={target.Host}",
                $"--port={target.Port}",
                $"--username={target.Username}",
                $"--dbname={scratch}",
                "--no-owner", "--no-privileges",
                "--exit-on-error", "--single-transaction",
                "--no-password",
                plainPath,
            };

            // --single-transaction + --exit-on-error: a restore that errors on row one must not
            // count as "restored", and must not leave a half-built database behind.
            var result = await PgToolRunner.RunAsync(tools.PgRestorePath, restoreArgs,
                                                     password: target.Password, ct: ct);
            if (result.ExitCode != 0)
            {
                problems.Add($"The archive would NOT restore: {Short(result.Stderr)}");
                return Done();
            }

            // Restored side: whatever the throwaway database gives us back.
            await using (var conn = new NpgsqlConnection(ScratchConnectionString(target, scratch)))
            {
                await conn.OpenAsync(ct);
                foreach (var t in CoreTables)
                    restored[t] = await CountAsync(conn, t, ct);
                restoredEvidence = await EvidenceAsync(conn, ct);
            }

            // Live side: the same counts, read fresh — a snapshot proves nothing about right now.
            await using (var conn = await _db.OpenConnectionAsync(ct))
            {
                foreach (var t in CoreTables)
                    live[t] = await CountAsync(conn, t, ct);
                liveEvidence = await EvidenceAsync(conn, ct);
            }

            foreach (var t in CoreTables)
            {
                // A table that is absent on either side counts -1, so this rule fires when the
                // live table has rows and the restored one is empty or missing (-1).
                if (live[t] > 0 && restored[t] <= 0)
                    problems.Add($"'{t}' has {live[t]:N0} rows live but restored EMPTY — the backup is not usable.");
            }

            if (restoredEvidence is null || !restoredEvidence.Available)
                problems.Add("The restored database could not produce TB/P&L/stock evidence.");
            else if (Math.Abs(restoredEvidence.TrialBalanceDelta) >= 0.0005m)
                problems.Add($"The restored trial balance is out by {restoredEvidence.TrialBalanceDelta:0.####}.");

            return new RestoreVerifyResult(problems.Count == 0, scratch, archiveBytes, tocEntries,
                restored, live, problems, sw.Elapsed, restoredEvidence, liveEvidence);
        }
        finally
        {
            // Runs on every exit, including the early Done() returns before the scratch exists;
            // DROP DATABASE IF EXISTS makes that harmless. No token is passed, so a cancelled
            // request still drops the scratch.
            await DropScratchAsync(scratch, CancellationToken.None);
            // Only a staging copy made by DecryptToStagingAsync is deleted; a caller's plaintext
            // snapshot is left in place.
            if (ownsPlainFile) TryDelete(plainPath);
        }

        RestoreVerifyResult Done() =>
            new RestoreVerifyResult(false, scratch, archiveBytes, tocEntries,
                restored, live, problems, sw.Elapsed, restoredEvidence, liveEvidence);
    }

    // ═════════════════════════════════════════════════════════════════
    //  Decrypt one artifact to a staging plaintext — the shared front of verify and
    //  restore. Nothing is parsed or connected; that is the callers' business.
    // ═════════════════════════════════════════════════════════════════

    private async Task<string> DecryptToStagingAsync(
        string artifactPath, byte[] passphraseUtf8, string prefix, CancellationToken ct)
    {
        Directory.CreateDirectory(_options.StagingDir);
        var plainPath = Path.Combine(_options.StagingDir, $"{prefix}-{Guid.NewGuid():N}.pgdump");

        try
        {
            await using var src = File.OpenRead(artifactPath);
            var (header, versionBytes) = await BackupEnvelope.ReadHeaderWithHashAsync(src, ct);
            var key = BackupEnvelope.DeriveKey(passphraseUtf8, header.Salt,
                                               header.MemoryKiB, header.Iterations,
                                               header.Parallelism);
            try
            {
                await using var dst = new FileStream(plainPath, FileMode.Create, FileAccess.Write,
                                                     FileShare.None, 64 * 1024, useAsync: true);
                await BackupEnvelope.ReadAsync(src, dst, key, header, versionBytes, ct);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
            return plainPath;
        }
        catch
        {
            TryDelete(plainPath);
            throw;
        }
    }

    // ═════════════════════════════════════════════════════════════════
    //  Restore INTO the live database — clean-node disaster recovery.
    // ═════════════════════════════════════════════════════════════════

    /// <summary>
    /// Decrypt the backup, build a staged DB from it and swap it in. See
    /// <see cref="ILiveRestoreEngine"/> for the one-restore-at-a-time slot.
    /// </summary>
    public async Task<LiveRestoreResult> RestoreIntoLiveAsync(
        string artifactPath, byte[] passphraseUtf8, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        if (!File.Exists(artifactPath))
            return new LiveRestoreResult(false, 0, new(), 0,
                new() { $"The backup file is not where the history says it is: {artifactPath}" },
                sw.Elapsed);

        // Decrypt to staging, exactly as VerifyAsync does, then hand off to the shared engine.
        var plainPath = await DecryptToStagingAsync(artifactPath, passphraseUtf8, "restore", ct);
        try
        {
            // An encrypted backup is restored with UsersOnly and a kept pre-swap backup, while an
            // unencrypted snapshot passes both as false.
            return await RestoreLiveFromPlaintextAsync(
                plainPath, artifactPath, new RestoreOptions(UsersOnly: true, KeepPreSwapBackup: true), sw, ct);
        }
        finally
        {
            TryDelete(plainPath);
        }
    }

    /// <summary>
    /// Restore from a snapshot's already-PLAINTEXT archive into the LIVE database.
    /// </summary>
    public async Task<LiveRestoreResult> RestoreUnencryptedIntoLiveAsync(
        string plainArchivePath, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        if (!File.Exists(plainArchivePath))
            return new LiveRestoreResult(false, 0, new(), 0,
                new() { $"The snapshot file is not where the record says it is: {plainArchivePath}" },
                sw.Elapsed);

        return await RestoreLiveFromPlaintextAsync(
            plainArchivePath, plainArchivePath, new RestoreOptions(false, false), sw, ct);
    }

    /// <summary>
    /// Prepare → swap → report. The prepared restore is always discarded afterwards.
    /// </summary>
    private async Task<LiveRestoreResult> RestoreLiveFromPlaintextAsync(
        string plainPath, string sourceLabel, RestoreOptions options, Stopwatch sw, CancellationToken ct)
    {
        // Disposing the slot at method exit releases it; a null slot means another restore holds
        // it, and the method returns before anything is prepared or swapped.
        using var slot = _engine.TryAcquire();
        if (slot is null)
            return new LiveRestoreResult(false, 0, new(), 0,
                new() { "Another restore is already running on this computer; live data was NOT touched." },
                sw.Elapsed);

        PreparedRestore? prepared = null;
        try
        {
            try
            {
                prepared = await _engine.PrepareAsync(plainPath, options, phase: null, ct);

                // The swap takes no token: once preparation has finished, a cancelled request does
                // not interrupt activation.
                var swap = await _engine.SwapAsync(prepared);
                if (!swap.Ok)
                    return new LiveRestoreResult(false, prepared.TocEntries, new(), 0,
                        new() { swap.Problem ?? "The restore could not be activated." }, sw.Elapsed);

                // row_version proof point: the sequence every writer now draws from.
                await using var conn = await _db.OpenConnectionAsync(CancellationToken.None);
                var seq = await conn.ExecuteScalarAsync<long>("SELECT last_value FROM talroria_row_version_seq");

                _log.LogWarning(
                    "LIVE restore of {Archive} complete: {Toc} objects, row_version sealed at {Seq}",
                    sourceLabel, prepared.TocEntries, seq);

                return new LiveRestoreResult(true, prepared.TocEntries, prepared.Counts, seq,
                    prepared.Warnings, sw.Elapsed);
            }
            catch (BackupToolException e)
            {
                return new LiveRestoreResult(false, 0, new(), 0,
                    new() { e.Message }, sw.Elapsed);
            }
        }
        finally
        {
            // prepared is null when PrepareAsync threw, so DiscardAsync is called with null in
            // that case.
            await _engine.DiscardAsync(prepared);
        }
    }

    // ═════════════════════════════════════════════════════════════════
    //  The attestation
    // ═════════════════════════════════════════════════════════════════

    /// <summary>
    /// Row count of one table; -1 when the table is absent.
    /// </summary>
    internal static async Task<long> CountAsync(
        NpgsqlConnection conn, string table, CancellationToken ct)
    {
        try
        {
            // The table name is interpolated into the SQL, so it must come from the fixed
            // CoreTables list.
            return await conn.ExecuteScalarAsync<long>(
                new CommandDefinition($"SELECT count(*) FROM \"{table}\"", cancellationToken: ct));
        }
        catch (PostgresException)
        {
            return -1; // table absent
        }
    }

    internal static async Task<Talroria.Contracts.BackupRestoreEvidenceDto> EvidenceAsync(
        NpgsqlConnection conn, CancellationToken ct)
    {
        try
        {
            // Over all non-deleted documents, debits minus credits should net to zero; anything
            // else is the delta the verdict judges.
            var tb = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
                SELECT COALESCE(SUM(g.debit - g.credit), 0)
                FROM gl_entry g
                JOIN doc d ON d.id = g.doc_id
                WHERE NOT g.is_deleted AND NOT d.is_deleted
                """, cancellationToken: ct));

            // Income is credit minus debit and expense debit minus credit, so both come out
            // positive in normal books. For example, income 1,000 and expense 600 give a net
            // profit of 400. Group accounts are excluded.
            var income = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
                SELECT COALESCE(SUM(g.credit - g.debit), 0)
                FROM gl_entry g
                JOIN account a ON a.id = g.account_id
                JOIN doc d ON d.id = g.doc_id
                WHERE NOT g.is_deleted AND NOT a.is_deleted AND NOT d.is_deleted
                  AND NOT a.is_group AND a.root = 'INCOME'
                """, cancellationToken: ct));

            var expense = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
                SELECT COALESCE(SUM(g.debit - g.credit), 0)
                FROM gl_entry g
                JOIN account a ON a.id = g.account_id
                JOIN doc d ON d.id = g.doc_id
                WHERE NOT g.is_deleted AND NOT a.is_deleted AND NOT d.is_deleted
                  AND NOT a.is_group AND a.root = 'EXPENSE'
                """, cancellationToken: ct));

            var stockQty = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
                SELECT COALESCE(SUM(qty_in - qty_out), 0)
                FROM stock_ledger
                WHERE NOT is_deleted
                """, cancellationToken: ct));

            var stockValue = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
                SELECT COALESCE(SUM(value_delta), 0)
                FROM stock_ledger
                WHERE NOT is_deleted
                """, cancellationToken: ct));

            return new Talroria.Contracts.BackupRestoreEvidenceDto(
                true,
                tb,
                income,
                expense,
                income - expense,
                stockQty,
                stockValue);
        }
        catch (PostgresException)
        {
            return new Talroria.Contracts.BackupRestoreEvidenceDto(
                false, decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero);
        }
    }

    // ═════════════════════════════════════════════════════════════════
    //  Scratch database lifecycle
    // ═════════════════════════════════════════════════════════════════

    private async Task CreateScratchAsync(string name, CancellationToken ct)
    {
        await using var admin = new NpgsqlConnection(AdminConnectionString());
        await admin.OpenAsync(ct);

        // Identifier is fixed-format (no user input). Postgres has no
        // "CREATE DATABASE IF NOT EXISTS" and the timestamped name makes that unnecessary.
        await admin.ExecuteAsync($"CREATE DATABASE \"{name}\"");
        _log.LogInformation("Restore-verify scratch database created: {Name}", name);
    }

    private async Task DropScratchAsync(string name, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            await using var admin = new NpgsqlConnection(AdminConnectionString());
            await admin.OpenAsync(ct);
            // WITH (FORCE) terminates any sessions still attached to the scratch database.
            await admin.ExecuteAsync($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)");
            _log.LogInformation("Restore-verify scratch database dropped: {Name}", name);
        }
        catch (Exception e)
        {
            _log.LogError(e,
                "Could not drop the restore-verify scratch database {Name}. " +
                "It holds a full copy of the company data and should be dropped manually.", name);
        }
    }

    private string AdminConnectionString()
    {
        var b = new NpgsqlConnectionStringBuilder(_config.ResolveConnectionString());
        b.Database = "postgres";
        // Pooling is off so the admin and scratch connections close for real; a pooled idle
        // connection to the scratch database would keep it attached when it is dropped.
        b.Pooling = false;
        return b.ConnectionString;
    }

    // Full connection string to a named database with the same credentials.
    private static string ScratchConnectionString(NpgsqlConnectionStringBuilder from, string db)
    {
        var b = new NpgsqlConnectionStringBuilder(from.ConnectionString) { Database = db, Pooling = false };
        return b.ConnectionString;
    }

    // ═════════════════════════════════════════════════════════════════

    private static readonly string[] CoreTables =
        ["company", "app_user", "item", "party", "doc", "doc_line", "gl_entry", "vat_entry", "account"];

    private static string Short(string s)
    {
        var t = s.Trim();
        // Caps tool stderr at 400 characters plus an ellipsis so one problem line stays readable.
        return t.Length <= 400 ? t : t[..400] + "…";
    }

    private static void TryDelete(string path)
    {
        // Failures are swallowed so cleanup never hides the exception or result already on its way
        // out.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }

    /// <summary>Operator-readable verdict line — the single place the report is phrased.</summary>
    public static string Describe(RestoreVerifyResult r) => JsonSerializer.Serialize(new {
        Passed = r.Passed,
        Bytes = r.ArchiveBytes,
        TocEntries = r.TocEntries,
        Seconds = Math.Round(r.Duration.TotalSeconds, 1),
        Restored = r.RestoredCounts,
        Live = r.LiveCounts,
        RestoredEvidence = EvidencePayload(r.RestoredEvidence),
        LiveEvidence = EvidencePayload(r.LiveEvidence),
        r.Problems,
    }, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    private static object? EvidencePayload(Talroria.Contracts.BackupRestoreEvidenceDto? e) =>
        e is null
            ? null
            : new
            {
                e.Available,
                e.TrialBalanceDelta,
                e.TotalIncome,
                e.TotalExpense,
                e.NetProfit,
                e.StockQty,
                e.StockValue,
            };
}
