/*
 * Holds one immutable row of per-technician hour, job and line figures; only the skill, the two
 * percentages and the per-job average may be null.
 */
namespace Talroria.Contracts;

public sealed record TechnicianPerformanceRowDto(
    Guid TechnicianId,
    string Name,
    string? Skill,
    decimal SoldHours,
    decimal ClockedHours,
    decimal? EfficiencyPct,
    int JobsWorked,
    int JobsFinished,
    int LinesDone,
    decimal? AvgHoursPerJob,
    int Comebacks,
    decimal PresentHours,
    decimal WorkingHours,
    decimal IdleHours,
    decimal? WorkingPct);
