/*
 * Records for revising a quote and listing its revisions: a request with an optional note, the
 * revise result, one revision's summary, and a list of revisions under a root identifier.
 */
namespace Talroria.Edge.Api;

public sealed record QuoteReviseRequest(string? Note = null);

public sealed record QuoteReviseResult(Guid DocId, int RevisionNo, string Label, bool Existing);

/// <summary>
/// Date is carried as a string rather than a date type, so whoever builds this record fixes its
/// format.
/// </summary>
public sealed record QuoteRevisionDto(
    Guid Id,
    string DocNo,
    int RevisionNo,
    string Label,
    string Date,
    decimal GrandTotal,
    string? Currency,
    string Status,
    string? Note,
    bool IsLatest,
    bool Superseded,
    Guid? SupersededById);

public sealed record QuoteRevisionsDto(
    Guid RootId,
    string? QuoteRef,
    IReadOnlyList<QuoteRevisionDto> Items,
    Guid? LatestId,
    bool ThisSuperseded,
    string? SupersededByDocNo,
    string? SupersededByLabel,
    Guid? OpenDraftId);
