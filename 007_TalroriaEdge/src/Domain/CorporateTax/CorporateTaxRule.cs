using System;

namespace Talroria.Edge.Domain.CorporateTax;

/// <summary>
/// Rates and thresholds applied to the taxable basis, versioned by the period they apply to so
/// a filing is reproducible after the rate changes. Effective dates are inclusive.
/// </summary>
public sealed record CorporateTaxRule(
    Guid? Id,
    DateOnly EffectiveFrom,
    DateOnly? EffectiveTo,
    decimal ZeroRateBand,
    decimal StandardRate,
    decimal SmallBusinessReliefRevenueCap,
    DateOnly? SmallBusinessReliefLastPeriodEnd,
    string Source)
{
    /// <summary>
    /// A fallback rule covering every period from 1900 onwards, with no end date.
    /// </summary>
    public static readonly CorporateTaxRule Default = new(
        null,
        new DateOnly(1900, 1, 1),
        null,
        375_000m,  // zero-rate band
        0.09m,     // standard rate
        3_000_000m, // Small Business Relief revenue cap
        null,
        "Standard UAE rule: 0% up to AED 375,000, 9% above it, Small Business Relief up to AED 3,000,000 of revenue. Confirm with your accountant before filing.");

    /// <summary>
    /// Both ends are inclusive and a null end date leaves the rule open-ended. The test is on the
    /// period end date only, not the period start.
    /// </summary>
    public bool Covers(DateOnly periodEnd) =>
        periodEnd >= EffectiveFrom && (EffectiveTo is null || periodEnd <= EffectiveTo);
}
