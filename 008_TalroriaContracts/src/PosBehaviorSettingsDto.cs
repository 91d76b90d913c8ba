/*
 * Holds how a till behaves after a sale: whether and how often a receipt prints, when the cash
 * drawer opens and on which printer and pin, the quick-cash amounts, and tile settings, with a
 * nested screen layout. Normalized returns a copy in which every value is clamped or reset to an
 * allowed one, and it also normalizes the nested layout. Defaults gives a complete baseline.
 */
namespace Talroria.Contracts;

/// <summary>
/// Frontrunner POS Behavior-Settings. Steuert, was nach dem Verbuchen /
/// Abschluss eines Sales passieren soll: ob eine Quittung gedruckt wird und wie oft,
/// und ob je nach Zahlungsart die Schublade über einen externen ESC/POS-Drucker geöffnet
/// wird. Pro Terminal anders möglich — Drucker-Name und Schublade-Pin sind pro Gerät
/// verschieden.
/// </summary>
/// <param name="Layout">Bedienform-Layout.</param>
public record PosBehaviorSettingsDto(
    bool AutoPrintReceipt = true,
    int ReceiptCopies = 1,
    List<decimal>? QuickCash = null,
    string DrawerTrigger = "CASH",
    string DrawerPrinterName = "",
    int DrawerPulsePin = 0,
    bool RoundCashTo25 = false,
    bool PromptCustomer = false,
    string TileLayout = "GRID",
    string TileSource = "GROUP",
    PosLayoutDto? Layout = null)
{
    public const string SettingKey = "pos.behavior";

    /// <summary>Erlaubte Auslöser für die automatische Kassenschublade; Default 'CASH' entspricht dem bisherigen Verhalten.</summary>
    public static readonly IReadOnlyList<string> DrawerTriggers = new[] { "CASH", "DEMAND", "NEVER" };
    /// <summary>
    /// Normalized matches TileLayout against these after trimming and ignoring case, so " search "
    /// becomes "SEARCH" and an unknown value becomes "GRID".
    /// </summary>
    public static readonly IReadOnlyList<string> TileLayouts = new[] { "GRID", "SEARCH" };
    /// <summary>
    /// Matched the same way; an unknown TileSource falls back to "GROUP".
    /// </summary>
    public static readonly IReadOnlyList<string> TileSources = new[] { "GROUP", "CATEGORY" };

    /// <summary>
    /// Only ever copied into new lists, so changing a returned QuickCash list never alters this
    /// fallback.
    /// </summary>
    private static readonly List<decimal> DefaultQuickCash = new() { 50m, 100m, 200m, 500m };
    /// <summary>
    /// Unlike the constructor defaults, this sets QuickCash and Layout, so nothing in it is null.
    /// </summary>
    public static PosBehaviorSettingsDto Defaults { get; } = new(
        AutoPrintReceipt: true, ReceiptCopies: 1, QuickCash: new List<decimal>(DefaultQuickCash),
        DrawerTrigger: "CASH", DrawerPrinterName: "", DrawerPulsePin: 0,
        RoundCashTo25: false, PromptCustomer: false, TileLayout: "GRID", TileSource: "GROUP",
        Layout: PosLayoutDto.Defaults);

    /// <summary>
    /// Normalized raises copies below 1 to 1 and caps them here, e.g. 0 becomes 1 and 12 becomes 9.
    /// </summary>
    public const int MaxReceiptCopies = 9;
    /// <summary>
    /// The cap is applied after the amounts are sorted ascending, so the smallest amounts are kept.
    /// </summary>
    public const int MaxQuickCash = 8;
    /// <summary>
    /// Printer names are trimmed first and then cut to this length.
    /// </summary>
    public const int MaxDrawerPrinterName = 200;

    /// <summary>
    /// Werte klammern / korrigieren.
    /// </summary>
    public PosBehaviorSettingsDto Normalized() =>
        this with
        {
            ReceiptCopies = ReceiptCopies < 1 ? 1 : Math.Min(ReceiptCopies, MaxReceiptCopies),
            DrawerTrigger = DrawerTriggers.FirstOrDefault(t =>
                                string.Equals(t, (DrawerTrigger ?? "").Trim(),
                                    StringComparison.OrdinalIgnoreCase)) ?? "CASH",
            DrawerPrinterName = CleanPrinterName(DrawerPrinterName),
            DrawerPulsePin = DrawerPulsePin is 0 or 1 ? DrawerPulsePin : 0,
            TileLayout = TileLayouts.FirstOrDefault(t =>
                                string.Equals(t, (TileLayout ?? "").Trim(),
                                    StringComparison.OrdinalIgnoreCase)) ?? "GRID",
            TileSource = TileSources.FirstOrDefault(t =>
                                string.Equals(t, (TileSource ?? "").Trim(),
                                    StringComparison.OrdinalIgnoreCase)) ?? "GROUP",
            QuickCash = CleanQuickCash(QuickCash),
            Layout = (Layout ?? PosLayoutDto.Defaults).Normalized()
        };

    /// <summary>
    /// Example: [100, -5, 49.995, 50] drops -5, rounds 49.995 away from zero to 50.00, merges it
    /// with 50 because decimal equality ignores scale, and sorts to [50, 100]; a null list, or one
    /// with no positive amount, yields a fresh copy of the defaults.
    /// </summary>
    private static List<decimal> CleanQuickCash(List<decimal>? raw) =>
        (raw ?? new List<decimal>())
            .Where(v => v > 0)
            .Select(v => decimal.Round(v, 2, MidpointRounding.AwayFromZero))
            .Distinct()
            .OrderBy(v => v)
            .Take(MaxQuickCash)
            .ToList() is { Count: > 0 } values ? values : new List<decimal>(DefaultQuickCash);

    /// <summary>
    /// A null name becomes an empty string, so the result is never null.
    /// </summary>
    private static string CleanPrinterName(string? value)
    {
        var v = (value ?? "").Trim();
        return v.Length > MaxDrawerPrinterName ? v[..MaxDrawerPrinterName] : v;
    }
}
