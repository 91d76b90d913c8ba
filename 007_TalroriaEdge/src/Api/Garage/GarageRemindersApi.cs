/*
 * Serves a garage's service-reminder list and records what an operator did about each reminder.
 * ListAsync checks access and the date window, then LoadAsync does the work. LoadAsync takes each
 * vehicle's latest finished job card, works out one due day per card from item intervals, odometer
 * readings and any manual next-service date, and drops reminders outside the window or hidden by
 * their marks. It then adds tomorrow's open bookings. MarkAsync writes the
 * sentOn/forVisit/snoozeUntil JSON on the vehicle row that ReadMarks later parses, and
 * BookingRemindedAsync stamps a booking once, both inside a row-locking transaction.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Service reminders for a garage's vehicles, tomorrow's bookings, and the marks an operator sets on them
/// (reminder sent, snoozed, booking reminded).
/// Dates are computed from today's local date (<see cref="GarageClock"/>), not the server's clock.
/// </summary>
public static class GarageRemindersApi
{
    /// <summary>
    /// Used when the snooze request has no body or its Days is null.
    /// </summary>
    private const int DefaultSnoozeDays = 30;
    /// <summary>
    /// MarkAsync rejects any snooze outside 1 to this many days, inclusive.
    /// </summary>
    private const int MaxSnoozeDays = 365;
    /// <summary>
    /// The window is counted inclusively: from and to 365 days apart make 366 days and pass, while
    /// 366 days apart make 367 and are refused.
    /// </summary>
    private const int MaxWindowDays = 366;

    /// <summary>
    /// The guid route constraints mean a path segment that is not a GUID matches none of these
    /// endpoints.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet ("/garage/reminders", ListAsync);
        api.MapPost("/garage/reminders/{vehicleId:guid}/sent", SentAsync);
        api.MapPost("/garage/reminders/{vehicleId:guid}/snooze", SnoozeAsync);
        api.MapPost("/garage/bookings/{id:guid}/reminded", BookingRemindedAsync);
    }

    /// <summary>A logged-in user with too few permissions is refused outright; a system caller has no user to
    /// check.</summary>
    private static IResult? Refuse(TalroriaUser? user, string key)
        => user is not null && !user.Has(key) ? ApiErrors.Forbidden($"Missing permission {key}.") : null;

    /// <summary>
    /// Invariant yyyy-MM-dd strings sort chronologically under ordinal comparison, which the
    /// reminder sort depends on, and ParseDay reads them back.
    /// </summary>
    private static string Day(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes an empty string, which fails to parse; only the exact yyyy-MM-dd shape after
    /// trimming gives a date, and anything else gives null.
    /// </summary>
    private static DateOnly? ParseDay(string? s)
        => DateOnly.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    // ----- the ladder --------------------------------------------------------------------------

    public static Task<IResult> ListAsync(string? from, string? to, bool? includeHidden,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => ListCoreAsync(from, to, includeHidden ?? false, ent, db, scope, null, ct);

    /// <param name="clockOverride">A fixed clock; the endpoint passes none.</param>
    internal static async Task<IResult> ListCoreAsync(string? from, string? to, bool includeHidden,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, GarageClock? clockOverride, CancellationToken ct)
    {
        // A non-null result from the gate ends the request before any user lookup or database
        // work.
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var user = await scope.UserAsync(ct);
        // Listing needs only the view permission; the three marking actions ask for the manage
        // permission.
        if (Refuse(user, "garage.bookings.view") is { } nope) return nope;

        var companyId = await scope.CompanyIdAsync(ct);
        // The branch scope is passed on to LoadAsync, where it limits which job cards are
        // considered.
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // Today is taken from the garage clock built on this connection, unless a fixed clock was
        // passed in.
        var clock = clockOverride ?? await GarageClock.CreateAsync(conn, null, companyId, null, null, ct);
        var today = clock.Today;

        // Default window is today through today plus 7, eight days counted inclusively.
        var d1 = today;
        var d2 = today.AddDays(7);
        if (!string.IsNullOrWhiteSpace(from))
        {
            // A blank from keeps the default, but a non-blank value that fails to parse is a
            // validation error and not silently ignored.
            if (ParseDay(from) is not { } a) return GarageErrors.Validation("DATE_INVALID", "from must be a date written yyyy-MM-dd.");
            d1 = a;
        }
        if (!string.IsNullOrWhiteSpace(to))
        {
            if (ParseDay(to) is not { } b) return GarageErrors.Validation("DATE_INVALID", "to must be a date written yyyy-MM-dd.");
            d2 = b;
        }
        // Checked after both ends are settled, so from = today+10 with no to leaves to at today+7
        // and is refused.
        if (d2 < d1)
            return GarageErrors.Validation("DATE_INVALID", "to must not be before from.");
        // DayNumber difference plus one gives the inclusive day count compared with MaxWindowDays.
        if (d2.DayNumber - d1.DayNumber + 1 > MaxWindowDays)
            return GarageErrors.Validation("RANGE_TOO_LONG", $"Ask for at most {MaxWindowDays} days at a time.");

        // The same open connection is handed to LoadAsync, which runs every remaining query on it.
        return Results.Ok(await LoadAsync(conn, companyId, allBranches, allowed, clock, d1, d2, includeHidden, ct));
    }

    /// <summary>
    /// Builds the whole response: reminders for vehicles whose latest finished card comes due
    /// inside d1..d2, sorted by due day then plate, plus tomorrow's open bookings and the company
    /// name.
    /// </summary>
    internal static async Task<GarageRemindersDto> LoadAsync(NpgsqlConnection conn, Guid companyId,
        bool allBranches, Guid[] allowed, GarageClock clock, DateOnly d1, DateOnly d2, bool includeHidden, CancellationToken ct)
    {
        // The same clock both dates the readings and defines today, so window, overdue days and
        // hidden checks share one local day.
        var today = clock.Today;

        // ----- 1. the latest invoiced or delivered job card of each vehicle -------------------------
        // "Latest" is the greatest (doc_date, id) pair. The visit is the card's latest invoice date,
        // else the card's own date.
        var jobs = (await conn.QueryAsync<JobRow>(new CommandDefinition("""
            SELECT DISTINCT ON (j.garage_vehicle_id) j.garage_vehicle_id AS VehicleId, j.id AS JobId, j.doc_no AS JobNo, j.doc_date AS JobDate,
                   (SELECT max(si.doc_date) FROM doc si
                     WHERE si.company_id = j.company_id AND si.doc_type = 'SI' AND NOT si.is_deleted AND si.status IN ('SUBMITTED','AMENDED')
                       AND (si.garage_job_id = j.id OR EXISTS (SELECT 1 FROM doc_source_link bl
                                                              WHERE bl.doc_id = si.id AND bl.source_doc_id = j.id AND NOT bl.is_deleted))) AS InvoiceDate
            FROM doc j
            WHERE j.company_id = @C AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED','AMENDED')
              AND j.garage_vehicle_id IS NOT NULL AND j.workflow_state IN ('INVOICED','DELIVERED')
              AND (@AllBranches OR j.branch_id = ANY(@Allowed))
              AND NOT EXISTS (SELECT 1 FROM doc o
                               WHERE o.company_id = j.company_id AND o.garage_vehicle_id = j.garage_vehicle_id AND o.doc_type = 'JC'
                                 AND NOT o.is_deleted AND o.status IN ('SUBMITTED','AMENDED') AND o.id <> j.id
                                 AND (o.doc_date > j.doc_date OR (o.doc_date = j.doc_date AND o.id > j.id)))
            ORDER BY j.garage_vehicle_id, j.doc_date DESC, j.id DESC
            """, new { C = companyId, AllBranches = allBranches, Allowed = allowed }, cancellationToken: ct)))
            .ToList();

        // If no vehicle has a finished card the reminder list stays empty, but bookings are still
        // loaded below.
        var reminders = new List<GarageReminderDto>();
        if (jobs.Count > 0)
        {
            // Items carrying a next-service interval: from the job's invoices if there are any, else from the
            // card and its linked documents.
            var jobIds = jobs.Select(j => j.JobId).ToArray();
            // The job query keeps one card per vehicle, so these vehicle ids carry no duplicates.
            var vIds = jobs.Select(j => j.VehicleId).ToArray();

            // Km and Months come back null when the JSON value is not a number; DISTINCT folds the
            // same item seen on several linked documents into one row per job.
            var items = (await conn.QueryAsync<ItemRow>(new CommandDefinition("""
                SELECT DISTINCT j.id AS JobId, i.name AS Name, i.name_ar AS NameAr,
                       CASE WHEN jsonb_typeof(i.extra->'garage'->'nextServiceKm') = 'number' THEN (i.extra->'garage'->>'nextServiceKm')::numeric::int END AS Km,
                       CASE WHEN jsonb_typeof(i.extra->'garage'->'nextServiceMonths') = 'number' THEN (i.extra->'garage'->>'nextServiceMonths')::numeric::int END AS Months
                FROM doc j
                JOIN doc d ON d.company_id = j.company_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED','AMENDED')
                          AND d.doc_type IN ('JC','AWV','SI')
                          AND (d.id = j.id OR d.garage_job_id = j.id
                               OR EXISTS (SELECT 1 FROM doc_source_link bl WHERE bl.doc_id = d.id AND bl.source_doc_id = j.id AND NOT bl.is_deleted))
                JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted AND l.qty > 0
                JOIN item i ON i.id = l.item_id AND NOT i.is_deleted
                WHERE j.id = ANY(@Jobs)
                  AND (d.doc_type = 'SI' OR NOT EXISTS (SELECT 1 FROM doc s WHERE s.company_id = j.company_id AND s.doc_type = 'SI' AND NOT s.is_deleted
                                                          AND s.status IN ('SUBMITTED','AMENDED')
                                                          AND (s.garage_job_id = j.id OR EXISTS (SELECT 1 FROM doc_source_link b2
                                                                                                 WHERE b2.doc_id = s.id AND b2.source_doc_id = j.id AND NOT b2.is_deleted))))
                  AND (jsonb_typeof(i.extra->'garage'->'nextServiceKm') = 'number' OR jsonb_typeof(i.extra->'garage'->'nextServiceMonths') = 'number')
                """, new { Jobs = jobIds }, cancellationToken: ct))).ToList();

            // A "next service" date on an invoice replaces the km/months ladder when it is later.
            var manual = (await conn.QueryAsync<ManualRow>(new CommandDefinition("""
                SELECT j.id AS JobId, max((si.extra->'nextService'->>'date')::date) AS Day
                FROM doc j
                JOIN doc si ON si.company_id = j.company_id AND si.doc_type = 'SI' AND NOT si.is_deleted AND si.status IN ('SUBMITTED','AMENDED')
                           AND (si.garage_job_id = j.id OR EXISTS (SELECT 1 FROM doc_source_link bl WHERE bl.doc_id = si.id AND bl.source_doc_id = j.id AND NOT bl.is_deleted))
                WHERE j.id = ANY(@Jobs) AND (si.extra->'nextService'->>'date') ~ '^[0-9]{4}-[0-9]{2}-[0-9]{2}$'
                GROUP BY j.id
                """, new { Jobs = jobIds }, cancellationToken: ct))).ToDictionary(m => m.JobId, m => DateOnly.FromDateTime(m.Day));

            // The vehicle and reading queries run only when some job has an interval item or a
            // manual date to act on.
            if (items.Count > 0 || manual.Count > 0)
            {
                // The party is left-joined, so a vehicle without a live party still loads with
                // null name and contacts.
                var cars = (await conn.QueryAsync<CarRow>(new CommandDefinition("""
                    SELECT v.id AS Id, COALESCE(v.plate_display, v.primary_ref) AS Plate, v.make AS Make, v.model AS Model, v.model_year AS Year,
                           p.id AS PartyId, p.name AS PartyName, p.mobile AS Mobile, p.phone AS Phone, (v.extra->'reminder')::text AS Reminder, v.is_active AS IsActive
                    FROM garage_vehicle v
                    LEFT JOIN party p ON p.id = v.party_id AND NOT p.is_deleted
                    WHERE v.company_id = @C AND v.id = ANY(@Ids) AND NOT v.is_deleted
                    """, new { C = companyId, Ids = vIds }, cancellationToken: ct)))
                    .ToDictionary(c => c.Id);

                // All live odometer readings of these vehicles, read once and grouped per vehicle.
                var readings = (await conn.QueryAsync<ReadingRow>(new CommandDefinition(
                    "SELECT r.garage_vehicle_id AS VehicleId, r.reading_value AS Km, r.read_at AS ReadAt, r.doc_id AS DocId, r.phase AS Phase\r\n" +
                    "FROM garage_vehicle_reading r\r\n" +
                    "WHERE r.company_id = @C AND r.garage_vehicle_id = ANY(@Ids) AND r.reading_type = 'ODO_KM' AND " +
                        GarageSql.LiveReading("r"),
                    new { C = companyId, Ids = vIds }, cancellationToken: ct))).ToLookup(r => r.VehicleId);

                // ----- 2. one reminder per job whose due day falls in the window -------------------
                foreach (var job in jobs)
                {
                    // A job whose vehicle was not returned (deleted or outside the company) or is
                    // inactive gets no reminder.
                    if (!cars.TryGetValue(job.VehicleId, out var car) || !car.IsActive) continue;

                    var jobItems = items.Where(i => i.JobId == job.JobId).ToList();
                    // A manual next-service date alone is enough to consider the job even with no
                    // interval items.
                    var due = manual.ContainsKey(job.JobId);
                    if (jobItems.Count == 0 && !due) continue;

                    // The visit day is the latest invoice date when one exists, else the card's
                    // own date.
                    var visit = job.InvoiceDate is { } inv ? DateOnly.FromDateTime(inv) : DateOnly.FromDateTime(job.JobDate);

                    // The average is measured over the whole odometer history; the km-due anchor is this
                    // job's own close-out reading, else any reading on the job, else the latest on or before the visit.
                    var all = readings[job.VehicleId].Select(r => new GarageReminderRules.Reading(clock.LocalDate(new DateTimeOffset(DateTime.SpecifyKind(r.ReadAt, DateTimeKind.Utc))), r.Km)).ToList();
                    // The average uses every reading of the vehicle converted to local days, not
                    // only readings from this job.
                    var avgPerDay = GarageReminderRules.AverageKmPerDay(all);
                    // The latest reading is ordered by day and then km, so on a day with two
                    // readings the larger km counts as latest.
                    var latest = all.OrderBy(r => r.Day).ThenBy(r => r.Km).LastOrDefault();

                    // Readings recorded against this card are tried first for the km anchor.
                    var jobReadings = readings[job.VehicleId].Where(r => r.DocId == job.JobId).ToList();
                    // Fallback order is the card's newest OUT reading, then any newest reading on
                    // the card, then the highest reading on or before the visit day; all three
                    // missing leaves km null.
                    var km = jobReadings.Where(r => r.Phase == "OUT").OrderByDescending(r => r.ReadAt).Select(r => (decimal?)r.Km).FirstOrDefault()
                             ?? jobReadings.OrderByDescending(r => r.ReadAt).Select(r => (decimal?)r.Km).FirstOrDefault()
                             ?? all.Where(r => r.Day <= visit).OrderBy(r => r.Day).ThenBy(r => r.Km).Select(r => (decimal?)r.Km).LastOrDefault();

                    // earliest wins; on a tie the first item stays.
                    (DateOnly Day, string Kind, ItemRow Item)? best = null;
                    // Due returns a day and kind; a result with a null kind is ignored, and the
                    // strict less-than keeps the first item on a tie.
                    foreach (var i in jobItems)
                        if (GarageReminderRules.Due(visit, i.Months, i.Km, km, latest, avgPerDay) is { } hit && hit.Item2 is not null
                            && (best is null || hit.Item1 < best.Value.Day))
                            best = (hit.Item1, hit.Item2, i);
                    // A manual date replaces the ladder result only when strictly later, e.g.
                    // ladder day X and manual X+10 gives X+10 with kind MANUAL, keeping the ladder
                    // item's name; with no ladder result a placeholder item is used.
                    if (manual.TryGetValue(job.JobId, out var md) && (best is null || md > best.Value.Day))
                        best = (md, "MANUAL", best?.Item ?? new ItemRow(job.JobId, "Next service", "الصيانة القادمة", null, null));

                    // No item produced a day and there is no manual date, so this job has no
                    // reminder.
                    if (best is not { } pick) continue;
                    var (day, kind, item) = pick;
                    // The due day is tested against the requested window together with today
                    // before any mark is read.
                    if (!GarageReminderRules.InWindow(day, today, d1, d2)) continue;

                    // Marks are stored per vehicle, so they apply to whichever job is that
                    // vehicle's latest.
                    var marks = ReadMarks(car.Reminder);
                    // Hidden weighs today, the snooze end, the sent day, the recorded visit and
                    // this job's visit; includeHidden skips the check entirely.
                    if (!includeHidden && GarageReminderRules.Hidden(today, marks.SnoozeUntil, marks.SentOn, marks.Resolved, visit))
                        continue;

                    // Mobile is preferred, with phone as the fallback; when both are blank the
                    // phone value is used even if it is null.
                    var mobile = !string.IsNullOrWhiteSpace(car.Mobile) ? car.Mobile : car.Phone;
                    // Only non-blank parts are joined, so a vehicle with no make, model or year
                    // yields an empty string, sent as null.
                    var makeModel = string.Join(' ', new[] { car.Make, car.Model, car.Year?.ToString(CultureInfo.InvariantCulture) }
                        .Where(x => !string.IsNullOrWhiteSpace(x)));

                    // The snooze is reported only while it lies after today; overdue days are
                    // today minus due, e.g. due three days ago gives 3.
                    reminders.Add(new GarageReminderDto(car.Id, car.Plate, makeModel.Length == 0 ? null : makeModel,
                        car.PartyId, car.PartyName, mobile,
                        item.Name, item.NameAr, Day(day), kind, Day(visit), km, job.JobId, job.JobNo,
                        marks.SentOn is { } s2 ? Day(s2) : null,
                        marks.SnoozeUntil is { } z && z > today ? Day(z) : null,
                        Math.Max(0, (today.DayNumber - day.DayNumber)))); // not yet due counts as 0
                }
            }
        }

        // Ordinal sort: by due date, then plate.
        reminders = reminders.OrderBy(r => r.DueDate, StringComparer.Ordinal)
            .ThenBy(r => r.Plate, StringComparer.Ordinal).ToList();

        // ----- 3. tomorrow's bookings that still stand (NEW or CONFIRMED) ---------------------------
        var (tomorrowStart, tomorrowEnd) = clock.DayBoundsUtc(today.AddDays(1));
        // Bookings use the half-open range from tomorrow's start to its end, so one starting
        // exactly at the next midnight belongs to the day after; booking fields fall back to the
        // linked party and vehicle.
        var bookings = (await conn.QueryAsync<BookingRow>(new CommandDefinition("""
            SELECT b.id AS Id, b.booking_no AS BookingNo, b.starts_at AS StartsAt, COALESCE(b.customer_name, p.name) AS Name,
                   COALESCE(b.customer_mobile, p.mobile, p.phone) AS Mobile, COALESCE(b.plate, v.plate_display) AS Plate,
                   NULLIF(btrim(concat_ws(' ', v.make, v.model)), '') AS Car, b.complaint AS Complaint, b.reminder_sent_at AS ReminderSentAt
            FROM garage_booking b
            LEFT JOIN party p ON p.id = b.party_id
            LEFT JOIN garage_vehicle v ON v.id = b.garage_vehicle_id
            WHERE b.company_id = @C AND NOT b.is_deleted AND b.status IN ('NEW','CONFIRMED') AND b.starts_at >= @S AND b.starts_at < @E
            ORDER BY b.starts_at, b.booking_no
            """, new { C = companyId, S = tomorrowStart.UtcDateTime, E = tomorrowEnd.UtcDateTime }, cancellationToken: ct))).ToList();

        // A missing company row gives null, sent as an empty name.
        var companyName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT name FROM company WHERE id = @C", new { C = companyId }, cancellationToken: ct));

        // Stored timestamps are treated as UTC before being formatted for the response.
        return new GarageRemindersDto(Day(today), Day(d1), Day(d2), companyName ?? "", reminders,
            bookings.Select(b => new GarageTomorrowBookingDto(b.Id, b.BookingNo,
                GarageAccess.Iso(DateTime.SpecifyKind(b.StartsAt, DateTimeKind.Utc)),
                b.Name, b.Mobile, b.Plate, b.Car, b.Complaint,
                b.ReminderSentAt is { } s ? GarageAccess.Iso(DateTime.SpecifyKind(s, DateTimeKind.Utc)) : null)).ToList());
    }

    // ----- rows and marks ----------------------------------------------------------------------

    private sealed record JobRow(Guid VehicleId, Guid JobId, string JobNo, DateTime JobDate, DateTime? InvoiceDate);
    /// <summary>
    /// Km and Months are null when the item has no numeric interval of that kind.
    /// </summary>
    private sealed record ItemRow(Guid JobId, string Name, string NameAr, int? Km, int? Months);
    /// <summary>
    /// Day is the latest valid next-service date across the job's invoices.
    /// </summary>
    private sealed record ManualRow(Guid JobId, DateTime Day);
    /// <summary>
    /// Reminder is the raw JSON text of extra.reminder, or null when the key is absent.
    /// </summary>
    private sealed record CarRow(Guid Id, string Plate, string? Make, string? Model, short? Year,
        Guid? PartyId, string? PartyName, string? Mobile, string? Phone, string? Reminder, bool IsActive);
    /// <summary>
    /// DocId is null for readings not tied to a document; Phase OUT marks a close-out reading.
    /// </summary>
    private sealed record ReadingRow(Guid VehicleId, decimal Km, DateTime ReadAt, Guid? DocId, string Phase);

    /// <summary>Reads the three markers off the vehicle's own extra.reminder; malformed JSON reads as empty, and a bad date as none.</summary>
    internal static (DateOnly? SentOn, DateOnly? Resolved, DateOnly? SnoozeUntil) ReadMarks(string? json)
    {
        // Blank text means no marks at all.
        if (string.IsNullOrWhiteSpace(json)) return (null, null, null);
        try
        {
            // Disposing the parsed document is safe here because only strings are copied out
            // through Str.
            using var doc = JsonDocument.Parse(json);
            // The stored key forVisit fills the Resolved slot; a non-object root or a non-string
            // value reads as null.
            return (ParseDay(Str("sentOn")), ParseDay(Str("forVisit")), ParseDay(Str("snoozeUntil")));

            string? Str(string name) => doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        }
        catch (JsonException) { return (null, null, null); }
    }

    // ----- the three actions -------------------------------------------------------------------

    public static Task<IResult> SentAsync(Guid vehicleId, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
        => MarkAsync(vehicleId, null, ent, db, scope, null, ct);

    /// <summary>
    /// The body is optional; a missing body or missing Days snoozes for the default 30 days.
    /// </summary>
    public static Task<IResult> SnoozeAsync(Guid vehicleId, GarageSnoozeRequest? req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => MarkAsync(vehicleId, req?.Days ?? DefaultSnoozeDays, ent, db, scope, null, ct);

    /// <summary>
    /// A null snoozeDays means the sent action; any value means snooze. Only the mark being changed
    /// is altered and the others are read back and rewritten unchanged.
    /// </summary>
    internal static async Task<IResult> MarkAsync(Guid vehicleId, int? snoozeDays, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageClock? clockOverride, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var user = await scope.UserAsync(ct);
        if (Refuse(user, "garage.bookings.manage") is { } nope) return nope;
        // Days are validated before any database work, so a bad value never opens a transaction.
        if (snoozeDays is { } days && (days < 1 || days > MaxSnoozeDays))
            return GarageErrors.Validation("DAYS_INVALID", $"Days must be between 1 and {MaxSnoozeDays}.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The transaction keeps the locked read and the write together, so two operators marking
        // one vehicle cannot lose each other's marks.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The clock is built inside the transaction so today is read on the same connection.
        var clock = clockOverride ?? await GarageClock.CreateAsync(conn, tx, companyId, null, null, ct);

        // The vehicle row is locked: a customer with two cars has two reminders, each marked on its own car.
        var raw = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT COALESCE((extra->'reminder')::text, '{}') FROM garage_vehicle WHERE id = @Id AND company_id = @C AND NOT is_deleted FOR UPDATE",
            new { Id = vehicleId, C = companyId }, tx, cancellationToken: ct));
        // COALESCE turns an existing row with no reminder key into '{}', so null here means only
        // that no live vehicle matched.
        if (raw is null) return ApiErrors.NotFound($"Vehicle {vehicleId} not found.");

        var (sentOn, resolved, snoozed) = ReadMarks(raw);
        var today = clock.Today;
        // Snooze sets the end to today plus n, e.g. 30 days from today; sentOn and forVisit keep
        // their old values.
        if (snoozeDays is { } n) snoozed = today.AddDays(n);
        else
        {
            // A sent reminder records the visit it was for: the latest invoiced or delivered card's
            // invoice date, else the card's own date.
            sentOn = today;
            // No finished card for the vehicle leaves forVisit null.
            resolved = await conn.ExecuteScalarAsync<DateTime?>(new CommandDefinition("""
                SELECT COALESCE((SELECT max(si.doc_date) FROM doc si
                                  WHERE si.company_id = j.company_id AND si.doc_type = 'SI' AND NOT si.is_deleted AND si.status IN ('SUBMITTED','AMENDED')
                                    AND (si.garage_job_id = j.id OR EXISTS (SELECT 1 FROM doc_source_link bl WHERE bl.doc_id = si.id AND bl.source_doc_id = j.id AND NOT bl.is_deleted))),
                                j.doc_date)
                FROM doc j
                WHERE j.company_id = @C AND j.garage_vehicle_id = @Id AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED','AMENDED')
                  AND j.workflow_state IN ('INVOICED','DELIVERED')
                ORDER BY j.doc_date DESC, j.id DESC LIMIT 1
                """, new { C = companyId, Id = vehicleId }, tx, cancellationToken: ct)) is { } v ? DateOnly.FromDateTime(v) : null;
        }

        // All three marks are written back together.
        var json = JsonSerializer.Serialize(new Dictionary<string, string?>
        {
            ["sentOn"] = sentOn is { } s1 ? Day(s1) : null,
            ["forVisit"] = resolved is { } s2 ? Day(s2) : null,
            ["snoozeUntil"] = snoozed is { } s3 ? Day(s3) : null
        });
        // jsonb_set with create true replaces the whole reminder object and leaves the other keys
        // of extra as they were.
        await conn.ExecuteAsync(new CommandDefinition("UPDATE garage_vehicle SET extra = jsonb_set(extra, '{reminder}', @Json::jsonb, true), updated_by = @U WHERE id = @Id AND company_id = @C",
            new { Json = json, U = userId, Id = vehicleId, C = companyId }, tx, cancellationToken: ct));
        // Committing releases the row lock taken by FOR UPDATE.
        await tx.CommitAsync(ct);
        // The snooze is echoed only when it lies after today, as in the list.
        return Results.Ok(new GarageReminderMarkDto(vehicleId, sentOn is { } s4 ? Day(s4) : null,
            snoozed is { } s5 && s5 > today ? Day(s5) : null));
    }

    /// <summary>
    /// Mirrors the booking query's aliases; name, mobile, plate and car are nullable because every
    /// fallback may be empty.
    /// </summary>
    private sealed record BookingRow(Guid Id, int BookingNo, DateTime StartsAt, string? Name, string? Mobile,
        string? Plate, string? Car, string? Complaint, DateTime? ReminderSentAt);

    /// <summary>
    /// Marks a booking as reminded, keeping the first stamp, and returns that stamp in UTC.
    /// </summary>
    public static async Task<IResult> BookingRemindedAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var user = await scope.UserAsync(ct);
        if (Refuse(user, "garage.bookings.manage") is { } nope) return nope;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The nullable tuple gives null when no live booking matches, and the row stays locked
        // until commit.
        var cur = await conn.QuerySingleOrDefaultAsync<(string Status, DateTime? ReminderSentAt)?>(new CommandDefinition(
            "SELECT status, reminder_sent_at FROM garage_booking WHERE id = @Id AND company_id = @C AND NOT is_deleted FOR UPDATE",
            new { Id = id, C = companyId }, tx, cancellationToken: ct));
        if (cur is null) return ApiErrors.NotFound($"Booking {id} not found.");
        // Cancelled or finished bookings get a conflict result rather than a stamp.
        if (cur.Value.Status is not "NEW" and not "CONFIRMED")
            return ApiErrors.Conflict("BOOKING_CLOSED", "Only a booking that still stands can be reminded.");

        // The first moment this booking was reminded wins; a second marking stamps nothing.
        if (cur.Value.ReminderSentAt is null)
            await conn.ExecuteAsync(new CommandDefinition("UPDATE garage_booking SET reminder_sent_at = now(), updated_by = @U WHERE id = @Id AND company_id = @C",
                new { U = userId, Id = id, C = companyId }, tx, cancellationToken: ct));

        // Re-reading returns either the earlier stamp or the one just written; now() is the
        // transaction's start time.
        var sent = await conn.ExecuteScalarAsync<DateTime>(new CommandDefinition(
            "SELECT reminder_sent_at FROM garage_booking WHERE id = @Id",
            new { Id = id }, tx, cancellationToken: ct));
        // Commit happens only after the stamp is read, so the response matches what was stored.
        await tx.CommitAsync(ct);
        // The stamp is formatted as UTC, like the booking times in the list.
        return Results.Ok(new { Id = id, ReminderSentAt = GarageAccess.Iso(DateTime.SpecifyKind(sent, DateTimeKind.Utc)) });
    }
}
