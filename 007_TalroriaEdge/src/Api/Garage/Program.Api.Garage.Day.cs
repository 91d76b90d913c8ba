/*
 * Serves GET and PUT for a company's garage day-close settings on one route. Both handlers check
 * the garage entitlement gate, resolve the company from the request scope and open a connection.
 * Both then build their response through LoadAsync, which reads the effective settings via
 * GarageDayCloseApi.SettingsAsync and looks up the offset account's name. PUT validates only the
 * fields it is given and merges them into the "garage.dayClose" app setting as JSON. It then
 * reloads, so the response shows what was stored rather than echoing the request.
 */
using System.Net.Mail;
using System.Net.Http.Headers;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>Garage day-close settings endpoints (GET/PUT): the cash tolerance, whether the
/// variance is posted, and the day-close offset account.</summary>
public static class GarageDayCloseSettingsApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/day-close-settings", GetAsync);

        api.MapPut("/garage/day-close-settings", PutAsync);
    }

    /// <summary>Current day-close settings together with the name of the offset account.</summary>
    private static async Task<GarageDayCloseSettingsDto> LoadAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var cfg = await GarageDayCloseApi.SettingsAsync(conn, null, companyId, ct);
        // The name lookup skips deleted accounts, so if the stored code matches none of them the
        // label comes back null while the code is still returned.
        var accountLabel = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT name FROM account WHERE company_id = @C AND code = @Code AND NOT is_deleted",
            new { C = companyId, Code = cfg.AccountCode }, cancellationToken: ct));
        return new GarageDayCloseSettingsDto(cfg.Tolerance, cfg.PostVariance, cfg.AccountCode, accountLabel, cfg.Currency, cfg.Decimals);
    }

    public static async Task<IResult> GetAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null gate result is returned as-is, so a caller without the entitlement never
        // opens a database connection.
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await LoadAsync(conn, companyId, ct));
    }

    public static async Task<IResult> PutAsync(GarageDayCloseSettingsRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Only keys present in the request go into the patch, and fields left out keep their
        // stored values. For example, a body holding only postVariance false yields
        // {"postVariance":false}.
        var patch = new Dictionary<string, object?>();
        if (req?.Tolerance is { } tolerance)
        {
            // The bounds are inclusive, so 0 and 1,000,000 pass while -0.01 fails. The check
            // returns before any write, so an invalid tolerance also discards the other fields in
            // the same request.
            if (tolerance < 0m || tolerance > 1000000m)
                return GarageErrors.Validation("TOLERANCE_INVALID", "The tolerance must be 0 or more (and at most 1,000,000).");
            patch["tolerance"] = tolerance;
        }
        if (req?.PostVariance is { } post) patch["postVariance"] = post;
        // The day-close offset account must be an active, non-group expense (or other-
        // income) account — validated here rather than trusting the client's dropdown.
        if (!string.IsNullOrWhiteSpace(req?.AccountCode))
        {
            // The trimmed code is both checked and stored, so " 6100 " is saved as "6100"; a code
            // that is blank or only whitespace is ignored.
            var code = req.AccountCode.Trim();
            var ok = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM account WHERE company_id = @C AND code = @Code AND NOT is_deleted AND NOT is_group AND is_active AND root IN ('EXPENSE', 'INCOME'))",
                new { C = companyId, Code = code }, cancellationToken: ct));
            if (!ok) return GarageErrors.Validation("ACCOUNT_INVALID", $"{code} is not an active expense or income account.");
            patch["accountCode"] = code;
        }
        // An empty or null body writes nothing and just returns the current settings. When a write
        // does happen, the upsert also clears is_deleted, which revives a soft-deleted setting
        // row.
        if (patch.Count > 0)
        {
            // Deep-merge the supplied keys onto the existing value server-side (atomic,
            // upsert-safe) rather than reading it down first.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO app_setting (company_id, key, value, updated_by)\r\nVALUES (@CompanyId, @Key, @Value::jsonb, @UserId)\r\nON CONFLICT (company_id, key) DO UPDATE\r\nSET value = COALESCE(app_setting.value, '{}'::jsonb) || EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by",
                new { CompanyId = companyId, Key = "garage.dayClose", UserId = userId, Value = JsonSerializer.Serialize(patch) }, cancellationToken: ct));
        }

        // Reloading after the write returns the settings as stored, including the account label,
        // currency and decimals that the client never sends.
        return Results.Ok(await LoadAsync(conn, companyId, ct));
    }
}
