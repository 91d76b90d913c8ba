namespace Talroria.Contracts;

/// <summary>
/// One queued row of e-Invoice XML content with its content hash.
/// </summary>
public record EInvoiceXmlDto(
    Guid QueueId,
    Guid ArchiveId,
    string ContentType,
    string Content,
    string ContentHash);
