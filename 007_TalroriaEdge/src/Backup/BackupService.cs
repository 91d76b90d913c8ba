using System.Security.Cryptography;
using Dapper;
using Npgsql;
using Talroria.Edge.Data;

namespace Talroria.Edge.Backup;

/// <summary>
/// Takes a backup of the live database with the matching pg_dump into a target folder: a plain
/// PostgreSQL custom archive (.pgdump), or that archive sealed into the encrypted envelope (.zbk).
/// The file is written under a temporary name and renamed when complete, so a half-written file
/// never carries a backup's name.
/// </summary>
public sealed class BackupService : IBackupService
{
    private readonly IConfiguration _config;
    private readonly IPgToolLocator _tools;
    private readonly BackupOptions _options;
    private readonly NpgsqlDataSource _db;
    private readonly ILogger<BackupService> _log;

    public BackupService(IConfiguration config, IPgToolLocator tools, BackupOptions options, NpgsqlDataSource db,
        ILogger<BackupService> log)
    {
        _config = config;
        _tools = tools;
        _options = options;
        _db = db;
        _log = log;
    }

    public async Task<int> ServerMajorVersionAsync(CancellationToken ct)
    {
        await using var conn = await _db.OpenConnectionAsync(ct);
        var num = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT current_setting('server_version_num')::int", cancellationToken: ct));
        return num / 10000;
    }

    public async Task<BackupOutcome> RunUnencryptedAsync(BackupTarget target, CancellationToken ct)
    {
        var (dir, stem) = Prepare(target);
        var final = Path.Combine(dir, stem + BackupArchive.ExtensionFor(ArchiveKind.PgArchive));
        var partial = final + ".partial";
        try
        {
            await DumpAsync(partial, ct);
            File.Move(partial, final, overwrite: false);
        }
        finally
        {
            TryDelete(partial);
        }
        return await OutcomeAsync(final, ArchiveKind.PgArchive, ct);
    }

    public async Task<BackupOutcome> RunAsync(BackupTarget target, byte[] key, byte[] salt, CancellationToken ct)
    {
        var (dir, stem) = Prepare(target);
        var final = Path.Combine(dir, stem + BackupArchive.ExtensionFor(ArchiveKind.Encrypted));
        var partial = final + ".partial";
        // The plain dump lives only in the staging folder (or the target when none is set) and
        // is removed whatever happens.
        var stagingDir = string.IsNullOrWhiteSpace(_options.StagingDir) ? dir : _options.StagingDir;
        Directory.CreateDirectory(stagingDir);
        var plain = Path.Combine(stagingDir, stem + ".dump.partial");
        try
        {
            await DumpAsync(plain, ct);
            await using (var input = File.OpenRead(plain))
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await BackupEnvelope.WriteAsync(input, output, key, salt, "custom", DateTimeOffset.UtcNow, ct: ct);
            }
            File.Move(partial, final, overwrite: false);
        }
        finally
        {
            TryDelete(plain);
            TryDelete(partial);
        }
        return await OutcomeAsync(final, ArchiveKind.Encrypted, ct);
    }

    private (string Dir, string Stem) Prepare(BackupTarget target)
    {
        if (string.IsNullOrWhiteSpace(target.Path))
            throw new BackupToolException("BACKUP_NO_TARGET", $"The backup target '{target.Label}' has no folder.");
        Directory.CreateDirectory(target.Path);
        var db = new NpgsqlConnectionStringBuilder(_config.ResolveConnectionString()).Database ?? "talroria";
        return (target.Path, $"{db}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
    }

    private async Task DumpAsync(string file, CancellationToken ct)
    {
        var tools = await _tools.ResolveAsync(await ServerMajorVersionAsync(ct), ct);
        var cs = new NpgsqlConnectionStringBuilder(_config.ResolveConnectionString());
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(Math.Max(1, _options.TimeoutMinutes)));
        var args = new List<string>
        {
            $"--host={cs.Host}",
            $"--port={cs.Port}",
            $"--username={cs.Username}",
            $"--dbname={cs.Database}",
            "--format=custom",
            "--no-password",
            $"--file={file}",
        };
        // "method:level" is pg_dump 16's spelling; an older pg_dump takes the level alone (gzip).
        if (!string.IsNullOrWhiteSpace(_options.Compression))
        {
            var older = tools.ClientVersion is { Major: < 16 };
            var level = _options.Compression.Split(':').Last();
            if (!older) args.Add($"--compress={_options.Compression}");
            else if (int.TryParse(level, out _)) args.Add($"--compress={level}");
        }
        var run = await PgToolRunner.RunAsync(tools.PgDumpPath, args, cs.Password, timeout.Token);
        if (run.ExitCode != 0)
        {
            _log.LogWarning("pg_dump failed with exit code {Code}: {Err}", run.ExitCode, run.Stderr);
            throw new BackupToolException("BACKUP_FAILED",
                $"pg_dump stopped with exit code {run.ExitCode}: {run.Stderr.Trim()}");
        }
    }

    private static async Task<BackupOutcome> OutcomeAsync(string path, ArchiveKind kind, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        var sha = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
        return new BackupOutcome(Path.GetFileName(path), path, fs.Length, sha, kind);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
