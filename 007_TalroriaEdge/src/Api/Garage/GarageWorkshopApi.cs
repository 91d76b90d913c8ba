/*
 * Exposes the garage workshop over HTTP: technician records, job-scoped workshop actions, a day
 * board, a timesheet and workshop settings. Each handler first lets GarageAccess.Gate
 * short-circuit on entitlements, resolves the caller through WhoAsync, opens its own connection
 * and hands off to GarageWorkStore, GarageWorkReader or GarageWorkshopSettings. Most job writes go
 * through JobWriteAsync, which runs the store call and then re-reads the whole job workshop view
 * on the same connection, so the client gets fresh state instead of a bare acknowledgement. The
 * internal Core variants accept a GarageClock override so "today" can be pinned instead of built
 * from the company.
 */
using System.Data;
using System.Globalization;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

public static class GarageWorkshopApi
{
    // A board or timesheet day grid is a few queries and a loop per day. These bounds keep both comfortably quick and
    // stop a request for a century of days; the wire shape does not depend on them.
    internal const int MaxTimesheetDays = 93;
    /// <summary>
    /// 3653 is ten 365-day years plus three leap days, the most a ten-year span can hold, matching
    /// the "within 10 years of today" wording in the date errors below.
    /// </summary>
    internal const int MaxDateDistanceDays = 3653;

    /// <summary>
    /// Routes with an {id:guid} or {jobId:guid} constraint only match when that segment parses as a
    /// GUID, so handlers never see a malformed id.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/staff", StaffAsync);
        api.MapGet("/garage/technicians", TechniciansAsync);
        api.MapPost("/garage/technicians", CreateTechnicianAsync);
        api.MapPost("/garage/technicians/quick", CreateQuickTechnicianAsync);
        api.MapPut("/garage/technicians/{id:guid}", UpdateTechnicianAsync);

        api.MapGet("/garage/jobs/{jobId:guid}/workshop", JobAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/workshop/assign", AssignAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/workshop/unassign", UnassignAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/workshop/clock", ClockAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/workshop/line-done", LineDoneAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/workshop/finish", FinishAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/workshop/part-taken", PartTakenAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/workshop/time", ManualTimeAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/workshop/subwork", SubworkAsync);
        api.MapPost("/garage/workshop/events/{id:guid}/void", VoidAsync);

        api.MapGet("/garage/workshop/board", BoardAsync);
        api.MapGet("/garage/workshop/timesheet", TimesheetAsync);

        api.MapGet("/garage/workshop/settings", SettingsAsync);
        api.MapPut("/garage/workshop/settings", SaveSettingsAsync);
    }

    /// <summary>
    /// The three scope lookups are awaited one after another, and the resulting WorkCaller is what
    /// every store call and ToDto receives; its CanSeeRate decides whether rates appear in
    /// technician and settings responses.
    /// </summary>
    static async Task<WorkCaller> WhoAsync(RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        return new WorkCaller(companyId, userId, user);
    }

    /// <summary>
    /// Only handlers that wrap their body here get these mappings; an exception of any other type,
    /// or a Postgres error with a different SqlState, propagates unchanged. SqlState 40P01 is
    /// PostgreSQL's deadlock_detected code.
    /// </summary>
    static async Task<IResult> GuardedAsync(Func<Task<IResult>> body)
    {
        try
        {
            return await body();
        }
        catch (WorkshopException ex)
        {
            return ex.ToResult();
        }
        catch (PostgresException ex) when (ex.SqlState == "40P01")
        {
            // Concurrency, not conflict: the caller re-reads and retries, no business rule was broken.
            return ApiErrors.Conflict("CONCURRENT_UPDATE", "This is being updated by someone else. Try again in a moment.");
        }
    }

    // A strict, invariant yyyy-MM-dd read with a sanity range, so a bogus or absurd date is a 422 and never an
    // exception. Empty is "not given" and the caller supplies the default.
    static bool TryDate(string? text, out DateOnly? value)
    {
        value = null;
        // Null, empty or whitespace succeeds with a null value, which is how callers tell "not
        // given" apart from "invalid".
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return false;
        // The window is symmetric around the current UTC date, not the company clock: a date 3653
        // days before or after passes, 3654 fails. Near midnight the UTC date can differ by a day
        // from the company's today.
        if (Math.Abs(d.DayNumber - DateOnly.FromDateTime(DateTime.UtcNow).DayNumber) > MaxDateDistanceDays) return false;
        value = d;
        return true;
    }

    static async Task<JobWorkshopDto> WorkshopDtoAsync(NpgsqlConnection conn, RequestScope scope,
        WorkCaller who, Guid jobId, GarageClock? clockOverride, CancellationToken ct)
    {
        // The job is read through the store before anything else, so a job the caller cannot reach
        // fails here before branch scope or the clock are looked up.
        var job = await GarageWorkStore.JobAsync(conn, null, who, jobId, ct);
        if (job.Status == "DRAFT")
        {
            // BaseNo trims the stored document number for display; the same trimmed value is
            // passed to the reader below.
            throw WorkshopException.Conflict("JOB_NOT_OPEN", $"Job card {GarageWorkReader.BaseNo(job.DocNo)} is a draft. Submit the job first.");
        }

        // allBranches and allowed go to the reader to limit what the view shows by branch.
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);
        // The test hook pins the clock.
        var clock = clockOverride ?? await GarageClock.CreateAsync(conn, null, who.CompanyId, null, ct: ct);
        // The view is read-only when the workflow is terminal or the status is anything other than
        // SUBMITTED or AMENDED; for example SUBMITTED with WorkflowTerminal false stays editable,
        // while AMENDED with WorkflowTerminal true is locked.
        var locked = job.WorkflowTerminal || !(job.Status == "SUBMITTED" || job.Status == "AMENDED");
        // Price visibility is decided from the user here, separately from the rate visibility
        // carried by WorkCaller.
        return await GarageWorkReader.JobAsync(conn, null, who.CompanyId, jobId, GarageWorkReader.BaseNo(job.DocNo),
            locked, clock, GarageAccess.CanSeePrices(who.User), allBranches, allowed, ct);
    }

    public static async Task<IResult> StaffAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Gate returns a non-null result only when access is refused, and that result is returned
        // as-is.
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Only the company id is needed here, so the full caller is not built.
        return Results.Ok(await GarageWorkReader.StaffAsync(conn, null, companyId, ct));
    }

    // `?status=` is read through the central MasterActive.ParseStatus, so a bad value is the same error as every
    // other master. An explicit `?active=` still wins; omit both and every technician is listed.
    public static async Task<IResult> TechniciansAsync(bool? active, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct, string? status = null)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        // With no status the default "ALL" is used, which maps to no active filter below.
        var (parsed, parseError) = MasterActive.ParseStatus(status, "ALL");
        if (parseError is not null) return parseError;
        // The status only fills active when the caller did not send active: ?status=INACTIVE gives
        // false, ?status=INACTIVE&active=true keeps true, and ?status=ALL leaves null so both are
        // listed.
        if (!string.IsNullOrWhiteSpace(status) && active is null)
            active = parsed switch { "ACTIVE" => true, "INACTIVE" => false, _ => null };

        var who = await WhoAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await GarageWorkReader.TechniciansAsync(conn, null, who.CompanyId, active, ct);
        return Results.Ok(rows.Select(r => r.ToDto(who.CanSeeRate)).ToList());
    }

    static async Task<TechnicianDto> TechnicianDtoAsync(NpgsqlConnection conn, WorkCaller who, Guid id, CancellationToken ct)
    {
        // Passing null for active and the id as filter means an inactive technician is still
        // found; Single throws if the query returns zero rows or more than one.
        var rows = await GarageWorkReader.TechniciansAsync(conn, null, who.CompanyId, null, ct, id);
        return rows.Single().ToDto(who.CanSeeRate);
    }

    public static async Task<IResult> CreateTechnicianAsync(CreateTechnicianRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            var id = await GarageWorkStore.CreateTechnicianAsync(conn, who, req!, ct);
            // The body is re-read through TechnicianDtoAsync so a created technician has the same
            // shape and rate masking as the list endpoint.
            return Results.Created($"/api/v1/garage/technicians/{id}", await TechnicianDtoAsync(conn, who, id, ct));
        });
    }

    public static async Task<IResult> CreateQuickTechnicianAsync(QuickTechnicianRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Same create-then-re-read pattern as the full create, through the store's quick path.
            var id = await GarageWorkStore.CreateQuickTechnicianAsync(conn, who, req!, ct);
            return Results.Created($"/api/v1/garage/technicians/{id}", await TechnicianDtoAsync(conn, who, id, ct));
        });
    }

    public static async Task<IResult> UpdateTechnicianAsync(Guid id, UpdateTechnicianRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            await GarageWorkStore.UpdateTechnicianAsync(conn, who, id, req!, ct);
            // The update is re-read after the store call so the response reflects what was
            // persisted.
            return Results.Ok(await TechnicianDtoAsync(conn, who, id, ct));
        });
    }

    /// <summary>
    /// A null clock makes WorkshopDtoAsync build the company clock from the database.
    /// </summary>
    public static Task<IResult> JobAsync(Guid jobId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        JobCoreAsync(jobId, ent, db, scope, null, ct);

    internal static async Task<IResult> JobCoreAsync(Guid jobId, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageClock? clockOverride, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            return Results.Ok(await WorkshopDtoAsync(conn, scope, who, jobId, clockOverride, ct));
        });
    }

    /// <summary>
    /// The write runs before the re-read on the same connection, so the returned view includes its
    /// effect; status lets a caller choose 201 instead of 200 while keeping the same body.
    /// </summary>
    static async Task<IResult> JobWriteAsync(Guid jobId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        Func<NpgsqlConnection, WorkCaller, Task> write, int status, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            await write(conn, who);
            // Because the DRAFT check lives in WorkshopDtoAsync, a write against a draft job still
            // runs the store call first and then reports JOB_NOT_OPEN from the re-read.
            var dto = await WorkshopDtoAsync(conn, scope, who, jobId, null, ct);
            return Results.Json(dto, statusCode: status);
        });
    }

    public static Task<IResult> AssignAsync(Guid jobId, WorkAssignRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        JobWriteAsync(jobId, ent, db, scope, (conn, who) => GarageWorkStore.AssignAsync(conn, who, jobId, req!, ct), 200, ct);

    public static Task<IResult> UnassignAsync(Guid jobId, WorkUnassignRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        JobWriteAsync(jobId, ent, db, scope, (conn, who) => GarageWorkStore.UnassignAsync(conn, who, jobId, req!, ct), 200, ct);

    public static async Task<IResult> ClockAsync(Guid jobId, WorkClockRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The job is read before the work engine, matching every other job-scoped verb in this file.
            await GarageWorkStore.JobAsync(conn, null, who, jobId, ct);
            // Unlike the JobWriteAsync verbs, the clock action returns the store's own result
            // rather than the full workshop view.
            return Results.Ok(await GarageWorkStore.ClockAsync(conn, who, jobId, req!, ct));
        });
    }

    public static Task<IResult> LineDoneAsync(Guid jobId, WorkLineDoneRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        JobWriteAsync(jobId, ent, db, scope, (conn, who) => GarageWorkStore.LineDoneAsync(conn, who, jobId, req!, ct), 200, ct);

    public static Task<IResult> FinishAsync(Guid jobId, WorkFinishRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        JobWriteAsync(jobId, ent, db, scope, (conn, who) =>
            GarageWorkStore.FinishAsync(conn, who, jobId, req ?? new WorkFinishRequest(null, null, null), ct), 200, ct);

    public static Task<IResult> PartTakenAsync(Guid jobId, WorkPartTakenRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        JobWriteAsync(jobId, ent, db, scope, (conn, who) => GarageWorkStore.PartTakenAsync(conn, who, jobId, req!, ct), 200, ct);

    // 201, the "a row was added" verb.
    public static Task<IResult> ManualTimeAsync(Guid jobId, WorkManualTimeRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        JobWriteAsync(jobId, ent, db, scope, (conn, who) => GarageWorkStore.ManualTimeAsync(conn, who, jobId, req!, ct), 201, ct);

    public static Task<IResult> SubworkAsync(Guid jobId, WorkSubworkMarkRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        JobWriteAsync(jobId, ent, db, scope, (conn, who) => GarageWorkStore.SubworkAsync(conn, who, jobId, req!, ct), 200, ct);

    public static async Task<IResult> VoidAsync(Guid id, WorkVoidRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The route carries only the event id, so the store returns the owning job id that the
            // view is then built for.
            var jobId = await GarageWorkStore.VoidAsync(conn, who, id, req!, ct);
            return Results.Ok(await WorkshopDtoAsync(conn, scope, who, jobId, null, ct));
        });
    }

    public static Task<IResult> BoardAsync(string? date, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        BoardCoreAsync(date, ent, db, scope, null, ct);

    internal static async Task<IResult> BoardCoreAsync(string? date, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, GarageClock? clockOverride, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        // An omitted date leaves day null and the board falls back to clock.Today below.
        if (!TryDate(date, out var day))
            return GarageErrors.Validation("DATE_INVALID", "date must be a date (yyyy-MM-dd) within 10 years of today.");

        var who = await WhoAsync(scope, ct);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The clock is built after validation, so an invalid date never costs a database round
        // trip for it.
        var clock = clockOverride ?? await GarageClock.CreateAsync(conn, null, who.CompanyId, ct: ct);
        return Results.Ok(await GarageWorkReader.BoardAsync(conn, null, who.CompanyId, clock, day ?? clock.Today, allBranches, allowed, ct));
    }

    public static Task<IResult> TimesheetAsync(string? from, string? to, Guid? technicianId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        TimesheetCoreAsync(from, to, technicianId, ent, db, scope, null, ct);

    internal static async Task<IResult> TimesheetCoreAsync(string? from, string? to, Guid? technicianId, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, GarageClock? clockOverride, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        if (!TryDate(from, out var fromDate))
            return GarageErrors.Validation("DATE_INVALID", "from must be a date (yyyy-MM-dd) within 10 years of today.");
        if (!TryDate(to, out var toDate))
            return GarageErrors.Validation("DATE_INVALID", "to must be a date (yyyy-MM-dd) within 10 years of today.");

        var who = await WhoAsync(scope, ct);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var clock = clockOverride ?? await GarageClock.CreateAsync(conn, null, who.CompanyId, ct: ct);
        // Defaults: no to means today and no from means the same day as to, so a request with
        // neither yields a single-day timesheet for today.
        var to2 = toDate ?? clock.Today;
        var from2 = fromDate ?? to2;
        // The order check runs after defaults are applied, so a from later than today with no to
        // is rejected here.
        if (from2 > to2)
            return GarageErrors.Validation("RANGE_INVALID", "The start date must be on or before the end date.");
        // The count is inclusive: from equal to to counts as 1 day, so 93 consecutive days pass
        // and 94 are rejected.
        if (to2.DayNumber - from2.DayNumber + 1 > MaxTimesheetDays)
            return GarageErrors.Validation("RANGE_TOO_LONG", $"Choose at most {MaxTimesheetDays} days.");

        // technicianId is passed through as given; null leaves the reader to cover every
        // technician.
        return Results.Ok(await GarageWorkReader.TimesheetAsync(conn, null, who.CompanyId, clock, from2, to2, technicianId, allBranches, allowed, ct));
    }

    public static async Task<IResult> SettingsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var who = await WhoAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Both visibility flags are passed so the settings read can hide rate and price fields for
        // this caller.
        return Results.Ok(await GarageWorkshopSettings.GetAsync(conn, null, who.CompanyId, ct, who.CanSeeRate, GarageAccess.CanSeePrices(who.User)));
    }

    public static async Task<IResult> SaveSettingsAsync(UpdateWorkshopSettingsRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The user id goes to the save alongside the company id, and the saved settings are
            // returned with the same visibility flags as the read.
            return Results.Ok(await GarageWorkshopSettings.SaveAsync(conn, who.CompanyId, who.UserId, req!, ct, who.CanSeeRate,
                GarageAccess.CanSeePrices(who.User)));
        });
    }
}
