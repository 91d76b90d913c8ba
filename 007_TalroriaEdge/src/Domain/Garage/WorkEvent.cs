namespace Talroria.Edge.Domain.Garage;

/// <summary>Garage work event kinds. Pure.</summary>
public static class WorkKinds
{
    /// <summary>
    /// Kinds are stored as plain strings on WorkEvent.Kind, so changing a value breaks matching
    /// against events already recorded.
    /// </summary>
    public const string Assign = "ASSIGN", Unassign = "UNASSIGN";
    public const string ClockIn = "CLOCK_IN", Break = "BREAK", Resume = "RESUME", ClockOut = "CLOCK_OUT";
    public const string LineDone = "LINE_DONE", LineReopen = "LINE_REOPEN", LineNotNeeded = "LINE_NOT_NEEDED", LineCarried = "LINE_CARRIED";
    public const string PartTaken = "PART_TAKEN", PartReturned = "PART_RETURNED";
    public const string SubworkSent = "SUBWORK_SENT", SubworkBack = "SUBWORK_BACK";
    /// <summary>
    /// A VOID event names the event it cancels through VoidsId rather than carrying its own
    /// payload.
    /// </summary>
    public const string Void = "VOID";

    /// <summary>
    /// Holds the same four kinds that IsClock tests; if a clock kind is added, both must change
    /// together.
    /// </summary>
    public static readonly string[] Clock = [ClockIn, Break, Resume, ClockOut];
    /// <summary>
    /// Compares ordinally and case-sensitively, so "clock_in" is not a clock kind, and a null kind
    /// gives false.
    /// </summary>
    public static bool IsClock(string kind) => kind is ClockIn or Break or Resume or ClockOut;
}

/// <summary>
/// One event in the garage event streams.
/// OccurredAt = when it happened; RecordedAt = when registered.
/// VOID references a prior event through VoidsId. Pure domain.
/// </summary>
public sealed record WorkEvent(
    Guid Id,
    string Kind,
    Guid JobId,
    Guid? TechnicianId,
    Guid? LineKey,
    DateTimeOffset OccurredAt,
    DateTimeOffset RecordedAt,
    bool IsManual = false,
    Guid? VoidsId = null,
    decimal? EstHours = null,
    Guid? RefDocId = null);

/// <summary>
/// One contiguous interval of work by a technician on a job, optionally on one line.
/// </summary>
public sealed record WorkSegment(
    Guid TechnicianId,
    Guid JobId,
    Guid? LineKey,
    DateTimeOffset Start,
    DateTimeOffset End,
    bool Open,
    bool IsManual);
