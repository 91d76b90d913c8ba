/*
 * Immutable record for one fiscal year's closing state: dates as strings, optional close details,
 * post-close adjustment figures, open draft count, and close and reverse flags, each paired with
 * an optional reason string.
 */
namespace Talroria.Contracts;

public record YearEndYearDto(
    Guid FiscalYearId,
    string Name,
    string Starts,
    string Ends,
    string Status,
    Guid? CloseId,
    decimal? NetResult,
    int DocCount,
    string? ClosedAt,
    string? ClosedBy,
    string? RetainedEarningsAccount,
    bool AdjustedAfterClose,
    decimal AdjustmentResult,
    int OpenDrafts,
    bool CanClose,
    string? CannotCloseReason,
    bool CanReverse,
    string? CannotReverseReason,
    string? ReversedAt,
    string? ReverseReason);
