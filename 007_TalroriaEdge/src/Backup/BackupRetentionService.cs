using Dapper;
using Npgsql;

namespace Talroria.Edge.Backup;

/// <summary>
/// Keeps the backup set bounded. Two rules work together:
///
///   <para>1. Counts. Scheduled backups are grouped into DAILY, WEEKLY, MONTHLY and the
///      newest N of each survive.</para>
///   <para>2. GFS overlays. A run that is the first successful one in a calendar week or
///      month is promoted to that class so a month of nightlies never prunes away the
///      last good copy of the month.</para>
///
/// Only the artifacts that fall outside the rules are removed.
/// </summary>
public sealed class BackupRetentionService : IBackupRetention
{
    private readonly NpgsqlDataSource _db;
    private readonly BackupOptions _options;
    private readonly ILogger<BackupRetentionService> _log;

    public BackupRetentionService(NpgsqlDataSource db, BackupOptions options, ILogger<BackupRetentionService> log)
    {
        _db = db;
        _options = options;
        _log = log;
    }

    public async Task<string> ClassifyAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        // Only present, successful scheduled runs count, so a failed or vanished run does not
        // block promotion.
        var counts = await conn.QuerySingleAsync<ClassifyCounts>(new CommandDefinition(
            """
            SELECT
              COUNT(*) FILTER (WHERE date_trunc('month', started_at) = date_trunc('month', now())) AS ThisMonth,
              COUNT(*) FILTER (WHERE date_trunc('week',  started_at) = date_trunc('week',  now())) AS ThisWeek
            FROM backup_run
            WHERE NOT is_deleted AND status IN ('WRITTEN', 'VERIFIED') AND artifact_state = 'PRESENT'
              AND trigger = 'SCHEDULED'
            """, cancellationToken: ct));

        // Monthly wins over weekly: the first good run of a month that is also the first of a week
        // is counted once, as MONTHLY.
        if (counts.ThisMonth == 0) return "MONTHLY";
        if (counts.ThisWeek == 0) return "WEEKLY";
        return "DAILY";
    }

    public async Task PruneAsync(CancellationToken ct)
    {
        await using var conn = await _db.OpenConnectionAsync(ct);

        // Per class, the newest runs within its budget stay and the rest are pruned.
        // Operator and restore-rollback runs never count toward or fall out of these
        // classes.
        foreach (var (gfsClass, keep) in new (string gfsClass, int keep)[]
        {
            ("DAILY", _options.KeepDaily),
            ("WEEKLY", _options.KeepWeekly),
            ("MONTHLY", _options.KeepMonthly),
        })
        {
            // A budget of zero skips the class, keeping all of its runs rather than deleting them.
            if (keep <= 0) continue;

            // OFFSET skips the newest keep rows; with keep 7 and ten daily runs, the three oldest
            // are returned.
            var surplus = (await conn.QueryAsync<PruneRow>(new CommandDefinition(
                """
                SELECT id, target_path, file_name
                FROM backup_run
                WHERE NOT is_deleted AND artifact_state = 'PRESENT' AND gfs_class = @Class
                  AND status IN ('WRITTEN', 'VERIFIED')
                  AND trigger = 'SCHEDULED'
                ORDER BY started_at DESC
                OFFSET @Keep
                """,
                new { Class = gfsClass, Keep = keep }, cancellationToken: ct))).ToList();

            // The catalog row is marked only after the file is gone or absent, so a refused or
            // failed delete is retried next pass.
            foreach (var row in surplus)
                if (DeleteArtifact(row.target_path)) await MarkPrunedAsync(conn, row.id, ct);
        }

        // Artifacts left behind by failed scheduled runs are removed.
        var stale = (await conn.QueryAsync<PruneRow>(new CommandDefinition(
            """
            SELECT id, target_path, file_name
            FROM backup_run
            WHERE NOT is_deleted AND artifact_state = 'PRESENT' AND status = 'FAILED' AND file_name IS NOT NULL
              AND trigger = 'SCHEDULED'
            """, cancellationToken: ct))).ToList();

        // Failed runs are removed regardless of budgets, since they never count toward any class.
        foreach (var row in stale)
            if (DeleteArtifact(row.target_path)) await MarkPrunedAsync(conn, row.id, ct);

        // Anything whose file is already gone needs no further work but should say so.
        var missing = await conn.QueryAsync<PruneRow>(new CommandDefinition(
            """
            SELECT id, target_path, file_name
            FROM backup_run
            WHERE NOT is_deleted AND artifact_state = 'PRESENT' AND file_name IS NOT NULL
            """, cancellationToken: ct));
        // This pass includes runs of every trigger and status, unlike the budgets above.
        foreach (var row in missing)
        {
            // A run with no recorded path is treated as vanished as well.
            if (string.IsNullOrEmpty(row.target_path) || !File.Exists(row.target_path))
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE backup_run SET artifact_state = 'MISSING' WHERE id = @Id",
                    new { Id = row.id }, cancellationToken: ct));
                _log.LogWarning("Retention: backup artifact vanished, marked MISSING: {File}", row.file_name);
            }
        }

        // Pre-update snapshots are not pruned here; PrunePreUpgradeSnapshotsAsync is called
        // separately with its own count.
        await PrunePreRestoreAsync(_options.KeepPreRestore, ct);
    }

    /// <summary>
    /// Keeps the newest <paramref name="keep"/> backups taken before an update and prunes
    /// the rest.
    /// </summary>
    public async Task PrunePreUpgradeSnapshotsAsync(int keep, CancellationToken ct)
    {
        if (keep <= 0) return;
        await using var conn = await _db.OpenConnectionAsync(ct);

        var surplus = (await conn.QueryAsync<PruneRow>(new CommandDefinition(
            """
            SELECT id, target_path, file_name
            FROM backup_run
            WHERE NOT is_deleted AND artifact_state = 'PRESENT' AND trigger = 'PRE_UPDATE'
              AND status IN ('WRITTEN', 'VERIFIED')
            ORDER BY started_at DESC
            OFFSET @Keep
            """, new { Keep = keep }, cancellationToken: ct))).ToList();

        foreach (var row in surplus)
            if (DeleteArtifact(row.target_path)) await MarkPrunedAsync(conn, row.id, ct);
    }

    /// <summary>
    /// The snapshots taken before a restore are a second chance, not an archive:
    /// the oldest fall off once the newest <paramref name="keep"/> exist.
    /// </summary>
    public async Task PrunePreRestoreAsync(int keep, CancellationToken ct)
    {
        if (keep <= 0) return;
        await using var conn = await _db.OpenConnectionAsync(ct);

        var surplus = (await conn.QueryAsync<PruneRow>(new CommandDefinition(
            """
            SELECT id, target_path, file_name
            FROM backup_run
            WHERE NOT is_deleted AND artifact_state = 'PRESENT' AND trigger = 'PRE_RESTORE'
              AND status IN ('WRITTEN', 'VERIFIED')
            ORDER BY started_at DESC
            OFFSET @Keep
            """, new { Keep = keep }, cancellationToken: ct))).ToList();

        foreach (var row in surplus)
            if (DeleteArtifact(row.target_path)) await MarkPrunedAsync(conn, row.id, ct);
    }

    /// <summary>
    /// Deletes one artifact, but only inside a directory this node actually backs up to.
    /// A bad path in the catalog must never become a delete of something arbitrary.
    /// </summary>
    private bool DeleteArtifact(string? path)
    {
        // Returns true for an absent file so its row still moves to PRUNED instead of looping
        // forever.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return true;

        // Checked against the current Targets, including the cloud folder; a file in a target
        // removed since it was written is kept.
        var inside = _options.Targets.Any(t => t.Path.Length > 0 && BackupOptions.IsInside(t.Path, path));
        if (!inside)
        {
            _log.LogWarning("Retention: refusing to delete {Path} — not inside any configured target.", path);
            return false;
        }

        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex)
        {
            // A file that could not be deleted is retried on the next pass.
            _log.LogWarning(ex, "Retention: could not delete {Path}", path);
            return false;
        }
    }

    private static Task MarkPrunedAsync(NpgsqlConnection conn, Guid id, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "UPDATE backup_run SET artifact_state = 'PRUNED' WHERE id = @Id",
            new { Id = id }, cancellationToken: ct));

    /// <summary>
    /// Property names match the SQL column aliases ThisMonth and ThisWeek for Dapper mapping.
    /// </summary>
    private sealed class ClassifyCounts
    {
        public long ThisMonth { get; set; }
        public long ThisWeek { get; set; }
    }

    private sealed class PruneRow
    {
        /// <summary>
        /// Lower-case names match the selected column names exactly so Dapper maps them.
        /// </summary>
        public Guid id { get; set; }
        public string? target_path { get; set; }
        public string? file_name { get; set; }
    }
}
