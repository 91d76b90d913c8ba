namespace Talroria.Edge.Backup;

/// <summary>
/// One restore job request. <see cref="PassphraseUtf8"/> is the artifact
/// passphrase as UTF-8 bytes.
/// </summary>
public sealed record RestoreJobRequest(
    string ArtifactPath,
    string FileName,
    byte[] PassphraseUtf8,
    string TargetId,
    bool DryRun,
    Guid? RequestedBy,
    string? RequestedByName,
    RestoreSource? Source = null);

/// <summary>
/// Source metadata of the backup artifact being restored.
/// </summary>
public sealed record RestoreSource(
    string TargetId,
    string TargetKind,
    long? SizeBytes,
    string? Sha256);
