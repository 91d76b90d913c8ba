namespace Talroria.Contracts;

/// <summary>
/// Lightweight, list-only shape for the per-quote revision list on
/// the quote detail page.
///
/// Carries the columns every revision row paints: authored unit
/// totals, the derived running total, tally counts and the
/// <see cref="LastSharedAt"/> column.
/// </summary>
public record ServiceEstimateRevisionSummaryDto(
    Guid Id,
    int RevisionNo,
    string Label,
    string Kind,
    string Basis,
    string? DocNoDisplay,
    string IssuedAt,
    string? IssuedBy,
    int LineCount,
    decimal? TotalTaxable,
    decimal? TotalVat,
    decimal? TotalInclVat,
    decimal? PriorApprovedInclVat,
    decimal? RunningInclVat,
    string? Reason,
    string? ValidUntil,
    Guid? SourceQuoteId,
    string? SourceQuoteNo,
    int ApprovedCount,
    int DeclinedCount,
    int PendingCount,
    int WithdrawnCount,
    string? LastSharedAt,
    int ShareCount);
