/*
 * Serves the HTTP endpoints for a company's vehicle register and its odometer or hour readings,
 * using Minimal API routes and Dapper queries against PostgreSQL. Each handler first passes the
 * entitlement gate, then takes the company (and, where needed, the user and branch scope) from the
 * request scope before it opens a connection. Vehicle writes run the request through
 * VehicleRegister.NormalizeAsync, then write inside a transaction. A zero-row update becomes a
 * conflict or not-found, a unique-key violation becomes a duplicate warning, and the row is
 * reloaded after commit. Reading writes are validated in memory, recorded through
 * VehicleReadingStore in a transaction, and its error codes are mapped to HTTP results.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The vehicle register (<c>/api/v1/garage/vehicles</c>) and its odometer
/// readings. Plate parsing runs server-side via <see cref="PlateParser"/>.
/// All company-scoped.
/// </summary>
public static class GarageVehiclesApi
{
    /// <summary>
    /// Both paged endpoints (vehicle list and readings) pass this and MaxPageSize to
    /// GarageAccess.Paging.
    /// </summary>
    private const int DefaultPageSize = 50;
    private const int MaxPageSize = 500;

    /// <summary>
    /// Paths are relative to the given builder, but the Location headers in CreateAsync and
    /// CreateReadingAsync hard-code the /api/v1/garage prefix, so the two must stay in step.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/plate-regions", PlateRegionsAsync);
        api.MapGet("/garage/plates/parse", ParsePlateAsync);
        api.MapGet("/garage/vehicles", ListAsync);
        // The guid route constraint means a non-GUID segment never reaches the handler, so
        // handlers need no id parsing.
        api.MapGet("/garage/vehicles/{id:guid}", GetAsync);
        api.MapPost("/garage/vehicles", CreateAsync);
        api.MapPut("/garage/vehicles/{id:guid}", UpdateAsync);
        api.MapPut("/garage/vehicles/{id:guid}/active", SetActiveAsync);
        api.MapGet("/garage/vehicles/{id:guid}/readings", ListReadingsAsync);
        api.MapPost("/garage/vehicles/{id:guid}/readings", CreateReadingAsync);
        // A reading is voided by its own id, not under a vehicle path;
        // VehicleReadingStore.VoidAsync resolves it within the company.
        api.MapPost("/garage/vehicle-readings/{id:guid}/void", VoidReadingAsync);
    }

    /// <summary>
    /// Only the entitlement gate applies here; the region list comes from PlateParser with no
    /// database access.
    /// </summary>
    public static Task<IResult> PlateRegionsAsync(IEntitlements ent)
    {
        var denied = GarageAccess.Gate(ent);
        if (denied is not null) return Task.FromResult(denied);
        return Task.FromResult(Results.Ok(PlateParser.RegionDtos()));
    }

    public static Task<IResult> ParsePlateAsync(string text, string? region,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var denied = GarageAccess.Gate(ent);
        if (denied is not null) return Task.FromResult(denied);
        // The lenient parse result is returned with 200 as-is; this handler does no validation of
        // the text itself.
        return Task.FromResult(Results.Ok(PlateParser.ParseLenient(text, region)));
    }

    // ------------------------------------------------------------ list --

    public static async Task<IResult> ListAsync(
        string? q, Guid? ownerPartyId, string? status, int? page, int? size, string? sort,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var denied = GarageAccess.Gate(ent);
        if (denied is not null) return denied;
        // A paging error result is returned unchanged; otherwise p is the page and s the size used
        // in LIMIT/OFFSET below.
        var (p, s, pageError) = GarageAccess.Paging(page, size, DefaultPageSize, MaxPageSize);
        if (pageError is not null) return pageError;
        // A blank status means ACTIVE, and case is folded, so "inactive" is accepted as INACTIVE.
        var statusNorm = string.IsNullOrWhiteSpace(status) ? "ACTIVE" : status.Trim().ToUpperInvariant();
        if (statusNorm is not ("ACTIVE" or "INACTIVE" or "ALL"))
            return GarageErrors.Validation("STATUS_INVALID", "status must be ACTIVE, INACTIVE or ALL.");
        // The key is lower-cased, so "lastVisit" from the error message matches the "lastvisit"
        // arm.
        var sortKey = string.IsNullOrWhiteSpace(sort) ? "plate" : sort.Trim().ToLowerInvariant();
        // Always order by a total order (a.id last) so paging is deterministic.
        var orderBy = sortKey switch
        {
            "plate" => "a.ref_region, a.ref_code NULLS FIRST, length(a.primary_ref), a.primary_ref, a.id",
            "lastvisit" => "lv.last_visit DESC NULLS LAST, a.id",
            "updated" => "a.updated_at DESC, a.id",
            _ => null,
        };
        // Unknown keys are rejected before any database work, and only the three fixed fragments
        // above are ever spliced into the SQL text.
        if (orderBy is null)
            return GarageErrors.Validation("SORT_INVALID", "sort must be plate, lastVisit or updated.");

        var companyId = await scope.CompanyIdAsync(ct);
        // The branch scope only limits which documents count toward the last-visit date, not which
        // vehicles are listed.
        var (allBranches, allowedBranchIds) = await GarageAccess.BranchScopeAsync(scope, ct);
        var user = await scope.UserAsync(ct);
        // When false, ToListItem blanks the owner phone in every item.
        var contacts = GarageAccess.CanSeeContacts(user);

        // A blank q becomes null, which turns off every search predicate through "@Q::text IS
        // NULL".
        var qText = string.IsNullOrWhiteSpace(q) ? null : PlateParser.NormalizeDigits(q.Trim());
        var qUpper = qText?.ToUpperInvariant();
        // Only ASCII A-Z and 0-9 survive. For q "ab-12 3", qUpper is "AB-12 3", qAlnum is "AB123",
        // and QCompact (spaces only removed) is "AB-123%". For q "-", qAlnum is "", so QPrefix and
        // QContains are null and those LIKE branches never match.
        var qAlnum = qUpper is null ? null : new string(qUpper.Where(c => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9')).ToArray());
        // Property names must match the @ placeholders. One object feeds both the count and the
        // page query, so they filter identically.
        var args = new
        {
            CompanyId = companyId,
            Status = statusNorm,
            OwnerPartyId = ownerPartyId,
            Q = qText,
            QCompact = qUpper is null ? null : GarageAccess.LikeEscape(qUpper.Replace(" ", "", StringComparison.Ordinal)) + "%",
            QPrefix = qAlnum is null or "" ? null : GarageAccess.LikeEscape(qAlnum) + "%",
            QContains = qAlnum is null or "" ? null : "%" + GarageAccess.LikeEscape(qAlnum) + "%",
            // Accent-insensitive terms for the owner's name.
            QTokens = GarageSearchText.LikeTokens(qText),
            QLowerContains = qText is null ? null : "%" + GarageAccess.LikeTerm(qText) + "%",
            AllBranches = allBranches,
            AllowedBranchIds = allowedBranchIds,
            Size = s,
            Page = p,
        };
        // This WHERE is shared by the count and the page query, so total matches the rows being
        // paged. It relies on the alias a for garage_vehicle and p for the left-joined party, so
        // both queries must keep those joins. The search matches a plate-number prefix, a
        // code-plus-number prefix, a VIN substring, a lower-cased owner name, or accent-folded
        // tokens across both name columns.
        var where = """
            WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND a.asset_class = 'VEHICLE'
              AND (@Status = 'ALL' OR (@Status = 'ACTIVE' AND a.is_active) OR (@Status = 'INACTIVE' AND NOT a.is_active))
              AND (@OwnerPartyId::uuid IS NULL OR a.party_id = @OwnerPartyId)
              AND (@Q::text IS NULL
                   OR a.primary_ref LIKE @QPrefix ESCAPE '\'
                   OR COALESCE(a.ref_code, '') || a.primary_ref LIKE @QCompact ESCAPE '\'
                   OR a.secondary_ref LIKE @QContains ESCAPE '\'
                   OR lower(p.name) LIKE @QLowerContains ESCAPE '\'
                   OR (cardinality(@QTokens) > 0 AND
            """ + " " + GarageSearchText.FoldSql(
                "COALESCE(p.name, '') || ' ' || COALESCE(p.name_ar, '')") + " LIKE ALL(@QTokens)))";
        // Both queries below run on this one connection.
        await using var conn = await db.OpenConnectionAsync(ct);
        // This counts every matching vehicle before LIMIT/OFFSET, so PagedResult can report the
        // full total.
        var total = await conn.ExecuteScalarAsync<int>(new CommandDefinition($"""
            SELECT count(*)::int
            FROM garage_vehicle a
            LEFT JOIN party p ON p.id = a.party_id AND NOT p.is_deleted
            {where}
            """, args, cancellationToken: ct));
        // Each lateral join adds per-vehicle columns, and ON TRUE keeps vehicles that have none.
        // oj is the open job from GarageSql.OpenJob. lv is the latest doc_date among submitted or
        // amended JC documents and SI documents not tied to a job or a live JC source link,
        // limited to the allowed branches. lr is the newest live ODO_KM reading, ordered by
        // read_at and then row_version. For example, page 3 with size 50 gives OFFSET 100.
        var rows = await conn.QueryAsync<VehicleListRow>(new CommandDefinition($"""
            SELECT a.id AS Id, a.ref_region AS PlateRegion, a.ref_code AS PlateCode, a.primary_ref AS PlateNumber,
                   a.plate_display AS PlateDisplay,
                   a.secondary_ref AS Vin, a.make AS Make, a.model AS Model, a.model_year::int AS Year, a.colour AS Colour,
                   a.party_id AS OwnerPartyId, p.name AS OwnerName, COALESCE(p.mobile, p.phone) AS OwnerPhone,
                   a.is_active AS IsActive, lv.last_visit::text AS LastVisitDate, lr.reading_value AS LastOdometer,
                   a.row_version AS RowVersion, oj.id AS OpenJobId, oj.doc_no AS OpenJobNo
            FROM garage_vehicle a
            LEFT JOIN party p ON p.id = a.party_id AND NOT p.is_deleted
            LEFT JOIN LATERAL ({GarageSql.OpenJob("a.id", true)}) oj ON TRUE
            LEFT JOIN LATERAL (
              SELECT MAX(d.doc_date) AS last_visit FROM doc d
              WHERE d.company_id = @CompanyId AND d.garage_vehicle_id = a.id AND NOT d.is_deleted AND d.status IN ('SUBMITTED','AMENDED') AND (d.doc_type = 'JC' OR (d.doc_type = 'SI' AND d.garage_job_id IS NULL AND NOT EXISTS (SELECT 1 FROM doc_source_link bl JOIN doc jl ON jl.id = bl.source_doc_id AND jl.doc_type = 'JC' AND NOT jl.is_deleted WHERE bl.doc_id = d.id AND NOT bl.is_deleted))) AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))) lv ON TRUE
            LEFT JOIN LATERAL (
              SELECT r.reading_value FROM garage_vehicle_reading r
              WHERE r.garage_vehicle_id = a.id AND r.reading_type = 'ODO_KM' AND {GarageSql.LiveReading("r")}
              ORDER BY r.read_at DESC, r.row_version DESC LIMIT 1) lr ON TRUE
            {where}
            ORDER BY {orderBy}
            LIMIT @Size OFFSET (@Page - 1) * @Size
            """, args, cancellationToken: ct));

        // Rows are projected with the contact rule, and the total and the effective page and size
        // are echoed back.
        return Results.Ok(new PagedResult<VehicleListItemDto>(
            rows.Select(r => ToListItem(r, contacts)).ToList(), total, p, s));
    }

    // -------------------------------------------------------------- get --

    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var denied = GarageAccess.Gate(ent);
        if (denied is not null) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        var contacts = GarageAccess.CanSeeContacts(user);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A missing, deleted or other-company vehicle yields null here, which becomes 404.
        var dto = await VehicleRegister.LoadAsync(conn, null, companyId, id, contacts, ct);
        return dto is null ? ApiErrors.NotFound($"Vehicle {id} not found.") : Results.Ok(dto);
    }

    // ----------------------------------------------------------- create --

    public static async Task<IResult> CreateAsync(CreateVehicleRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var denied = GarageAccess.Gate(ent);
        if (denied is not null) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var createdBy = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Normalisation runs before any transaction, with null as the vehicle id because none
        // exists yet. Any error result it gives is returned unchanged.
        var (w, parseError) = await VehicleRegister.NormalizeAsync(conn, null, companyId, req, null, ct);
        if (parseError is not null) return parseError;
        Guid newId;
        try
        {
            // The transaction is scoped to the try block, so it is disposed (rolled back if
            // uncommitted) before the catch body runs. RaceConflictAsync then queries the bare
            // connection.
            await using var tx = await conn.BeginTransactionAsync(ct);
            newId = await VehicleRegister.InsertAsync(conn, tx, companyId, null, createdBy, w!, ct);
            await tx.CommitAsync(ct);
        }
        catch (PostgresException pg) when (pg.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Lost a plate race to a concurrent save — re-surface as the normal warning.
            return await RaceConflictAsync(conn, companyId, w, null, ct);
        }
        // The new vehicle is reloaded after commit so the 201 body has the same shape as GET, with
        // contact visibility taken from the current user.
        var dto = await VehicleRegister.LoadAsync(conn, null, companyId, newId,
            GarageAccess.CanSeeContacts(await scope.UserAsync(ct)), ct);
        return Results.Created($"/api/v1/garage/vehicles/{newId}", dto);
    }

    // ----------------------------------------------------------- update --

    public static async Task<IResult> UpdateAsync(Guid id, UpdateVehicleRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var denied = GarageAccess.Gate(ent);
        if (denied is not null) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var updatedBy = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Unlike create, the existing vehicle id is passed, the same id later given to
        // RaceConflictAsync as selfId.
        var (w, parseError) = await VehicleRegister.NormalizeAsync(conn, null, companyId, req, id, ct);
        if (parseError is not null) return parseError;
        try
        {
            await using var tx = await conn.BeginTransactionAsync(ct);
            // req.RowVersion is the optimistic-concurrency token that clients get from the list or
            // detail responses.
            var updated = await VehicleRegister.UpdateAsync(conn, tx, companyId, id, req.RowVersion, updatedBy, w!, ct);
            // Zero rows means either the vehicle is gone or its row version moved on.
            // StaleOrGoneAsync tells these apart, and returning here disposes the transaction
            // uncommitted.
            if (updated == 0)
                return await StaleOrGoneAsync(conn, tx, companyId, id, ct);
            await tx.CommitAsync(ct);
        }
        catch (PostgresException pg) when (pg.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return await RaceConflictAsync(conn, companyId, w, id, ct);
        }
        var dto = await VehicleRegister.LoadAsync(conn, null, companyId, id,
            GarageAccess.CanSeeContacts(await scope.UserAsync(ct)), ct);
        // The vehicle can still vanish between commit and reload, so null is mapped to 404 here
        // too.
        return dto is null ? ApiErrors.NotFound($"Vehicle {id} not found.") : Results.Ok(dto);
    }

    // -------------------------------------------------------- set active --

    public static async Task<IResult> SetActiveAsync(Guid id, SetVehicleActiveRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var denied = GarageAccess.Gate(ent);
        if (denied is not null) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var updatedBy = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The explicit block ends the transaction's scope before the reload below runs on the same
        // connection.
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            // Only the active flag and row version are written, so no plate normalisation or
            // duplicate handling is involved.
            var updated = await VehicleRegister.SetActiveAsync(conn, tx, companyId, id, req.IsActive, req.RowVersion,
                updatedBy, ct);
            if (updated == 0) return await StaleOrGoneAsync(conn, tx, companyId, id, ct);
            await tx.CommitAsync(ct);
        }
        var dto = await VehicleRegister.LoadAsync(conn, null, companyId, id,
            GarageAccess.CanSeeContacts(await scope.UserAsync(ct)), ct);
        return dto is null ? ApiErrors.NotFound($"Vehicle {id} not found.") : Results.Ok(dto);
    }

    // ---------------------------------------------------------- readings --

    public static async Task<IResult> ListReadingsAsync(Guid id, bool? includeVoided, int? page, int? size,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var denied = GarageAccess.Gate(ent);
        if (denied is not null) return denied;
        var (p, s, pageError) = GarageAccess.Paging(page, size, DefaultPageSize, MaxPageSize);
        if (pageError is not null) return pageError;
        var companyId = await scope.CompanyIdAsync(ct);
        // Both a null and a false includeVoided mean voided readings stay hidden.
        var withVoided = includeVoided == true;
        await using var conn = await db.OpenConnectionAsync(ct);
        // An unknown or deleted vehicle gives 404 rather than an empty page.
        if (!await ExistsAsync(conn, null, companyId, id, ct))
            return ApiErrors.NotFound($"Vehicle {id} not found.");
        // Void marker rows are never counted. Unless includeVoided is set, a reading is also
        // skipped when a live void row points at it through corrects_id. The where fragment passed
        // to QueryReadingsAsync states the same rule against alias m, so the two must change
        // together.
        var total = await conn.ExecuteScalarAsync<int>(new CommandDefinition("""
            SELECT count(*)::int FROM garage_vehicle_reading r
            WHERE r.company_id = @CompanyId AND r.garage_vehicle_id = @AssetId AND NOT r.is_void AND NOT r.is_deleted
              AND (@IncludeVoided OR NOT EXISTS (SELECT 1 FROM garage_vehicle_reading m
                                                 WHERE m.corrects_id = r.id AND m.is_void AND NOT m.is_deleted))
            """, new { CompanyId = companyId, AssetId = id, IncludeVoided = withVoided }, cancellationToken: ct));
        // The SQL fragments are spliced into VehicleRegister's reading query, and their values
        // travel in extra.
        var rows = await VehicleRegister.QueryReadingsAsync(conn, null, companyId, id,
            where: "AND (@IncludeVoided OR m.id IS NULL)",
            limit: "LIMIT @Size OFFSET (@Page - 1) * @Size",
            extra: new { IncludeVoided = withVoided, Size = s, Page = p },
            ct: ct);
        return Results.Ok(new PagedResult<VehicleReadingDto>(rows, total, p, s));
    }

    public static async Task<IResult> CreateReadingAsync(Guid id, CreateVehicleReadingRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var denied = GarageAccess.Gate(ent);
        if (denied is not null) return denied;

        // Validate the payload before touching the database.
        var idemKey = string.IsNullOrWhiteSpace(req.IdempotencyKey) ? null : req.IdempotencyKey.Trim();
        // The key is trimmed first, and a blank key means no idempotency. A valid key is 12 to 120
        // characters from ASCII letters, digits and - . : _.
        if (idemKey is not null && !ValidIdempotencyKey(idemKey))
            return GarageErrors.Validation("IDEMPOTENCY_KEY_INVALID",
                "idempotencyKey must be 12-120 url-safe characters.");
        // With no type given, ODO_KM is used; any other value must be in
        // VehicleReadingStore.ReadingTypes.
        var readingType = string.IsNullOrWhiteSpace(req.ReadingType) ? "ODO_KM" : req.ReadingType.Trim().ToUpperInvariant();
        if (!VehicleReadingStore.ReadingTypes.Contains(readingType))
            return GarageErrors.Validation("READING_TYPE_INVALID", "readingType must be ODO_KM or HOURS.");
        // With no phase given, IN is used when a document is linked and MANUAL otherwise.
        // ReadingPayloadHash repeats this defaulting so the hash matches what is stored.
        var phase = !string.IsNullOrWhiteSpace(req.Phase)
            ? req.Phase.Trim().ToUpperInvariant()
            : (req.DocId is not null ? "IN" : "MANUAL");
        if (!VehicleReadingStore.Phases.Contains(phase))
            return GarageErrors.Validation("READING_PHASE_INVALID", "phase must be IN, OUT or MANUAL.");
        // Both bounds are inclusive: 0 and 9,999,999 are accepted.
        if (req.Value < 0m || req.Value > 9_999_999m)
            return GarageErrors.Validation("READING_VALUE_INVALID", "value must be between 0 and 9,999,999.");
        var now = DateTimeOffset.UtcNow;
        var readAt = now;
        if (!string.IsNullOrWhiteSpace(req.ReadAt))
        {
            // A value without an offset is taken as UTC, and any offset is converted.
            // "10:00+04:00" becomes 06:00 UTC.
            if (!DateTimeOffset.TryParse(req.ReadAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out readAt))
                return GarageErrors.Validation("READING_AT_INVALID", "readAt must be an ISO-8601 date/time.");
            // Up to five minutes ahead of server time is accepted. When ReadAt is omitted, the
            // reading time is now.
            if (readAt > now.AddMinutes(5))
                return GarageErrors.Validation("READING_AT_FUTURE", "readAt cannot be in the future.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var createdBy = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // All validation above is done before this transaction opens, so rejected payloads never
        // touch the database.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // PayloadHash is empty when there is no key, so only keyed requests can be compared as
        // replays.
        var outcome = await VehicleReadingStore.RecordAsync(conn, tx, companyId, createdBy,
            new ReadingWrite(
                AssetId: id,
                ReadingType: readingType,
                Value: req.Value,
                ReadAt: readAt,
                DocId: req.DocId,
                Phase: phase,
                Note: req.Note?.Trim() ?? "",
                ConfirmBelowLast: req.ConfirmBelowLast,
                IdempotencyKey: idemKey,
                PayloadHash: idemKey is null ? "" : ReadingPayloadHash(id, req)),
            ct);
        // Returning here disposes the transaction uncommitted, so anything RecordAsync wrote is
        // rolled back.
        if (outcome.ErrorCode is not null)
        {
            return MapOutcomeError(outcome);
        }
        await tx.CommitAsync(ct);
        // With no error code, ReadingId is expected to be set. A replay returns 200 with the
        // existing reading, and a new reading returns 201 with the list route as Location.
        var dto = await VehicleRegister.LoadReadingAsync(conn, null, companyId, outcome.ReadingId!.Value, ct);
        return outcome.Replayed
            ? Results.Ok(dto)
            : Results.Created($"/api/v1/garage/vehicles/{id}/readings", dto);
    }

    // --------------------------------------------------------- void --

    public static async Task<IResult> VoidReadingAsync(Guid id, VoidVehicleReadingRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var denied = GarageAccess.Gate(ent);
        if (denied is not null) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var voidedBy = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // A null reason is passed as an empty string, and VehicleReadingStore decides whether that
        // is acceptable.
        var outcome = await VehicleReadingStore.VoidAsync(conn, tx, companyId, voidedBy,
            id, req.Reason ?? "", ct);
        if (outcome.ErrorCode is not null)
            return MapOutcomeError(outcome);
        await tx.CommitAsync(ct);
        // The reloaded row is the reading that was voided, addressed by the request id.
        var dto = await VehicleRegister.LoadReadingAsync(conn, null, companyId, id, ct);
        return Results.Ok(dto);
    }

    // -------------------------------------------------------------- helpers --

    private static IResult MapOutcomeError(ReadingWriteOutcome o) => o.ErrorCode switch
    {
        "VEHICLE_NOT_FOUND" or "READING_NOT_FOUND" => ApiErrors.NotFound(o.ErrorMessage ?? "Not found."),
        "VEHICLE_INACTIVE" or "IDEMPOTENCY_CONFLICT" or "READING_ALREADY_VOIDED" =>
            ApiErrors.Conflict(o.ErrorCode, o.ErrorMessage ?? ""),
        "READING_BELOW_LAST" => Results.Json(new ReadingBelowLastResponse(
            "READING_BELOW_LAST", o.ErrorMessage ?? "", o.LastReadingId!.Value, o.LastValue!.Value,
            o.LastReadAt!.Value.UtcDateTime.ToString("o", CultureInfo.InvariantCulture)),
            statusCode: StatusCodes.Status409Conflict),
        _ => GarageErrors.Validation(o.ErrorCode, o.ErrorMessage ?? ""),
    };

    /// <summary>
    /// For example, "abc-123.def:4" (13 characters) passes, "short-key" (9) fails, and non-ASCII
    /// letters or digits fail because IsAsciiLetterOrDigit rejects them.
    /// </summary>
    private static bool ValidIdempotencyKey(string value)
        => value.Length is >= 12 and <= 120
           && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_');

    /// <summary>Stable hash of the normalised reading payload, so a replayed
    /// idempotency key can be told apart from a reused key with a different body.</summary>
    internal static string ReadingPayloadHash(Guid assetId, CreateVehicleReadingRequest req)
    {
        // The time is re-rendered as round-trip UTC, so the same instant sent with different
        // offsets hashes the same. An unparsable string yields null, though the handler rejects
        // those before hashing.
        string? readAt = null;
        if (!string.IsNullOrWhiteSpace(req.ReadAt)
            && DateTimeOffset.TryParse(req.ReadAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
            readAt = parsed.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
        // Value uses at most four decimals, so 100 and 100.00 both serialise as "100". Field order
        // is fixed by the anonymous type, which keeps the JSON bytes reproducible.
        var json = JsonSerializer.Serialize(new
        {
            AssetId = assetId,
            Value = req.Value.ToString("0.####", CultureInfo.InvariantCulture),
            ReadingType = string.IsNullOrWhiteSpace(req.ReadingType) ? "ODO_KM" : req.ReadingType.Trim().ToUpperInvariant(),
            Phase = string.IsNullOrWhiteSpace(req.Phase)
                ? (req.DocId is null ? "MANUAL" : "IN")
                : req.Phase.Trim().ToUpperInvariant(),
            ReadAt = readAt,
            DocId = req.DocId,
            Note = req.Note?.Trim() ?? "",
            ConfirmBelowLast = req.ConfirmBelowLast,
        }, WebJson);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(json));
        // The hash is base64url without padding, so the 32 SHA-256 bytes become 43 characters.
        return Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Soft-deleted vehicles count as missing. The optional transaction lets it run inside an open
    /// write transaction.
    /// </summary>
    private static Task<bool> ExistsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid id,
        CancellationToken ct)
        => conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_vehicle WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
            new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));

    /// <summary>
    /// Called inside the still-open update transaction, so the existence check sees the same state
    /// the failed update saw.
    /// </summary>
    private static async Task<IResult> StaleOrGoneAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid id, CancellationToken ct)
        => await ExistsAsync(conn, tx, companyId, id, ct)
            ? ApiErrors.Conflict("ROW_VERSION_CONFLICT", "This vehicle was changed by someone else. Reload and try again.")
            : ApiErrors.NotFound($"Vehicle {id} not found.");

    /// <summary>
    /// Runs after the failed transaction is disposed, so DuplicateAsync gets null as its
    /// transaction and selfId to exclude the vehicle being updated.
    /// </summary>
    private static async Task<IResult> RaceConflictAsync(NpgsqlConnection conn, Guid companyId, VehicleWrite write,
        Guid? selfId, CancellationToken ct)
    {
        var dup = await VehicleRegister.DuplicateAsync(conn, null, companyId, write, selfId, true, ct);
        // Backstop: a concurrent commit won the unique race even though the
        // duplicate read saw no visible row.
        return dup ?? ApiErrors.Conflict("CONCURRENT_UPDATE", "Another change landed first. Please retry.");
    }

    /// <summary>
    /// The plate display falls back to the plate number, then to "", and the region to "". The
    /// owner phone is emitted only when contacts is true.
    /// </summary>
    private static VehicleListItemDto ToListItem(VehicleListRow r, bool contacts) => new(
        r.Id, r.PlateDisplay ?? r.PlateNumber ?? "", r.PlateRegion ?? "", r.PlateCode, r.PlateNumber ?? "",
        r.Vin, r.Make, r.Model, r.Year, r.Colour, r.OwnerPartyId, r.OwnerName,
        contacts ? r.OwnerPhone : null, r.IsActive, r.LastVisitDate, r.LastOdometer, r.RowVersion,
        r.OpenJobId, r.OpenJobNo);

    /// <summary>
    /// Web defaults (camelCase names) shape the JSON that is hashed, so changing these options
    /// changes every hash ReadingPayloadHash produces.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Dapper fills these properties by the column aliases in ListAsync's SELECT, so renaming one
    /// needs the matching alias changed.
    /// </summary>
    private sealed class VehicleListRow
    {
        public Guid? OpenJobId { get; set; }
        public string? OpenJobNo { get; set; }
        public Guid Id { get; set; }
        public string? PlateRegion { get; set; }
        public string? PlateCode { get; set; }
        public string? PlateNumber { get; set; }
        public string? PlateDisplay { get; set; }
        public string? Vin { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public string? Colour { get; set; }
        public Guid? OwnerPartyId { get; set; }
        public string? OwnerName { get; set; }
        public string? OwnerPhone { get; set; }
        public bool IsActive { get; set; }
        public string? LastVisitDate { get; set; }
        public decimal? LastOdometer { get; set; }
        /// <summary>
        /// This is the value clients send back as RowVersion in update and set-active requests.
        /// </summary>
        public long RowVersion { get; set; }
    }

    private sealed class PlateKeyRow
    {
        public string? Region { get; set; }
        public string? PlateCode { get; set; }
        public string? Number { get; set; }
        public string PlateDisplay { get; set; } = "";
    }

    private sealed class OpenJobRow
    {
        public Guid Id { get; set; }
        public string? DocNo { get; set; }
        public string? State { get; set; }
    }
}
