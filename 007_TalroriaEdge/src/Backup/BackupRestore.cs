using Talroria.Contracts;

namespace Talroria.Edge.Backup;

/// <summary>Conservative offline disaster-recovery verification result.</summary>
public sealed record RestoreVerifyResult(
    bool Passed,
    string ScratchDatabase,
    long ArchiveBytes,
    int TocEntries,
    Dictionary<string, long> RestoredCounts,
    Dictionary<string, long> LiveCounts,
    List<string> Problems,
    TimeSpan Duration,
    BackupRestoreEvidenceDto? RestoredEvidence = null,
    BackupRestoreEvidenceDto? LiveEvidence = null);

/// <summary>Result of an intentional live-restore operation.</summary>
public sealed record LiveRestoreResult(
    bool Ok,
    int TocEntries,
    Dictionary<string, long> RestoredCounts,
    long RowVersionSeq,
    List<string> Problems,
    TimeSpan Duration);
