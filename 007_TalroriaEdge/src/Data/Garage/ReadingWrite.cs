namespace Talroria.Edge.Data.Garage;

/// <summary>
/// The inputs of a reading write.
/// </summary>
public sealed record ReadingWrite(
    Guid AssetId,
    string ReadingType,
    decimal Value,
    DateTimeOffset ReadAt,
    Guid? DocId,
    string Phase,
    string? Note,
    bool ConfirmBelowLast,
    string? IdempotencyKey,
    string PayloadHash);

/// <summary>
/// The outcome of a reading write.
/// </summary>
public sealed record ReadingWriteOutcome(
    Guid? ReadingId,
    bool Replayed,
    string? ErrorCode,
    string? ErrorMessage,
    Guid? LastReadingId,
    decimal? LastValue,
    DateTimeOffset? LastReadAt,
    IReadOnlyList<string> Warnings);
