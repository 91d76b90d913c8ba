/*
 * Validates, deduplicates, stores and reads back vehicle records in the shared garage_vehicle
 * table, along with their odometer-style readings. A create or update request goes through
 * NormalizeAsync, which checks the fields and runs DuplicateAsync; the resulting VehicleWrite is
 * then passed to InsertAsync or UpdateAsync, inside a transaction the caller opens and owns.
 * Duplicates come back as HTTP 409 bodies built by ConflictAsync, and bad fields come back as
 * GarageErrors validation results. LoadAsync and LoadReadingAsync both read through
 * QueryReadingsAsync, which works out each live reading's change from the previous reading of the
 * same type.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dapper;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Data.Garage;
using static Talroria.Edge.Api.Garage.GarageAccess;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The vehicle asset over the unified garage_vehicle register; every query below
/// scopes asset_class = 'VEHICLE' so an ASSET_MISC row is invisible here. The code comes from the
/// 'ASSET_VEH' numbering series when one exists, otherwise it is derived from the plate (or VIN).
/// </summary>
internal static class VehicleRegister
{
    /// <summary>
    /// Name of the numbering series InsertAsync draws codes from; if the company has no such
    /// series, the code is derived from the plate or the VIN.
    /// </summary>
    private const string AssetVehicleSeries = "ASSET_VEH";

    /// <summary>
    /// A candidate already upper-cased, with spaces and hyphens stripped, must be 5 to 20 ASCII
    /// letters or digits; TryNormalizeVin adds the I/O/Q rule for 17-character values.
    /// </summary>
    private static readonly Regex VinPattern = new("^[A-Z0-9]{5,20}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Normalize + validate + owner-check + duplicate-check a create/update request.
    /// </summary>
    internal static async Task<(VehicleWrite? Write, IResult? Error)> NormalizeAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId,
        CreateVehicleRequest req, Guid? selfId, CancellationToken ct) =>
        await NormalizeCoreAsync(conn, tx, companyId, new Input(
            req.PlateText, req.PlateRegion, req.PlateCode, req.PlateNumber, req.Vin,
            req.Make, req.Model, req.Year, req.Colour, req.EngineNo, req.Variant,
            req.OwnerPartyId, req.OdometerKm, req.BodyType, false, req.NextDueDate, req.NextDueReading, false,
            req.ConfirmNewCar), selfId, ct);

    /// <summary>
    /// The update overload always passes a null odometer, so an edit never records a reading, and
    /// it forwards ClearNextDue and IsUpdate=true, which is what lets an empty bodyType clear the
    /// stored one.
    /// </summary>
    internal static async Task<(VehicleWrite? Write, IResult? Error)> NormalizeAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId,
        UpdateVehicleRequest req, Guid? selfId, CancellationToken ct) =>
        await NormalizeCoreAsync(conn, tx, companyId, new Input(
            req.PlateText, req.PlateRegion, req.PlateCode, req.PlateNumber, req.Vin,
            req.Make, req.Model, req.Year, req.Colour, req.EngineNo, req.Variant,
            req.OwnerPartyId, null, req.BodyType, true, req.NextDueDate, req.NextDueReading,
            req.ClearNextDue, req.ConfirmNewCar), selfId, ct);

    /// <summary>
    /// Both request shapes are flattened into this record so one validation path serves create and
    /// update; IsUpdate and ClearNextDue are the only flags that make the two paths behave
    /// differently.
    /// </summary>
    private sealed record Input(string? PlateText, string? PlateRegion, string? PlateCode, string? PlateNumber, string? Vin,
        string? Make, string? Model, int? Year, string? Colour, string? EngineNo, string? Variant,
        Guid? OwnerPartyId, decimal? OdometerKm, string? BodyType = null, bool IsUpdate = false,
        string? NextDueDate = null, decimal? NextDueReading = null, bool ClearNextDue = false,
        bool ConfirmNewCar = false);

    /// <summary>
    /// Checks run in a fixed order and stop at the first error: plate, VIN, year, text lengths,
    /// body type, owner, odometer, next-due stamp, then the duplicate lookups, which are the only
    /// part that returns a 409 instead of a validation error.
    /// </summary>
    private static async Task<(VehicleWrite? Write, IResult? Error)> NormalizeCoreAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId,
        Input i, Guid? selfId, CancellationToken ct)
    {
        // The structured plate wins when the client sent its parts; otherwise the plate text is
        // parsed leniently. With no plate at all a VIN alone is enough; invalid VIN = 422.
        bool plateEmpty = string.IsNullOrWhiteSpace(i.PlateNumber) && string.IsNullOrWhiteSpace(i.PlateText);
        // Stays null when only a VIN was sent, and every plate field of the write is then null.
        PlateParseResultDto? plate = null;
        // Parsing is skipped only when there is no plate and a VIN is present; if both are missing
        // the parser still runs, so an empty request gets the "type the plate number or the VIN"
        // message.
        if (!plateEmpty || string.IsNullOrWhiteSpace(i.Vin))
        {
            plate = string.IsNullOrWhiteSpace(i.PlateNumber)
                ? PlateParser.ParseLenient(i.PlateText, i.PlateRegion)
                : PlateParser.ParseLenientStructured(i.PlateRegion, i.PlateCode, i.PlateNumber);
            // When plateEmpty is true the parser's own message is replaced with a prompt to enter
            // either identifier, but the parser's error code is kept.
            if (!plate.Ok) return (null, GarageErrors.Validation(plate.ErrorCode, plateEmpty ? "plate: Type the plate number or the VIN." : $"plate: {plate.ErrorMessage}"));
        }
        // VIN at the ingress boundary in BOTH the create AND update paths.
        if (!TryNormalizeVin(i.Vin, out string? vin))
            return (null, GarageErrors.Validation("VIN_INVALID", "vin: must be 5-20 letters or digits; a 17-character VIN cannot contain I, O or Q."));
        // The upper bound moves with the UTC clock: the current year plus one is accepted, so a
        // next-year model can be registered before the year turns.
        if (i.Year is { } year && (year < 1950 || year > DateTime.UtcNow.Year + 1))
            return (null, GarageErrors.Validation("YEAR_INVALID", $"year: must be between 1950 and {DateTime.UtcNow.Year + 1}."));
        // Each Text call trims its value, turns blank into null and rejects anything over the
        // limit; make and model allow 60 characters, the rest allow 40.
        if (Text(i.Make, "make", 60, out string? make) is { } mkE) return (null, mkE);
        if (Text(i.Model, "model", 60, out string? model) is { } moE) return (null, moE);
        if (Text(i.Colour, "colour", 40, out string? colour) is { } coE) return (null, coE);
        if (Text(i.EngineNo, "engineNo", 40, out string? engineNo) is { } enE) return (null, enE);
        if (Text(i.Variant, "variant", 40, out string? variant) is { } vaE) return (null, vaE);
        // The uppercase step runs after the length check, and trimming has already been done, so
        // the stored engine number is trimmed and upper-case.
        engineNo = engineNo?.ToUpperInvariant();   // uppercase on save
        // bodyType: CREATE accepts null/empty (optional);
        // UPDATE maps null→untouched but empty→clear.
        string? bodyType = null;
        // Becomes true only on update with the exact empty string; a whitespace-only or null
        // bodyType leaves the stored value alone on update and stores nothing on create.
        bool replaceBodyType = false;
        // UpdateAsync reads this through VehicleWrite to strip the bodyType key from extra without
        // writing a new one.
        if (i.IsUpdate && i.BodyType is "") replaceBodyType = true;
        else if (!string.IsNullOrWhiteSpace(i.BodyType))
        {
            // Trimmed and upper-cased before an ordinal membership test, so " sedan " passes if
            // ChecklistCodes.BodyTypes holds "SEDAN".
            bodyType = i.BodyType.Trim().ToUpperInvariant();
            if (!ChecklistCodes.BodyTypes.Contains(bodyType, StringComparer.Ordinal))
                return (null, GarageErrors.Validation("BODY_TYPE_INVALID", $"bodyType: must be one of {string.Join(", ", ChecklistCodes.BodyTypes)}."));
        }
        // The owner must be a non-deleted party of the same company, have kind CUSTOMER or BOTH,
        // and be active; each failure has its own error code.
        if (i.OwnerPartyId is { } owner)
        {
            // Runs on the caller's transaction, so a party created earlier in that transaction is
            // visible here.
            OwnerCheckRow? row = await conn.QuerySingleOrDefaultAsync<OwnerCheckRow>(new CommandDefinition(
                "SELECT kind AS Kind, is_active AS IsActive FROM party\r\nWHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = owner, CompanyId = companyId }, tx, cancellationToken: ct));
            if (row is null) return (null, GarageErrors.Validation("OWNER_NOT_FOUND", $"ownerPartyId: party {owner} not found."));
            if (row.Kind is not ("CUSTOMER" or "BOTH")) return (null, GarageErrors.Validation("OWNER_NOT_CUSTOMER", "ownerPartyId: the owner must be a customer."));
            if (!row.IsActive) return (null, GarageErrors.Validation("OWNER_INACTIVE", "ownerPartyId: that customer is inactive."));
        }
        // On update OdometerKm is always null, so this range check only applies when a vehicle is
        // created with an opening reading.
        if (i.OdometerKm is { } km && (km < 0 || km > 9_999_999)) return (null, GarageErrors.Validation("READING_VALUE_INVALID", "odometerKm: must be between 0 and 9,999,999."));
        // The next-service due stamp, validated server-side (well-formed yyyy-MM-dd,
        // not negative) before the write.
        string? nextDueDate = null;
        // With ClearNextDue set, both stamps stay null and no incoming date or reading is checked;
        // UpdateAsync then nulls both columns.
        decimal? nextDueReading = null;
        if (!i.ClearNextDue)
        {
            // Whitespace or null means no date was sent, and on update that leaves the stored date
            // unchanged.
            if (!string.IsNullOrWhiteSpace(i.NextDueDate))
            {
                // Bounded by the tenant's today; 10 years covers certificates and registration renewals.
                DateOnly today = await GarageClock.TodayAsync(conn, tx, companyId, ct);
                // The upper limit is ten years past the tenant's own today from GarageClock, not
                // past the server's UTC date; the lower limit is fixed at 2000-01-01.
                if (!DateOnly.TryParseExact(i.NextDueDate.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateOnly due) || due < new DateOnly(2000, 1, 1) || due > today.AddYears(10))
                    return (null, GarageErrors.Validation("NEXT_DUE_DATE_INVALID", "nextDueDate: a date written yyyy-MM-dd, from 2000-01-01 up to 10 years from today."));
                // The date is written back in canonical form, so " 2031-04-09 " with spaces
                // becomes 2031-04-09 before it reaches the ::date cast.
                nextDueDate = due.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            if (i.NextDueReading is { } dueKm)
            {
                // Uses the same 0 to 9,999,999 range as the opening odometer.
                if (dueKm < 0 || dueKm > 9_999_999) return (null, GarageErrors.Validation("NEXT_DUE_READING_INVALID", "nextDueReading: must be between 0 and 9,999,999."));
                nextDueReading = dueKm;
            }
        }
        // Each part stays null when the plate was not parsed (the VIN-only case).
        string? region = plate?.Region, code = plate?.Code, number = plate?.Number, display = plate?.Display;
        // replaceBodyType goes into the slot UpdateAsync reads as ClearBodyType; on create it is
        // always false.
        VehicleWrite w = new(region, code, number, display, vin, make, model, i.Year, colour, engineNo, variant, 
            i.OwnerPartyId, i.OdometerKm, bodyType, replaceBodyType, nextDueDate, nextDueReading, i.ClearNextDue);
        // Create always checks the plate; update checks it only while the stored row is active,
        // and the COALESCE treats a missing row as active. When an inactive vehicle is edited the
        // plate checks are skipped, but the VIN check in DuplicateAsync still runs.
        bool checkPlate = selfId is null || await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT COALESCE((SELECT is_active FROM garage_vehicle WHERE id = @Id AND company_id = @CompanyId), true)",
            new { Id = selfId.Value, CompanyId = companyId }, tx, cancellationToken: ct));
        // ConfirmNewCar turns off the near-miss plate prompt; exact plate and VIN duplicates are
        // still rejected.
        IResult? dup = await DuplicateAsync(conn, tx, companyId, w, selfId, checkPlate, ct, !i.ConfirmNewCar);
        return dup is not null ? (null, dup) : (w, null);
    }

    /// <summary>
    /// Returns true with a null VIN when nothing was sent, so a VIN is optional; false means
    /// something was sent but it failed the checks.
    /// </summary>
    internal static bool TryNormalizeVin(string? raw, out string? vin)
    {
        vin = null;
        if (string.IsNullOrWhiteSpace(raw)) return true;
        // For example, "abc-12 345" becomes "ABC12345": eight characters, which passes the
        // pattern, and the I/O/Q rule does not apply because the length is not 17.
        string candidate = raw.ToUpperInvariant().Replace(" ", "", StringComparison.Ordinal)
            .Replace("-", "", StringComparison.Ordinal).Trim();
        if (!VinPattern.IsMatch(candidate)) return false;
        // The I, O and Q letters are rejected only at exactly 17 characters; shorter or longer
        // identifiers may contain them.
        if (candidate.Length == 17 && candidate.IndexOfAny(['I', 'O', 'Q']) >= 0) return false;
        vin = candidate;
        return true;
    }

    /// <summary>
    /// Duplicate detection (order: plate duplicate → near-miss plate → VIN duplicate).
    /// Excludes self on edits.
    /// </summary>
    internal static async Task<IResult?> DuplicateAsync(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId,
        VehicleWrite w, Guid? selfId, bool checkPlate, CancellationToken ct, bool askSimilar = false)
    {
        // Both plate checks need a plate number; a VIN-only vehicle goes straight to the VIN
        // check.
        if (checkPlate && w.Number is not null)
        {
            // Same region + code + number among active vehicles, scoped to VEHICLE so a same plate
            // on an ASSET_MISC asset never blocks a vehicle capture.
            Guid? dupId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                SELECT id FROM garage_vehicle
                WHERE company_id = @CompanyId AND asset_class = 'VEHICLE' AND is_active AND NOT is_deleted
                  AND COALESCE(ref_region, '') = COALESCE(@Region::text, '') AND COALESCE(ref_code, '') = COALESCE(@PlateCode::text, '')
                  AND primary_ref = @Number
                  AND (@SelfId::uuid IS NULL OR id <> @SelfId) LIMIT 1
                """, new { CompanyId = companyId, w.Region, w.PlateCode, w.Number, SelfId = selfId }, tx, cancellationToken: ct));
            // An exact plate match wins over the near-miss prompt, and the 409 body describes the
            // existing vehicle through ConflictAsync.
            if (dupId is not null) return await ConflictAsync(conn, tx, companyId, "VEHICLE_DUPLICATE_PLATE", $"Plate {w.PlateDisplay} is already registered to another active vehicle.", dupId.Value, ct);
            
            // Same code + number with a blank region on either side = likely the same vehicle - ask, don't double-save.
            if (askSimilar)
            {
                // Near miss means the code and number match, the regions differ, and one of the
                // two regions is blank, e.g. a stored plate with no region against an incoming one
                // with a region. LIMIT 2 is enough to tell one match from several.
                var similar = (await conn.QueryAsync<Guid>(new CommandDefinition("""
                    SELECT id FROM garage_vehicle
                    WHERE company_id = @CompanyId AND asset_class = 'VEHICLE' AND is_active AND NOT is_deleted
                      AND COALESCE(ref_code, '') = COALESCE(@PlateCode::text, '') AND primary_ref = @Number
                      AND COALESCE(ref_region, '') <> COALESCE(@Region::text, '')
                      AND (COALESCE(ref_region, '') = '' OR COALESCE(@Region::text, '') = '')
                      AND (@SelfId::uuid IS NULL OR id <> @SelfId) LIMIT 2
                    """, new { CompanyId = companyId, w.Region, w.PlateCode, w.Number, SelfId = selfId }, tx, cancellationToken: ct))).ToList();
                // The prompt is raised only when there is exactly one candidate; two or more near
                // misses fall through to the VIN check without any question.
                if (similar.Count == 1)
                {
                    // The id comes from the company-scoped query just above, so this lookup
                    // filters on the id alone.
                    string? sim = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT COALESCE(plate_display, primary_ref) FROM garage_vehicle WHERE id = @Id", new { Id = similar[0] }, tx, cancellationToken: ct));
                    return await ConflictAsync(conn, tx, companyId, "VEHICLE_SIMILAR_PLATE", $"Same car as {sim}?", similar[0], ct);
                }
            }
        }
        // The VIN check runs even when checkPlate is false, and the row being edited is excluded
        // through SelfId.
        if (w.Vin is not null)
        {
            // No is_active filter: a deactivated vehicle's VIN still blocks capture.
            Guid? dupId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                SELECT id FROM garage_vehicle
                WHERE company_id = @CompanyId AND asset_class = 'VEHICLE' AND NOT is_deleted AND secondary_ref = @Vin
                  AND (@SelfId::uuid IS NULL OR id <> @SelfId) LIMIT 1
                """, new { CompanyId = companyId, w.Vin, SelfId = selfId }, tx, cancellationToken: ct));
            // The VIN is compared in the form TryNormalizeVin produced, so it matches a stored VIN
            // that was normalized the same way.
            if (dupId is not null) return await ConflictAsync(conn, tx, companyId, "VEHICLE_DUPLICATE_VIN", $"VIN {w.Vin} is already registered to another vehicle.", dupId.Value, ct);
        }
        return null;
    }

    /// <summary>
    /// QuerySingleAsync expects exactly one row; the id always comes from a lookup in the same
    /// transaction and company.
    /// </summary>
    private static async Task<IResult> ConflictAsync(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId,
        string code, string message, Guid existingId, CancellationToken ct)
    {
        // Owner details come from a left join that ignores deleted parties, so OwnerName is null
        // for a vehicle with no owner or with a deleted owner.
        ConflictRow row = await conn.QuerySingleAsync<ConflictRow>(new CommandDefinition("""
            SELECT a.id AS Id, COALESCE(a.plate_display, a.primary_ref, '') AS PlateDisplay, a.secondary_ref AS Vin,
                   a.is_active AS IsActive, p.name AS OwnerName
            FROM garage_vehicle a
            LEFT JOIN party p ON p.id = a.party_id AND NOT p.is_deleted
            WHERE a.id = @Id AND a.company_id = @CompanyId
            """, new { Id = existingId, CompanyId = companyId }, tx, cancellationToken: ct));
        // Along with the code and message, the 409 carries the existing vehicle's id, plate, VIN,
        // active flag and owner, so the client can show the record that blocked the request.
        return Results.Json(new VehicleConflictResponse(code, message, row.Id, row.PlateDisplay, row.Vin, row.IsActive, row.OwnerName),
            statusCode: StatusCodes.Status409Conflict);
    }

    // ---- persistence -------------------------------------------------------------------------

    /// <summary>
    /// Insert a VEHICLE row (caller owns the transaction - the numbering allocation and this insert
    /// stay ONE transaction). Without an 'ASSET_VEH' series the code is derived from the plate (or
    /// VIN), with -2 to -9 suffixes on collisions; inactive vehicles' codes count as taken too.
    /// </summary>
    internal static async Task<Guid> InsertAsync(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId,
        Guid? branchId, Guid userId, VehicleWrite w, CancellationToken ct)
    {
        // The code is assigned once, here; UpdateAsync never changes it.
        string code;
        // When the series exists, the allocated number is trimmed and used as is, with no check
        // against the codes already in the table.
        if (await MasterCodes.SeriesExistsAsync(conn, companyId, AssetVehicleSeries, ct))
            code = (await new DocNumbering().AllocateAsync(conn, tx, companyId, branchId, AssetVehicleSeries, userId, ct)).Trim();
        else
        {
            // The plate key is the region's short form followed by the plate code and number; with
            // no plate number it relies on the VIN, which the validation path requires whenever
            // the plate is empty.
            string key = w.Number is null ? w.Vin! : $"{PlateParser.ShortOf(w.Region ?? "")}{w.PlateCode}{w.Number}";
            // The fallback must not collide with a deactivated vehicle's code either.
            HashSet<string> taken = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT code FROM garage_vehicle WHERE company_id = @CompanyId AND (code = @Key OR code LIKE @KeyLike ESCAPE '\\')",
                new { CompanyId = companyId, Key = key, KeyLike = LikeEscape(key) + "-_" }, tx, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);
            // Candidates are the key, then key-2 to key-9 (Range(2, 8) yields 2 to 9). If ABC123
            // and ABC123-2 are taken, the code is ABC123-3; if all nine are taken, a 409 asks for
            // a numbering series.
            code = new[] { key }
                .Concat(Enumerable.Range(2, 8).Select(n => $"{key}-{n}"))
                .FirstOrDefault(c => !taken.Contains(c))
                ?? throw new TalroriaApiException(StatusCodes.Status409Conflict, "VEHICLE_CODE_EXHAUSTED", $"Vehicle codes {key} to {key}-9 are all in use. Add a numbering series for '{AssetVehicleSeries}' in Settings ▸ Numbering.");
        }
        // The row is always created as an active VEHICLE; engine number, variant and body type go
        // into extra as JSON, and the year is cast to smallint.
        Guid id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO garage_vehicle (company_id, party_id, asset_class, code, primary_ref, ref_region, ref_code, secondary_ref,
                                           plate_display, make, model, model_year, colour, is_active, extra, updated_by,
                                           next_due_date, next_due_reading)
            VALUES (@CompanyId, @PartyId, 'VEHICLE', @Code, @Number, @Region, @PlateCode, @Vin,
                    @PlateDisplay, @Make, @Model, @Year::smallint, @Colour, true, @Extra::jsonb, @UserId,
                    @NextDueDate::date, @NextDueReading)
            RETURNING id
            """, new { CompanyId = companyId, PartyId = w.OwnerPartyId, Code = code,
                w.Number, w.Region, w.PlateCode, w.Vin, w.PlateDisplay, w.Make, w.Model, w.Year, w.Colour,
                Extra = ExtraJson(w), UserId = userId, w.NextDueDate, w.NextDueReading }, tx, cancellationToken: ct));
        // The opening odometer is recorded as a reading row.
        if (w.OdometerKm is { } km)
        {
            // The opening odometer is stored as a MANUAL ODO_KM reading stamped with the current
            // UTC time, in the same transaction as the insert.
            ReadingWriteOutcome r = await VehicleReadingStore.RecordAsync(conn, tx, companyId, userId,
                new ReadingWrite(id, "ODO_KM", km, DateTimeOffset.UtcNow, null, "MANUAL", "", false, null, ""), ct);
            // A rejected reading throws a 422 rather than returning the id, so the caller never
            // gets a new vehicle back without its opening reading.
            if (r.ErrorCode is not null) throw new TalroriaApiException(StatusCodes.Status422UnprocessableEntity, r.ErrorCode, r.ErrorMessage ?? "");
        }
        return id;
    }

    /// <summary>
    /// Optimistic update: it returns the number of rows changed, and 0 means the row version is
    /// stale, or the row is gone, deleted or in another company. Code, is_active and readings are
    /// not touched. In extra, engineNo and variant are removed and then merged back from ExtraJson,
    /// so a blank field clears its key while other keys such as inactiveReason stay. A null
    /// next-due value keeps the stored one; ClearNextDue nulls both.
    /// </summary>
    internal static async Task<int> UpdateAsync(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId,
        Guid id, long rowVersion, Guid userId, VehicleWrite w, CancellationToken ct) =>
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE garage_vehicle
            SET party_id = @PartyId, primary_ref = @Number, ref_region = @Region, ref_code = @PlateCode, secondary_ref = @Vin,
                plate_display = @PlateDisplay, make = @Make, model = @Model, model_year = @Year::smallint, colour = @Colour,
                extra = (extra - 'engineNo' - 'variant' - CASE WHEN @ReplaceBodyType THEN 'bodyType' ELSE '' END) || @Extra::jsonb,
                updated_by = @UserId,
                -- TASK-1008c1: null = unchanged (an older client can never wipe the next service); ClearNextDue clears both
                next_due_date = CASE WHEN @ClearNextDue THEN NULL ELSE COALESCE(@NextDueDate::date, next_due_date) END,
                next_due_reading = CASE WHEN @ClearNextDue THEN NULL ELSE COALESCE(@NextDueReading, next_due_reading) END
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND row_version = @RowVersion
            """, new { Id = id, CompanyId = companyId, RowVersion = rowVersion, PartyId = w.OwnerPartyId,
                w.Number, w.Region, w.PlateCode, w.Vin, w.PlateDisplay, w.Make, w.Model, w.Year, w.Colour,
                Extra = ExtraJson(w), ReplaceBodyType = w.BodyType is not null || w.ClearBodyType, UserId = userId,
                w.NextDueDate, w.NextDueReading, w.ClearNextDue }, tx, cancellationToken: ct));

    /// <summary>Switches a vehicle on or off at the row version the client holds; 0 rows when stale or gone.</summary>
    internal static async Task<int> SetActiveAsync(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId,
        Guid id, bool isActive, long rowVersion, Guid userId, CancellationToken ct) =>
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE garage_vehicle SET is_active = @IsActive, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND row_version = @RowVersion
            """, new { Id = id, CompanyId = companyId, IsActive = isActive, RowVersion = rowVersion, UserId = userId }, tx, cancellationToken: ct));

    /// <summary>
    /// The extra keys this register owns. An update strips engineNo/variant (and bodyType when it is
    /// replaced or cleared) and merges this object back, so a blank field clears its key.
    /// </summary>
    private static string ExtraJson(VehicleWrite w)
    {
        // Keys are added only for non-null values, so "{}" is a valid result; on update, merging
        // "{}" after the strip removes all three owned keys.
        JsonObject o = new();
        if (w.EngineNo is not null) o["engineNo"] = w.EngineNo;
        if (w.Variant is not null) o["variant"] = w.Variant;
        if (w.BodyType is not null) o["bodyType"] = w.BodyType;
        return o.ToJsonString();
    }

    /// <summary>
    /// Dapper fills these row classes by matching the column aliases in each query to the property
    /// names.
    /// </summary>
    private sealed class OwnerCheckRow { public string Kind { get; set; } = ""; public bool IsActive { get; set; } }
    /// <summary>Minimal read shape for the conflict (duplicate-plate/VIN) response.</summary>
    private sealed class ConflictRow
    {
        public Guid Id { get; set; }
        public string PlateDisplay { get; set; } = "";
        public string? Vin { get; set; }
        public bool IsActive { get; set; }
        public string? OwnerName { get; set; }
    }

    /// <summary>
    /// Returns null for a missing or deleted vehicle, or one in another company. The owner and the
    /// owner's primary contact are left-joined, so a vehicle without them still loads.
    /// </summary>
    internal static async Task<VehicleDto?> LoadAsync(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId, Guid id, bool contacts, CancellationToken ct)
    {
        VehicleRow? row = await conn.QuerySingleOrDefaultAsync<VehicleRow>(new CommandDefinition("""
            SELECT a.id AS Id, a.asset_class AS AssetClass, a.code AS Code, a.ref_region AS Region, a.ref_code AS PlateCode,
                   a.primary_ref AS Number, a.plate_display AS PlateDisplay, a.secondary_ref AS Vin,
                   a.make AS Make, a.model AS Model, a.model_year::int AS Year, a.colour AS Colour,
                   a.extra->>'engineNo' AS EngineNo, a.extra->>'variant' AS Variant, a.extra->>'bodyType' AS BodyType,
                   a.extra->>'inactiveReason' AS InactiveReason, a.extra->>'inactiveAt' AS InactiveAt,
                   a.is_active AS IsActive, a.row_version AS RowVersion, a.updated_at AS UpdatedAt,
                   to_char(a.next_due_date, 'YYYY-MM-DD') AS NextDueDate, a.next_due_reading AS NextDueReading,
                   p.id AS OwnerPartyId, p.code AS OwnerCode, p.name AS OwnerName, p.name_ar AS OwnerNameAr,
                   p.phone AS OwnerPhone, p.mobile AS OwnerMobile, p.trn AS OwnerTrn, p.is_active AS OwnerIsActive,
                   p.address->>'emirate' AS OwnerEmirate, pc.name AS OwnerContactName, pc.mobile AS OwnerContactMobile
            FROM garage_vehicle a
            LEFT JOIN party p ON p.id = a.party_id AND NOT p.is_deleted
            LEFT JOIN garage_customer_contact pc ON pc.party_id = p.id AND pc.is_primary AND NOT pc.is_deleted
            WHERE a.id = @Id AND a.company_id = @CompanyId AND NOT a.is_deleted
            """, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        // The latest odometer is taken from the reading list itself: the newest ODO_KM row that
        // has no void marker pointing at it.
        if (row is null) return null;
        // lastOdo is the latest LIVE ODO_KM reading (a voided one doesn't count)
        List<VehicleReadingDto> readings = await QueryReadingsAsync(conn, tx, companyId, id,
            "AND r.reading_type = 'ODO_KM' AND m.id IS NULL", "LIMIT 1", null, ct);
        // Null when the vehicle has no live odometer reading.
        VehicleReadingDto? last = readings.FirstOrDefault();
        // The contacts flag decides whether the owner's phone, mobile, TRN, emirate and primary
        // contact are included in the result.
        return ToDto(row, last, contacts);
    }

    /// <summary>
    /// Without contacts, only the owner's id, code, names and active flag are filled; an owner
    /// whose active flag is missing is reported as inactive.
    /// </summary>
    private static VehicleDto ToDto(VehicleRow r, VehicleReadingDto? last, bool contacts)
    {
        VehicleOwnerDto? owner = r.OwnerPartyId is { } pid
            ? (contacts
                ? new VehicleOwnerDto(pid, r.OwnerCode ?? "", r.OwnerName ?? "", r.OwnerNameAr, r.OwnerPhone, r.OwnerMobile, r.OwnerTrn, r.OwnerIsActive ?? false, r.OwnerEmirate, r.OwnerContactName, r.OwnerContactMobile)
                : new VehicleOwnerDto(pid, r.OwnerCode ?? "", r.OwnerName ?? "", r.OwnerNameAr, null, null, null, r.OwnerIsActive ?? false, null, null, null))
            : null;
        // A null region or number becomes an empty string, and a missing plate_display falls back
        // to the bare number.
        string region = r.Region ?? "";
        string number = r.Number ?? "";
        // AssetClass rides every response.
        return new VehicleDto(r.Id, r.AssetClass, r.Code, region, PlateParser.ShortOf(region), r.PlateCode, number,
            r.PlateDisplay ?? number, r.Vin, r.Make, r.Model, r.Year, r.Colour, r.EngineNo, r.Variant, owner,
            r.IsActive, r.InactiveReason, r.InactiveAt, last, r.RowVersion, Iso(r.UpdatedAt), r.BodyType,
            r.NextDueDate, r.NextDueReading);
    }

    /// <summary>One reading, LIVE only (a voided/deleted id → null).</summary>
    internal static async Task<VehicleReadingDto?> LoadReadingAsync(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx,
        Guid companyId, Guid readingId, CancellationToken ct)
    {
        // A row flagged void or deleted gives null. The vehicle id is looked up first because
        // QueryReadingsAsync needs it to work out the change from the previous reading.
        Guid? assetId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT garage_vehicle_id FROM garage_vehicle_reading
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_void AND NOT is_deleted
            """, new { Id = readingId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (assetId is null) return null;
        // An empty limit fragment is passed because the id filter already narrows the result to
        // one row.
        List<VehicleReadingDto> rows = await QueryReadingsAsync(conn, tx, companyId, assetId.Value, "AND r.id = @ReadingId", "",
            new { ReadingId = readingId }, ct);
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// The where and limit fragments are placed into the SQL text as given, so callers pass fixed
    /// fragments; their parameters travel in the extra object, merged here with CompanyId and
    /// AssetId.
    /// </summary>
    internal static async Task<List<VehicleReadingDto>> QueryReadingsAsync(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx,
        Guid companyId, Guid assetId, string where, string limit, object? extra, CancellationToken ct)
    {
        // DynamicParameters starts from the caller's extra object, and CompanyId and AssetId are
        // then added to it.
        var p = new DynamicParameters(extra);
        p.Add("CompanyId", companyId); p.Add("AssetId", assetId);
        // The live CTE computes the change in value per reading type, in read_at then row_version
        // order, over the rows GarageSql.LiveReading accepts. For example, 10,000 then 10,450
        // gives a change of 450 on the second row and null on the first. The lateral m join finds
        // a void marker whose corrects_id points at the reading. Marker rows are themselves
        // excluded by NOT r.is_void, and results come newest first.
        IEnumerable<ReadingRow> rows = await conn.QueryAsync<ReadingRow>(new CommandDefinition(
            $"""
            WITH live AS (
              SELECT r.id, r.reading_value - LAG(r.reading_value) OVER (PARTITION BY r.reading_type ORDER BY r.read_at, r.row_version) AS delta
              FROM garage_vehicle_reading r
              WHERE r.company_id = @CompanyId AND r.garage_vehicle_id = @AssetId AND {GarageSql.LiveReading("r")}
            )
            SELECT r.id AS Id, r.garage_vehicle_id AS AssetId, r.reading_type AS ReadingType, r.reading_value AS Value,
                   r.read_at AS ReadAt, r.doc_id AS DocId, d.doc_type AS DocType, d.doc_no AS DocNo, r.phase AS Phase,
                   NULLIF(r.note, '') AS Note, live.delta AS DeltaFromPrevious,
                   (m.id IS NOT NULL) AS IsVoided, m.note AS VoidReason, m.read_at AS VoidedAt,
                   COALESCE(NULLIF(u.full_name, ''), u.username) AS RecordedBy
            FROM garage_vehicle_reading r
            LEFT JOIN live ON live.id = r.id
            LEFT JOIN LATERAL (SELECT mm.id, mm.note, mm.read_at FROM garage_vehicle_reading mm
                               WHERE mm.corrects_id = r.id AND mm.is_void AND NOT mm.is_deleted LIMIT 1) m ON TRUE
            LEFT JOIN doc d ON d.id = r.doc_id
            LEFT JOIN app_user u ON u.id = r.recorded_by
            WHERE r.company_id = @CompanyId AND r.garage_vehicle_id = @AssetId AND NOT r.is_void AND NOT r.is_deleted
              {where}
            ORDER BY r.read_at DESC, r.row_version DESC
            {limit}
            """, p, tx, cancellationToken: ct));
        // Each row is mapped separately; an empty result gives an empty list, not null.
        return rows.Select(ToReadingDto).ToList();
    }

    /// <summary>
    /// A voided reading reports no change from the previous reading even if the CTE produced one,
    /// and its void time is converted to ISO text only when present.
    /// </summary>
    private static VehicleReadingDto ToReadingDto(ReadingRow r) => new(
        r.Id, r.AssetId, r.ReadingType, r.Value, Iso(r.ReadAt), r.DocId, r.DocType, r.DocNo, r.Phase,
        r.Note, r.IsVoided ? null : r.DeltaFromPrevious, r.IsVoided, r.VoidReason, r.VoidedAt is { } v ? Iso(v) : null, r.RecordedBy);

    /// <summary>
    /// Read shape for LoadAsync; every owner column is nullable because the party join may find no
    /// row.
    /// </summary>
    private sealed class VehicleRow
    {
        public Guid Id { get; set; }
        public string AssetClass { get; set; } = "";
        public string? Code { get; set; }
        public string? Region { get; set; }
        public string? PlateCode { get; set; }
        public string? Number { get; set; }
        public string? PlateDisplay { get; set; }
        public string? Vin { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public string? Colour { get; set; }
        public string? EngineNo { get; set; }
        public string? Variant { get; set; }
        public string? BodyType { get; set; }
        public string? InactiveReason { get; set; }
        public string? InactiveAt { get; set; }
        public bool IsActive { get; set; }
        public long RowVersion { get; set; }
        public DateTime UpdatedAt { get; set; }
        // The next-service due stamp (to_char'd to a yyyy-MM-dd string in SQL, null stays null).
        public string? NextDueDate { get; set; }
        public decimal? NextDueReading { get; set; }
        public Guid? OwnerPartyId { get; set; }
        public string? OwnerCode { get; set; }
        public string? OwnerName { get; set; }
        public string? OwnerNameAr { get; set; }
        public string? OwnerPhone { get; set; }
        public string? OwnerMobile { get; set; }
        public string? OwnerTrn { get; set; }
        public bool? OwnerIsActive { get; set; }
        // The owner's emirate and primary contact
        public string? OwnerEmirate { get; set; }
        public string? OwnerContactName { get; set; }
        public string? OwnerContactMobile { get; set; }
    }

    /// <summary>
    /// Read shape for QueryReadingsAsync; DeltaFromPrevious is null for the first reading of a type
    /// and for rows the live CTE leaves out.
    /// </summary>
    private sealed class ReadingRow
    {
        public Guid Id { get; set; }
        public Guid AssetId { get; set; }
        public string ReadingType { get; set; } = "";
        public decimal Value { get; set; }
        public DateTime ReadAt { get; set; }
        public Guid? DocId { get; set; }
        public string? DocType { get; set; }
        public string? DocNo { get; set; }
        public string Phase { get; set; } = "";
        public string? Note { get; set; }
        public decimal? DeltaFromPrevious { get; set; }
        public bool IsVoided { get; set; }
        public string? VoidReason { get; set; }
        public DateTime? VoidedAt { get; set; }
        public string? RecordedBy { get; set; }
    }

    /// <summary>Length check helper (message names the field as sent).</summary>
    private static IResult? Text(string? value, string field, int max, out string? normalized)
    {
        // Blank input becomes null rather than an empty string, so Text never reports an error for
        // a missing value, only for one that is too long after trimming.
        normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        return normalized is not null && normalized.Length > max
            ? GarageErrors.Validation("FIELD_TOO_LONG", $"{field}: at most {max} characters.")
            : null;
    }
}
