/*
 * Immutable records for job labour costing: one input bundles labour lines, clocked time and
 * rates, and one result carries the cost split into clocked and estimated figures.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record LabourAssignee(Guid TechnicianId, decimal? PlannedHours);

public sealed record LabourLine(
    Guid LineKey,
    decimal Qty,
    string UomCode,
    decimal? StandardHours,
    IReadOnlyList<LabourAssignee> Assignees);

/// <summary>
/// LineKey is nullable, so clocked hours need not belong to a labour line.
/// </summary>
public sealed record LabourClockPart(Guid TechnicianId, Guid? LineKey, decimal Hours);

/// <summary>
/// Rates are nullable per technician, so a technician can be present with no rate.
/// </summary>
public sealed record JobLabourInput(
    IReadOnlyList<LabourLine> Lines,
    IReadOnlyList<LabourClockPart> Clocked,
    IReadOnlyDictionary<Guid, decimal?> TechnicianRates,
    decimal? StandardRate);

public sealed record JobLabourResult(
    decimal Cost,
    string Basis,
    string RowBasis,
    decimal ClockedHours,
    decimal ClockedCost,
    decimal EstimatedHours,
    decimal EstimatedCost,
    int TechniciansWithoutRate,
    int LinesWithoutCost);
