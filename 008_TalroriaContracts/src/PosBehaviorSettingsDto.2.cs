namespace Talroria.Contracts;

/// <summary>
/// POS register behaviour: what happens on payment (receipt printing), the
/// cash-tendered assists (quick-cash chips + cash rounding), and cash-drawer
/// control. Stored under the <see cref="SettingKey"/> key.
/// </summary>
public record PosBehaviorSettingsDto(
    bool AutoPrintReceipt = true,
    int ReceiptCopies = 1,
    List<decimal>? QuickCash = null,
    string DrawerTrigger = "CASH",
    string DrawerPrinterName = "",
    int DrawerPulsePin = 0,
    bool RoundCashTo25 = false,
    bool PromptCustomer = false)
{
    public const string SettingKey = "pos.behavior";
    /// <summary>
    /// Normalized clamps ReceiptCopies into 1..9, so 0 becomes 1 and 12 becomes 9.
    /// </summary>
    public const int MaxReceiptCopies = 9;
    /// <summary>
    /// The chip list keeps at most eight of the smallest distinct positive values, each rounded to
    /// 2dp first; 10.005 becomes 10.01.
    /// </summary>
    public const int MaxQuickCash = 8;
    public const int MaxDrawerPrinterName = 200;

    /// <summary>
    /// Allowed cash-drawer trigger values. Unknown values fall back to CASH.
    /// </summary>
    public static readonly IReadOnlyList<string> DrawerTriggers = new[] { "CASH", "DEMAND", "NEVER" };

    /// <summary>
    /// This list is always copied before use, so no record holds it. Empty or all non-positive
    /// input falls back to these four.
    /// </summary>
    private static readonly List<decimal> DefaultQuickCash = new() { 50m, 100m, 200m, 500m };

    public static PosBehaviorSettingsDto Defaults { get; } = new(
        QuickCash: new List<decimal>(DefaultQuickCash));

    /// <summary>Clamp/clean raw values into a safe, consistent shape.</summary>
    public PosBehaviorSettingsDto Normalized() => this with
    {
        ReceiptCopies = ReceiptCopies < 1 ? 1 : Math.Min(ReceiptCopies, MaxReceiptCopies),
        DrawerTrigger = DrawerTriggers.FirstOrDefault(t =>
            string.Equals(t, (DrawerTrigger ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "CASH",
        DrawerPrinterName = CleanPrinterName(DrawerPrinterName),
        DrawerPulsePin = DrawerPulsePin is 0 or 1 ? DrawerPulsePin : 0,
        QuickCash = CleanQuickCash(QuickCash),
    };

    // Positive, rounded to 2dp, de-duplicated, smallest first, max 8 chips.
    private static List<decimal> CleanQuickCash(List<decimal>? raw) =>
        (raw ?? new List<decimal>())
            .Where(v => v > 0)
            .Select(v => decimal.Round(v, 2, MidpointRounding.AwayFromZero))
            .Distinct()
            .OrderBy(v => v)
            .Take(MaxQuickCash)
            .ToList() is { Count: > 0 } list
            ? list
            : new List<decimal>(DefaultQuickCash);

    private static string CleanPrinterName(string? value)
    {
        // Trimming happens before the 200-character cut, so surrounding spaces never use up the
        // limit.
        var clean = (value ?? "").Trim();
        return clean.Length > MaxDrawerPrinterName
            ? clean[..MaxDrawerPrinterName]
            : clean;
    }
}
