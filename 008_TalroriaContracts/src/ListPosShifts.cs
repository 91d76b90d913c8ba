/*
 * Defines the data shapes for a point-of-sale shift listing: one row per shift, plus totals across
 * shifts, bundled together in one list object.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// ClosedAt, CountedCash and OverShort are nullable, so a row can leave them empty, while the
/// summary's matching totals are plain decimals.
/// </summary>
public record PosShiftListRowDto(
    Guid ShiftId,
    string? Terminal,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    decimal OpeningFloat,
    decimal ExpectedCash,
    decimal? CountedCash,
    decimal? OverShort,
    int SalesCount,
    decimal Gross,
    decimal Net,
    decimal Vat,
    string? FirstDocNo,
    string? LastDocNo
);

public record PosShiftSummaryDto(
    int OpenCount,
    int ClosedCount,
    decimal Gross,
    decimal Net,
    decimal Vat,
    decimal ExpectedCash,
    decimal CountedCash,
    decimal OverShort
);

public record PosShiftListDto(
    PosShiftSummaryDto Summary,
    List<PosShiftListRowDto> Rows
);
