/*
 * Runs a background update check for the desktop client and, if the user agrees, downloads and
 * launches a new installer. After a short delay it asks the edge server's update endpoint for a
 * status and passes it to ClientUpdatePolicy. It shows a prompt only if the stored prompt state
 * allows one. On a yes it streams the installer to a ".part" file while hashing it, checks the
 * size and SHA-256, and moves it into place. It then checks the Authenticode results and starts
 * the installer elevated, pointed at the same server, and shuts the application down. Any failure
 * after the yes restores the window and shows a warning.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Talroria.Contracts;
using Talroria.Edge;

namespace Talroria.Shell;

internal static class ClientUpdater
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching; the options are
    /// shared by the status request and the prompt-state file, and WriteIndented only affects the
    /// state file that is written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// A version already offered is offered again only after this interval; a different version can
    /// be offered at once.
    /// </summary>
    private static readonly TimeSpan PromptAgainAfter = TimeSpan.FromHours(24);

    /// <summary>
    /// The caller does not await this task, so network and installer failures end here, either
    /// silently or in a message box.
    /// </summary>
    public static async Task CheckAndOfferAsync(Window owner, string edgeBaseUrl, string currentVersion)
    {
        // The delay keeps the check from competing with the window's first load.
        await Task.Delay(TimeSpan.FromSeconds(2));

        ClientUpdateStatusDto? status;
        try
        {
            // The 8-second timeout bounds the check; a timeout lands in the catch below and means
            // no offer.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // The version is escaped for the query, e.g. "1.2.0 beta" becomes "1.2.0%20beta";
            // TrimEnd avoids a double slash after the base URL.
            var url = edgeBaseUrl.TrimEnd('/')
                + "/updatez/client?currentVersion=" + Uri.EscapeDataString(currentVersion);
            status = await client.GetFromJsonAsync<ClientUpdateStatusDto>(url, Json);
        }
        catch
        {
            // An unreachable or older server simply means no update is offered.
            return;
        }

        // A null body, a status the policy rejects, or a version offered too recently all end the
        // check without any UI.
        if (status is null
            || !ClientUpdatePolicy.Validate(status).Allowed
            || !ShouldPrompt(status.LatestVersion))
            return;

        // The prompt is recorded before the dialog appears, so answering No also suppresses the
        // same version for the next 24 hours.
        RememberPrompt(status.LatestVersion);

        var answer = MessageBox.Show(owner,
            $"{ProductBrand.Name} Client {status.LatestVersion} is available on the {status.Channel ?? "stable"} channel.\n\n" +
            $"Download and install it now? {ProductBrand.Name} will close after the verified installer starts.",
            $"{ProductBrand.Name} Client update available",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        if (answer != MessageBoxResult.Yes)
            return;

        // The title and cursor are saved so the catch can put them back; on success the
        // application shuts down instead.
        var originalTitle = owner.Title;
        var originalCursor = owner.Cursor;
        string? installerPath = null;

        try
        {
            owner.Title = $"Downloading {ProductBrand.Name} Client {status.LatestVersion}...";
            owner.Cursor = Cursors.Wait;

            // No cancellation token is passed, so only the download's own timeout or an error
            // stops it.
            installerPath = await DownloadAndVerifyAsync(status, CancellationToken.None);
            // The signature check runs on the already size- and hash-checked file; a file that
            // fails it is deleted before the error is shown.
            var installerTrust = AuthenticodeVerifier.Verify(installerPath);
            if (!installerTrust.Trusted)
            {
                DeleteRejectedInstaller(installerPath);
                installerPath = null;
                throw new InvalidOperationException(
                    "The downloaded client installer does not have a trusted Authenticode signature. " +
                    "It was not run. " + installerTrust.Detail);
            }

            // The publisher comparison runs only when the running executable itself has a trusted
            // signature, so an unsigned running client skips it; subjects compare
            // case-insensitively.
            var currentTrust = AuthenticodeVerifier.Verify(Environment.ProcessPath);
            if (currentTrust.Trusted &&
                !string.Equals(currentTrust.Subject, installerTrust.Subject, StringComparison.OrdinalIgnoreCase))
            {
                DeleteRejectedInstaller(installerPath);
                installerPath = null;
                throw new InvalidOperationException(
                    $"The update publisher ({installerTrust.Subject}) does not match this {ProductBrand.Name} Client ({currentTrust.Subject}). " +
                    "It was not run.");
            }

            var serverUrl = new Uri(edgeBaseUrl, UriKind.Absolute).AbsoluteUri.TrimEnd('/');
            // ShellExecute with the "runas" verb asks Windows for elevation; the server URL is
            // quoted so it reaches the installer as one argument.
            var startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = $"/SERVERURL=\"{serverUrl}\"",
                UseShellExecute = true,
                Verb = "runas"
            };

            // Declining the elevation prompt surfaces as an exception, handled by the catch below
            // like other start failures.
            var process = Process.Start(startInfo);
            if (process is null)
                throw new InvalidOperationException("Windows did not start the client installer.");

            // The application closes only once a process for the installer exists, as the prompt
            // told the user.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // The message box shows the exception text, which for signature and publisher failures
            // already says the installer was not run.
            owner.Title = originalTitle;
            owner.Cursor = originalCursor;
            MessageBox.Show(owner, ex.Message, $"{ProductBrand.Name} Client update could not start", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns the final installer path only if the byte count and SHA-256 both match the status;
    /// otherwise the partial file is removed and the exception is rethrown to the caller.
    /// </summary>
    private static async Task<string> DownloadAndVerifyAsync(
        ClientUpdateStatusDto status,
        CancellationToken ct)
    {
        // A status the policy rejects throws here with the policy's Detail as the message.
        var validation = ClientUpdatePolicy.Validate(status);
        if (!validation.Allowed)
            throw new InvalidOperationException(validation.Detail);

        // The expected hash is compared case-insensitively, because Convert.ToHexString produces
        // uppercase hex.
        var expectedHash = ClientUpdatePolicy.NormalizeSha256(status.Sha256);
        long expectedBytes = status.Bytes!.Value;

        var version = status.LatestVersion.Trim();
        var baseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalroriaGarage",
            "Shell",
            "Updates");
        Directory.CreateDirectory(baseDir);

        // The version goes into the file name after SafeVersion, e.g. "1.4.0" gives
        // "...Setup-1.4.0.exe"; an earlier file for the same version is overwritten.
        var finalPath = Path.Combine(baseDir, $"Talroria-Garage-Client-Setup-{SafeVersion(version)}.exe");
        // Writing to ".part" first means an interrupted download never sits under the final name.
        var tempPath = finalPath + ".part";

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            // ResponseHeadersRead returns once headers arrive, so the announced length can be
            // checked before the body is streamed.
            using var response = await client.GetAsync(status.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            var contentLength = response.Content.Headers.ContentLength;
            // The announced length is checked only when the server sends one; without it, the
            // loop's running count does the work.
            if (contentLength is { } announcedBytes && announcedBytes != expectedBytes)
                throw new InvalidOperationException(
                    $"Installer size mismatch before download: catalogue {expectedBytes:N0}, server {announcedBytes:N0} bytes.");

            long writtenBytes = 0;
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            string actualHash;

            await using (var target = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(), ct)) > 0)
                {
                    writtenBytes += read;
                    // The download stops as soon as the running count passes the catalogue size or
                    // the fixed 262,144,000-byte cap, so an oversized body is never fully written.
                    if (writtenBytes > 262_144_000 || writtenBytes > expectedBytes)
                        throw new InvalidOperationException("The client installer exceeded its published size.");

                    // Each chunk is hashed and written in the same step, so the hash covers
                    // exactly the bytes on disk.
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                }

                // Finishing with an empty block makes Hash available: 32 bytes, shown as 64 hex
                // characters.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                actualHash = Convert.ToHexString(sha.Hash!);
            }

            // This check runs after the file stream has closed; a body that ends early fails here.
            if (writtenBytes != expectedBytes)
                throw new InvalidOperationException(
                    $"Installer size mismatch: expected {expectedBytes:N0}, downloaded {writtenBytes:N0} bytes.");

            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Installer SHA-256 does not match the published catalogue. It was discarded.");

            // The move happens only after the stream has closed and both checks have passed.
            File.Move(tempPath, finalPath, overwrite: true);
            return finalPath;
        }
        catch
        {
            // Cleanup is best-effort, and the original exception is rethrown so the caller can
            // show its message.
            try
            {
                File.Delete(tempPath);
            }
            catch
            {
                // Already deleted, or locked by a failing handle; either way it is not used.
            }

            throw;
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_', e.g. "2.0/rc" becomes
    /// "2.0_rc".
    /// </summary>
    private static string SafeVersion(string version)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
            version = version.Replace(invalid, '_');
        return version;
    }

    /// <summary>
    /// Deletes a rejected installer without letting a delete error replace the rejection message.
    /// </summary>
    private static void DeleteRejectedInstaller(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // The launch result remains the safety boundary even if cleanup is unavailable.
        }
    }

    /// <summary>
    /// Returns false only for the same version (case-insensitive) offered less than 24 hours ago.
    /// For example, 1.5.0 offered at 10:00 gives false at 20:00, while 1.5.1 gives true.
    /// </summary>
    private static bool ShouldPrompt(string version)
    {
        try
        {
            var statePath = PromptStatePath();
            var state = JsonSerializer.Deserialize<PromptState>(File.ReadAllText(statePath), Json);
            return state is null
                || !string.Equals(state.Version, version, StringComparison.OrdinalIgnoreCase)
                || DateTimeOffset.UtcNow - state.PromptedAt >= PromptAgainAfter;
        }
        catch
        {
            // First run, a partial write, or an unwritable profile must not block the Client opening.
            return true;
        }
    }

    /// <summary>
    /// Overwrites the single stored record, so only the most recently offered version is
    /// remembered.
    /// </summary>
    private static void RememberPrompt(string version)
    {
        try
        {
            var statePath = PromptStatePath();
            Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
            File.WriteAllText(statePath,
                JsonSerializer.Serialize(new PromptState(version, DateTimeOffset.UtcNow), Json));
        }
        catch
        {
            // Remembering the prompt is a convenience; failing to remember must not block the update.
        }
    }

    /// <summary>
    /// The path sits under the same per-user "TalroriaGarage\Shell" folder as the downloads.
    /// </summary>
    private static string PromptStatePath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "TalroriaGarage", "Shell", "client-update-prompt.json");
    }

    /// <summary>
    /// Stored as camelCase JSON: "version" and "promptedAt".
    /// </summary>
    private sealed record PromptState(string Version, DateTimeOffset PromptedAt);
}
