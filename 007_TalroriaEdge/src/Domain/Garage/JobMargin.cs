namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The margin of a Job — the same P&amp;L plus Labour.
/// </summary>
public sealed record JobMargin(
    decimal Revenue,
    decimal PartsCost,
    decimal OtherCost,
    decimal LabourCost,
    decimal TotalCost,
    decimal Profit,
    decimal? MarginPct,
    bool IsLowMargin,
    string Basis);
