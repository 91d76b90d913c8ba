/*
 * Returns one POS item's image for the caller's company. The POS feature check runs first, then
 * the company is resolved, then one query reads the image column. A missing row gives 404, and a
 * null or empty image gives a null image.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// POS tile artwork: the item image is a <c>bytea</c>, fetched by a separate request for each tile
/// instead of travelling with the item list. The bytes go back in a JSON body; an item without an
/// image gives a null image.
/// </summary>
public static class PosTileApi
{
    public static void MapTalroriaPosTiles(this IEndpointRouteBuilder api)
    {
        api.MapGet("pos/items/{id:guid}/image", ImageAsync);
    }

    public static async Task<IResult> ImageAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // A non-null gate result goes back unchanged, before the company lookup or any database
        // work.
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var row = await conn.QuerySingleOrDefaultAsync<ImageRow>(new CommandDefinition("""
            SELECT image AS Image
            FROM item
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        // Deleted items and items of another company fall here too, so they look the same as an
        // unknown id.
        if (row is null) return ApiErrors.NotFound($"Item {id} not found.");

        var b = row.Image;
        // Null and zero-length images both become null, so callers test only for null.
        return Results.Ok(new PosItemImageDto(b != null && b.Length > 0 ? b : null));
    }

    private sealed class ImageRow { public byte[] Image { get; init; } = default!; }
}
