using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using NpgsqlTypes;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// A vehicle's file: its whole history, read in one go under the
/// garage's report context.
/// </summary>
public static class GarageVehicleFileApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/vehicles/{id:guid}/file", FileAsync);
    }

    public static async Task<IResult> FileAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        return await FileCoreAsync(id, ent, db, scope, null, ct);
    }

    /// <summary>The file read behind the report context, with the
    /// caller's report options when it has any.</summary>
    internal static async Task<IResult> FileCoreAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } block) return block;
        // The report context is opened with no date range; it carries the branch and visibility
        // rules the file is read under.
        var (opened, miss) = await GarageReportsApi.OpenAsync("P", null, null, default, db, scope, options, ct);
        // When the context cannot be opened, miss holds the response to hand back.
        if (opened is null) return miss!;
        await using var ctx = opened;

        // The flags decide what the file shows: prices, cost, insurance and contacts are each
        // governed by the caller's rights, and branch rows are limited to the allowed branches
        // unless all are open.
        var file = await GarageVehicleFile.LoadAsync(ctx.Conn, ctx.Tx,
            ctx.CompanyId, id, ctx.Scope, ctx.AllBranches, ctx.AllowedBranchIds,
            ctx.CanSeePrices, ctx.CanSeeCost, ctx.CanSeeInsurance,
            GarageAccess.CanSeeContacts(ctx.User), ct);
        // A vehicle outside the caller's company or branches reads as not found, the same as one
        // that does not exist.
        if (file is null)
            return ApiErrors.NotFound($"Vehicle {id} not found.");

        // Committed although nothing is written, so the transaction ends cleanly before the
        // context is disposed.
        await ctx.Tx.CommitAsync(ct); // read-only
        return Results.Ok(file);
    }
}
