using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The garage's module switches (RCM, serials, manufacturing…).
///
/// The set lives at app_setting (garage.modules) as a flat bag of booleans that only remembers
/// what somebody asked to change: a module that was never switched holds its default, and a
/// defaults change reaches every garage until an explicit switch pins its own value.
///
/// PUT names only the modules it switches and the response is the whole set after the change.
/// </summary>
public static class GarageModulesApi
{
    // The single ledger for the set's shape — defaults, the setting key and the route sit here.
    public const string SettingKey = "garage.modules";

    // The module set the shipping product has, and each module's value until the owner switches
    // it.
    public static readonly IReadOnlyDictionary<string, bool> Defaults =
        new Dictionary<string, bool>
        {
            ["rcm"] = false,
            ["serials"] = false,
            ["manufacturing"] = false,
            // A retail counter riding the invoicing floor (sale invoices that deduct stock); off by
            // default so the garage's existing behaviour never changes underneath it.
            ["fieldSales"] = false,
            // A sales counter: daily takings + till board, over the same invoice floor. Off by default.
            ["pos"] = false,
            // Asset lifecycle (acquisition, depreciation, disposal, groups, transfers, report): off
            // by default so the garage behaves as before until it's switched on.
            ["fixedAssets"] = false,
            // Employee leave + attendance: on by default.
            ["payroll"] = true,
            // Cost centres — tagging for reports; off by default.
            ["costCentres"] = false,
            // Region + branch partitions: off by default.
            ["branches"] = false,
            // Standalone custom-report designer: off by default, so the designer stays hidden
            // until the garage opts in.
            ["designers"] = false,
            // Structured item attributes and item variants: off by default.
            ["analysis"] = false,
            ["variants"] = false,
        };

    /// <summary>
    /// Both routes share one path, so GET and PUT always address the same per-company setting row.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/modules", GetAsync);
        api.MapPut("/garage/modules", PutAsync);
    }

    /// <summary>
    /// The effective set: every known module at its stored value where one was set earlier,
    /// else its default. A stored boolean wins over the default; unknown keys in the stored
    /// JSON are ignored (a module removed from the product leaves a harmless leftover key).
    /// </summary>
    public static async Task<Dictionary<string, bool>> LoadAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = SettingKey }, cancellationToken: ct));
        // Start from a fresh copy of the defaults so the shared read-only table is never written,
        // and a module added to the product shows up even for garages whose stored JSON predates
        // it.
        var modules = Defaults.ToDictionary(kv => kv.Key, kv => kv.Value);
        // No row, a soft-deleted row or a blank value all read as "never switched": every module
        // at its default.
        if (string.IsNullOrWhiteSpace(json))
        {
            return modules;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            // A stored array, string or number is not a switch bag; it is treated like no setting
            // at all.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return modules;
            }
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Only known modules holding a real JSON boolean override the default; a leftover
                // key or a value such as "true" or 1 is skipped and that module keeps its default.
                if (modules.ContainsKey(prop.Name)
                    && prop.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    // Example: defaults payroll=true, stored {"payroll": false, "old": true} gives
                    // payroll=false and drops "old".
                    modules[prop.Name] = prop.Value.GetBoolean();
                }
            }
        }
        catch (JsonException)
        {
            // A corrupt setting reads as untouched — the owner's next switch rewrites it.
        }
        // Reached both after a clean merge and after a parse failure, so callers always get the
        // full known set.
        return modules;
    }

    public static async Task<IResult> GetAsync(
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var modules = await LoadAsync(conn, companyId, ct);
        return Results.Ok(new GarageModulesDto(modules));
    }

    public static async Task<IResult> PutAsync(
        GarageModulesDto req, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A missing body or a body without modules is treated as an empty switch list, which only
        // reads back the set.
        var asked = req?.Modules ?? new Dictionary<string, bool>();
        // Any unknown name rejects the whole request before anything is written, so a typo never
        // leaves a partial switch.
        var unknown = asked.Keys.FirstOrDefault(k => !Defaults.ContainsKey(k));
        if (unknown is not null)
        {
            return GarageErrors.Validation("MODULE_UNKNOWN",
                $"'{unknown}' is not a module this garage can switch.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // An empty request skips the write, so no row is created and updated_by is not touched
        // just by reading through PUT.
        if (asked.Count > 0)
        {
            // One atomic upsert: the switched modules are merged into the stored set, and
            // `is_deleted = false` revives a previously soft-deleted row too.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO app_setting (company_id, key, value, updated_by)
                VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
                ON CONFLICT (company_id, key) DO UPDATE
                SET value = COALESCE(app_setting.value, '{}'::jsonb) || EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
                """,
                new
                {
                    CompanyId = companyId,
                    Key = SettingKey,
                    Value = JsonSerializer.Serialize(asked),
                    UserId = userId,
                }, cancellationToken: ct));
        }
        // Reload after the write so the response shows the merged stored values over the defaults,
        // not only what was sent.
        var modules = await LoadAsync(conn, companyId, ct);
        return Results.Ok(new GarageModulesDto(modules));
    }
}
