/*
 * Stores two optional heading colours. Normalized trims and lower-cases them, and Validate accepts
 * each one only when it is blank or a hash followed by six hex digits.
 */
namespace Talroria.Contracts;

/// <summary>
/// Operator-chosen printed-output branding colours: primary and accent,
/// each either blank or a #rrggbb hex colour.
/// </summary>
public record PrintBrandSettingsDto(string Primary = "", string Accent = "")
{
    public const string SettingKey = "print.brand";

    public PrintBrandSettingsDto Normalized() => this with
    {
        Primary = (Primary ?? "").Trim().ToLowerInvariant(),
        Accent = (Accent ?? "").Trim().ToLowerInvariant(),
    };

    /// <summary>
    /// Uri.IsHexDigit accepts both cases, so #0F4C4A also passes; short forms like #fff fail the
    /// length check.
    /// </summary>
    private static bool IsHex(string v) =>
        v.Length == 7 && v[0] == '#' && v[1..].All(Uri.IsHexDigit);

    public static string? Validate(PrintBrandSettingsDto s) =>
        s.Primary != "" && !IsHex(s.Primary)
            ? "primary must be a colour like #0f4c4a."
            : s.Accent != "" && !IsHex(s.Accent)
                ? "accent must be a colour like #b7791f."
                : null;
}
