/*
 * Records a workshop's staff time clock as immutable punch events in PostgreSQL and derives each
 * person's state and minutes by replaying those events, never by storing totals. Reads load an
 * employee's events for a window that starts LookBack earlier, so sessions opened days before are
 * still replayed. They then pass the live events to AttendanceTime for state, spans and per-date
 * minutes. Writes such as corrections and voids validate their input first. They then open a
 * transaction, take the employee's advisory lock, re-check the state against fresh events and
 * insert a new row, so concurrent punches for one person are handled one after another. The same
 * file also stores the optional site geofence in app_setting and builds the daily board and the
 * timesheet from the same replay.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Data.Garage;

/// <summary>
/// Attendance ("Time In") — the kept-time ledger. State and hours are never
/// stored: <c>AttendanceTime.Replay</c> folds the immutable events of an employee.
///
/// Every write runs in one transaction that takes a transaction-scoped
/// advisory lock on the employee first, so two punches by one person can never
/// both pass the state check. A caller-supplied idempotency key lets a phone
/// replay a failed upload without two entries.
/// </summary>
internal static class GarageAttendanceStore
{
    /// <summary>
    /// Key of the per-company app_setting row that holds the geofence JSON (siteLat, siteLng,
    /// radiusM). SettingsAsync reads it and SaveSettingsAsync upserts it.
    /// </summary>
    internal const string SettingsKey = "garage.attendance";
    private const string IdempotencyIndex = "ux_garage_attendance_event_idempotency";

    private const string EventColumns = "e.id AS Id, e.employee_id AS EmployeeId, e.kind AS Kind, e.occurred_at AS OccurredAt, e.recorded_at AS RecordedAt, e.source AS Source,\r\ne.is_manual AS IsManual, e.is_offline AS IsOffline, e.reason AS Reason, e.voids_event_id AS VoidsEventId, e.lat AS Lat, e.lng AS Lng,\r\ne.accuracy_m AS AccuracyM, e.distance_m AS DistanceM, e.away_from_site AS AwayFromSite, e.no_location AS NoLocation,\r\ne.idempotency_key AS IdempotencyKey";
    private const string EmployeeColumns = "e.id AS Id, e.name AS Name, d.title AS Role, (e.is_active AND NOT e.is_deleted) AS IsActive";

    /// <summary>
    /// A saved radius must lie between MinRadiusM and MaxRadiusM, or SaveSettingsAsync refuses it.
    /// On read, a missing or out-of-range stored radius becomes DefaultRadiusM, so a stored radius
    /// of 10 is reported as 200.
    /// </summary>
    internal const decimal DefaultRadiusM = 200m;
    internal const decimal MinRadiusM = 20m;
    internal const decimal MaxRadiusM = 5000m;

    /// <summary>
    /// How far ahead of the server's clock a time may lie. The small
    /// tolerance covers a phone whose clock runs a minute ahead of the server.
    /// </summary>
    internal static readonly TimeSpan FutureTolerance = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The oldest a queued offline punch may be.
    /// </summary>
    internal static readonly TimeSpan MaxOfflineAge = TimeSpan.FromHours(72);

    /// <summary>
    /// An open session that started before the viewed day still counts — the
    /// night shift crosses midnight. Fourteen days is far past any real shift,
    /// and bounds the replay window.
    /// </summary>
    internal static readonly TimeSpan LookBack = TimeSpan.FromDays(14);

    private static readonly Regex KeyPattern = new("^[A-Za-z0-9_.:-]{12,120}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a trailing Z or z, +hh, +hhmm or +hh:mm, or the same with a minus sign. A value
    /// ending in +04:00 passes, while one ending in +4 or with no suffix does not.
    /// </summary>
    private static readonly Regex ExplicitOffset = new("(Z|z|[+-]\\d{2}(:?\\d{2})?)$", RegexOptions.CultureInvariant);

    // --- stored shapes ----------------------------------------------------

    internal sealed record EmployeeRow(Guid Id, string Name, string? Role, bool IsActive);

    /// <summary>
    /// Dapper fills this by the column aliases in the SELECTs below, so an alias that does not
    /// match a property name leaves that property at its default.
    /// </summary>
    internal sealed class EventRow
    {
        public Guid Id { get; set; }
        public Guid EmployeeId { get; set; }
        public string Kind { get; set; } = "";
        /// <summary>
        /// Holds the database timestamp as a DateTime. Callers use Occurred, which pins the value
        /// to UTC.
        /// </summary>
        public DateTime OccurredAt { get; set; }
        public DateTime RecordedAt { get; set; }
        public string Source { get; set; } = "";
        public bool IsManual { get; set; }
        public bool IsOffline { get; set; }
        public string? Reason { get; set; }
        public Guid? VoidsEventId { get; set; }
        public decimal? Lat { get; set; }
        public decimal? Lng { get; set; }
        public decimal? AccuracyM { get; set; }
        public decimal? DistanceM { get; set; }
        public bool AwayFromSite { get; set; }
        public bool NoLocation { get; set; }
        public string? IdempotencyKey { get; set; }

        /// <summary>
        /// Both wrappers go through Utc, so each exposed instant has a zero offset whatever
        /// DateTime kind the reader produced.
        /// </summary>
        public DateTimeOffset Occurred => Utc(OccurredAt);

        public DateTimeOffset Recorded => Utc(RecordedAt);

        public AttendanceEvent ToEvent() => new(Id, EmployeeId, Kind, Occurred, Recorded,
            IsManual, IsOffline, AwayFromSite, NoLocation, VoidsEventId);

        /// <summary>
        /// The row has no way to know whether a VOID row points at it, so callers compute voided
        /// themselves, either from VoidedIds over a loaded set or from IsVoidedAsync.
        /// </summary>
        public AttendanceEventDto ToDto(bool voided) => new(Id, EmployeeId, Kind, Iso(Occurred), Iso(Recorded),
            Source, IsManual, IsOffline, Reason, VoidsEventId, Lat, Lng, AccuracyM, DistanceM,
            AwayFromSite, NoLocation, voided);
    }

    /// <summary>
    /// Shape of one INSERT. The defaults describe a plain punch: not manual, not offline, no
    /// reason, no location, no device and no idempotency key. Corrections and voids override only
    /// what they need.
    /// </summary>
    private sealed record NewRow(Guid EmployeeId, string Kind, DateTimeOffset OccurredAt,
        string Source, bool IsManual = false, bool IsOffline = false, string? Reason = null,
        Guid? VoidsEventId = null, decimal? Lat = null, decimal? Lng = null, decimal? AccuracyM = null,
        decimal? DistanceM = null, bool AwayFromSite = false, bool NoLocation = false,
        string? Device = null, string? IdempotencyKey = null);

    /// <summary>
    /// Worked and Break are in minutes. Flags is mutable on purpose, because BoardAsync appends
    /// NOT_IN after Day has built it.
    /// </summary>
    private sealed record DayFacts(DateOnly Date, int Worked, int Break,
        DateTimeOffset? FirstIn, DateTimeOffset? LastOut, List<string> Flags);

    /// <summary>
    /// SpecifyKind relabels the value as UTC without shifting its clock reading. Without it, a
    /// Local or Unspecified kind would make the DateTimeOffset constructor apply the server's
    /// offset.
    /// </summary>
    internal static DateTimeOffset Utc(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    internal static string Iso(DateTimeOffset at) => GarageWorkReader.Iso(at);

    /// <summary>
    /// Returns null for null, empty or all-whitespace input, so callers only need to test for null.
    /// </summary>
    private static string? Trimmed(string? value)
    {
        var t = value?.Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }

    /// <summary>
    /// Parses an instant that must carry its own offset, or returns null. A
    /// value without one would silently take the server's own offset, so a
    /// naked <c>2026-06-01T19:00:00</c> is refused.
    /// </summary>
    internal static DateTimeOffset? ParseInstant(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var trimmed = text.Trim();
        // Requiring a 'T' refuses date-only text, which TryParse would otherwise accept as
        // midnight. The offset check refuses a naked local time before TryParse can assume the
        // server's zone for it.
        if (!trimmed.Contains('T') || !ExplicitOffset.IsMatch(trimmed)) return null;
        return DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? at : null;
    }

    /// <summary>
    /// Normalises case and spacing, so " clock_in " becomes CLOCK_IN. Anything
    /// AttendanceKinds.IsPunch rejects is refused with ATTENDANCE_KIND_INVALID.
    /// </summary>
    private static string Kind(string? kind)
    {
        var k = (kind ?? "").Trim().ToUpperInvariant();
        if (!AttendanceKinds.IsPunch(k))
            throw WorkshopException.Invalid("ATTENDANCE_KIND_INVALID",
                "Kind must be CLOCK_IN, BREAK, RESUME or CLOCK_OUT.");
        return k;
    }

    /// <summary>
    /// The length is measured after trimming, so "  ok  " counts as 2 characters and is refused. A
    /// null or blank reason is also refused.
    /// </summary>
    private static string Reason(string? reason)
    {
        var text = Trimmed(reason);
        if (text is null || text.Length < 3 || text.Length > 300)
            throw WorkshopException.Invalid("REASON_REQUIRED", "Type why, in 3 to 300 characters.");
        return text;
    }

    /// <summary>
    /// The transaction-scoped advisory lock that makes the state check and the
    /// INSERT atomic — two punches by one employee, whatever their phones,
    /// queue behind one another instead of both reading the same "open".
    /// Waits rather than failing, because two punches in the same second are
    /// both legitimate.
    /// </summary>
    private static Task LockAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid employeeId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtextextended('talroria-garage-attendance:' || @Id::text, 0))",
            new { Id = employeeId }, tx, cancellationToken: ct));

    /// <summary>
    /// The active employee row this login is linked to. If several are linked,
    /// the lowest code is taken.
    /// </summary>
    internal static Task<EmployeeRow?> OwnEmployeeAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid userId, CancellationToken ct) =>
        conn.QueryFirstOrDefaultAsync<EmployeeRow>(new CommandDefinition(
            """
            SELECT e.id AS Id, e.name AS Name, d.title AS Role, (e.is_active AND NOT e.is_deleted) AS IsActive
            FROM employee e LEFT JOIN designation d ON d.id = e.designation_id
            WHERE e.company_id = @CompanyId AND e.app_user_id = @UserId AND e.is_active AND NOT e.is_deleted
            ORDER BY e.code
            LIMIT 1
            """, new { CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));

    /// <summary>
    /// Turns a missing link, or a link to an inactive or deleted employee, into a
    /// NO_EMPLOYEE_FOR_USER error. Callers therefore always get a row.
    /// </summary>
    private static async Task<EmployeeRow> RequireOwnEmployeeAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        AttendanceCaller who, CancellationToken ct) =>
        await OwnEmployeeAsync(conn, tx, who.CompanyId, who.UserId, ct)
        ?? throw WorkshopException.Invalid("NO_EMPLOYEE_FOR_USER",
            "Your login is not linked to an employee, so there is no attendance to record. Ask your manager to link it.");

    /// <summary>
    /// One employee of the company, or null when deleted or outside the
    /// branches this login may see.
    /// </summary>
    internal static Task<EmployeeRow?> EmployeeAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        AttendanceCaller who, Guid employeeId, CancellationToken ct) =>
        conn.QueryFirstOrDefaultAsync<EmployeeRow>(new CommandDefinition(
            """
            SELECT e.id AS Id, e.name AS Name, d.title AS Role, (e.is_active AND NOT e.is_deleted) AS IsActive
            FROM employee e LEFT JOIN designation d ON d.id = e.designation_id
            WHERE e.company_id = @CompanyId AND e.id = @Id AND NOT e.is_deleted
              AND (@AllBranches OR e.branch_id IS NULL OR e.branch_id = ANY(@Allowed))
            """, new { CompanyId = who.CompanyId, Id = employeeId, who.AllBranches, Allowed = who.AllowedBranchIds }, tx,
            cancellationToken: ct));

    private static async Task<EmployeeRow> RequireEmployeeAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        AttendanceCaller who, Guid? employeeId, CancellationToken ct)
    {
        // A null id and Guid.Empty are both treated as "not chosen". A deleted employee and one
        // outside the caller's branches both give the same EMPLOYEE_UNKNOWN error.
        if (employeeId is not Guid id || id == Guid.Empty)
            throw WorkshopException.Invalid("EMPLOYEE_REQUIRED", "Choose the employee.");
        return await EmployeeAsync(conn, tx, who, id, ct)
            ?? throw WorkshopException.Invalid("EMPLOYEE_UNKNOWN", "That person is not on this company's employee list.");
    }

    /// <summary>
    /// Picks whom to list for a window. With includeIdle set, the list holds every active employee
    /// plus anyone, active or not, with a non-deleted event in [from, to). Without it, only people
    /// with such events are listed. The Only filter narrows the list to one id, and the ::uuid cast
    /// gives a null parameter a type PostgreSQL can compare. The result is sorted by
    /// case-insensitive name, then code.
    /// </summary>
    private static async Task<List<EmployeeRow>> EmployeesAsync(NpgsqlConnection conn, AttendanceCaller who,
        DateTimeOffset from, DateTimeOffset to, Guid? only, bool includeIdle, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<EmployeeRow>(new CommandDefinition(
            """
            SELECT e.id AS Id, e.name AS Name, d.title AS Role, (e.is_active AND NOT e.is_deleted) AS IsActive
            FROM employee e LEFT JOIN designation d ON d.id = e.designation_id
            WHERE e.company_id = @CompanyId AND NOT e.is_deleted
              AND (@Only::uuid IS NULL OR e.id = @Only::uuid)
              AND (@AllBranches OR e.branch_id IS NULL OR e.branch_id = ANY(@Allowed))
              AND ((@IncludeIdle AND e.is_active)
                   OR EXISTS (SELECT 1 FROM garage_attendance_event a
                              WHERE a.company_id = e.company_id AND a.employee_id = e.id AND a.occurred_at >= @From AND a.occurred_at < @To
                                AND NOT a.is_deleted))
            ORDER BY lower(e.name), e.code
            """, new
            {
                CompanyId = who.CompanyId,
                Only = only,
                who.AllBranches,
                Allowed = who.AllowedBranchIds,
                IncludeIdle = includeIdle,
                From = from.UtcDateTime,
                To = to.UtcDateTime
            }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>Every punch of these employees in a UTC window, oldest first.</summary>
    internal static async Task<List<EventRow>> EventsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, IReadOnlyCollection<Guid> employeeIds, DateTimeOffset from, DateTimeOffset to,
        CancellationToken ct)
    {
        // An empty id list returns at once and skips the round trip, since ANY over an empty array
        // would match nothing anyway.
        if (employeeIds.Count == 0) return [];
        // The window is half-open, from inclusive to exclusive, and deleted rows are skipped.
        // Ordering by recorded_at and then id breaks ties between punches at the same instant, so
        // a replay sees the same sequence on every read.
        var rows = await conn.QueryAsync<EventRow>(new CommandDefinition(
            """
            SELECT e.id AS Id, e.employee_id AS EmployeeId, e.kind AS Kind, e.occurred_at AS OccurredAt, e.recorded_at AS RecordedAt, e.source AS Source,
            e.is_manual AS IsManual, e.is_offline AS IsOffline, e.reason AS Reason, e.voids_event_id AS VoidsEventId, e.lat AS Lat, e.lng AS Lng,
            e.accuracy_m AS AccuracyM, e.distance_m AS DistanceM, e.away_from_site AS AwayFromSite, e.no_location AS NoLocation,
            e.idempotency_key AS IdempotencyKey
            FROM garage_attendance_event e
            WHERE e.company_id = @CompanyId AND e.employee_id = ANY(@Ids) AND e.occurred_at >= @From AND e.occurred_at < @To AND NOT e.is_deleted
            ORDER BY e.occurred_at, e.recorded_at, e.id
            """, new
            {
                CompanyId = companyId,
                Ids = employeeIds.ToArray(),
                From = from.UtcDateTime,
                To = to.UtcDateTime
            }, tx, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Reads one non-deleted event of the company. CorrectAsync and VoidAsync use it inside their
    /// transaction to return the row exactly as stored, including server-set columns such as
    /// recorded_at.
    /// </summary>
    private static Task<EventRow?> EventByIdAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid id, CancellationToken ct) =>
        conn.QueryFirstOrDefaultAsync<EventRow>(new CommandDefinition(
            "SELECT e.id AS Id, e.employee_id AS EmployeeId, e.kind AS Kind, e.occurred_at AS OccurredAt, e.recorded_at AS RecordedAt, e.source AS Source,\r\ne.is_manual AS IsManual, e.is_offline AS IsOffline, e.reason AS Reason, e.voids_event_id AS VoidsEventId, e.lat AS Lat, e.lng AS Lng,\r\ne.accuracy_m AS AccuracyM, e.distance_m AS DistanceM, e.away_from_site AS AwayFromSite, e.no_location AS NoLocation,\r\ne.idempotency_key AS IdempotencyKey FROM garage_attendance_event e WHERE e.company_id = @CompanyId AND e.id = @Id AND NOT e.is_deleted",
            new { CompanyId = companyId, Id = id }, tx, cancellationToken: ct));

    /// <summary>
    /// Looks up an event by its idempotency key within the company, so a retried upload can find
    /// the row its first attempt wrote.
    /// </summary>
    private static Task<EventRow?> EventByKeyAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, string key, CancellationToken ct) =>
        conn.QueryFirstOrDefaultAsync<EventRow>(new CommandDefinition(
            "SELECT e.id AS Id, e.employee_id AS EmployeeId, e.kind AS Kind, e.occurred_at AS OccurredAt, e.recorded_at AS RecordedAt, e.source AS Source,\r\ne.is_manual AS IsManual, e.is_offline AS IsOffline, e.reason AS Reason, e.voids_event_id AS VoidsEventId, e.lat AS Lat, e.lng AS Lng,\r\ne.accuracy_m AS AccuracyM, e.distance_m AS DistanceM, e.away_from_site AS AwayFromSite, e.no_location AS NoLocation,\r\ne.idempotency_key AS IdempotencyKey FROM garage_attendance_event e WHERE e.company_id = @CompanyId AND e.idempotency_key = @Key",
            new { CompanyId = companyId, Key = key }, tx, cancellationToken: ct));

    /// <summary>
    /// True once any non-deleted VOID row points at this id. VoidAsync calls it under the employee
    /// lock, so two concurrent voids of one punch cannot both see false.
    /// </summary>
    private static Task<bool> IsVoidedAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid id, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_attendance_event WHERE voids_event_id = @Id AND kind = 'VOID' AND NOT is_deleted)",
            new { Id = id }, tx, cancellationToken: ct));

    /// <summary>
    /// The ::text, ::uuid and ::numeric casts give a null parameter a type PostgreSQL can accept.
    /// recorded_by and updated_by both take the caller's user id, and occurred_at is sent as a UTC
    /// DateTime. RETURNING hands back the new id, so no second query is needed to learn it.
    /// </summary>
    private static async Task<Guid> InsertAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        AttendanceCaller who, NewRow r, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO garage_attendance_event (company_id, employee_id, kind, occurred_at, recorded_by, source, is_manual, is_offline, reason,
                                                 voids_event_id, lat, lng, accuracy_m, distance_m, away_from_site, no_location, device,
                                                 idempotency_key, updated_by)
            VALUES (@CompanyId, @EmployeeId, @Kind, @OccurredAt, @UserId, @Source, @IsManual, @IsOffline, @Reason::text, @VoidsEventId::uuid,
                    @Lat::numeric, @Lng::numeric, @AccuracyM::numeric, @DistanceM::numeric, @AwayFromSite, @NoLocation, @Device::text,
                    @IdempotencyKey::text, @UserId)
            RETURNING id
            """, new
            {
                CompanyId = who.CompanyId,
                r.EmployeeId,
                r.Kind,
                OccurredAt = r.OccurredAt.UtcDateTime,
                UserId = who.UserId,
                r.Source,
                r.IsManual,
                r.IsOffline,
                r.Reason,
                r.VoidsEventId,
                r.Lat,
                r.Lng,
                r.AccuracyM,
                r.DistanceM,
                r.AwayFromSite,
                r.NoLocation,
                r.Device,
                r.IdempotencyKey
            }, tx, cancellationToken: ct));

    /// <summary>
    /// The employee's punches from <see cref="LookBack"/> before
    /// <paramref name="windowStart"/> up to <paramref name="windowEnd"/>, and
    /// the live events among them.
    /// </summary>
    private static async Task<(List<EventRow> Rows, List<AttendanceEvent> Live)> LiveAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid employeeId,
        DateTimeOffset windowStart, DateTimeOffset windowEnd, CancellationToken ct)
    {
        // The start is moved back by LookBack, so a clock-in up to 14 days before windowStart is
        // still replayed. Without this, a night-shift session opened yesterday would read as
        // closed today.
        var rows = await EventsAsync(conn, tx, companyId, [employeeId], windowStart - LookBack, windowEnd, ct);
        return (rows, AttendanceTime.Live(rows.Select(r => r.ToEvent())));
    }

    // --- settings ----------------------------------------------------------

    internal static async Task<AttendanceSettingsDto> SettingsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, CancellationToken ct)
    {
        // A missing or soft-deleted setting gives null, and the defaults below then apply.
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = SettingsKey }, tx, cancellationToken: ct));

        decimal? lat = null, lng = null;
        decimal radius = DefaultRadiusM;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                // A property that is present but not a JSON number, such as a quoted "25.1", is
                // ignored and keeps its default.
                if (root.TryGetProperty("siteLat", out var la) && la.ValueKind == JsonValueKind.Number) lat = la.GetDecimal();
                if (root.TryGetProperty("siteLng", out var ln) && ln.ValueKind == JsonValueKind.Number) lng = ln.GetDecimal();
                if (root.TryGetProperty("radiusM", out var m) && m.ValueKind == JsonValueKind.Number) radius = m.GetDecimal();
            }
            catch (JsonException)
            {
                // A stored value that is not JSON reads as no geo-fence.
            }
        }

        // Both coordinates are dropped together. A geofence with only one coordinate, or with
        // either outside the valid ranges, reads as no geofence at all.
        if (lat is null || lng is null || lat < -90 || lat > 90 || lng < -180 || lng > 180)
            lat = lng = null;
        // Example: a stored radiusM of 6000 is above MaxRadiusM, so callers see 200.
        if (radius is < MinRadiusM or > MaxRadiusM) radius = DefaultRadiusM;

        return new AttendanceSettingsDto(lat, lng, radius);
    }

    internal static async Task<AttendanceSettingsDto> SaveSettingsAsync(NpgsqlConnection conn,
        AttendanceCaller who, AttendanceSettingsRequest req, CancellationToken ct)
    {
        // Refuses a request that gives only one coordinate. Both missing clears the geofence, and
        // both present sets it.
        if ((req.SiteLat is null) != (req.SiteLng is null))
            throw WorkshopException.Invalid("SITE_INVALID", "Give both the latitude and the longitude of the shop, or neither.");
        if (req.SiteLat is { } a and (< -90 or > 90))
            throw WorkshopException.Invalid("SITE_INVALID", "The latitude must be between -90 and 90.");
        if (req.SiteLng is { } o and (< -180 or > 180))
            throw WorkshopException.Invalid("SITE_INVALID", "The longitude must be between -180 and 180.");

        // Leaving the radius out saves DefaultRadiusM. An explicit value outside 20 to 5000 is
        // refused rather than clamped.
        var radius = req.RadiusM ?? DefaultRadiusM;
        if (radius is < MinRadiusM or > MaxRadiusM)
            throw WorkshopException.Invalid("RADIUS_INVALID",
                $"The radius must be between {MinRadiusM:0} and {MaxRadiusM:0} metres.");

        // Coordinates are kept to six decimal places, the radius to two.
        var value = JsonSerializer.Serialize(new
        {
            siteLat = req.SiteLat is { } la ? Math.Round(la, 6) : (decimal?)null,
            siteLng = req.SiteLng is { } lo ? Math.Round(lo, 6) : (decimal?)null,
            radiusM = Math.Round(radius, 2)
        });
        // The upsert also clears is_deleted, so saving over a soft-deleted setting brings it back
        // instead of failing on the (company_id, key) conflict.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by,
                                                         updated_at = now()
            """, new { CompanyId = who.CompanyId, Key = SettingsKey, Value = value, UserId = who.UserId }, cancellationToken: ct));
        // Reads the row back through SettingsAsync, so the response shows the rounded values
        // exactly as a later read will see them.
        return await SettingsAsync(conn, null, who.CompanyId, ct);
    }

    // --- me ---------------------------------------------------------------

    internal static async Task<AttendanceMeDto> MeAsync(NpgsqlConnection conn, AttendanceCaller who,
        GarageClock clock, CancellationToken ct)
    {
        // Only the caller's own linked employee is shown here, so no employee id is taken from the
        // request.
        var employee = await RequireOwnEmployeeAsync(conn, null, who, ct);
        return await MeForAsync(conn, null, who.CompanyId, employee, clock, ct);
    }

    private static async Task<AttendanceMeDto> MeForAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, EmployeeRow employee, GarageClock clock, CancellationToken ct)
    {
        // Everything is computed against one instant, clock.AsOf, so the state, Since and today's
        // minutes all agree.
        var now = clock.AsOf;
        var (dayStart, dayEnd) = clock.DayBoundsUtc(clock.Today);
        // The window reaches the later of the day's end and now, and AddTicks(1) turns the
        // exclusive upper bound of EventsAsync into an inclusive one. A punch stamped exactly at
        // now is therefore included.
        var windowEnd = dayEnd > now ? dayEnd : now;
        var (rows, live) = await LiveAsync(conn, tx, companyId, employee.Id,
            dayStart, windowEnd.AddTicks(1), ct);
        var replay = AttendanceTime.Replay(live, now);
        var day = AttendanceTime.OnDate(replay.Spans, clock, clock.Today);
        // Voids are worked out over all loaded rows, including the LookBack days. A VOID row
        // carries its target's time, so both fall in the same window.
        var voided = AttendanceTime.VoidedIds(rows.Select(r => r.ToEvent()));
        // The today list drops the VOID rows themselves and keeps the voided punches with their
        // voided flag, limited to [dayStart, dayEnd).
        var today = rows
            .Where(r => r.Kind != "VOID" && r.Occurred >= dayStart && r.Occurred < dayEnd)
            .Select(r => r.ToDto(voided.Contains(r.Id)))
            .ToList();
        return new AttendanceMeDto(employee.Id, employee.Name, replay.State,
            replay.Since is { } s ? Iso(s) : null, day.WorkedMinutes, day.BreakMinutes, today);
    }

    // --- punching ----------------------------------------------------------

    private static async Task<AttendanceClockResult> ReplayAsync(NpgsqlConnection conn, AttendanceCaller who,
        EmployeeRow employee, EventRow seen, GarageClock clock, CancellationToken ct)
    {
        // Returns the event an earlier request with the same key already wrote, instead of
        // inserting again. A key that points at a different employee's event is a conflict, not a
        // replay.
        if (seen.EmployeeId != employee.Id)
            throw WorkshopException.Conflict("IDEMPOTENCY_CONFLICT", "This request key was already used for a different punch.");
        // Reads the current voided flag and the current state, so a replay can show a void or
        // later punches added since the first attempt.
        var voided = await IsVoidedAsync(conn, null, seen.Id, ct);
        return new AttendanceClockResult(seen.ToDto(voided), await MeForAsync(conn, null, who.CompanyId, employee, clock, ct));
    }

    /// <summary>
    /// The caller's own punch (written from GarageAttendanceApi.ClockCoreAsync). Now, or for an offline
    /// punch the time the phone kept (at most <see cref="MaxOfflineAge"/> old); the place is measured
    /// against the site's geofence and kept with the punch (no location / away from site are flags, not
    /// refusals). The same idempotency key answers the punch it first wrote. The state check and the
    /// insert run under the employee's lock, as corrections do.
    /// </summary>
    internal static async Task<AttendanceClockResult> ClockAsync(NpgsqlConnection conn, AttendanceCaller who,
        AttendanceClockRequest req, GarageClock clock, CancellationToken ct)
    {
        var kind = Kind(req.Kind);
        var key = Trimmed(req.IdempotencyKey);
        if (key is null || !KeyPattern.IsMatch(key))
            throw WorkshopException.Invalid("IDEMPOTENCY_KEY_INVALID",
                "idempotency_key must be 12-120 characters of letters, digits, '_', '.', ':' or '-'.");
        var now = clock.AsOf;
        var offline = req.Offline == true;
        var at = now;
        if (offline)
        {
            at = ParseInstant(req.OccurredAt)
                ?? throw WorkshopException.Invalid("ATTENDANCE_TIME",
                    "An offline punch needs its time with its offset, like 2026-11-14T08:00:00+04:00.");
            if (at > now + FutureTolerance) throw WorkshopException.Invalid("ATTENDANCE_TIME", "A punch cannot be in the future.");
            if (at < now - MaxOfflineAge)
                throw WorkshopException.Invalid("ATTENDANCE_TIME", "That punch is more than 72 hours old. Ask your manager to add it as a correction.");
            if (at > now) at = now;
        }

        var employee = await RequireOwnEmployeeAsync(conn, null, who, ct);
        if (await EventByKeyAsync(conn, null, who.CompanyId, key, ct) is { } seen)
            return await ReplayAsync(conn, who, employee, seen, clock, ct);

        var site = await SettingsAsync(conn, null, who.CompanyId, ct);
        var (distance, away, _) = AttendanceTime.Locate(req.Lat, req.Lng, site.SiteLat, site.SiteLng, site.RadiusM);
        var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            await LockAsync(conn, tx, employee.Id, ct);
            var (_, live) = await LiveAsync(conn, tx, who.CompanyId, employee.Id, at, now.AddDays(1), ct);
            if (AttendanceTime.CheckInsert(live, kind, at, employee.Name, clock) is { } refusal)
                throw WorkshopException.Conflict("ATTENDANCE_STATE", refusal);
            var id = await InsertAsync(conn, tx, who, new NewRow(employee.Id, kind, at, offline ? "OFFLINE" : "SELF",
                IsOffline: offline, Lat: req.Lat, Lng: req.Lng, AccuracyM: req.AccuracyM, DistanceM: distance,
                AwayFromSite: away, NoLocation: req.Lat is null || req.Lng is null, Device: Trimmed(req.Device),
                IdempotencyKey: key), ct);
            var stored = await EventByIdAsync(conn, tx, who.CompanyId, id, ct);
            await tx.CommitAsync(ct);
            return new AttendanceClockResult(stored!.ToDto(false), await MeForAsync(conn, null, who.CompanyId, employee, clock, ct));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation && ex.ConstraintName == IdempotencyIndex)
        {
            // The same key raced in from a second upload: answer what the first one wrote.
            await tx.DisposeAsync();
            return await ReplayAsync(conn, who, employee,
                (await EventByKeyAsync(conn, null, who.CompanyId, key, ct))!, clock, ct);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    // --- corrections and voids ----------------------------------------------

    /// <summary>
    /// Adds a correction as a new manual event. Nothing is updated and nothing
    /// deleted, and the corrected sequence is checked before anything is
    /// written — a correction the sequence does not allow is refused.
    /// </summary>
    internal static async Task<AttendanceEventDto> CorrectAsync(NpgsqlConnection conn, AttendanceCaller who,
        AttendanceCorrectionRequest req, GarageClock clock, CancellationToken ct)
    {
        // All input checks run before any database work, so bad input never opens a transaction or
        // takes a lock.
        var kind = Kind(req.Kind);
        var at = ParseInstant(req.OccurredAt)
            ?? throw WorkshopException.Invalid("ATTENDANCE_TIME",
                "The time must be a date and time with its offset, like 2026-11-14T08:00:00+04:00.");
        var now = clock.AsOf;
        // Example: with now at 10:00:00, a time of 10:01:30 is accepted and then stored as
        // 10:00:00 by the clamp below. A time of 10:02:01 is refused.
        if (at > now + FutureTolerance)
            throw WorkshopException.Invalid("ATTENDANCE_TIME", "A correction cannot be in the future.");
        if (at < now.AddYears(-10)) throw WorkshopException.Invalid("ATTENDANCE_TIME", "That time is more than 10 years ago.");
        if (at > now) at = now;
        var reason = Reason(req.Reason);

        // Looked up outside the transaction. A deleted employee, or one outside the caller's
        // branches, fails here before any lock is taken.
        var employee = await RequireEmployeeAsync(conn, null, who, req.EmployeeId, ct);
        // The transaction is opened explicitly, and disposing it in finally without a commit rolls
        // it back. Any refusal below therefore leaves nothing written.
        var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // The lock must come before LiveAsync. Otherwise another punch for the same person
            // could commit between this read and the insert, and the state check would be stale.
            await LockAsync(conn, tx, employee.Id, ct);
            // Loads events from LookBack before the corrected time up to a day past now.
            // CheckInsert then sees the session the new event falls in and everything after it
            // that the insertion could make invalid.
            var (_, live) = await LiveAsync(conn, tx, who.CompanyId, employee.Id, at, now.AddDays(1), ct);
            // CheckInsert returns a refusal text or null. A non-null text is sent back as an
            // ATTENDANCE_STATE conflict and nothing is inserted.
            if (AttendanceTime.CheckInsert(live, kind, at, employee.Name, clock) is { } refusal)
                throw WorkshopException.Conflict("ATTENDANCE_STATE", refusal);

            // The new row is marked manual with source MANAGER and carries the reason. The board
            // and timesheet raise a MANUAL flag for any day that contains it.
            var id = await InsertAsync(conn, tx, who, new NewRow(employee.Id, kind, at,
                "MANAGER", IsManual: true, Reason: reason), ct);
            // Read back inside the same transaction, so the row is visible before commit. The
            // null-forgiving use below rests on that.
            var stored = await EventByIdAsync(conn, tx, who.CompanyId, id, ct);
            await tx.CommitAsync(ct);
            return stored!.ToDto(false);
        }
        finally
        {
            // Disposal runs on success and on error. An uncommitted transaction is rolled back,
            // which also releases the advisory lock.
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Voids one kept event with a reason, again as a new event. A void cannot
    /// itself be voided.
    /// </summary>
    internal static async Task<AttendanceEventDto> VoidAsync(NpgsqlConnection conn, AttendanceCaller who,
        Guid eventId, AttendanceVoidRequest req, CancellationToken ct)
    {
        // The reason is checked first, so a bad request fails without touching the database.
        var reason = Reason(req.Reason);
        var target = await EventByIdAsync(conn, null, who.CompanyId, eventId, ct);
        // A missing event and an event whose employee the caller may not see both give the same
        // not-found answer.
        if (target is null || await EmployeeAsync(conn, null, who, target.EmployeeId, ct) is null)
            throw WorkshopException.NotFound("ATTENDANCE_EVENT_NOT_FOUND", "That attendance punch was not found.");
        // This check needs no lock, because an event's kind never changes once written.
        if (target.Kind == "VOID")
            throw WorkshopException.Conflict("VOID_NOT_ALLOWED", "A void cannot itself be voided. Add a correction instead.");

        var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // The lock and the re-check must happen together. A second manager voiding the same
            // punch waits here, then sees the first void once it is committed and gets
            // ALREADY_VOID.
            await LockAsync(conn, tx, target.EmployeeId, ct);
            if (await IsVoidedAsync(conn, tx, target.Id, ct))
                throw WorkshopException.Conflict("ALREADY_VOID", "That punch is already voided.");

            // The void takes the target's occurred time, not now. A window query that loads the
            // target therefore also loads its void, and VoidedIds can match them.
            var id = await InsertAsync(conn, tx, who, new NewRow(target.EmployeeId, "VOID",
                target.Occurred, "MANAGER", IsManual: true, Reason: reason, VoidsEventId: target.Id), ct);
            var stored = await EventByIdAsync(conn, tx, who.CompanyId, id, ct);
            await tx.CommitAsync(ct);
            return stored!.ToDto(false);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Unlike the today list in MeForAsync, this returns VOID rows as well, each with the voided
    /// flag of its target. It covers one local day, with no LookBack.
    /// </summary>
    internal static async Task<List<AttendanceEventDto>> DayEventsAsync(NpgsqlConnection conn, AttendanceCaller who,
        Guid? employeeId, DateOnly day, GarageClock clock, CancellationToken ct)
    {
        var employee = await RequireEmployeeAsync(conn, null, who, employeeId, ct);
        var (dayStart, dayEnd) = clock.DayBoundsUtc(day);
        var rows = await EventsAsync(conn, null, who.CompanyId, [employee.Id], dayStart, dayEnd, ct);
        // A VOID row shares its target's occurred time, so every void of an event in this day is
        // among the loaded rows.
        var voided = AttendanceTime.VoidedIds(rows.Select(r => r.ToEvent()));
        return rows.Select(r => r.ToDto(voided.Contains(r.Id))).ToList();
    }

    // --- board and timesheet ------------------------------------------------

    /// <summary>
    /// One employee's facts for one local date: worked and break minutes, the
    /// first clock-in, the last clock-out and the day's flags.
    /// </summary>
    private static DayFacts Day(DateOnly date, AttendanceReplay replay, List<AttendanceEvent> live,
        GarageClock clock, DateTimeOffset asOf)
    {
        // Minutes come from the replayed spans through OnDate, so a shift that crosses midnight
        // adds to both dates. The flags and first/last times only look at punches that occurred
        // inside this date's UTC bounds.
        var (start, end) = clock.DayBoundsUtc(date);
        var day = AttendanceTime.OnDate(replay.Spans, clock, date);
        var dayEvents = live.Where(e => e.OccurredAt >= start && e.OccurredAt < end).ToList();
        var flags = new List<string>();
        // Flags are added in a fixed order: AWAY, NO_LOCATION, OFFLINE, MANUAL, then STALE. Each
        // appears at most once, however many events raise it.
        if (dayEvents.Any(e => e.AwayFromSite)) flags.Add("AWAY");
        if (dayEvents.Any(e => e.NoLocation)) flags.Add("NO_LOCATION");
        if (dayEvents.Any(e => e.IsOffline)) flags.Add("OFFLINE");
        if (dayEvents.Any(e => e.IsManual)) flags.Add("MANUAL");
        // STALE goes only on dates on or after the local date the stale session started. Earlier
        // days of a long timesheet stay unmarked.
        if (AttendanceTime.IsStale(replay, asOf) && replay.SessionStart is { } s && clock.LocalDate(s) <= date)
            flags.Add("STALE");

        // The first CLOCK_IN and last CLOCK_OUT in list order among the day's live events. Either
        // is null when the day has no such punch, for example when a night shift's clock-in fell
        // on the previous date.
        DateTimeOffset? firstIn = dayEvents.Where(e => e.Kind == "CLOCK_IN").Select(e => (DateTimeOffset?)e.OccurredAt).FirstOrDefault();
        DateTimeOffset? lastOut = dayEvents.Where(e => e.Kind == "CLOCK_OUT").Select(e => (DateTimeOffset?)e.OccurredAt).LastOrDefault();
        return new DayFacts(date, day.WorkedMinutes, day.BreakMinutes, firstIn, lastOut, flags);
    }

    internal static async Task<AttendanceBoardDto> BoardAsync(NpgsqlConnection conn, AttendanceCaller who,
        DateOnly date, GarageClock clock, CancellationToken ct)
    {
        // The board covers one local date for every active employee the caller may see, plus
        // anyone else who punched that day.
        var (start, end) = clock.DayBoundsUtc(date);
        // For a past date, asOf is capped at the day's end. Someone still clocked in is then
        // counted only up to that boundary, not up to the present moment.
        var asOf = clock.AsOf < end ? clock.AsOf : end;
        // includeIdle is set so people with no punches still get a row, and can be flagged NOT_IN.
        var employees = await EmployeesAsync(conn, who, start, end, null, includeIdle: true, ct);
        // One query loads every listed employee's events from LookBack before the day up to asOf
        // inclusive. They are then grouped per employee and reduced to live events.
        var rows = await EventsAsync(conn, null, who.CompanyId, employees.Select(e => e.Id).ToList(),
            start - LookBack, asOf.AddTicks(1), ct);
        var live = rows.GroupBy(r => r.EmployeeId).ToDictionary(g => g.Key,
            g => AttendanceTime.Live(g.Select(r => r.ToEvent())));

        var board = new List<AttendanceBoardRowDto>();
        foreach (var e in employees)
        {
            // An employee with no loaded events gets an empty list, which replays as not clocked
            // in with no minutes.
            var events = live.GetValueOrDefault(e.Id) ?? [];
            var replay = AttendanceTime.Replay(events, asOf);
            var day = Day(date, replay, events, clock, asOf);
            // No minutes, not open and no punch on the day: flagged as not in.
            if (day.Worked == 0 && day.Break == 0 && !replay.Open
                && !events.Any(x => x.OccurredAt >= start && x.OccurredAt < end))
                day.Flags.Add("NOT_IN");

            // State and Since describe the replay at asOf, while the first-in, last-out, minutes
            // and flags describe the viewed date.
            board.Add(new AttendanceBoardRowDto(e.Id, e.Name, e.Role, replay.State,
                replay.Since is { } s ? Iso(s) : null,
                day.FirstIn is { } fi ? Iso(fi) : null, day.LastOut is { } lo ? Iso(lo) : null,
                day.Worked, day.Break, day.Flags));
        }
        // The date is written in yyyy-MM-dd with the invariant culture, so the format does not
        // follow the server's locale.
        return new AttendanceBoardDto(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), board);
    }

    internal static async Task<AttendanceTimesheetDto> TimesheetAsync(NpgsqlConnection conn, AttendanceCaller who,
        DateOnly from, DateOnly to, Guid? employeeId, GarageClock clock, CancellationToken ct)
    {
        // Fails early when a named employee is unknown or outside the caller's branches, instead
        // of returning an empty timesheet.
        if (employeeId is Guid id) await RequireEmployeeAsync(conn, null, who, id, ct);
        // The range runs from the start of the from date to the end of the to date. asOf is capped
        // at that end, as on the board.
        var (start, _) = clock.DayBoundsUtc(from);
        var (_, end) = clock.DayBoundsUtc(to);
        var asOf = clock.AsOf < end ? clock.AsOf : end;
        // Employees are selected over a window widened by LookBack and with includeIdle off.
        // Someone whose only punch was a clock-in days before the range, still open into it, is
        // included, while people with no punches at all are left out.
        var employees = await EmployeesAsync(conn, who, start - LookBack, end, employeeId, includeIdle: false, ct);
        var rows = await EventsAsync(conn, null, who.CompanyId, employees.Select(e => e.Id).ToList(),
            start - LookBack, asOf.AddTicks(1), ct);
        var live = rows.GroupBy(r => r.EmployeeId).ToDictionary(g => g.Key,
            g => AttendanceTime.Live(g.Select(r => r.ToEvent())));

        var timesheet = new List<AttendanceTimesheetRowDto>();
        var totals = new List<AttendanceTimesheetTotalDto>();
        foreach (var e in employees)
        {
            var events = live.GetValueOrDefault(e.Id) ?? [];
            var replay = AttendanceTime.Replay(events, asOf);
            // A date is listed when the replayed spans give it time inside the range. The loop
            // below also adds any local date within the range that has a punch, so a day with only
            // a voided or zero-length punch still shows its flags.
            var dates = new SortedSet<DateOnly>(
                AttendanceTime.ByDate(replay.Spans, clock).Select(m => m.Date).Where(d => d >= from && d <= to));
            foreach (var punch in events.Where(x => x.OccurredAt >= start && x.OccurredAt < end))
                dates.Add(clock.LocalDate(punch.OccurredAt));

            var days = new List<AttendanceTimesheetRowDto>();
            foreach (var date in dates)
            {
                var day = Day(date, replay, events, clock, asOf);
                days.Add(new AttendanceTimesheetRowDto(e.Id, e.Name,
                    date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    day.FirstIn is { } fi ? Iso(fi) : null, day.LastOut is { } lo ? Iso(lo) : null,
                    day.Worked, day.Break, day.Flags));
            }
            // Employees left with no dates are dropped from both the rows and the totals.
            if (days.Count == 0) continue;
            timesheet.AddRange(days);
            // The day count only includes dates with worked minutes above zero. Example: three
            // listed dates with 480, 0 and 240 worked minutes give 2 days and 720 minutes.
            totals.Add(new AttendanceTimesheetTotalDto(e.Id, e.Name, days.Count(r => r.WorkedMinutes > 0),
                days.Sum(r => r.WorkedMinutes), days.Sum(r => r.BreakMinutes)));
        }

        return new AttendanceTimesheetDto(from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), timesheet, totals);
    }
}
