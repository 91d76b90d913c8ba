/*
 * Records for day-close and share-log list results, each pairing a summary of totals or status
 * counts with its rows, plus a request record holding one flag.
 */
namespace Talroria.Contracts;

public record DayCloseListSummaryDto(int Count, decimal Gross, decimal Net,
    decimal Vat, decimal CashCounted, decimal ExpectedCash, decimal Variance,
    int ShareQueued, int ShareFailed = 0);

public record DayCloseListDto(DayCloseListSummaryDto Summary,
    List<DayCloseRowDto> Rows);

/// <summary>
/// Only the first five values are required; the rest default to null or zero when omitted.
/// </summary>
public record ShareLogDto(Guid Id, string EventType, string Channel, string To,
    string Status, string? Subject = null, string? Body = null,
    string? AttachmentPath = null, string? ProviderMsgId = null,
    string? ErrorText = null, int Attempts = 0, string? SentAt = null);

public record ShareLogListSummaryDto(int Queued, int Sent, int Failed,
    int Cancelled);

public record ShareLogListDto(ShareLogListSummaryDto Summary,
    List<ShareLogDto> Rows);

public record ShareDispatchRequest(bool MarkSent = false);
