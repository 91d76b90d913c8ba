/*
 * Checks the edge server for a newer client and offers it to the user once per version per 24
 * hours. If the user accepts, it streams the installer into a `.part` file while counting bytes
 * and hashing them. It renames the file only when size and SHA-256 match the catalogue, then
 * requires a trusted Authenticode signature whose subject matches the running executable's.
 * Finally it launches the installer elevated and shuts the app down. The shared state is a small
 * JSON file under local application data: `ShouldPrompt` reads it before `RememberPrompt`
 * overwrites it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Talroria.Contracts;

namespace Talroria.Shell;

public partial class App : Application
{
}

internal static class ClientUpdater
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The same options
    /// serve the status response and the prompt-state file, which is written indented.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private static readonly TimeSpan PromptAgainAfter = TimeSpan.FromHours(24);

    public static async Task CheckAndOfferAsync(Window owner, string edgeBaseUrl, string currentVersion)
    {
        await Task.Delay(TimeSpan.FromSeconds(2));
        ClientUpdateStatusDto? status;
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var statusUrl = edgeBaseUrl.TrimEnd('/') + "/updatez/client?currentVersion=" + Uri.EscapeDataString(currentVersion);
            status = await client.GetFromJsonAsync<ClientUpdateStatusDto>(statusUrl, Json);
        }
        catch
        {
            return;
        }
        // A null body, a status the policy rejects, or a version already offered within
        // `PromptAgainAfter` ends the check without a dialog.
        if (status is null || !ClientUpdatePolicy.Validate(status).Allowed || !ShouldPrompt(status.LatestVersion))
        {
            return;
        }
        // Recorded before the dialog, so answering No also suppresses the prompt for this version
        // for 24 hours.
        RememberPrompt(status.LatestVersion);
        var answer = MessageBox.Show(owner,
            $"Talroria ERP Client {status.LatestVersion} is available on the {status.Channel ?? "stable"} channel.\n\n" +
            "Download and install it now? Talroria will close after the verified installer starts.",
            "Talroria client update available", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // Saved so the catch block can restore them; on success the app shuts down and they are
        // never restored.
        var originalTitle = owner.Title;
        var originalCursor = owner.Cursor;
        string? installer = null;
        try
        {
            owner.Title = "Downloading Talroria ERP Client " + status.LatestVersion + "...";
            owner.Cursor = Cursors.Wait;
            installer = await DownloadAndVerifyAsync(status, CancellationToken.None);
            // A matching hash is not enough on its own: an unsigned or untrusted installer is
            // deleted and `installer` cleared before throwing.
            var installerSignature = AuthenticodeVerifier.Verify(installer);
            if (!installerSignature.Trusted)
            {
                DeleteRejectedInstaller(installer);
                installer = null;
                throw new InvalidOperationException("The downloaded client installer does not have a trusted Authenticode signature. It was not run. " + installerSignature.Detail);
            }
            var currentSignature = AuthenticodeVerifier.Verify(Environment.ProcessPath);
            // Publisher pinning applies only when the running client is itself trusted-signed; an
            // unsigned client accepts any trusted publisher. Subjects are compared
            // case-insensitively.
            if (currentSignature.Trusted && !string.Equals(currentSignature.Subject, installerSignature.Subject, StringComparison.OrdinalIgnoreCase))
            {
                DeleteRejectedInstaller(installer);
                installer = null;
                throw new InvalidOperationException(
                    $"The update publisher ({installerSignature.Subject}) does not match this Talroria client ({currentSignature.Subject}). " +
                    "It was not run.");
            }
            // A relative or malformed `edgeBaseUrl` throws here and is reported by the catch below
            // like any other failure.
            var serverUri = new Uri(edgeBaseUrl, UriKind.Absolute).AbsoluteUri.TrimEnd('/');
            // `UseShellExecute` must be true for the `runas` verb to request elevation; if the
            // user declines the prompt, `Process.Start` throws and the warning dialog shows.
            var start = new ProcessStartInfo
            {
                FileName = installer,
                Arguments = "/SERVERURL=\"" + serverUri + "\"",
                UseShellExecute = true,
                Verb = "runas"
            };
            if (Process.Start(start) is null)
            {
                throw new InvalidOperationException("Windows did not start the client installer.");
            }
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            owner.Title = originalTitle;
            owner.Cursor = originalCursor;
            MessageBox.Show(owner, ex.Message, "Talroria client update could not start", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Re-validates the status independently of the caller, then returns the path of a fully
    /// verified installer or throws. On any failure no partial file is left behind.
    /// </summary>
    private static async Task<string> DownloadAndVerifyAsync(ClientUpdateStatusDto status, CancellationToken ct)
    {
        var validation = ClientUpdatePolicy.Validate(status);
        if (!validation.Allowed)
        {
            throw new InvalidOperationException(validation.Detail);
        }
        var expectedHash = ClientUpdatePolicy.NormalizeSha256(status.Sha256);
        // The null-forgiving access relies on the status having passed `Validate` just above.
        var expectedBytes = status.Bytes!.Value;
        var version = status.LatestVersion.Trim();
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Talroria",
            "Shell",
            "Updates");
        Directory.CreateDirectory(directory);
        // The file is named by version, e.g. "1.2/3" becomes `Talroria-Client-Setup-1.2_3.exe`, so
        // each version has its own file.
        var finalPath = Path.Combine(directory, "Talroria-Client-Setup-" + SafeVersion(version) + ".exe");
        var tempPath = finalPath + ".part";
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            using var response = await client.GetAsync(status.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            var advertisedBytes = response.Content.Headers.ContentLength;
            // A missing Content-Length skips this early check; the streamed count below still
            // enforces the size.
            if (advertisedBytes.HasValue && advertisedBytes.Value != expectedBytes)
            {
                throw new InvalidOperationException($"Installer size mismatch before download: catalogue {expectedBytes:N0}, server {advertisedBytes.Value:N0} bytes.");
            }

            long written = 0;
            string actualHash;
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    written += read;
                    // Checked per chunk, so an oversized stream aborts before it is fully written.
                    // The limit is the smaller of 262,144,000 bytes and the catalogue size.
                    if (written > 262_144_000L || written > expectedBytes)
                    {
                        throw new InvalidOperationException("The client installer exceeded its published size.");
                    }
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                // An empty final block completes the hash. `ToHexString` yields uppercase hex,
                // hence the case-insensitive comparison below.
                sha.TransformFinalBlock([], 0, 0);
                actualHash = Convert.ToHexString(sha.Hash!);
            }
            // Catches a stream that ended early; the loop only guards against too many bytes.
            if (written != expectedBytes)
            {
                throw new InvalidOperationException($"Installer size mismatch: expected {expectedBytes:N0}, downloaded {written:N0} bytes.");
            }
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Installer SHA-256 does not match the published catalogue. It was discarded.");
            }
            // Renamed only after both checks pass, replacing any earlier download of the same
            // version.
            File.Move(tempPath, finalPath, overwrite: true);
            return finalPath;
        }
        catch
        {
            // Removes the partial file on any failure; a delete error is ignored so the original
            // exception is rethrown.
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with an underscore.
    /// </summary>
    private static string SafeVersion(string version)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            version = version.Replace(invalid, '_');
        }
        return version;
    }

    private static void DeleteRejectedInstaller(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// A missing, unreadable or malformed state file means prompt. Otherwise it prompts for a
    /// different version, or once 24 hours have passed. Example: version 5.1 offered at 09:00 is
    /// not offered at 08:59 next day, but is at 09:00.
    /// </summary>
    private static bool ShouldPrompt(string version)
    {
        try
        {
            var state = JsonSerializer.Deserialize<PromptState>(File.ReadAllText(PromptStatePath()), Json);
            return state is null ||
                   !string.Equals(state.Version, version, StringComparison.OrdinalIgnoreCase) ||
                   DateTimeOffset.UtcNow - state.PromptedAt >= PromptAgainAfter;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Write failures are ignored, so the same version may simply be offered again on the next
    /// check.
    /// </summary>
    private static void RememberPrompt(string version)
    {
        try
        {
            var path = PromptStatePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(new PromptState(version, DateTimeOffset.UtcNow), Json));
        }
        catch
        {
        }
    }

    private static string PromptStatePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Talroria", "Shell", "client-update-prompt.json");

    /// <summary>
    /// Persisted as JSON with camelCase `version` and `promptedAt` fields; `PromptedAt` is stored
    /// in UTC.
    /// </summary>
    private sealed record PromptState(string Version, DateTimeOffset PromptedAt);
}
