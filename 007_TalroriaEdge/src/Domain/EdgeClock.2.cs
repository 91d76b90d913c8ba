using System.Threading;

namespace Talroria.Edge.Domain;

/// <summary>
/// The one clock the Edge reads in-process: <see cref="UtcNow"/> stamping and the local
/// "today" a posted event is recorded on, resolved from the standard .NET <c>TimeZoneInfo</c>.
///
/// The zone is the host's — the site, not the user or the request; the posted instant is UTC
/// regardless.
/// </summary>
public static class EdgeClock
{
    /// <summary>
    /// AsyncLocal scopes a pinned clock to the current async flow and the tasks it starts. Tests
    /// running in parallel therefore do not see each other's fake time.
    /// </summary>
    private static readonly AsyncLocal<Fixed?> Override = new();

    public static DateTimeOffset UtcNow => Override.Value?.UtcNow ?? DateTimeOffset.UtcNow;

    /// <summary>The host's zone — the site, not the user, not the request.</summary>
    public static TimeZoneInfo Zone => Override.Value?.Zone ?? TimeZoneInfo.Local;

    /// <summary>Today as the site's calendar reads it.</summary>
    public static DateOnly LocalToday => LocalDate(UtcNow.UtcDateTime);

    /// <summary>A UTC instant rendered on its local calendar — the date a dated record is filed under.</summary>
    public static DateOnly LocalDate(DateTime utcInstant)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(new DateTimeOffset(DateTime.SpecifyKind(utcInstant, DateTimeKind.Utc)), Zone).DateTime);

    /// <summary>
    /// What dated rows must store: a local date+time read under the site zone, as a UTC instant. A
    /// time over a gap (Europe/Dublin's 01:00-01:59 on 2023-03-26 — the clocks have jumped that hour
    /// away) lands an hour later, the earliest real instant the user can have chosen.
    /// </summary>
    public static DateTime LocalToUtc(DateOnly date, TimeOnly time)
    {
        // The kind must be Unspecified so ConvertTimeToUtc reads the value as wall-clock time in
        // Zone.
        var local = DateTime.SpecifyKind(date.ToDateTime(time), DateTimeKind.Unspecified);
        // A time inside a spring-forward gap does not exist in the zone, and converting it would
        // throw. Moving it one hour on gives the first real instant after the jump.
        if (Zone.IsInvalidTime(local)) { local = local.AddHours(1); }
        return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(local, Zone), DateTimeKind.Utc);
    }

    /// <summary>
    /// Pins UtcNow (and the zone) for the current async flow — the test clock. Disposing the
    /// returned handle restores the previous setting.
    /// </summary>
    public static IDisposable Fake(DateTimeOffset utcNow, TimeZoneInfo zone)
    {
        // The previous override is kept so nested Fake calls unwind in order when disposed.
        var previous = Override.Value;
        Override.Value = new Fixed(utcNow, zone);
        return new Restore(previous);
    }

    private sealed record Fixed(DateTimeOffset UtcNow, TimeZoneInfo Zone);
    private sealed class Restore(Fixed? previous) : IDisposable
    {
        /// <summary>
        /// This restores the value captured at the time of the Fake call, not null, so disposing an
        /// inner fake returns to the outer one.
        /// </summary>
        public void Dispose() => Override.Value = previous;
    }
}
