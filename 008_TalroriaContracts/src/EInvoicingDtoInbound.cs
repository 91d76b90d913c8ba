namespace Talroria.Contracts;

/// <summary>
/// Request payload for a dispatch sweep trigger.
/// </summary>
public record EInvoiceDispatchRequest(int? Limit = null);

/// <summary>
/// Result of a single dispatch sweep.
/// </summary>
public record EInvoiceDispatchResultDto(
    int Processed,
    int Accepted,
    int Rejected,
    int Failed,
    List<EInvoiceDispatchRowDto> Rows);

/// <summary>
/// Per-row outcome of a dispatch sweep.
/// </summary>
public record EInvoiceDispatchRowDto(
    Guid QueueId,
    Guid DocId,
    string DocNo,
    string Status,
    string? ProviderMessageId,
    string? ErrorText,
    int Attempts);

/// <summary>
/// Inbound import request — XML payload received from a supplier.
/// </summary>
public record EInvoiceInboundImportRequest(
    string Xml,
    string? SupplierCode = null,
    string? Mode = null);
