/*
 * Downloads, verifies and optionally runs an update installer described by a catalogue entry,
 * keeping all state on disk in a staging directory. StageAsync checks the entry, streams the
 * download into a randomly named .part file while hashing and counting bytes, and only on a
 * matching SHA-256 and length renames it to its final name and writes the staged-update.json
 * sidecar. Current reads that sidecar back; StageAsync uses it to skip a repeat download and
 * LaunchAsync to find what to run. LaunchAsync refuses unless AllowApply is on, then re-hashes the
 * file and checks its signature before starting it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Talroria.Edge.Api;

namespace Talroria.Edge.Update;

/// <summary>
/// Stages a catalogue build for operator-guided apply. Downloads
/// the exact URL the platform catalogue publishes, verifies its SHA-256
/// against the catalogue digest, writes a sidecar, and — only when
/// <c>Talroria:Update:AllowApply</c> is on — launches the verified installer.
///
/// Staging here writes only inside the staging directory and never replaces
/// the running service.
/// </summary>
public sealed class UpdateStagingService : IUpdateStaging
{
    /// <summary>
    /// Used both to write and to read the sidecar, so property names round-trip with the same web
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private const string SidecarName = "staged-update.json";

    private readonly UpdateStagingOptions _options;
    private readonly ILogger<UpdateStagingService> _log;
    private readonly IHttpClientFactory? _httpFactory;

    public UpdateStagingService(UpdateStagingOptions options, ILogger<UpdateStagingService> log,
        IHttpClientFactory? httpFactory = null)
    {
        _options = options;
        _log = log;
        _httpFactory = httpFactory;
    }

    public string StagingDirectory => string.IsNullOrWhiteSpace(_options.StagingDir)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TalroriaGarage", "updates")
        : _options.StagingDir!;

    private string SidecarPath => Path.Combine(StagingDirectory, SidecarName);

    public bool ApplyAllowed => _options.AllowApply;

    /// <summary>
    /// Returns null for a missing, unparsable or empty sidecar, or one whose installer file is
    /// gone; it checks only that the file exists, not its bytes, which is why LaunchAsync
    /// re-hashes.
    /// </summary>
    public StagedUpdate? Current()
    {
        try
        {
            if (!File.Exists(SidecarPath))
                return null;
            var staged = JsonSerializer.Deserialize<StagedUpdate>(File.ReadAllText(SidecarPath), Json);
            if (staged is null || staged.IsEmpty)
                return null;
            // A sidecar without the file it points at is a half-failed stage —
            // never advertise it as ready to apply.
            return File.Exists(Path.Combine(StagingDirectory, staged.FileName)) ? staged : null;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Unreadable staged-update sidecar at {Path}", SidecarPath);
            return null;
        }
    }

    public async Task<StageResult> StageAsync(UpdateCatalogResult catalogue, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(catalogue.LatestVersion))
            return new StageResult(false, null, "No published version to download (update check unavailable).");
        if (catalogue.Url is null)
            return new StageResult(false, null, "The update catalogue did not publish a download URL for this platform.");
        if (string.IsNullOrWhiteSpace(catalogue.Sha256))
            // A published build with no digest is un-stageable —
            // the whole point of staging is verification before anyone runs it.
            return new StageResult(false, null, "The update catalogue published no SHA-256 for this installer. " +
                "Refusing to download an artifact that cannot be verified.");
        if (!catalogue.Url.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return new StageResult(false, null, $"Refusing a non-HTTPS download URL ({catalogue.Url.Scheme}).");

        var version = catalogue.LatestVersion.Trim();
        // Normalizes the published digest to match Convert.ToHexString output, which is uppercase:
        // "ab-cd-ef" becomes "ABCDEF".
        var expected = catalogue.Sha256.Trim().Replace("-", "").ToUpperInvariant();

        // Already staged and verified → no second download.
        var existing = Current();
        // Reuse needs the trimmed version to match exactly and the hash to match ignoring case;
        // anything else downloads again.
        if (existing is not null && existing.Version == version &&
            string.Equals(existing.Sha256, expected, StringComparison.OrdinalIgnoreCase))
            return new StageResult(true, existing, $"Version {version} is already staged and verified.");

        string dir;
        try
        {
            dir = StagingDirectory;
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex)
        {
            return new StageResult(false, null, $"Staging directory is not writable: {ex.Message}");
        }

        var fileName = SafeFileName(catalogue.Url, version);
        var finalPath = Path.Combine(dir, fileName);
        // Unique, unpredictable working name: a fixed temp name is guessable and
        // pre-creatable by a local actor.
        var tempPath = Path.Combine(dir, $".{fileName}.{Guid.NewGuid():N}.part");

        try
        {
            // With no factory a plain HttpClient is created; either way it is disposed when
            // staging returns.
            using var http = _httpFactory?.CreateClient("talroria-update") ?? new HttpClient();
            http.Timeout = TimeSpan.FromMinutes(30);

            // ResponseHeadersRead leaves the body unbuffered, so the byte cap below can stop a
            // large download while it streams.
            using var resp = await http.GetAsync(catalogue.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
                return new StageResult(false, null, $"Download failed (HTTP {(int)resp.StatusCode}).");

            var declared = resp.Content.Headers.ContentLength;
            // Only a positive Content-Length is checked early; an absent or zero header defers to
            // the running count in the loop.
            if (declared is > 0 && declared > _options.MaxBytes)
                return new StageResult(false, null,
                    $"Refusing a {declared} byte download — over the {_options.MaxBytes} byte staging limit.");

            long written = 0;
            string actual;
            await using (var source = await resp.Content.ReadAsStreamAsync(ct))
            await using (var target = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using var sha = SHA256.Create();
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    written += read;
                    // The count is checked before the chunk is hashed or written, so the chunk
                    // that crosses MaxBytes never reaches the temp file. The throw unwinds through
                    // both await using blocks, closing the FileShare.None handle, before the catch
                    // below deletes the .part file.
                    if (written > _options.MaxBytes)
                    {
                        // Unwinding disposes and deletes; a runaway artifact never lands.
                        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                        throw new InvalidOperationException($"Download exceeded the {_options.MaxBytes} byte staging limit — aborted.");
                    }
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // Hex of the 32-byte digest, always 64 uppercase characters, which is why
                // actual[..12] below cannot go out of range while expected needs Math.Min.
                actual = Convert.ToHexString(sha.Hash!);
            }

            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(tempPath);
                return new StageResult(false, null,
                    $"SHA-256 mismatch — published {expected[..Math.Min(12, expected.Length)]}…, " +
                    $"downloaded {actual[..12]}…. The file was discarded.");
            }
            // The length check applies only when the catalogue gives a positive byte count;
            // otherwise the hash alone decides.
            if (catalogue.Bytes is > 0 && catalogue.Bytes != written)
            {
                TryDelete(tempPath);
                return new StageResult(false, null,
                    $"Byte length mismatch — catalogue says {catalogue.Bytes}, downloaded {written}. Discarded.");
            }

            // Overwrite lets a re-stage replace a same-named installer; the sidecar is written
            // only after this move, and LaunchAsync re-hashes in case the two ever disagree.
            File.Move(tempPath, finalPath, overwrite: true);

            var staged = new StagedUpdate
            {
                Version = version,
                FileName = fileName,
                Sha256 = actual,
                Bytes = written,
                StagedAt = DateTimeOffset.UtcNow
            };
            File.WriteAllText(SidecarPath, JsonSerializer.Serialize(staged, Json));

            // One artifact on disk at a time: drop any older staged installer and
            // any leftover partial from an earlier failed attempt.
            PruneOtherArtifacts(dir, keep: fileName);

            _log.LogInformation("Staged update {Version} ({Bytes} bytes) at {Path}", version, written, finalPath);
            return new StageResult(true, staged, $"Version {version} downloaded and verified ({written:N0} bytes).");
        }
        catch (OperationCanceledException)
        {
            // The partial file is removed before cancellation propagates; other failures are
            // returned as a result instead of thrown.
            TryDelete(tempPath);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(tempPath);
            _log.LogWarning(ex, "Update staging failed for {Url}", catalogue.Url);
            return new StageResult(false, null, $"Download failed: {ex.Message}");
        }
    }

    public async Task<LaunchResult> LaunchAsync(CancellationToken ct)
    {
        // Checked first, so with apply disabled nothing on disk is read or hashed.
        if (!_options.AllowApply)
            return new LaunchResult(false, null,
                "In-product installation is disabled on this site (Talroria:Update:AllowApply=false). " +
                "The verified installer is staged for an administrator to run.");

        var staged = Current();
        if (staged is null)
            return new LaunchResult(false, null, "Nothing is staged — download the update first.");

        var path = Path.Combine(StagingDirectory, staged.FileName);

        // Re-hash on the way out: the file sat on disk between staging and now,
        // and the sidecar alone is not proof the bytes have not changed since.
        string actual;
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Opened with FileShare.Read, so nothing can write to the file while it is being
            // hashed; a missing or locked file is reported as unreadable.
            actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
        }
        catch (Exception ex)
        {
            return new LaunchResult(false, staged.Version, $"Staged installer is unreadable: {ex.Message}");
        }
        if (!string.Equals(actual, staged.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            _log.LogError("Staged installer hash changed since download — refusing to run {Path}", path);
            return new LaunchResult(false, staged.Version,
                "The staged installer no longer matches the hash it was verified with. It was NOT run. " +
                "Download the update again.");
        }

        // An unallowed result refuses the launch; an allowed but unsigned one still runs with a
        // warning, with RequireSignature passed in to decide which applies.
        var signature = InstallerSignature.Verify(path, _options.RequireSignature);
        if (!signature.Allowed)
        {
            _log.LogError("Refusing to run staged installer {Path}: {Detail}", path, signature.Detail);
            return new LaunchResult(false, staged.Version, signature.Detail);
        }
        if (!signature.Signed)
            _log.LogWarning("Running an UNSIGNED installer {Path}: {Detail}", path, signature.Detail);

        try
        {
            // Shell execute starts the installer as its own process with the configured arguments,
            // running from the staging directory.
            var startInfo = new ProcessStartInfo
            {
                FileName = path,
                Arguments = _options.InstallerArgs,
                UseShellExecute = true,
                WorkingDirectory = StagingDirectory
            };
            // Process.Start can return null with shell execute, in which case the pid is logged as
            // null while the launch still counts as started.
            var process = Process.Start(startInfo);
            _log.LogWarning("Launched staged installer {Version} (pid {Pid}) — this service will be stopped by it",
                staged.Version, process?.Id);
            return new LaunchResult(true, staged.Version,
                $"Installer {staged.FileName} started. The service will stop and migrations run behind a " +
                "pre-upgrade snapshot. Confirm the new build health after it restarts.");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to launch staged installer {Path}", path);
            return new LaunchResult(false, staged.Version, $"Could not start the installer: {ex.Message}");
        }
    }

    /// <summary>
    /// Letters, digits, dots, dashes and underscores, 1–120 chars, ends in
    /// .exe, never a leading dot. The file name is a path concern ONLY — its
    /// content is proven by the SHA-256 check, so a catalogue-supplied
    /// basename can never steer what gets written.
    /// Falls back to a version-derived name when the URL gives nothing safe.
    /// </summary>
    internal static string SafeFileName(Uri url, string version)
    {
        // AbsolutePath stays percent-encoded and '%' is filtered out, so a URL ending in
        // Talroria%20Setup.exe yields "Talroria20Setup.exe"; a name ending in .msi fails the
        // checks and falls back.
        var fromUrl = Path.GetFileName(url.AbsolutePath);
        var cleaned = new string((fromUrl ?? string.Empty)
            .Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
        // Rejecting a leading dot also keeps a final name from looking like the hidden
        // ".name.guid.part" temp files.
        if (cleaned.Length is > 0 and <= 120 &&
            cleaned.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
            !cleaned.StartsWith('.'))
            return cleaned;

        // Underscores are dropped from the version, so "1.2_rc" becomes
        // "Talroria-Garage-Setup-1.2rc.exe"; an empty result gives
        // "Talroria-Garage-Setup-staged.exe".
        var safeVersion = new string(version.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.').ToArray());
        return $"Talroria-Garage-Setup-{(safeVersion.Length == 0 ? "staged" : safeVersion)}.exe";
    }

    /// <summary>
    /// Swallows any failure, so cleanup never replaces the error or result the caller is returning.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            /* best-effort cleanup */
        }
    }

    /// <summary>
    /// Errors while listing the directory are logged at debug level and never fail a stage that has
    /// already succeeded.
    /// </summary>
    private void PruneOtherArtifacts(string dir, string keep)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                var name = Path.GetFileName(file);
                // Names are compared with ordinal, case-sensitive equality, so a different-cased
                // copy of the kept installer would be deleted as another artifact.
                if (name == keep || name == SidecarName)
                    continue;
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                    TryDelete(file);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Staging prune skipped in {Dir}", dir);
        }
    }
}
