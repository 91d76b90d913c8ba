namespace Talroria.Edge.Update;

/// <summary>
/// Context for a pre-upgrade snapshot: the version/schema transition being entered.
/// </summary>
public sealed record PreUpgradeContext(
    string? FromVersion,
    string ToVersion,
    string FromSchema,
    string ToSchema,
    int PendingCount);

/// <summary>
/// Result of a pre-upgrade snapshot capture, including the SHA-256 of the written file.
/// </summary>
public sealed record PreUpgradeSnapshotResult(
    Guid RunId,
    string FileName,
    string FilePath,
    long SizeBytes,
    string Sha256,
    string TargetId);
