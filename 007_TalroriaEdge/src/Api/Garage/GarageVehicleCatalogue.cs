using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The vehicle make and model catalogue that every vehicle the garage
/// takes is put down against; the makes and models it lacks are added
/// here, marked custom.
/// </summary>
public static class GarageVehicleCatalogue
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/vehicle-catalogue", GetAsync);
        api.MapPost("/garage/vehicle-catalogue/makes", AddMakeAsync);
        api.MapPost("/garage/vehicle-catalogue/models", AddModelAsync);
    }

    public static async Task<IResult> GetAsync(
        IEntitlements ent, NpgsqlDataSource db, CancellationToken ct, string? status = null)
    {
        if (GarageAccess.Gate(ent) is { } block) return block;
        var (st, bad) = MasterActive.ParseStatus(status, "ACTIVE");
        if (bad is not null) return bad;

        await using var conn = await db.OpenConnectionAsync(ct);
        // The parsed status, ACTIVE when none is given, filters makes and models alike.
        var full = await ReadAsync(conn, ct, st);
        return Results.Ok(full);
    }

    private static async Task<List<VehicleMakeDto>> ReadAsync(NpgsqlConnection conn,
        CancellationToken ct, string status = "ACTIVE")
    {
        var makesSql = $"""
            SELECT id AS Id, name AS Name, name_ar AS NameAr, country AS Country, is_custom AS IsCustom, is_active AS IsActive
            FROM garage_vehicle_make WHERE {MasterActive.Clause("is_active")} AND NOT is_deleted
            ORDER BY sort_order, name
            """;
        // Both queries take the same status, so an active make is listed only with models of that
        // status.
        var makes = (await conn.QueryAsync<MakeRow>(
            new CommandDefinition(makesSql, new { status = status }, cancellationToken: ct))).AsList();
        var modelsSql = $"""
            SELECT id AS Id, make_id AS MakeId, name AS Name, name_ar AS NameAr, body_type AS BodyType,
                   year_from::int AS YearFrom, year_to::int AS YearTo, is_custom AS IsCustom, is_active AS IsActive
            FROM garage_vehicle_model WHERE {MasterActive.Clause("is_active")} AND NOT is_deleted
            ORDER BY sort_order, name
            """;
        var models = (await conn.QueryAsync<ModelRow>(
            new CommandDefinition(modelsSql, new { status = status }, cancellationToken: ct)))
            .ToLookup(m => m.MakeId);

        // Models are grouped by make id; a make with none gets an empty list from the lookup, and
        // models whose make is filtered out by status are dropped.
        return makes.Select(m => new VehicleMakeDto(
            m.Id, m.Name, m.NameAr, m.Country?.Trim(), m.IsCustom, models[m.Id].Select(x => new VehicleModelDto(
                x.Id, x.Name, x.NameAr, x.BodyType, x.YearFrom, x.YearTo, x.IsCustom, x.IsActive)).ToList(), m.IsActive)).ToList();
    }

    /// <summary>
    /// Adds a make the garage works on but the catalogue lacks, marked
    /// custom. Adding what is already catalogued is a no-op that hands
    /// back the one that is, matched on the name key.
    /// </summary>
    public static async Task<IResult> AddMakeAsync(
        AddVehicleMakeRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } block) return block;

        var name = Clean(req.Name);
        if (name is null)
            return GarageErrors.Validation("MAKE_REQUIRED",
                "Write the make (1 to 60 characters).");

        var user = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The caller's Arabic name is stored only when the make is new; an existing make keeps its
        // own, since DO NOTHING leaves the row whole.
        var id = await EnsureMakeAsync(conn, null, name, Clean(req.NameAr), user, ct);

        // Hand back the same list the page has, the one that is active.
        var list = await ReadAsync(conn, ct);
        // A matching make that was switched off is not in the active list, so it is read from
        // the full one instead.
        return Results.Ok(list.SingleOrDefault(m => m.Id == id) ?? (await ReadAsync(conn, ct, MasterActive.All)).Single(m => m.Id == id));
    }

    /// <summary>
    /// Adds a model the garage works on but the catalogue lacks, marked
    /// custom, under its make — which is added to the catalogue too when
    /// it is not there yet. Adding what is already catalogued is a no-op:
    /// matched on the name key within the make, the year band left as it
    /// stands. Hands back the make with its models.
    /// </summary>
    public static async Task<IResult> AddModelAsync(
        AddVehicleModelRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } block) return block;

        var make = Clean(req.Make);
        var model = Clean(req.Name);
        if (make is null)
            return GarageErrors.Validation("MAKE_REQUIRED",
                "Write the make (1 to 60 characters).");
        if (model is null)
            return GarageErrors.Validation("MODEL_REQUIRED",
                "Write the model (1 to 60 characters).");
        // Upper-cased before the check, so "suv" is matched against the codes ordinally as "SUV".
        var body = string.IsNullOrWhiteSpace(req.BodyType) ? null : req.BodyType.Trim().ToUpperInvariant();
        if (body is not null && !ChecklistCodes.BodyTypes.Contains(body, StringComparer.Ordinal))
            return GarageErrors.Validation("BODY_TYPE_INVALID",
                $"bodyType must be one of {string.Join(", ", ChecklistCodes.BodyTypes)}.");
        var maxYear = DateTime.UtcNow.Year + 1; // the new model year is shipping
        // Each year is checked alone, then the pair only when both are given; a band with one open
        // end is allowed. With the year at 2025, 2026 is the latest accepted.
        if (req.YearFrom is { } yf && (yf < 1950 || yf > maxYear)
                || req.YearTo is { } yt && (yt < 1950 || yt > maxYear)
                || (req.YearFrom, req.YearTo) is (int vf, int vt) && vt < vf)
            return GarageErrors.Validation("YEARS_INVALID",
                $"The years must be between 1950 and {maxYear}, the last not before the first.");

        var user = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The make is added inside the transaction, so a model insert that fails rolls the new
        // make back with it.
        var makeId = await EnsureMakeAsync(conn, tx, make, null, user, ct);

        // One statement, no pre-probe: DO NOTHING keeps the existing row
        // whole — year band and sort position as the catalogue has them
        // — and the unique index decides the race between two garages
        // adding at once.
        await conn.ExecuteAsync("""
            INSERT INTO garage_vehicle_model (make_id, name, name_ar, body_type, year_from, year_to, sort_order, is_custom, updated_by)
            VALUES (@MakeId, @Name, @NameAr, @Body, @YearFrom::smallint, @YearTo::smallint, 1000, true, @UserId)
            ON CONFLICT (make_id, name_key) DO NOTHING
            """, new { MakeId = makeId, Name = model, NameAr = Clean(req.NameAr), Body = body, YearFrom = req.YearFrom, YearTo = req.YearTo, UserId = user }, tx, cancellationToken: ct);
        await tx.CommitAsync(ct);

        // The same contract as the make's: hand back the list row itself.
        var list = await ReadAsync(conn, ct);
        // Read after the commit on the same connection, so the list already holds the new model;
        // a make that was switched off is read from the full list, as for the make.
        return Results.Ok(list.SingleOrDefault(m => m.Id == makeId) ?? (await ReadAsync(conn, ct, MasterActive.All)).Single(m => m.Id == makeId));
    }

    /// <summary>
    /// Puts a vehicle's make and model into the catalogue, marked custom
    /// when they are new. Database errors are swallowed.
    /// </summary>
    public static async Task EnsureAsync(
        NpgsqlConnection conn, string? make, string? model, Guid userId, CancellationToken ct)
    {
        make = Clean(make);
        if (make is null) return;
        // Only database errors are caught; a cancellation or connection failure still reaches the
        // caller.
        try
        {
            // No transaction here: a make added before a failing model insert stays in the
            // catalogue.
            var makeId = await EnsureMakeAsync(conn, null, make, null, userId, ct);
            var name = Clean(model);
            if (name is not null)
            {
                // DO NOTHING keeps a model already catalogued whole — its
                // year band among them, which no rule may move from here.
                await conn.ExecuteAsync("""
                    INSERT INTO garage_vehicle_model (make_id, name, sort_order, is_custom, updated_by)
                    VALUES (@MakeId, @Name, 1000, true, @UserId)
                    ON CONFLICT (make_id, name_key) DO NOTHING
                    """, new { MakeId = makeId, Name = name, UserId = userId }, cancellationToken: ct);
            }
        }
        catch (PostgresException)
        {
            // Catalogue bookkeeping only — never fail the card for it.
        }
    }

    private static async Task<Guid> EnsureMakeAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, string name, string? nameAr,
        Guid userId, CancellationToken ct)
    {
        // Sort order 1000 places custom makes after the catalogued ones, which the read orders by
        // sort_order then name.
        await conn.ExecuteAsync("""
            INSERT INTO garage_vehicle_make (name, name_ar, sort_order, is_custom, updated_by)
            VALUES (@Name, @NameAr, 1000, true, @UserId)
            ON CONFLICT (name_key) DO NOTHING
            """, new { Name = name, NameAr = nameAr, UserId = userId }, tx, cancellationToken: ct);
        // Looked up again by name key rather than taken from RETURNING, because DO NOTHING returns
        // no row when the make already exists; the key matches the index, so "  Toyota " and
        // "toyota" find the same row.
        return await conn.ExecuteScalarAsync<Guid>(
            "SELECT id FROM garage_vehicle_make WHERE name_key = lower(btrim(@Name))",
            new { Name = name }, tx, cancellationToken: ct);
    }

    /// <summary>The trimmed value if it is non-empty and at most 60
    /// characters, else null.</summary>
    private static string? Clean(string? s)
    {
        var t = (s ?? "").Trim();
        // Longer than 60 counts as missing, so an over-long name is reported as required rather
        // than cut short.
        return t.Length is 0 or > 60 ? null : t;
    }

    private sealed class MakeRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? Country { get; set; }
        public bool IsCustom { get; set; }
        /// <summary>
        /// Defaults to true so a row read without the column reads as active.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    private sealed class ModelRow
    {
        public Guid Id { get; set; }
        public Guid MakeId { get; set; }
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? BodyType { get; set; }
        public int? YearFrom { get; set; }
        public int? YearTo { get; set; }
        public bool IsCustom { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
