/*
 * String constants name the attendance event kinds. VOID is not a punch, so it is left out of both
 * Punches and IsPunch. An event records both when it occurred and when it was recorded, plus flags
 * for manual, offline, off-site or location-less capture.
 */
namespace Talroria.Edge.Domain.Garage;

public static class AttendanceKinds
{
    public const string ClockIn = "CLOCK_IN";
    public const string Break = "BREAK";
    public const string Resume = "RESUME";
    public const string ClockOut = "CLOCK_OUT";
    public const string Void = "VOID";
    public static readonly string[] Punches = { ClockIn, Break, Resume, ClockOut };
    /// <summary>
    /// Checks the same four kinds as Punches. The comparison is exact and case-sensitive.
    /// </summary>
    public static bool IsPunch(string kind) => kind == ClockIn || kind == Break || kind == Resume || kind == ClockOut;
}

public sealed record AttendanceEvent(
    Guid Id, Guid EmployeeId, string Kind, DateTimeOffset OccurredAt, DateTimeOffset RecordedAt,
    bool IsManual = false, bool IsOffline = false, bool AwayFromSite = false, bool NoLocation = false,
    Guid? VoidsEventId = null);
