using System.Security.Cryptography;
using System.Globalization;
using Konscious.Security.Cryptography;

namespace Talroria.Edge.Auth;

/// <summary>
/// Argon2id v=19 password hashing + verification, with a PHC-shaped encoded string:
/// <c>$argon2id$v=19$m=&lt;KiB&gt;,t=&lt;iter&gt;,p=&lt;par&gt;$&lt;base64-nopad salt&gt;$&lt;base64-nopad hash&gt;</c>.
/// Cost params are read back from the encoded string, so cost can be raised
/// later without invalidating existing hashes. Backed by Konscious.Security.Cryptography.Argon2id.
/// Default cost m=64 MiB, t=3, p=1.
/// </summary>
public static class PasswordHasher
{
    /// <summary>
    /// Committed seed placeholder for <c>user.secret_hash</c>. <see cref="Verify"/>
    /// returns false for it, so a seeded account is unusable until a real hash is stored.
    /// </summary>
    public const string SeedPlaceholder = "$argon2id$v=19$m=65536,t=3,p=1$ZGV2c2FsdA$ZGV2aGFzaA";

    private const int DefaultMemoryKib = 64 * 1024; // m=64 MiB
    private const int DefaultIterations = 3;        // t=3
    private const int DefaultParallelism = 1;       // p=1
    private const int SaltBytes = 16;
    private const int TagBytes = 32;

    // Hard sanity bounds on params decoded from a (possibly corrupt/hostile)
    // stored hash: prevents zero/negative values reaching the KDF and a stored
    // string from forcing unbounded memory/CPU during verification.
    private const int MaxMemoryKib = 2 * 1024 * 1024; // 2 GiB
    private const int MaxIterations = 64;
    private const int MaxParallelism = 16;

    public static string Hash(string secret) =>
        Hash(secret, DefaultMemoryKib, DefaultIterations, DefaultParallelism);

    public static string Hash(string secret, int memoryKib, int iterations, int parallelism)
    {
        // Null or empty secrets throw here, while Verify returns false for them instead of
        // throwing.
        ArgumentException.ThrowIfNullOrEmpty(secret);
        // A fresh random salt per call means hashing the same secret twice gives different
        // strings, so stored hashes are compared only through Verify.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var tag = Derive(secret, salt, memoryKib, iterations, parallelism, TagBytes);
        // The cost values written here are the ones Verify reads back, so a hash made with custom
        // parameters still verifies after the defaults change.
        return $"$argon2id$v=19$m={memoryKib},t={iterations},p={parallelism}${B64(salt)}${B64(tag)}";
    }

    /// <summary>Constant-time verification of a candidate secret against a PHC string.</summary>
    public static bool Verify(string secret, string phc)
    {
        if (string.IsNullOrEmpty(secret) || string.IsNullOrWhiteSpace(phc))
            return false;
        // This check comes before parsing because the placeholder is itself a well-formed string
        // and would otherwise reach the KDF.
        if (string.Equals(phc, SeedPlaceholder, StringComparison.Ordinal))
            return false; // seed placeholder → never authenticates

        if (!TryParse(phc, out var m, out var t, out var p, out var salt, out var expected))
            return false;

        byte[] actual;
        try
        {
            // The tag is derived at the stored tag's length, so a hash written with a different
            // TagBytes still compares equal-length arrays.
            actual = Derive(secret, salt, m, t, p, expected.Length);
        }
        catch
        {
            return false; // hostile/unsupported params → fail closed
        }
        // FixedTimeEquals also returns false on a length mismatch, without leaking where the bytes
        // first differ.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static byte[] Derive(string secret, byte[] salt, int memoryKib, int iterations,
        int parallelism, int tagLength)
    {
        // The secret is encoded as UTF-8, so the same text must always reach Hash and Verify in
        // the same normalization form to match.
        using var argon2 = new Konscious.Security.Cryptography.Argon2id(System.Text.Encoding.UTF8.GetBytes(secret))
        {
            Salt = salt,
            MemorySize = memoryKib,
            Iterations = iterations,
            DegreeOfParallelism = parallelism
        };
        return argon2.GetBytes(tagLength);
    }

    /// <summary>Parse <c>$argon2id$v=19$m=..,t=..,p=..$salt$hash</c> with strict field validation.</summary>
    private static bool TryParse(string phc, out int m, out int t, out int p,
        out byte[] salt, out byte[] tag)
    {
        // The out values are set before any early return, so callers never see unassigned outputs
        // on failure.
        m = t = p = 0;
        salt = tag = [];
        var parts = phc.Split('$');
        // ["", "argon2id", "v=19", "m=..,t=..,p=..", "<salt-b64>", "<hash-b64>"]
        if (parts.Length != 6 || parts[0].Length != 0) return false;
        if (!string.Equals(parts[1], "argon2id", StringComparison.Ordinal)) return false;
        if (!string.Equals(parts[2], "v=19", StringComparison.Ordinal)) return false;

        // Later duplicates overwrite earlier ones, so "m=8,m=16" parses as m=16. A missing key
        // keeps 0 and is rejected by the bounds checks below.
        foreach (var kv in parts[3].Split(','))
        {
            var eq = kv.IndexOf('=');
            if (eq <= 0 || eq == kv.Length - 1) return false;
            var key = kv[..eq];
            // NumberStyles.None rejects signs, spaces and thousands separators, so only plain
            // digits are accepted. Values past int.MaxValue fail to parse.
            if (!int.TryParse(kv[(eq + 1)..], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var v)) return false;
            switch (key)
            {
                case "m": m = v; break;
                case "t": t = v; break;
                case "p": p = v; break;
                default: return false;
            }
        }
        // m=8 is the lowest accepted memory; the upper bound of 2,097,152 KiB keeps a stored
        // string from demanding more than 2 GiB.
        if (m < 8 || m > MaxMemoryKib) return false;
        if (t < 1 || t > MaxIterations) return false;
        if (p < 1 || p > MaxParallelism) return false;

        if (!TryB64(parts[4], out salt)) return false;
        if (!TryB64(parts[5], out tag)) return false;
        // Minimum lengths of 8 salt bytes and 12 tag bytes apply to stored strings only; Hash
        // itself writes 16 and 32.
        return salt.Length >= 8 && tag.Length >= 12;
    }

    private static string B64(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=');

    private static bool TryB64(string s, out byte[] bytes)
    {
        bytes = [];
        if (s.Length == 0) return false;
        // Re-pad to a multiple of 4 for Convert.FromBase64String (PHC is unpadded).
        string padded = (s.Length % 4) switch
        {
            0 => s,
            2 => s + "==",
            3 => s + "=",
            _ => null!, // s.Length % 4 == 1 is never valid base64
        };
        if (padded is null) return false;
        try { bytes = Convert.FromBase64String(padded); return true; }
        catch (FormatException) { return false; }
    }
}
