/*
 * Carries a job's history totals: net sales, costs by category, margin and a partial-margin flag.
 */
namespace Talroria.Contracts;

public record FullHistoryTotalsDto(
    decimal? SoldNet,
    decimal? PartsCost,
    decimal? LabourCost,
    string? LabourBasis,
    decimal? ConsumablesCost,
    decimal? OutsourcedCost,
    decimal? OtherCost,
    decimal? Margin,
    bool MarginPartial);
