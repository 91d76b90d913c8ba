/*
 * Declares immutable data records for the sync layer: an outbox summary of counts, timestamps and
 * device figures, a receipt request for one outbox item, and a conflict entry. They hold no logic,
 * compare by value as records do, and their string members default to empty rather than null.
 */
namespace Talroria.Contracts;

public record SyncOutboxSummaryDto
{
    public long Queued { get; init; }
    public long Due { get; init; }
    public long Posted { get; init; }
    public long Rejected { get; init; }
    public long OpenConflicts { get; init; }
    public DateTimeOffset? OldestQueuedAt { get; init; }
    public DateTimeOffset? NextRetryAt { get; init; }
    public long DeviceCount { get; init; }
    public long ActiveDevices { get; init; }
    public long? OldestDeviceCursor { get; init; }
    public DateTimeOffset? LastDeviceSeenAt { get; init; }
}

/// <summary>
/// Positional arguments set the device, key, endpoint and status. ResultEntity and ResultEntityId
/// may be omitted and become empty. Attempt and error details are set afterwards through an object
/// initializer.
/// </summary>
public record SyncOutboxReceiptRequest(
    string DeviceKey,
    string IdempotencyKey,
    string Endpoint,
    string Status,
    string ResultEntity = "",
    string ResultEntityId = "")
{
    public int AttemptCount { get; init; }
    public DateTimeOffset? LastAttemptAt { get; init; }
    public DateTimeOffset? NextRetryAt { get; init; }
    public string LastError { get; init; } = "";
    public string PayloadHash { get; init; } = "";
}

public record SyncConflictDto
{
    public Guid Id { get; init; }
    public string TableName { get; init; } = "";
    public string RowId { get; init; } = "";
    public string Winner { get; init; } = "";
    public string Loser { get; init; } = "";
    public bool Resolved { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public DateTimeOffset? ResolvedAt { get; init; }
}
