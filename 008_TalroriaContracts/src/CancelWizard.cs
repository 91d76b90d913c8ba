/*
 * Two positional records hold the state of one cancellation line and the outcome for one line, and
 * both carry the job's row version as a long.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Record equality compares Parts by list reference, so two instances whose parts match but sit in
/// separate lists are not equal.
/// </summary>
public record CancelLineInfoDto(
    Guid JobId,
    Guid LineKey,
    string DocType,
    string Description,
    decimal Qty,
    string Uom,
    decimal? Rate,
    decimal? NetTotal,
    decimal? LineTotal,
    bool AmountsHidden,
    string Decision,
    bool AlreadyCancelled,
    bool Invoiced,
    JobActionDto Verdict,
    List<CancelLinePartDto> Parts,
    bool PartsTaken,
    bool ClockRunning,
    decimal ClockedHours,
    bool Done,
    bool CanCharge,
    bool CanReturn,
    long JobRowVersion
);

public record CancelLineResult(
    Guid LineKey,
    string Outcome,
    bool PartsReturned,
    List<string> Notes,
    long JobRowVersion
);
