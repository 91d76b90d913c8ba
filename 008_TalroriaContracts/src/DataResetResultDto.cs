namespace Talroria.Contracts;

// Moved here from DataResetDtos.cs (that file's other types repeat ones built elsewhere; it stays out of the build).

public record DataResetResultDto(
    string Scope, Guid CompanyId, string CompanyName,
    Guid BackupRunId, string BackupFileName,
    string? BackupTargetId, bool BackupVerified,
    Dictionary<string, long> Removed, long TotalRemoved, int NumberingSeriesReset,
    Guid AuditId, double DurationSeconds, string Message);
