/*
 * Two immutable request records, nested in the partial readiness API class, carry reported pass
 * flags, counts and text details as evidence, with no validation or logic of their own.
 */
using System.Collections.Generic;

namespace Talroria.Edge.Api;

internal static partial class ProjectReadinessApi
{
    /// <summary>
    /// The trailing parameters default to null, so callers may omit identity, date and step-name
    /// details.
    /// </summary>
    public sealed record PilotApiSmokeEvidenceRequest(
        bool Passed,
        int StepsPassed,
        int FailedSteps,
        bool Items,
        bool Purchase,
        bool SalesPos,
        bool Payments,
        bool DayEnd,
        bool Reports,
        bool Templates,
        bool BackupRestoreVerified,
        bool AuditLog,
        string? Username = null,
        string? BaseUrl = null,
        string? PilotDate = null,
        string? Stamp = null,
        IReadOnlyList<string>? StepNames = null);

    /// <summary>
    /// Only the last three strings default to null; the machine, file and hash arguments must be
    /// supplied, though null is allowed.
    /// </summary>
    public sealed record BackupRestoreProofEvidenceRequest(
        bool Passed,
        bool RestoreTestPassed,
        bool LiveRestoreCompleted,
        bool TbPlStockMatched,
        decimal TrialBalanceDelta,
        string? SourceMachine,
        string? TargetMachine,
        string? BackupFileName,
        string? Sha256,
        string? EvidenceId = null,
        string? SourceEvidencePath = null,
        string? TargetEvidencePath = null);
}
