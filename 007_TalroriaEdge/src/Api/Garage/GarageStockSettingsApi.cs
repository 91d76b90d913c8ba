/*
 * Reads and updates one company's stock rule, stored as a JSON object under the key garage.stock.
 * GET loads the rule through GarageStockGuard and returns it as a DTO. PUT first checks the
 * caller's role and the mode, then upserts only the fields it was given, and finally re-reads the
 * rule. Both GET and PUT answer through ReadAsync, so they return the same shape.
 */
using System.Collections.Generic;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Results = Microsoft.AspNetCore.Http.Results;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The company's stock rule (`app_setting`, key `garage.stock`): what to do when a job line would
/// take stock below zero, and whether booked-but-unfinished jobs reserve stock. GET and PUT are both
/// open to the Garage roles (GarageAccess.Gate). PUT merges only the supplied fields over the stored rule.
/// </summary>
public static class GarageStockSettingsApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/stock-settings", GetAsync);
        api.MapPut("/garage/stock-settings", PutAsync);
    }

    /// <summary>
    /// The reply comes from GarageStockGuard.LoadAsync, not from the request, so a PUT returns the
    /// rule as actually stored and interpreted, including AllowBelowZero.
    /// </summary>
    private static async Task<GarageStockSettingsDto> ReadAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var s = await GarageStockGuard.LoadAsync(conn, null, companyId, ct);
        return new GarageStockSettingsDto(s.Mode, s.CountReserved, s.AllowBelowZero);
    }

    public static async Task<IResult> GetAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await ReadAsync(conn, companyId, ct));
    }

    public static async Task<IResult> PutAsync(
        GarageStockSettingsDto req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        // Mode is validated only when it is present. An unrecognised mode rejects the whole PUT
        // before any write, so a bad mode never lands half-applied alongside a valid
        // countReserved.
        if (req.Mode is not null && GarageStockGuard.NormalizeMode(req.Mode) is null)
            return GarageErrors.Validation("MODE_INVALID", "Choose Allow it, Allow it but warn, or Block it.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        // merge only the supplied fields over the stored rule - a no-body PUT changes nothing
        var mode = GarageStockGuard.NormalizeMode(req.Mode) ??
                   (req.AllowBelowZero is { } legacy ? (legacy ? "ALLOW" : "BLOCK") : null);
        // Only keys that were supplied go into the patch. For example, a body {countReserved:true}
        // with no Mode or AllowBelowZero becomes {"countReserved":true}, and the stored mode is
        // left alone.
        var patch = new Dictionary<string, object?>();
        if (mode is not null) patch["mode"] = mode;
        if (req.CountReserved is { } reserved) patch["countReserved"] = reserved;

        await using var conn = await db.OpenConnectionAsync(ct);
        // An empty patch skips the write entirely. Otherwise jsonb || overwrites only the patch's
        // top-level keys, and COALESCE covers a NULL stored value. Clearing is_deleted revives a
        // soft-deleted row rather than inserting a second one.
        if (patch.Count > 0)
            await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO app_setting (company_id, key, value, updated_by)
VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
ON CONFLICT (company_id, key) DO UPDATE
SET value = COALESCE(app_setting.value, '{}'::jsonb) || EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by",
                new { CompanyId = companyId, Key = "garage.stock", UserId = userId,
                      Value = JsonSerializer.Serialize(patch) }, cancellationToken: ct));
        return Results.Ok(await ReadAsync(conn, companyId, ct));
    }
}
