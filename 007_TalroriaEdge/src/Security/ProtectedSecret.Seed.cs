using Microsoft.AspNetCore.DataProtection;

namespace Talroria.Edge.Security;

internal static partial class ProtectedSecret
{
    /// <summary>Purpose of the per-user authenticator seeds, apart from the company secrets above.</summary>
    private const string SeedPurpose = "Talroria.TwoFactorSeed.v1";

    /// <summary>Seals a user's authenticator seed for user_two_factor.</summary>
    internal static string ProtectSeed(IDataProtectionProvider provider, Guid userId, string seed) =>
        Prefix + provider.CreateProtector(SeedPurpose, userId.ToString("N")).Protect(seed);

    /// <summary>The plain seed, or null when the value is missing or cannot be opened here (another key
    /// ring, another user, corrupted).</summary>
    internal static string? TryUnprotectSeed(IDataProtectionProvider provider, Guid userId, string? sealedSeed)
    {
        if (string.IsNullOrEmpty(sealedSeed) || !sealedSeed.StartsWith(Prefix, StringComparison.Ordinal))
            return null;
        try
        {
            return provider.CreateProtector(SeedPurpose, userId.ToString("N")).Unprotect(sealedSeed[Prefix.Length..]);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}
