/*
 * Saves the parts of an item that hang off the item row and resolves the company lookups the item
 * form refers to. SaveItemChildrenAsync rebuilds the unit table, barcodes, alternative numbers and
 * alternative products inside the caller's transaction. It returns a validation result at the
 * first bad row and null when all rows were written. Units are written first, then read back,
 * because the default-unit and barcode-unit checks run against that read-back set.
 * UpsertDefaultPriceAsync and ResolveOrCreateCompanyMasterAsync are independent helpers that run
 * on the same connection and transaction.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

/// <summary>
/// Item master — the create/edit/list API behind the Item Master page and the stock menu's
/// master-data screens. Captures the item + its unit table
/// (multi-UOM: conversion to base, sales/purchase defaults), barcodes, category lookup, and the
/// default selling price lands on the company's default sales price list. All secret-free.
/// </summary>
internal static partial class ItemsApi
{
    /// <summary>
    /// Persists an item's unit table, barcodes, alternative numbers and alternative products;
    /// returns a validation error result, or null when everything saved.
    /// </summary>
    private static async Task<IResult?> SaveItemChildrenAsync(
       NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid itemId,
       Guid baseUomId, Guid? salesUomId, Guid? purchaseUomId,
       List<Contracts.ItemUomRequest>? uoms, List<Contracts.ItemBarcodeRequest>? barcodes,
       List<Contracts.ItemAltCodeRequest>? altCodes, List<Contracts.ItemAltProductRequest>? altProducts,
       Guid userId, CancellationToken ct)
    {
        // The unit table is keyed by unit; the base unit is implicit (factor 1) and rows may only
        // build positive multiples up from it. A null list leaves the existing rows untouched; an
        // empty list resets the table to the base unit alone.
        var units = new Dictionary<Guid, (decimal factor, bool barcodeAble, bool salesDefault, bool purchaseDefault)>
        {
            // The base unit is seeded with factor 1, barcode-able and no default flags, so it is
            // always written even when no row names it. A row that names the base unit replaces
            // these flags but must keep factor 1.
            [baseUomId] = (1m, true, false, false),
        };
        // Duplicates are checked on resolved unit ids rather than on raw codes, so two rows that
        // resolve to the same unit are rejected.
        var seenUoms = new HashSet<Guid>();
        foreach (var row in uoms ?? [])
        {
            // Rows with a blank unit code are skipped silently rather than rejected.
            if (string.IsNullOrWhiteSpace(row.UomCode)) continue;
            // A zero or negative factor fails before any unit is resolved. For example, BOX with
            // factor 0 returns a validation error.
            if (row.Factor <= 0) return ApiErrors.Validation($"factor for UOM '{row.UomCode}' must be greater than zero.");
            // This can run before a later row fails validation, so its effects are part of the
            // transaction the caller owns.
            var uomId = await ResolveOrCreateUomAsync(conn, tx, row.UomCode, null, false, 0, userId, ct);
            if (!seenUoms.Add(uomId)) return ApiErrors.Validation($"UOM '{row.UomCode.Trim().ToUpperInvariant()}' is listed more than once.");
            // For example, if the base unit is KG, a row "KG" with factor 2 is rejected, while
            // "KG" with factor 1 only updates its flags.
            if (uomId == baseUomId && row.Factor != 1m)
                return ApiErrors.Validation($"the base UOM '{row.UomCode.Trim().ToUpperInvariant()}' must have factor 1.");
            // The tuple order is factor, barcode-able, sales default, purchase default, matching
            // the insert parameters below.
            units[uomId] = (row.Factor, row.BarcodeAble, row.IsSalesDefault, row.IsPurchaseDefault);
        }
        // When no list is sent, only the base row is reinstated with factor 1. On conflict this
        // does not change barcode_able or the default flags, so a live base row keeps those.
        if (uoms is null)
        {
            await conn.ExecuteAsync(
   new CommandDefinition("""
INSERT INTO item_uom (item_id, uom_id, factor, barcode_able, is_sales_default, is_purchase_default, updated_by)
VALUES (@ItemId, @UomId, 1, true, false, false, @UserId)
ON CONFLICT (item_id, uom_id) DO UPDATE
SET factor = 1, is_deleted = false, updated_by = EXCLUDED.updated_by
""", new { ItemId = itemId, UomId = baseUomId, UserId = userId },
  transaction: tx, cancellationToken: ct));
            // Clearing the map makes the upsert loop below write nothing, so non-base rows stay
            // exactly as they were.
            units.Clear();
        }
        else
        {
            // Soft-delete rows the caller no longer lists.
            await conn.ExecuteAsync(
               new CommandDefinition(
   "UPDATE item_uom SET is_deleted = true, updated_by = @UserId WHERE item_id = @ItemId AND NOT is_deleted",
               new { ItemId = itemId, UserId = userId }, transaction: tx, cancellationToken: ct));
        }
        // Each upsert revives a row soft-deleted just above by setting is_deleted false. For
        // example, base KG and rows [BOX 12] leave live rows KG factor 1 and BOX factor 12, and
        // any other unit stays deleted.
        foreach (var (uomId, u) in units)
            await conn.ExecuteAsync(
               new CommandDefinition("""
INSERT INTO item_uom
  (item_id, uom_id, factor, barcode_able, is_sales_default, is_purchase_default, updated_by)
VALUES
  (@ItemId, @UomId, @Factor, @BarcodeAble, @SalesDefault, @PurchaseDefault, @UserId)
ON CONFLICT (item_id, uom_id) DO UPDATE
SET factor = EXCLUDED.factor,
    barcode_able = EXCLUDED.barcode_able,
    is_sales_default = EXCLUDED.is_sales_default,
    is_purchase_default = EXCLUDED.is_purchase_default,
    is_deleted = false,
    updated_by = EXCLUDED.updated_by
""", new
               {
                   ItemId = itemId,
                   UomId = uomId,
                   Factor = u.factor,
                   BarcodeAble = u.barcodeAble,
                   SalesDefault = u.salesDefault,
                   PurchaseDefault = u.purchaseDefault,
                   UserId = userId
               }, transaction: tx, cancellationToken: ct));
        // This is read after the writes, so with a null unit list it also contains the item's
        // earlier live units. It is the set used both for the default-unit check and for the
        // barcode unit check.
        var gridUomIds = (await conn.QueryAsync<Guid>(
   new CommandDefinition("SELECT uom_id FROM item_uom WHERE item_id = @ItemId AND NOT is_deleted",
               new { ItemId = itemId }, transaction: tx, cancellationToken: ct))).ToHashSet();
        // A chosen default unit must be one of this item's units.
        foreach (var (id, role) in new[] { (salesUomId, "Sales"), (purchaseUomId, "Purchase") })
            if (id is { } uomId && !gridUomIds.Contains(uomId))
            {
                // The code is fetched only to word the error message.
                var unitCode = await conn.ExecuteScalarAsync<string>(
                       new CommandDefinition("SELECT code FROM uom WHERE id = @Id", new { Id = uomId }, transaction: tx,
                           cancellationToken: ct));
                // Returning here does not undo the unit writes above. They remain in the caller's
                // transaction.
                return ApiErrors.Validation(
                    $"{role} unit '{unitCode}' is not one of this item's units. Add '{unitCode}' to the item's unit table with its conversion to the base unit first, then choose it as the {role.ToLowerInvariant()} unit.");
            }
        // Promote the chosen non-base default's row flag (the grid alone can't know which of
        // several non-base units is the default). Base-unit defaults are the grid's own flags.
        // Only while the item holds no other role for that slot — never overrides a deliberate
        // multi-role setup.
        foreach (var (id, flag) in new[] { (salesUomId, "is_sales_default"), (purchaseUomId, "is_purchase_default") })
            if (id is { } uomId && uomId != baseUomId)
                await conn.ExecuteAsync(
                       new CommandDefinition($"""
UPDATE item_uom SET {flag} = true, updated_by = @UserId
WHERE item_id = @ItemId AND uom_id = @UomId AND NOT is_deleted
  AND NOT EXISTS (SELECT 1 FROM item_uom x WHERE x.item_id = @ItemId AND NOT x.is_deleted AND x.{flag})
""", new { ItemId = itemId, UomId = uomId, UserId = userId }, transaction: tx, cancellationToken: ct));

        // With a null barcode list, existing barcodes are kept and the loop below has nothing to
        // do. With an empty list, all of them are soft-deleted.
        if (barcodes is not null)
            await conn.ExecuteAsync(
               new CommandDefinition(
   "UPDATE item_barcode SET is_deleted = true, updated_by = @UserId WHERE item_id = @ItemId AND NOT is_deleted",
               new { ItemId = itemId, UserId = userId }, transaction: tx, cancellationToken: ct));
        // The comparison is ordinal and runs after trimming, so " ABC" and "ABC" collide but "abc"
        // and "ABC" do not.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Blank entries are dropped before indexing, so index 0 is the first non-blank barcode.
        var inputs = (barcodes ?? []).Where(b => !string.IsNullOrWhiteSpace(b.Barcode)).ToList();
        for (var i = 0; i < inputs.Count; i++)
        {
            var b = inputs[i];
            var barcode = b.Barcode.Trim();
            if (!seen.Add(barcode)) return ApiErrors.Validation($"duplicate barcode '{barcode}' in this item.");
            // A missing kind defaults to CODE128. A given kind is uppercased before the set
            // lookup, so "ean13" is tested as "EAN13".
            var kind = string.IsNullOrWhiteSpace(b.Kind) ? "CODE128" : b.Kind.Trim().ToUpperInvariant();
            if (!BarcodeKinds.Contains(kind)) return ApiErrors.Validation($"barcode kind '{kind}' is not supported.");
            // The lookup spans all items because a barcode is unique on its own, which is also the
            // conflict key of the insert below. The nullable tuple gives null when no row exists.
            var existing = await conn.QuerySingleOrDefaultAsync<(Guid ItemId, bool IsDeleted)?>(
               new CommandDefinition("SELECT item_id AS ItemId, is_deleted AS IsDeleted FROM item_barcode WHERE barcode = @Barcode",
                   new { Barcode = barcode }, transaction: tx, cancellationToken: ct));
            // Only a live row on another item blocks the save. A soft-deleted row on another item
            // is taken over by the upsert, and this item's own rows were just soft-deleted and are
            // revived.
            if (existing is { IsDeleted: false } active && active.ItemId != itemId)
                return ApiErrors.Validation($"barcode '{barcode}' already belongs to another item.");
            // Without a unit code the barcode is stored with a null unit.
            Guid? unitId = null;
            if (!string.IsNullOrWhiteSpace(b.UomCode))
            {
                unitId = await ResolveOrCreateUomAsync(conn, tx, b.UomCode, null, false, 0, userId, ct);
                // The unit may have been created by the resolve call, but it must already be a
                // live unit of this item.
                if (!gridUomIds.Contains(unitId.Value))
                    return ApiErrors.Validation(
                        $"barcode '{barcode}' is tied to unit '{b.UomCode.Trim().ToUpperInvariant()}', which is not one of this item's units. Add the unit to the item's unit table first.");
            }
            // A flagged barcode is primary; the first barcode is primary only when none is flagged.
            // For example, with [A, B flagged, C], only B is stored as primary.
            await conn.ExecuteAsync(
               new CommandDefinition("""
INSERT INTO item_barcode (item_id, uom_id, barcode, kind, is_primary, updated_by)
VALUES (@ItemId, @UomId, @Barcode, @Kind, @IsPrimary, @UserId)
ON CONFLICT (barcode) DO UPDATE
SET item_id = EXCLUDED.item_id,
    uom_id = EXCLUDED.uom_id,
    kind = EXCLUDED.kind,
    is_primary = EXCLUDED.is_primary,
    is_deleted = false,
    updated_by = EXCLUDED.updated_by
""", new { ItemId = itemId, UomId = unitId, Barcode = barcode, Kind = kind, IsPrimary = b.IsPrimary || (i == 0 && !inputs.Any(x => x.IsPrimary)), UserId = userId },
   transaction: tx, cancellationToken: ct));
        }
        // Alternative numbers (supplier cross-refs + manual extras).
        if (altCodes is not null)
            await conn.ExecuteAsync(
               new CommandDefinition("UPDATE item_alt_code SET is_deleted = true, updated_by = @UserId WHERE item_id = @ItemId AND NOT is_deleted",
               new { ItemId = itemId, UserId = userId }, transaction: tx, cancellationToken: ct));
        // The key pairs a code with its supplier, so the same code may appear once per supplier
        // and once with no supplier.
        var seenAlt = new HashSet<(string, Guid?)>();
        foreach (var a in (altCodes ?? []).Where(a => !string.IsNullOrWhiteSpace(a.Code)))
        {
            var code = a.Code.Trim();
            // A null supplier marks a manual alternative number.
            Guid? supplierId = null;
            if (!string.IsNullOrWhiteSpace(a.SupplierCode))
            {
                // Only live parties of this company whose kind is SUPPLIER or BOTH match the code.
                supplierId = await conn.ExecuteScalarAsync<Guid?>(
                   new CommandDefinition("SELECT id FROM party WHERE company_id = @CompanyId AND code = @Code AND kind IN ('SUPPLIER', 'BOTH') AND NOT is_deleted",
                       new { CompanyId = companyId, Code = a.SupplierCode.Trim() }, transaction: tx, cancellationToken: ct));
                // An unknown code stops the save.
                if (supplierId is null) return ApiErrors.Validation($"Unknown supplier code '{a.SupplierCode}'.");
            }
            // The check runs after the supplier is resolved, so it compares supplier ids rather
            // than supplier code strings.
            if (!seenAlt.Add((code, supplierId))) return ApiErrors.Validation($"duplicate alternative number '{code}' in this item.");
            // The label is trimmed, and a blank label is stored as null. An existing row gets the
            // new label and is revived.
            await conn.ExecuteAsync(
               new CommandDefinition("""
INSERT INTO item_alt_code (item_id, supplier_id, code, label, updated_by)
VALUES (@ItemId, @SupplierId, @Code, @Label, @UserId)
ON CONFLICT (item_id, code, supplier_id) DO UPDATE
SET label = EXCLUDED.label,
    is_deleted = false,
    updated_by = EXCLUDED.updated_by
""", new { ItemId = itemId, SupplierId = supplierId, Code = code, Label = string.IsNullOrWhiteSpace(a.Label) ? null : a.Label.Trim(), UserId = userId },
   transaction: tx, cancellationToken: ct));
        }
        // Alternative products.
        if (altProducts is not null)
            await conn.ExecuteAsync(
               new CommandDefinition("UPDATE item_alt_product SET is_deleted = true, updated_by = @UserId WHERE item_id = @ItemId AND NOT is_deleted",
               new { ItemId = itemId, UserId = userId }, transaction: tx, cancellationToken: ct));
        // Duplicates are detected by resolved item id, so two codes for one item are caught.
        var seenAltProduct = new HashSet<Guid>();
        foreach (var a in (altProducts ?? []).Where(a => !string.IsNullOrWhiteSpace(a.ItemCode)))
        {
            var code = a.ItemCode.Trim();
            // The item is looked up by its exact trimmed code among this company's live items.
            var altItemId = await conn.ExecuteScalarAsync<Guid?>(
               new CommandDefinition("SELECT id FROM item WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                   new { CompanyId = companyId, Code = code }, transaction: tx, cancellationToken: ct));
            if (altItemId is null) return ApiErrors.Validation($"Unknown item code '{code}'.");
            // This compares against the item being saved.
            if (altItemId == itemId) return ApiErrors.Validation("An item cannot be its own alternative product.");
            // A duplicate alternative product stops the save.
            if (!seenAltProduct.Add(altItemId.Value)) return ApiErrors.Validation($"duplicate alternative product '{code}' in this item.");
            await conn.ExecuteAsync(
               new CommandDefinition("""
INSERT INTO item_alt_product (item_id, alt_item_id, updated_by)
VALUES (@ItemId, @AltItemId, @UserId)
ON CONFLICT (item_id, alt_item_id) DO UPDATE
SET is_deleted = false,
    updated_by = EXCLUDED.updated_by
""", new { ItemId = itemId, AltItemId = altItemId.Value, UserId = userId }, transaction: tx, cancellationToken: ct));
        }
        // Null tells the caller that every child row was written.
        return null;
    }

    /// <summary>
    /// Writes the item's default selling price onto the company's default sales price list.
    /// No-ops when the form carried no price or the company has no default sales list yet.
    /// </summary>
    internal static async Task UpsertDefaultPriceAsync(NpgsqlConnection conn,
                                                       NpgsqlTransaction tx, Guid companyId, Guid itemId,
                                                       Guid uomId, decimal? price, Guid userId, CancellationToken ct)
    {
        // A null price leaves existing rates untouched.
        if (price is null) return;
        // If several default sales lists exist, the first by name is used, which keeps the choice
        // stable between saves.
        var priceListId = await conn.ExecuteScalarAsync<Guid?>(
               new CommandDefinition("""
SELECT id FROM price_list
WHERE company_id = @CompanyId AND kind = 'SALES' AND is_default AND is_active AND NOT is_deleted
ORDER BY name LIMIT 1
""", new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // Without a default sales list, no rate is written and no error is raised.
        if (priceListId is null) return;
        // The rate has min_qty 0 and starts on the company's local date from talroria_local_today.
        // A second save on the same day overwrites that day's rate, and a save on a later day adds
        // a row with the new start date.
        await conn.ExecuteAsync(
               new CommandDefinition("""
INSERT INTO price_list_rate (price_list_id, item_id, uom_id, rate, min_qty, valid_from, updated_by)
VALUES (@PriceListId, @ItemId, @UomId, @Rate, 0, talroria_local_today(@CompanyId), @UserId)
ON CONFLICT (price_list_id, item_id, uom_id, min_qty, valid_from) DO UPDATE
SET rate = EXCLUDED.rate, is_deleted = false, updated_by = EXCLUDED.updated_by
""", new { PriceListId = priceListId, ItemId = itemId, UomId = uomId, Rate = price.Value, UserId = userId,
                   CompanyId = companyId }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Resolves a company-master reference editor-style (match by code, then name, else
    /// create; a plain name gets a cleaned code), optionally with display columns (the POS-tile
    /// settings). <paramref name="honourCode"/> keeps a deliberately-typed code (a custom UOM
    /// code carries a '-' that auto-generated codes never do) instead of deriving one from the
    /// name.
    /// </summary>
    private static async Task<Guid?> ResolveOrCreateCompanyMasterAsync(NpgsqlConnection conn,
                                                                       NpgsqlTransaction tx, Guid companyId, Guid userId, string table, string prefix, string codeOrName,
                                                                       string? explicitName, string? nameAr, string? posTileColor, int displayOrder, bool showInPos,
                                                                       CancellationToken ct, bool honourCode = false, bool? isActive = null, string? presetCode = null)
    {
        // When both inputs are blank, nothing is looked up or created.
        if (string.IsNullOrWhiteSpace(codeOrName) && string.IsNullOrWhiteSpace(explicitName)) return null;
        // codeOrName wins over explicitName. For example, codeOrName "  " with explicitName "
        // Dairy " gives hint "Dairy".
        var hint = (string.IsNullOrWhiteSpace(codeOrName) ? explicitName! : codeOrName).Trim();
        var code = CleanCode(hint);
        // The search uses both the cleaned code and the raw hint. A match is returned as it is,
        // without updating its name, Arabic name or POS columns.
        var existing = await FindCompanyMasterAsync(conn, tx, companyId, table, code, hint, ct);
        if (existing is not null) return existing;
        // A preset code is used as it is. Otherwise the code series kind comes from the table, and
        // any table other than group or brand uses ITEM_CATEGORY. The typed code is passed on only
        // when it is honoured or contains a '-'.
        var newCode = presetCode ?? await QuickMasterCodeAsync(conn, tx, companyId, userId,
                    table switch { "item_group" => "ITEM_GROUP", "item_brand" => "ITEM_BRAND", _ => "ITEM_CATEGORY" },
                    honourCode || code.Contains('-') ? code : null, ct);
        // With no explicit name, the hint becomes the name, so typing "Dairy" creates a record
        // named "Dairy".
        var name = string.IsNullOrWhiteSpace(explicitName) ? hint : explicitName.Trim();
        // Only categories store the POS tile colour, display order and show-in-POS values. Other
        // tables ignore these arguments.
        if (table == "item_category")
        {
            // A null isActive is stored as true through COALESCE.
            var created = await conn.ExecuteScalarAsync<Guid>(
               new CommandDefinition("""
INSERT INTO item_category
  (company_id, code, name, name_ar, pos_tile_color, display_order, show_in_pos, is_active, updated_by)
VALUES
  (@CompanyId, @Code, @Name, @NameAr, @PosTileColor, @DisplayOrder, @ShowInPos, COALESCE(@IsActive, true), @UserId)
RETURNING id
""", new
               {
                   CompanyId = companyId, Code = newCode, Name = name, NameAr = nameAr,
                   PosTileColor = posTileColor, DisplayOrder = displayOrder, ShowInPos = showInPos,
                   IsActive = isActive, UserId = userId
               }, transaction: tx, cancellationToken: ct));
            // The new id is returned to the caller.
            return created;
        }
        else
        {
            // This shared insert serves the non-category tables and writes only code, name, Arabic
            // name and active flag.
            var created = await conn.ExecuteScalarAsync<Guid>(
new CommandDefinition($"INSERT INTO {table} (company_id, code, name, name_ar, is_active, updated_by) VALUES (@CompanyId, @Code, @Name, @NameAr, COALESCE(@IsActive, true), @UserId) RETURNING id",
                   new { CompanyId = companyId, Code = newCode, Name = name, NameAr = nameAr, IsActive = isActive, UserId = userId }, transaction: tx, cancellationToken: ct));
            // The new id is returned to the caller.
            return created;
        }
    }
}
