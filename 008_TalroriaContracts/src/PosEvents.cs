/*
 * Immutable records for a POS event listing: per-event-type counts, the event rows, and whether
 * the rows were cut off.
 */
namespace Talroria.Contracts;

/// <summary>
/// OccurredAt is plain text rather than a DateTime, and every field from UserId onward may be null.
/// </summary>
public record PosEventRowDto(
    Guid Id,
    string OccurredAt,           // "yyyy-MM-dd HH:mm:ss"
    string EventType,
    string Terminal,
    string ShiftNo,
    Guid? UserId,
    string? UserName,            // シフト.従業員名
    string? ItemCode,
    string? ItemName,
    decimal? Qty,
    decimal? OldValue,
    decimal? NewValue,
    string? ReasonCode,
    string? ReasonText,
    Guid? ApproverId,
    string? ApproverName,        // 従業員.名称
    Guid? DocId,
    string? DocNo,               // 売上.売上NO
    string? Reference
);

public record PosEventTypeCountDto(string EventType, int Count);

public record PosEventListDto(
    List<PosEventTypeCountDto> Summary,
    List<PosEventRowDto> Rows,
    bool Truncated              // 上限を超えて打ち切ったか
);
