/*
 * Reads and writes a company's default customer terms through a GET and a PUT on one route. Both
 * pass the garage gate and resolve the company from the request scope. The PUT checks ranges,
 * upserts a JSON value under the key garage.customers in app_setting, then answers by reading the
 * terms back the same way GET does.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>The garage's default customer terms - credit limit, credit days and overdue grace days - kept in app_setting
/// as one row per company.</summary>
public static class GarageCustomerTermsApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/customer-terms", GetAsync);
        api.MapPut("/garage/customer-terms", PutAsync);
    }

    public static async Task<IResult> GetAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var t = await GarageRelease.CustomerTermsAsync(conn, null, companyId, ct);
        return Results.Ok(new CustomerTermsDto(t.DefaultCreditLimit, t.DefaultCreditDays, t.OverdueGraceDays));
    }

    public static async Task<IResult> PutAsync(
        CustomerTermsDto req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        // Accepts 0 through 100,000,000 inclusive, so 250000 passes and -1 is rejected.
        if (req.DefaultCreditLimit < 0 || req.DefaultCreditLimit > 100_000_000m)
            return GarageErrors.Validation("VALIDATION", "The default credit limit must be 0 or more.");
        if (req.DefaultCreditDays is < 0 or > 365)
            return GarageErrors.Validation("VALIDATION", "The default credit days must be between 0 and 365.");
        if (req.OverdueGraceDays is < 0 or > 90)
            return GarageErrors.Validation("VALIDATION", "The grace days must be between 0 and 90.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The anonymous object fixes the three camelCase keys written into the jsonb value.
        var value = System.Text.Json.JsonSerializer.Serialize(
            new { defaultCreditLimit = req.DefaultCreditLimit, defaultCreditDays = req.DefaultCreditDays,
                  overdueGraceDays = req.OverdueGraceDays });
        // On conflict, jsonb || overwrites matching keys and keeps any other stored keys; COALESCE
        // stops a NULL stored value from turning the merge into NULL. A soft-deleted row is
        // revived by resetting is_deleted.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = COALESCE(app_setting.value, '{}'::jsonb) || EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
            """,
            new { CompanyId = companyId, Key = "garage.customers", Value = value, UserId = userId },
            cancellationToken: ct));
        // The reply is read back from storage on the same connection, not echoed from the request.
        var t = await GarageRelease.CustomerTermsAsync(conn, null, companyId, ct);
        return Results.Ok(new CustomerTermsDto(t.DefaultCreditLimit, t.DefaultCreditDays, t.OverdueGraceDays));
    }
}
