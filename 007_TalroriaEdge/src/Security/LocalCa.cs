using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Extensions.Logging;

namespace Talroria.Edge.Security;

/// <summary>
/// Talroria's own local certificate authority. Works without the operator touching
/// mkcert or certutil: the engine mints the CA (RSA-2048, self-signed) and a rolling
/// 13-month server leaf signed by it, so nothing other than Talroria ever ends up
/// in the OS trust roots.
///
/// The CA is fixed across engine restarts — its public cert is served at
/// <c>GET /local-ca</c> (HTTP + HTTPS) so the SPA's "Trust certificate" button
/// can install THIS build's CA without the operator confirming any fingerprint;
/// consent is the deliberate click on a button that explains what it does. The
/// leaf is re-issued on every boot and must never exceed 398 days: Chrome's
/// TLS_CERT_LENGTH_LAST_BEFORE_TIME_TOO_GREAT rejects browser acceptance of
/// longer-lived leaves regardless of the trust-store policy.
///
/// CA private key at rest is DPAPI-protected (LocalMachine scope) on
/// Windows; plaintext elsewhere (the WSL/ops-server path) with a loud warning.
/// </summary>
public sealed class LocalCa
{
    // DPAPI entropy — a fixed constant keeps the engine's protection scheme
    // identifiable without adding any secret of its own.
    private static readonly byte[] Entropy = "TALRORIA-TLS"u8.ToArray();

    private readonly string _dir;
    private readonly ILogger? _log;
    private readonly string _caPfxPath;
    private readonly string _caCrtPath;

    /// <summary>DER of this build's CA certificate, served at GET /local-ca so the SPA's one-click trust installs THIS CA.</summary>
    public byte[] CaCertDer { get; private set; } = [];

    /// <summary>Uppercase hex SHA-256 of <see cref="CaCertDer"/> — for log lines / support, not a consent gate.</summary>
    public string CaFingerprint { get; private set; } = "";

    public LocalCa(string? dir = null, ILogger? logger = null)
    {
        _log = logger;
        // A null, empty or whitespace dir falls back to the per-user local application data
        // folder.
        _dir = string.IsNullOrWhiteSpace(dir)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroriaGarage", "tls")
            : dir!;
        _caPfxPath = Path.Combine(_dir, "talroria-ca.pfx");
        _caCrtPath = Path.Combine(_dir, "talroria-ca.crt");
    }

    /// <summary>
    /// Ensures the CA exists (creates or loads it), then returns a freshly
    /// issued server leaf (SAN = localhost, 127.0.0.1, ::1 + every private-range
    /// LAN IPv4 on an up interface) signed by it, with its private key.
    /// Idempotent — call it once at boot and hand the result to
    /// ConfigureHttpsDefaults.
    /// </summary>
    public X509Certificate2 EnsureServerCertificate()
    {
        // The folder must exist before CreateCa writes the PFX and CRT into it.
        Directory.CreateDirectory(_dir);
        using X509Certificate2 ca = LoadOrCreateCa();
        // Both values are set on every call, so they reflect the CA actually in use, including one
        // created this boot.
        CaCertDer = ca.Export(X509ContentType.Cert);
        CaFingerprint = Convert.ToHexString(SHA256.HashData(CaCertDer));
        using X509Certificate2 leaf = IssueLeaf(ca);
        // Export/import round-trip gives the SslStream a self-contained PFX
        // (ConfigureHttpsDefaults is happiest with a cert whose key is bound to
        // the instance it ships in).
        return new X509Certificate2(leaf.Export(X509ContentType.Pfx), (string?)null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>Loads the persisted CA (≥1 month of life left) or creates+persists a new one.</summary>
    private X509Certificate2 LoadOrCreateCa()
    {
        try
        {
            if (File.Exists(_caPfxPath))
            {
                byte[]? der = Unprotect(File.ReadAllBytes(_caPfxPath));
                // A null result means DPAPI could not decrypt the file (for example it was written
                // on another machine), and that falls through to creating a new CA rather than
                // failing the boot.
                if (der is not null)
                {
                    X509Certificate2 ca = new(der, (string?)null,
                        X509KeyStorageFlags.Exportable);
                    // Keeps the stored CA only while it has more than 30 days left and a private
                    // key, so it never expires mid-run and can still sign leaves; otherwise a new
                    // CA is created and browsers must re-trust it.
                    if (ca.NotAfter > DateTime.UtcNow.AddDays(30) && ca.HasPrivateKey)
                        return ca;
                    ca.Dispose();
                    _log?.LogWarning("Local CA at {Path} is near expiry or missing its key — generating a new one", _caPfxPath);
                }
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Local CA at {Path} could not be read — generating a new one", _caPfxPath);
        }
        return CreateCa();
    }

    private X509Certificate2 CreateCa()
    {
        using RSA key = RSA.Create(2048);
        var req = new CertificateRequest("CN=Talroria Local CA, O=Talroria Edge", key,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The path length of 0 lets this CA sign end-entity leaves only, never another CA.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        // Backdating by one day tolerates clock skew between this machine and the clients
        // validating the chain.
        X509Certificate2 ca = req.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        try
        {
            // The PFX carries the CA private key, so only this copy goes through Protect; the .crt
            // holds the public certificate alone.
            File.WriteAllBytes(_caPfxPath, Protect(ca.Export(X509ContentType.Pfx)));
            File.WriteAllBytes(_caCrtPath, ca.Export(X509ContentType.Cert));
        }
        catch (Exception ex)
        {
            // A failed write is only logged, and the in-memory CA still serves this run.
            _log?.LogError(ex, "Failed to persist the local CA at {Path} — a new CA (and re-trust) will be needed next boot", _caPfxPath);
        }
        return ca;
    }

    /// <summary>Signs the rolling server leaf — 13 months, under the ≤398-day Chrome/BoringSSL cap.</summary>
    private static X509Certificate2 IssueLeaf(X509Certificate2 ca)
    {
        using RSA key = RSA.Create(2048);
        var req = new CertificateRequest("CN=Talroria Edge", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));   // serverAuth
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        san.AddIpAddress(IPAddress.IPv6Loopback);
        foreach (IPAddress ip in LanIps()) san.AddIpAddress(ip);
        req.CertificateExtensions.Add(san.Build());

        var now = DateTimeOffset.UtcNow;
        // 16 random bytes give each boot's leaf a distinct serial under the same CA.
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        using X509Certificate2 nokey = req.Create(ca, now.AddDays(-1), now.AddDays(395), serial);
        // req.Create returns a certificate without a key, so the leaf key is attached here before
        // the using block disposes it.
        return nokey.CopyWithPrivateKey(key);
    }

    /// <summary>Up, non-Loopback IPv4 addresses that fall in an RFC 1918 private range.</summary>
    private static IEnumerable<IPAddress> LanIps()
    {
        var seen = new HashSet<string>();
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
            {
                IPAddress ip = ua.Address;
                // Only IPv4 is considered; IPv6 LAN addresses are never added.
                if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                if (!IsPrivate(ip)) continue;
                // The same address can appear on several interfaces, so the string-keyed set adds
                // each one to the SAN once.
                if (seen.Add(ip.ToString())) yield return ip;
            }
        }
    }

    private static bool IsPrivate(IPAddress ip)
    {
        // Callers pass only IPv4 addresses, so four bytes are always present.
        byte[] b = ip.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168);
    }

    private byte[] Protect(byte[] plain)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
        _log?.LogWarning("DPAPI unavailable on this OS — local CA key stored PLAINTEXT at {Path}", _caPfxPath);
        return plain;
    }

    private byte[]? Unprotect(byte[] raw)
    {
        // Off Windows the file was written in plaintext by Protect, so it is returned as is.
        if (!OperatingSystem.IsWindows()) return raw;
        try { return ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.LocalMachine); }
        catch (CryptographicException) { return null; }
    }
}
