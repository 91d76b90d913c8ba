using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using System.Text.Json;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

// v3 - Phase F (audit report §4 P0) - per-tenant stock settings. app_setting is a generic JSONB key-value table
// (key unique per company; update shape per schemas.yaml) - see GarageStockGuard for the keys and the defaults.
public static class GarageStockSettingsApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/stock-settings", GetAsync);
        api.MapPut("/garage/stock-settings", PutAsync);
    }

    // The effective settings (defaults when no row yet), read on whatever connection the caller is already on.
    private static async Task<GarageStockSettingsDto> ReadAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // The null argument is passed where a transaction would go; the read runs outside any
        // transaction.
        var s = await GarageStockGuard.LoadAsync(conn, null, companyId, ct);
        return new GarageStockSettingsDto(s.Mode, s.CountReserved, s.AllowBelowZero);
    }

    public static async Task<IResult> GetAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate != null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await ReadAsync(conn, companyId, ct));
    }

    // Upserts the submitted fields into app_setting and answers with the effective settings. `mode` is one of
    // ALLOW / ALLOW_WARN / BLOCK; the legacy `allowBelowZero` boolean is still accepted (true -> ALLOW, false -> BLOCK)
    // so an older client keeps working.
    public static async Task<IResult> PutAsync(GarageStockSettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate != null) return gate;
        // A mode is rejected only when sent and unrecognised; a missing mode falls through to the
        // legacy flag or is left unchanged.
        if (req.Mode != null && GarageStockGuard.NormalizeMode(req.Mode) == null)
            return GarageErrors.Validation("MODE_INVALID", "Choose Allow it, Allow it but warn, or Block it.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        // Only the fields the caller actually sent are written; the stored row merges with defaults on read.
        string? mode = GarageStockGuard.NormalizeMode(req.Mode) ?? (req.AllowBelowZero is { } legacy ? (legacy ? "ALLOW" : "BLOCK") : null);
        var patch = new Dictionary<string, object?>();
        if (mode != null) patch["mode"] = mode;
        if (req.CountReserved is { } cr) patch["countReserved"] = cr;

        await using var conn = await db.OpenConnectionAsync(ct);
        // An empty body writes nothing and simply answers with the current effective settings.
        if (patch.Count > 0)
        {
            // The JSONB || merge keeps keys already stored and overwrites only the sent ones, so a
            // PUT carrying just countReserved leaves a saved mode as it was. COALESCE covers a
            // stored NULL value, which || would otherwise turn into NULL. is_deleted is cleared so
            // a soft-deleted row comes back to life.
            const string merge = """
INSERT INTO app_setting (company_id, key, value, updated_by)
VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
ON CONFLICT (company_id, key) DO UPDATE
SET value = COALESCE(app_setting.value, '{}'::jsonb) || EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
""";
            await conn.ExecuteAsync(new CommandDefinition(merge,
                new { companyId, key = "garage.stock", userId, value = JsonSerializer.Serialize(patch) }, cancellationToken: ct));
        }

        // The answer is read back on the same connection after the write, so it shows the merged
        // row with defaults filled in, not the request echoed.
        return Results.Ok(await ReadAsync(conn, companyId, ct));
    }
}
