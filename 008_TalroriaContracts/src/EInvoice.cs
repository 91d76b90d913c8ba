/*
 * Immutable records describing e-invoice queue data: a single queue row, a list pairing per-status
 * counts with rows, and the result of queueing one document.
 */
namespace Talroria.Contracts;

/// <summary>
/// DocDate and UpdatedAt are carried as strings, not date types.
/// </summary>
public record EInvoiceQueueRowDto(Guid Id, Guid DocId, string DocNo, string DocType, string DocDate, Guid InvoiceUuid, string AspCode, string Mode, string Status, string Direction, string PayloadHash, int Attempts, string ErrorText, string UpdatedAt);
public record EInvoiceQueueListDto(int Parked, int Queued, int Accepted, int Rejected, int Failed, List<EInvoiceQueueRowDto> Rows);
/// <summary>
/// Xml is optional and is null when a caller omits it.
/// </summary>
public record EInvoiceQueueResultDto(Guid QueueId, Guid DocId, string DocNo, string DocType, Guid InvoiceUuid, string Status, string Mode, string AspCode, string IdempotencyKey, string PayloadHash, Guid ArchiveId, string ArchiveHash, string? Xml = null);
