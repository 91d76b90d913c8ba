/*
 * Stores per-company secrets as one file each under a secrets folder, encrypting them with
 * machine-scope DPAPI on Windows and writing plain bytes on other systems. Save and Read reject
 * any name outside a fixed set of three, and turn failures into a logged false or null instead of
 * throwing. Each name gets its own entropy, so a file only decrypts under the name it was saved
 * with. Without a root override, saved files also have their inherited permissions replaced by
 * explicit rules.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;

namespace Talroria.Edge.Api;

/// <summary>
/// Holds the daily-report tokens (WhatsApp access token, report-webhook token)
/// encrypted at rest, locked to the Local System / Administrators group on
/// Windows.
/// </summary>
public sealed class DigestSecretStore
{
    public const string WhatsappToken = "wa-token";
    public const string WebhookToken  = "webhook-token";

    private readonly ILogger<DigestSecretStore> _log;
    private readonly string? _rootOverride;
    public DigestSecretStore(ILogger<DigestSecretStore> log, string? rootOverride = null)
    { _log = log; _rootOverride = rootOverride; }

    /// <summary>
    /// When an override is set, Save also skips the permission hardening.
    /// </summary>
    private string Root => _rootOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalroriaGarage", "secrets");

    /// <summary>
    /// For example, the name "wa-token" gives digest-wa-token-&lt;32 hex digits&gt;.secret, because
    /// the N format writes the company id without hyphens.
    /// </summary>
    private string PathFor(Guid companyId, string name) =>
        Path.Combine(Root, $"digest-{name}-{companyId:N}.secret");

    private static byte[] Entropy(string name) => Encoding.UTF8.GetBytes("talroria-garage-digest-" + name + "-v1");
    private static bool KnownName(string name) => name is WhatsappToken or WebhookToken or "crm-key";

    public bool Has(Guid companyId, string name) => KnownName(name) && File.Exists(PathFor(companyId, name));

    /// <summary>Encrypts and saves (or, on empty value, deletes) a secret. True on success.</summary>
    public bool Save(Guid companyId, string name, string value)
    {
        if (!KnownName(name)) return false;
        var path = PathFor(companyId, name);
        try
        {
            // A null or empty value deletes any existing file and still counts as success. A
            // whitespace-only value is not empty, so it is saved as empty bytes after trimming.
            if (string.IsNullOrEmpty(value)) { if (File.Exists(path)) File.Delete(path); return true; }
            Directory.CreateDirectory(Root);
            // Trimming before encryption means Read returns the trimmed text.
            File.WriteAllBytes(path, Protect(name, Encoding.UTF8.GetBytes(value.Trim())));
            if (_rootOverride is null) HardenOnWindows(path);
            return true;
        }
        catch (Exception ex) { _log.LogError(ex, "Could not save the daily-report secret {Name} for company {CompanyId}", name, companyId); return false; }
    }

    /// <summary>Decrypted secret, or null when absent / unreadable.</summary>
    public string? Read(Guid companyId, string name)
    {
        if (!KnownName(name)) return null;
        var path = PathFor(companyId, name);
        try
        {
            if (!File.Exists(path)) return null;
            // Unprotect yields null when DPAPI rejects the bytes, so this path returns null
            // without logging.
            var plain = Unprotect(name, File.ReadAllBytes(path));
            return plain is null ? null : Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) { _log.LogError(ex, "Could not read the daily-report secret {Name} for company {CompanyId}", name, companyId); return null; }
    }

    private byte[] Protect(string name, byte[] plain)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(plain, Entropy(name), DataProtectionScope.LocalMachine);
        _log.LogWarning("DPAPI is unavailable on this OS - the daily-report secret is stored unprotected.");
        return plain;
    }

    private static byte[]? Unprotect(string name, byte[] raw)
    {
        // Off Windows the file already holds plain UTF-8, so it is returned as is.
        if (!OperatingSystem.IsWindows()) return raw;
        try { return ProtectedData.Unprotect(raw, Entropy(name), DataProtectionScope.LocalMachine); }
        catch (CryptographicException) { return null; }
    }

    private static void HardenOnWindows(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var fi = new FileInfo(path);
            var sec = fi.GetAccessControl();
            // Dropping the inherited rules leaves only the Local System and Administrators rules
            // added below.
            sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { "S-1-5-18", "S-1-5-32-544" })
                sec.AddAccessRule(new FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(sid),
                    FileSystemRights.FullControl, AccessControlType.Allow));
            fi.SetAccessControl(sec);
        }
        catch { /* best effort */ }
    }
}
