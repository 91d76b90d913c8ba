using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Backup;

/// <summary>
/// Options for a restore; both default to true, so a caller passing no arguments gets migrations
/// run and the archive checked against the known schema.
/// </summary>
public sealed record RestoreOptions(
    bool Migrate = true,
    bool EnforceKnownSchema = true,
    // What the callers ask of the restore (a job that replaces the current data; an encrypted
    // restore of users' data that keeps the pre-swap backup); the engine does not read them yet.
    bool ReplaceCurrent = false,
    bool UsersOnly = false,
    bool KeepPreSwapBackup = false);


public sealed record ArchiveInspection(
    int TocEntries,
    IReadOnlyList<string> SchemaVersions,
    IReadOnlyList<string> NewerThanThisBuild,
    bool CatalogKnown);

/// <summary>
/// A restore loaded into StagingDb beside LiveDb, kept with its counts, evidence and warnings so it
/// can be judged before the swap.
/// </summary>
public sealed record PreparedRestore(
    string StagingDb,
    string LiveDb,
    int TocEntries,
    Dictionary<string, long> Counts,
    BackupRestoreEvidenceDto Evidence,
    IReadOnlyList<string> SchemaVersions,
    IReadOnlyList<string> MigrationsApplied,
    List<string> Warnings);

public sealed record SwapResult(
    bool Ok,
    bool PreviousRestored,
    string? Problem);
