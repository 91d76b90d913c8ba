/*
 * Defines records for a backup restore request and for the job status sent back, which carries
 * phase, counts, warnings, problems and optional evidence.
 */
using System;

namespace Talroria.Contracts;

public record BackupRestoreStartDto(
    Guid? RunId,
    string Passphrase,
    string Confirm,
    string TargetId,
    bool DryRun = false)
{
    /// <summary>
    /// The generated record ToString is replaced so the passphrase prints as asterisks, and Confirm
    /// and TargetId are left out of any printed text.
    /// </summary>
    public override string ToString() => $"BackupRestoreStartDto {{ RunId = {RunId}, DryRun = {DryRun}, Passphrase = *** }}";
}

public record BackupRestoreJobDto(
    Guid Id,
    string State,
    string Phase,
    bool DryRun,
    string FileName,
    string ArchiveKind,
    string StartedAt,
    string FinishedAt,
    string Message,
    string ErrorCode,
    System.Collections.Generic.List<string> Warnings,
    System.Collections.Generic.List<string> Problems,
    System.Collections.Generic.Dictionary<string, long> Counts,
    int TocEntries,
    System.Collections.Generic.List<string> MigrationsApplied,
    string SafetyBackup,
    bool CanCancel,
    bool SignInAgain,
    BackupRestoreEvidenceDto? Evidence = null);
