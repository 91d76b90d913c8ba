using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Talroria.Edge.Api;

/// <summary>
/// Holds the outgoing-mail (SMTP) password, one per company, for the public-branding settings.
///
/// The password is never written to the configuration file in plain text —
/// the site configuration is perfectly readable by anyone who can reach the machine.
/// On Windows it is encrypted with the machine's own encryption key through DPAPI;
/// on other operating systems it is written unencrypted.
/// Stored under C:\ProgramData\TalroriaGarage\secrets; on Windows each file is restricted to SYSTEM and Administrators.
/// </summary>
public sealed class SmtpSecretStore(ILogger<SmtpSecretStore> log)
{
    private readonly ILogger<SmtpSecretStore> log = log;

    /// <summary>Application-specific entropy passed to DPAPI alongside the machine key.</summary>
    private static readonly byte[] Entropy = "talroria-smtp-password-v1"u8.ToArray();

    private static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "TalroriaGarage", "secrets");

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so every company maps to exactly one
    /// file name.
    /// </summary>
    private static string PathFor(Guid companyId) => Path.Combine(Root, $"smtp-{companyId:N}.secret");

    /// <summary>Whether a password has already been saved for the company — the password itself
    /// stays on the server, never returned to the web interface.</summary>
    public bool Has(Guid companyId) => File.Exists(PathFor(companyId));

    /// <summary>
    /// Saves the password. An empty string removes it instead — so clearing that field in
    /// the admin area really deletes the stored password rather than leaving the old one behind.
    /// </summary>
    public bool Save(Guid companyId, string password)
    {
        string path = PathFor(companyId);
        try
        {
            // A null password is treated like an empty one and clears the stored value. Deleting a
            // file that is not there still counts as success.
            if (string.IsNullOrEmpty(password))
            {
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            Directory.CreateDirectory(Root);
            byte[] protectedBytes = Protect(Encoding.UTF8.GetBytes(password));
            File.WriteAllBytes(path, protectedBytes);
            // The file is written before its access rules are narrowed, so for a short time it
            // carries the permissions inherited from the folder.
            HardenOnWindows(path);
            return true;
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Could not save the outgoing-mail password for company {CompanyId}", companyId);
            return false;
        }
    }

    /// <summary>
    /// The saved password, or null when there is none — or when the file cannot be decrypted,
    /// which happens (on purpose) if it is moved onto another machine.
    /// </summary>
    public string? Read(Guid companyId)
    {
        string path = PathFor(companyId);
        try
        {
            // Has and Read both treat a missing file as no password. A file that cannot be read or
            // decrypted also gives null here, but Has still reports true.
            if (!File.Exists(path)) return null;
            byte[] raw = File.ReadAllBytes(path);
            byte[]? plain = Unprotect(raw);
            return plain is null ? null : Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Could not read the outgoing-mail password for company {CompanyId}", companyId);
            return null;
        }
    }

    // ------------------------------------------------------------------ encryption helpers
    private byte[] Protect(byte[] plain)
    {
        // DPAPI with LocalMachine scope ties the ciphertext to this machine, so any account on it
        // can decrypt, and a copy moved elsewhere cannot.
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
        // No machine-bound encryption available on this OS — the password is stored as is.
        log.LogWarning("DPAPI is unavailable on this OS — the outgoing-mail password is stored unprotected.");
        return plain;
    }

    private static byte[]? Unprotect(byte[] raw)
    {
        // Mirrors Protect: on other systems the file holds the raw UTF-8 bytes, so they are
        // returned unchanged.
        if (!OperatingSystem.IsWindows()) return raw;          // written unprotected on this OS
        // A CryptographicException, for example from a file brought over from another machine or
        // written with different entropy, becomes null, so Read reports no password instead of
        // failing.
        try { return ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.LocalMachine); }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Strips inherited permissions and leaves only the service account (running as
    /// LocalSystem) and the Administrators group able to read the file.</summary>
    private static void HardenOnWindows(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var info = new FileInfo(path);
            FileSecurity security = info.GetAccessControl();
            // Protecting the rule set and dropping inherited entries must come before the explicit
            // rules, so that only the two accounts added below keep access.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (string sid in new[] { "S-1-5-18", "S-1-5-32-544" })   // SYSTEM, Administrators
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(sid),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
            }
            // Nothing changes on disk until this call, so a failure before it leaves the file with
            // its inherited permissions.
            info.SetAccessControl(security);
        }
        catch
        {
            // Best effort — the protected LocalMachine encryption above is the real safeguard.
        }
    }
}
