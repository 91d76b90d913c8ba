using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>One configured backup target (S3 or remote HTTP), secrets redacted.</summary>
public record BackupTargetDto(
    string Id,
    string Kind,           // "s3" | "remote"
    string Label,
    string Url,
    bool EncryptionEnabled,
    string LastStatus,     // "none" | "ok" | "fail"
    string LastRunAt,
    string LastVerifiedAt,
    int VerifiedCount,
    bool ObjectLockEnabled = false);

/// <summary>
/// Snapshot of the in-app backup posture: configuration, tools, targets, retention
/// and the most recent runs.
/// </summary>
public record BackupStatusDto(
    bool Configured,
    string ConfigProblem,   // null when fine
    bool ToolsAvailable,
    string ToolsProblem,
    List<BackupTargetDto> Targets,
    string LastRunAt,       // null when never
    string LastRunStatus,   // null when never
    string LastVerifiedAt,  // null when never verified
    int VerifiedCount,
    int TotalRuns,
    int KeepDaily,
    int KeepWeekly,
    int KeepMonthly,
    List<BackupRunDto> Recent,
    // Largest single upload the caller's plan allows — 0 = unlimited.
    long MaxUploadBytes = 0L);
