/*
 * Supplies the current instant and the books' calendar date, and converts between stored UTC
 * instants and local dates and times in the books' zone. Fake places a fixed instant and zone in
 * an AsyncLocal that every member reads first. When none is set, members fall back to the system
 * clock and the host's local zone. Disposing the handle Fake returns puts back whatever was set
 * before.
 */
namespace Talroria.Edge.Domain;

/// <summary>
/// The single place a write asks "what is today" — and what the books call today.
/// </summary>
/// <remarks>
/// The books' timezone is the host's local zone. Tests can pin both the clock and the
/// zone with <see cref="Fake"/>.
/// </remarks>
public static class EdgeClock
{
    /// <summary>Honoured ONLY inside <see cref="Fake"/>; flows with the async context.</summary>
    private static readonly System.Threading.AsyncLocal<Fixed?> Override = new();
    private sealed record Fixed(DateTimeOffset UtcNow, TimeZoneInfo Zone);
    private sealed class Restore(Fixed? previous) : IDisposable
    {
        /// <summary>
        /// Disposing an outer handle before an inner one would leave the inner fake's saved value
        /// in place, so fakes must be disposed innermost first.
        /// </summary>
        public void Dispose() => Override.Value = previous;
    }

    /// <summary>Nested fakes restore the outer one — so save-and-restore, never
    /// clear-to-null.</summary>
    public static IDisposable Fake(DateTimeOffset utcNow, TimeZoneInfo zone)
    {
        Fixed? previous = Override.Value;
        // The value flows into awaited continuations and tasks started after this point. A value
        // set in a child async context does not flow back, so a fake covers only this flow.
        Override.Value = new Fixed(utcNow, zone);
        return new Restore(previous);
    }

    public static DateTimeOffset UtcNow => Override.Value?.UtcNow ?? DateTimeOffset.UtcNow;

    /// <summary>The BOOKS' timezone — where a posting date's month is decided.</summary>
    public static TimeZoneInfo Zone => Override.Value?.Zone ?? TimeZoneInfo.Local;

    /// <summary>The local calendar date right now — the ONLY correct default for a posting date.</summary>
    public static DateOnly LocalToday => LocalDate(UtcNow.UtcDateTime);

    /// <summary>The local calendar date of a stored instant (everything Postgres keeps in UTC).</summary>
    public static DateOnly LocalDate(DateTime utcInstant)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
            new DateTimeOffset(DateTime.SpecifyKind(utcInstant, DateTimeKind.Utc)), Zone).DateTime);

    /// <summary>A local wall clock as the UTC instant it names — the direction for a typed
    /// date being stored (<see cref="LocalDate"/>'s reverse).</summary>
    public static DateTime LocalToUtc(DateOnly date, TimeOnly time)
    {
        DateTime local = DateTime.SpecifyKind(date.ToDateTime(time), DateTimeKind.Unspecified);
        // A date inside the spring-forward gap has no such hour; the instant it names is
        // the NEXT one.
        if (Zone.IsInvalidTime(local)) local = local.AddHours(1);
        return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(local, Zone), DateTimeKind.Utc);
    }
}
