/*
 * Keeps each company's module switches as one JSON value in the app_setting table, serves them
 * through GET and PUT endpoints, and supplies an endpoint filter that stops requests with 409 when
 * a module is off. Every read goes through LoadAsync into Parse, which falls back to the defaults,
 * with ServiceContracts on, when the row is missing, blank or holds unreadable JSON. Saving
 * upserts the row, clears any soft delete, and returns the stored value parsed again.
 */
using System.Data.Common;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;

namespace Talroria.Edge.Api;

public static class ModulesApi
{
    public const string SettingKey = "modules.enabled";
    public const string ServiceContracts = "serviceContracts";

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, so the stored value
    /// looks like {"serviceContracts":true}.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void MapTalroriaModules(this IEndpointRouteBuilder api)
    {
        api.MapGet("settings/modules", GetAsync);
        api.MapPut("settings/modules", SaveAsync);
    }

    public static ModuleSettings Parse(string? json)
    {
        // With no saved row a module counts as on; for example, null gives ServiceContracts =
        // true.
        if (string.IsNullOrWhiteSpace(json)) return new ModuleSettings();
        try { return JsonSerializer.Deserialize<ModuleSettings>(json, Json) ?? new ModuleSettings(); }
        catch (JsonException) { return new ModuleSettings(); }
    }

    public static async Task<ModuleSettings> LoadAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct, NpgsqlTransaction? tx = null)
    {
        // Soft-deleted rows are skipped, so they read as defaults; the optional transaction lets a
        // caller read inside its own work.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @C AND key = @K AND NOT is_deleted",
            new { C = companyId, K = SettingKey }, tx, cancellationToken: ct));
        return Parse(json);
    }

    public static async Task<bool> IsOnAsync(NpgsqlConnection conn, Guid companyId, string module, CancellationToken ct)
    {
        var settings = await LoadAsync(conn, companyId, ct);
        // Any module name not listed here is treated as off.
        return module switch
        {
            ServiceContracts => settings.ServiceContracts,
            _ => false
        };
    }

    /// <summary>
    /// A minimal API endpoint filter: require the named module to be switched on for this
    /// company, or return 409 MODULE_OFF.
    /// </summary>
    internal static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> RequireOn(string module, string name)
        => async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            var scope = http.RequestServices.GetRequiredService<RequestScope>();
            var db = http.RequestServices.GetRequiredService<NpgsqlDataSource>();
            var companyId = await scope.CompanyIdAsync(http.RequestAborted);
            // The connection is disposed before next runs, so the handler does not hold it open.
            await using (var conn = await db.OpenConnectionAsync(http.RequestAborted))
            {
                if (!await IsOnAsync(conn, companyId, module, http.RequestAborted))
                    return ApiErrors.Conflict("MODULE_OFF", $"{name} is switched off for this company. An administrator can switch it on in Settings > Modules.");
            }
            return await next(ctx);
        };

    /// <summary>The active company's module switches.</summary>
    public static async Task<IResult> GetAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await LoadAsync(conn, companyId, ct));
    }

    public static async Task<IResult> SaveAsync(ModuleSettings? req, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (req is null) return ApiErrors.Validation("Send the module switches.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // ON CONFLICT needs a unique constraint on (company_id, key); a soft-deleted row is
        // revived rather than duplicated.
        var saved = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@C, @K, @V::jsonb, @U)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false
            RETURNING value::text
            """,
            new { C = companyId, K = SettingKey, V = JsonSerializer.Serialize(req, Json), U = userId }, cancellationToken: ct));
        // The response reflects what the database stored, not the raw request object.
        return Results.Ok(Parse(saved));
    }

    public sealed record ModuleSettings(bool ServiceContracts = true);
}
