/*
 * Immutable records that hold a replayed attendance log. AttendanceReplay groups the
 * AttendanceSpan intervals and AttendanceSession pairs with the current state.
 * AttendanceDayMinutes keeps per-date totals separately, so nothing links it to a replay.
 */
namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One interval of an attendance replay - work (Break==false) or break
/// (Break==true). 'Open' marks the spans that are still running at the end of
/// the replay.
/// </summary>
public sealed record AttendanceSpan(DateTimeOffset Start, DateTimeOffset End, bool Break, bool Open);

/// <summary>
/// One worked duty session (a Clock-in .. Clock-out pair). End null while the
/// session is still running.
/// </summary>
public sealed record AttendanceSession(DateTimeOffset Start, DateTimeOffset? End);

/// <summary>
/// The per-employee replay of the time booking log: the current state, the
/// start of the running span, the start of the running session, the
/// closed/open spans and the duty sessions.
/// </summary>
public sealed record AttendanceReplay(string State, DateTimeOffset? Since, DateTimeOffset? SessionStart, IReadOnlyList<AttendanceSpan> Spans, IReadOnlyList<AttendanceSession> Sessions)
{
    /// <summary>
    /// True only for the exact, case-sensitive strings "IN" and "BREAK". Any other State, such as
    /// "in" or an empty string, makes the replay count as closed.
    /// </summary>
    public bool Open => State is "IN" or "BREAK";
}

/// <summary>
/// One local calendar date of an employee's replayed attendance log: the
/// worked and break minutes of that day.
/// </summary>
public sealed record AttendanceDayMinutes(DateOnly Date, int WorkedMinutes, int BreakMinutes);
