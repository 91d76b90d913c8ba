/*
 * Holds one immutable row of per-advisor counts and money totals; the identifier, the name and
 * every decimal may be null, while the integer counts may not.
 */
namespace Talroria.Contracts;

public sealed record AdvisorPerformanceRowDto(
    Guid? AdvisorId,
    string? Name,
    int CheckIns,
    int EstimatesIssued,
    int EstimatesSent,
    int LinesApproved,
    int LinesDeclined,
    decimal? ApprovalRatePct,
    decimal? EstimatedValue,
    decimal? ApprovedValue,
    decimal? JobValue,
    decimal? AvgJobValue,
    decimal? Invoiced,
    decimal? Upsell,
    int ForeignJobs);
