using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Talroria.Edge.Auth;
using Talroria.Edge.Update;

namespace Talroria.Edge.Data;

/// <summary>
/// Applies the Talroria SQL migrations against the Talroria PostgreSQL database before the edge host
/// starts serving. Migration scripts are read from the <c>Data/migrations/</c> directory, so
/// migration failures fail closed at service startup instead of surfacing later as repository errors.
///
/// Applied versions are recorded in a small bookkeeping table (<c>schema_migration</c>) so scripts
/// are applied at most once and every deploy applies only the new ones.
/// </summary>
public static class MigrationRunner
{
    // Advisory lock key shared by every migration runner. Serialising the whole catch-up on a
    // Postgres advisory lock keeps exactly one applier regardless of how many processes race; the
    // loser re-reads the applied versions under the lock and skips them. Session-scoped lock,
    // released in a finally on the same connection (pg_advisory_lock is per-session, not
    // per-transaction).
    private const long AdvisoryLockKey = 6504703455449139527L;

    // 10min instead of the 30s default: a migration pass that rewrites large tables can outlive 30s.
    private const int CommandTimeoutSeconds = 600;

    /// <summary>
    /// Applies any pending <c>*.sql</c> migration scripts against the Talroria database so the
    /// schema is present before the edge host accepts traffic. It creates the
    /// <c>schema_migration</c> bookkeeping table if needed, reads which scripts are already recorded,
    /// and applies + records each remaining script in filename order (which equals the numeric
    /// version order, e.g. <c>0005_audit_log.sql</c> before <c>0006_number_sequence.sql</c>), each
    /// inside its own transaction, so scripts run at most once and a redeploy applies only new ones.
    ///
    /// A failing script is rolled back and rethrown, so startup fails closed rather than serving
    /// requests against a half-created schema.
    /// </summary>
    public static IHost ApplyTalroriaMigrations(this IHost app)
    {
        // Extension on IHost so Program.cs can call `app.ApplyTalroriaMigrations()` before Run().
        ApplyTalroriaMigrations(app.Services);
        return app;
    }

    /// <summary>
    /// Resolves configuration, the connection string and the scripts before opening any connection,
    /// so a missing directory or an empty one returns without touching the database. A missing
    /// connection string throws here instead.
    /// </summary>
    public static void ApplyTalroriaMigrations(this IServiceProvider services)
    {
        var configuration = services.GetRequiredService<global::Microsoft.Extensions.Configuration.IConfiguration>();
        // Demo seed scripts run unless Talroria:Seed:Demo is explicitly false; demo mode forces
        // them on regardless of that setting.
        bool seedDemo = configuration.GetValue<bool>("Talroria:Seed:Demo", true) || DataMode.IsDemo;
        var loggerFactory = services.GetService<ILoggerFactory>();
        var logger = loggerFactory?.CreateLogger(typeof(MigrationRunner).FullName ?? nameof(MigrationRunner)) ?? NullLogger.Instance;

        var connectionString = TalroriaDataExtensions.ResolveConnectionString(configuration);

        var migrationsDir = ResolveMigrationsDirectory(logger);
        if (migrationsDir is null)
            return;

        // Ordinal, case-insensitive filename order is the apply order, so versions must be
        // zero-padded: "0010_x" sorts after "0009_x", but "10_x" would sort before "9_x".
        var scripts = Directory.GetFiles(migrationsDir, "*.sql")
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (scripts.Length == 0)
        {
            logger.LogWarning("Talroria migrations directory {Directory} contains no .sql files — nothing to apply.", migrationsDir);
            return;
        }

        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        // Blocks until every other runner holding the same key releases it, so the applied set
        // read below is never stale while scripts are being applied.
        Execute(connection, null, $"SELECT pg_advisory_lock({AdvisoryLockKey})");
        try
        {
            Execute(connection, null, "CREATE TABLE IF NOT EXISTS schema_migration (version text PRIMARY KEY, applied_at timestamptz NOT NULL DEFAULT now())");

            // Case-insensitive to match the filename ordering, so "0005_A" and "0005_a" count as
            // the same version.
            var applied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = new NpgsqlCommand("SELECT version FROM schema_migration", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    applied.Add(reader.GetString(0));
            }

            // Computed before anything is applied so the snapshot gate sees the full set of
            // scripts this pass intends to run, with demo scripts already excluded on clean
            // installs.
            var pending = scripts
                .Select(f => (File: f, Version: Path.GetFileNameWithoutExtension(f)))
                .Where(x => !applied.Contains(x.Version))
                .Where(x => seedDemo || !Path.GetFileName(x.File).Contains(".demo.", StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Version)
                .ToList();
            if (pending.Count > 0)
            {
                // Highest version by the same ordering as the filenames; null means this is a
                // first install with nothing recorded yet.
                var latestApplied = applied.Count == 0
                    ? null
                    : applied.OrderByDescending(v => v, StringComparer.OrdinalIgnoreCase).First();
                MigrationSnapshotGate.EnsurePreUpgradeSnapshot(services, applied.Count, latestApplied, pending, BuildInfo.ProductVersion, logger);
            }

            int appliedNow = 0;
            foreach (var script in scripts)
            {
                var version = Path.GetFileNameWithoutExtension(script);
                if (applied.Contains(version))
                {
                    logger.LogDebug("Migration {Version} already applied — skipping.", version);
                    continue;
                }
                // A skipped demo script is not recorded, so turning the demo flag on later still
                // applies it on the next start.
                if (!seedDemo && Path.GetFileName(script).Contains(".demo.", StringComparison.OrdinalIgnoreCase))
                {
                    logger.LogInformation("Skipping demo seed {Version} (Talroria:Seed:Demo=false — clean install).", version);
                    continue;
                }

                var sql = File.ReadAllText(script);
                // The script and its bookkeeping row commit together, so a version is recorded
                // only when its script fully succeeded.
                using var transaction = connection.BeginTransaction();
                try
                {
                    Execute(connection, transaction, sql);
                    using (var insert = new NpgsqlCommand("INSERT INTO schema_migration (version) VALUES (@version)", connection, transaction))
                    {
                        insert.Parameters.AddWithValue("version", version);
                        insert.ExecuteNonQuery();
                    }
                    transaction.Commit();
                    appliedNow++;
                    logger.LogInformation("Applied migration {Version}.", version);
                }
                catch (Exception ex)
                {
                    // A rollback failure, for example on a broken connection, is swallowed so the
                    // original migration error is the one rethrown.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                    MigrationSnapshotGate.RecordMigrationFailure(services, version, ex, logger);
                    logger.LogError(ex, "Migration {Version} failed and was rolled back. Startup aborted.", version);
                    throw;
                }
            }

            // The "previously applied" count is scripts minus applied now, so it also includes
            // skipped demo scripts.
            logger.LogInformation("Talroria migrations complete — {AppliedNow} applied now, {AlreadyApplied} previously applied.",
                appliedNow, scripts.Length - appliedNow);
        }
        finally
        {
            try
            {
                // Unlock errors are swallowed so they cannot mask an exception from the try block.
                // Disposing the connection also ends the session, which releases the lock.
                Execute(connection, null, $"SELECT pg_advisory_unlock({AdvisoryLockKey})");
            }
            catch
            {
            }
        }

        // Runs after the lock is released and only when every script succeeded, because any script
        // failure rethrows before this point.
        SeedDemoCredentialsIfNeeded(connection, logger);
    }

    /// <summary>
    /// Demo credentials only — called after migrations have created <c>app_user</c>.
    /// Restores the public training login and grants it the Admin role on the demo company.
    /// </summary>
    private static void SeedDemoCredentialsIfNeeded(NpgsqlConnection connection, ILogger logger)
    {
        // Any failure is logged and swallowed, so the demo login never blocks startup.
        if (!DataMode.IsDemo) return;
        try
        {
            // Prefers an existing 'admin' user and falls back to renaming 'jdoe'; if neither
            // exists it inserts one. ON CONFLICT covers a soft-deleted 'admin', which the
            // preferred CTE skips. The result is at most one id.
            using var userCommand = new NpgsqlCommand(@"WITH preferred AS (
    SELECT id, 1 AS priority
    FROM app_user
    WHERE username = 'admin'
      AND NOT is_deleted
    UNION ALL
    SELECT id, 2 AS priority
    FROM app_user
    WHERE username = 'jdoe'
      AND NOT is_deleted
      AND NOT EXISTS (
          SELECT 1
          FROM app_user
          WHERE username = 'admin'
            AND NOT is_deleted
      )
    ORDER BY priority
    LIMIT 1
),
updated AS (
    UPDATE app_user u
    SET username = 'admin',
        full_name = 'Demo Admin',
        password_hash = @pw,
        pos_pin_hash = @pin,
        approval_pin_hash = @apin,
        is_active = true,
        is_deleted = false,
        is_locked = false,
        failed_logins = 0,
        locked_until = NULL
    FROM preferred p
    WHERE u.id = p.id
    RETURNING u.id
),
inserted AS (
    INSERT INTO app_user
        (username, full_name, password_hash, pos_pin_hash, approval_pin_hash, is_active)
    SELECT 'admin', 'Demo Admin', @pw, @pin, @apin, true
    WHERE NOT EXISTS (SELECT 1 FROM updated)
    ON CONFLICT (username) DO UPDATE
    SET full_name = EXCLUDED.full_name,
        password_hash = EXCLUDED.password_hash,
        pos_pin_hash = EXCLUDED.pos_pin_hash,
        approval_pin_hash = EXCLUDED.approval_pin_hash,
        is_active = true,
        is_deleted = false,
        is_locked = false,
        failed_logins = 0,
        locked_until = NULL
    RETURNING id
)
SELECT id FROM updated
UNION ALL
SELECT id FROM inserted
LIMIT 1", connection);
            userCommand.Parameters.AddWithValue("pw", PasswordHasher.Hash("demoAdmin123"));
            userCommand.Parameters.AddWithValue("pin", PasswordHasher.Hash("1234"));
            userCommand.Parameters.AddWithValue("apin", PasswordHasher.Hash("2468"));
            // A non-Guid or null result, such as a differently typed id column, silently skips the
            // role grant.
            if (userCommand.ExecuteScalar() is Guid adminId)
            {
                // Targets company 'ABC', or any live company when it is missing; with no live
                // company or no live Admin role, nothing is inserted. ON CONFLICT keeps reruns
                // idempotent.
                using var roleCommand = new NpgsqlCommand(@"WITH company_target AS (
    SELECT id, 1 AS priority
    FROM company
    WHERE code = 'ABC'
      AND NOT is_deleted
    UNION ALL
    SELECT id, 2 AS priority
    FROM company
    WHERE NOT is_deleted
      AND NOT EXISTS (
          SELECT 1
          FROM company
          WHERE code = 'ABC'
            AND NOT is_deleted
      )
    ORDER BY priority
    LIMIT 1
)
INSERT INTO user_role (user_id, role_id, company_id)
SELECT @userId, r.id, c.id
FROM role r
CROSS JOIN company_target c
WHERE r.name = 'Admin'
  AND NOT r.is_deleted
ON CONFLICT DO NOTHING", connection);
                roleCommand.Parameters.AddWithValue("userId", adminId);
                roleCommand.ExecuteNonQuery();
                logger.LogInformation("Demo database: restored public login for 'admin' (training).");
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Demo credential bootstrap skipped.");
        }
    }

    private static void Execute(NpgsqlConnection connection, NpgsqlTransaction? transaction, string sql)
    {
        using var command = new NpgsqlCommand(sql, connection, transaction) { CommandTimeout = CommandTimeoutSeconds };
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Locates the <c>Data/migrations</c> directory. The scripts are normally copied next to the
    /// assembly at build time; the fallback probes upward for the repo's
    /// <c>src/Talroria.Edge/Data/migrations</c> source folder (e.g. when running via <c>dotnet run</c>
    /// with a different output layout).
    /// </summary>
    private static string? ResolveMigrationsDirectory(ILogger logger)
    {
        // First, the normal layout: scripts copied alongside the binaries.
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "Data", "migrations"),
        };

        // Then probe upward from the binary location for the source folder in the repo.
        var dir = new DirectoryInfo(AppContext.BaseDirectory).Parent;
        // Probes up to six ancestor levels, each for both the copied layout and the repo source
        // layout.
        for (int i = 0; i < 6 && dir is not null; i++, dir = dir.Parent)
        {
            candidates.Add(Path.Combine(dir.FullName, "Data", "migrations"));
            candidates.Add(Path.Combine(dir.FullName, "src", "Talroria.Edge", "Data", "migrations"));
        }

        foreach (var candidate in candidates)
        {
            // A directory that exists but holds no .sql files is skipped, so an empty output copy
            // does not hide the source folder.
            if (Directory.Exists(candidate) &&
                Directory.EnumerateFiles(candidate, "*.sql").Any())
            {
                var resolved = Path.GetFullPath(candidate);
                logger.LogInformation("Talroria migrations directory: {Directory}", resolved);
                return resolved;
            }
        }

        logger.LogWarning("Talroria migrations directory not found — skipping migrations. Probed: {Candidates}",
            string.Join("; ", candidates));
        return null;
    }
}
