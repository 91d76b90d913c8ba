/*
 * Holds one report row's counts, hours and money as an immutable record; the four properties at
 * the end return existing positional values under second names.
 */
namespace Talroria.Edge.Domain.Garage;

/// <summary>One row of the services / makes / technicians report that GarageServices.Build returns.</summary>
public sealed record ServiceGroup(
    string Key,
    string Label,
    Guid? ItemId,
    string? ItemCode,
    int Lines,
    decimal Qty,
    int Jobs,
    decimal SoldHours,
    decimal QuotedHours,
    decimal Clocked,
    decimal? Efficiency,
    decimal? Revenue,
    decimal? AveragePrice)
{
    /// <summary>
    /// StandardHours returns QuotedHours, not SoldHours.
    /// </summary>
    public decimal StandardHours => QuotedHours;
    public decimal ClockedHours => Clocked;
    public decimal? EfficiencyPct => Efficiency;
    public decimal? AvgPrice => AveragePrice;
}
