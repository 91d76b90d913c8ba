using System;
using Microsoft.AspNetCore.DataProtection;

namespace Talroria.Edge.Security;

/// <summary>
/// Reversible application-layer encryption (ASP.NET Core Data Protection) for a <c>company</c>'s integration
/// secrets, such as the label-cost cipher credentials.
///
/// <para><b>Format.</b> The stored bytes are the fixed ASCII prefix <c>"zdp1:"</c> followed by DP's own ciphertext.
/// The prefix is how we tell a value we sealed from any other bytes: a value without it is the legacy,
/// not-yet-sealed form and is read as-is.</para>
///
/// <para><b>Purpose scope.</b> <see cref="Purpose"/> has a dedicated <c>v1</c> suffix -- bump it to roll the keyspace.
/// DP binds each protector to its purpose AND to the company id, so a sealed value copied to another company
/// no longer decrypts at all.</para>
/// </summary>
internal static partial class ProtectedSecret
{
    internal const string Prefix = "zdp1:";

    private const string Purpose = "Talroria.LabelCostCipher.v1";

    internal static string Protect(IDataProtectionProvider provider, Guid companyId, string value)
    {
        // An empty value has nothing to hide and sealing it would make "no secret" indistinguishable from
        // "sealed empty string" -- keep both absent rather than gaining Prefix alone.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Idempotent: never seal twice (a save path re-persisting what it just read back must not double-seal --
        // double-sealing would leave Unprotect returning "zdp1:..." instead of the plain secret).
        if (value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return value;
        }

        return Prefix + Protector(provider, companyId).Protect(value);
    }

    /// <summary>
    /// Reverses <see cref="Protect"/>; a value carrying no prefix is the legacy / not-yet-sealed form and is
    /// returned as-is. Deliberately NOT Try*-style: a corrupt ciphertext throws rather than being degraded past.
    /// </summary>
    internal static string UnprotectOrLegacy(IDataProtectionProvider provider, Guid companyId, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        if (!value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return value;
        }

        return Protector(provider, companyId).Unprotect(value[Prefix.Length..]);
    }

    /// <summary>True when <paramref name="value"/> is one of our sealed values (vs. a legacy plaintext one).</summary>
    internal static bool IsProtected(string value) => value.StartsWith(Prefix, StringComparison.Ordinal);

    private static IDataProtector Protector(IDataProtectionProvider provider, Guid companyId) =>
        provider.CreateProtector(Purpose, companyId.ToString("N"));
}
