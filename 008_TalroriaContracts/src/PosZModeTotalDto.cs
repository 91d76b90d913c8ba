namespace Talroria.Contracts;

// Moved here from PosZReportDto.cs (that file's other types repeat ones built elsewhere; it stays out of the build).

public record PosZModeTotalDto(
    string Mode,
    decimal Amount,
    int Count);

/// <summary>
/// Amount is stored as given, not computed from Value and Count.
/// </summary>
public record PosDenominationDto(
    decimal Value,
    int Count,
    decimal Amount);
