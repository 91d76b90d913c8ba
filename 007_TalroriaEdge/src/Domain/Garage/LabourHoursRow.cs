namespace Talroria.Edge.Domain.Garage;

/// <summary>One row of the labour/hours report. Which of the optional columns are
/// filled depends on <c>View</c>.</summary>
public sealed record LabourHoursRow(
    string View,
    DateOnly? Day, Guid? TechnicianId, string TechnicianName,
    Guid? JobId, string JobNo, string Plate, string Bay,
    DateOnly? CompletedOn,
    decimal Clocked, decimal Planned, decimal Sold, decimal? Efficiency,
    decimal Present, decimal? Utilisation,
    int Jobs,
    decimal? Cost, string CostBasis, decimal? Revenue, decimal? RevenuePerHour);
