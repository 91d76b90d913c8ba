namespace Talroria.Edge.Domain.Garage;
/// <summary>
/// One displayable row of the Recommended-Work queue: a single job line together with
/// its quote decision. This record stays flat, like the other Domain lookups.
/// </summary>
public sealed record RecommendedWorkRow(
    Guid JobId, string? JobDocNo, string? JobDate, string? JobStatus, string? WorkflowState,
    Guid? AssetId, string? Plate,
    Guid? PartyId, string? PartyCode, string? PartyName, string? PartyPhone,
    Guid DocId, string DocType, Guid LineKey, string? ItemCode, string? Description,
    decimal Qty, decimal LineTotal,
    int? RevisionNo, string? Status, DateTimeOffset? DecidedAt, string? ApproverName, string? Channel, string? Note);

/// <summary>
/// Optional narrowing for the Recommended-Work queue, with paging.
/// </summary>
public sealed record RecommendedWorkFilter(
    Guid? JobId,
    Guid? AssetId,
    Guid? PartyId,
    DateOnly? From,
    DateOnly? To,
    int Page,
    int Size);
