namespace Talroria.Contracts;

/// <summary>
/// Global backupstatus för nollställningen.
/// </summary>
public record DataResetBackupStateDto(
    /// <summary>Backupmålet är konfigurerat.</summary>
    bool Configured, string ConfigProblem,
    bool ToolsAvailable, string ToolsProblem,
    string? TargetId, string? TargetLabel, string? TargetPath, bool TargetAvailable, string? TargetNote,
    /// <summary>Senast körd backup.</summary>
    string? LastRunAt,
    /// <summary>Senast verifierat arkiv.</summary>
    string? LastVerifiedAt,
    /// <summary>Det finns ett färskt verifierat arkiv.</summary>
    bool FreshBackupExists);
