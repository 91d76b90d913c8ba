/*
 * Declares immutable records with value equality for dashboard figures: job counts, per-technician
 * sold and clocked hours with efficiency, and their totals, alongside optional From and To
 * strings.
 */
namespace Talroria.Contracts;

public sealed record DashboardReleasedDto(
    int Jobs,
    decimal? Total);

public sealed record DashboardProductivityDto(
    IReadOnlyList<DashboardTechnicianDto> Rows,
    decimal TotalSoldHours,
    decimal TotalClockedHours,
    decimal? TotalEfficiencyPct,
    int TotalJobs,
    string? From,
    string? To);

public sealed record DashboardTechnicianDto(
    Guid TechnicianId,
    string Name,
    string? Skill,
    string Presence,
    decimal SoldHours,
    decimal ClockedHours,
    decimal? EfficiencyPct,
    int Jobs);

/// <summary>
/// Unlike DashboardTechnicianDto, TechnicianId may be null here, and IsUnassigned is carried as a
/// separate flag.
/// </summary>
public sealed record ProductivityRowDto(
    Guid? TechnicianId,
    string Name,
    string? Skill,
    string Presence,
    decimal SoldHours,
    decimal ClockedHours,
    decimal? EfficiencyPct,
    int Jobs,
    bool IsUnassigned);
