using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Backup;

/// <summary>Which of the two backup formats a file is (BackupArchive.Detect reads it from the content).</summary>
public enum ArchiveKind
{
    Unknown,
    Encrypted,
    PgArchive,
}

/// <summary>What one backup run wrote: the file, its size and its SHA-256 (hex).</summary>
public sealed record BackupOutcome(string FileName, string FilePath, long SizeBytes, string Sha256, ArchiveKind Kind);

/// <summary>One folder a cloud sync program uses, and whether this process could write a file into it.</summary>
public sealed record SyncFolderCandidate(
    string Provider, string Label, string Path, string Source, bool Exists, bool Writable, string? Note);

/// <summary>Takes backups of the live database into a target (BackupService).</summary>
public interface IBackupService
{
    /// <summary>An encrypted backup (.zbk) sealed with the given key and salt.</summary>
    Task<BackupOutcome> RunAsync(BackupTarget target, byte[] key, byte[] salt, CancellationToken ct);

    /// <summary>A plain PostgreSQL archive (.pgdump).</summary>
    Task<BackupOutcome> RunUnencryptedAsync(BackupTarget target, CancellationToken ct);

    /// <summary>The live server's major version, which picks the matching pg_dump / pg_restore.</summary>
    Task<int> ServerMajorVersionAsync(CancellationToken ct);
}

public interface ILiveRestoreEngine
{
    IDisposable? TryAcquire();
    Task<ArchiveInspection> InspectAsync(string plainArchivePath, RestoreOptions options, CancellationToken ct);
    Task<PreparedRestore> PrepareAsync(string plainArchivePath, RestoreOptions options, Action<string>? phase, CancellationToken ct);
    Task<SwapResult> SwapAsync(PreparedRestore p);
    Task DiscardAsync(PreparedRestore prepared);
}

public interface IMaintenanceGate
{
    bool IsActive { get; }
    string? Reason { get; }
    IDisposable Enter(string reason);
}

public interface IPgToolLocator
{
    ValueTask<PgTools> ResolveAsync(int serverMajorVersion, CancellationToken ct = default);
}

public interface IRestoreJobs
{
    BackupRestoreJobDto Start(RestoreJobRequest request);
    BackupRestoreJobDto? Get(Guid id);
    BackupRestoreJobDto? Latest();
    bool Cancel(Guid id);
    Task<BackupRestoreJobDto> WaitAsync(Guid id, CancellationToken ct);
}

public interface IRestoreVerifier
{
    Task<RestoreVerifyResult> VerifyAsync(string artifactPath, byte[] passphraseUtf8, CancellationToken ct);
    Task<RestoreVerifyResult> VerifyUnencryptedAsync(string artifactPath, CancellationToken ct);
    Task<LiveRestoreResult> RestoreIntoLiveAsync(string artifactPath, byte[] passphraseUtf8, CancellationToken ct);
    Task<LiveRestoreResult> RestoreUnencryptedIntoLiveAsync(string plainArchivePath, CancellationToken ct);
}

public interface ISyncFolderDetector
{
    SyncFolderScan Scan();
}

public interface IBackupRetention
{
    Task<string> ClassifyAsync(NpgsqlConnection conn, CancellationToken ct);
    Task PruneAsync(CancellationToken ct);
    Task PrunePreUpgradeSnapshotsAsync(int keep, CancellationToken ct);
    Task PrunePreRestoreAsync(int keep, CancellationToken ct);
}
