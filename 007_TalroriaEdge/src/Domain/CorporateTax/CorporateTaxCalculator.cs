using System;
using System.Linq;

namespace Talroria.Edge.Domain.CorporateTax;

/// <summary>
/// Builds a <see cref="CorporateTaxComputation"/> from a basis and a rule. Deterministic: same
/// inputs, same output, every time. No database access, no clock, no environment.
/// </summary>
public static class CorporateTaxCalculator
{
    public static CorporateTaxComputation Compute(
        CorporateTaxBasis basis, CorporateTaxRule rule, int decimals)
    {
        ArgumentNullException.ThrowIfNull(basis);
        ArgumentNullException.ThrowIfNull(rule);
        decimal R(decimal v) => MoneyMath.Round(v, decimals);

        // Each adjustment is rounded before summing and the sum is rounded again, so totals match
        // the per-line figures shown on a report. With no adjustments of a kind the sum is zero.
        decimal addBack = R(basis.Adjustments.Where(a => a.Kind == CorporateTaxAdjustmentKind.AddBack).Sum(a => R(a.Amount)));
        decimal deduction = R(basis.Adjustments.Where(a => a.Kind == CorporateTaxAdjustmentKind.Deduction).Sum(a => R(a.Amount)));
        decimal revenue = R(basis.Revenue);
        decimal accountingProfit = R(basis.AccountingProfit);

        // Taxable income is floored at zero. A tax-adjusted loss is not carried forward by this
        // calculator and not reported as a negative tax figure.
        decimal taxableIncome = Math.Max(0m, R(accountingProfit + addBack - deduction));

        // The revenue test is inclusive and uses revenue, never taxable income: revenue exactly
        // equal to the cap still qualifies.
        bool revenueQualifies = revenue <= rule.SmallBusinessReliefRevenueCap;
        // A rule with no last period end places no period limit on relief; otherwise the period
        // end must fall on or before it.
        bool periodQualifies = rule.SmallBusinessReliefLastPeriodEnd is not { } last
            || basis.PeriodTo <= last;
        bool reliefAvailable = revenueQualifies && periodQualifies;

        // Order matters: an election not made reports NotElected even when relief would be
        // available, and the revenue failure is reported ahead of the period failure.
        CorporateTaxReliefOutcome outcome =
            !basis.ReliefElected ? CorporateTaxReliefOutcome.NotElected
            : !revenueQualifies ? CorporateTaxReliefOutcome.RevenueAboveCap
            : !periodQualifies ? CorporateTaxReliefOutcome.PeriodNotEligible
            : CorporateTaxReliefOutcome.Applied;

        // Relief, when applied, reduces the taxable income considered for the zero-rate band
        // below. It never produces a negative figure.
        decimal reliefReduces =
            outcome == CorporateTaxReliefOutcome.Applied ? taxableIncome : 0m;

        // Applied relief removes all of the taxable income, so afterRelief is zero in that case
        // and the tax is zero.
        decimal afterRelief = Math.Max(0m, R(taxableIncome - reliefReduces));

        // A free-zone basis gets no zero-rate band, so its whole figure after relief is taxed at
        // the standard rate.
        decimal zeroRateBandApplied = basis.FreeZone ? 0m : rule.ZeroRateBand;
        decimal taxableAfterBand = Math.Max(0m, R(afterRelief - zeroRateBandApplied));
        // Example with the default rule: taxable income 500,000, no relief, not free zone, leaves
        // 125,000 after the band; 125,000 × 0.09 = 11,250.
        decimal estimatedTax = R(taxableAfterBand * rule.StandardRate);

        return new CorporateTaxComputation(
            basis.PeriodFrom,
            basis.PeriodTo,
            revenue,
            accountingProfit,
            addBack,
            deduction,
            taxableIncome,
            basis.ReliefElected,
            reliefAvailable,
            outcome,
            reliefReduces,
            basis.FreeZone,
            afterRelief,
            zeroRateBandApplied,
            taxableAfterBand,
            rule.StandardRate,
            estimatedTax,
            rule);
    }

    /// <summary>
    /// A plain statement of the relief outcome suitable to print on a report. Makes it explicit
    /// that the revenue test is on Revenue, never on taxable income.
    /// </summary>
    public static string ReliefNote(CorporateTaxComputation c) =>
        ReliefNote(c.ReliefOutcome, c.Revenue, c.Rule.SmallBusinessReliefRevenueCap, c.Rule.SmallBusinessReliefLastPeriodEnd);

    public static string ReliefNote(CorporateTaxReliefOutcome outcome, decimal revenue, decimal revenueCap, DateOnly? lastPeriodEnd) =>
        outcome switch
        {
            CorporateTaxReliefOutcome.Applied =>
                $"Elected and available: revenue {revenue:N2} is at or below the {revenueCap:N2} revenue cap.",
            CorporateTaxReliefOutcome.RevenueAboveCap =>
                $"Elected but NOT available: revenue {revenue:N2} exceeds the {revenueCap:N2} revenue cap. "
                + "The test is on revenue, not taxable income.",
            CorporateTaxReliefOutcome.PeriodNotEligible =>
                $"Elected but NOT available: the relief is configured to end with tax periods ending on or before {lastPeriodEnd:yyyy-MM-dd}.",
            _ => "Not elected.",
        };

    /// <summary>Stable short codes, used in the database and anywhere a report needs a key.</summary>
    public static string OutcomeCode(CorporateTaxReliefOutcome outcome) => outcome switch
    {
        CorporateTaxReliefOutcome.Applied => "APPLIED",
        CorporateTaxReliefOutcome.RevenueAboveCap => "REVENUE_ABOVE_CAP",
        CorporateTaxReliefOutcome.PeriodNotEligible => "PERIOD_NOT_ELIGIBLE",
        _ => "NOT_ELECTED",
    };

    /// <summary>
    /// Reads codes case- and whitespace-insensitively. Null, empty or unknown codes map to
    /// NotElected, so an unrecognised stored value never reads back as relief applied.
    /// </summary>
    public static CorporateTaxReliefOutcome OutcomeFromCode(string? code) =>
        (code ?? "").Trim().ToUpperInvariant() switch
        {
            "APPLIED" => CorporateTaxReliefOutcome.Applied,
            "REVENUE_ABOVE_CAP" => CorporateTaxReliefOutcome.RevenueAboveCap,
            "PERIOD_NOT_ELIGIBLE" => CorporateTaxReliefOutcome.PeriodNotEligible,
            _ => CorporateTaxReliefOutcome.NotElected,
        };
}
