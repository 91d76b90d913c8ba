namespace Talroria.Edge.Domain;

/// <summary>Trading totals for one branch over the selected period and the one immediately before it.</summary>
public sealed record BranchFact(string Name, decimal Sales, decimal PriorSales, decimal GrossProfit);
