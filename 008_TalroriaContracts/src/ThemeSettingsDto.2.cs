/*
 * Holds a user's theme preferences as a record with defaults and lists of accepted values for its
 * text settings. Normalized returns a copy with those settings trimmed and lowercased, hex colours
 * uppercased, and a missing shell replaced by the shell default.
 */
namespace Talroria.Contracts;

/// <summary>
/// User theme preferences.
/// </summary>
public record ThemeSettingsDto(
    string Version = "2",
    string Mode = "desktop",
    string Brand = "#FFFFFF",
    string Accent = "#2563EB",
    string AppBg = "#FFFFFF",
    string Surface = "#FFFFFF",
    string Border = "#E6E9EF",
    string GridHead = "#FAFAFA",
    string Density = "comfortable",
    string Radius = "garage-pro",
    string FontScale = "standard",
    string Language = "en",
    ThemeShellSettingsDto? Shell = null)
{
    public const string SettingKey = "ui.theme";
    /// <summary>
    /// Normalized does not consult these lists, so a value outside them passes through unchanged.
    /// </summary>
    public static readonly IReadOnlyList<string> Modes = new[] { "desktop", "custom" };
    public static readonly IReadOnlyList<string> Densities = new[] { "compact", "comfortable", "touch" };
    public static readonly IReadOnlyList<string> Radii = new[] { "desktop", "square", "soft", "admin-studio", "selmetix", "garage-pro" };
    public static readonly IReadOnlyList<string> FontScales = new[] { "standard", "large" };
    public static readonly IReadOnlyList<string> Languages = new[] { "en", "ar", "hi", "ur", "ml" };

    /// <summary>
    /// The constructor's Shell default is null, whereas Defaults fills in the shell default.
    /// </summary>
    public static ThemeSettingsDto Defaults { get; } = new(Shell: ThemeShellSettingsDto.Default);

    /// <summary>
    /// Version is always reset to "2", and a null text setting becomes an empty string rather than
    /// its default.
    /// </summary>
    public ThemeSettingsDto Normalized() => this with
    {
        Version = "2",
        Mode = (Mode ?? "").Trim().ToLowerInvariant(),
        Brand = NormalizeHex(Brand),
        Accent = NormalizeHex(Accent),
        AppBg = NormalizeHex(AppBg),
        Surface = NormalizeHex(Surface),
        Border = NormalizeHex(Border),
        GridHead = NormalizeHex(GridHead),
        Density = (Density ?? "").Trim().ToLowerInvariant(),
        Radius = (Radius ?? "").Trim().ToLowerInvariant(),
        FontScale = (FontScale ?? "").Trim().ToLowerInvariant(),
        Language = (Language ?? "").Trim().ToLowerInvariant(),
        Shell = (Shell ?? ThemeShellSettingsDto.Default).Normalized(),
    };

    private static string NormalizeHex(string? value)
    {
        var v = (value ?? "").Trim();
        // Only values starting with '#' are uppercased, so " #2563eb " becomes "#2563EB", while "
        // red " only loses its spaces.
        return v.StartsWith('#') ? v.ToUpperInvariant() : v;
    }
}
