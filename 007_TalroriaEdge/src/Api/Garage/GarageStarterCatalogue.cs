using System.Data;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Api.Garage;

/// Brand-new workshops start empty. This seeds them with a starter workshop
/// catalogue of services and parts, so the quick-add lists have something to
/// show on day one. All three endpoints sit behind the garage gate.
///
/// Items are created through the item module's own create operation. Codes the
/// shop already uses are left alone, so loading is safe to run on an existing
/// workshop.
public static class GarageStarterCatalogue
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/starter-catalogue", PreviewAsync);
        api.MapPost("/garage/starter-catalogue/load", LoadAsync);
        api.MapPost("/garage/starter-catalogue/prices", SavePricesAsync);
    }

    private static IEnumerable<GarageStarterCatalogueData.Item> All =>
        GarageStarterCatalogueData.Items;

    // ── preview ──────────────────────────────────────────────────────────────

    public static async Task<IResult> PreviewAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var present = await PresentCodesAsync(conn, companyId, ct);
        // Counts every live item the shop has, whether or not it came from the catalogue.
        var shopItems = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM item WHERE company_id = @CompanyId AND NOT is_deleted",
            new { CompanyId = companyId }, cancellationToken: ct));

        return Results.Ok(new StarterCataloguePreviewDto(
            All.Count(i => i.Type == "SERVICE"),
            All.Count(i => i.Type != "SERVICE"),
            All.Count(i => present.Contains(i.Code)),
            shopItems,
            GarageStarterCatalogueData.Groups.Select(x => x.Name).ToList()));
    }

    /// <summary>
    /// Codes are compared upper-cased on both sides, so a shop code "brk-01" counts as present for
    /// catalogue code "BRK-01". This query also counts deleted items, so a code the shop deleted is
    /// never recreated.
    /// </summary>
    private static async Task<HashSet<string>> PresentCodesAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT upper(code) FROM item WHERE company_id = @CompanyId AND upper(code) = ANY(@Codes)",
            new { CompanyId = companyId, Codes = All.Select(i => i.Code.ToUpperInvariant()).ToArray() },
            cancellationToken: ct)))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    // ── load ─────────────────────────────────────────────────────────────────

    public static async Task<IResult> LoadAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        // Resolve (or create) each category first. Matching is case-insensitive
        // on code or name.
        var groups = new Dictionary<string, string>(StringComparer.Ordinal);   // catalogue code → real code
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            foreach (var g in GarageStarterCatalogueData.Groups)
            {
                // Inserts only when no category matches by code or name, so running the load twice
                // never duplicates a category. Like the lookup below, this check skips deleted
                // rows.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO item_group (company_id, code, name, name_ar, updated_by)
SELECT @CompanyId, @Code, @Name, @NameAr, @UserId
WHERE NOT EXISTS (SELECT 1 FROM item_group
                  WHERE company_id = @CompanyId AND NOT is_deleted AND (upper(code) = upper(@Code) OR lower(name) = lower(@Name)))",
                    new { CompanyId = companyId, g.Code, g.Name, g.NameAr, UserId = userId }, cancellationToken: ct));
            }

            foreach (var g in GarageStarterCatalogueData.Groups)
            {
                // Runs after all inserts, so a category the shop already had under another code or
                // a matching name is reused. An exact code match wins over a name match; if
                // nothing is found, the catalogue code is kept.
                groups[g.Code] = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                    @"SELECT code FROM item_group
WHERE company_id = @CompanyId AND NOT is_deleted AND (upper(code) = upper(@Code) OR lower(name) = lower(@Name))
ORDER BY (upper(code) = upper(@Code)) DESC LIMIT 1",
                    new { CompanyId = companyId, g.Code, g.Name }, cancellationToken: ct)) ?? g.Code;
            }
        }

        HashSet<string> present;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            // Read after the categories are resolved but before any item is created; the count
            // returned at the end is the number of catalogue codes the shop already had.
            present = await PresentCodesAsync(conn, companyId, ct);
        }

        // The shop's own labour rate replaces the catalogue's generic price on
        // SERVICE lines.
        decimal? labourRate;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            var settings = await GarageWorkshopSettings.ReadAsync(conn, null, companyId, ct);
            labourRate = settings.LabourRate;
        }

        // Create each missing item through the items API, so the new items
        // behave like hand-made ones.
        var loaded = new List<StarterCatalogueItemDto>();
        var skipped = new List<string>();

        foreach (var it in All.Where(i => !present.Contains(i.Code)))
        {
            // Only SERVICE lines still at the catalogue's generic 150 take the shop rate; a
            // service priced anything else, or a shop with no rate set, keeps the catalogue price.
            // With a rate of 180, a 150 service is created at 180.
            var price = it.Type == "SERVICE" && it.Price == 150m && labourRate is { } rate
                ? rate
                : it.Price;

            var created = await ItemsApi.CreateAsync(ent, new CreateItemRequest(
                it.Code, it.Name, it.NameAr, it.Uom, "SR5",
                null, false, false,
                it.Type, groups.GetValueOrDefault(it.Group, it.Group),
                null, null, null, null,
                price, "MAVG", 0m,
                null, null, null,
                false, null, null, null,
                null, null, null, null,
                false, null,
                null, null,
                new ItemGarageAttrs(it.Hours, it.Fits?.ToList() ?? new(), it.NextKm, it.NextMonths,
                                    null, null, null)),
                scope, db, null, ct);

            // Only a 200 or 201 carrying an ItemDto counts as loaded; any other outcome except 402
            // is recorded as skipped and the loop moves on to the next item.
            if (created is IValueHttpResult { Value: ItemDto dto }
                && created is IStatusCodeHttpResult
                {
                    StatusCode: StatusCodes.Status200OK or StatusCodes.Status201Created
                })
                loaded.Add(new StarterCatalogueItemDto(dto.Id, dto.Code, dto.Name, dto.NameAr,
                                                       dto.ItemType ?? it.Type, dto.BaseUom,
                                                       dto.GroupName ?? it.Group, dto.Price ?? price, it.Hours));
            else if (created is IStatusCodeHttpResult { StatusCode: StatusCodes.Status402PaymentRequired })
                return created;          /* the tier ran out — stop and tell the user */
            else
                skipped.Add(it.Code);
        }

        return Results.Ok(new StarterCatalogueLoadResultDto(loaded, present.Count, skipped));
    }

    /// Fill prices the user typed into the preview screen, in one
    /// transaction. Unknown or deleted ids are skipped rather than failing
    /// the batch, so a partial fill still goes through.
    public static async Task<IResult> SavePricesAsync(
        SaveStarterPricesRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        // Saving prices also requires the EditItem feature, on top of the garage gate.
        if (ApiErrors.FeatureGate(ent, Feature.EditItem) is { } gated) return gated;

        var prices = req.Prices ?? new List<StarterPriceInput>();
        // A null list is treated as empty and rejected, so at least one price is always sent.
        if (prices.Count is < 1 or > 500)
            return GarageErrors.Validation("PRICES_REQUIRED", "Send 1 to 500 prices.");
        // Rounding to 4 places must leave the value unchanged, so 12.34567 is rejected while
        // 12.3456 passes. The upper bound is 10,000,000.
        if (prices.Any(p => p.Price is < 0 or > 10_000_000m || decimal.Round(p.Price, 4) != p.Price))
            return GarageErrors.Validation("PRICE_INVALID",
                "A price must be 0 or more, with at most 4 decimals.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var saved = 0;
        foreach (var p in prices)
        {
            // RETURNING yields null when the id is unknown, deleted or belongs to another company,
            // and that item is skipped without failing the batch. The default price is stored
            // against the sales unit, falling back to the base unit.
            var salesUom = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                @"UPDATE item SET min_price = @Price, updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
RETURNING COALESCE(sales_uom, base_uom)",
                new { Id = p.ItemId, CompanyId = companyId, Price = p.Price, UserId = userId },
                transaction: tx, cancellationToken: ct));
            if (salesUom is null) continue;

            await ItemsApi.UpsertDefaultPriceAsync(conn, tx, companyId, p.ItemId, salesUom.Value,
                p.Price, userId, ct);
            saved++;
        }

        // Nothing is stored until this commit; if any step before it throws, every update in the
        // batch is dropped.
        await tx.CommitAsync(ct);
        return Results.Ok(new SaveStarterPricesResultDto(saved));
    }
}
