namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Pure work-time math (source of truth). Plural events per technician: a clock
/// is IN (on a job + line) or OUT; BREAK/RESUME split the current span into
/// paid work segments. Void-aware fold. No DB/HTTP.
/// </summary>
public static class WorkTime
{
    /// <summary>Stale-open threshold (in hours) shared by Clocked-in + Top-up cards.</summary>
    public const decimal StaleHours = 12m;

    /// <summary>
    /// Stable replay order: occurred_at asc; ties → closes (CLOCK_OUT, BREAK) before
    /// opens (CLOCK_IN, RESUME); then recorded_at, then id. Makes same-instant and
    /// clock-skew handoffs deterministic.
    /// </summary>
    public static int Compare(WorkEvent a, WorkEvent b)
    {
        var c = a.OccurredAt.CompareTo(b.OccurredAt);
        if (c != 0) return c;
        // At the same instant, closes sort before opens. A CLOCK_OUT and a CLOCK_IN at 09:00 then
        // close the old span first instead of closing the new span at zero length.
        c = EndRank(a.Kind).CompareTo(EndRank(b.Kind));
        if (c != 0) return c;
        c = a.RecordedAt.CompareTo(b.RecordedAt);
        // Ordinal comparison of the "N" form gives a total order that does not depend on culture.
        // Replay therefore never depends on the input order.
        return c != 0 ? c : string.CompareOrdinal(a.Id.ToString("N"), b.Id.ToString("N"));
    }

    private static int EndRank(string kind) => kind is WorkKinds.ClockOut or WorkKinds.Break ? 0 : 1;

    /// <summary>Events that still count: not a VOID, and not targeted by any VOID.</summary>
    public static List<WorkEvent> Live(IEnumerable<WorkEvent> events)
    {
        var all = events.ToList();
        // Only VOID events build this set, so a VOID always carries VoidsId. A VOID aimed at
        // another VOID does not revive its target, because VOIDs themselves are dropped on the
        // next line.
        var voided = all.Where(e => e.Kind == WorkKinds.Void).Select(e => e.VoidsId!.Value).ToHashSet();
        var live = all.Where(e => e.Kind != WorkKinds.Void && !voided.Contains(e.Id)).ToList();
        // Sorting here gives every caller the replay order without sorting again.
        live.Sort(Compare);
        return live;
    }

    /// <summary>
    /// Exact hours between two instants, zero when the end is not after the
    /// start. Rounding happens only at display/export.
    /// </summary>
    public static decimal Hours(DateTimeOffset start, DateTimeOffset end) => end <= start ? 0m : (end - start).Ticks / TicksPerHour;

    /// <summary>
    /// Decimal division keeps fractional hours exact. For example, 90 minutes gives 1.5 rather than
    /// an integer-truncated 1.
    /// </summary>
    private const decimal TicksPerHour = TimeSpan.TicksPerHour;

    /// <summary>
    /// Exact hours of a segment. Rounding happens on TECHNICIAN+LINE
    /// totals (see <see cref="RoundedParts"/>), never per segment.
    /// </summary>
    public static decimal Hours(WorkSegment segment) => Hours(segment.Start, segment.End);

    /// <summary>
    /// The portion of a segment that falls in <c>[from, to)</c>.
    /// </summary>
    public static decimal HoursWithin(WorkSegment segment, DateTimeOffset from, DateTimeOffset to)
    {
        // Clamps the segment to the window. If they do not overlap, end is not after start and
        // Hours returns 0.
        var start = segment.Start > from ? segment.Start : from;
        var end = segment.End < to ? segment.End : to;
        return Hours(start, end);
    }

    /// <summary>
    /// Half-up display rounding, applied once to a finished total (per
    /// technician+line part or the day total) — never per segment.
    /// </summary>
    public static decimal Round(decimal hours) => decimal.Round(hours, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Rounds each technician+line part of a segment collection once (half-up
    /// to 2dp). Day totals must be derived by summing these already-rounded
    /// parts, never by re-summing the underlying raw worked minutes/hours.
    /// </summary>
    public static Dictionary<(Guid TechnicianId, Guid? LineKey), decimal> RoundedParts(IEnumerable<WorkSegment> segments) =>
        segments
            .GroupBy(s => (s.TechnicianId, s.LineKey))
            .ToDictionary(g => g.Key, g => Round(g.Sum(Hours)));

    /// <summary>Technician-hours for the garage-local calendar day <paramref name="date"/>.</summary>
    public static decimal HoursOnDate(IEnumerable<WorkSegment> segments, GarageClock clock, DateOnly date)
    {
        // Day bounds come from the garage clock, so a day with a DST shift can run 23 or 25 hours.
        var (start, end) = clock.DayBoundsUtc(date);
        return segments.Sum(s => HoursWithin(s, start, end));
    }

    /// <summary>
    /// Splits one segment into one fragment per garage-local day it touches.
    /// A segment that ends exactly at a day boundary yields nothing for that
    /// next day.
    /// </summary>
    public static IEnumerable<(DateOnly Day, decimal Hours)> SplitByDate(WorkSegment segment, GarageClock clock)
    {
        if (segment.End <= segment.Start) yield break;
        // Iterates over local dates, not UTC ones, so a segment from 22:00 to 02:00 local yields
        // two fragments, for example 2h on each day.
        var day = clock.LocalDate(segment.Start);
        var last = clock.LocalDate(segment.End);
        while (day <= last)
        {
            var (start, end) = clock.DayBoundsUtc(day);
            var hours = HoursWithin(segment, start, end);
            // Skips zero-length fragments. A segment ending exactly at local midnight adds nothing
            // for the next day.
            if (hours > 0m) yield return (day, hours);
            day = day.AddDays(1);
        }
    }

    /// <summary>
    /// Billable hours sold for an estimate line: the sum of the estimated
    /// hours of the line's current assignment. A line with none falls back to
    /// its own qty when its UoM is <c>HR</c>; any other UoM contributes no sold
    /// hours.
    /// </summary>
    public static decimal SoldHours(IEnumerable<decimal?> currentAssignmentEstHours, decimal qty, string? uomCode)
    {
        // An assignment list that is empty or all-null falls through to the unit rule below.
        var components = currentAssignmentEstHours.Where(h => h.HasValue).Select(h => h!.Value).ToList();
        // Null estimates are dropped. Only when every current assignment lacks an estimate does
        // the line fall back to qty. A sum of 0 from real zero estimates still wins.
        if (components.Count > 0) return components.Sum();
        // The unit is trimmed and compared without regard to case, so " hr " counts as HR. Null or
        // any other unit sells 0 hours even when qty is set.
        return string.Equals(uomCode?.Trim(), "HR", StringComparison.OrdinalIgnoreCase) ? qty : 0m;
    }

    /// <summary>Per-technician clock states from the live, voided-excluded event set.</summary>
    public static TechnicianClock Replay(Guid technicianId, IEnumerable<WorkEvent> liveEvents, DateTimeOffset now)
    {
        var events = liveEvents.Where(e => e.TechnicianId == technicianId && WorkKinds.IsClock(e.Kind)).ToList();
        events.Sort(Compare);

        var segments = new List<WorkSegment>();
        var sessions = new List<WorkSession>();
        var state = "OUT";                 // OUT | IN | BREAK
        WorkEvent? session = null;         // current CLOCK_IN span (job+line+manual)
        DateTimeOffset? segmentStart = null; // start of the current paid (IN) segment

        void CloseSegment(DateTimeOffset at)
        {
            // A BREAK leaves segmentStart null, so a CLOCK_OUT after a BREAK adds no segment for
            // the break.
            if (session is null || segmentStart is null) return;
            segments.Add(new WorkSegment(technicianId, session.JobId, session.LineKey, segmentStart.Value, at, false, session.IsManual));
            segmentStart = null;
        }

        void CloseSession(DateTimeOffset at)
        {
            if (session is null) return;
            sessions.Add(new WorkSession(technicianId, session.JobId, session.LineKey, session.OccurredAt, at, session.IsManual));
            session = null;
        }

        DateTimeOffset? breakStart = null;
        DateTimeOffset? lastClockOut = null;
        foreach (var e in events)
        {
            // BREAK/RESUME/CLOCK_OUT for another job than the running session's are ignored.
            if (e.Kind != WorkKinds.ClockIn && session is not null && e.JobId != session.JobId)
                continue;
            switch (e.Kind)
            {
                case WorkKinds.ClockIn: // first clock-in, or an internal line switch (no OUT)
                    // A CLOCK_IN while IN closes the running segment at the same instant. A
                    // CLOCK_IN while on BREAK has no open segment, so only the session closes and
                    // the break time stays unpaid.
                    if (state == "IN") CloseSegment(e.OccurredAt);
                    if (state != "OUT") CloseSession(e.OccurredAt);
                    session = e;
                    segmentStart = e.OccurredAt;
                    breakStart = null;
                    state = "IN";
                    break;
                case WorkKinds.Break:
                    // A BREAK while OUT or already on BREAK is ignored, as is a RESUME that does
                    // not follow a BREAK.
                    if (state != "IN") break;
                    CloseSegment(e.OccurredAt);
                    breakStart = e.OccurredAt;
                    state = "BREAK";
                    break;
                case WorkKinds.Resume:
                    if (state != "BREAK") break;
                    segmentStart = e.OccurredAt;
                    breakStart = null;
                    state = "IN";
                    break;
                case WorkKinds.ClockOut:
                    if (state == "OUT") break;
                    if (state == "IN") CloseSegment(e.OccurredAt);
                    CloseSession(e.OccurredAt);
                    breakStart = null;
                    // The session stays null after this, so the job filter above no longer applies
                    // until the next CLOCK_IN.
                    lastClockOut = e.OccurredAt;
                    state = "OUT";
                    break;
            }
        }

        // These are null when the last event was a CLOCK_OUT, since CloseSession cleared session.
        var jobId = session?.JobId;
        var lineKey = session?.LineKey;
        var sessionStart = session?.OccurredAt;
        if (session is not null)
        {
            if (state == "IN" && segmentStart is not null)
                segments.Add(new WorkSegment(technicianId, session.JobId, session.LineKey, segmentStart.Value, now > segmentStart.Value ? now : segmentStart.Value, true, session.IsManual));
            // The open session is always reported with a null end, even while on BREAK, so callers
            // can tell a running session from a closed one.
            sessions.Add(new WorkSession(technicianId, session.JobId, session.LineKey, session.OccurredAt, null, session.IsManual));
        }

        return new TechnicianClock(technicianId, state, jobId, lineKey, sessionStart, breakStart,
            lastClockOut, segments, sessions);
    }

    /// <summary>Clock states for every technician referenced in the events.</summary>
    public static Dictionary<Guid, TechnicianClock> ReplayAll(IEnumerable<WorkEvent> liveEvents, DateTimeOffset now)
    {
        var events = liveEvents.Where(e => e.TechnicianId is not null && WorkKinds.IsClock(e.Kind)).ToList();
        // Each technician gets a separate Replay over the filtered list. Technicians with no clock
        // events are absent from the result, not reported as OUT.
        return events.Select(e => e.TechnicianId!.Value).Distinct().ToDictionary(t => t, t => Replay(t, events, now));
    }

    /// <summary>Running session hours for a clock (0 when not clocked in).</summary>
    public static decimal RunningHours(TechnicianClock clock)
    {
        if (clock.SessionStart is not { } start) return 0m;
        // Counts only segments that start at or after the session's start, so work closed before
        // the latest CLOCK_IN (an earlier line or job) is left out. Segments cut by a BREAK still
        // count.
        return clock.Segments.Where(s => s.Start >= start).Sum(Hours);
    }

    /// <summary>True when the open session has been running for more than <see cref="StaleHours"/>.</summary>
    public static bool IsStale(TechnicianClock clock, DateTimeOffset now) => clock.SessionStart is { } start && Hours(start, now) > StaleHours;

    /// <summary>Latest assignment event per (line, technician).</summary>
    public static Dictionary<(Guid LineKey, Guid TechnicianId), WorkEvent> LatestAssignments(IEnumerable<WorkEvent> liveEvents) =>
        liveEvents.Where(e => e.LineKey is not null && e.TechnicianId is not null && e.Kind is WorkKinds.Assign or WorkKinds.Unassign)
            .GroupBy(e => (e.LineKey!.Value, e.TechnicianId!.Value))
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e, Comparer<WorkEvent>.Create(Compare)).Last());

    /// <summary>Current assignment rows only (where the latest is an ASSIGN).</summary>
    public static Dictionary<(Guid LineKey, Guid TechnicianId), WorkEvent> CurrentAssignments(IEnumerable<WorkEvent> liveEvents) =>
        LatestAssignments(liveEvents).Where(kv => kv.Value.Kind == WorkKinds.Assign).ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>Lines with a closing mark (latest mark wins, a re-open clears it).</summary>
    public static Dictionary<Guid, bool> DoneLines(IEnumerable<WorkEvent> liveEvents) =>
        LatestMark(liveEvents).ToDictionary(kv => kv.Key, kv => kv.Value != WorkKinds.LineReopen);

    /// <summary>
    /// Garage review outcome per line: latest LINE_NOT_NEEDED/LINE_CARRIED wins, a
    /// LINE_REOPEN clears it. Lines with no outcome are absent, i.e. "pending".
    /// </summary>
    public static Dictionary<Guid, string> LineOutcomes(IEnumerable<WorkEvent> liveEvents) =>
        LatestMark(liveEvents).Where(kv => kv.Value != WorkKinds.LineReopen)
            .ToDictionary(kv => kv.Key, kv => kv.Value switch
            {
                WorkKinds.LineNotNeeded => LineOutcome.NotNeeded,
                WorkKinds.LineCarried => LineOutcome.Carried,
                _ => LineOutcome.Done,
            });

    /// <summary>Latest line-mark event kind per line (DONE / NOT_NEEDED / CARRIED / reopen).</summary>
    private static Dictionary<Guid, string> LatestMark(IEnumerable<WorkEvent> liveEvents) =>
        liveEvents.Where(e => e.Kind is WorkKinds.LineDone or WorkKinds.LineReopen or WorkKinds.LineNotNeeded or WorkKinds.LineCarried)
            .GroupBy(e => e.LineKey!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e, Comparer<WorkEvent>.Create(Compare)).Last().Kind);

    /// <summary>Parts logged as taken (latest PART_TAKEN wins, a PART_RETURNED clears it).</summary>
    public static Dictionary<Guid, bool> PartsTaken(IEnumerable<WorkEvent> liveEvents) =>
        Latest(liveEvents, WorkKinds.PartTaken, WorkKinds.PartReturned);

    /// <summary>
    /// A line is true only when its latest event is the "on" kind. Ties at the same instant fall
    /// back to the replay order, because Compare ranks these kinds equally.
    /// </summary>
    private static Dictionary<Guid, bool> Latest(IEnumerable<WorkEvent> liveEvents, string on, string off) =>
        liveEvents.Where(e => e.Kind == on || e.Kind == off)
            .GroupBy(e => e.LineKey!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e, Comparer<WorkEvent>.Create(Compare)).Last().Kind == on);
}
