/*
 * Provides two item-master endpoints and a request-mapping helper. BulkPosVisibilityAsync
 * normalizes item codes and resolves an optional group. It counts matching items through a
 * recursive walk of the group tree, then either returns that count as a preview or changes
 * show_in_pos on items whose flag differs and writes an audit entry. UpdateAsync validates the
 * request first. Inside one transaction it then reads the current row, resolves codes to ids,
 * applies an update with an optimistic-concurrency check, saves child rows and the default price,
 * and commits before re-reading the item for the response.
 */
using System.IO.Compression;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Inventory/Items router helpers (item master).
/// </summary>
internal static partial class ItemsApi
{
    /// <summary>
    /// Returns matched as the count of all items meeting the filter, and updated as only those
    /// whose flag actually changed, so updated never exceeds matched. For example, 10 matched items
    /// of which 3 already hold the requested value give updated = 7. With Preview set nothing is
    /// written and updated is 0.
    /// </summary>
    public static async Task<IResult> BulkPosVisibilityAsync(BulkPosVisibilityRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Inventory);
        if (gate != null) return gate;

        // Codes are trimmed, upper-cased, blanks dropped and duplicates removed, so [" ab-1 ",
        // "AB-1", ""] becomes ["AB-1"]. The SQL compares against upper(i.code) to match this
        // casing.
        var codes = (req.ItemCodes ?? new List<string>()).Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length > 0).Distinct().ToArray();
        // Without this check an empty request would match every item of the company, since both
        // SQL filters switch off when empty.
        if (codes.Length == 0 && string.IsNullOrWhiteSpace(req.GroupCode))
            return ApiErrors.Validation("Name the items (itemCodes) or a group (groupCode).");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        Guid? groupId = null;
        if (!string.IsNullOrWhiteSpace(req.GroupCode))
        {
            // The group key matches either the code or the name, both case-insensitively, and only
            // among non-deleted groups of the caller's company.
            groupId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                        @"SELECT id FROM item_group WHERE company_id = @CompanyId AND NOT is_deleted
  AND (upper(code) = upper(@Key) OR lower(name) = lower(@Key)) LIMIT 1",
                                                                                                                     new
                                                                                                                     {
                                                                                                                         CompanyId = companyId,
                                                                                                                         Key       = req.GroupCode.Trim()
                                                                                                                     }, cancellationToken: ct));
            if (groupId == null) return ApiErrors.Validation($"Unknown item group '{req.GroupCode}'.");
        }

        // Codes and group are combined with AND: when both are given, only the named items that
        // also sit in the group tree are matched.
        var args = new { CompanyId = companyId, Codes = codes, GroupId = groupId, Show = req.Show, UserId = userId };
        // An empty code array disables the code filter and a null group disables the group filter.
        // The recursive CTE starts at the chosen group at depth 0 and adds child groups down to
        // depth 32. A deleted subgroup is skipped together with everything beneath it.
        const string matchSql = @"SELECT count(*) FROM item i
WHERE i.company_id = @CompanyId AND NOT i.is_deleted
  AND (cardinality(@Codes) = 0 OR upper(i.code) = ANY(@Codes))
  AND (@GroupId::uuid IS NULL OR i.group_id IN (
        WITH RECURSIVE sub AS (
            SELECT id, 0 AS d FROM item_group WHERE id = @GroupId
            UNION ALL
            SELECT c.id, sub.d + 1 FROM item_group c JOIN sub ON c.parent_id = sub.id WHERE NOT c.is_deleted AND sub.d < 32)
        SELECT id FROM sub))";
        var matched = await conn.ExecuteScalarAsync<int>(new CommandDefinition(matchSql, args, cancellationToken: ct));

        if (req.Preview)
            return Results.Ok(new BulkPosVisibilityResultDto(matched, 0, req.Show, true));

        // Repeats the matching predicate of matchSql, so the two must be edited together. IS
        // DISTINCT FROM also catches rows whose show_in_pos is NULL, and rows already at the
        // requested value are not rewritten.
        const string updateSql = @"UPDATE item SET show_in_pos = @Show, updated_by = @UserId WHERE show_in_pos IS DISTINCT FROM @Show AND id IN (SELECT i.id FROM item i
WHERE i.company_id = @CompanyId AND NOT i.is_deleted
  AND (cardinality(@Codes) = 0 OR upper(i.code) = ANY(@Codes))
  AND (@GroupId::uuid IS NULL OR i.group_id IN (
        WITH RECURSIVE sub AS (
            SELECT id, 0 AS d FROM item_group WHERE id = @GroupId
            UNION ALL
            SELECT c.id, sub.d + 1 FROM item_group c JOIN sub ON c.parent_id = sub.id WHERE NOT c.is_deleted AND sub.d < 32)
        SELECT id FROM sub)))";
        var updated = await conn.ExecuteAsync(new CommandDefinition(updateSql, args, cancellationToken: ct));
        // The audit row has no single entity id and records the flag, the number changed, the
        // group key and how many codes were given. A run that changes nothing writes no audit.
        if (updated > 0)
            await AuditPosAsync(conn, companyId, userId, "item.pos_visibility.bulk", "item", null,
                                new { show = req.Show, updated, group = req.GroupCode, items = codes.Length }, ct);

        return Results.Ok(new BulkPosVisibilityResultDto(matched, updated, req.Show, false));
    }

    /// <summary>
    /// Fields passed straight through are overwritten with whatever the request holds, null
    /// included: name_ar, min_price, notes, hs_code, warranty, reorder and stock levels, and
    /// tracking flags. By contrast, image, long description, is_active, show_in_pos, garage, unit
    /// weight and unit volume keep their stored value when omitted.
    /// </summary>
    public static async Task<IResult> UpdateAsync(Guid id, UpdateItemRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Inventory);
        if (gate != null) return gate;

        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        // These range checks run before any database work; a null value counts as absent and
        // passes.
        if (req.ReorderLevel.HasValue && req.ReorderLevel.Value < 0) return ApiErrors.Validation("reorderLevel cannot be negative.");
        if (req.ReorderQty.HasValue && req.ReorderQty.Value < 0) return ApiErrors.Validation("reorderQty cannot be negative.");
        if (req.MinimumStock.HasValue && req.MinimumStock.Value < 0) return ApiErrors.Validation("minimumStock cannot be negative.");
        if (req.MaximumStock.HasValue && req.MaximumStock.Value < 0) return ApiErrors.Validation("maximumStock cannot be negative.");
        if (req.MinPrice.HasValue && req.MinPrice.Value < 0) return ApiErrors.Validation("minPrice cannot be negative.");
        if (req.StandardCost.HasValue && req.StandardCost.Value < 0) return ApiErrors.Validation("standardCost cannot be negative.");
        if (req.WarrantyMonths.HasValue && req.WarrantyMonths.Value < 0) return ApiErrors.Validation("warrantyMonths cannot be negative.");
        // The image is checked only when the caller flags it as changed, because an unchanged
        // image is never written.
        if (req.ImageChanged)
        {
            var imgGate = ValidateImage(req.Image);
            if (imgGate != null) return imgGate;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var me = await scope.UserAsync(ct);
        // A missing user record counts as having no cost access.
        var canSeeCost = me is { EffectiveCanSeeCost: true };

        await using var conn = await db.OpenConnectionAsync(ct);
        // The read, the update, child rows and the default price all share this transaction. A
        // refusal returned after the update leaves nothing written once the transaction is
        // disposed without a commit.
        await using var tx = await conn.BeginTransactionAsync(ct);

        const string currentSql = @"SELECT i.id AS Id, i.code AS Code, i.long_description AS LongDescription, i.item_type AS ItemType, i.cost_method AS CostMethod,
       COALESCE(i.standard_cost, 0) AS StandardCost, bu.code AS BaseUom,
       su.code AS SalesUom, pu.code AS PurchaseUom, t.code AS VatCode
FROM item i
JOIN uom bu ON bu.id = i.base_uom
JOIN tax_code t ON t.id = i.vat_code_id
LEFT JOIN uom su ON su.id = i.sales_uom
LEFT JOIN uom pu ON pu.id = i.purchase_uom
WHERE i.id = @Id AND i.company_id = @CompanyId AND NOT i.is_deleted";
        // Uses the same company and not-deleted filter as the update, so items of another company
        // or deleted items answer NotFound rather than a conflict.
        var current = await conn.QuerySingleOrDefaultAsync<CurrentItem>(new CommandDefinition(currentSql, new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        if (current == null) return ApiErrors.NotFound($"Item {id} not found.");

        // A null request value falls back to the stored text for the refusal check only. The
        // update itself keeps the stored text through LongDescriptionSet.
        var longDescription = req.LongDescription is null ? CleanLongDescription(current.LongDescription) : CleanLongDescription(req.LongDescription);
        if (await LongDescriptionRefusalAsync(conn, companyId, current.Code, req.Name, longDescription, ct) is { } ldRefusal)
            return ldRefusal;

        var resolved = await ResolveItemInputsAsync(conn, tx, companyId, userId, req, current, ct);
        if (resolved.refusal != null) return resolved.refusal;
        var inputs = resolved.resolved;

        // The request value wins over the stored method. After normalizing, it must be one of
        // CostMethods or the update is refused.
        var costMethod = NormalizeCostMethod(req.CostMethod ?? current.CostMethod);
        if (!CostMethods.Contains(costMethod))
            return ApiErrors.Validation("costMethod must be MAVG, WAVG, FIFO or LIFO.");

        // Callers without cost access always keep the stored standard cost, whatever they send,
        // and a null from a permitted caller keeps it too. A stored null comes back as 0 from
        // currentSql and is written as 0.
        var standardCost = !canSeeCost ? current.StandardCost : (req.StandardCost ?? current.StandardCost);
        // Garage fitment attributes ride in extra.garage. A null garage json leaves extra untouched.
        var (garageJson, garageErr) = GarageAttrsJson(req.Garage);
        if (garageErr != null) return garageErr;

        const string updateSql = @"UPDATE item
SET name = @Name,
    name_ar = @NameAr,
    group_id = @GroupId,
    brand_id = @BrandId,
    category_id = @CategoryId,
    item_type = @ItemType,
    base_uom = @BaseUomId,
    sales_uom = @SalesUomId,
    purchase_uom = @PurchaseUomId,
    cost_method = @CostMethod,
    standard_cost = @StandardCost,
    min_price = @MinPrice,
    vat_code_id = @VatId,
    track_batch = @TrackBatch,
    track_expiry = @TrackExpiry,
    track_serial = @TrackSerial,
    reorder_level = @ReorderLevel,
    reorder_qty = @ReorderQty,
    minimum_stock = @MinimumStock,
    maximum_stock = @MaximumStock,
    image = CASE WHEN @ImageChanged THEN @Image ELSE image END,
    notes = @Notes,
    long_description = CASE WHEN @LongDescriptionSet THEN @LongDescription ELSE long_description END,
    hs_code = @HsCode,
    warranty_months = @WarrantyMonths,
    tax_category_code = @TaxCategoryCode,
    rcm_category_id = @RcmCategoryId,
    rcm_excluded = @RcmExcluded,
    is_active = COALESCE(@IsActive, is_active),
    extra = CASE WHEN @GarageJson IS NULL THEN extra ELSE jsonb_set(extra, '{garage}', @GarageJson::jsonb) END,
    show_in_pos = COALESCE(@ShowInPos, show_in_pos),
    unit_weight = CASE WHEN @UnitWeight::numeric IS NULL THEN unit_weight ELSE NULLIF(@UnitWeight::numeric, 0) END,
    unit_volume = CASE WHEN @UnitVolume::numeric IS NULL THEN unit_volume ELSE NULLIF(@UnitVolume::numeric, 0) END,
    updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
  AND (@ExpectedRowVersion::bigint IS NULL OR row_version = @ExpectedRowVersion::bigint)";
        // A null ExpectedRowVersion skips the concurrency check; any other value must equal
        // row_version or no row is updated. For UnitWeight and UnitVolume, null keeps the stored
        // value, 0 clears it to NULL and 2.5 stores 2.5. An image flagged as changed but empty is
        // stored as NULL.
        var rows = await conn.ExecuteAsync(new CommandDefinition(updateSql, new
        {
            Id                = id,
            CompanyId         = companyId,
            Name              = req.Name.Trim(),
            NameAr            = req.NameAr,
            GroupId           = inputs.GroupId,
            BrandId           = inputs.BrandId,
            CategoryId        = inputs.CategoryId,
            ItemType          = inputs.ItemType,
            BaseUomId         = inputs.BaseUomId,
            SalesUomId        = inputs.SalesUomId,
            PurchaseUomId     = inputs.PurchaseUomId,
            CostMethod        = costMethod,
            StandardCost      = standardCost,
            MinPrice          = req.MinPrice,
            VatId             = inputs.VatId,
            TrackBatch        = req.TrackBatch,
            TrackExpiry       = req.TrackExpiry,
            TrackSerial       = req.TrackSerial,
            ReorderLevel      = req.ReorderLevel,
            ReorderQty        = req.ReorderQty,
            MinimumStock      = req.MinimumStock,
            MaximumStock      = req.MaximumStock,
            Image             = req.ImageChanged && req.Image is { Length: > 0 } ? req.Image : null,
            ImageChanged      = req.ImageChanged,
            Notes             = req.Notes,
            LongDescriptionSet = req.LongDescription is not null,
            LongDescription   = CleanLongDescription(req.LongDescription),
            HsCode            = req.HsCode,
            WarrantyMonths    = req.WarrantyMonths ?? 0,
            TaxCategoryCode   = string.IsNullOrWhiteSpace(req.TaxCategoryCode) ? null : req.TaxCategoryCode.Trim(),
            RcmCategoryId     = inputs.RcmCategoryId,
            RcmExcluded       = req.RcmExcluded,
            IsActive          = req.IsActive,
            ExpectedRowVersion = req.ExpectedRowVersion,
            UserId            = userId,
            GarageJson        = garageJson,
            ShowInPos         = req.ShowInPos,
            UnitWeight        = req.UnitWeight,
            UnitVolume        = req.UnitVolume
        }, transaction: tx, cancellationToken: ct));

        // The row was already found inside this transaction, so zero rows here is reported as a
        // concurrent edit and everything is rolled back.
        if (rows == 0)
        {
            await tx.RollbackAsync(ct);
            return ApiErrors.Conflict("ROW_VERSION_CONFLICT", "This item was changed by someone else. Reload it and try again.");
        }

        // Child units, barcodes, alternate codes and alternate products are saved against the
        // resolved unit ids, after the item row so they see its new units.
        var childErr = await SaveItemChildrenAsync(conn, tx, companyId, id, inputs.BaseUomId, inputs.SalesUomId, inputs.PurchaseUomId, req.Uoms, req.Barcodes, req.AltCodes, req.AltProducts, userId, ct);
        if (childErr != null) return childErr;

        // The default price is keyed to the sales unit, or to the base unit when no sales unit
        // resolves, and takes MinPrice.
        await UpsertDefaultPriceAsync(conn, tx, companyId, id, inputs.SalesUomId ?? inputs.BaseUomId, req.MinPrice, userId, ct);

        await tx.CommitAsync(ct);

        // Re-reads the item after the commit and outside the transaction, applying the same cost
        // visibility to the response.
        var item = await GetByIdOrNullAsync(conn, companyId, id, canSeeCost, ct);
        return Results.Ok(item);
    }

    /// <summary>
    /// Maps the update request onto a CreateItemRequest with an empty code and the remaining
    /// create-only fields null. It then delegates to the overload taking CreateItemRequest, so
    /// updates resolve group, brand, category, units, VAT and RCM codes the same way.
    /// </summary>
    private static async Task<(ResolvedItemInputs resolved, IResult? refusal)>
        ResolveItemInputsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, UpdateItemRequest req, CurrentItem? current, CancellationToken ct)
    {
        var asCreate = new CreateItemRequest("", req.Name, req.NameAr, req.BaseUom, req.VatCode, req.ReorderLevel, req.TrackBatch, req.TrackSerial, req.ItemType, req.GroupCode, req.BrandCode, req.CategoryCode, req.SalesUom, req.PurchaseUom, req.MinPrice,
                                             req.CostMethod, req.StandardCost, req.ReorderQty, req.MinimumStock, req.MaximumStock, req.TrackExpiry,
                                             req.Notes, req.HsCode, req.WarrantyMonths, req.Uoms, req.Barcodes, req.TaxCategoryCode, req.RcmCategoryCode, req.RcmExcluded,
                                             null, req.AltCodes, req.AltProducts, null);
        return await ResolveItemInputsAsync(conn, tx, asCreate, current, companyId, userId, ct);
    }
}
