namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Profit &amp; Loss of a single Garage Job.
/// </summary>
public sealed record JobPnl(
    decimal Revenue,
    decimal PartsCost,
    decimal OtherCost,
    decimal TotalCost,
    decimal Profit,
    decimal? MarginPct,
    bool IsLowMargin);
