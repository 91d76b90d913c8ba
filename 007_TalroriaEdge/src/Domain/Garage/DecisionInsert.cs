namespace Talroria.Edge.Domain.Garage;

/// <summary>Insert row for <c>decisions</c>.</summary>
public sealed record DecisionInsert(
    Guid DocId, Guid LineKey, Guid? RevisionId, string Decision, string Basis,
    Guid? ItemId, string? Description, decimal Qty, Guid? UomId,
    decimal Rate, decimal DiscPct, Guid? TaxCodeId,
    decimal VatAmt, decimal LineTotal, string Currency, string LineHash,
    string? ApproverName, string? ApproverPhone, string? Channel,
    Guid? EvidenceAttachmentId, Guid? EvidenceDocId, string? Note,
    DateTimeOffset DecidedAt);
