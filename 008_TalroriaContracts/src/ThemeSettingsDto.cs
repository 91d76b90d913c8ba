/*
 * Holds an admin-editable UI theme as an immutable record whose constructor parameters supply the
 * out-of-box values, so any key missing on read falls back to them. Static lists give the allowed
 * lower-case values for each enum-like setting, and TokenNameOk and TokenValueOk check per-token
 * override names and values. Normalized returns a copy with canonical casing, the version forced
 * to "2" and an absent shell replaced by the default shell. It does not check values against the
 * lists or call the token checks, so validation is a separate step from canonicalizing.
 */
using System.Text.RegularExpressions;

namespace Talroria.Contracts;

/// <summary>
/// The admin-configurable engine theme — `ui.theme`, persisted as this
/// record serialized in `setting.value` (JSONB, camelCase). Missing keys default on read, so a
/// v1 document still deserializes and is upgraded to v2 on the next save. Every value here is
/// pure data injected as CSS custom properties at the boundary — no script, no pack mutation.
/// </summary>
public record ThemeSettingsDto(
    string Version = "2", string Mode = "desktop", string Brand = "#FFFFFF", string Accent = "#2563EB",
    string AppBg = "#FFFFFF", string Surface = "#FFFFFF", string Border = "#E6E9EF", string GridHead = "#FAFAFA",
    string Density = "comfortable", string Radius = "garage-pro", string FontScale = "standard", string Language = "en",
    ThemeShellSettingsDto? Shell = null, IReadOnlyDictionary<string, string>? Tokens = null)
{
    // ─── canonical value sets ───

    public static readonly IReadOnlyList<string> Modes = ["desktop", "custom"];
    /// <summary>
    /// Every entry is lower-case, the same form Normalized produces, so a membership check only
    /// matches reliably on a normalized record.
    /// </summary>
    public static readonly IReadOnlyList<string> Densities = ["compact", "comfortable", "touch"];
    public static readonly IReadOnlyList<string> Radii = ["desktop", "square", "soft",
        "admin-studio", "selmetix", "garage-pro"];
    public static readonly IReadOnlyList<string> FontScales = ["standard", "large"];
    public static readonly IReadOnlyList<string> Languages = ["en", "ar", "hi", "ur", "ml"];

    /// <summary>The setting_id under which this document is stored.</summary>
    public const string SettingKey = "ui.theme";

    /// <summary>Admin.UpdateDisplay contract bound: at most 220 tokens per save.</summary>
    public const int MaxTokens = 220;

    // ─── token key/value contract ───

    /// <summary>Token names are `--`-prefixed kebab-case, 50 chars max.</summary>
    public static bool TokenNameOk(string name) =>
        Regex.IsMatch(name, @"^--[a-z][a-z0-9-]{1,47}$");

    /// <summary>Token values: a bounded allowlist of CSS chars — no
    /// `url(`, no `expression`, no `import`, no semicolon/brace/backslash that could escape the
    /// declaration.</summary>
    public static bool TokenValueOk(string value)
    {
        // The value is dereferenced directly and so must be non-null; lengths 1 to 200 pass, so an
        // empty string or a 201-character value fails before the pattern runs.
        if (value.Length == 0 || value.Length > 200) return false;
        // The allowlist accepts letters, digits, space and the characters # % . , ( ) / ' " _ + *
        // : -, so "rgba(0, 0, 0, .5)" passes while "red;" or anything with a brace, backslash or
        // angle bracket fails here.
        if (!Regex.IsMatch(value, @"^[A-Za-z0-9#%.,()/ '""_+*:-]+$")) return false;
        // Letters and parentheses pass the pattern, so these case-insensitive substring checks are
        // still needed: "URL(x)" fails here, and so does any value holding one of these words
        // inside a longer word, such as "important".
        return !value.Contains("url(", StringComparison.OrdinalIgnoreCase)
            && !value.Contains("expression", StringComparison.OrdinalIgnoreCase)
            && !value.Contains("import", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The service-side normalization shared by every write surface:
    /// lower-case the enums, uppercase hex colours, default an absent shell, and trim
    /// the token overrides.</summary>
    public ThemeSettingsDto Normalized()
    {
        // Null enum strings become empty strings, not defaults, so a null Density ends up as "".
        // Tokens stays null when null, entries with a null key or value are dropped, and keys are
        // trimmed and lower-cased. Keys that collide after this, such as " --Gap" and "--gap",
        // keep the value of the last colliding entry.
        return this with
        {
            Version = "2", // direct POSTs may upgrade the shape, never downgrade it
            Mode = (Mode ?? "").Trim().ToLowerInvariant(),
            Brand = NormalizeHex(Brand), Accent = NormalizeHex(Accent), AppBg = NormalizeHex(AppBg), Surface = NormalizeHex(Surface),
            Border = NormalizeHex(Border), GridHead = NormalizeHex(GridHead),
            Density = (Density ?? "").Trim().ToLowerInvariant(),
            Radius = (Radius ?? "").Trim().ToLowerInvariant(),
            FontScale = (FontScale ?? "").Trim().ToLowerInvariant(),
            Language = (Language ?? "").Trim().ToLowerInvariant(),
            Shell = (Shell ?? ThemeShellSettingsDto.Default).Normalized(),
            Tokens = Tokens?
                .Where(kv => kv.Key is not null && kv.Value is not null)
                .GroupBy(kv => kv.Key.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.Last().Value.Trim()),
        };
    }

    /// <summary>
    /// Only values starting with '#' are upper-cased after trimming: " #2563eb " becomes "#2563EB",
    /// "red" stays "red", and null becomes "".
    /// </summary>
    private static string NormalizeHex(string value)
    {
        var s = (value ?? "").Trim();
        return s.StartsWith('#') ? s.ToUpperInvariant() : s;
    }

    /// <summary>Out-of-box defaults = settings.html:298-310.</summary>
    public static ThemeSettingsDto Defaults { get; } = new()
    {
        Version = "2",
        Mode = "desktop",
        Brand = "#FFFFFF",
        Accent = "#2563EB",
        AppBg = "#FFFFFF",
        Surface = "#FFFFFF",
        Border = "#E6E9EF",
        GridHead = "#FAFAFA",
        Density = "comfortable",
        Radius = "garage-pro",
        FontScale = "standard",
        Language = "en",
        Shell = ThemeShellSettingsDto.Default,
        Tokens = null,
    };

    /// <summary>shell: `desktop` or `custom`.</summary>
    public string Mode { get; init; } = Mode;

    /// <summary>
    /// Brand color — used for app title, sidebar active-row text/border, active-button fallback.
    /// </summary>
    public string Brand { get; init; } = Brand;

    /// <summary>
    /// Accent color — primary button background; input focus border/shadow.
    /// </summary>
    public string Accent { get; init; } = Accent;

    /// <summary>
    /// App background — behind main/form body and dialog overlay tint.
    /// </summary>
    public string AppBg { get; init; } = AppBg;

    /// <summary>
    /// Surface — navbar/sidebar/login-card/popup/input background, table row color.
    /// </summary>
    public string Surface { get; init; } = Surface;

    /// <summary>
    /// Border — all borders, table gridlines, separators, picker borders.
    /// </summary>
    public string Border { get; init; } = Border;

    /// <summary>
    /// GridHeader — table header row and non-shrinkable/attachment cell background.
    /// </summary>
    public string GridHead { get; init; } = GridHead;

    /// <summary>density: `compact` / `comfortable` / `touch`.</summary>
    public string Density { get; init; } = Density;

    /// <summary>radius: `desktop` / `square` / `soft` / `admin-studio` / `selmetix` / `garage-pro`.</summary>
    public string Radius { get; init; } = Radius;

    /// <summary>fontScale: `standard` / `large`. (v2 addition.)</summary>
    public string FontScale { get; init; } = FontScale;

    /// <summary>language: `en` / `ar` / `hi` / `ur` / `ml` — the base UI language
    /// (RTL for Arabic/Urdu).</summary>
    public string Language { get; init; } = Language;

    /// <summary>The shell rendered from DisplaySettings.Layout.</summary>
    public ThemeShellSettingsDto? Shell { get; init; } = Shell;

    /// <summary>
    /// Per-token overrides — an extension point for the engine's full token set; the design
    /// surface sets only what it touches. The renderer injects these AFTER the preset block, so
    /// they win. <b>`null` is load-bearing</b>: a fresh document stores the null explicitly
    /// rather than omitting the key.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Tokens { get; init; } = Tokens;
}
