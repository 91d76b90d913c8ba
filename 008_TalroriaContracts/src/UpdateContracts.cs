namespace Talroria.Contracts;

// Wire contracts for the secure self-update.

/// <summary>Current install + update state for the header banner / readiness gates.</summary>
public sealed record UpdateStatusDto(
    string CurrentVersion,
    string RecoveryState,
    string Summary,
    bool NeedsAttention,
    Guid? SnapshotRunId,
    DateTimeOffset? SnapshotTakenAt,
    DateTimeOffset? FailedAt,
    DateTimeOffset? RolledBackAt,
    bool SingleSite,
    bool? UpdateAvailable,
    string? LatestVersion,
    string? UpdateCheckDetail,
    string? StagedVersion = null,
    DateTimeOffset? StagedAt = null,
    bool CanApply = false,
    string? Channel = null);

/// <summary>Result of a controlled download/stage request.</summary>
public sealed record UpdateDownloadResultDto(
    bool Staged,
    string? Version,
    string? FileName,
    string? Sha256,
    long? Bytes,
    string? Detail);

/// <summary>Request to apply the STAGED update (never carries a URL, path, or hash).</summary>
public sealed record UpdateApplyRequestDto(bool Force = false);

/// <summary>Result of a staged apply request.</summary>
public sealed record UpdateApplyResultDto(bool Started, string? Version, string? Detail);
