/*
 * Checks a sale line against per-item limits and returns a user-facing message when one is broken,
 * or null when the line is within them. PriceBreach converts the line rate to a net price per base
 * unit with NetBasePrice. It then tests the minimum selling price first and the minimum margin
 * from MarginPct second, so only the first breach found is reported.
 */
namespace Talroria.Edge.Domain;

public static class ItemLimits
{
    public static string? DiscountBreach(string item, decimal? maxDiscountPct, decimal discPct)
        => maxDiscountPct is { } max && discPct > max
            ? $"{item}: a discount of {discPct:0.####}% is above this item's maximum of {max:0.####}%. Giving more needs the 'Discount above own limit' permission (a manager's approval)."
            : null;

    /// <summary>
    /// Example: rate 120, 10% discount, factor 3 and fxRate 0 give 120 × 0.9 / 3 × 1 = 36, since a
    /// non-positive fxRate counts as 1; a non-positive factor returns 0 instead of dividing.
    /// </summary>
    public static decimal NetBasePrice(decimal rate, decimal discPct, decimal factor, decimal fxRate)
        => factor <= 0 ? 0
            : rate * (1 - discPct / 100m) / factor * (fxRate <= 0 ? 1m : fxRate);

    /// <summary>
    /// A non-positive cost gives no margin (null), and a non-positive price counts as -100%; price
    /// 36 with cost 27 gives (36 − 27) / 36 × 100 = 25.
    /// </summary>
    public static decimal? MarginPct(decimal netBasePrice, decimal costBase)
        => costBase <= 0 ? null
            : netBasePrice <= 0 ? -100m
            : (netBasePrice - costBase) / netBasePrice * 100m;
    public static string? PriceBreach(string item, decimal rate, decimal discPct, decimal factor,
        decimal fxRate, decimal costBase, decimal? minMarginPct, decimal? minSellingPrice)
    {
        var net = NetBasePrice(rate, discPct, factor, fxRate);
        if (minSellingPrice is { } floor && net < floor)
            return $"{item}: selling at {net:0.####} per base unit is below this item's " +
                   $"minimum selling price of {floor:0.####}. Selling lower needs the " +
                   $"'Override price' permission (a manager's approval).";
        if (minMarginPct is { } marginFloor && MarginPct(net, costBase) is { } margin && margin < marginFloor)
            return $"{item}: the profit margin {margin:0.##}% is below this item's minimum " +
                   $"margin of {marginFloor:0.##}% (cost {costBase:0.####}, selling {net:0.####} " +
                   $"per base unit). Selling lower needs the 'Override price' permission (a manager's approval).";
        return null;
    }
}
