using System;
using System.Collections.Generic;

namespace Talroria.Edge.Domain;

/// <summary>
/// Pure calculations for product bundles. Each component's stock effect is the line quantity
/// multiplied by the component's quantity and factor.
/// </summary>
public static class BundleMath
{
    /// <summary>One component's consumption for a bundle line, rounded to 4 decimals.</summary>
    public static decimal PartBaseQty(decimal partQty, decimal partFactor, decimal lineBaseQty)
        => MoneyMath.Round4(partQty * partFactor * lineBaseQty);

    /// <summary>
    /// How many bundle units the components allow, given each component's (quantity per bundle,
    /// factor per component unit, available base quantity). Components without a positive
    /// consumption are skipped; when none is left the result is 0.
    /// </summary>
    public static decimal Buildable(IEnumerable<(decimal qty, decimal factor, decimal avail)> parts)
    {
        decimal? best = null;
        foreach (var (qty, factor, avail) in parts)
        {
            var per = qty * factor;
            if (per <= 0)
                continue;
            // Negative stock counts as none, so the result is never below zero; e.g. avail 7, qty
            // 2, factor 1 gives 3 bundles.
            var can = Math.Floor(Math.Max(0m, avail) / per);
            // The scarcest component limits the bundle count, hence the minimum across parts.
            best = best == null ? can : Math.Min(best.Value, can);
        }
        // Null here means no part consumed anything, which is reported as zero buildable rather
        // than unlimited.
        return best ?? 0;
    }
}
