namespace Talroria.Contracts;

/// <summary>One document row shown as cancel-blocking or draft document.</summary>
public record JobLinkedDocDto(
    Guid DocId,
    string DocType,
    string DocNo,
    string? Date,
    string? Status,
    string? PartyName,
    decimal? Amount,
    string Why);

/// <summary>Reference impact of cancelling a Job — the dialog's data.</summary>
public record JobLinkedDocsDto(
    Guid JobId,
    string JobNo,
    List<JobLinkedDocDto> Blocking,
    List<JobLinkedDocDto> Drafts,
    bool CanCancel,
    bool CanDocCancel,
    bool AmountsHidden);
