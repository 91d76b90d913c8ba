/*
 * Serves the workshop attendance endpoints, and every handler runs through RunAsync. RunAsync
 * applies the garage module gate, resolves the caller and checks the endpoint's permission. It
 * turns WorkshopException and PostgreSQL deadlocks into error results. Each handler validates its
 * query text, opens its own connection, picks a clock and hands the work to GarageAttendanceStore.
 * Public handlers pass a null clock, so the company clock is used; the internal Core variants
 * accept a GarageClock so that "today" and punch times can be fixed from outside.
 */
using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>Technician time punches — the "Attendance / Bay log" sidebar feature.</summary>
/// <remarks>
/// Three permissions gate the endpoints: <c>garage.attendance.clock</c> for the caller's own punch
/// state and punches, <c>garage.attendance.view</c> for the board, timesheet, day events and settings,
/// and <c>garage.attendance.manage</c> for corrections, voids and saving the settings.
/// </remarks>
public static class GarageAttendanceApi
{
    public const string ClockKey = "garage.attendance.clock";
    public const string ViewKey = "garage.attendance.view";
    public const string ManageKey = "garage.attendance.manage";

    /// <summary>Longest from..to window allowed on a timesheet read — a guard, not a policy.</summary>
    internal const int MaxTimesheetDays = 93;

    /// <summary>Farthest a requested work date or day may sit from today (generous guard rail).</summary>
    internal const int MaxDateDistanceDays = 3653;

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/attendance/me", MeAsync);
        api.MapPost("/garage/attendance/clock", ClockAsync);
        api.MapGet("/garage/attendance/board", BoardAsync);
        api.MapGet("/garage/attendance/timesheet", TimesheetAsync);
        api.MapGet("/garage/attendance/events", EventsAsync);
        api.MapPost("/garage/attendance/corrections", CorrectAsync);
        // The {id:guid} route constraint means a non-GUID id never matches this route, so
        // VoidAsync always receives a parsed Guid.
        api.MapPost("/garage/attendance/events/{id:guid}/void", VoidAsync);
        api.MapGet("/garage/attendance/settings", SettingsAsync);
        api.MapPut("/garage/attendance/settings", SaveSettingsAsync);
    }

    /// <summary>The calling user's identity + branch scope — read from the same sources GarageAccess uses.</summary>
    private static async Task<AttendanceCaller> WhoAsync(RequestScope scope, CancellationToken ct)
    {
        // The whole-company flag and the allowed-branch list from GarageAccess travel inside
        // AttendanceCaller with the company and user ids, and every store call receives that
        // record.
        var (all, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);
        var cid = await scope.CompanyIdAsync(ct);
        var uid = await scope.UserIdAsync(ct);
        return new AttendanceCaller(cid, uid, await scope.UserAsync(ct), all, allowed);
    }

    /// <summary>A garage-level permission check; a missing permission is a Forbidden result.</summary>
    private static IResult? Need(AttendanceCaller who, string key) =>
        who.Has(key) ? null : ApiErrors.Forbidden($"Missing permission {key}.");

    /// <summary>
    /// The shared edge given to the service methods: the module gate, caller + permission,
    /// domain failures as their error shape, and a deadlock answered as a CONFLICT to try again.
    /// </summary>
    private static async Task<IResult> RunAsync(IEntitlements ent, RequestScope scope, string key, CancellationToken ct,
        Func<AttendanceCaller, Task<IResult>> body)
    {
        // The module gate is checked before the caller is resolved, so a disabled module returns
        // without touching the request scope or the database.
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        var who = await WhoAsync(scope, ct);
        // A permission failure returns here, before the body runs, so denied requests never open a
        // connection.
        if (Need(who, key) is { } denied) return denied;
        // Only WorkshopException and deadlocks are translated; any other exception, including
        // other PostgreSQL errors, propagates unchanged.
        try { return await body(who); }
        catch (WorkshopException domain) { return domain.ToResult(); }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            // PostgreSQL aborts one of the deadlocked transactions, so nothing from this attempt
            // is kept and resending the same request is the remedy the message asks for.
            return ApiErrors.Conflict("CONCURRENT_UPDATE", "This is being updated by someone else. Try again in a moment.");
        }
    }

    /// <summary>The given clock, or else the caller's company clock.</summary>
    private static async Task<GarageClock> ClockOfAsync(NpgsqlConnection conn, AttendanceCaller who,
        GarageClock? clockOverride, CancellationToken ct) =>
        clockOverride ?? await GarageClock.CreateAsync(conn, null, who.CompanyId, ct: ct);

    /// <summary>
    /// Returns true with null for blank text, so callers can apply their own default. It returns
    /// false when the trimmed text is not exactly four-digit year, two-digit month and two-digit
    /// day, or when it lies more than MaxDateDistanceDays from today. A date 3653 days away passes
    /// and one 3654 days away fails.
    /// </summary>
    private static bool TryDate(string? text, out DateOnly? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true; // absent is fine — callers default it
        if (!DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return false;
        // The distance is measured from today's UTC date, not from the GarageClock date that
        // handlers use as their default.
        if (Math.Abs(d.DayNumber - DateOnly.FromDateTime(DateTime.UtcNow).DayNumber) > MaxDateDistanceDays) return false;
        value = d;
        return true;
    }

    /// <summary>My punch state.</summary>
    public static Task<IResult> MeAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        MeCoreAsync(ent, db, scope, null, ct);

    internal static Task<IResult> MeCoreAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        GarageClock? clockOverride, CancellationToken ct) =>
        RunAsync(ent, scope, ClockKey, ct, async who =>
        {
            // The connection is disposed when the lambda returns, and the clock is created on this
            // same connection before the store call uses it.
            await using var conn = await db.OpenConnectionAsync(ct);
            return Results.Ok(await GarageAttendanceStore.MeAsync(conn, who, await ClockOfAsync(conn, who, clockOverride, ct), ct));
        });

    /// <summary>Record a punch for the caller.</summary>
    public static Task<IResult> ClockAsync(AttendanceClockRequest? req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct) =>
        ClockCoreAsync(req, ent, db, scope, null, ct);

    internal static Task<IResult> ClockCoreAsync(AttendanceClockRequest? req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageClock? clockOverride, CancellationToken ct) =>
        RunAsync(ent, scope, ClockKey, ct, async who =>
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            // A missing body becomes a request with every field null, so the store is always
            // handed an object rather than null.
            return Results.Ok(await GarageAttendanceStore.ClockAsync(conn, who,
                req ?? new AttendanceClockRequest(null, null, null, null, null, null, null, null),
                await ClockOfAsync(conn, who, clockOverride, ct), ct));
        });

    /// <summary>One day's crew view (today by default).</summary>
    public static Task<IResult> BoardAsync(string? date, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct) =>
        BoardCoreAsync(date, ent, db, scope, null, ct);

    internal static Task<IResult> BoardCoreAsync(string? date, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageClock? clockOverride, CancellationToken ct) =>
        RunAsync(ent, scope, ViewKey, ct, async who =>
        {
            // Dates are parsed before the connection opens, so bad input costs no database round
            // trip.
            if (!TryDate(date, out var day))
                return GarageErrors.Validation("DATE_INVALID", "date must be a date (yyyy-MM-dd) within 10 years of today.");
            await using var conn = await db.OpenConnectionAsync(ct);
            var clock = await ClockOfAsync(conn, who, clockOverride, ct);
            // An absent date defaults to the clock's Today, which can differ from the UTC date
            // that TryDate measured against.
            return Results.Ok(await GarageAttendanceStore.BoardAsync(conn, who, day ?? clock.Today, clock, ct));
        });

    /// <summary>A date window's per-technician view; "to" defaults to today and "from" to "to",
    /// at most <see cref="MaxTimesheetDays"/> days.</summary>
    public static Task<IResult> TimesheetAsync(string? from, string? to, Guid? employeeId,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        TimesheetCoreAsync(from, to, employeeId, ent, db, scope, null, ct);

    internal static Task<IResult> TimesheetCoreAsync(string? from, string? to, Guid? employeeId,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, GarageClock? clockOverride, CancellationToken ct) =>
        RunAsync(ent, scope, ViewKey, ct, async who =>
        {
            // Both bounds are validated before any defaulting, so a malformed "from" is reported
            // even when "to" is also missing.
            if (!TryDate(from, out var f0))
                return GarageErrors.Validation("DATE_INVALID", "from must be a date (yyyy-MM-dd) within 10 years of today.");
            if (!TryDate(to, out var t0))
                return GarageErrors.Validation("DATE_INVALID", "to must be a date (yyyy-MM-dd) within 10 years of today.");
            await using var conn = await db.OpenConnectionAsync(ct);
            var clock = await ClockOfAsync(conn, who, clockOverride, ct);
            // With neither bound given, the window is today alone. With only "to", it is that
            // single day. With only "from", it runs from there to today; if "from" lies after
            // today, RANGE_INVALID is returned below.
            var to2 = t0 ?? clock.Today;
            var from2 = f0 ?? to2;
            if (from2 > to2)
                return GarageErrors.Validation("RANGE_INVALID", "The start date must be on or before the end date.");
            // The count is inclusive: day N through day N+92 is 93 days and allowed, while N
            // through N+93 is 94 and rejected.
            if (to2.DayNumber - from2.DayNumber + 1 > MaxTimesheetDays)
                return GarageErrors.Validation("RANGE_TOO_LONG", $"Choose at most {MaxTimesheetDays} days.");
            // A null employeeId is passed through unchanged.
            return Results.Ok(await GarageAttendanceStore.TimesheetAsync(conn, who, from2, to2, employeeId, clock, ct));
        });

    /// <summary>One day's punches (today by default), optionally for one employee.</summary>
    public static Task<IResult> EventsAsync(Guid? employeeId, string? date, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct) =>
        EventsCoreAsync(employeeId, date, ent, db, scope, null, ct);

    internal static Task<IResult> EventsCoreAsync(Guid? employeeId, string? date, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageClock? clockOverride, CancellationToken ct) =>
        RunAsync(ent, scope, ViewKey, ct, async who =>
        {
            if (!TryDate(date, out var day))
                return GarageErrors.Validation("DATE_INVALID", "date must be a date (yyyy-MM-dd) within 10 years of today.");
            await using var conn = await db.OpenConnectionAsync(ct);
            var clock = await ClockOfAsync(conn, who, clockOverride, ct);
            // The default day comes from the clock, as on the board, and the optional employee
            // filter is passed through to the store.
            return Results.Ok(await GarageAttendanceStore.DayEventsAsync(conn, who, employeeId, day ?? clock.Today, clock, ct));
        });

    /// <summary>Record a correction to a punch.</summary>
    public static Task<IResult> CorrectAsync(AttendanceCorrectionRequest? req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct) =>
        CorrectCoreAsync(req, ent, db, scope, null, ct);

    internal static Task<IResult> CorrectCoreAsync(AttendanceCorrectionRequest? req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageClock? clockOverride, CancellationToken ct) =>
        RunAsync(ent, scope, ManageKey, ct, async who =>
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            // A null body is replaced with an all-null correction request, and the store receives
            // the resolved clock.
            return Results.Ok(await GarageAttendanceStore.CorrectAsync(conn, who, req ?? new AttendanceCorrectionRequest(null, null, null, null),
                await ClockOfAsync(conn, who, clockOverride, ct), ct));
        });

    /// <summary>Void a mistaken punch with a reason.</summary>
    public static Task<IResult> VoidAsync(Guid id, AttendanceVoidRequest? req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct) =>
        RunAsync(ent, scope, ManageKey, ct, async who =>
        {
            // No clock is resolved for a void; only the route id, the request and the caller go to
            // the store.
            await using var conn = await db.OpenConnectionAsync(ct);
            return Results.Ok(await GarageAttendanceStore.VoidAsync(conn, who, id, req ?? new AttendanceVoidRequest(null), ct));
        });

    /// <summary>The company's attendance settings.</summary>
    public static Task<IResult> SettingsAsync(IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct) =>
        RunAsync(ent, scope, ViewKey, ct, async who =>
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            // Settings are read for the caller's company with no transaction, under the view
            // permission, whereas saving them below needs the manage permission.
            return Results.Ok(await GarageAttendanceStore.SettingsAsync(conn, null, who.CompanyId, ct));
        });

    /// <summary>Save the three numbers.</summary>
    public static Task<IResult> SaveSettingsAsync(AttendanceSettingsRequest? req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct) =>
        RunAsync(ent, scope, ManageKey, ct, async who =>
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            // Saving needs no clock, and a missing body becomes an all-null settings request.
            return Results.Ok(await GarageAttendanceStore.SaveSettingsAsync(conn, who,
                req ?? new AttendanceSettingsRequest(null, null, null), ct));
        });
}
