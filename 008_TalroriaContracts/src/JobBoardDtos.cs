using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

// The facts BEHIND board tiles that need an aggregate — how many lines are complete, clocked versus
// sold time, running clocks, the people on the job, the bay it sits in. The coordinator derives the
// colour from these; the badge itself comes from JobLifecycle.

// A pill and how many jobs carry it, already anchored to the same instant the app filters by.
public record JobTileDto(string Key, int Count);

/// <summary>
/// Per-job inputs for the job board's tile colour. DoneLineCount is counted out of LineCount, and
/// ClockedHours is compared with SoldHours; Bay is null when no bay is given.
/// </summary>
public record JobBoardFactsDto(
    Guid JobId,
    int LineCount,
    int DoneLineCount,
    decimal ClockedHours,
    decimal SoldHours,
    int RunningClockCount,
    List<string> Technicians,
    string? Bay = null);
