/*
 * Immutable record holding one document line's identity, quantities, amounts, revision numbers,
 * stale, billable and invoiced flags, and its latest decision; ItemType may be omitted.
 */
namespace Talroria.Contracts;

/// <summary>
/// As a positional record, two instances are equal only when every member matches, including Latest
/// by its own equality.
/// </summary>
public record ServiceLineStateDto(
    Guid DocId,
    string DocType,
    string? DocNo,
    Guid LineKey,
    int LineNo,
    string? ItemCode,
    string? Description,
    decimal Qty,
    string? Uom,
    decimal? Rate,
    decimal? VatAmt,
    decimal? LineTotal,
    string? LineHash,
    string? IssueState,
    int? RevisionNo,
    int? FirstRevisionNo,
    int? LatestRevisionNo,
    string? Origin,
    string? Decision,
    bool Stale,
    string? StaleFromDecision,
    bool Billable,
    bool Invoiced,
    ServiceLineDecisionDto Latest,
    string? ItemType = null);
