/*
 * Checks a typed tax number against its country's required shape, returning a message for the form
 * field or null when it passes. The value is trimmed, the country is trimmed and upper-cased, and
 * a missing country is checked as the UAE.
 */
using System.Text.RegularExpressions;

namespace Talroria.Edge.Domain;

/// <summary>
/// What a country's tax number has to look like before it is allowed to be saved.
///
/// UAE, Saudi Arabia, Bahrain and Oman number their certificates to fixed shapes. Any
/// other country only gets the characters a tax number is written with at all.
/// </summary>
public static class TaxIdRules
{
    /// <summary>
    /// Serves both the UAE and Bahrain; the anchors make any extra character, such as an inner
    /// space, fail.
    /// </summary>
    private static readonly Regex Digits15 = new(@"^[0-9]{15}$", RegexOptions.Compiled);
    private static readonly Regex Saudi    = new(@"^3[0-9]{14}$", RegexOptions.Compiled);
    /// <summary>
    /// IgnoreCase lets a lowercase om prefix pass too.
    /// </summary>
    private static readonly Regex Oman     = new(@"^OM[0-9]{10}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// One letter or digit first, then up to 39 allowed characters, so 1 to 40 in all; a leading
    /// space is already trimmed away.
    /// </summary>
    private static readonly Regex Loose    = new(@"^[A-Za-z0-9][A-Za-z0-9 ./\-]{0,39}$", RegexOptions.Compiled);

    /// <summary>
    /// Why the value is not acceptable, as a sentence fit to put under the field; null
    /// when it is fine. Blank is fine - the caller decides whether the number is
    /// required - so this only ever speaks to a number somebody has typed.
    /// </summary>
    public static string? Problem(string? country, string? value)
    {
        var v = value?.Trim();
        if (string.IsNullOrEmpty(v)) return null;

        return (country ?? "").Trim().ToUpperInvariant() switch
        {
            "" or "AE" => Digits15.IsMatch(v)  ? null : "A UAE TRN is exactly 15 digits.",
            "SA"       => Saudi.IsMatch(v)     ? null : "A Saudi VAT number is 15 digits and starts with 3.",
            "BH"       => Digits15.IsMatch(v)  ? null : "A Bahrain VAT account number is exactly 15 digits.",
            "OM"       => Oman.IsMatch(v)      ? null : "An Oman VATIN reads OM followed by 10 digits.",
            _          => Loose.IsMatch(v)     ? null : "The tax number may hold letters, digits, spaces, dots, slashes and dashes only (40 characters at most).",
        };
    }

    public static bool IsAcceptable(string? country, string? value) => Problem(country, value) is null;
}
