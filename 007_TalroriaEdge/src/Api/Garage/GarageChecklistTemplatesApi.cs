/*
 * Exposes the garage checklist template endpoints: listing, reading, creating, editing,
 * activating, duplicating and browsing versions of templates, plus the vehicle body-type list.
 * Each handler first runs GarageAccess.Gate and returns its result unchanged when it is non-null.
 * Reads take the company id from RequestScope and call GarageChecklistReader. Writes run inside
 * GuardedAsync, build a ChecklistCaller with WhoAsync, change data through GarageChecklistStore,
 * then re-read the template on the same connection so the response shows the saved state. Every
 * opened connection is disposed when its handler returns or throws.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

using Npgsql;

using Talroria.Contracts;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Garage checklist template administration. Every endpoint, reads
/// and writes alike, is garage-gated; Api.cs registers the route.
/// </summary>
public static class GarageChecklistTemplatesApi
{
    /// <summary>
    /// Defaults and upper bound handed to GarageAccess.Paging; what happens to a larger size is
    /// decided there, and any rejection comes back as its third value.
    /// </summary>
    private const int DefaultPageSize = 50;
    private const int MaxPageSize = 200;

    /// <summary>
    /// The {id:guid} and {versionNo:int} route constraints keep malformed ids from matching, so
    /// those handlers only ever receive a parsed Guid or int.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/checklist-templates", ListAsync);
        api.MapGet("/garage/checklist-templates/{id:guid}", GetAsync);
        api.MapPost("/garage/checklist-templates", CreateAsync);
        api.MapPut("/garage/checklist-templates/{id:guid}", UpdateAsync);
        api.MapPut("/garage/checklist-templates/{id:guid}/active", SetActiveAsync);
        api.MapPost("/garage/checklist-templates/{id:guid}/duplicate", DuplicateAsync);
        api.MapGet("/garage/checklist-templates/{id:guid}/versions", VersionsAsync);
        api.MapGet("/garage/checklist-templates/{id:guid}/versions/{versionNo:int}", VersionAsync);
        // The fixed body-type list rides here (garage-gated).
        api.MapGet("/garage/vehicle-body-types", BodyTypesAsync);
    }

    /// <summary>
    /// The three scope lookups are awaited one after another and bundled into a ChecklistCaller for
    /// the store methods.
    /// </summary>
    private static async Task<ChecklistCaller> WhoAsync(RequestScope scope, CancellationToken ct)
    {
        return new ChecklistCaller(
            await scope.CompanyIdAsync(ct),
            await scope.UserIdAsync(ct),
            await scope.UserAsync(ct));
    }

    /// <summary>
    /// Exceptions other than ChecklistException and a Postgres deadlock propagate unchanged. The
    /// access gate runs before this wrapper, so a gate refusal never passes through it.
    /// </summary>
    internal static async Task<IResult> GuardedAsync(System.Func<Task<IResult>> body)
    {
        try
        {
            return await body();
        }
        catch (ChecklistException caught)
        {
            // The exception supplies its own HTTP result, so the status and error code are chosen
            // where it is thrown.
            return caught.ToResult();
        }
        catch (PostgresException conflict) when (conflict.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            // Only the deadlock SQLSTATE is turned into a 409 CONCURRENT_UPDATE; the when filter
            // lets every other PostgresException escape this handler.
            return ApiErrors.Conflict(
                "CONCURRENT_UPDATE", "This is being updated by someone else. Try again in a moment.");
        }
    }

    public static async Task<IResult> ListAsync(
        string? type,
        string? active,
        string? q,
        int? page,
        int? size,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gated = GarageAccess.Gate(ent);
        if (gated is not null) return gated;
        // The page number and size used below come from Paging, not from the raw query values.
        var (pageNo, pageSize, bad) = GarageAccess.Paging(page, size, DefaultPageSize, MaxPageSize);
        if (bad is not null) return bad;

        // A null filter means no type restriction.
        string typeFilter = null;
        if (!string.IsNullOrWhiteSpace(type))
        {
            // Input is trimmed and upper-cased before the ordinal comparison, so " qc " becomes
            // "QC" and matches.
            typeFilter = type.Trim().ToUpperInvariant();
            if (!ChecklistCodes.ChecklistTypes.Contains(typeFilter, System.StringComparer.Ordinal))
                return GarageErrors.Validation(
                    "TEMPLATE_TYPE_INVALID", "type must be PRE_WORK, QC or DELIVERY.");
        }

        // active: true | false | all; default true.
        bool? activeFilter = active?.Trim().ToLowerInvariant() switch
        {
            "" or "true" or "active" => true,
            "false" or "inactive" => false,
            "all" => null,
            _ => true
        };

        // By this point activeFilter is true for an absent or blank value, "true", "active" or any
        // unrecognised word, false for "false" or "inactive", and null (no filter) only for "all".
        var companyId = await scope.CompanyIdAsync(ct);
        var conn = await db.OpenConnectionAsync(ct);
        await using (conn)
        {
            // The search text q is passed on untrimmed; the reader decides how it is matched.
            var result = await GarageChecklistReader.ListTemplatesAsync(
                conn, companyId, typeFilter, activeFilter, q, pageNo, pageSize, ct);
            return Results.Ok(result);
        }
    }

    public static async Task<IResult> GetAsync(
        Guid id,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gated = GarageAccess.Gate(ent);
        if (gated is not null) return gated;

        var companyId = await scope.CompanyIdAsync(ct);
        var conn = await db.OpenConnectionAsync(ct);
        await using (conn)
        {
            // Passing null where VersionAsync passes a version number reads the template without
            // choosing a particular version, and includeItems is false, so this response carries
            // no items.
            var dto = await GarageChecklistReader.GetTemplateAsync(
                conn, null, companyId, id, null, includeItems: false, ct);
            // A null result, including a template owned by another company, becomes a 404.
            return dto is null
                ? ApiErrors.NotFound($"Checklist template {id} not found.")
                : Results.Ok(dto);
        }
    }

    public static async Task<IResult> CreateAsync(
        CreateChecklistTemplateRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gated = GarageAccess.Gate(ent);
        if (gated is not null) return gated;

        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            var conn = await db.OpenConnectionAsync(ct);
            await using (conn)
            {
                // The new id is read back with includeItems true, so the 201 body shows the
                // template together with its items.
                var id = await GarageChecklistStore.CreateTemplateAsync(conn, who, req, ct);
                var dto = await GarageChecklistReader.GetTemplateAsync(
                    conn, null, who.CompanyId, id, null, includeItems: true, ct);
                // The Location path is written out in full and must stay in step with the prefix
                // of the group these routes are mapped on.
                return Results.Created($"/api/v1/garage/checklist-templates/{id}", dto);
            }
        });
    }

    public static async Task<IResult> UpdateAsync(
        Guid id,
        UpdateChecklistTemplateRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gated = GarageAccess.Gate(ent);
        if (gated is not null) return gated;

        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            var conn = await db.OpenConnectionAsync(ct);
            await using (conn)
            {
                // The store's boolean return decides whether the response includes items.
                var withItems = await GarageChecklistStore.SaveTemplateAsync(conn, who, id, req, ct);
                var dto = await GarageChecklistReader.GetTemplateAsync(
                    conn, null, who.CompanyId, id, null, includeItems: withItems, ct);
                return Results.Ok(dto);
            }
        });
    }

    public static async Task<IResult> SetActiveAsync(
        Guid id,
        SetChecklistTemplateActiveRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gated = GarageAccess.Gate(ent);
        if (gated is not null) return gated;

        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            var conn = await db.OpenConnectionAsync(ct);
            await using (conn)
            {
                // This call returns nothing; the template is read back afterwards without items so
                // the new active state can be returned.
                await GarageChecklistStore.SetActiveAsync(conn, who, id, req, ct);
                var dto = await GarageChecklistReader.GetTemplateAsync(
                    conn, null, who.CompanyId, id, null, includeItems: false, ct);
                return Results.Ok(dto);
            }
        });
    }

    public static async Task<IResult> DuplicateAsync(
        Guid id,
        DuplicateChecklistTemplateRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gated = GarageAccess.Gate(ent);
        if (gated is not null) return gated;

        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            var conn = await db.OpenConnectionAsync(ct);
            await using (conn)
            {
                // The response and Location describe the new copy (newId), not the source template
                // named in the route.
                var newId = await GarageChecklistStore.DuplicateTemplateAsync(conn, who, id, req, ct);
                var dto = await GarageChecklistReader.GetTemplateAsync(
                    conn, null, who.CompanyId, newId, null, includeItems: true, ct);
                return Results.Created($"/api/v1/garage/checklist-templates/{newId}", dto);
            }
        });
    }

    public static async Task<IResult> VersionsAsync(
        Guid id,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gated = GarageAccess.Gate(ent);
        if (gated is not null) return gated;

        var companyId = await scope.CompanyIdAsync(ct);
        var conn = await db.OpenConnectionAsync(ct);
        await using (conn)
        {
            // A null list means the template was not found, which is different from an empty list
            // of versions.
            var list = await GarageChecklistReader.ListVersionsAsync(conn, companyId, id, ct);
            return list is null
                ? ApiErrors.NotFound($"Checklist template {id} not found.")
                : Results.Ok(list);
        }
    }

    public static async Task<IResult> VersionAsync(
        Guid id,
        int versionNo,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gated = GarageAccess.Gate(ent);
        if (gated is not null) return gated;

        var companyId = await scope.CompanyIdAsync(ct);
        var conn = await db.OpenConnectionAsync(ct);
        await using (conn)
        {
            // The route's version number selects that saved version; a missing version or template
            // gives a 404 naming both.
            var dto = await GarageChecklistReader.GetTemplateAsync(
                conn, null, companyId, id, versionNo, includeItems: false, ct);
            return dto is null
                ? ApiErrors.NotFound($"Version {versionNo} of checklist template {id} was not found.")
                : Results.Ok(dto);
        }
    }

    // The fixed body-type list. Read-only constant; garage-gated
    // like every other endpoint in this file.
    public static Task<IResult> BodyTypesAsync(IEntitlements ent)
    {
        // Nothing here awaits, so results are wrapped with Task.FromResult to match the
        // Task-returning handler shape.
        var gated = GarageAccess.Gate(ent);
        if (gated is not null) return Task.FromResult(gated);

        // Each code is wrapped in a VehicleBodyTypeDto, and ToList materialises the list before it
        // is serialised.
        var list = ChecklistCodes.BodyTypes
            .Select(c => new VehicleBodyTypeDto(c))
            .ToList();
        return Task.FromResult(Results.Ok(list));
    }
}
