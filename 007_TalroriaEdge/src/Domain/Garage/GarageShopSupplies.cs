namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Shop consumables charge on an invoice. The mode and its amount or percentage are per-deployment
/// settings (under <see cref="SettingKey"/>); NONE, or a mode that is not one of these, charges nothing.
/// </summary>
public static class GarageShopSupplies
{
    /// <summary>
    /// These tokens are upper case; NormalizeMode maps input into this set before it reaches
    /// Charge.
    /// </summary>
    public const string None = "NONE";
    public const string Fixed = "FIXED";
    public const string PctLabour = "PCT_LABOUR";
    public const string PctInvoice = "PCT_INVOICE";
    public const string SettingKey = "garage.consumables";
    /// <summary>
    /// Upper bound for percentage modes; a pct above it charges nothing rather than being capped.
    /// </summary>
    public const decimal MaxPct = 100m;

    /// <summary>The whitelist's mode token (blank or unknown reject — nothing configured is not NONE).</summary>
    public static string? NormalizeMode(string? mode) =>
        mode?.Trim().ToUpperInvariant() is { } m && (m == None || m == Fixed || m == PctLabour || m == PctInvoice)
            ? m : null;

    /// <summary>
    /// The charge rounded to <paramref name="decimals"/> places. FIXED charges a positive amount; the
    /// percentage modes take a percentage above 0 and up to 100 of the labour net or the invoice net, when
    /// that base is positive. Anything else charges nothing.
    /// </summary>
    public static decimal Charge(string mode, decimal? amount, decimal? pct, decimal labourNet, decimal invoiceNet,
        int decimals) => mode switch
    {
        Fixed => amount is > 0m and var a ? MoneyMath.Round(a, decimals) : 0m,
        PctLabour or PctInvoice => pct is > 0m and <= MaxPct and var p
            && (mode == PctLabour ? labourNet : invoiceNet) is > 0m and var b
                ? MoneyMath.Round(b * p / 100m, decimals)
                : 0m,
        _ => 0m,
    };
}
