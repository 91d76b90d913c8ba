/*
 * Keeps two kinds of per-company secret, an outgoing-mail password and a WhatsApp token, as
 * separate whole-file blobs under one root folder. Saving creates the folder, encrypts the UTF-8
 * bytes with machine-scope DPAPI and a kind-specific entropy, writes the file, then tightens its
 * ACL; an empty value deletes the file instead. Reading returns null when the file is absent,
 * cannot be decrypted or any I/O fails, and logs only the unexpected exceptions. The root is
 * re-read from the environment on every call, so later calls follow any change to
 * TALRORIA_SECRETS_DIR.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Talroria.Edge.Api;

/// <summary>
/// Stores per-company outgoing-mail (SMTP) credentials on disk, protected with Windows DPAPI.
/// </summary>
/// <remarks>
/// The password lives out of the database: the password itself sits here as a small binary file, one per company,
/// under <c>%ProgramData%\TalroriaGarage\secrets</c> (overridable with TALRORIA_SECRETS_DIR).
///
/// THREAT MODEL. The file is encrypted with DATA_PROTECTION_SCOPE_MACHINE: any process on THIS
/// machine can decrypt it — so what this buys is (a) the secret is no longer grep-able out of a
/// pg_dump, and (b) the secret never crosses the browser. It does NOT defend against something
/// already running as an admin of this host (which can read raw memory / the registry as well).
///
/// FILE HARDENING. When the default location is used, each written secret file gets its ACL reset to
/// Administrators + SYSTEM Full, with inheritance disabled so parent ACEs can't grant back in
/// (<see cref="HardenOnWindows"/>).
/// </remarks>
public sealed class SmtpSecretStore
{
    /// <summary>
    /// DPAPI takes the entropy as a second input, so a blob protected with one of these entropies
    /// cannot be unprotected with the other, and the two kinds of secret are not interchangeable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("talroria-smtp-password-v1");
    private static readonly byte[] WaEntropy = Encoding.UTF8.GetBytes("talroria-whatsapp-token-v1");
    private static readonly byte[] CrmEntropy = Encoding.UTF8.GetBytes("talroria-whatsapp-crm-key-v1");

    private readonly Microsoft.Extensions.Logging.ILogger<SmtpSecretStore> _log;

    public SmtpSecretStore(Microsoft.Extensions.Logging.ILogger<SmtpSecretStore> log)
    {
        _log = log;
    }

    /// <summary>
    /// An empty TALRORIA_SECRETS_DIR counts as unset, so the CommonApplicationData default is used.
    /// </summary>
    private static string Root
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("TALRORIA_SECRETS_DIR");
            return string.IsNullOrEmpty(dir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalroriaGarage", "secrets")
                : dir;
        }
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each company gets exactly one file
    /// per secret kind, and the kind prefix keeps both kinds apart in the same folder.
    /// </summary>
    private static string PathFor(Guid companyId) => Path.Combine(Root, $"smtp-{companyId:N}.secret");
    private static string WaPathFor(Guid companyId) => Path.Combine(Root, $"whatsapp-{companyId:N}.secret");
    private static string CrmPathFor(Guid companyId) => Path.Combine(Root, $"whatsapp-crm-{companyId:N}.secret");

    /// <summary>True when a WhatsApp API token is stored for the company (we never read it back).</summary>
    public bool HasWhatsAppToken(Guid companyId) => File.Exists(WaPathFor(companyId));

    /// <summary>
    /// Returns true on success and false after logging any exception, so callers never see a throw.
    /// </summary>
    public bool SaveWhatsAppToken(Guid companyId, string? token)
    {
        var path = WaPathFor(companyId);
        try
        {
            // Null or "" means remove the secret, and removing one that is already absent still
            // returns true.
            if (string.IsNullOrEmpty(token))
            {
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            Directory.CreateDirectory(Root);
            var plain = Encoding.UTF8.GetBytes(token);
            // Off Windows, the raw UTF-8 bytes are written, and ReadWhatsAppToken decodes them the
            // same way.
            var blob = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(plain, WaEntropy, DataProtectionScope.LocalMachine)
                : plain;
            File.WriteAllBytes(path, blob);
            // Runs only after a successful write, because a throwing write jumps straight to the
            // catch.
            HardenOnWindows(path);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not save the WhatsApp token for company {CompanyId}", companyId);
            return false;
        }
    }

    public string? ReadWhatsAppToken(Guid companyId)
    {
        try
        {
            var path = WaPathFor(companyId);
            // A missing file is the normal "no token" case, so it returns null without logging.
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllBytes(path);
            if (!OperatingSystem.IsWindows()) return Encoding.UTF8.GetString(raw);
            // A blob that DPAPI rejects, for example one from another machine, yields null from
            // this inner catch and is never logged, unlike other read failures.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, WaEntropy, DataProtectionScope.LocalMachine)); }
            catch (CryptographicException) { return null; }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not read the WhatsApp token for company {CompanyId}", companyId);
            return null;
        }
    }

    /// <summary>True when a WhatsApp CRM access key is stored for the company (the sharing CRM channel).</summary>
    public bool HasWhatsAppCrmKey(Guid companyId) => File.Exists(CrmPathFor(companyId));

    /// <summary>Stores (or, with an empty/null key, removes) the company's WhatsApp CRM key; false after logging a failure.</summary>
    public bool SaveWhatsAppCrmKey(Guid companyId, string? key)
    {
        var path = CrmPathFor(companyId);
        try
        {
            if (string.IsNullOrEmpty(key))
            {
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            Directory.CreateDirectory(Root);
            var plain = Encoding.UTF8.GetBytes(key.Trim());
            File.WriteAllBytes(path, OperatingSystem.IsWindows()
                ? ProtectedData.Protect(plain, CrmEntropy, DataProtectionScope.LocalMachine)
                : plain);
            HardenOnWindows(path);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not save the WhatsApp CRM key for company {CompanyId}", companyId);
            return false;
        }
    }

    /// <summary>The company's WhatsApp CRM key, or null when none is stored or it cannot be read.</summary>
    public string? ReadWhatsAppCrmKey(Guid companyId)
    {
        try
        {
            var path = CrmPathFor(companyId);
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllBytes(path);
            if (!OperatingSystem.IsWindows()) return Encoding.UTF8.GetString(raw);
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, CrmEntropy, DataProtectionScope.LocalMachine)); }
            catch (CryptographicException) { return null; }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not read the WhatsApp CRM key for company {CompanyId}", companyId);
            return null;
        }
    }

    /// <summary>True when a stored password exists for the company (we never read it back to a UI).</summary>
    public bool Has(Guid companyId) => File.Exists(PathFor(companyId));

    /// <summary>Stores (or, with an empty/null password, removes) the company's SMTP password.</summary>
    public bool Save(Guid companyId, string? password)
    {
        var path = PathFor(companyId);
        try
        {
            // Same contract as the token: null or "" deletes any existing file and reports
            // success.
            if (string.IsNullOrEmpty(password))
            {
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            Directory.CreateDirectory(Root);
            // Protect logs a warning on every save when DPAPI is unavailable.
            File.WriteAllBytes(path, Protect(Encoding.UTF8.GetBytes(password)));
            HardenOnWindows(path);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not save the outgoing-mail password for company {CompanyId}", companyId);
            return false;
        }
    }

    /// <summary>Returns the company's SMTP password, or null when none is stored / it cannot be read.</summary>
    public string? Read(Guid companyId)
    {
        var path = PathFor(companyId);
        try
        {
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllBytes(path);
            // Unprotect returns null for an undecryptable file, and Read passes that on as "no
            // password".
            var plain = Unprotect(raw);
            return plain is null ? null : Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not read the outgoing-mail password for company {CompanyId}", companyId);
            return null;
        }
    }

    // ---- DPAPI (Windows). Elsewhere the bytes are written as-is, with a loud warning ----

    private byte[] Protect(byte[] plain)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);

        _log.LogWarning("DPAPI is unavailable on this OS — the outgoing-mail password is stored unprotected.");
        return plain;
    }

    private static byte[]? Unprotect(byte[] raw)
    {
        // Mirrors Protect: off Windows the stored bytes are already plain, so they are returned
        // as-is.
        if (!OperatingSystem.IsWindows()) return raw;
        try { return ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.LocalMachine); }
        catch (CryptographicException) { return null; }   // e.g. file copied from another machine
    }

    /// <summary>
    /// Rewrites the ACL on a file just written; failures never reach the caller, so Save still
    /// reports true.
    /// </summary>
    private static void HardenOnWindows(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Only reset the ACL when we are in the default location: an operator who
        // pointed TALRORIA_SECRETS_DIR themselves owns that folder's ACL, and overwriting it wipes their
        // intentional grants.
        var overridden = Environment.GetEnvironmentVariable("TALRORIA_SECRETS_DIR");
        // A non-empty override means the folder is operator-chosen, so the file keeps whatever ACL
        // it got there.
        if (!string.IsNullOrEmpty(overridden)) return;
        try
        {
            var fi = new FileInfo(path);
            var acl = fi.GetAccessControl();
            // Protecting the ACL stops parent ACEs from applying, and not preserving them drops
            // the inherited copies, leaving only the explicit grants added next.
            acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { "S-1-5-18", "S-1-5-32-544" })   // SYSTEM, Administrators
                acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), FileSystemRights.FullControl, AccessControlType.Allow));
            // Nothing takes effect until this call, so a throw earlier in the block leaves the
            // file's original ACL untouched.
            fi.SetAccessControl(acl);
        }
        catch { /* fall back on directory inheritance */ }
    }
}
