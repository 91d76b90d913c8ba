namespace Talroria.Contracts;

/// <summary>
/// One job-cost row per category with its sold, cost and margin amounts.
/// </summary>
public record JobCostRowDto(
    string Category,
    decimal? SoldNet,
    decimal? CostNet,
    decimal? Margin,
    string CostBasis,
    decimal? Hours,
    decimal? ManualCost = null);
