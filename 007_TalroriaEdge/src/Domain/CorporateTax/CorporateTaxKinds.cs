namespace Talroria.Edge.Domain.CorporateTax;

/// <summary>Whether an adjustment adds to or deducts from accounting profit.</summary>
public enum CorporateTaxAdjustmentKind { AddBack, Deduction }

/// <summary>How the small-business relief election came out.</summary>
public enum CorporateTaxReliefOutcome { NotElected, Applied, RevenueAboveCap, PeriodNotEligible }
