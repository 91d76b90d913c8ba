using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>The Workshop screen of a Job — what's laid on, who's on it, the log, and the status.</summary>
public record JobWorkshopDto(
    Guid JobId,
    string JobNo,
    string Mode,
    bool Closed,
    int LineCount,
    int DoneLineCount,
    decimal SoldHours,
    decimal ClockedHours,
    List<WorkLineDto> Lines,
    List<WorkClockDto> Technicians,
    List<WorkLogRowDto> Log,
    bool AmountsHidden,
    string AsAt);
