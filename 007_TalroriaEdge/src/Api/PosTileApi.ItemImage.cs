/*
 * Returns one item's stored image through a GET route, after a feature check on POS tiles, limited
 * to the caller's company and to items not marked deleted. A missing item yields a not-found
 * error, while a present item always answers OK with a possibly null image.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// POS tile-grid support endpoints: one item's image, fetched on demand
/// rather than bundled into the full snapshot.
/// </summary>
public static class PosTileApi
{
    public static void MapTalroriaPosTiles(this IEndpointRouteBuilder api)
    {
        // The guid constraint keeps non-GUID ids from matching this route.
        api.MapGet("pos/items/{id:guid}/image", ImageAsync);
    }

    /// <summary>NULL when the item's never been photographed.</summary>
    public static async Task<IResult> ImageAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.PosTiles) is { } gate)
            return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await conn.QuerySingleOrDefaultAsync<ImageRow>(new CommandDefinition(
            """
            SELECT image AS Image
            FROM item
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        // A null row means no live item in this company; an item without a photo still returns a
        // row.
        if (row is null)
            return ApiErrors.NotFound($"Item {id} not found.");
        var image = row.Image;
        // Zero-length images are reported as null, the same as a NULL column.
        return Results.Ok(new PosItemImageDto(image is { Length: > 0 } ? image : null));
    }

    private sealed class ImageRow
    {
        public byte[]? Image { get; init; }
    }
}
