/*
 * Hashes a list of values into a short stable key, formatting numbers and dates with the invariant
 * culture so the same values give the same hash on any machine.
 */
using System.Security.Cryptography;
using System.Text;

namespace Talroria.Migrate;

/// <summary>Stable hashes for source dedup.</summary>
public static class Hashing
{
    public static string Hash(params object?[] parts)
    {
        var joined = string.Join("\u001F", parts.Select(p =>
            p is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : p?.ToString() ?? ""));
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        // Keeps the first 32 of SHA-256's 64 hex digits (16 bytes), lowercased.
        return Convert.ToHexString(bytes)[..32].ToLowerInvariant();
    }
}
