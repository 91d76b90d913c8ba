/*
 * Rolls a side-by-side install back to its previous build by running a PowerShell swap script from
 * the installed app directory. Readiness is decided by TryReadReadyLayout, which follows a layout
 * marker JSON to the version pointer current.json and then to the previous build's Edge
 * executable. Both IsAvailable and RestorePreviousBuildAsync go through that check, and nothing is
 * cached, so every call re-reads the files. Restore reports failure as false with a logged reason
 * and lets only cancellation escape as an exception.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Talroria.Edge.Update;

/// <summary>
/// Restores the side-by-side version pointer to the previous build by running the installer's
/// swap-version script, when the layout marker and the previous build are present.
/// </summary>
public sealed class SideBySidePreviousBuildRestorer : IPreviousBuildRestorer
{
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly ILogger<SideBySidePreviousBuildRestorer> _log;

    public SideBySidePreviousBuildRestorer(
        Microsoft.Extensions.Configuration.IConfiguration config,
        ILogger<SideBySidePreviousBuildRestorer> log)
    {
        _config = config;
        _log = log;
    }

    /// <summary>
    /// Runs the full readiness check, including file reads, on every access.
    /// </summary>
    public bool IsAvailable => TryReadReadyLayout(out _, out _);

    /// <summary>
    /// Returns true only when the script ran and exited with code 0.
    /// </summary>
    public async Task<bool> RestorePreviousBuildAsync(CancellationToken ct)
    {
        if (!TryReadReadyLayout(out var layout, out var reason))
        {
            _log.LogWarning("Side-by-side rollback is unavailable: {Reason}", reason);
            return false;
        }

        // The script location comes from the marker's appDir; for example, appDir C:\App gives
        // C:\App\installer\scripts\swap-version.ps1.
        var script = Path.Combine(layout.AppDir, "installer", "scripts", "swap-version.ps1");
        if (!File.Exists(script))
        {
            _log.LogWarning("Side-by-side rollback script is missing: {Script}", script);
            return false;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        // Each token goes into ArgumentList separately, so paths containing spaces need no manual
        // quoting.
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-File");
        startInfo.ArgumentList.Add(script);
        startInfo.ArgumentList.Add("-AppDir");
        startInfo.ArgumentList.Add(layout.AppDir);
        startInfo.ArgumentList.Add("-Action");
        startInfo.ArgumentList.Add("rollback");

        try
        {
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                _log.LogError("Could not start side-by-side rollback script.");
                return false;
            }

            // Stdout and stderr are read concurrently so neither pipe can fill and block the script.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = process.StandardError.ReadToEndAsync(ct);
            // Cancellation here stops the wait and kills the script process.
            try
            {
                await process.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Kill throws InvalidOperationException if the process has already exited, which
                // is ignored so the cancellation still propagates.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                throw;
            }
            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            // The exit code is the only success signal; stdout is logged but not inspected.
            if (process.ExitCode == 0)
            {
                _log.LogWarning("Side-by-side rollback pointer restored to previous build {Previous}. {Output}",
                    layout.Previous, stdout.Trim());
                return true;
            }

            _log.LogError(
                "Side-by-side rollback script failed with exit code {ExitCode}. stdout={Stdout} stderr={Stderr}",
                process.ExitCode, stdout.Trim(), stderr.Trim());
            return false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Side-by-side rollback script failed before completion.");
            return false;
        }
    }

    /// <summary>
    /// Checks run in order and the first failure sets reason and returns false with layout left at
    /// default. Any exception, such as malformed JSON or a read error, becomes an "unreadable"
    /// reason instead of propagating.
    /// </summary>
    private bool TryReadReadyLayout(out RollbackLayout layout, out string reason)
    {
        layout = default;
        reason = "";
        var layoutPath = LayoutPath();
        if (!File.Exists(layoutPath))
        {
            reason = $"layout marker not found ({layoutPath})";
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(layoutPath));
            var root = doc.RootElement;
            // The match is case-insensitive, so "Side-By-Side-V1" is accepted.
            var kind = Str(root, "layout");
            if (!string.Equals(kind, "side-by-side-v1", StringComparison.OrdinalIgnoreCase))
            {
                reason = $"layout is {kind ?? "missing"}, not side-by-side-v1";
                return false;
            }

            var appDir = Str(root, "appDir");
            var versionsRoot = Str(root, "versionsRoot");
            if (string.IsNullOrWhiteSpace(appDir) || string.IsNullOrWhiteSpace(versionsRoot))
            {
                reason = "layout marker is missing appDir or versionsRoot";
                return false;
            }

            // current.json is read only for its "previous" entry.
            var pointerPath = Path.Combine(versionsRoot, "current.json");
            if (!File.Exists(pointerPath))
            {
                reason = $"version pointer not found ({pointerPath})";
                return false;
            }

            using var pointerDoc = JsonDocument.Parse(File.ReadAllText(pointerPath));
            var pointer = pointerDoc.RootElement;
            var previous = Str(pointer, "previous");
            if (string.IsNullOrWhiteSpace(previous))
            {
                reason = "version pointer has no previous build";
                return false;
            }

            // The layout counts as ready only if the previous build's Edge executable exists, not
            // just its name in current.json. For example, previous "1.4.2" needs
            // <versionsRoot>/1.4.2/edge/Talroria.Edge.exe.
            var previousDir = Path.Combine(versionsRoot, previous);
            var previousExe = Path.Combine(previousDir, "edge", "Talroria.Edge.exe");
            if (!File.Exists(previousExe))
            {
                reason = $"previous Edge executable is missing ({previousDir})";
                return false;
            }

            // On success reason stays empty and layout carries the values validated above.
            layout = new RollbackLayout(appDir, versionsRoot, previous);
            return true;
        }
        catch (Exception ex)
        {
            reason = $"layout marker is unreadable: {ex.Message}";
            return false;
        }
    }

    private string LayoutPath()
    {
        // The configured path takes precedence; otherwise the marker is read from TalroriaGarage
        // under the machine-wide application data folder.
        return _config["Talroria:Update:LayoutPath"] ??
               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalroriaGarage", "layout.json");
    }

    /// <summary>
    /// Returns null when the element is not an object, the property is absent, or its value is not
    /// a string; for example "layout": 1 yields null, so the reason reads "layout is missing".
    /// </summary>
    private static string? Str(JsonElement obj, string name)
    {
        return obj.ValueKind == JsonValueKind.Object
               && obj.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private readonly record struct RollbackLayout(string AppDir, string VersionsRoot, string Previous);
}
