/*
 * Immutable records that carry a pull response of change rows with a cursor, an acknowledgement of
 * a device's cursor, and per-write receipts with retry bookkeeping.
 */
using System.Text.Json;

namespace Talroria.Contracts;

// One row of the change feed.
public record SyncChangeDto(
    long ChangeId,
    string TableName,
    string RowId,
    string Op,
    DateTimeOffset At,
    long? RowVersion,
    JsonElement? Row);

public record SyncPullResponse(
    long Cursor,
    bool HasMore,
    SyncChangeDto[] Changes);

/// <summary>
/// Pairs a device key with a cursor value, the same long type as the pull response's Cursor.
/// </summary>
public record SyncAckRequest(string DeviceKey, long Cursor);

// one row per offline-originated write the server has seen.
public record SyncOutboxReceiptDto
{
    public string DeviceKey { get; init; } = "";
    public string IdempotencyKey { get; init; } = "";
    public string Endpoint { get; init; } = "";
    public string Status { get; init; } = "";
    public string ResultEntity { get; init; } = "";
    /// <summary>
    /// Nullable, but defaults to an empty string, so it is null only when set explicitly.
    /// </summary>
    public string? ResultEntityId { get; init; } = "";
    public string PayloadHash { get; init; } = "";
    public DateTimeOffset? CompletedAt { get; init; }
    public int AttemptCount { get; init; }
    public DateTimeOffset? LastAttemptAt { get; init; }
    public DateTimeOffset? NextRetryAt { get; init; }
    /// <summary>
    /// Like ResultEntityId, it starts as an empty string rather than null.
    /// </summary>
    public string? LastError { get; init; } = "";
}
