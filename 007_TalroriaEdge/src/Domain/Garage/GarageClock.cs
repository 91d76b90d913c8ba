using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The garage's local calendar: what counts as "today", "yesterday" and a wall-clock day, per the company's
/// display timezone (<see cref="RegionalSettingKey"/>, IANA id, default <see cref="DefaultZoneId"/>). One instant
/// ties it together, so the tile counts and the bay-history windows land in the same calendar at the same
/// moments. A company without a timezone set reads in the default zone; an id .NET cannot resolve falls back
/// to the host zone and flags it rather than failing a report mid-shift.
/// </summary>
public sealed class GarageClock
{
    /// <summary>
    /// The settings key whose JSON value holds the timezone, under either "timezone" or "Timezone".
    /// </summary>
    public const string RegionalSettingKey = "display.regional";
    public const string DefaultZoneId = "Asia/Dubai";

    private GarageClock(DateTimeOffset asOf, TimeZoneInfo zone, bool fallback)
    {
        AsOf = asOf;
        Zone = zone;
        Fallback = fallback;
        // Today is fixed when the clock is built, from AsOf in the zone. It never moves while the
        // instance lives.
        Today = LocalDate(asOf);
    }

    /// <summary>The instant this clock is anchored at — every count read off this clock shares it.</summary>
    public DateTimeOffset AsOf { get; }

    /// <summary>
    /// A resolved zone, or the host zone when Fallback is set.
    /// </summary>
    public TimeZoneInfo Zone { get; }

    /// <summary>True when the configured zone could not be resolved and the host zone is in use.</summary>
    public bool Fallback { get; }

    /// <summary>
    /// The local date of AsOf, which is the base for DaysSince and FirstOfLastMonth.
    /// </summary>
    public DateOnly Today { get; }

    /// <summary>The first of the last month in the garage's calendar.</summary>
    public DateOnly FirstOfLastMonth => new DateOnly(Today.Year, Today.Month, 1).AddMonths(-1);

    public DateOnly LocalDate(DateTimeOffset instant) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(instant, Zone).DateTime);

    /// <summary>UTC bounds of one local calendar day: midnight to midnight.</summary>
    public (DateTimeOffset Start, DateTimeOffset End) DayBoundsUtc(DateOnly day) =>
        (LocalMidnightUtc(day), LocalMidnightUtc(day.AddDays(1)));

    /// <summary>Calendar days since <paramref name="from"/>, never negative.</summary>
    public int DaysSince(DateOnly from) => Math.Max(Today.DayNumber - from.DayNumber, 0);

    /// <summary>
    /// Midnight of the local day, as UTC. A skipped midnight (gap days: the wall clock jumps past it) is walked
    /// forward to the first valid quarter hour; an ambiguous one (the day repeats) is taken at the larger offset,
    /// so a day the clock lived twice stays whole instead of being cut in two.
    /// </summary>
    private DateTimeOffset LocalMidnightUtc(DateOnly day)
    {
        DateTime local = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        // Steps forward in 15-minute increments until it reaches a wall time that exists. This
        // covers transitions that fall on quarter hours.
        while (Zone.IsInvalidTime(local))
        {
            local = local.AddMinutes(15);
        }

        // The larger offset is the earlier instant of the repeated hour, so the day starts at its
        // first midnight.
        TimeSpan offset = Zone.IsAmbiguousTime(local)
            ? Zone.GetAmbiguousTimeOffsets(local).Max()
            : Zone.GetUtcOffset(local);
        // The local time is kept as Unspecified, so the DateTimeOffset constructor takes the
        // offset without checking it against the host zone.
        return new DateTimeOffset(local, offset).ToUniversalTime();
    }

    /// <summary>
    /// The garage clock, anchored at <paramref name="asOf"/> (now when omitted). Pass both injection
    /// points to make a call site deterministic: a fixed instant, and the zone it should be read in.
    /// </summary>
    public static async Task<GarageClock> CreateAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        DateTimeOffset? asOf = null, TimeZoneInfo? zone = null, CancellationToken ct = default)
    {
        DateTimeOffset instant = asOf ?? DateTimeOffset.UtcNow;
        if (zone is not null)
        {
            // An injected zone skips the settings lookup and is never marked as a fallback.
            return new GarageClock(instant, zone, false);
        }

        const string Sql = @"SELECT COALESCE(value->>'timezone', value->>'Timezone') FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";

        // Returns null when no setting row exists or when neither key is present. For treats
        // either case as the default zone.
        string? configured = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(Sql,
            new { CompanyId = companyId, Key = RegionalSettingKey }, tx, cancellationToken: ct));
        return For(instant, configured);
    }

    /// <summary>Just the calendar day on the garage's clock — for callers that need nothing else.</summary>
    public static async Task<DateOnly> TodayAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        CancellationToken ct = default) =>
        (await CreateAsync(conn, tx, companyId, ct: ct)).Today;

    /// <summary>Pure: a clock over the configured id, the default when blank, or the host zone when the id does not resolve.</summary>
    public static GarageClock For(DateTimeOffset asOf, string? zoneId)
    {
        (TimeZoneInfo zone, bool fallback) = ResolveZone(zoneId);
        return new GarageClock(asOf, zone, fallback);
    }

    /// <summary>Builds a clock over an already-resolved zone, with the caller's fallback flag.</summary>
    public static GarageClock For(DateTimeOffset asOf, TimeZoneInfo zone, bool fallback = false) =>
        new GarageClock(asOf, zone, fallback);

    /// <summary>
    /// Resolves an IANA id on this host, <see cref="DefaultZoneId"/> when blank. An unknown or invalid id
    /// falls back to the host zone.
    /// </summary>
    public static (TimeZoneInfo Zone, bool Fallback) ResolveZone(string? zoneId)
    {
        // Only a null or blank id selects the default. Surrounding whitespace is trimmed before
        // the lookup.
        string id = string.IsNullOrWhiteSpace(zoneId) ? DefaultZoneId : zoneId.Trim();
        try
        {
            return (TimeZoneInfo.FindSystemTimeZoneById(id), false);
        }
        catch (TimeZoneNotFoundException)
        {
            // Falling back to the host zone means the reported days follow the server's clock, and
            // Fallback lets callers show this.
            return (TimeZoneInfo.Local, true);
        }
        catch (InvalidTimeZoneException)
        {
            return (TimeZoneInfo.Local, true);
        }
    }
}
