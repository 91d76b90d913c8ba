using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// D-154 (Fas 24): en fil som hittats av passiv upptäckt av säkerhetskopior.
/// </summary>
public record BackupDiscoveredFileDto(
    string? TargetId,
    string? TargetLabel,
    string TargetKind,
    string Provider,
    string FileName,
    long SizeBytes,
    string? ModifiedAt,
    bool Encrypted,
    Guid? RunId);

/// <summary>
/// D-154 (Fas 24): svar från <c>POST /api/discovery/backups</c>.
/// </summary>
public record BackupDiscoveredFilesDto(List<BackupDiscoveredFileDto> Files, List<string> Problems);
