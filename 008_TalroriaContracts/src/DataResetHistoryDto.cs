/*
 * Immutable record describing one audited data reset: removed counts, backup file, verification
 * and duration.
 */
namespace Talroria.Contracts;

public record DataResetHistoryDto(
    Guid AuditId,
    DateTimeOffset At,
    string Actor,
    string Scope,
    long TotalRemoved,
    int NumberingSeriesReset,
    string BackupFileName,
    bool BackupVerified,
    double DurationSeconds);
