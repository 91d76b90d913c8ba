namespace Talroria.Contracts;

/// <summary>
/// The shape of the till: how items are found, how big the tiles are, how
/// dense the screen is and on which side the cart sits. Like
/// <see cref="DimensionRuleDto.Clean"/>, <see cref="Normalized"/> maps any
/// unknown value onto a known one.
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
    /// <summary>
    /// Normalized compares against these lists, so a value added here becomes accepted input.
    /// </summary>
    public static readonly IReadOnlyList<string> Modes = new[] { "SCANNER", "TILES", "COMPACT" };
    public static readonly IReadOnlyList<string> TileSizes = new[] { "S", "M", "L" };
    public static readonly IReadOnlyList<string> Densities = new[] { "COMFORT", "NORMAL", "DENSE" };
    public static readonly IReadOnlyList<string> CartSides = new[] { "LEFT", "RIGHT" };

    /// <summary>All fields at their default values.</summary>
    public static PosLayoutDto Defaults { get; } = new();

    /// <summary>
    /// Only the four string fields are checked; the bools pass through unchanged.
    /// </summary>
    public PosLayoutDto Normalized() => this with
    {
        Mode = Pick(Modes, Mode, "TILES"),
        TileSize = Pick(TileSizes, TileSize, "M"),
        Density = Pick(Densities, Density, "NORMAL"),
        CartSide = Pick(CartSides, CartSide, "RIGHT"),
    };

    /// <summary>
    /// Returns the canonical spelling from the allowed list, so " tiles " becomes "TILES"; null or
    /// unmatched input yields the fallback.
    /// </summary>
    private static string Pick(IReadOnlyList<string> allowed, string value, string fallback) =>
        allowed.FirstOrDefault(a => string.Equals(a, (value ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? fallback;
}
