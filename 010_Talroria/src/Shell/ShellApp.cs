/*
 * Checks the edge server for a newer client build shortly after startup and offers it to the user
 * at most once per version per day. CheckAndOfferAsync fetches the update status, checks it with
 * ClientUpdatePolicy, and consults a JSON prompt marker that ShouldPrompt and RememberPrompt share
 * under local application data. If the user accepts, DownloadAndVerifyAsync streams the installer
 * to a temporary file while checking its size and SHA-256. The caller then checks the Authenticode
 * signature and publisher before starting the installer elevated and shutting the application
 * down.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using Talroria.Contracts;

namespace Talroria.Shell;

public partial class App : Application
{
}

internal static class ClientUpdater
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive property matching, used both for the
    /// status response and the prompt marker file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// A prompt for the same version is shown again only once this interval has passed since the
    /// last one.
    /// </summary>
    private static readonly TimeSpan PromptAgainAfter = TimeSpan.FromHours(24);
    /// <summary>
    /// 262144000 bytes is 250 MiB, a hard cap applied on top of the catalogue size, so a huge
    /// published size cannot make the download unbounded.
    /// </summary>
    private const long MaxInstallerBytes = 262144000;

    public static async Task CheckAndOfferAsync(Window owner, string edgeBaseUrl, string currentVersion)
    {
        // The two-second wait defers network and dialog work until after the window has started
        // opening.
        await Task.Delay(TimeSpan.FromSeconds(2));

        ClientUpdateStatusDto? status;
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // Trimming the trailing slash avoids a doubled slash before "updatez", and the version
            // is escaped so it stays one query value.
            var url = edgeBaseUrl.TrimEnd('/') + "/updatez/client?currentVersion=" + Uri.EscapeDataString(currentVersion);
            status = await client.GetFromJsonAsync<ClientUpdateStatusDto>(url, Json);
        }
        catch
        {
            // A disconnected operating box must still open.
            return;
        }
        // A null status, a policy rejection or a recent prompt for the same version all end
        // silently with no dialog.
        if (status is null || !ClientUpdatePolicy.Validate(status).Allowed || !ShouldPrompt(status.LatestVersion))
            return;

        // The marker is written before the dialog, so answering No still suppresses the prompt for
        // 24 hours.
        RememberPrompt(status.LatestVersion);
        var answer = MessageBox.Show(
            owner,
            $"Talroria Facility Client {status.LatestVersion} is available on the {status.Channel ?? "stable"} channel.\n\n" +
            "Download and install it now? Talroria will close after the verified installer starts.",
            "Talroria client update available",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        if (answer != MessageBoxResult.Yes)
            return;

        // Saved so the catch block can restore the window after a failure; on success the
        // application shuts down instead.
        var originalTitle = owner.Title;
        var originalCursor = owner.Cursor;
        string? installerPath = null;
        try
        {
            owner.Title = $"Downloading Talroria Facility Client {status.LatestVersion}...";
            owner.Cursor = Cursors.Wait;
            // With no cancellation token, only the 20-minute HttpClient timeout bounds the
            // download.
            installerPath = await DownloadAndVerifyAsync(status, CancellationToken.None);
            var installerSignature = AuthenticodeVerifier.Verify(installerPath);
            if (!installerSignature.Trusted)
            {
                DeleteRejectedInstaller(installerPath);
                installerPath = null;
                throw new InvalidOperationException(
                    "The downloaded client installer does not have a trusted Authenticode signature. It was not run. " +
                    installerSignature.Detail);
            }
            // The publisher check applies only when the running executable itself has a trusted
            // signature; otherwise any trusted signer is accepted.
            var runningSignature = AuthenticodeVerifier.Verify(Environment.ProcessPath);
            if (runningSignature.Trusted &&
                !string.Equals(runningSignature.Subject, installerSignature.Subject, StringComparison.OrdinalIgnoreCase))
            {
                DeleteRejectedInstaller(installerPath);
                installerPath = null;
                throw new InvalidOperationException(
                    $"The update publisher ({installerSignature.Subject}) does not match this Talroria client ({runningSignature.Subject}). " +
                    "It was not run.");
            }
            // Throws if the base URL is not absolute, which the catch below reports like any other
            // failure.
            var serverUrl = new Uri(edgeBaseUrl, UriKind.Absolute).AbsoluteUri.TrimEnd('/');
            // UseShellExecute must be true for the runas verb to request elevation.
            var info = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/SERVERURL=\"" + serverUrl + "\"",
                UseShellExecute = true,
                Verb = "runas"
            };
            if (Process.Start(info) is null)
                throw new InvalidOperationException("Windows did not start the client installer.");
            // Shutdown happens only after Process.Start has returned a process.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Reached by network, size, hash, signature and launch failures alike; the exception
            // message becomes the dialog text.
            owner.Title = originalTitle;
            owner.Cursor = originalCursor;
            MessageBox.Show(owner, ex.Message, "Talroria client update could not start", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static async Task<string> DownloadAndVerifyAsync(ClientUpdateStatusDto status, CancellationToken ct)
    {
        // Validated again so this method does not depend on the caller having checked the status.
        var validation = ClientUpdatePolicy.Validate(status);
        if (!validation.Allowed)
            throw new InvalidOperationException(validation.Detail);
        var expectedHash = ClientUpdatePolicy.NormalizeSha256(status.Sha256);
        var expectedBytes = status.Bytes!.Value;
        var version = status.LatestVersion.Trim();
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroriaFacility", "Shell", "Updates");
        Directory.CreateDirectory(root);
        // SafeVersion stops path characters in the version from placing the file outside the
        // updates folder.
        var finalPath = Path.Combine(root, "Talroria-Facility-Client-Setup-" + SafeVersion(version) + ".exe");
        // Data goes to a .part file and is renamed only after every check passes, so the final
        // name never holds an unverified download.
        var tempPath = finalPath + ".part";
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            // Reading headers first lets the declared size be compared before any body bytes are
            // fetched.
            using var response = await client.GetAsync(status.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            var contentLength = response.Content.Headers.ContentLength;
            // Content-Length is optional; when absent, only the counted bytes below are checked.
            if (contentLength is { } declared && declared != expectedBytes)
                throw new InvalidOperationException(
                    $"Installer size mismatch before download: catalogue {expectedBytes:N0}, server {declared:N0} bytes.");
            long written = 0;
            string actualHash;
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(), ct)) > 0)
                {
                    written += read;
                    // Checked per chunk, so an oversized body is cut off early: with 1000 bytes
                    // expected, reads of 900 and then 200 bytes reach 1100 and throw before the
                    // second chunk is written.
                    if (written > MaxInstallerBytes || written > expectedBytes)
                        throw new InvalidOperationException("The client installer exceeded its published size.");
                    // The hash covers exactly the bytes written to the file.
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                // The empty final block completes the hash; ToHexString gives uppercase hex, hence
                // the case-insensitive comparison below.
                sha.TransformFinalBlock([], 0, 0);
                actualHash = Convert.ToHexString(sha.Hash!);
            }
            // This catches a body that ended short of the published size.
            if (written != expectedBytes)
                throw new InvalidOperationException($"Installer size mismatch: expected {expectedBytes:N0}, downloaded {written:N0} bytes.");
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Installer SHA-256 does not match the published catalogue. It was discarded.");
            File.Move(tempPath, finalPath, overwrite: true);
            return finalPath;
        }
        catch
        {
            // Any failure removes the partial file and rethrows the original exception unchanged.
            try { File.Delete(tempPath); }
            catch { /* the temp file simply will be overwritten next time */ }
            throw;
        }
    }

    private static string SafeVersion(string version)
    {
        // Each invalid file-name character becomes an underscore, so "1.2/3" becomes "1.2_3".
        foreach (var c in Path.GetInvalidFileNameChars())
            version = version.Replace(c, '_');
        return version;
    }

    private static void DeleteRejectedInstaller(string path)
    {
        try { File.Delete(path); }
        catch { /* the rejection message is the useful result */ }
    }

    /// <summary>
    /// A missing, unreadable or malformed marker falls into the catch and means prompt.
    /// </summary>
    private static bool ShouldPrompt(string version)
    {
        try
        {
            var state = JsonSerializer.Deserialize<PromptState>(File.ReadAllText(PromptStatePath()), Json);
            // For example, a prompt for 2.0 twenty hours ago returns false for 2.0 but true for
            // 2.1.
            return state is null ||
                   !string.Equals(state.Version, version, StringComparison.OrdinalIgnoreCase) ||
                   DateTimeOffset.UtcNow - state.PromptedAt >= PromptAgainAfter;
        }
        catch { return true; }
    }

    private static void RememberPrompt(string version)
    {
        try
        {
            var path = PromptStatePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Overwrites any previous marker, so only the most recently prompted version is
            // remembered.
            File.WriteAllText(path, JsonSerializer.Serialize(new PromptState(version, DateTimeOffset.UtcNow), Json));
        }
        catch { /* a missing local prompt marker only affects repeat prompts */ }
    }

    private static string PromptStatePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroriaFacility", "Shell", "client-update-prompt.json");
    private sealed record PromptState(string Version, DateTimeOffset PromptedAt);
}
