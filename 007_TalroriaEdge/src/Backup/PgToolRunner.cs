using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Talroria.Edge.Backup;

/// <summary>
/// The ONLY way this codebase runs pg_dump / pg_restore. ArgumentList, stdout and stderr
/// both redirected and drained concurrently, UTF-8 everywhere, password in the child
/// environment. Nothing here parses or rewrites bytes.
/// </summary>
internal sealed record ToolResult(int ExitCode, string Stdout, string Stderr);

/// <summary>
/// Stderr is returned rather than thrown. The exit code is the caller's to judge.
/// </summary>
internal static class PgToolRunner
{
    public static async Task<ToolResult> RunAsync(string exe, IEnumerable<string> args, string? password, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true,
            // Never inherit an unknown working directory: the service runs as LocalSystem,
            // whose cwd is C:\Windows\System32.
            WorkingDirectory = Path.GetTempPath()
        };
        foreach (var a in args) psi.ArgumentList.Add(a);              // never string-concatenate
        // Only the child's copy of the environment is changed. This process's own environment
        // keeps no password.
        if (!string.IsNullOrEmpty(password)) psi.Environment["PGPASSWORD"] = password;   // adds, doesn't replace
        psi.Environment["PGCLIENTENCODING"] = "UTF8";                  // belt and braces with the flag

        // A failed start is reported with the restore code even when the tool is pg_dump.
        using var p = Process.Start(psi) ?? throw new BackupToolException("PG_RESTORE_FAILED", $"Could not start {exe}.");
        // Kill the TREE, not the process — child processes inherit our pipes.
        using var _ = ct.Register(() => { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { } });

        // Drain both streams concurrently or a full pipe deadlocks the child.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // On cancellation this throws before the exit code is read. By then the registration above
        // has already killed the tree.
        await p.WaitForExitAsync(ct);
        return new ToolResult(p.ExitCode, await stdout, await stderr);
    }
}
