namespace Talroria.Contracts;

/// <summary>PUT request — full replace with optimistic concurrency.</summary>
public record UpdateJobHeaderRequest(
    long RowVersion,
    Guid? PartyId = null,
    Guid? AssetId = null,
    string? SalespersonCode = null,
    string? Date = null,
    string? Remarks = null,
    JobCardHeaderRequest? JobCard = null,
    string? IdempotencyKey = null,
    string? LpoNo = null,
    string? LpoDate = null,
    string? ManualRef = null);

/// <summary>
/// One document linked to a job, with the reason it is listed.
/// Amount is null when amounts are hidden.
/// </summary>
public record JobLinkedDocDto(
    Guid DocId,
    string DocType,
    string DocNo,
    string Date,
    string Status,
    string PartyName,
    decimal? Amount,
    string Why);

/// <summary>
/// Documents linked to a job, split into blocking documents and drafts.
/// CanCancel and CanDocCancel tell whether the job and the listed documents may be cancelled;
/// AmountsHidden is true when the document amounts are left out.
/// </summary>
public record JobLinkedDocsDto(
    Guid JobId,
    string JobNo,
    List<JobLinkedDocDto> Blocking,
    List<JobLinkedDocDto> Drafts,
    bool CanCancel,
    bool CanDocCancel,
    bool AmountsHidden);
