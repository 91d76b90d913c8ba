namespace Talroria.Contracts;

/// <summary>
/// One technician's production for the Garage Control daily performance league: worked
/// (clocked) hours and sold labour hours over the period, the <c>SoldHours / ClockedHours</c>
/// efficiency (0–100; <c>null</c> when she has no clocked hours), how many closed jobs she touched
/// and how many of those were comebacks. Carries identifiers and numbers only — no
/// confidential fields.
/// </summary>
/// <param name="TechnicianId">The technician row id.</param>
/// <param name="Name">Best-effort technician name (<c>"—"</c> when unknown).</param>
public sealed record LeagueTechnicianDto(
    Guid TechnicianId,
    string Name,
    decimal ClockedHours,
    decimal SoldHours,
    decimal? EfficiencyPct,
    int Jobs,
    int Comebacks);

/// <summary>
/// One reception advisor's production for the Garage Control daily performance league:
/// estimates they wrote over the period, how many were approved (and the approval rate, <c>0–100</c>
/// — <c>null</c> with no estimates), and the average sold value per approved job.
/// Carries identifiers and numbers only — no confidential fields.
/// </summary>
/// <param name="AdvisorId">The advisor (reception) row id (<c>null</c> when none could be identified).</param>
/// <param name="Name">Best-effort advisor name (<c>"—"</c> when unknown).</param>
/// <param name="Estimates">How many estimates this advisor wrote in the period.</param>
/// <param name="ApprovalRatePct">Approved estimates as a percentage of all of them (<c>null</c> with none).</param>
/// <param name="AvgJobValue">Average sold value of an approved estimate (<c>null</c> when none was approved).</param>
public sealed record LeagueAdvisorDto(
    Guid? AdvisorId,
    string Name,
    int Estimates,
    decimal? ApprovalRatePct,
    decimal? AvgJobValue,
    int Jobs);

/// <summary>
/// One service bay's load for the Garage Control daily performance league: technician-hours
/// reported as occupying the bay, its open hours, a utilisation percentage (<c>null</c> when it
/// cannot be computed), and how many closed jobs were handled there. Carries identifiers and
/// numbers only — no confidential fields.
/// </summary>
public sealed record LeagueBayDto(
    string Bay,
    decimal OccupiedHours,
    decimal OpenHours,
    decimal? UtilisationPct,
    int Jobs);

/// <summary>
/// One assessment finding: a stable code, its severity and impact, with the title, evidence and
/// recommended action in both English and Arabic, plus the report it belongs to.
/// </summary>
/// <param name="Code">Our own stable finding code, e.g. <c>GAR-002</c>.</param>
/// <param name="Severity">How serious the finding is.</param>
/// <param name="Impact">Business impact on a 0–100 scale, highest first.</param>
public sealed record AssessmentFindingDto(
    string Code,
    string Severity,
    int Impact,
    string TitleEn,
    string TitleAr,
    string EvidenceEn,
    string EvidenceAr,
    string ActionEn,
    string ActionAr,
    string Report);
