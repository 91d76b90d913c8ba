using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// Backup-Historie-Eintrag für Admin Backup-UI. Expliziter Vertrag.
///
/// Zeitfelder werden als Strings übertragen.
/// Passphrase / Archiv-Inhalt / Bearer sind nie Teil dieses Vertrags.
/// </summary>
public record BackupRunDto(
    Guid Id,
    string StartedAt,
    string? FinishedAt,
    string Trigger,
    string Status,
    string? GfsClass,
    string TargetId,
    string TargetKind,
    string? FileName,
    long? SizeBytes,
    string? Sha256,
    string ArtifactState,
    string? RestoreVerifiedAt,
    string? ErrorCode,
    string? ErrorDetail,
    BackupRestoreSummaryDto? RestoreSummary = null);

/// <summary>
/// Ziel-Verschlüsselungs-Passphrase, transient im Request.
/// </summary>
public record BackupVerifyRequestDto(string Passphrase)
{
    // ToString maskiert die Passphrase (kein versehentliches
    // Leaken in Log/Debug-Ausgaben).
    public override string ToString() => "BackupVerifyRequestDto { Passphrase = *** }";
}

/// <summary>
/// Restore-Anfrage: Passphrase, Bestätigung und optionales Ziel.
/// </summary>
public record BackupRestoreRequestDto(string Passphrase, string Confirm, string? TargetId)
{
    // Passphrase maskieren; Confirm ist kein Geheimnis und wird angezeigt.
    public override string ToString() => $"BackupRestoreRequestDto {{ Passphrase = ***, Confirm = {Confirm} }}";
}

/// <summary>
/// Ergebnis einer Backup-Verifikation.
/// </summary>
public record BackupVerifyResultDto(
    bool Passed,
    int TocEntries,
    long ArchiveBytes,
    double DurationSeconds,
    Dictionary<string, long> RestoredCounts,
    List<string> Problems,
    BackupRunDto Run,
    BackupRestoreEvidenceDto? RestoredEvidence = null,
    BackupRestoreEvidenceDto? LiveEvidence = null);
