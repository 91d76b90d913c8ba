using Microsoft.Extensions.Configuration;

namespace Talroria.Edge.Licensing;

/// <summary>
/// The public keys a .zlic is verified against: a configured override first (for issuer key
/// rotation), then the built-in key.
/// </summary>
public static class LicenseTrust
{
    public const string BuiltInPublicKey = "tPxc6VTthbObapTwgLzUK47/9gEbEsCMhUgmF3lSsDs=";

    /// <summary>
    /// Lazily yields at most two keys, configured first; the built-in key is skipped when the
    /// configured value equals it, so the same key is never tried twice.
    /// </summary>
    public static IEnumerable<string> CandidateKeys(IConfiguration configuration)
    {
        var configured = configuration["Talroria:License:PublicKey"];
        if (!string.IsNullOrWhiteSpace(configured))
            yield return configured.Trim();

        if (!string.Equals(configured?.Trim(), BuiltInPublicKey, StringComparison.Ordinal))
            yield return BuiltInPublicKey;
    }

    /// <summary>
    /// The single key used when loading the licence at startup: the configured key when an
    /// override is set, else the built-in one.
    /// </summary>
    public static string BootKey(IConfiguration configuration)
    {
        // Unlike CandidateKeys this returns one key only: once an override is set, the built-in
        // key is not used at boot.
        var configured = configuration["Talroria:License:PublicKey"];
        return !string.IsNullOrWhiteSpace(configured) ? configured.Trim() : BuiltInPublicKey;
    }
}
