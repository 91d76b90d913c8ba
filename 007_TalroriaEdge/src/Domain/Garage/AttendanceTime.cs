/*
 * Turns a worker's raw punch records into timesheet facts. Live drops voids and the punches they
 * name, then sorts the rest with Compare. Replay walks that list through the Next state machine,
 * skipping punches that do not fit, and builds worked spans, break spans and clock-in sessions up
 * to a given moment. CheckInsert reuses Replay through StateAt to refuse a new punch that breaks
 * the sequence, either at its own time or against the next punch after it. ByDate and OnDate cut
 * spans into local-day minutes, and Locate measures a punch against a site.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
///     The pure core of the timesheet. No database, no request, no clock: give it events, it gives back
///     truth.
///     Never compare a kind to a bare string out of this class; compare it to AttendanceKinds.* constants.
/// </summary>
public static class AttendanceTime
{
    /// <summary>A session left open for longer than this is flagged stale.</summary>
    public const double StaleHours = 16;

    /// <summary>
    /// Mean Earth radius in metres, used by the haversine formula in DistanceM.
    /// </summary>
    public const double EarthRadiusM = 6_371_008.8;

    /// <summary>Chronological order. Break ties by id so readings cannot change with the order they were fetched.</summary>
    public static int Compare(AttendanceEvent a, AttendanceEvent b)
    {
        var byTime = a.OccurredAt.CompareTo(b.OccurredAt);
        if (byTime != 0) return byTime;
        // Ties on OccurredAt fall back to RecordedAt, then to the id's 32-digit hex form compared
        // ordinally, so two punches at the same instant always sort the same way.
        var byRecorded = a.RecordedAt.CompareTo(b.RecordedAt);
        return byRecorded != 0 ? byRecorded : string.CompareOrdinal(a.Id.ToString("N"), b.Id.ToString("N"));
    }

    /// <summary>
    /// Collects the ids that void events point at, so Live can drop each target whatever order the
    /// events arrive in.
    /// </summary>
    public static HashSet<Guid> VoidedIds(IEnumerable<AttendanceEvent> events) =>
        events.Where(e => e.Kind == AttendanceKinds.Void).Select(e => e.VoidsEventId!.Value).ToHashSet();

    /// <summary>
    ///     The punches that count, in order: not voids, not anything a void points at.
    /// </summary>
    public static List<AttendanceEvent> Live(IEnumerable<AttendanceEvent> events)
    {
        var all = events.ToList();
        var voided = VoidedIds(all);
        // Only punch kinds survive, so void events themselves are dropped along with the punches
        // they target.
        var punches = all.Where(e => AttendanceKinds.IsPunch(e.Kind) && !voided.Contains(e.Id)).ToList();
        punches.Sort(Compare);
        return punches;
    }

    /// <summary>The state a punch leads to, or null when the state does not take it.</summary>
    public static string? Next(string state, string kind) => (state, kind) switch
    {
        (AttendanceStates.Off, AttendanceKinds.ClockIn) => AttendanceStates.In,
        (AttendanceStates.In, AttendanceKinds.Break) => AttendanceStates.Break,
        (AttendanceStates.Break, AttendanceKinds.Resume) => AttendanceStates.In,
        (AttendanceStates.In or AttendanceStates.Break, AttendanceKinds.ClockOut) => AttendanceStates.Off,
        _ => null
    };

    /// <summary>The words a refusal uses. null when the punch sticks. <paramref name="who"/> is a name, when not the person themselves.</summary>
    public static string? Refusal(string state, string kind, string? who = null)
    {
        if (Next(state, kind) != null) return null;
        var you = who == null;
        string Say(string own, string other) => you ? own : other;
        return (state, kind) switch
        {
            (AttendanceStates.In, AttendanceKinds.ClockIn)
                => Say("You are already clocked in.", $"{who} is already clocked in at that time."),
            (AttendanceStates.Break, AttendanceKinds.ClockIn)
                => Say("You are on a break. Tap Resume to carry on working.", $"{who} is on a break at that time."),
            (AttendanceStates.Off, AttendanceKinds.Break) or (AttendanceStates.Off, AttendanceKinds.Resume)
                => Say("You are not clocked in. Clock in first.", $"{who} is not clocked in at that time."),
            (AttendanceStates.Break, AttendanceKinds.Break)
                => Say("You are already on a break.", $"{who} is already on a break at that time."),
            (AttendanceStates.In, AttendanceKinds.Resume)
                => Say("You are not on a break.", $"{who} is not on a break at that time."),
            (AttendanceStates.Off, AttendanceKinds.ClockOut)
                => Say("You are not clocked in.", $"{who} is not clocked in at that time."),
            _ => "That punch does not fit here."
        };
    }

    /// <summary>Walk a list of live punches. Spans are derived, never stored.</summary>
    public static AttendanceReplay Replay(IEnumerable<AttendanceEvent> liveEvents, DateTimeOffset now)
    {
        // A safety net, not the input you should rely on: callers pass Live().
        var ordered = liveEvents.Where(e => AttendanceKinds.IsPunch(e.Kind) && e.OccurredAt <= now).ToList();
        ordered.Sort(Compare);

        var spans = new List<AttendanceSpan>();
        var sessions = new List<AttendanceSession>();
        var state = AttendanceStates.Off;
        DateTimeOffset? lastMoment = null, lastClockIn = null, stateSince = null;

        foreach (var punch in ordered)
        {
            var next = Next(state, punch.Kind);
            if (next == null) continue;  // a punch already in the table cannot be refused any more, so we step past rather than crash

            // A span covers the time since the previous punch, in the state that punch began.
            // Nothing is added when the new punch falls at the same instant, so zero-length spans
            // never appear. Off time never becomes a span because stateSince is cleared at
            // clock-out.
            if (stateSince is { } since && punch.OccurredAt > since)
                spans.Add(new AttendanceSpan(since, punch.OccurredAt, state == AttendanceStates.Break, false));

            if (punch.Kind == AttendanceKinds.ClockIn) lastClockIn = punch.OccurredAt;
            if (punch.Kind == AttendanceKinds.ClockOut)
            {
                // lastClockIn is set here because Next only accepts a clock-out from In or Break,
                // and only a clock-in can lead to those states.
                sessions.Add(new AttendanceSession(lastClockIn!.Value, punch.OccurredAt));
                lastClockIn = null;
                stateSince = null;
            }
            else
                stateSince = punch.OccurredAt;

            state = next;
            lastMoment = punch.OccurredAt;
        }

        // Still in or on break at the end, the current state runs to now as an open span, and the
        // session has no end. Example: clock-in 08:00, break 12:00, now 12:20 gives a worked span
        // 08:00–12:00 and an open break span 12:00–12:20.
        if (stateSince is { } trailing)
        {
            if (state != AttendanceStates.Off && now > trailing)
                spans.Add(new AttendanceSpan(trailing, now, state == AttendanceStates.Break, true));
            if (state != AttendanceStates.Off)
                sessions.Add(new AttendanceSession(lastClockIn!.Value, null));
        }

        return new AttendanceReplay(state, lastMoment, lastClockIn, spans, sessions);
    }

    /// <summary>
    /// Punches at exactly the given moment are included, so this returns the state after any punch
    /// at that instant.
    /// </summary>
    public static string StateAt(IEnumerable<AttendanceEvent> liveEvents, DateTimeOffset at) =>
        Replay(liveEvents.Where(e => e.OccurredAt <= at), at).State;

    /// <summary>The Server's own forward check, read at the same moment as the insert. null when the punch fits.</summary>
    public static string? CheckInsert(IReadOnlyList<AttendanceEvent> liveEvents, string kind, DateTimeOffset at,
        string? who = null, GarageClock? clock = null)
    {
        var state = StateAt(liveEvents, at);
        var refusal = Refusal(state, kind, who);
        if (refusal != null) return refusal;

        var successor = Next(state, kind);
        var first = liveEvents.Where(e => e.OccurredAt > at)
            .OrderBy(e => e, Comparer<AttendanceEvent>.Create(Compare))
            .FirstOrDefault();
        // Once the punch fits at its own moment, the earliest live punch strictly after it must
        // still follow from the new state. Example: with a resume already at 11:00, inserting a
        // clock-out at 10:00 is refused, because Off does not take Resume.
        if (first == null || Next(successor!, first.Kind) != null) return null;

        // The later punch's time is shown in the garage's zone when a clock is given, else in UTC,
        // with invariant culture so the month name does not depend on the server's culture.
        var when = clock != null
            ? TimeZoneInfo.ConvertTime(first.OccurredAt, clock.Zone).ToString("dd-MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : first.OccurredAt.ToUniversalTime().ToString("dd-MMM HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture);
        return who == null
            ? $"That punch does not fit before your {Words(first.Kind)} at {when}."
            : $"That punch does not fit before {who}'s {Words(first.Kind)} at {when}.";
    }

    /// <summary>
    /// Any kind not listed, including an unknown string, reads as void.
    /// </summary>
    public static string Words(string kind) => kind switch
    {
        AttendanceKinds.ClockIn => "clock-in",
        AttendanceKinds.Break => "break",
        AttendanceKinds.Resume => "resume",
        AttendanceKinds.ClockOut => "clock-out",
        _ => "void"
    };

    /// <summary>
    /// Exactly StaleHours after the session start is not yet stale, because the test is strictly
    /// greater.
    /// </summary>
    public static bool IsStale(AttendanceReplay replay, DateTimeOffset now) =>
        replay.Open && replay.SessionStart is { } start && (now - start).TotalHours > StaleHours;

    /// <summary>
    ///     Overlap of every span of one kind with a window, in seconds. A span that started before
    ///     midnight counts from midnight, not from the whole span: a night shift's morning belongs to the
    ///     day it fell on.
    /// </summary>
    public static double SecondsWithin(IEnumerable<AttendanceSpan> spans, bool onBreak, DateTimeOffset from, DateTimeOffset to) =>
        spans.Where(s => s.Break == onBreak).Sum(s =>
        {
            // Each span is clamped to the window, and a span wholly outside it gives 0. Example: a
            // worked span 22:00–06:00 gives 6 hours to the later day's window and 2 hours to the
            // earlier day's.
            var start = s.Start > from ? s.Start : from;
            var end = s.End < to ? s.End : to;
            return end <= start ? 0 : (end - start).TotalSeconds;
        });

    /// <summary>Whole minutes, halves away from zero. Two machines talking about the same cheque must agree.</summary>
    public static int Minutes(double seconds) => (int)Math.Round(seconds / 60, MidpointRounding.AwayFromZero);

    public static AttendanceDayMinutes OnDate(IReadOnlyList<AttendanceSpan> spans, GarageClock clock, DateOnly date)
    {
        var (from, to) = clock.DayBoundsUtc(date);
        // Seconds are summed per kind before rounding, so 90 seconds becomes 2 minutes and 29
        // seconds becomes 0.
        return new AttendanceDayMinutes(date, Minutes(SecondsWithin(spans, false, from, to)), Minutes(SecondsWithin(spans, true, from, to)));
    }

    /// <summary>One day per date that has time in it, worked or break.</summary>
    public static List<AttendanceDayMinutes> ByDate(IReadOnlyList<AttendanceSpan> spans, GarageClock clock)
    {
        var dates = new SortedSet<DateOnly>();
        // Every local date that a non-empty span touches, from its start's date to its end's date
        // inclusive, becomes a candidate. Dates that end up with no worked or break minutes are
        // dropped by the filter below.
        foreach (var s in spans.Where(s => s.End > s.Start))
            for (var d = clock.LocalDate(s.Start); d <= clock.LocalDate(s.End); d = d.AddDays(1)) dates.Add(d);
        return dates.Select(d => OnDate(spans, clock, d)).Where(m => m.WorkedMinutes > 0 || m.BreakMinutes > 0).ToList();
    }

    public static double DistanceM(double lat1, double lng1, double lat2, double lng2)
    {
        static double Rad(double deg) => deg * Math.PI / 180;
        var dLat = Rad(lat2 - lat1);
        var dLng = Rad(lng2 - lng1);
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        // Min(1, ...) keeps rounding error from pushing Asin's argument past 1 for points on
        // nearly opposite sides of the Earth.
        return 2 * EarthRadiusM * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    /// <returns>(distance_m to two decimal places, fence_flag, reject). fence_flag is never set when there is nothing to measure against.</returns>
    public static (decimal? DistanceM, bool FenceFlag, bool Reject) Locate(
        decimal? lat, decimal? lng, decimal? siteLat, decimal? siteLng, decimal radiusM)
    {
        // Without the punch's own coordinates the punch is rejected. Without the site's
        // coordinates it is accepted, with no distance and no flag.
        if (lat == null || lng == null) return (null, false, true);
        if (siteLat == null || siteLng == null) return (null, false, false);
        var m = DistanceM((double)lat.Value, (double)lng.Value, (double)siteLat.Value, (double)siteLng.Value);
        var rounded = Math.Round((decimal)m, 2, MidpointRounding.AwayFromZero);
        // The flag compares the rounded distance, so a punch exactly at the radius counts as
        // inside.
        return (rounded, rounded > radiusM, false);
    }
}
