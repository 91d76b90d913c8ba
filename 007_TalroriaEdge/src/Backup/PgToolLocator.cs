/*
 * Finds a pg_dump and pg_restore pair whose reported major version is at least the server's, and
 * caches the first answer for the life of the process. ResolveAsync walks candidate directories in
 * priority order and keeps each one that holds both executables and whose pg_dump --version reads
 * high enough. It then prefers an exact major match, and otherwise the lowest usable major.
 * Candidates come from configuration, the install-relative folder, fixed Linux paths, or on
 * Windows from registry and Program Files installs and, in Development, from PATH. A semaphore
 * makes concurrent first calls probe only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Talroria.Edge.Backup;

public sealed class PgToolLocator : IPgToolLocator
{
    private readonly IConfiguration _config;
    private readonly IHostEnvironment _env;
    private readonly ILogger<PgToolLocator> _log;
    /// <summary>
    /// Set only inside the semaphore-held section. Once set, ResolveAsync returns it without
    /// locking and ignores the serverMajorVersion of later calls.
    /// </summary>
    private PgTools? _cached;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PgToolLocator(IConfiguration config, IHostEnvironment env, ILogger<PgToolLocator> log)
    {
        _config = config; _env = env; _log = log;
    }

    public async ValueTask<PgTools> ResolveAsync(int serverMajorVersion, CancellationToken ct = default)
    {
        if (_cached is not null) return _cached;          // installation doesn't change mid-run
        // The semaphore is released in finally, including when no tools are found and the
        // exception is thrown. _cached then stays null, so a later call probes again.
        await _gate.WaitAsync(ct);
        try
        {
            // Re-checked after acquiring the semaphore, so a caller that waited while another
            // finished probing returns that result instead of probing again.
            if (_cached is not null) return _cached;

            var probed = new List<string>();
            var usable = new List<PgTools>();
            foreach (var dir in CandidateDirectories())
            {
                probed.Add(dir);
                var dump    = Path.Combine(dir, ExeName("pg_dump"));
                var restore = Path.Combine(dir, ExeName("pg_restore"));
                // Both tools must sit in the same directory; a directory holding only one is
                // recorded as probed but skipped.
                if (!File.Exists(dump) || !File.Exists(restore)) continue;
                // An unreadable version yields null and skips the directory. A client whose major
                // is below the server's is skipped too.
                if (await ReadVersionAsync(dump, ct) is { } v && v.Major >= serverMajorVersion)
                    usable.Add(new PgTools(dump, restore, v, dir));
            }

            // The message lists every directory probed, in order, so the user can see where the
            // search looked.
            if (usable.Count == 0)
                throw new BackupToolException("PG_DUMP_MISSING",
                    "The PostgreSQL backup tools (pg_dump and pg_restore) were not found, or every copy " +
                    $"found is older than this PostgreSQL {serverMajorVersion} server and cannot read it. " +
                    "Looked in: " + (probed.Count == 0 ? "(no candidates)" : string.Join("; ", probed)) + ". " +
                    "Set Talroria:Backup:PgBinDir to the folder containing pg_dump.exe, or repair the Talroria " +
                    "installation — the bundled tools normally live in <install folder>\\pgsql\\bin.");

            // With server 16 and usable clients 17 and 18, there is no exact match, so the 17 one
            // is chosen. ClientVersion is non-null here because only read versions were added to
            // usable.
            var best = usable.FirstOrDefault(t => t.ClientVersion!.Major == serverMajorVersion)
                    ?? usable.OrderBy(t => t.ClientVersion!.Major).First();     // oldest *usable* one

            // A mismatched client is still accepted but logged as a warning; an exact match is
            // logged at information level.
            if (best.ClientVersion!.Major != serverMajorVersion)
                _log.LogWarning("Backup tools are pg_dump {Client} but the server is PostgreSQL {Server}. " +
                    "Archives written by a newer pg_dump can contain settings this server rejects on restore " +
                    "(e.g. transaction_timeout from 17), so a backup may not restore into this database. " +
                    "Install PostgreSQL {Server} client tools, or set Talroria:Backup:PgBinDir to them. " +
                    "Restore-verify will report the true state either way.",
                    best.ClientVersion.Major, serverMajorVersion, serverMajorVersion);
            else
                _log.LogInformation("Backup tools resolved: {Dir} (pg_dump {Version}, matches server)",
                    best.BinDir, best.ClientVersion);

            _cached = best;
            return _cached;
        }
        finally { _gate.Release(); }
    }

    private IEnumerable<string> CandidateDirectories()
    {
        // 1. explicit override always wins
        var over = _config["Talroria:Backup:PgBinDir"];
        // Environment variables in the configured path are expanded, and the override still has to
        // pass the same file and version checks as every other candidate.
        if (!string.IsNullOrWhiteSpace(over)) yield return Environment.ExpandEnvironmentVariables(over.Trim());

        // 2. next to the API itself — the installed layout
        yield return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "pgsql", "bin"));

        // Non-Windows hosts stop after the fixed Linux paths; the registry, Program Files and PATH
        // sources are only reached on Windows.
        if (!OperatingSystem.IsWindows())
        {
            foreach (var d in new[] { "/usr/lib/postgresql/17/bin", "/usr/lib/postgresql/16/bin", "/usr/bin" })
                yield return d;
            yield break;
        }

        foreach (var dir in RegistryInstallations()) yield return dir;
        foreach (var dir in ProgramFilesInstallations()) yield return dir;

        // 4. Development only: whatever is on PATH (CI / manual runs)
        if (_env.IsDevelopment())
        {
            // Empty PATH entries are dropped, and each remaining entry is trimmed and probed after
            // all installed locations.
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var d in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                yield return d.Trim();
        }
    }

    private IEnumerable<string> RegistryInstallations()
    {
        if (!OperatingSystem.IsWindows()) yield break;
        RegistryKey? root = null;
        // A failure to open the key is treated the same as the key being absent.
        try { root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PostgreSQL\Installations"); } catch { }
        if (root is null) yield break;

        var found = new List<(int major, string bin)>();
        using (root)
        {
            foreach (var subName in root.GetSubKeyNames())
            {
                try
                {
                    using var sub = root.OpenSubKey(subName);
                    if (sub?.GetValue("Base Directory") is not string baseDir) continue;
                    // Major is the part of the Version value before the first dot, so "16.4" gives
                    // 16; a missing or unparsable value gives 0, which sorts that install last.
                    var major = sub.GetValue("Version") is string v && int.TryParse(v.Split('.')[0], out var m) ? m : 0;
                    found.Add((major, Path.Combine(baseDir, "bin")));
                }
                catch { /* one bad subkey shouldn't sink discovery */ }
            }
        }
        // Bin paths are yielded only after the registry key is disposed, highest major first.
        foreach (var f in found.OrderByDescending(f => f.major)) yield return f.bin;
    }

    private static IEnumerable<string> ProgramFilesInstallations()
    {
        foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                   Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            if (string.IsNullOrEmpty(pf)) continue;
            var root = Path.Combine(pf, "PostgreSQL");
            string[] dirs;
            try { dirs = Directory.Exists(root) ? Directory.GetDirectories(root) : Array.Empty<string>(); }
            catch { continue; }
            // Folder names such as 16 parse as the major; non-numeric names get 0 and come last
            // within their own Program Files root.
            foreach (var dir in dirs.Select(d => (path: d, major: int.TryParse(Path.GetFileName(d), out var m) ? m : 0))
                                    .OrderByDescending(x => x.major))
                yield return Path.Combine(dir.path, "bin");
        }
    }

    private static string ExeName(string tool) => OperatingSystem.IsWindows() ? tool + ".exe" : tool;

    private async Task<Version?> ReadVersionAsync(string exe, CancellationToken ct)
    {
        // Any probe failure other than caller cancellation is logged at debug level and returned
        // as null, while cancellation propagates.
        try
        {
            var psi = new ProcessStartInfo(exe, "--version")
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            if (p is null) return null;
            var stdout = await p.StandardOutput.ReadToEndAsync(ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 15-second limit covers only the wait for exit, which starts after stdout has
            // been read to the end.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            await p.WaitForExitAsync(timeout.Token);
            if (p.ExitCode != 0) return null;
            // Takes the first two dot-separated numbers in the output, so "pg_dump (PostgreSQL)
            // 16.4" gives Version 16.4.
            var m = Regex.Match(stdout, @"(\d+)\.(\d+)");
            return m.Success ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : null;
        }
        catch (Exception e) when (!ct.IsCancellationRequested) { _log.LogDebug(e, "pg_dump probe failed at {Exe}", exe); return null; }
    }
}
