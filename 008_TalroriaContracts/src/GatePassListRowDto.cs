/*
 * Holds one gate-pass list row as an immutable record with value-based equality.
 */
namespace Talroria.Contracts;

/// <summary>
/// The last three parameters default to null, so constructor calls may omit them.
/// </summary>
public record GatePassListRowDto(
    Guid ReleaseId,
    string GatePassNo,
    string ReleasedAt,
    Guid JobId,
    string JobNo,
    string Plate,
    string? Make,
    string? Model,
    string? CustomerName,
    string? CustomerPhone,
    string ReleasedToName,
    bool IsOverride,
    string? ReleasedToPhone = null,
    string? ExitedAt = null,
    string? ExitedBy = null);
