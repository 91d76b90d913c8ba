/*
 * Records carrying an update-verification request and its outcome.
 */
namespace Talroria.Contracts;

/// <summary>
/// Both fields default to null, so either may be omitted.
/// </summary>
public sealed record UpdateVerifyRequestDto(int? TimeoutSeconds = null, bool? CheckTrialBalance = null);

public sealed record UpdateVerifyResultDto(bool Healthy, bool RolledBack, int Attempts, bool BinaryRolledBack, bool DatabaseRestored,
    string? SnapshotFile, string Detail);
