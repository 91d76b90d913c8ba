using System.Security.Cryptography;

namespace Talroria.Edge.Auth;

/// <summary>
/// The HS256 key material the session is minted and validated with.
/// <para>
/// Root of trust is <c>%LocalAppData%\TalroriaGarage\jwt.key</c>; on Windows the file is wrapped
/// with DPAPI under Local Machine scope — Talroria.Edge runs as a Windows service, where
/// Current-User scope would be meaningless. Whoever can read that file can forge logins.
/// A missing, unreadable or wrong-length file is replaced with a fresh random key, and every
/// outstanding bearer is rejected once the key rotates.
/// </para>
/// </summary>
public sealed class JwtKeys
{
    /// <summary>HS256 wants at least as many key bytes as the hash output; 64 random bytes.</summary>
    public const int KeyLength = 64;

    private readonly string _path;
    private readonly ILogger? _log;
    /// <summary>
    /// This stays null until the first KeyBytes read. After that, the same array is returned for
    /// the rest of the process.
    /// </summary>
    private byte[]? _key;
    private readonly object _gate = new();

    /// <param name="path">Key file path; null/blank → the %LocalAppData% default.</param>
    /// <param name="logger">Optional; surfaces the (rare) key re-minting and save failures.</param>
    public JwtKeys(string? path = null, ILogger? logger = null)
    {
        _log = logger;
        _path = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalroriaGarage", "jwt.key")
            : path;
    }

    /// <summary>The raw HMAC key. Loaded (or created) once, then cached for the process lifetime.</summary>
    public byte[] KeyBytes
    {
        get
        {
            // The lock stops two concurrent first reads from each minting and writing a different
            // random key. Without it, tokens signed with one key would fail against the other.
            lock (_gate) return _key ??= LoadOrCreate();
        }
    }

    private byte[] LoadOrCreate()
    {
        try
        {
            if (File.Exists(_path))
            {
                var raw = Unprotect(File.ReadAllBytes(_path));
                // A null result from Unprotect, or any length other than 64, falls through to
                // minting a new key. That rotation rejects every token already issued.
                if (raw is { Length: KeyLength }) return raw;
                _log?.LogWarning("JWT key at {Path} unreadable or wrong length — generating a new key " +
                                 "(outstanding access tokens will be rejected)", _path);
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "JWT key at {Path} could not be read — generating a new key", _path);
        }

        // Minting only happens when no usable key was loaded, whether the file was missing,
        // unreadable, undecryptable or the wrong length.
        var key = RandomNumberGenerator.GetBytes(KeyLength);
        try
        {
            var dir = Path.GetDirectoryName(_path);
            // GetDirectoryName returns empty for a bare file name. CreateDirectory is skipped in
            // that case and the file lands in the working directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // A failed write is caught below, and the key in memory is still returned and cached.
            if (OperatingSystem.IsWindows()) File.WriteAllBytes(_path, Protect(key));
            else
            {
                // Owner-only access: off Windows the file holds the key itself.
                const UnixFileMode ownerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using var fs = new FileStream(_path, new FileStreamOptions
                {
                    Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = ownerOnly
                });
                File.SetUnixFileMode(fs.SafeFileHandle, ownerOnly);
                fs.Write(Protect(key));
            }
        }
        catch (Exception ex)
        {
            // Not fatal: the in-memory key still works for this process lifetime, tokens just do
            // not survive a restart. Logged loudly because that is a real operational surprise.
            _log?.LogError(ex, "Failed to persist JWT key at {Path} — sessions will not survive a restart", _path);
        }
        return key;
    }

#pragma warning disable CA1416 // gated by OperatingSystem.IsWindows()
    private byte[] Protect(byte[] plain)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
        // No DPAPI off Windows: keep booting, but say so.
        _log?.LogWarning("DPAPI unavailable on this OS — JWT key stored PLAINTEXT at {Path}", _path);
        return plain;
    }

    private byte[]? Unprotect(byte[] raw)
    {
        // Off Windows this mirrors Protect: the file bytes are the key itself.
        if (!OperatingSystem.IsWindows()) return raw;
        try
        {
            return ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException)
        {
            // Wrong machine / copied from another install / corrupted — treat as absent.
            return null;
        }
    }
#pragma warning restore CA1416

    /// <summary>DPAPI folds this into the wrap so a ciphertext copied from another
    /// application on the same machine still will not open.</summary>
    private static readonly byte[] Entropy = "ENTROPY-PLACEHOLDER"u8.ToArray();
}
