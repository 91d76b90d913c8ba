using System;
using System.Collections.Generic;

namespace Talroria.Edge.Domain.CorporateTax;

/// <summary>A named add-back or deduction applied to accounting profit to reach taxable income.</summary>
public sealed record CorporateTaxAdjustment(
    string Code,                 // short stable identifier
    string Description,          // the named adjustment
    CorporateTaxAdjustmentKind Kind,
    decimal Amount);

/// <summary>Computation basis submitted for corporate tax on a fiscal period.</summary>
public sealed record CorporateTaxBasis(
    DateOnly PeriodFrom,
    DateOnly PeriodTo,
    decimal Revenue,
    decimal AccountingProfit,
    IReadOnlyList<CorporateTaxAdjustment> Adjustments,
    bool ReliefElected,
    bool FreeZone);

/// <summary>The corporate tax computation for a fiscal period.</summary>
public sealed record CorporateTaxComputation(
    DateOnly PeriodFrom,
    DateOnly PeriodTo,
    decimal Revenue,
    decimal AccountingProfit,    // Profit / (loss) per the financial statements
    decimal AddBacks,
    decimal Deductions,
    decimal TaxableBeforeRelief,
    bool ReliefElected,
    bool ReliefEligible,
    CorporateTaxReliefOutcome ReliefOutcome,
    decimal ReliefApplied,
    bool FreeZone,
    decimal TaxableIncome,
    decimal ZeroRateBandUsed,
    decimal TaxableAtRate,
    decimal StandardRate,
    decimal TaxPayable,
    CorporateTaxRule? Rule);
