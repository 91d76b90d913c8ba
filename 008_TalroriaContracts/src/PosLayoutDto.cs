/*
 * Describes the till screen layout. Normalized keeps the boolean flags and replaces each string
 * choice with the matching entry from its allowed list, or with that field's default, so the
 * stored values always come out in the lists' upper-case spelling.
 */
namespace Talroria.Contracts;

/// <summary>
/// Frontrunner-Bedienform (RMS-2465). Unbekannte Werte werden beim Normalisieren
/// auf den jeweiligen Default zurückgesetzt.
/// </summary>
public record PosLayoutDto(
    string Mode = "TILES",
    bool ShowImages = true,
    string TileSize = "M",
    bool ShowCategories = true,
    bool ShowExtras = true,
    string Density = "NORMAL",
    string CartSide = "RIGHT")
{
    public static readonly IReadOnlyList<string> Modes = new[] { "SCANNER", "TILES", "COMPACT" };
    public static readonly IReadOnlyList<string> TileSizes = new[] { "S", "M", "L" };
    public static readonly IReadOnlyList<string> Densities = new[] { "COMFORT", "NORMAL", "DENSE" };
    public static readonly IReadOnlyList<string> CartSides = new[] { "LEFT", "RIGHT" };

    /// <summary>
    /// Matches the constructor defaults and the fallbacks passed to Pick.
    /// </summary>
    public static PosLayoutDto Defaults { get; } = new("TILES", true, "M", true, true, "NORMAL", "RIGHT");

    public PosLayoutDto Normalized() => this with
    {
        Mode = Pick(Modes, Mode, "TILES"),
        TileSize = Pick(TileSizes, TileSize, "M"),
        Density = Pick(Densities, Density, "NORMAL"),
        CartSide = Pick(CartSides, CartSide, "RIGHT")
    };

    /// <summary>
    /// Trims and ignores case, then returns the list's own spelling: " tiles " gives "TILES", while
    /// "XL" or null gives the fallback.
    /// </summary>
    private static string Pick(IReadOnlyList<string> allowed, string? value, string fallback) =>
        allowed.FirstOrDefault(a => string.Equals(a, (value ?? "").Trim(),
            StringComparison.OrdinalIgnoreCase)) ?? fallback;
}
