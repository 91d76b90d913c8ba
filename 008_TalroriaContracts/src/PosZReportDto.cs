/*
 * Immutable record holding one shift's sales totals, per-mode breakdown, document number range and
 * cash figures.
 */
namespace Talroria.Contracts;

/// <summary>
/// ClosedAt, CountedCash, OverShort and OverShortDocNo are nullable, and Denominations defaults to
/// null when omitted.
/// </summary>
public record PosZReportDto(
    Guid ShiftId,
    string Terminal,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    int SalesCount,
    decimal Gross,
    decimal Net,
    decimal Vat,
    List<PosZModeTotalDto> ByMode,
    string? FirstDocNo,
    string? LastDocNo,
    decimal OpeningFloat,
    decimal ExpectedCash,
    decimal? CountedCash,
    decimal? OverShort,
    string? OverShortDocNo,
    List<PosDenominationDto>? Denominations = null);
