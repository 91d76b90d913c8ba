/*
 * Immutable positional record holding one garage's performance for a period, with currency,
 * targets, KPIs, league tables for technicians, advisors and bays, and findings.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// AmountsHidden and CostHidden are only flags; the record blanks no values itself.
/// </summary>
public sealed record GaragePerformanceDto(
    DashPeriodDto Period,
    string Currency,
    bool AmountsHidden,
    bool CostHidden,
    string AsAt,
    IReadOnlyList<string> Notes,
    GarageTargetsDto Targets,
    IReadOnlyList<ScorecardKpiDto> Kpis,
    IReadOnlyList<LeagueTechnicianDto> Technicians,
    IReadOnlyList<LeagueAdvisorDto> Advisors,
    IReadOnlyList<LeagueBayDto> Bays,
    IReadOnlyList<AssessmentFindingDto> Findings);
