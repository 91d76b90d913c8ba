using System.Collections.Generic;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

// A technician's figures for the month: the efficiency, the hours on the clock and the
// jobs run over their timed estimate.
public sealed record AssessmentTechnician(
    string Name,
    decimal? EfficiencyPct,
    decimal ClockedHours,
    int JobsOverEstimate);

// The month's figures the assessment works from, with flags for whether money and
// cost may be shown.
public sealed record AssessmentInput(
    GarageTargetsDto Targets,
    decimal? MarginPct,
    decimal? PrevMarginPct,
    decimal PartsCost,
    decimal PrevPartsCost,
    int PartsJobs,
    decimal Revenue,
    decimal PrevRevenue,
    decimal? ApprovalRatePct,
    decimal? PrevApprovalRatePct,
    int EstimatesWaitingOver2Days,
    decimal? CollectionDays,
    int CustomersOver45Days,
    decimal? ComebackRatePct,
    int Comebacks,
    int ComebacksByTopTechnician,
    string? TopComebackTechnician,
    decimal? UtilisationPct,
    decimal? OnTimePct,
    int DeliveredWithPromise,
    decimal? RepeatRatePct,
    int Customers,
    decimal? TurnaroundDays,
    IReadOnlyList<AssessmentTechnician> Technicians,
    bool CanSeeMoney,
    bool CanSeeCost);
