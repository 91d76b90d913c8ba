namespace Talroria.Contracts;

/// <summary>
/// Result of a master-card code check: whether a master-type code is available and,
/// when it is not, the problem and the holder that currently owns the code
/// (which may be a deleted holder).
/// </summary>
public record MasterCodeCheckDto(
    string MasterType,
    string Code,
    bool Available,
    string? Problem,
    string? OwnerName,
    string? OwnerType,
    bool OwnerIsDeleted,
    string? Message);
