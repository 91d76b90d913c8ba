/*
 * Handles the item-creation request. It first checks the feature gate and validates the request
 * without touching the database, then resolves the company, user and branch context and settles
 * the item code and cost method. One transaction then covers the duplicate-code check, the
 * resolution of referenced inputs, the item insert, the child rows and the default price. A
 * unique-constraint violation anywhere in the insert steps becomes a validation-style response.
 * After commit the item is read back and returned as a created result at its item URL.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api
{
    internal static partial class ItemsApi
    {
            public static async Task<IResult> Create(CreateItemRequest req, RequestScope scope, IEntitlements ent, NpgsqlDataSource db, CancellationToken ct)
            {
                // The gate runs before any field validation, so a company without the item-master
                // feature gets the gate response whatever the payload contains.
                var gate = ApiErrors.FeatureGate(ent, Feature.ItemMaster);
                if (gate != null)
                {
                    return gate;
                }
                if (string.IsNullOrWhiteSpace(req.Name))
                {
                    return ApiErrors.Validation("name is required.");
                }
                if (req.ReorderLevel < 0)
                {
                    return ApiErrors.Validation("reorderLevel cannot be negative.");
                }
                if (req.ReorderQty < 0)
                {
                    return ApiErrors.Validation("reorderQty cannot be negative.");
                }
                if (req.MinimumStock < 0)
                {
                    return ApiErrors.Validation("minimumStock cannot be negative.");
                }
                if (req.MaximumStock < 0)
                {
                    return ApiErrors.Validation("maximumStock cannot be negative.");
                }
                if (req.MinPrice < 0)
                {
                    return ApiErrors.Validation("minPrice cannot be negative.");
                }
                // StandardCost is nullable (it is read with GetValueOrDefault later), so a null
                // value fails this comparison and passes, and is later stored as 0.
                if (req.StandardCost < 0)
                {
                    return ApiErrors.Validation("standardCost cannot be negative.");
                }
                if (req.WarrantyMonths < 0)
                {
                    return ApiErrors.Validation("warrantyMonths cannot be negative.");
                }

                // ValidateImage returns null when the image is acceptable; anything else is
                // returned to the caller unchanged.
                var imageError = ValidateImage(req.Image);
                if (imageError != null)
                {
                    return imageError;
                }

                var companyId = await scope.CompanyIdAsync(ct);
                var userId = await scope.UserIdAsync(ct);
                var user = await scope.UserAsync(ct);
                // With no resolved user, cost visibility is off. That forces the stored standard
                // cost to 0 and is also passed when reading the returned item.
                var canSeeCost = user != null && user.EffectiveCanSeeCost;

                await using var conn = await db.OpenConnectionAsync(ct);

                // A missing or whitespace-only code triggers allocation. For example, "  " trims
                // to "" and takes the branch. A null allocation result is coerced to "" so the
                // following check rejects it with the not-configured message.
                var code = req.Code?.Trim() ?? "";
                if (code.Length == 0)
                {
                    var branchId = await scope.BranchIdAsync(ct);
                    code = await MasterCodes.TryAllocateAsync(conn, companyId, branchId, "ITEM", userId, ct) ?? "";
                    if (code.Length == 0)
                    {
                        return ApiErrors.Validation(MasterCodes.NotConfiguredMessage("item", "ITEM"));
                    }
                }

                // A blank request value falls back to the company default. Either value is
                // normalized before being checked against CostMethods, so the check sees the
                // normalized form.
                var costMethod = NormalizeCostMethod(string.IsNullOrWhiteSpace(req.CostMethod)
                    ? await DefaultCostMethodAsync(conn, companyId, ct)
                    : req.CostMethod);
                if (!CostMethods.Contains(costMethod))
                {
                    return ApiErrors.Validation("costMethod must be MAVG, WAVG, FIFO or LIFO.");
                }

                // Everything from here to the commit shares this transaction. Any early return
                // disposes it without committing, so writes made before that return are rolled
                // back.
                await using var tx = await conn.BeginTransactionAsync(ct);

                // Only non-deleted items count here. A soft-deleted item with the same code passes
                // this check, but it can still trip the unique constraint on insert, which the
                // catch below reports as a deleted-code conflict.
                var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "SELECT EXISTS (SELECT 1 FROM item WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)",
                    new { CompanyId = companyId, Code = code },
                    tx,
                    cancellationToken: ct));
                if (exists)
                {
                    return ApiErrors.Validation($"Item code '{code}' already exists in this company.");
                }

                // Passing a null current item marks this as a create, with no existing row to
                // compare against.
                var (inputs, inputError) = await ResolveItemInputsAsync(conn, tx, companyId, userId, req, (CurrentItem)null, ct);
                if (inputError != null)
                {
                    return inputError;
                }

                // A null JSON result makes the insert store an empty object in extra. Otherwise
                // the JSON is nested under a "garage" key.
                var (garageJson, garageError) = GarageAttrsJson(req.Garage);
                if (garageError != null)
                {
                    return garageError;
                }

                Guid id;
                try
                {
                    // Several values are normalized in the parameters below. An empty image array
                    // is stored as null, a blank tax category code as null, and standard cost as 0
                    // when the user cannot see cost. The item is always inserted as active.
                    id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                        @"INSERT INTO item
  (company_id, code, name, name_ar, group_id, brand_id, category_id,
   item_type, base_uom, sales_uom, purchase_uom, cost_method, standard_cost,
   min_price, vat_code_id, track_batch, track_expiry, track_serial,
   reorder_level, reorder_qty, minimum_stock, maximum_stock, image, notes, hs_code, warranty_months,
   tax_category_code, rcm_category_id, rcm_excluded, is_active, updated_by, extra)
VALUES
  (@CompanyId, @Code, @Name, @NameAr, @GroupId, @BrandId, @CategoryId,
   @ItemType, @BaseUomId, @SalesUomId, @PurchaseUomId, @CostMethod, @StandardCost,
   @MinPrice, @VatId, @TrackBatch, @TrackExpiry, @TrackSerial,
   @ReorderLevel, @ReorderQty, @MinimumStock, @MaximumStock, @Image, @Notes, @HsCode, @WarrantyMonths,
   @TaxCategoryCode, @RcmCategoryId, @RcmExcluded, true, @UserId,
   CASE WHEN @GarageJson IS NULL THEN '{}'::jsonb ELSE jsonb_build_object('garage', @GarageJson::jsonb) END)
RETURNING id",
                        new
                        {
                            CompanyId = companyId,
                            Code = code,
                            Name = req.Name.Trim(),
                            NameAr = req.NameAr,
                            GroupId = inputs.GroupId,
                            BrandId = inputs.BrandId,
                            CategoryId = inputs.CategoryId,
                            ItemType = inputs.ItemType,
                            BaseUomId = inputs.BaseUomId,
                            SalesUomId = inputs.SalesUomId,
                            PurchaseUomId = inputs.PurchaseUomId,
                            CostMethod = costMethod,
                            StandardCost = canSeeCost ? req.StandardCost.GetValueOrDefault() : 0m,
                            MinPrice = req.MinPrice,
                            VatId = inputs.VatId,
                            TrackBatch = req.TrackBatch,
                            TrackExpiry = req.TrackExpiry,
                            TrackSerial = req.TrackSerial,
                            ReorderLevel = req.ReorderLevel,
                            ReorderQty = req.ReorderQty,
                            MinimumStock = req.MinimumStock,
                            MaximumStock = req.MaximumStock,
                            Image = req.Image != null && req.Image.Length > 0 ? req.Image : null,
                            Notes = req.Notes,
                            HsCode = req.HsCode,
                            WarrantyMonths = req.WarrantyMonths,
                            TaxCategoryCode = string.IsNullOrWhiteSpace(req.TaxCategoryCode) ? null : req.TaxCategoryCode.Trim(),
                            RcmCategoryId = inputs.RcmCategoryId,
                            RcmExcluded = req.RcmExcluded,
                            UserId = userId,
                            GarageJson = garageJson
                        },
                        tx,
                        cancellationToken: ct));

                    // Child rows are tied to the new id and the base UOM. A non-null result aborts
                    // the create, and the undisposed transaction discards the item row.
                    var childError = await SaveItemChildrenAsync(conn, tx, companyId, id, inputs.BaseUomId,
                        req.Uoms, req.Barcodes, req.AltCodes, req.AltProducts, userId, ct);
                    if (childError != null)
                    {
                        return childError;
                    }

                    // The default price is keyed to the sales UOM when one is resolved, otherwise
                    // to the base UOM.
                    await UpsertDefaultPriceAsync(conn, tx, companyId, id, inputs.SalesUomId ?? inputs.BaseUomId, req.MinPrice, userId, ct);
                }
                catch (PostgresException ex) when (ex.SqlState == "23505")
                {
                    // SQL state 23505 is PostgreSQL's unique violation. A constraint name
                    // containing "barcode" is reported as a clash with a recycle-bin item's
                    // barcode. Any other name, or a null name, is reported as a code conflict with
                    // a deleted item.
                    return ex.ConstraintName?.Contains("barcode", StringComparison.OrdinalIgnoreCase) ?? false
                        ? ApiErrors.Validation("One of these barcodes belongs to a deleted item in the recycle bin. Restore that item, or permanently delete it there, before reusing the barcode.")
                        : ApiErrors.DeletedCodeConflict("item", code);
                }

                // The commit happens only after the insert, the children and the default price
                // have all succeeded.
                await tx.CommitAsync(ct);

                // The read-back runs on the same connection after commit, outside the transaction,
                // and applies the same cost visibility as the insert.
                var dto = await GetByIdOrNullAsync(conn, companyId, id, canSeeCost, ct);
                return Results.Created($"/api/v1/items/{id}", dto);
            }
    }
}
