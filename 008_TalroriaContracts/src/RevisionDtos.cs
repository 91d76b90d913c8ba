/*
 * Immutable records for revising an estimate: a request keyed by a job row version, and results
 * listing each line's old and new values with approval and applied counts.
 */
namespace Talroria.Contracts;

/// <summary>
/// Old and new quantity, rate and total are all nullable.
/// </summary>
public record RevisionChangeDto(
    Guid   LineKey,
    string Kind,
    string Description,
    string ItemCode,
    decimal? OldQty,    decimal? NewQty,
    decimal? OldRate,   decimal? NewRate,
    decimal? OldTotal,  decimal? NewTotal,
    bool   NeedsApproval,
    bool   AppliedNow,
    string Note);

public record RevisionChangesDto(
    Guid JobId,
    int  RevisionNo,
    string Label,
    string Currency,
    bool AmountsHidden,
    List<RevisionChangeDto> Changes);

/// <summary>
/// Only JobRowVersion is required; ValidUntil is kept as a string.
/// </summary>
public record ReviseEstimateRequest(
    long JobRowVersion,
    string? Reason = null,
    string? ValidUntil = null,
    string? IdempotencyKey = null);

/// <summary>
/// RevisionNo may be null here, unlike in RevisionChangesDto.
/// </summary>
public record ReviseEstimateResult(
    int? RevisionNo,
    List<RevisionChangeDto> Changes,
    int NeedApprovalCount,
    int AppliedCount,
    long JobRowVersion);
