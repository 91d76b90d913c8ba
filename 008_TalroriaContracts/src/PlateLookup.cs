using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Plate region row: its code, short label, whether it carries a code,
/// and the aliases it is known by.
/// </summary>
public record PlateRegionDto(
    string Code,
    string? Short,
    bool HasCode,
    IReadOnlyList<string> Aliases);

/// <summary>
/// Result of resolving a plate string. On failure, `ErrorCode` and
/// `ErrorMessage` describe why the plate could not be parsed.
/// </summary>
public record PlateParseResultDto(
    bool Ok,
    string? Region,
    string? Short,
    string? Code,
    string? Number,
    string? Display,
    string? ErrorCode,
    string? ErrorMessage);
