using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;

namespace Talroria.Edge.Backup;

/// <summary>
/// Puts a backup back in place of the database the server is running on, while it is still
/// running, and is honest about every step. The old database is not dropped — it is moved aside
/// and stays there until the restore is proven.
///
/// The sequence, which is deliberate and is why each step can fail without damage:
///
/// 1. pg_restore the archive into a fresh database of its own. The live database is not
///    touched. A damaged or partial archive fails here with nothing changed.
/// 2. Check the restored database before it is allowed to become real: it must be a Talroria one,
///    and its users and company must be there. A trial balance that is out is reported as a warning.
/// 3. Move the live database aside and move the restored one into its place.
/// 4. Prove, from a fresh connection, that the running server sees the restored data. If it does
///    not, reverse step 3 and say so.
///
/// What this does NOT do by default: change the server's migrations. The archive is restored as it
/// was made. Upgrading it to the version this server expects is a separate, opt-in step.
///
/// One restore is admitted at a time, and only one caller is allowed to even try: a second would
/// otherwise create the same staging database, and its teardown would drop the first one out from
/// under it. Requests are not serialized anywhere else, so this is the place which has to do it —
/// the caller checks <see cref="TryAcquire" /> up front and turns a busy slot into "try again".
/// </summary>
public sealed class LiveRestoreEngine : ILiveRestoreEngine
{
    /// <summary>
    /// Only this process restores, and only one restore at a time in it. Every name this touches
    /// (the staging database, the set-aside one) is the same name the next restore uses, so a
    /// second restore here would tear down the first one mid-flight. A database on the same server
    /// doing the same is a different process and is not something this can stop.
    /// </summary>
    private readonly SemaphoreSlim _exclusive = new(1, 1);

    private readonly NpgsqlDataSource _db;
    private readonly IPgToolLocator _tools;
    private readonly IConfiguration _config;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger<LiveRestoreEngine> _log;

    public LiveRestoreEngine(
        NpgsqlDataSource db,
        IPgToolLocator tools,
        IConfiguration config,
        ILoggerFactory loggers,
        ILogger<LiveRestoreEngine> log)
    {
        _db = db;
        _tools = tools;
        _config = config;
        _loggers = loggers;
        _log = log;
    }

    /// <summary>
    /// Holds the restore slot or gets out of the way. The caller uses the result as the permit:
    /// disposing it gives the slot back. Returns null while another restore holds the slot.
    /// </summary>
    public IDisposable? TryAcquire()
    {
        // A zero timeout makes this a pure check: a busy slot returns null at once instead of
        // queueing a second restore behind the first.
        if (!_exclusive.Wait(0))
        {
            return null;
        }

        return new Releaser(_exclusive);
    }

    /// <summary>Gives the slot back exactly once, whatever ends the restore.</summary>
    private sealed class Releaser : IDisposable
    {
        /// <summary>
        /// Nullable only so Dispose can tolerate it; the Interlocked flag is what makes a second
        /// Dispose do nothing instead of over-releasing the semaphore.
        /// </summary>
        private SemaphoreSlim? _gate;
        private int _done;

        public Releaser(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0)
            {
                _gate?.Release();
            }
        }
    }

    public async Task<ArchiveInspection> InspectAsync(string plainArchivePath, RestoreOptions options, CancellationToken ct)
    {
        var tools = await ResolveToolsAsync(ct);

        // The table of contents is read without restoring anything, so an archive that is the
        // wrong product, or not an archive at all, is turned away before a byte of it is written.
        var listing = await PgToolRunner.RunAsync(
            tools.PgRestorePath,
            new[] { "--list", plainArchivePath },
            null,
            ct);

        if (listing.ExitCode != 0)
        {
            throw new BackupToolException("RESTORE_UNREADABLE",
                "That file is not a readable PostgreSQL backup, so nothing was changed. " + Short(listing.Stderr));
        }

        if (!BackupArchive.LooksLikeTalroriaDatabase(listing.Stdout))
        {
            throw new BackupToolException("RESTORE_NOT_TALRORIA",
                "That file is a database backup, but not a Talroria one (it has no user accounts table), so nothing was changed.");
        }

        // This restore belongs to Talroria GARAGE PRO. A Talroria ERP backup has the same tables and
        // would restore perfectly, so it is checked against the name of the database the backup
        // itself says it came from.
        var liveName = new NpgsqlConnectionStringBuilder(_config.ResolveConnectionString()).Database;
        var fromName = BackupArchive.SourceDatabaseName(listing.Stdout);
        if (!BackupArchive.IsGarageSourceDatabase(fromName, liveName))
        {
            throw new BackupToolException("RESTORE_WRONG_PRODUCT",
                "That backup was not made by Talroria Garage Pro (it was taken from "
                + (fromName is null ? "an unnamed database" : $"database '{fromName}'") + "). "
                + "If it is a Talroria ERP backup, restore it in Talroria ERP. Nothing was changed.");
        }

        var toc = BackupArchive.CountTocEntries(listing.Stdout);
        if (toc == 0)
        {
            throw new BackupToolException("RESTORE_UNREADABLE", "The backup contains no objects at all, so nothing was changed.");
        }

        // What it contains: the schema_migration rows in the archive itself, read without
        // creating anything.
        IReadOnlyList<string> versions = Array.Empty<string>();
        var data = await PgToolRunner.RunAsync(
            tools.PgRestorePath,
            new[] { "--data-only", "--table=schema_migration", "--file=-", plainArchivePath },
            null,
            ct);
        // A failed extraction of schema_migration is not fatal: versions stays empty, so nothing
        // is reported as ahead.
        if (data.ExitCode == 0)
        {
            versions = BackupArchive.ParseSchemaVersions(data.Stdout);
        }

        // What the data contains that THIS server has no migration for. Detected before the
        // restore, because after it the evidence is gone.
        var known = MigrationCatalog.KnownVersions();
        // With no catalog to compare against, nothing counts as ahead, so the EnforceKnownSchema
        // check below cannot reject the archive.
        var ahead = known is null
            ? new List<string>()
            : versions.Where(v => !known.Contains(v)).OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();

        // The hard wall, enforced HERE rather than wherever the caller remembers to look: a
        // restored database that is younger than this server cannot be opened by it at all.
        if (options.EnforceKnownSchema && ahead.Count > 0)
        {
            throw new BackupToolException("RESTORE_TOO_NEW",
                "This backup was made by a NEWER version of Talroria than the one running on this computer "
                + $"(it contains database updates this version does not have, starting with '{ahead[0]}'). "
                + "Update Talroria to the newest version first, then restore. Your current data was not touched.");
        }

        return new ArchiveInspection(toc, versions, ahead, CatalogKnown: known is not null);
    }

    public async Task<PreparedRestore> PrepareAsync(
        string plainArchivePath,
        RestoreOptions options,
        Action<string>? phase,
        CancellationToken ct)
    {
        // The preview's checks run again here, because Swap trusts the prepared database is
        // worth putting in place.
        var inspection = await InspectAsync(plainArchivePath, options, ct);
        var tools = await ResolveToolsAsync(ct);

        var cs = new NpgsqlConnectionStringBuilder(_config.ResolveConnectionString());
        var liveDb = cs.Database ?? throw new BackupToolException("RESTORE_NO_DB", "No database is configured.");
        var staging = Suffixed(liveDb, "_restoring");

        phase?.Invoke("restoring");

        // pg_restore cannot create the database it restores into, and the name is ours to choose.
        await DropDatabaseAsync(staging, CancellationToken.None);
        await ExecAdminAsync($"CREATE DATABASE {Q(staging)}", ct);

        try
        {
            var restore = await PgToolRunner.RunAsync(
                tools.PgRestorePath,
                new List<string>
                {
                    $"--host={cs.Host}",
                    $"--port={cs.Port}",
                    $"--username={cs.Username}",
                    $"--dbname={staging}",
                    "--no-owner",
                    "--no-privileges",
                    "--exit-on-error",
                    // All or nothing: a failed restore leaves no half-filled database behind for
                    // anyone to later mistake for a usable one.
                    "--single-transaction",
                    "--no-password",
                    plainArchivePath,
                },
                cs.Password,
                ct);

            if (restore.ExitCode != 0)
            {
                throw new BackupToolException("RESTORE_FAILED",
                    "The backup could not be restored, so nothing was changed — your current data is intact. "
                    + Hint(restore.Stderr)
                    + (string.IsNullOrWhiteSpace(restore.Stderr)
                        ? $"pg_restore stopped with exit code {restore.ExitCode} and gave no reason (it may have been stopped from outside)."
                        : Short(restore.Stderr)));
            }

            var stagingCs = ScratchConnectionString(cs, staging);
            var warnings = new List<string>();

            // The row version sequence is moved past every change_log id already in the restored
            // data, so a row changed after the restore is stamped newer than anything already there.
            await using (var fix = new NpgsqlConnection(stagingCs))
            {
                await fix.OpenAsync(ct);
                // GREATEST keeps the sequence from ever moving backwards: if last_value is already
                // past MAX(change_log.id), it is left as it is.
                await fix.ExecuteAsync(new CommandDefinition(
                    "SELECT setval('talroria_row_version_seq', GREATEST((SELECT last_value FROM talroria_row_version_seq),"
                    + " (SELECT COALESCE(MAX(id), 0) FROM change_log)))",
                    cancellationToken: ct));
            }

            var applied = new List<string>();
            if (options.Migrate)
            {
                phase?.Invoke("upgrading");
                applied.AddRange(await MigrateStagingAsync(stagingCs, ct));
            }

            // Backup runs the archive caught while they were still RUNNING are hidden, so they do
            // not show as backups that never finished. Best effort: an older archive's shape need
            // not match.
            await using (var tidyConnection = new NpgsqlConnection(stagingCs))
            {
                await tidyConnection.OpenAsync(ct);
                try
                {
                    await tidyConnection.ExecuteAsync(new CommandDefinition(
                        "UPDATE backup_run SET is_deleted = true, updated_at = now() "
                        + "WHERE status = 'RUNNING' AND NOT is_deleted",
                        cancellationToken: ct));
                }
                catch (PostgresException)
                {
                }
            }

            phase?.Invoke("proving");

            // The facts of the restored database, read from INSIDE it. If none of this holds,
            // say it here, while the live database is still the one the user knows.
            var counts = new Dictionary<string, long>();
            await using (var c = new NpgsqlConnection(stagingCs))
            {
                await c.OpenAsync(ct);
                foreach (var table in CoreTables)
                {
                    counts[table] = await RestoreVerifier.CountAsync(c, table, ct);
                }

                // Read before anyone is asked to confirm, so doubtful figures are seen before the
                // restore rather than after it.
                var evidence = await RestoreVerifier.EvidenceAsync(c, ct);

                if (counts.GetValueOrDefault("app_user") <= 0)
                {
                    throw new BackupToolException("RESTORE_EMPTY",
                        "The backup restored, but it contains no user accounts, so nobody could sign in. "
                        + "Nothing was changed — your current data is intact.");
                }

                if (counts.GetValueOrDefault("company") <= 0)
                {
                    throw new BackupToolException("RESTORE_EMPTY",
                        "The backup restored, but it contains no company. Nothing was changed — your current data is intact.");
                }

                // The 0.005 threshold ignores differences below half a cent; a delta of 0.004
                // gives no warning, while 0.005 or -0.005 does.
                if (evidence is not null && evidence.Available && Math.Abs(evidence.TrialBalanceDelta) >= 0.005m)
                {
                    warnings.Add(
                        $"The trial balance in this backup is out by {evidence.TrialBalanceDelta:0.####}. "
                        + "It was already out when the backup was taken; the restore preserves it as it was.");
                }

                return new PreparedRestore(
                    StagingDb: staging,
                    LiveDb: liveDb,
                    TocEntries: inspection.TocEntries,
                    Counts: counts,
                    Evidence: evidence,
                    SchemaVersions: inspection.SchemaVersions,
                    MigrationsApplied: applied,
                    Warnings: warnings);
            }
        }
        catch
        {
            // Any failure, including cancellation, drops the staging copy, so a half-checked
            // database never lingers under the name the next restore reuses.
            await DropDatabaseAsync(staging, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Runs the server's own migrations against the staging copy and reports what they added.
    /// This is the same runner startup uses, pointed at the staging database instead of the live
    /// one — there is deliberately no second, simpler implementation of "apply what is missing".
    /// </summary>
    /// <remarks>
    /// The pre-upgrade snapshot is switched off for this run only, through an in-memory override
    /// layered over the live configuration; the live configuration itself is not changed.
    /// </remarks>
    private async Task<IReadOnlyList<string>> MigrateStagingAsync(string stagingCs, CancellationToken ct)
    {
        var before = await ReadVersionsAsync(stagingCs, ct);

        var overrides = new Dictionary<string, string?>
        {
            ["ConnectionStrings:talroria"] = stagingCs,
            ["ConnectionStrings:talroriaDemo"] = stagingCs,
            ["Talroria:Update:PreUpgradeSnapshot:Enabled"] = "false",
        };

        // Later sources override earlier ones, so the in-memory values win over the live
        // configuration only inside this builder.
        IConfiguration configuration = new ConfigurationBuilder()
            .AddConfiguration(_config)
            .AddInMemoryCollection(overrides)
            .Build();

        var services = new ServiceCollection();
        services.AddSingleton(configuration);
        services.AddSingleton(_loggers);

        // Disposing the provider at the end of this method drops every service the migration
        // runner resolved against the staging connection string.
        await using var provider = services.BuildServiceProvider();

        try
        {
            // The migrations run synchronously, so they run off the request thread.
            await Task.Run(() => MigrationRunner.ApplyTalroriaMigrations(provider), ct);
        }
        catch (Exception exception)
        {
            throw new BackupToolException("RESTORE_MIGRATION_FAILED",
                "The backup restored, but upgrading it to this version of Talroria failed, so nothing was changed — "
                + "your current data is intact. " + exception.Message);
        }

        var after = await ReadVersionsAsync(stagingCs, ct);
        // Only versions new to the staging copy are reported; versions compare case-insensitively
        // on both sides.
        return after.Except(before, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                    .ToList();
    }

    private static async Task<HashSet<string>> ReadVersionsAsync(string cs, CancellationToken ct)
    {
        await using var c = new NpgsqlConnection(cs);
        await c.OpenAsync(ct);
        try
        {
            var rows = await c.QueryAsync<string>(new CommandDefinition("SELECT version FROM schema_migration", cancellationToken: ct));
            return new HashSet<string>(rows, StringComparer.OrdinalIgnoreCase);
        }
        catch (PostgresException)
        {
            // A missing schema_migration table reads as no versions, so every version after
            // migration counts as applied by it.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Replaces the live database with the prepared one, and returns the proof that this server
    /// is now serving the backup's data.
    ///
    /// Two renames, not one, and the second database is not deleted: the live one is moved aside
    /// first under a name nothing else ever gets, and is only dropped after the restored one has
    /// been proven and active.
    /// </summary>
    public async Task<SwapResult> SwapAsync(PreparedRestore p)
    {
        var liveDb = p.LiveDb;
        var stagingDb = p.StagingDb;
        var setAside = Suffixed(liveDb, "_before_restore");
        // The token is deliberately ignored from here on: once the live database is renamed,
        // stopping midway would leave the server with no database under the live name.
        var ct = CancellationToken.None; // a half-done swap is worse than a slow one

        await using var admin = new NpgsqlConnection(AdminConnectionString());
        await admin.OpenAsync(ct);

        // Left over from an earlier attempt at exactly this, it may be the only copy of earlier
        // data, so it is never dropped here: the swap stops with nothing changed.
        var leftover = await admin.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM pg_database WHERE datname = @Db)", new { Db = setAside });
        if (leftover)
        {
            await DropDatabaseAsync(stagingDb, ct);
            return new SwapResult(false, PreviousRestored: true,
                $"A database named '{setAside}' is left over from an earlier restore and may hold your previous data. "
                + "Nothing was changed. Rename or drop it manually, then restore again.");
        }

        var connectionsRefused = false;
        var movedAside = false;
        var swapped = false;

        try
        {
            // 1) No new connections to the live one, then evict whatever is still connected, and
            //    set it aside. Rename: the only way to move a database without deleting it.
            await admin.ExecuteAsync($"ALTER DATABASE {Q(liveDb)} WITH ALLOW_CONNECTIONS false");
            connectionsRefused = true;

            await RenameEvictingAsync(admin, liveDb, setAside);
            movedAside = true;

            // 2) The restored database takes the live name.
            await admin.ExecuteAsync($"ALTER DATABASE {Q(stagingDb)} RENAME TO {Q(liveDb)}");
            swapped = true;
        }
        catch (Exception exception)
        {
            _log.LogError(exception, "Restore swap failed before completing; putting the previous database back.");

            // If the failure came before the live database was renamed, it never left its name, so
            // it counts as already back.
            var liveIsBack = !movedAside;

            // Put the live database back. If this cannot be done, the data is still there, under
            // the set-aside name — and that fact is the ENTIRE recovery plan, so it is logged as a
            // critical error of its own.
            try
            {
                // When swapped is true the rename of the staging database succeeded, so the
                // original must stay set aside; renaming it back would collide with the restored
                // database now holding the live name.
                if (movedAside && !swapped)
                {
                    await admin.ExecuteAsync($"ALTER DATABASE {Q(setAside)} RENAME TO {Q(liveDb)}");
                    liveIsBack = true;
                }
            }
            catch (Exception reverting)
            {
                _log.LogCritical(reverting,
                    "COULD NOT put the previous database back after a failed restore swap. Your data is in the database named {Aside}; rename it to {Live} to recover.",
                    setAside, liveDb);
            }

            try
            {
                // Connections are only re-enabled on a database that holds the live name again;
                // re-enabling one still under the set-aside name would let clients into it.
                if (connectionsRefused && liveIsBack)
                {
                    await admin.ExecuteAsync($"ALTER DATABASE {Q(liveDb)} WITH ALLOW_CONNECTIONS true");
                }
            }
            catch (Exception reEnable)
            {
                _log.LogError(reEnable, "Could not re-enable connections to {Live}.", liveDb);
            }

            await ClearPoolAsync();

            return new SwapResult(false, PreviousRestored: liveIsBack,
                "The restored copy could not be activated"
                + (liveIsBack ? "; your current data was put back as it was. " : ". ")
                + exception.Message);
        }

        // 3) Prove it, from a brand new connection, against the same name as everything else.
        try
        {
            await using (var fresh = await OpenHealthyAsync())
            {
                // This goes through the pooled data source, not the admin connection, so it checks
                // what the running server itself will be given under the live name.
                var users = await fresh.ExecuteScalarAsync<long>("SELECT count(*) FROM app_user");
                if (users <= 0)
                {
                    throw new InvalidOperationException("the restored database has no user accounts");
                }
            }
        }
        catch (Exception failure)
        {
            _log.LogError(failure, "The restored database failed its post-swap check; reverting to the previous one.");

            try
            {
                await admin.ExecuteAsync($"ALTER DATABASE {Q(liveDb)} WITH ALLOW_CONNECTIONS false");
                // Reverting needs the live name free, so the restored copy is moved aside under a
                // third name rather than dropped while it may still have sessions.
                await RenameEvictingAsync(admin, liveDb, Suffixed(liveDb, "_failed_restore"));
                // The set-aside database is known to exist here: reaching this point means the
                // first try block completed, so step 1 renamed the original to this name.
                await admin.ExecuteAsync($"ALTER DATABASE {Q(setAside)} RENAME TO {Q(liveDb)}");
                await admin.ExecuteAsync($"ALTER DATABASE {Q(liveDb)} WITH ALLOW_CONNECTIONS true");
                await ClearPoolAsync();

                // The previous data is back under the live name; the failed copy is dropped.
                await DropDatabaseAsync(Suffixed(liveDb, "_failed_restore"), ct);

                return new SwapResult(false, PreviousRestored: true,
                    "The restored database did not pass its final check, so your previous data was put back. " + failure.Message);
            }
            catch (Exception reverting)
            {
                _log.LogCritical(reverting, "COULD NOT revert a failed restore. The previous data is in the database named {Aside}.", setAside);
                return new SwapResult(false, PreviousRestored: false,
                    $"The restore failed its final check and reverting also failed. Your previous data is in the database named '{setAside}'.");
            }
        }

        // 4) Done. The database the restore replaced is no longer needed and is dropped.
        try
        {
            // FORCE terminates any session still attached, so a stray connection cannot keep the
            // old data from being dropped.
            await admin.ExecuteAsync($"DROP DATABASE IF EXISTS {Q(setAside)} WITH (FORCE)");
        }
        catch (Exception dropping)
        {
            _log.LogWarning(dropping, "Could not drop the superseded database {Aside}; drop it manually.", setAside);
        }

        _log.LogWarning(
            "LIVE database {Live} replaced by a restored backup ({Toc} objects).",
            liveDb, p.TocEntries);

        return new SwapResult(true, PreviousRestored: false, null);
    }

    /// <summary>
    /// Throw the prepared restore away without putting it in place.
    ///
    /// For the one case where the staging database must be created and then — unlike every
    /// failure inside <see cref="PrepareAsync" />, which clean up after themselves — left: the
    /// user who has just read what it contains and said "no". Deleting a backup file says
    /// nothing about a database which was built from it and is waiting.
    ///
    /// Nothing else may call this once <see cref="SwapAsync" /> has begun.
    /// </summary>
    public async Task DiscardAsync(PreparedRestore prepared)
    {
        // A null argument returns without doing anything, so a caller without a prepared restore
        // may still call this.
        if (prepared is null)
        {
            return;
        }

        await DropDatabaseAsync(prepared.StagingDb, CancellationToken.None);
    }

    /// <summary>
    /// Renames a database someone may still be connected to. PostgreSQL refuses the rename while
    /// any other session is connected, so those sessions are terminated first, and the rename is
    /// retried a few times while the database is still reported in use.
    /// </summary>
    private async Task RenameEvictingAsync(NpgsqlConnection admin, string from, string to)
    {
        var attempt = 1;

        while (true)
        {
            await admin.ExecuteAsync(
                "SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = @Db AND pid <> pg_backend_pid()",
                new { Db = from });

            try
            {
                // Terminating sessions is repeated before every attempt, because a new session may
                // have connected since the last one.
                await admin.ExecuteAsync($"ALTER DATABASE {Q(from)} RENAME TO {Q(to)}");
                return;
            }
            catch (PostgresException exception) when (exception.SqlState == PostgresErrorCodes.ObjectInUse && attempt < 12)
            {
                await Task.Delay(500);
            }

            attempt++;
        }
    }

    /// <summary>
    /// Opens a connection and proves it is healthy before handing it out.
    ///
    /// Needed after every point in this class which terminates sessions: a connection the pool
    /// kept open across a rename comes back as a socket the server has gone away from. Such a
    /// connection is discarded rather than handed out, and the open is tried again.
    /// </summary>
    /// <remarks>
    /// Gives up after 500 attempts; from the eleventh on, each failed attempt is followed by a
    /// short pause.
    /// </remarks>
    private async Task<NpgsqlConnection> OpenHealthyAsync()
    {
        System.Exception? last = null;
        var attempt = 1;

        while (attempt <= 500)
        {
            NpgsqlConnection? connection = null;
            try
            {
                connection = await _db.OpenConnectionAsync(CancellationToken.None);
                await connection.ExecuteScalarAsync("SELECT 1");

                // Types are reloaded so a connection that outlived a rename does not keep the
                // type information of the database it used to serve.
                await connection.ReloadTypesAsync();

                return connection;
            }
            catch (System.Exception exception) when (exception is NpgsqlException or System.IO.IOException or System.InvalidOperationException)
            {
                last = exception;

                if (connection is not null)
                {
                    try { await connection.DisposeAsync(); } catch { }
                }

                // The first ten failures retry at once, to burn through dead pooled connections
                // quickly; after that, 200 ms pauses give the server time.
                if (attempt > 10)
                {
                    await Task.Delay(200, CancellationToken.None);
                }
            }

            connection = null;
            attempt++;
        }

        throw new System.InvalidOperationException("No healthy connection to the database could be opened after the swap.", last);
    }

    /// <summary>
    /// Makes sure the pool can hand out a healthy connection again after the databases were
    /// renamed. A failure here is only logged.
    /// </summary>
    private async Task ClearPoolAsync()
    {
        try
        {
            // Opening and disposing one healthy connection is what clears the dead pooled sockets
            // left by the renames.
            await using var healthy = await OpenHealthyAsync();
        }
        catch (System.Exception exception)
        {
            _log.LogDebug(exception, "Could not flush the connection pool.");
        }
    }

    private async Task ExecAdminAsync(string sql, CancellationToken ct)
    {
        await using var admin = new NpgsqlConnection(AdminConnectionString());
        await admin.OpenAsync(ct);
        await admin.ExecuteAsync(new CommandDefinition(sql, cancellationToken: ct));
    }

    private async Task DropDatabaseAsync(string name, CancellationToken ct)
    {
        try
        {
            await ExecAdminAsync($"DROP DATABASE IF EXISTS {Q(name)} WITH (FORCE)", ct);
        }
        catch (Exception exception)
        {
            _log.LogError(exception, "Could not drop the temporary restore database {Name}. It holds a full copy of company data and should be dropped manually.", name);
        }
    }

    private async Task<PgTools> ResolveToolsAsync(CancellationToken ct)
    {
        int major;
        await using (var connection = await _db.OpenConnectionAsync(ct))
        {
            var version = await connection.ExecuteScalarAsync<string>("SHOW server_version_num");
            // server_version_num is major times 10000 plus minor, so 160004 gives 16; an
            // unreadable value gives 0.
            major = version is not null && int.TryParse(version, out var number) ? number / 10000 : 0;
        }

        return await _tools.ResolveAsync(major, ct);
    }

    /// <summary>Connects to the maintenance database, which is the only place CREATE/DROP DATABASE can be sent from.</summary>
    private string AdminConnectionString()
    {
        var b = new NpgsqlConnectionStringBuilder(_config.ResolveConnectionString())
        {
            Database = "postgres",
            Pooling = false,
            Timeout = 30,
        };

        return b.ConnectionString;
    }

    private static string ScratchConnectionString(NpgsqlConnectionStringBuilder from, string db)
    {
        // Pooling is off so no idle session to the staging database outlives this method and keeps
        // it from being renamed or dropped.
        var b = new NpgsqlConnectionStringBuilder(from.ConnectionString) { Database = db, Pooling = false };
        return b.ConnectionString;
    }

    /// <summary>Quotes a PostgreSQL identifier. Only ever passed names we generated or were handed for a restore target.</summary>
    internal static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// <paramref name="db" /> with <paramref name="suffix" /> appended, cut short first where
    /// needed so the result still fits PostgreSQL's identifier length.
    /// </summary>
    internal static string Suffixed(string db, string suffix)
    {
        // Example: a 60-character name with "_restoring" (10 characters) is cut to 53 characters,
        // so the result is exactly 63.
        var trimmed = db.Length + suffix.Length <= MaximumIdentifierLength
            ? db
            : db[..(MaximumIdentifierLength - suffix.Length)];

        return trimmed + suffix;
    }

    // NAMEDATALEN - 1: PostgreSQL silently truncates a longer identifier rather than refusing it.
    private const int MaximumIdentifierLength = 63;

    private static string Hint(string stderr)
    {
        // This text in the error output is taken as the sign that the archive was written by a
        // newer pg_dump than this server's pg_restore can read.
        return stderr.Contains("transaction_timeout", StringComparison.OrdinalIgnoreCase)
            ? "This backup was written by a newer PostgreSQL (17 or later) than this computer's database server. "
            + "Restore it on a computer running the same PostgreSQL version it was taken on. "
            : "";
    }

    private static string Short(string s)
    {
        var t = s.Trim();
        // Example: 500 characters of stderr become the first 400 followed by an ellipsis.
        return t.Length <= 400 ? t : t[..400] + "…";
    }

    /// <summary>
    /// The proof. These are the row counts a restore is judged by, because "there are rows in
    /// there" is too weak an answer to make somebody's data go.
    /// </summary>
    internal static readonly string[] CoreTables =
    {
        "company", "app_user", "item", "party", "doc", "doc_line",
        "gl_entry", "vat_entry", "account",
    };
}
