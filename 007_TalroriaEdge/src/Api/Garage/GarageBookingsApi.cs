/*
 * Serves the garage booking routes: listing a date range, reading one booking, creating and
 * editing bookings, moving them between statuses and linking them to a job card. Every handler
 * runs the same gate first: module access, then a view or manage permission. Each query is then
 * limited to the caller's company. Writes open one transaction, take a row lock (or, for a new
 * booking, a per-company advisory lock), validate, write, then reload the booking through
 * LoadDtoAsync before committing, so the response already carries its bay overlaps. Overlaps are
 * found by reading nearby rows with RowsAsync and testing pairs with Crosses in memory.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The garage booking book: bookings the desk takes for a car on its way in: who and which car (a customer not added
/// yet may be named by hand), when, for how long, and the bay (free text). A booking that has not happened is
/// <c>NEW</c> (or <c>CONFIRMED</c>, once the customer has said yes); it becomes <c>ARRIVED</c> when it is linked to the
/// job card opened for the car, and <c>CANCELLED</c> / <c>NO_SHOW</c> when the car does not come. Two open bookings
/// on one bay at the same time are a warning, never a refusal. Every route is gated by <see cref="GarageAccess"/>.
/// </summary>
public static class GarageBookingsApi
{
    /// <summary>
    /// Checked by the list and single-read routes; every route that writes checks ManageKey
    /// instead.
    /// </summary>
    public const string ViewKey = "garage.bookings.view";
    /// <summary>
    /// Checked by create, update, the three status routes and convert.
    /// </summary>
    public const string ManageKey = "garage.bookings.manage";

    /// <summary>The longest range, in days, one list may ask for.</summary>
    private const int MaxDays = 14;
    /// <summary>
    /// Length applied when a request leaves ExpectedMinutes empty; ValidateAsync accepts 5 to 1440
    /// minutes.
    /// </summary>
    private const int DefaultMinutes = 60;

    /// <summary>
    /// The columns of a booking row, with its customer, car and advisor.
    /// </summary>
    private const string Select = """
        SELECT b.id AS Id, b.booking_no AS BookingNo, b.status AS Status, b.starts_at AS StartsAt, b.expected_minutes AS ExpectedMinutes,
               b.party_id AS PartyId, p.code AS PartyCode, COALESCE(b.customer_name, p.name) AS CustomerName,
               COALESCE(b.customer_mobile, p.mobile) AS CustomerMobile,
               b.garage_vehicle_id AS VehicleId, COALESCE(b.plate, v.plate_display) AS Plate, COALESCE(b.vin, v.secondary_ref) AS Vin,
               NULLIF(btrim(concat_ws(' ', v.make, v.model)), '') AS VehicleLabel,
               b.complaint AS Complaint, b.bay AS Bay, b.advisor_id AS AdvisorId, e.code AS AdvisorCode, e.name AS AdvisorName,
               b.source AS Source, b.note AS Note, b.reminder_sent_at AS ReminderSentAt, b.converted_job_id AS JobId, b.row_version AS RowVersion
        FROM garage_booking b
        LEFT JOIN party p ON p.id = b.party_id
        LEFT JOIN garage_vehicle v ON v.id = b.garage_vehicle_id
        LEFT JOIN employee e ON e.id = b.advisor_id
        """;

    /// <summary>
    /// Registers eight routes. Confirm, cancel and no-show all share SetStatusAsync, with each
    /// lambda fixing the target status.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/bookings", ListAsync);
        api.MapGet("/garage/bookings/{id:guid}", GetAsync);
        api.MapPost("/garage/bookings", CreateAsync);
        api.MapPut("/garage/bookings/{id:guid}", UpdateAsync);
        api.MapPost("/garage/bookings/{id:guid}/confirm",
            (Guid id, IEntitlements e, NpgsqlDataSource d, RequestScope s, CancellationToken c) => SetStatusAsync(id, "CONFIRMED", e, d, s, c));
        api.MapPost("/garage/bookings/{id:guid}/cancel",
            (Guid id, IEntitlements e, NpgsqlDataSource d, RequestScope s, CancellationToken c) => SetStatusAsync(id, "CANCELLED", e, d, s, c));
        api.MapPost("/garage/bookings/{id:guid}/no-show",
            (Guid id, IEntitlements e, NpgsqlDataSource d, RequestScope s, CancellationToken c) => SetStatusAsync(id, "NO_SHOW", e, d, s, c));
        api.MapPost("/garage/bookings/{id:guid}/convert", ConvertAsync);
    }

    /// <summary>
    /// Returns a Forbidden result when the user lacks the key and null otherwise, so callers can
    /// pattern-match the result and return it.
    /// </summary>
    private static IResult? Refuse(TalroriaUser? user, string key) =>
        user is not null && !user.Has(key) ? ApiErrors.Forbidden($"Missing permission {key}.") : null;

    /// <summary>
    /// Only labels the value as UTC; the clock reading is not shifted. Row times pass through this
    /// before any comparison or addition.
    /// </summary>
    private static DateTime Utc(DateTime d) => DateTime.SpecifyKind(d, DateTimeKind.Utc);

    /// <summary>
    /// The end time is derived, never stored: start plus ExpectedMinutes, so a 09:30 booking of 90
    /// minutes ends at 11:00. overlaps is the sorted list of booking numbers this booking crosses.
    /// </summary>
    private static GarageBookingDto ToDto(Row r, IReadOnlyList<int> overlaps) =>
        new(r.Id, r.BookingNo, r.Status, GarageAccess.Iso(r.StartsAt), GarageAccess.Iso(Utc(r.StartsAt).AddMinutes(r.ExpectedMinutes)),
            r.ExpectedMinutes, r.PartyId, r.PartyCode, r.CustomerName, r.CustomerMobile, r.VehicleId, r.Plate, r.Vin, r.VehicleLabel,
            r.Complaint, r.Bay, r.AdvisorId, r.AdvisorCode, r.AdvisorName, r.Source, r.Note,
            r.ReminderSentAt is null ? null : GarageAccess.Iso(r.ReminderSentAt.Value), r.JobId, r.RowVersion, overlaps);

    /// <summary>
    /// Two bookings cross when both are still open (NEW or CONFIRMED), name the same bay (ignoring case and spaces
    /// around it) and their times overlap.
    /// </summary>
    private static bool Crosses(Row a, Row b) =>
        a.Id != b.Id
        && a.Bay is not null && b.Bay is not null
        && string.Equals(a.Bay.Trim(), b.Bay.Trim(), StringComparison.OrdinalIgnoreCase)
        && a.Status is "NEW" or "CONFIRMED"
        && b.Status is "NEW" or "CONFIRMED"
        && Utc(a.StartsAt) < Utc(b.StartsAt).AddMinutes(b.ExpectedMinutes)
        && Utc(b.StartsAt) < Utc(a.StartsAt).AddMinutes(a.ExpectedMinutes);

    // ========================= list =========================

    public static async Task<IResult> ListAsync(string? from, string? to, string? bay, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Passes no clock, so ListCoreAsync builds the tenant's clock from the database.
        return await ListCoreAsync(from, to, bay, ent, db, scope, null, ct);
    }

    /// <summary>
    /// The clock override lets a caller inside the assembly fix "today"; the range rules are
    /// otherwise the same.
    /// </summary>
    internal static async Task<IResult> ListCoreAsync(string? from, string? to, string? bay, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageClock? clockOverride, CancellationToken ct)
    {
        // The module gate runs before the user is even loaded; the permission check comes second.
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var user = await scope.UserAsync(ct);
        if (Refuse(user, ViewKey) is { } deny) return deny;

        DateOnly? first = null, last = null;
        // A blank from or to means "not given"; text that is present but not in the exact format
        // is refused.
        if (!string.IsNullOrWhiteSpace(from) && !TryDay(from, out first))
            return GarageErrors.Validation("DATE_INVALID", "from must be a date written yyyy-MM-dd.");
        if (!string.IsNullOrWhiteSpace(to) && !TryDay(to, out last))
            return GarageErrors.Validation("DATE_INVALID", "to must be a date written yyyy-MM-dd.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The tenant's calendar (today included); a caller may hand one in.
        var clock = clockOverride ?? await GarageClock.CreateAsync(conn, null, companyId, ct: ct);
        // Missing ends fall back to each other, then to today: only from gives that one day, only
        // to gives that one day, neither gives today alone.
        var start_ = first ?? last ?? clock.Today;
        var end_ = last ?? first ?? clock.Today;
        if (end_ < start_)
            return GarageErrors.Validation("DATE_INVALID", "to must not be before from.");
        // Days count inclusively: day 1 to day 14 is 14 days and passes, day 1 to day 15 is 15 and
        // is refused.
        if (end_.DayNumber - start_.DayNumber + 1 > MaxDays)
            return GarageErrors.Validation("RANGE_TOO_LONG", $"Ask for at most {MaxDays} days at a time.");

        // Start of the first day and end of the last day in the tenant's calendar, as UTC
        // instants; the range is half-open, end excluded.
        var (start, _) = clock.DayBoundsUtc(start_);
        var (_, end) = clock.DayBoundsUtc(end_);
        // One day either side of the range as well, so a booking crossing the edge of the range still shows its overlaps.
        var all = await RowsAsync(conn, null, "b.company_id = @C AND b.starts_at >= @S AND b.starts_at < @E",
            new { C = companyId, S = start.UtcDateTime.AddDays(-1), E = end.UtcDateTime.AddDays(+1) }, ct);
        // Only rows starting inside the range are returned, and the bay filter applies only to
        // those. Overlaps are still tested against every fetched row, padding and other bays
        // included. A booking lasts at most 1440 minutes, so one day of padding before the range
        // catches every earlier booking that can reach into it.
        var bookings = all.Where(r => Utc(r.StartsAt) >= start && Utc(r.StartsAt) < end)
            .Where(r => string.IsNullOrWhiteSpace(bay) || string.Equals(r.Bay?.Trim(), bay.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(r => ToDto(r, all.Where(o => Crosses(r, o)).Select(o => o.BookingNo).OrderBy(n => n).ToList())).ToList();
        // Echoes the resolved range and today, so the client sees which defaults were applied.
        return Results.Ok(new GarageBookingListDto(IsoDay(start_), IsoDay(end_), IsoDay(clock.Today), bookings));
    }

    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var user = await scope.UserAsync(ct);
        if (Refuse(user, ViewKey) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // LoadDtoAsync filters on company and excludes deleted rows, so a booking from another
        // company gives 404 just like a missing one.
        var dto = await LoadDtoAsync(conn, null, companyId, id, ct);
        return dto is null ? ApiErrors.NotFound($"Booking {id} not found.") : Results.Ok(dto);
    }

    /// <summary>
    /// Loads one booking with its crossings. When tx is given it reads inside the caller's
    /// transaction, so values written there are seen before commit.
    /// </summary>
    private static async Task<GarageBookingDto?> LoadDtoAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid id, CancellationToken ct)
    {
        var one = (await RowsAsync(conn, tx, "b.company_id = @C AND b.id = @Id", new { C = companyId, Id = id }, ct)).SingleOrDefault();
        if (one is null) return null;
        // Reads same-bay bookings starting between 24 hours before and 48 hours after this one,
        // both bounds exclusive. A booking starting 24 hours or more earlier ends by this start at
        // the latest, so it cannot cross. Bay matching trims and lowercases, as Crosses does. A
        // booking with no bay fails Crosses against every row, so its list is empty.
        var same = await RowsAsync(conn, tx,
            "b.company_id = @C AND b.bay IS NOT NULL " +
            "AND lower(btrim(b.bay)) = lower(btrim(@Bay)) " +
            "AND b.starts_at < @E AND b.starts_at > @S",
            new { C = companyId, Bay = one.Bay ?? "", S = Utc(one.StartsAt).AddHours(-24), E = Utc(one.StartsAt).AddHours(48) }, ct);
        // Crosses also drops the booking itself by comparing ids.
        return ToDto(one, same.Where(o => Crosses(one, o)).Select(o => o.BookingNo).OrderBy(n => n).ToList());
    }

    // ========================= create =========================

    public static async Task<IResult> CreateAsync(GarageBookingRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var user = await scope.UserAsync(ct);
        if (Refuse(user, ManageKey) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Any early return disposes the transaction uncommitted, which rolls back everything done
        // in it and releases the advisory lock.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Validation runs before the lock is taken, so refused requests never queue on it.
        var (valid, fail) = await ValidateAsync(conn, tx, companyId, req);
        if (fail is not null) return fail;

        // The booking number: one series per company, taken under a per-company advisory lock so two bookings made at
        // once cannot get the same number.
        await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_xact_lock(hashtextextended('garage_booking:' || @C::text, 0))",
            new { C = companyId }, tx, cancellationToken: ct));
        // The number is the company's highest plus one, so the first booking gets 1. The subquery
        // does not filter is_deleted, so numbers of deleted bookings are not reused.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO garage_booking (company_id, booking_no, party_id, customer_name, customer_mobile, garage_vehicle_id, plate, vin, complaint,
                                        starts_at, expected_minutes, bay, advisor_id, source, note, updated_by)
            VALUES (@C, (SELECT COALESCE(max(booking_no), 0) + 1 FROM garage_booking WHERE company_id = @C), @PartyId, @Name, @Mobile, @VehicleId,
                    @Plate, @Vin, @Complaint, @StartsAt, @Minutes, @Bay, @AdvisorId, @Source, @Note, @U)
            RETURNING id
            """, Args(companyId, userId, valid!), tx, cancellationToken: ct));

        // Reloaded inside the transaction, so the response holds the joined names and any
        // bay-overlap warning.
        var saved = await SavedAsync(conn, tx, companyId, id, ct);
        await tx.CommitAsync(ct);
        // 201 Created, pointing at the new booking.
        return Results.Created($"/api/v1/garage/bookings/{id}", saved);
    }

    public static async Task<IResult> UpdateAsync(Guid id, GarageBookingRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var user = await scope.UserAsync(ct);
        if (Refuse(user, ManageKey) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Under the row lock: the status decides whether the booking may still be changed.
        var status = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT status FROM garage_booking WHERE id = @Id AND company_id = @C AND NOT is_deleted FOR UPDATE",
            new { Id = id, C = companyId }, tx, cancellationToken: ct));
        // Deleted bookings count as not found. The FOR UPDATE lock is held until commit, so a
        // concurrent status change or convert on this booking waits.
        if (status is null) return ApiErrors.NotFound($"Booking {id} not found.");
        // Only NEW and CONFIRMED bookings can be edited; the others get 409, e.g. "This booking is
        // checked in; it can no longer be changed."
        if (status is not ("NEW" or "CONFIRMED"))
            return ApiErrors.Conflict("BOOKING_CLOSED", "This booking is " + Words(status) + "; it can no longer be changed.");

        // Passing the id lets ValidateAsync skip the inactive checks for choices that are
        // unchanged.
        var (valid, fail) = await ValidateAsync(conn, tx, companyId, req, id);
        if (fail is not null) return fail;

        // Status, booking number and job link are left alone here; they change only through
        // SetStatusAsync and ConvertAsync.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE garage_booking SET party_id = @PartyId, customer_name = @Name, customer_mobile = @Mobile, garage_vehicle_id = @VehicleId,
                   plate = @Plate, vin = @Vin, complaint = @Complaint, starts_at = @StartsAt, expected_minutes = @Minutes, bay = @Bay,
                   advisor_id = @AdvisorId, source = @Source, note = @Note, updated_by = @U
            WHERE id = @Id AND company_id = @C
            """, Args(companyId, userId, valid!, id), tx, cancellationToken: ct));

        var saved = await SavedAsync(conn, tx, companyId, id, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(saved);
    }

    // A bay already booked at that time is a warning: the booking is saved anyway.
    private static async Task<GarageBookingSavedDto> SavedAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid id, CancellationToken ct)
    {
        // The booking was just written in this same transaction, so the load is expected to find
        // it.
        var dto = (await LoadDtoAsync(conn, tx, companyId, id, ct))!;
        var warnings = new List<GarageBookingWarning>();
        // Example: bay "B2" crossing bookings 7 and 9 gives "B2 is already booked at this time
        // (booking 7, 9). Saved anyway."
        if (dto.OverlapsWith.Count > 0)
            warnings.Add(new("BAY_OVERLAP",
                dto.Bay + " is already booked at this time (booking " + string.Join(", ", dto.OverlapsWith) + "). Saved anyway.",
                dto.OverlapsWith));
        return new GarageBookingSavedDto(dto, warnings);
    }

    /// <summary>
    /// Builds the Dapper parameter object. Property names must match the @ names in the insert and
    /// update SQL. Id stays null on create, where the insert does not use it.
    /// </summary>
    private static object Args(Guid companyId, Guid userId, Valid v, Guid? id = null) => new
    {
        C = companyId, U = userId, Id = id,
        v.PartyId, v.Name, v.Mobile, v.VehicleId, v.Plate, v.Vin, v.Complaint, v.StartsAt, v.Minutes, v.Bay, v.AdvisorId, v.Source, v.Note
    };

    /// <summary>
    /// Trims, turns blank or null into null, and cuts longer text at max characters: "  abcdef "
    /// with max 4 gives "abcd".
    /// </summary>
    private static string? Clean(string? s, int max)
    {
        var t = (s ?? "").Trim();
        return t.Length == 0 ? null : t.Length <= max ? t : t[..max];
    }

    /// <summary>
    /// Returns exactly one of the two: a Valid, or the first failing check as an error result. The
    /// checks run in this order: request shape, existence in this company, then inactive choices.
    /// </summary>
    private static async Task<(Valid? Ok, IResult? Fail)> ValidateAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        GarageBookingRequest? req, Guid? bookingId = null)
    {
        if (req is null) return (null, GarageErrors.Validation("BOOKING_INVALID", "Send the booking."));
        // StartsAt may carry an offset; it is converted to UTC when the Valid is built.
        if (string.IsNullOrWhiteSpace(req.StartsAt)
            || !DateTimeOffset.TryParse(req.StartsAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            return (null, GarageErrors.Validation("STARTS_AT_INVALID", "Say when the booking is (date and time)."));
        var minutes = req.ExpectedMinutes ?? DefaultMinutes;
        // The bounds are inclusive: 5 and 1440 pass, 4 and 1441 are refused.
        if (minutes is < 5 or > 1440)
            return (null, GarageErrors.Validation("MINUTES_INVALID", "How long must be between 5 minutes and 24 hours."));
        // Source is matched case-insensitively and kept upper case; blank means PHONE.
        var source = string.IsNullOrWhiteSpace(req.Source) ? "PHONE" : req.Source.Trim().ToUpperInvariant();
        if (!Sources.Contains(source))
            return (null, GarageErrors.Validation("SOURCE_INVALID", "source must be one of " + string.Join(", ", Sources) + "."));

        var name = Clean(req.CustomerName, 120);
        var mobile = Clean(req.CustomerMobile, 30);
        // A booking needs some customer: a party id, a typed name or a typed mobile.
        if (req.PartyId is null && name is null && mobile is null)
            return (null, GarageErrors.Validation("CUSTOMER_REQUIRED", "Type the customer's name or mobile."));

        // Each id given must name a non-deleted row of this company; absent ids are not checked.
        if (req.PartyId is { } pid && !await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM party WHERE id = @Id AND company_id = @C AND NOT is_deleted)", new { Id = pid, C = companyId }, tx))
            return (null, GarageErrors.Validation("CUSTOMER_UNKNOWN", "That customer is not in this company."));
        if (req.VehicleId is { } vid && !await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM garage_vehicle WHERE id = @Id AND company_id = @C AND NOT is_deleted)", new { Id = vid, C = companyId }, tx))
            return (null, GarageErrors.Validation("VEHICLE_UNKNOWN", "That car is not in this company."));
        if (req.AdvisorId is { } aid && !await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM employee WHERE id = @Id AND company_id = @C AND NOT is_deleted)", new { Id = aid, C = companyId }, tx))
            return (null, GarageErrors.Validation("ADVISOR_UNKNOWN", "That advisor is not in this company."));

        // Re-saving a booking as it stands must not be refused because its customer, car, advisor or bay was made
        // inactive since: only a choice that differs from the stored booking is checked.
        var stored = bookingId is { } bid
            ? await conn.QuerySingleOrDefaultAsync<(Guid? PartyId, Guid? VehicleId, Guid? AdvisorId, string? Bay)?>(
                "SELECT party_id, garage_vehicle_id, advisor_id, bay FROM garage_booking WHERE id = @Id", new { Id = bid }, tx)
            : null;

        // On create, stored is null, so every given choice is checked. On update, only a choice
        // that differs from the stored one is checked.
        if (req.PartyId is { } choice && choice != stored?.PartyId)
            if (await GarageInactiveRefusal.CheckPartyAndCarAsync(conn, tx, "JC", choice, null, default) is { } off)
                return (null, off);
        if (req.VehicleId is { } carChoice && carChoice != stored?.VehicleId)
            if (await GarageInactiveRefusal.CheckPartyAndCarAsync(conn, tx, "JC", null, carChoice, default) is { } carOff)
                return (null, carOff);
        if (req.AdvisorId is { } advisorChoice && advisorChoice != stored?.AdvisorId)
        {
            // The advisor's name comes back only when the advisor is inactive, and that name goes
            // into the refusal.
            var off = await conn.QuerySingleOrDefaultAsync<string>(
                "SELECT name FROM employee WHERE id = @Id AND NOT is_active", new { Id = advisorChoice }, tx);
            if (off is not null) return (null, GarageInactiveRefusal.Refuse("Advisor", off));
        }

        // A bay the workshop settings mark inactive is refused; a bay already taken at that time is only a warning.
        var newBay = Clean(req.Bay, 40);
        // The comparison with the stored bay is exact and case-sensitive, so recasing a bay counts
        // as a change and is rechecked. Matching against the inactive list ignores case.
        if (newBay is not null && !string.Equals(newBay, stored?.Bay, StringComparison.Ordinal)
            && await GarageWorkshopSettings.ReadAsync(conn, tx, companyId, default) is { } db
            && db.InactiveBays is { } offBays && offBays.Contains(newBay, StringComparer.OrdinalIgnoreCase))
            return (null, GarageInactiveRefusal.Refuse("Bay", newBay));

        // The bay is cleaned the same way as newBay. Plate and VIN are stored upper case, and the
        // start time as UTC.
        return (new Valid(req.PartyId, name, mobile, req.VehicleId, Clean(req.Plate, 30)?.ToUpperInvariant(),
            Clean(req.Vin, 30)?.ToUpperInvariant(), Clean(req.Complaint, 2000), at.UtcDateTime, minutes, Clean(req.Bay, 40),
            req.AdvisorId, source, Clean(req.Note, 1000)), null);
    }

    /// <summary>
    /// Turns a status into words for error text; NEW, and any value not listed, reads "new".
    /// </summary>
    private static string Words(string status) => status switch
    {
        "ARRIVED" => "checked in",
        "NO_SHOW" => "marked no-show",
        "CANCELLED" => "cancelled",
        "CONFIRMED" => "confirmed",
        _ => "new"
    };

    // ========================= status changes =========================

    internal static async Task<IResult> SetStatusAsync(Guid id, string target, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var user = await scope.UserAsync(ct);
        if (Refuse(user, ManageKey) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var status = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT status FROM garage_booking WHERE id = @Id AND company_id = @C AND NOT is_deleted FOR UPDATE",
            new { Id = id, C = companyId }, tx, cancellationToken: ct));
        if (status is null) return ApiErrors.NotFound($"Booking {id} not found.");
        // Asking for the status the booking already has writes nothing and still returns the
        // booking, so repeating a request is harmless.
        if (status != target)
        {
            // CONFIRMED is allowed only from NEW; CANCELLED and NO_SHOW from NEW or CONFIRMED.
            // Cancelling an ARRIVED booking gives 409 "This booking is checked in; it cannot be
            // cancelled."
            var allowed = target == "CONFIRMED"
                ? status == "NEW"
                : status is "NEW" or "CONFIRMED";
            if (!allowed)
                return ApiErrors.Conflict("BOOKING_CLOSED", $"This booking is {Words(status)}; it cannot be {Words(target)}.");
            await conn.ExecuteAsync(new CommandDefinition("UPDATE garage_booking SET status = @T, updated_by = @U WHERE id = @Id AND company_id = @C",
                new { T = target, U = userId, Id = id, C = companyId }, tx, cancellationToken: ct));
        }
        // Reloaded before commit, so the response shows the new status with its overlaps; a
        // booking leaving NEW or CONFIRMED no longer counts as crossing.
        var dto = await LoadDtoAsync(conn, tx, companyId, id, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(dto);
    }

    // ========================= convert (the JC opened at check-in) =========================

    /// <summary>
    /// Links the booking to the job card opened when the car arrived and marks it <c>ARRIVED</c>; sending the same
    /// job card again returns the booking unchanged.
    /// </summary>
    public static async Task<IResult> ConvertAsync(Guid id, GarageBookingConvertRequest? req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var user = await scope.UserAsync(ct);
        if (Refuse(user, ManageKey) is { } deny) return deny;
        // An empty Guid is treated the same as a missing job id.
        if (req is null || req.JobId == Guid.Empty)
            return GarageErrors.Validation("JOB_UNKNOWN", "Send the job card the check-in made.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The row lock makes convert wait for any edit or status change running on the same
        // booking.
        var row = await conn.QuerySingleOrDefaultAsync<(string? Status, Guid? JobId)?>(new CommandDefinition(
            "SELECT status, converted_job_id FROM garage_booking WHERE id = @Id AND company_id = @C AND NOT is_deleted FOR UPDATE",
            new { Id = id, C = companyId }, tx, cancellationToken: ct));
        if (row is null) return ApiErrors.NotFound($"Booking {id} not found.");
        // Resending the same job card returns the booking without writing anything; a different
        // job card is refused.
        if (row.Value.Status == "ARRIVED")
            return row.Value.JobId == req.JobId
                ? Results.Ok(await LoadDtoAsync(conn, tx, companyId, id, ct))
                : ApiErrors.Conflict("BOOKING_ALREADY_CHECKED_IN", "This booking was already checked in on another job card.");
        // Only CANCELLED is refused here, so NEW, CONFIRMED and NO_SHOW bookings go on to be
        // linked.
        if (row.Value.Status == "CANCELLED")
            return ApiErrors.Conflict("BOOKING_CLOSED", "This booking was cancelled; make a new one.");

        // The job must be a non-deleted document of type 'JC' in this company.
        var isJc = await conn.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM doc WHERE id = @J AND company_id = @C AND doc_type = 'JC' AND NOT is_deleted)",
            new { J = req.JobId, C = companyId }, tx);
        if (!isJc) return GarageErrors.Validation("JOB_UNKNOWN", "That job card is not in this company.");
        // A job card links to at most one booking; this booking itself is excluded from the check.
        if (await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM garage_booking WHERE converted_job_id = @J AND id <> @Id AND NOT is_deleted)",
                new { J = req.JobId, Id = id }, tx))
            return ApiErrors.Conflict("JOB_ALREADY_BOOKED", "Another booking is already linked to that job card.");

        // Status and link are set together, so an ARRIVED booking always carries the job it
        // arrived on.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_booking SET status = 'ARRIVED', converted_job_id = @J, updated_by = @U WHERE id = @Id AND company_id = @C",
            new { J = req.JobId, U = userId, Id = id, C = companyId }, tx, cancellationToken: ct));
        var dto = await LoadDtoAsync(conn, tx, companyId, id, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// Trims, then requires exactly yyyy-MM-dd; on failure value is set to null.
    /// </summary>
    private static bool TryDay(string text, out DateOnly? value)
    {
        var ok = DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d);
        value = ok ? d : null;
        return ok;
    }

    /// <summary>
    /// The accepted source values, in the order the error message lists them.
    /// </summary>
    private static readonly string[] Sources = ["PHONE", "WALK_IN", "WHATSAPP", "ONLINE"];

    /// <summary>
    /// Invariant culture keeps the digits and separators fixed whatever the server culture.
    /// </summary>
    internal static string IsoDay(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // ========================= rows =========================

    private sealed record Row(Guid Id, int BookingNo, string Status, DateTime StartsAt, int ExpectedMinutes,
        Guid? PartyId, string? PartyCode, string? CustomerName, string? CustomerMobile,
        Guid? VehicleId, string? Plate, string? Vin, string? VehicleLabel,
        string? Complaint, string? Bay, Guid? AdvisorId, string? AdvisorCode, string? AdvisorName,
        string Source, string? Note, DateTime? ReminderSentAt, Guid? JobId, long RowVersion);

    /// <summary>
    /// The cleaned values ValidateAsync passes to Args: texts trimmed and cut to length, StartsAt
    /// already UTC, Source upper case.
    /// </summary>
    private sealed record Valid(Guid? PartyId, string? Name, string? Mobile, Guid? VehicleId, string? Plate, string? Vin,
        string? Complaint, DateTime StartsAt, int Minutes, string? Bay, Guid? AdvisorId, string Source, string? Note);

    /// <summary>
    /// Appends the caller's condition after the deleted-row exclusion. The fragment may use the b,
    /// p, v and e aliases and must take its values from parameters in args. Rows come back ordered
    /// by start time, then booking number.
    /// </summary>
    private static async Task<List<Row>> RowsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, string where, object args, CancellationToken ct)
    {
        var sql = Select + " WHERE NOT b.is_deleted AND " + where + " ORDER BY b.starts_at, b.booking_no";
        return (await conn.QueryAsync<Row>(new CommandDefinition(sql, args, transaction: tx, cancellationToken: ct))).ToList();
    }
}
