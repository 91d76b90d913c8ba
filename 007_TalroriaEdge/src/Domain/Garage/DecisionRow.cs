namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One immutable compliance conclusion about a customer-facing work line.
///
/// Drift, and re-adding a line that was pulled, are <c>new rows</c>, never edits.
/// </summary>
public sealed record DecisionRow(
    Guid Id,
    Guid DocId,
    Guid? RevisionId,
    int? RevisionNo,
    Guid BatchId,
    string Decision,
    string Basis,
    string? ApproverName,
    string? ApproverPhone,
    string Channel,
    Guid? EvidenceAttachmentId,
    Guid? EvidenceDocId,
    string? EvidenceDocNo,
    decimal Qty,
    decimal Rate,
    decimal LineTotal,
    string LineHash,
    string? Note,
    DateTimeOffset DecidedAt,
    DateTimeOffset RecordedAt,
    string RecordedBy);
