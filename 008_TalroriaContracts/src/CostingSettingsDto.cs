namespace Talroria.Contracts;

/// <summary>
/// Pengaturan costing persediaan, disimpan dengan key <see cref="SettingKey"/>:
/// metode biaya (<see cref="CostMethods"/>), waktu pembukuan COGS
/// (<see cref="CogsTimings"/>) dan kebijakan stok minus (<see cref="StockPolicies"/>).
/// <see cref="EffectiveDate"/> default kosong.
/// </summary>
public record CostingSettingsDto(
    string DefaultCostMethod = "MAVG",
    string CogsTiming = "INVOICE",
    bool AllowNegativeStock = false,
    DateOnly? EffectiveDate = null,
    string NegativeStockPolicy = "",
    ProvisionalCostSettingsDto? ProvisionalCost = null)
{
    /// <summary>
    /// These values are upper-case so they match what Normalized produces.
    /// </summary>
    public static readonly IReadOnlyList<string> CostMethods = ["MAVG", "WAVG", "FIFO", "LIFO"];
    public static readonly IReadOnlyList<string> CogsTimings = ["INVOICE", "DELIVERY"];
    public static readonly IReadOnlyList<string> StockPolicies = ["BLOCK", "WARN", "IGNORE"];

    /// <summary>
    /// With an empty policy and AllowNegativeStock false, ResolveStockPolicy returns "WARN".
    /// </summary>
    public static CostingSettingsDto Defaults { get; } = new();

    public const string SettingKey = "inventory.costing";

    /// <summary>
    /// Resolve final stock-policy dari record persisted. Kosong bermakna
    /// "fall back ke efek lama <see cref="AllowNegativeStock"/>", bukan netral.
    /// </summary>
    public string ResolveStockPolicy()
    {
        // Null and whitespace-only values take the fallback too.
        if (string.IsNullOrWhiteSpace(NegativeStockPolicy))
        {
            // The fallback never yields "BLOCK"; false maps to "WARN".
            return AllowNegativeStock ? "IGNORE" : "WARN";
        }

        // For example, " warn " becomes "WARN".
        return NegativeStockPolicy.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// A null string becomes "", not the constructor default. For example, a null DefaultCostMethod
    /// ends up "" rather than "MAVG".
    /// </summary>
    public CostingSettingsDto Normalized() => this with
    {
        DefaultCostMethod = (DefaultCostMethod ?? "").Trim().ToUpperInvariant(),
        CogsTiming = (CogsTiming ?? "").Trim().ToUpperInvariant(),
        NegativeStockPolicy = (NegativeStockPolicy ?? "").Trim().ToUpperInvariant(),
    };
}
