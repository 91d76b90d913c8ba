/*
 * Handles an item-create request by running cheap checks first: the stock-items feature gate, then
 * field validation, then the image. One connection is then opened, and the cost method is settled
 * before any transaction starts. Code assignment, lookups, the item insert, its child rows and the
 * default price all share one transaction that is committed only at the end, so any early return
 * leaves nothing saved. Unique-key failures during the inserts are turned into user-facing
 * messages. The saved item is read back and returned with a 201 status.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class ItemsApi
{
    internal static async Task<IResult> CreateAsync(Talroria.Contracts.IEntitlements ent, CreateItemRequest req, RequestScope scope, NpgsqlDataSource db, HttpContext? http, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.StockItems) is { } deny) return deny;
        if (string.IsNullOrWhiteSpace(req.Name))
            return ApiErrors.Validation("name is required.");
        // A null value does not match the `< 0m` pattern, so an omitted field passes and only a
        // supplied negative one such as -1 is refused. The same holds for each numeric check in
        // this block.
        if (req.ReorderLevel is < 0m)
            return ApiErrors.Validation("reorderLevel cannot be negative.");
        if (req.ReorderQty is < 0m)
            return ApiErrors.Validation("reorderQty cannot be negative.");
        if (req.MinimumStock is < 0m)
            return ApiErrors.Validation("minimumStock cannot be negative.");
        if (req.MaximumStock is < 0m)
            return ApiErrors.Validation("maximumStock cannot be negative.");
        if (req.MinPrice is < 0m)
            return ApiErrors.Validation("minPrice cannot be negative.");
        if (req.StandardCost is < 0m)
            return ApiErrors.Validation("standardCost cannot be negative.");
        if (req.WarrantyMonths is < 0)
            return ApiErrors.Validation("warrantyMonths cannot be negative.");
        if (ValidateImage(req.Image) is { } imageDeny1) return imageDeny1;

        // Company, user id and user record all come from the request scope, and the company id
        // limits every query below to that company.
        Guid cid = await scope.CompanyIdAsync(ct);
        Guid uid = await scope.UserIdAsync(ct);
        TalroriaUser? user = await scope.UserAsync(ct);
        // If the user record cannot be loaded, the user is treated as unable to see cost. This one
        // flag both zeroes the stored standard cost and shapes the item returned at the end.
        bool seesCost = user is not null && user.EffectiveCanSeeCost;
        await using NpgsqlConnection con = await db.OpenConnectionAsync(ct);

        // A blank cost method falls back to the company default. Either value is normalized before
        // the membership check, so a company default outside the allowed set is refused too.
        string costMethod = string.IsNullOrWhiteSpace(req.CostMethod)
            ? await DefaultCostMethodAsync(con, cid, ct)
            : req.CostMethod!;
        costMethod = NormalizeCostMethod(costMethod);
        if (!CostMethods.Contains(costMethod))
            return ApiErrors.Validation("costMethod must be MAVG, WAVG, FIFO or LIFO.");

        // The transaction opens only after the cost-method check, so that refusal never starts
        // one.
        await using NpgsqlTransaction tx = await con.BeginTransactionAsync(ct);

        var masterCode = await MasterCodes.ResolveForCreateAsync(
            con, tx, cid, await scope.BranchIdAsync(ct),
            "ITEM", req.Code, uid, MasterCodes.IsImport(http), ct);
        if (masterCode.Error is { } codeDeny) return codeDeny; // rollback via using
        string codeToSave = masterCode.Code!;

        // The code checked here is the final code when it was generated or none was sent, and
        // otherwise the caller's code trimmed. The cleaned long description passed here is the
        // same value inserted below.
        if (await LongDescriptionRefusalAsync(con, cid,
            masterCode.Generated || string.IsNullOrWhiteSpace(req.Code) ? codeToSave : req.Code!.Trim(), req.Name, CleanLongDescription(req.LongDescription), ct) is { } longDescriptionDeny)
            return longDescriptionDeny;

        var (resolved, rdeny) = await ResolveItemInputsAsync(con, tx, req, null, cid, uid, ct);
        if (rdeny is not null) return rdeny;

        // A null JSON result leaves the item's extra column as an empty object; otherwise the JSON
        // is stored under a garage key.
        var (garageJson, gerr) = GarageAttrsJson(req.Garage);
        if (gerr is not null) return gerr;

        Guid id;
        try
        {
            // Some defaults are applied in SQL: a null IsActive or ShowInPos becomes true, and a
            // weight or volume of 0 is stored as NULL. Standard cost is written as 0 unless the
            // user sees cost, and an empty image array or a blank tax category becomes null. The
            // child rows are saved next, then the default price, keyed to the sales unit or, when
            // that is null, to the base unit.
            id = await con.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO item
                  (company_id, code, name, name_ar, group_id, brand_id, category_id,
                   item_type, base_uom, sales_uom, purchase_uom, cost_method, standard_cost,
                   min_price, vat_code_id, track_batch, track_expiry, track_serial,
                   reorder_level, reorder_qty, minimum_stock, maximum_stock, image, notes, long_description, hs_code, warranty_months,
                   tax_category_code, rcm_category_id, rcm_excluded, is_active, unit_weight, unit_volume, show_in_pos, updated_by, extra)
                VALUES
                  (@CompanyId, @Code, @Name, @NameAr, @GroupId, @BrandId, @CategoryId,
                   @ItemType, @BaseUomId, @SalesUomId, @PurchaseUomId, @CostMethod, @StandardCost,
                   @MinPrice, @VatId, @TrackBatch, @TrackExpiry, @TrackSerial,
                   @ReorderLevel, @ReorderQty, @MinimumStock, @MaximumStock, @Image, @Notes, @LongDescription, @HsCode, @WarrantyMonths,
                   @TaxCategoryCode, @RcmCategoryId, @RcmExcluded, COALESCE(@IsActive, true), NULLIF(@UnitWeight, 0), NULLIF(@UnitVolume, 0), COALESCE(@ShowInPos, true), @UserId,
                   CASE WHEN @GarageJson IS NULL THEN '{}'::jsonb ELSE jsonb_build_object('garage', @GarageJson::jsonb) END)
                RETURNING id
                """,
                new
                {
                    CompanyId = cid,
                    Code = codeToSave,
                    Name = req.Name.Trim(),
                    NameAr = req.NameAr,
                    GroupId = resolved.GroupId,
                    BrandId = resolved.BrandId,
                    CategoryId = resolved.CategoryId,
                    ItemType = resolved.ItemType,
                    BaseUomId = resolved.BaseUomId,
                    SalesUomId = resolved.SalesUomId,
                    PurchaseUomId = resolved.PurchaseUomId,
                    CostMethod = costMethod,
                    StandardCost = seesCost ? (req.StandardCost ?? 0m) : 0m,
                    MinPrice = req.MinPrice,
                    VatId = resolved.VatId,
                    req.TrackBatch,
                    req.TrackExpiry,
                    req.TrackSerial,
                    req.ReorderLevel,
                    req.ReorderQty,
                    req.MinimumStock,
                    req.MaximumStock,
                    Image = req.Image is { Length: > 0 } ? req.Image : null,
                    req.Notes,
                    LongDescription = CleanLongDescription(req.LongDescription),
                    req.HsCode,
                    WarrantyMonths = req.WarrantyMonths ?? 0,   // no warranty stated = 0 months (the column is NOT NULL)
                    TaxCategoryCode = string.IsNullOrWhiteSpace(req.TaxCategoryCode) ? null : req.TaxCategoryCode!.Trim(),
                    resolved.RcmCategoryId,
                    req.RcmExcluded,
                    req.IsActive,
                    req.UnitWeight,
                    req.UnitVolume,
                    req.ShowInPos,
                    UserId = uid,
                    GarageJson = garageJson,
                }, transaction: tx, cancellationToken: ct));

            // UoM conversions + barcodes + alt codes + alt products.
            if (await SaveItemChildrenAsync(con, tx, cid, id,
                    resolved.BaseUomId, resolved.SalesUomId, resolved.PurchaseUomId,
                    req.Uoms, req.Barcodes, req.AltCodes, req.AltProducts, uid, ct) is { } deny2)
                return deny2;

            // Optional default sales price seed.
            await UpsertDefaultPriceAsync(con, tx, cid, id, resolved.SalesUomId ?? resolved.BaseUomId, req.MinPrice, uid, ct);
        }
        catch (PostgresException pex) when (pex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // A constraint whose name contains barcode, in any letter case, gets the recycle-bin
            // message. Any other unique violation, including one with no constraint name, is
            // reported as a conflict on the item code.
            return pex.ConstraintName?.Contains("barcode", StringComparison.OrdinalIgnoreCase) == true
                ? ApiErrors.Validation(
                    "One of these barcodes belongs to a deleted item in the recycle bin. Restore that item, or permanently delete it there, before reusing the barcode.")
                : ApiErrors.DeletedCodeConflict("item", codeToSave);
        }

        // This point is reached only when every insert succeeded, and nothing is persisted before
        // it.
        await tx.CommitAsync(ct);
        // The item is read back after commit with the same cost visibility, so the response shows
        // cost only to users allowed to see it. The body may be null if the lookup finds nothing.
        ItemDto? created = await GetByIdOrNullAsync(con, cid, id, seesCost, ct);
        // Returns 201 with a location built from the new id.
        return Results.Created($"/api/v1/items/{id}", created);
    }
}
