/*
 * Serves the next-service suggestion endpoint. It checks the caller's access, the date and the
 * odometer, then cleans the item codes. It reads each matching item's service interval from its
 * extra JSON and passes the intervals to GarageNextService.Suggest. The resulting date is written
 * back as yyyy-MM-dd.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The job card's "suggested next service" — POST /garage/next-service/suggest. The due
/// date/odometer from the chosen services' intervals, measured from the given date and
/// odometer reading.
/// </summary>
public static class GarageNextServiceApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapPost("/garage/next-service/suggest", SuggestAsync);
    }

    public static async Task<IResult> SuggestAsync(
        GarageNextServiceSuggestRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } err) return err;

        if (!DateOnly.TryParseExact((req?.Date ?? "").Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return GarageErrors.Validation("DATE_INVALID", "date must be a date written yyyy-MM-dd.");

        // Blank codes are dropped and the rest are trimmed, deduplicated by exact case and capped
        // at 200; for example [" A", "A", "", "a"] becomes ["A", "a"].
        var codes = (req?.ItemCodes ?? new List<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.Ordinal)
            .Take(200)
            .ToArray();
        // The odometer is optional, but a supplied value outside 0..9,999,999 is rejected even
        // when no codes were picked, since this check runs before the empty shortcut.
        if (req?.OdometerKm is { } odo && (odo < 0 || odo > 9_999_999))
            return GarageErrors.Validation("ODOMETER_INVALID", "odometerKm must be between 0 and 9,999,999.");
        // No picks -> nothing due; skip the read entirely.
        if (codes.Length == 0) return Results.Ok(new GarageNextServiceSuggestionDto(null, null, new List<string>()));

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // An interval is read only where the JSON value is a number, so strings or missing keys
        // come back null; numeric::int rounds, so 5000.6 becomes 5001. Unknown or deleted codes
        // yield no row.
        var rows = await conn.QueryAsync<ItemRow>(new CommandDefinition(
            """
            SELECT i.name AS Name,
                   CASE WHEN jsonb_typeof(i.extra->'garage'->'nextServiceKm') = 'number' THEN (i.extra->'garage'->>'nextServiceKm')::numeric::int END AS Km,
                   CASE WHEN jsonb_typeof(i.extra->'garage'->'nextServiceMonths') = 'number' THEN (i.extra->'garage'->>'nextServiceMonths')::numeric::int END AS Months
            FROM item i
            WHERE i.company_id = @CompanyId AND i.code = ANY(@Codes) AND NOT i.is_deleted
            """,
            new { CompanyId = companyId, Codes = codes }, cancellationToken: ct));
        // req cannot be null here, because a null request gives an empty date that already failed
        // the parse.
        var s = GarageNextService.Suggest(date, req!.OdometerKm,
            rows.Select(r => new GarageNextService.Interval(r.Name, r.Months, r.Km)));
        return Results.Ok(new GarageNextServiceSuggestionDto(
            s.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), s.Km, s.Services.ToList()));
    }

    /// <summary>
    /// Dapper fills this record from the query's Name, Km and Months column aliases.
    /// </summary>
    private sealed record ItemRow(string Name, int? Km, int? Months);
}
