/*
 * Immutable records for day-close requests and results, where the full view nests one summary row
 * beside its shift and share-log lists.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Only Date is required; any omitted argument leaves branch, counted cash and notes null and
/// QueueSharing true.
/// </summary>
public record DayCloseRunRequest(
    string    Date,
    string?   BranchCode = null,
    decimal?  CashCounted = null,
    string?   Notes = null,
    bool      QueueSharing = true);

public record DayCloseReopenRequest(string Reason);

/// <summary>
/// Dates and timestamps are carried as strings; the reopen fields default to null.
/// </summary>
public record DayCloseRowDto(
    Guid    Id,
    string  BranchCode,
    string  BranchName,
    string  Date,
    string  ClosedAt,
    string  ClosedBy,
    decimal CashCounted,
    decimal ExpectedCash,
    decimal Variance,
    bool    Locked,
    int     ShiftCount,
    int     SalesCount,
    decimal Gross,
    decimal Net,
    decimal Vat,
    decimal PosCountedCash,
    decimal PosOverShort,
    int     ShareQueued,
    string? ReopenedAt = null,
    string? ReopenReason = null);

public record DayCloseDto(
    DayCloseRowDto          Row,
    List<PosShiftListRowDto> Shifts,
    List<ShareLogDto>        ShareLogs);
