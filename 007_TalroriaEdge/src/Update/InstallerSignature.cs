using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Talroria.Contracts;

namespace Talroria.Edge.Update;

/// <summary>Outcome of checking an installer's code signature.</summary>
internal sealed record SignatureVerdict(bool Allowed, bool Signed, string? Subject, string Detail);

/// <summary>
/// Code signature of the downloaded update, checked against this build's own signature.
/// It must never turn a signature problem into a crash: an unreadable signature counts
/// as no signature.
/// </summary>
internal static class InstallerSignature
{
    /// <summary>
    /// Verdict on the installer's signature. <paramref name="selfPath"/> is the running
    /// executable, read from the environment when not supplied. The verdict's subject is
    /// <c>null</c> where no signature could be read; its detail says why in plain language.
    /// </summary>
    public static SignatureVerdict Verify(string installerPath, bool? requireSignature,
        string? selfPath = null)
    {
        // Elsewhere the installer is allowed and reported as unsigned; no signature is read at
        // all.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new SignatureVerdict(Allowed: true, Signed: false, null,
                "Signature checking applies to Windows installers only.");

        // Both signatures are read before any branch, so the verdicts below compare like with
        // like; an untrusted, missing or unreadable file yields null in either case.
        var installer = Read(installerPath);
        var self = Read(selfPath ?? SelfPath());

        // Only an explicit true forces this rejection; a null setting falls through to the
        // comparison with this build.
        if (requireSignature == true && installer is null)
            return new SignatureVerdict(Allowed: false, Signed: false, null,
                "This site requires signed installers " +
                "(Talroria:Update:RequireSignature=true) and this one carries no signature. " +
                "It was NOT run.");

        // An explicit false always allows, whatever is or is not signed, and only reports what was
        // found.
        if (requireSignature == false)
            return new SignatureVerdict(Allowed: true, Signed: installer is not null,
                installer?.Subject,
                installer is null
                    ? "Signature checking is disabled on this site; the installer is unsigned."
                    : "Signature checking is disabled on this site; the installer is signed by "
                      + installer.Subject + ".");

        // When this build has no signature, every path below allows the installer, so the
        // publisher check depends on this build being signed.
        if (self is null)
        {
            // No publisher on this machine to compare against (an unsigned build).
            // Accept it, but say the comparison did not happen.
            if (installer is not null)
                return new SignatureVerdict(Allowed: true, Signed: true, installer.Subject,
                    "The update is signed by " + installer.Subject +
                    "; this build is not signed, so the publisher could not be compared.");
            return new SignatureVerdict(Allowed: true, Signed: false, null,
                "Neither this build nor the update is code-signed. The download was verified " +
                "by SHA-256 only — it matches the catalogue, which is not proof of publisher.");
        }

        // A signed build never accepts an unsigned update, even when the setting is null.
        if (installer is null)
            return new SignatureVerdict(Allowed: false, Signed: false, null,
                "This build is code-signed but the downloaded installer is not. A signed " +
                "install must not accept an unsigned update — it was NOT run.");

        // Publishers are matched only by certificate subject text, ignoring case; the issuer and
        // thumbprint are not compared.
        if (!string.Equals(installer.Subject, self.Subject, StringComparison.OrdinalIgnoreCase))
            return new SignatureVerdict(Allowed: false, Signed: true, installer.Subject,
                $"The installer is signed by a different publisher ({installer.Subject}) than " +
                $"this build ({self.Subject}). It was NOT run.");

        return new SignatureVerdict(Allowed: true, Signed: true, installer.Subject,
            "Signature verified — same publisher as this build (" + installer.Subject + ").");
    }

    /// <summary>Certificate of the trusted Authenticode signer, or <c>null</c> for "unsigned / unreadable".</summary>
    private static X509Certificate2? Read(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            // A signature that exists but is not trusted counts as unsigned, and so does any
            // exception below.
            if (!AuthenticodeVerifier.Verify(path).Trusted) return null;
            return new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
        }
        catch
        {
            return null;
        }
    }

    private static string? SelfPath()
    {
        try
        {
            // Null here leads Read to return null, making this build count as unsigned.
            return Environment.ProcessPath;
        }
        catch
        {
            return null;
        }
    }
}
