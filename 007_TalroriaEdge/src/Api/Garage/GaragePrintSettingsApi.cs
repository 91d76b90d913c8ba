/*
 * Serves GET and PUT endpoints that read and update a company's garage print settings. Both check
 * the entitlement gate first and take the company from the request scope. PUT validates the three
 * family patches and the discount settings before opening a connection. It then merges and saves
 * them under a Postgres advisory lock keyed on the company, and returns the merged result.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Edge.Printing;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Per-company PDF document styling for the three garage document families
/// (job card, estimate, invoice) plus the discount display settings.
/// </summary>
public static class GaragePrintSettingsApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/print-settings", GetAsync);
        api.MapPut("/garage/print-settings", PutAsync);
    }

    public static async Task<IResult> GetAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var current = await GaragePrintSettings.ReadAsync(conn, tx: null, companyId, ct);
        return Results.Ok(current);
    }

    public static async Task<IResult> PutAsync(
        SaveGaragePrintSettingsRequest? req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        // A missing body becomes an all-null request, so the validation and merge steps below
        // never dereference a null request.
        req ??= new SaveGaragePrintSettingsRequest(null, null, null, null);

        // All three families are checked before any database work. The first failing family
        // returns its validation error, so a bad request never takes the lock or writes.
        foreach (var (family, patch) in new (string, GaragePrintFamilyPatch?)[]
        {
            ("jobCard", req.JobCard), ("estimate", req.Estimate), ("invoice", req.Invoice),
        })
        {
            var invalid = GaragePrintSettings.Validate(family, patch);
            if (invalid is not null)
                return GarageErrors.Validation(invalid.Value.Code, invalid.Value.Message);
        }
        var invalidDiscount = GaragePrintSettings.ValidateDiscounts(req.Discounts);
        if (invalidDiscount is not null)
            return GarageErrors.Validation(invalidDiscount.Value.Code, invalidDiscount.Value.Message);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var lockKey = new { Key = $"garage-print-settings:{companyId}" };
        // pg_advisory_lock is held by the session, so the lock, the read, the save and the unlock
        // must all use this same connection. hashtext turns the company-scoped key into the
        // integer lock id.
        await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_lock(hashtext(@Key))", lockKey, cancellationToken: ct));
        try
        {
            var current = await GaragePrintSettings.ReadAsync(conn, tx: null, companyId, ct);
            var next = new GaragePrintSettingsDto(
                GaragePrintSettings.Apply("jobCard", current.JobCard, req.JobCard),
                GaragePrintSettings.Apply("estimate", current.Estimate, req.Estimate),
                GaragePrintSettings.Apply("invoice", current.Invoice, req.Invoice),
                GaragePrintSettings.ApplyDiscounts(current.Discounts, req.Discounts));
            // Read and save run under a per-company session lock, so concurrent saves are
            // applied one after another.
            await GaragePrintSettings.SaveAsync(conn, companyId, userId, next, ct);
            return Results.Ok(next);
        }
        finally
        {
            // The unlock uses CancellationToken.None because an already-cancelled request token
            // could stop the unlock from running. The lock would then stay held on the connection.
            await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_unlock(hashtext(@Key))", lockKey, cancellationToken: CancellationToken.None));
        }
    }
}
