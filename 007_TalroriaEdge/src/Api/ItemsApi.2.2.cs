/*
 * Creates an inventory item from one composite screen request, inside a single database
 * transaction. CreateAsync checks the feature gate and the scalar fields, rejects a code already
 * used by a live item of the company, and then calls ResolveItemInputsAsync to turn the submitted
 * codes into ids. It then inserts the item row, saves its child lists and default price, commits,
 * and returns the item as read back after the commit. ResolveItemInputsAsync is shared with
 * callers that pass the existing item as current, and uses its values when request fields are left
 * blank.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>Item master: CRUD with composite screen saves.</summary>
internal static partial class ItemsApi
{

    /// <summary>
    /// Create a full item. When master options are missing, they are created
    /// exactly the same way the matching group / brand / category / UOM screen
    /// does — from the code the screen sends.
    /// </summary>
    public static async Task<IResult> CreateAsync(
        CreateItemRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The entitlement check comes first, so a company without Inventory gets no validation or
        // database work.
        Microsoft.AspNetCore.Http.IResult? denied = ApiErrors.FeatureGate(ent, Feature.Inventory);
        if (denied is not null) return denied;
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        // The `is < 0` pattern is false for null, so omitted numbers pass and only supplied
        // negatives are rejected.
        if (req.ReorderLevel is < 0) return ApiErrors.Validation("reorderLevel cannot be negative.");
        if (req.ReorderQty is < 0) return ApiErrors.Validation("reorderQty cannot be negative.");
        if (req.MinimumStock is < 0) return ApiErrors.Validation("minimumStock cannot be negative.");
        if (req.MaximumStock is < 0) return ApiErrors.Validation("maximumStock cannot be negative.");
        if (req.MinPrice is < 0) return ApiErrors.Validation("minPrice cannot be negative.");
        if (req.StandardCost is < 0) return ApiErrors.Validation("standardCost cannot be negative.");
        if (req.WarrantyMonths is < 0) return ApiErrors.Validation("warrantyMonths cannot be negative.");
        if (ValidateImage(req.Image) is { } imageError) return imageError;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        TalroriaUser? user = await scope.UserAsync(ct);
        // A null user or one without cost visibility has the submitted standard cost replaced by
        // 0; for example, 12.5 sent by such a user is stored as 0.
        bool canSeeCost = user is not null && user.EffectiveCanSeeCost;
        decimal standardCost = canSeeCost ? req.StandardCost ?? 0m : 0m;

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // Trimming and upper-casing means " ab-1 " is stored as "AB-1", and the existence query
        // compares upper(code), so codes that differ only by case count as duplicates.
        string normalizedCode = req.Code.Trim().ToUpperInvariant();
        string costMethod = NormalizeCostMethod(req.CostMethod);
        if (!CostMethods.Contains(costMethod))
            return ApiErrors.Validation("costMethod must be MAVG, WAVG, FIFO or LIFO.");
        // Soft-deleted items are excluded, so their codes can be used again; this check runs
        // before the transaction begins.
        bool exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (
                SELECT 1 FROM item
                WHERE company_id = @CompanyId AND upper(code) = @Code AND NOT is_deleted
            )
            """, new { CompanyId = companyId, Code = normalizedCode }, cancellationToken: ct));
        if (exists) return ApiErrors.Conflict("ITEM_CODE_EXISTS", "This item code already exists.");

        // Every later early return disposes this transaction without committing, which rolls it
        // back, so writes made while resolving or saving children are discarded on failure.
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // Friendly end-to-end error when a tax code is supplied but doesn't
        // resolve — matches the message BulkVatCode uses, so the operator sees
        // the same wording regardless of which surface they used.
        Guid? vatCodeIdEarly = req.VatCode is null
            ? null
            : await ResolveTaxCodeAsync(conn, tx, req.VatCode, ct);
        // This lookup only produces the early error message; the id that gets stored is resolved
        // again inside ResolveItemInputsAsync.
        if (req.VatCode is not null && vatCodeIdEarly is null)
            return ApiErrors.Validation($"Unknown tax code '{req.VatCode}'.");

        (ResolvedItemInputs inputs, IResult? failure) = await ResolveItemInputsAsync(conn, tx, companyId, userId, req, current: null, ct);
        if (failure is not null) return failure;

        // A null JSON result falls through the COALESCE in the insert, so the extra column starts
        // as an empty JSON object rather than null.
        var (resolvedGarageJson, garageError) = GarageAttrsJson(req.Garage);
        if (garageError is not null) return garageError;

        // The generated id is returned, and created_by and updated_by both start as the acting
        // user.
        Guid itemId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO item (
                company_id, code, name, name_ar, group_id, brand_id, category_id,
                item_type, base_uom, sales_uom, purchase_uom,
                cost_method, standard_cost, min_price, vat_code_id,
                track_batch, track_expiry, track_serial,
                reorder_level, reorder_qty, minimum_stock, maximum_stock,
                image, notes, hs_code, warranty_months, extra,
                tax_category_code, rcm_category_id, rcm_excluded, is_active, created_by, updated_by
            ) VALUES (
                @CompanyId, @Code, @Name, @NameAr, @GroupId, @BrandId, @CategoryId,
                @ItemType, @BaseUomId, @SalesUomId, @PurchaseUomId,
                @CostMethod, @StandardCost, @MinPrice, @VatId,
                @TrackBatch, @TrackExpiry, @TrackSerial,
                @ReorderLevel, @ReorderQty, @MinimumStock, @MaximumStock,
                @Image, @Notes, @HsCode, @WarrantyMonths,
                COALESCE(@GarageJson::jsonb, '{}'::jsonb),
                @TaxCategoryCode, @RcmCategoryId, @RcmExcluded, @IsActive, @UserId, @UserId
            )
            RETURNING id
            """,
            new
            {
                CompanyId = companyId,
                Code = normalizedCode,
                Name = req.Name.Trim(),
                req.NameAr,
                inputs.GroupId,
                inputs.BrandId,
                inputs.CategoryId,
                inputs.ItemType,
                inputs.BaseUomId,
                inputs.SalesUomId,
                inputs.PurchaseUomId,
                CostMethod = costMethod,
                StandardCost = standardCost,
                req.MinPrice,
                inputs.VatId,
                req.TrackBatch,
                req.TrackExpiry,
                req.TrackSerial,
                req.ReorderLevel,
                req.ReorderQty,
                req.MinimumStock,
                req.MaximumStock,
                Image = req.Image is { Length: > 0 } image ? image : null,
                req.Notes,
                req.HsCode,
                req.WarrantyMonths,
                GarageJson = resolvedGarageJson,
                inputs.TaxCategoryCode,
                inputs.RcmCategoryId,
                req.RcmExcluded,
                req.IsActive,
                UserId = userId,
            }, tx, cancellationToken: ct));

        // Children are saved after the insert because they need the new itemId; the base UOM id is
        // passed so unit rows can be related to it.
        IResult? childFailure = await SaveItemChildrenAsync(conn, tx,
            companyId, itemId, inputs.BaseUomId,
            req.Uoms, req.Barcodes, req.AltCodes, req.AltProducts, userId, ct);
        if (childFailure is not null) return childFailure;
        // The default price is keyed to the sales UOM when one was resolved, otherwise to the base
        // UOM.
        await UpsertDefaultPriceAsync(conn, tx, companyId, itemId,
            inputs.SalesUomId ?? inputs.BaseUomId, req.MinPrice, userId, ct);

        await tx.CommitAsync(ct);
        // The item is read back after commit, outside the transaction, with canSeeCost passed so
        // the response applies the same cost visibility.
        ItemDto? dto = await GetByCodeOrNullAsync(conn, companyId, normalizedCode, canSeeCost, ct);
        // Responds 201 with a location built from the normalized code, not the code as sent.
        return Results.Created(ApiConsts.ItemByCode(normalizedCode), dto);
    }

    /// <summary>
    /// Resolution runs in a fixed order (group, brand, category, item type, base/sales/purchase
    /// UOM, VAT, tax category, RCM), and the first failure returns default inputs together with the
    /// error result.
    /// </summary>
    private static async Task<(ResolvedItemInputs Inputs, IResult? Failure)> ResolveItemInputsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        CreateItemRequest req, CurrentItem? current, CancellationToken ct)
    {
        Guid groupId;
        // A group is always required, even when current is supplied; a blank code and one that
        // does not resolve produce the same message.
        if (!string.IsNullOrWhiteSpace(req.GroupCode)
            && await ResolveGroupAsync(conn, tx, companyId, req.GroupCode, userId, ct) is { } existingGroupId)
        {
            groupId = existingGroupId;
        }
        else
        {
            return (default, ApiErrors.Validation("A group code is required."));
        }

        Guid? brandId;
        // Brand, category and RCM category have no fallback to current: a blank code means none.
        if (string.IsNullOrWhiteSpace(req.BrandCode))
        {
            brandId = null;
        }
        else
        {
            brandId = await ResolveBrandAsync(conn, tx, companyId, req.BrandCode, userId, ct);
            if (brandId is null) return (default, ApiErrors.Validation($"Unknown brand '{req.BrandCode}'."));
        }

        Guid? categoryId;
        if (string.IsNullOrWhiteSpace(req.CategoryCode))
        {
            categoryId = null;
        }
        else
        {
            categoryId = await ResolveCategoryAsync(conn, tx, companyId, req.CategoryCode, userId, ct);
            if (categoryId is null) return (default, ApiErrors.Validation($"Unknown category '{req.CategoryCode}'."));
        }

        // The request's item type wins, and current's type is used only when the request omits it.
        string itemType = NormalizeItemType(req.ItemType ?? current?.ItemType);
        if (!ItemTypes.IsValid(itemType))
            return (default, ApiErrors.Validation("itemType must be PRODUCT, SERVICE or DIGITAL."));

        Guid baseUomId;
        if (string.IsNullOrWhiteSpace(req.BaseUom))
        {
            // With current supplied, the base UOM falls back to current.BaseUom, and the
            // null-forgiving operator assumes that stored code still resolves.
            if (current is null) return (default, ApiErrors.Validation("Base UOM is required."));
            baseUomId = (await ResolveUomAsync(conn, tx, companyId, current.BaseUom, userId, ct))!.Value;
        }
        else
        {
            Guid? resolvedBaseUomId = await ResolveUomAsync(conn, tx, companyId, req.BaseUom, userId, ct);
            if (resolvedBaseUomId is null) return (default, ApiErrors.Validation($"Unknown base UOM '{req.BaseUom}'."));
            baseUomId = resolvedBaseUomId.Value;
        }

        Guid? salesUomId;
        if (string.IsNullOrWhiteSpace(req.SalesUom))
        {
            // A blank sales UOM takes current's value; unlike an explicit code, a fallback code
            // that no longer resolves becomes null with no error.
            salesUomId = current?.SalesUom is null ? null : await ResolveUomAsync(conn, tx, companyId, current.SalesUom, userId, ct);
        }
        else
        {
            salesUomId = await ResolveUomAsync(conn, tx, companyId, req.SalesUom, userId, ct);
            if (salesUomId is null) return (default, ApiErrors.Validation($"Unknown sales UOM '{req.SalesUom}'."));
        }

        Guid? purchaseUomId;
        if (string.IsNullOrWhiteSpace(req.PurchaseUom))
        {
            purchaseUomId = current?.PurchaseUom is null ? null : await ResolveUomAsync(conn, tx, companyId, current.PurchaseUom, userId, ct);
        }
        else
        {
            purchaseUomId = await ResolveUomAsync(conn, tx, companyId, req.PurchaseUom, userId, ct);
            if (purchaseUomId is null) return (default, ApiErrors.Validation($"Unknown purchase UOM '{req.PurchaseUom}'."));
        }

        Guid? vatId;
        if (string.IsNullOrWhiteSpace(req.VatCode))
        {
            // Without current, a blank VAT code leaves vatId null, and the check below rejects it,
            // so a new item always needs a tax code.
            vatId = current is null ? null : await ResolveTaxCodeAsync(conn, tx, current.VatCode, ct);
        }
        else
        {
            vatId = await ResolveTaxCodeAsync(conn, tx, req.VatCode, ct);
            if (vatId is null) return (default, ApiErrors.Validation($"Unknown tax code '{req.VatCode}'."));
        }
        // Reaching this point with null means neither the request nor the current item supplied a
        // resolvable tax code.
        if (vatId is null) return (default, ApiErrors.Validation("vatCode is required."));

        // The tax category is trimmed. The general category code, compared case-insensitively, is
        // accepted without a lookup, and any other code must exist for the company.
        string? taxCategoryCode = string.IsNullOrWhiteSpace(req.TaxCategoryCode)
            ? null
            : req.TaxCategoryCode.Trim();
        if (taxCategoryCode is not null &&
            !string.Equals(taxCategoryCode, ApiConsts.MasterGeneralCategoryCode, StringComparison.OrdinalIgnoreCase) &&
            !await ResolveTaxCategoryCodeExistsAsync(conn, tx, companyId, taxCategoryCode, ct))
            return (default, ApiErrors.Validation($"Unknown tax category '{taxCategoryCode}'."));

        Guid? rcmCategoryId;
        if (string.IsNullOrWhiteSpace(req.RcmCategoryCode))
        {
            rcmCategoryId = null;
        }
        else
        {
            rcmCategoryId = await ResolveRcmCategoryAsync(conn, tx, companyId, req.RcmCategoryCode, userId, ct);
            if (rcmCategoryId is null) return (default, ApiErrors.Validation($"Unknown RCM category '{req.RcmCategoryCode}'."));
        }

        // vatId.Value cannot be null here because of the required-code check above.
        return (new ResolvedItemInputs(groupId, brandId, categoryId, itemType, baseUomId, salesUomId,
                                        purchaseUomId, vatId.Value, taxCategoryCode, rcmCategoryId), null);
    }
}
