namespace Talroria.Edge.Domain.Garage;

/// <summary>One technician's row of GarageStaffPerformance.TechniciansAsync.</summary>
public sealed record TechnicianPerformance(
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

/// <summary>One service advisor's row of GarageStaffPerformance.AdvisorsAsync.</summary>
public sealed record AdvisorPerformance(
    Guid? AdvisorId,
    string Name,
    int CheckIns,
    int EstimatesIssued,
    int EstimatesSent,
    int LinesApproved,
    int LinesDeclined,
    decimal? ApprovalRatePct,
    decimal EstimatedValue,
    decimal ApprovedValue,
    decimal JobValue,
    decimal? AvgJobValue,
    decimal Invoiced,
    decimal Upsell,
    int ForeignJobs);
