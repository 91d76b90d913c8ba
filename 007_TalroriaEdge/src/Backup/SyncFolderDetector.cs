/*
 * Finds folders used by cloud sync clients (OneDrive, Google Drive, Dropbox, iCloud Drive) and
 * tests whether each one can actually be written to. On Windows, each Collect method appends
 * candidates to one shared list, reading environment variables, the current and loaded user
 * registry hives, Dropbox info.json files, drive volume labels and per-user profile folders. Scan
 * then drops duplicate paths, keeping the first one found, and probes each remaining folder by
 * writing and deleting a file. It sorts the results and adds a note when the process runs as
 * LocalSystem. On other platforms nothing is collected, so the folder list is empty.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talroria.Edge.Backup;

/// <summary>
/// The result of a scan: which sync folders were found, and whether the scan ran under a service account that may
/// not see everything the signed-in user sees.
/// </summary>
public sealed record SyncFolderScan(
    IReadOnlyList<SyncFolderCandidate> Folders,
    bool RunningAsService,
    string? AccountName,
    string? AccountNote);

/// <summary>
/// Finds the folders that cloud sync software is using. When running as a Windows service, the process's own
/// registry hive and profile belong to the service account rather than to the user who runs the sync app, so the
/// user hives and profile folders are read directly as well. Each lookup is best-effort: anything unreadable is skipped.
/// </summary>
public sealed class SyncFolderDetector : ISyncFolderDetector
{
    /// <summary>OneDrive.</summary>
    public const string OneDrive = "OneDrive";

    /// <summary>Google Drive for desktop (also known as Backup and Sync).</summary>
    public const string GoogleDrive = "Google Drive";

    /// <summary>Dropbox.</summary>
    public const string Dropbox = "Dropbox";

    /// <summary>iCloud Drive, on Windows.</summary>
    public const string ICloud = "iCloud Drive";

    /// <summary>
    /// Written only at debug level: when a provider's collection throws, and when Google Drive is
    /// present but gave no folder.
    /// </summary>
    private readonly ILogger<SyncFolderDetector> _log;

    /// <summary>Creates the detector. The logger is used for diagnostics only; detection never throws at the caller.</summary>
    public SyncFolderDetector(ILogger<SyncFolderDetector> log)
    {
        _log = log;
    }

    /// <inheritdoc />
    public SyncFolderScan Scan()
    {
        // Identity is worked out before collection and on every platform; off Windows it always
        // reports not-a-service with Environment.UserName.
        var (running, userName) = Identity();
        var found = new List<SyncFolderCandidate>();
        if (OperatingSystem.IsWindows())
        {
            // Each provider has its own try, so one failure does not stop the others. Candidates
            // the failing provider added before it threw stay in the shared list.
            try { CollectOneDrive(found); }
            catch (Exception ex) { _log.LogDebug(ex, "OneDrive detection failed"); }
            try { CollectGoogleDrive(found); }
            catch (Exception ex) { _log.LogDebug(ex, "Google Drive detection failed"); }
            try { CollectDropbox(found); }
            catch (Exception ex) { _log.LogDebug(ex, "Dropbox detection failed"); }
            try { CollectICloud(found); }
            catch (Exception ex) { _log.LogDebug(ex, "iCloud detection failed"); }
        }

        var probed = new List<SyncFolderCandidate>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in found)
        {
            var key = Canonical(candidate.Path);
            // An empty key means Path.GetFullPath rejected the path. New keeps the trimmed raw
            // text in that case, but here the candidate is dropped without a probe.
            if (key.Length == 0 || !seen.Add(key))
            {
                continue;
            }

            // Probe does real disk writes, once for each unique folder.
            probed.Add(Probe(candidate));
        }

        // The note is set only when Identity reported LocalSystem, so it is always null off
        // Windows.
        var note = running
            ? $"Talroria runs as a Windows service ({userName}), which has its own profile. Folders below were found by " +
              $"looking at the signed-in user's settings, and each one was tested by actually writing a file to it — " +
              $"the result of that test is what the Writable column shows."
            : null;

        // Ordinal comparison puts uppercase letters before lowercase. The providers therefore sort
        // as Dropbox, Google Drive, OneDrive, then iCloud Drive last.
        return new SyncFolderScan(
            probed.OrderBy(c => c.Provider, StringComparer.Ordinal).ThenBy(c => c.Label, StringComparer.Ordinal).ToList(),
            running,
            userName,
            note);
    }

    /// <summary>
    /// Returns the account name along with the flag. Any failure to read the Windows identity falls
    /// back to not-a-service and Environment.UserName.
    /// </summary>
    private static (bool RunningAsService, string AccountName) Identity()
    {
        if (!OperatingSystem.IsWindows())
        {
            return (false, Environment.UserName);
        }

        try
        {
            using var current = System.Security.Principal.WindowsIdentity.GetCurrent();
            // Both tests pick out the LocalSystem account (well-known SID S-1-5-18). Other service
            // accounts, such as NetworkService, are reported as not running as a service.
            var isService = current.IsSystem
                || string.Equals(current.User?.Value, "S-1-5-18", StringComparison.Ordinal);
            return (isService, current.Name);
        }
        catch
        {
            return (false, Environment.UserName);
        }
    }

    /// <summary>
    /// Sources are added in order of trust: environment variables, then registry accounts, then
    /// profile folders. Scan's first-wins deduplication keeps the earliest source for a shared
    /// path.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void CollectOneDrive(List<SyncFolderCandidate> into)
    {
        // 1) The environment variables OneDrive exports. They exist only for the signed-in shell, so a service
        //    process rarely sees them.
        foreach (var (variable, label) in new[]
        {
            ("OneDriveConsumer", "OneDrive (Personal)"),
            ("OneDriveCommercial", "OneDrive for Business"),
            (OneDrive, OneDrive),
        })
        {
            // The third pair reads the plain %OneDrive% variable and labels it just "OneDrive".
            var value = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(value))
            {
                into.Add(New(OneDrive, label, value, $"environment variable %{variable}%"));
            }
        }

        // 2) The registry. OneDrive writes UserFolder under Software\Microsoft\OneDrive\Accounts\<Personal|Business#>
        //    in the user's hive.
        foreach (var (hive, hiveName) in UserHives())
        {
            // OpenSubKey returns null both when the key is missing and when opening it throws, so
            // a hive without OneDrive is skipped silently.
            using var accounts = OpenSubKey(hive, @"Software\Microsoft\OneDrive\Accounts");
            if (accounts is null)
            {
                continue;
            }

            foreach (var account in SubKeyNames(accounts))
            {
                if (account.Equals("FileCoAuth", StringComparison.OrdinalIgnoreCase))
                {
                    continue; // the co-auth cache, not an account
                }

                using var sub = OpenSubKey(accounts, account);
                // A missing, non-string or blank UserFolder means the account has no local folder
                // to offer.
                if (sub?.GetValue("UserFolder") is not string folder || string.IsNullOrWhiteSpace(folder))
                {
                    continue;
                }

                // Subkeys whose names start with "Business" are labelled OneDrive for Business;
                // any other name, such as "Personal", counts as personal.
                var kind = account.StartsWith("Business", StringComparison.OrdinalIgnoreCase)
                    ? "OneDrive for Business"
                    : "OneDrive (Personal)";
                var email = sub.GetValue("UserEmail") as string;
                var label = string.IsNullOrWhiteSpace(email) ? kind : $"{kind} — {email}";
                into.Add(New(OneDrive, label, folder, $@"registry {hiveName}\Software\Microsoft\OneDrive\Accounts\{account}"));
            }
        }

        // 3) The default location inside each user profile, as a last resort.
        foreach (var profile in UserProfiles())
        {
            // The "OneDrive*" pattern also matches names like "OneDrive - Org". Each match becomes
            // a candidate, and those already found through the registry are removed later in Scan.
            foreach (var dir in SafeDirectories(profile, "OneDrive*"))
            {
                into.Add(New(OneDrive, $"OneDrive — {Path.GetFileName(profile)}", dir, "user profile folder (last resort)"));
            }
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void CollectGoogleDrive(List<SyncFolderCandidate> into)
    {
        // Records that Google Drive seems installed (a DriveFS key or a Google-labelled volume);
        // it is used only for the final debug message.
        var seen = false;
        foreach (var (hive, hiveName) in UserHives())
        {
            using var drive = OpenSubKey(hive, @"Software\Google\DriveFS");
            if (drive is null)
            {
                continue;
            }

            seen = true;
            // Mount values are read first from the DriveFS root key, then from each account
            // subkey. Every non-blank value becomes a candidate, so repeats are expected.
            foreach (var valueName in new[] { "DefaultMountPoint", "MountPoint", "BasePath" })
            {
                if (drive.GetValue(valueName) is string mount && !string.IsNullOrWhiteSpace(mount))
                {
                    into.Add(New(GoogleDrive, GoogleDrive, mount, $@"registry {hiveName}\Software\Google\DriveFS\{valueName}"));
                }
            }

            foreach (var account in SubKeyNames(drive))
            {
                using var sub = OpenSubKey(drive, account);
                if (sub is null)
                {
                    continue;
                }

                foreach (var valueName in new[] { "MountPoint", "BasePath", "DefaultMountPoint" })
                {
                    if (sub.GetValue(valueName) is string mount && !string.IsNullOrWhiteSpace(mount))
                    {
                        into.Add(New(GoogleDrive, GoogleDrive, mount, $@"registry {hiveName}\Software\Google\DriveFS\{account}\{valueName}"));
                    }
                }
            }
        }

        // A mounted drive whose volume label mentions Google; its sync root is the "My Drive" folder when present.
        foreach (var drive in SafeDrives())
        {
            var label = SafeVolumeLabel(drive);
            // Only volumes whose label contains "google" in any case are considered; a label that
            // cannot be read counts as "".
            if (!label.Contains("google", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            seen = true;
            var root = drive.RootDirectory.FullName;
            // Uses the "My Drive" folder under the volume root when it exists, otherwise the root
            // itself. "G:\" appears as "G:" in the label.
            var mirror = SafeDirectories(root, "My Drive").FirstOrDefault();
            into.Add(New(GoogleDrive, $@"Google Drive ({drive.Name.TrimEnd('\\')})", mirror ?? root, $@"mounted drive {drive.Name.TrimEnd('\\')}"));
        }

        foreach (var profile in UserProfiles())
        {
            foreach (var dir in SafeDirectories(profile, "Google Drive*"))
            {
                into.Add(New(GoogleDrive, $"Google Drive — {Path.GetFileName(profile)}", dir, "user profile folder (last resort)"));
            }

            foreach (var dir in SafeDirectories(profile, "My Drive"))
            {
                into.Add(New(GoogleDrive, $"Google Drive — {Path.GetFileName(profile)}", dir, "user profile folder (last resort)"));
            }
        }

        // All checks the whole shared list, but only for Google Drive entries, so earlier OneDrive
        // candidates do not affect the message.
        if (seen && into.All(c => c.Provider != GoogleDrive))
        {
            _log.LogDebug("Google Drive appears installed but no usable folder was found (streaming mode?).");
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void CollectDropbox(List<SyncFolderCandidate> into)
    {
        // Each info.json found is parsed on its own. An unreadable or damaged file is skipped, and
        // the other sources are still used.
        foreach (var file in DropboxInfoFiles())
        {
            string text;
            try { text = File.ReadAllText(file); }
            catch { continue; }

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(text);
                // The expected shape is an object keyed by account, e.g.
                // {"personal":{"path":"…"},"business":{"path":"…"}}. Only the "business" key gets
                // the Business label; any other key is plain Dropbox.
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    continue;
                }

                foreach (var account in doc.RootElement.EnumerateObject())
                {
                    if (account.Value.ValueKind != System.Text.Json.JsonValueKind.Object)
                    {
                        continue;
                    }

                    if (account.Value.TryGetProperty("path", out var path) && path.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var folder = path.GetString();
                        if (!string.IsNullOrWhiteSpace(folder))
                        {
                            var kind = account.Name.Equals("business", StringComparison.OrdinalIgnoreCase) ? "Dropbox (Business)" : Dropbox;
                            into.Add(New(Dropbox, kind, folder, "Dropbox info.json"));
                        }
                    }
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // damaged file; skipped
            }
        }

        // The profile match is a directory named exactly "Dropbox", not a wildcard.
        foreach (var profile in UserProfiles())
        {
            foreach (var dir in SafeDirectories(profile, Dropbox))
            {
                into.Add(New(Dropbox, $"Dropbox — {Path.GetFileName(profile)}", dir, "user profile folder (last resort)"));
            }
        }
    }

    /// <summary>
    /// A lazy iterator, so each path is checked as it is consumed. The same file can come back
    /// twice, through the environment variable and through its profile; the resulting duplicate
    /// candidates are removed in Scan.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<string> DropboxInfoFiles()
    {
        // Dropbox keeps its account settings (and the personal/business account split) in info.json under
        // %LOCALAPPDATA%\Dropbox\info.json, or %APPDATA%\Dropbox\info.json.
        foreach (var root in new[] { Environment.GetEnvironmentVariable("LOCALAPPDATA"), Environment.GetEnvironmentVariable("APPDATA") })
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            // This looks for Dropbox\info.json directly under %LOCALAPPDATA% or %APPDATA%.
            var candidate = Path.Combine(root, Dropbox, "info.json");
            if (SafeFileExists(candidate))
            {
                yield return candidate;
            }
        }

        foreach (var profile in UserProfiles())
        {
            foreach (var relative in new[]
            {
                Path.Combine("AppData", "Local", Dropbox, "info.json"),
                Path.Combine("AppData", "Roaming", Dropbox, "info.json"),
            })
            {
                var candidate = Path.Combine(profile, relative);
                if (SafeFileExists(candidate))
                {
                    yield return candidate;
                }
            }
        }
    }

    /// <summary>
    /// A registry value is used only if it contains "iCloud" in any case, so a value that does not
    /// mention iCloud adds nothing.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void CollectICloud(List<SyncFolderCandidate> into)
    {
        foreach (var (hive, hiveName) in UserHives())
        {
            using var key = OpenSubKey(hive, @"Software\Apple Inc.\iCloud");
            if (key is null)
            {
                continue;
            }

            foreach (var valueName in new[] { "iCloudDriveRoot", "UserDir", "InstallDir" })
            {
                if (key.GetValue(valueName) is string value && !string.IsNullOrWhiteSpace(value)
                    && value.Contains("iCloud", StringComparison.OrdinalIgnoreCase))
                {
                    into.Add(New(ICloud, ICloud, value, $@"registry {hiveName}\Software\Apple Inc.\iCloud\{valueName}"));
                }
            }
        }

        foreach (var profile in UserProfiles())
        {
            // Matches only a profile subfolder named exactly "iCloudDrive".
            foreach (var dir in SafeDirectories(profile, "iCloudDrive"))
            {
                into.Add(New(ICloud, $"iCloud Drive — {Path.GetFileName(profile)}", dir, "user profile folder (last resort)"));
            }
        }
    }

    // ---- registry / filesystem helpers (every call is best-effort: a hive or folder that does not exist is normal) ----

    /// <summary>
    /// Every hive able to answer HKCU for someone: the running account's own, plus each loaded user hive. A hive
    /// that cannot be opened is skipped rather than crashing the scan.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<(Microsoft.Win32.RegistryKey Hive, string Name)> UserHives()
    {
        // The running account's own HKCU is yielded first and is not disposed here. When running
        // as a user, the same hive may appear again under HKU\<SID>, which only produces
        // duplicates that Scan removes.
        Microsoft.Win32.RegistryKey? own = null;
        try { own = Microsoft.Win32.Registry.CurrentUser; }
        catch { /* no profile loaded for this account */ }
        if (own is not null)
        {
            yield return (own, "HKCU");
        }

        string[] subKeys;
        // If HKEY_USERS cannot be listed, the iteration ends after the account's own hive.
        try { subKeys = Microsoft.Win32.Registry.Users.GetSubKeyNames(); }
        catch { yield break; }

        foreach (var name in subKeys)
        {
            // "S-1-5-21-" SIDs are local and domain user accounts. The "_Classes" companion hives
            // are skipped, so each user is read once.
            if (!name.StartsWith("S-1-5-21-", StringComparison.Ordinal) || name.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase))
            {
                continue; // only real user accounts; LocalService/NetworkService/SYSTEM keep nothing worth reading
            }

            Microsoft.Win32.RegistryKey? hive = null;
            try { hive = Microsoft.Win32.Registry.Users.OpenSubKey(name); }
            catch { /* hive unloaded between enumeration and open */ }

            if (hive is not null)
            {
                // The hive is disposed once the caller moves on to the next item.
                try { yield return (hive, $@"HKU\{name}"); }
                finally { hive.Dispose(); }
            }
        }
    }

    /// <summary>The real per-user profile folders, from the ProfileList registry key.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<string> UserProfiles()
    {
        // Reads HKLM's ProfileList on every call. Each provider calls it again, so the registry
        // and the folders are re-read once per provider.
        Microsoft.Win32.RegistryKey? list = null;
        try { list = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"); }
        catch { /* not expected to fail, but a locked-down key must not break detection */ }

        var profiles = new List<string>();
        if (list is not null)
        {
            using (list)
            {
                foreach (var sid in SubKeyNames(list))
                {
                    // As in UserHives, only user-account SIDs are used, so system profiles are
                    // never searched.
                    if (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    try
                    {
                        using var entry = list.OpenSubKey(sid);
                        if (entry?.GetValue("ProfileImagePath") is string path && !string.IsNullOrWhiteSpace(path))
                        {
                            // The path is expanded before use.
                            profiles.Add(Environment.ExpandEnvironmentVariables(path)); // may contain %SystemDrive%
                        }
                    }
                    catch { /* unreadable profile entry */ }
                }
            }
        }

        // %USERPROFILE% is used only when ProfileList gave no usable path at all.
        if (profiles.Count == 0)
        {
            var home = Environment.GetEnvironmentVariable("USERPROFILE");
            if (!string.IsNullOrWhiteSpace(home))
            {
                profiles.Add(home);
            }
        }

        // The filter runs lazily, so directory existence is checked when the caller enumerates,
        // not here.
        return profiles.Where(SafeDirectoryExists);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Microsoft.Win32.RegistryKey? OpenSubKey(Microsoft.Win32.RegistryKey parent, string path)
    {
        // Folds both "missing" and "access denied" into null, so callers need only a null check.
        try { return parent.OpenSubKey(path); }
        catch { return null; }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string[] SubKeyNames(Microsoft.Win32.RegistryKey key)
    {
        try { return key.GetSubKeyNames(); }
        catch { return Array.Empty<string>(); }
    }

    private static bool SafeFileExists(string path)
    {
        try { return File.Exists(path); }
        catch { return false; }
    }

    private static bool SafeDirectoryExists(string path)
    {
        try { return Directory.Exists(path); }
        catch { return false; } // SecurityException, PathTooLongException, …
    }

    private static IEnumerable<string> SafeDirectories(string parent, string pattern)
    {
        // ToList forces enumeration inside the try. Access errors that would otherwise surface
        // during the caller's loop are caught here and give an empty result.
        try { return Directory.EnumerateDirectories(parent, pattern).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    private static IEnumerable<DriveInfo> SafeDrives()
    {
        // IsReady is checked per drive in its own try, so one faulty drive does not hide the
        // others.
        try { return DriveInfo.GetDrives().Where(d => { try { return d.IsReady; } catch { return false; } }).ToList(); }
        catch { return Array.Empty<DriveInfo>(); }
    }

    private static string SafeVolumeLabel(DriveInfo drive)
    {
        try { return drive.VolumeLabel ?? ""; }
        catch { return ""; }
    }

    /// <summary>Normalises a path (full path, no trailing separator) so the same folder gives one key; empty when the path is invalid.</summary>
    private static string Canonical(string path)
    {
        // For example, "C:\Users\a\Dropbox\" becomes "C:\Users\a\Dropbox", while a root such as
        // "C:\" keeps its separator. A relative path is resolved against the current directory.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch { return ""; }
    }

    /// <summary>
    /// Candidates start as not existing, not writable and with no note; only Probe fills those in.
    /// </summary>
    private static SyncFolderCandidate New(string provider, string label, string path, string source)
        => new(provider, label, Canonical(path) is { Length: > 0 } c ? c : path.Trim(), source, false, false, null);

    /// <summary>Marks a folder as usable only after writing and deleting a real file in it, as the running account.</summary>
    private static SyncFolderCandidate Probe(SyncFolderCandidate c)
    {
        // Exists and Writable are filled in by this check as the running account. A folder visible
        // only to another user, for example on a drive letter only that user has mapped, ends up
        // reported as missing.
        if (!SafeDirectoryExists(c.Path))
        {
            return c with
            {
                Exists = false,
                Writable = false,
                Note = "This folder is not on this computer. The sync app may be signed out, or it may be using a drive " +
                       "letter that only the signed-in user can see."
            };
        }

        // A GUID in the name keeps each probe unique, so concurrent scans or a file left from an
        // earlier run cannot collide.
        var probe = Path.Combine(c.Path, $".talroria-write-test-{Guid.NewGuid():N}");
        try
        {
            // Writable is set only after the one-byte write and the delete both succeed.
            File.WriteAllBytes(probe, new byte[1]);
            File.Delete(probe);
            return c with { Exists = true, Writable = true, Note = null };
        }
        catch (UnauthorizedAccessException)
        {
            return c with
            {
                Exists = true,
                Writable = false,
                Note = $"Talroria is not allowed to write to this folder. Give the account the Talroria Edge service runs as " +
                       $"write access to it, or choose a different folder."
            };
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException)
        {
            // The write may have succeeded before the delete failed, so removal is tried once more
            // and any error is ignored. The exception's own message becomes the note.
            try { if (File.Exists(probe)) { File.Delete(probe); } } catch { /* best effort */ }
            return c with { Exists = true, Writable = false, Note = ex.Message };
        }
    }
}
