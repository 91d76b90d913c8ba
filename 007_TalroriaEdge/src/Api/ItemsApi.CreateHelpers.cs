/*
 * Persists the child lists of an item (units of measure, barcodes, alternative codes, alternative
 * products) inside the caller's transaction, and resolves or creates the masters those lists refer
 * to. SaveItemChildrenAsync handles each list the same way: it soft-deletes every live child row
 * of the item, then upserts each input row, setting is_deleted back to false. Rows still listed
 * survive; omitted ones stay deleted. Unit codes and barcode unit codes go through
 * ResolveOrCreateUomAsync, which may insert uom rows. ResolveOrCreateCompanyMasterAsync does the
 * same for a company-scoped table, taking generated codes from NextCodeAsync. GetByIdOrNullAsync
 * reads a single item back as an ItemDto.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Api;

internal static partial class ItemsApi
{
    /// <summary>
    /// Returns null on success or a validation result at the first bad input. On a validation
    /// return, writes already made stay pending in tx, so whether anything is committed is up to
    /// the caller.
    /// </summary>
    private static async Task<IResult?> SaveItemChildrenAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid itemId,
        Guid baseUomId, List<ItemUomRequest> uoms, List<ItemBarcodeRequest> barcodes, List<ItemAltCodeRequest> altCodes,
        List<ItemAltProductRequest> altProducts, Guid userId, CancellationToken ct)
    {
        // Keyed by resolved unit id, so two rows naming the same unit collapse into one entry and
        // the last row wins.
        var units = new Dictionary<Guid, (decimal Factor, bool Barcodeable, bool SalesDefault, bool PurchaseDefault)>();
        // The base unit always gets factor 1, is barcode-able and is not a default. A uoms row
        // that resolves to the base unit overwrites this entry, its factor included.
        units[baseUomId] = (1m, true, false, false);
        foreach (var row in uoms ?? [])
        {
            // Rows with a blank code are skipped silently rather than rejected.
            if (string.IsNullOrWhiteSpace(row.UomCode)) continue;
            // A factor of zero or below is rejected before the unit table is touched, but units
            // created for earlier rows remain in the transaction.
            if (row.Factor <= 0) return ApiErrors.Validation($"factor for UOM '{row.UomCode}' must be greater than zero.");
            // May insert a new uom row that is not tied to any company, with decimals disallowed.
            var uomId = await ResolveOrCreateUomAsync(conn, tx, row.UomCode, null, false, 0, userId, ct);
            units[uomId] = (row.Factor, row.BarcodeAble, row.IsSalesDefault, row.IsPurchaseDefault);
        }

        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE item_uom SET is_deleted = true, updated_by = @UserId WHERE item_id = @ItemId AND NOT is_deleted",
            new { ItemId = itemId, UserId = userId }, tx, cancellationToken: ct));
        // Because the conflict target is (item_id, uom_id), a unit soft-deleted just above is
        // revived with the new values instead of being inserted a second time.
        foreach (var (uomId, unit) in units)
            await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO item_uom
  (item_id, uom_id, factor, barcode_able, is_sales_default, is_purchase_default, updated_by)
VALUES
  (@ItemId, @UomId, @Factor, @BarcodeAble, @SalesDefault, @PurchaseDefault, @UserId)
ON CONFLICT (item_id, uom_id) DO UPDATE
SET factor = EXCLUDED.factor,
    barcode_able = EXCLUDED.barcode_able,
    is_sales_default = EXCLUDED.is_sales_default,
    is_purchase_default = EXCLUDED.is_purchase_default,
    is_deleted = false,
    updated_by = EXCLUDED.updated_by",
                new { ItemId = itemId, UomId = uomId, unit.Factor, BarcodeAble = unit.Barcodeable, unit.SalesDefault, unit.PurchaseDefault, UserId = userId },
                tx, cancellationToken: ct));

        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE item_barcode SET is_deleted = true, updated_by = @UserId WHERE item_id = @ItemId AND NOT is_deleted",
            new { ItemId = itemId, UserId = userId }, tx, cancellationToken: ct));
        // Barcodes are compared ordinally after trimming, so "abc" and "ABC" count as different
        // barcodes.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Blank barcodes are dropped before indexing, so i == 0 below refers to the first
        // non-blank barcode.
        var inputs = (barcodes ?? []).Where(b => !string.IsNullOrWhiteSpace(b.Barcode)).ToList();
        for (var i = 0; i < inputs.Count; i++)
        {
            var b = inputs[i];
            var barcode = b.Barcode.Trim();
            if (!seen.Add(barcode)) return ApiErrors.Validation($"duplicate barcode '{barcode}' in this item.");
            // Kind defaults to CODE128 and is upper-cased before the BarcodeKinds check, so
            // "ean13" is checked as "EAN13".
            var kind = string.IsNullOrWhiteSpace(b.Kind) ? "CODE128" : b.Kind.Trim().ToUpperInvariant();
            if (!BarcodeKinds.Contains(kind)) return ApiErrors.Validation($"barcode kind '{kind}' is not supported.");
            // The lookup ignores company, matching the ON CONFLICT (barcode) target below, which
            // treats a barcode as unique across the whole table.
            var owner = await conn.QuerySingleOrDefaultAsync<(Guid ItemId, bool IsDeleted)?>(new CommandDefinition(
                "SELECT item_id AS ItemId, is_deleted AS IsDeleted FROM item_barcode WHERE barcode = @Barcode", new { Barcode = barcode }, tx, cancellationToken: ct));
            // A deleted row owned by another item may be taken over, because the upsert rewrites
            // its item_id. This item's own rows were soft-deleted above, so re-saving its barcodes
            // passes this check.
            if (owner != null && !owner.Value.IsDeleted && owner.Value.ItemId != itemId)
                return ApiErrors.Validation($"barcode '{barcode}' already belongs to another item.");
            Guid? uomId = null;
            if (!string.IsNullOrWhiteSpace(b.UomCode))
                uomId = await ResolveOrCreateUomAsync(conn, tx, b.UomCode, null, false, 0, userId, ct);
            // The first non-blank barcode is always stored as primary. Later ones are primary only
            // when flagged, so more than one row can be primary.
            await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO item_barcode (item_id, uom_id, barcode, kind, is_primary, updated_by)
VALUES (@ItemId, @UomId, @Barcode, @Kind, @IsPrimary, @UserId)
ON CONFLICT (barcode) DO UPDATE
SET item_id = EXCLUDED.item_id,
    uom_id = EXCLUDED.uom_id,
    kind = EXCLUDED.kind,
    is_primary = EXCLUDED.is_primary,
    is_deleted = false,
    updated_by = EXCLUDED.updated_by",
                new { ItemId = itemId, UomId = uomId, Barcode = barcode, Kind = kind, IsPrimary = b.IsPrimary || i == 0, UserId = userId }, tx, cancellationToken: ct));
        }

        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE item_alt_code SET is_deleted = true, updated_by = @UserId WHERE item_id = @ItemId AND NOT is_deleted",
            new { ItemId = itemId, UserId = userId }, tx, cancellationToken: ct));
        // The duplicate key is code plus resolved supplier, so the same code may appear once with
        // no supplier and once for each supplier.
        var seenAlt = new HashSet<(string, Guid?)>();
        var altInputs = (altCodes ?? []).Where(a => !string.IsNullOrWhiteSpace(a.Code)).ToList();
        foreach (var alt in altInputs)
        {
            var code = alt.Code.Trim();
            Guid? supplierId = null;
            if (!string.IsNullOrWhiteSpace(alt.SupplierCode))
            {
                // Only live parties of this company whose kind is SUPPLIER or BOTH qualify.
                supplierId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                    "SELECT id FROM party WHERE company_id = @CompanyId AND code = @Code AND kind IN ('SUPPLIER', 'BOTH') AND NOT is_deleted",
                    new { CompanyId = companyId, Code = alt.SupplierCode.Trim() }, tx, cancellationToken: ct));
                if (supplierId == null) return ApiErrors.Validation($"Unknown supplier code '{alt.SupplierCode}'.");
            }
            // The check runs after the supplier is resolved, so it compares supplier ids rather
            // than the raw supplier codes.
            if (!seenAlt.Add((code, supplierId)))
                return ApiErrors.Validation($"duplicate alternative number '{code}' in this item.");
            // A blank label is stored as NULL, and a revived row takes the new label.
            await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO item_alt_code (item_id, supplier_id, code, label, updated_by)
VALUES (@ItemId, @SupplierId, @Code, @Label, @UserId)
ON CONFLICT (item_id, code, supplier_id) DO UPDATE
SET label = EXCLUDED.label,
    is_deleted = false,
    updated_by = EXCLUDED.updated_by",
                new { ItemId = itemId, SupplierId = supplierId, Code = code, Label = string.IsNullOrWhiteSpace(alt.Label) ? null : alt.Label.Trim(), UserId = userId }, tx, cancellationToken: ct));
        }

        // Alternative products: one-way, by item code.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE item_alt_product SET is_deleted = true, updated_by = @UserId WHERE item_id = @ItemId AND NOT is_deleted",
            new { ItemId = itemId, UserId = userId }, tx, cancellationToken: ct));
        var seenAltProduct = new HashSet<Guid>();
        foreach (var alt in (altProducts ?? []).Where(a => !string.IsNullOrWhiteSpace(a.ItemCode)))
        {
            var altCode = alt.ItemCode.Trim();
            // The alternative must be a live item of the same company. A code that matches only a
            // deleted item is reported as unknown.
            var altItemId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM item WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                new { CompanyId = companyId, Code = altCode }, tx, cancellationToken: ct));
            if (altItemId == null) return ApiErrors.Validation($"Unknown item code '{altCode}'.");
            if (altItemId == itemId) return ApiErrors.Validation("An item cannot be its own alternative product.");
            if (!seenAltProduct.Add(altItemId.Value))
                return ApiErrors.Validation($"duplicate alternative product '{altCode}' in this item.");
            // Only the item_id to alt_item_id row is written or revived. The alternative item's
            // own list is left unchanged.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO item_alt_product (item_id, alt_item_id, updated_by) VALUES (@ItemId, @AltItemId, @UserId) ON CONFLICT (item_id, alt_item_id) DO UPDATE SET is_deleted = false, updated_by = EXCLUDED.updated_by",
                new { ItemId = itemId, AltItemId = altItemId.Value, UserId = userId }, tx, cancellationToken: ct));
        }

        // Null tells the caller that every list was saved.
        return null;
    }

    /// <summary>
    /// Resolves a company master by code or name and creates it when it is unknown;
    /// a new record keeps a given code that holds a dash, otherwise it gets the next prefixed code.
    /// </summary>
    private static async Task<Guid?> ResolveOrCreateCompanyMasterAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        string table, string prefix, string? codeOrName, string? explicitName, string? nameAr, string? posTileColor, int displayOrder, bool showInPos, CancellationToken ct)
    {
        // With both inputs blank nothing is looked up or created, and the caller gets null.
        if (string.IsNullOrWhiteSpace(codeOrName)
            && string.IsNullOrWhiteSpace(explicitName))
            return null;
        // codeOrName takes precedence; explicitName is searched only when codeOrName is blank.
        var text = (string.IsNullOrWhiteSpace(codeOrName) ? explicitName : codeOrName)!.Trim();
        var code = CleanCode(text);
        // The query matches either the cleaned code against upper(code) or the raw text against
        // the name, ignoring case. If several rows match, ORDER BY code picks the one with the
        // lowest code.
        var existingId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            $@"SELECT id FROM {table}
WHERE company_id = @CompanyId AND NOT is_deleted
  AND (upper(code) = @Code OR lower(name) = lower(@Text))
ORDER BY code LIMIT 1",
            new { CompanyId = companyId, Code = code, Text = text }, tx, cancellationToken: ct));
        if (existingId != null) return existingId.Value;

        // A cleaned code containing a dash is kept as given. Any other text, such as a plain name,
        // gets the next PREFIX-nnn code instead.
        var newCode = code.Contains('-') ? code : await NextCodeAsync(conn, tx, companyId, table, prefix, ct);
        // The stored name is explicitName when supplied, otherwise the text that was searched for.
        var name = string.IsNullOrWhiteSpace(explicitName) ? text : explicitName.Trim();
        // Only item_category stores the POS columns. For any other table, posTileColor,
        // displayOrder and showInPos are ignored.
        if (table == "item_category")
        {
            return await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(@"INSERT INTO item_category
  (company_id, code, name, name_ar, pos_tile_color, display_order, show_in_pos, updated_by)
VALUES
  (@CompanyId, @Code, @Name, @NameAr, @PosTileColor, @DisplayOrder, @ShowInPos, @UserId)
RETURNING id",
                new { CompanyId = companyId, Code = newCode, Name = name, NameAr = nameAr, PosTileColor = posTileColor, DisplayOrder = displayOrder, ShowInPos = showInPos, UserId = userId }, tx, cancellationToken: ct));
        }
        return await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            $@"INSERT INTO {table} (company_id, code, name, name_ar, updated_by)
VALUES (@CompanyId, @Code, @Name, @NameAr, @UserId)
RETURNING id",
            new { CompanyId = companyId, Code = newCode, Name = name, NameAr = nameAr, UserId = userId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Units are looked up and created without a company filter, so all companies share one set of
    /// uom rows.
    /// </summary>
    private static async Task<Guid> ResolveOrCreateUomAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string codeOrName, string? explicitName, bool allowDecimals, int decimals, Guid userId, CancellationToken ct)
    {
        // codeOrName must not be null. The callers in this file pass only non-blank codes.
        var text = codeOrName.Trim();
        var code = CleanCode(text);
        var existingId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(@"SELECT id FROM uom
WHERE NOT is_deleted AND (upper(code) = @Code OR lower(name) = lower(@Text))
ORDER BY code LIMIT 1",
            new { Code = code, Text = text }, tx, cancellationToken: ct));
        if (existingId != null) return existingId.Value;

        var name = string.IsNullOrWhiteSpace(explicitName) ? text : explicitName.Trim();
        // A new unit is stored under the cleaned code, with the original text as its name unless
        // explicitName is given.
        return await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(@"INSERT INTO uom (code, name, allow_decimals, decimals, updated_by)
VALUES (@Code, @Name, @AllowDecimals, @Decimals, @UserId)
RETURNING id",
            new { Code = code, Name = name, AllowDecimals = allowDecimals, Decimals = decimals, UserId = userId }, tx, cancellationToken: ct));
    }

    /// <summary>Next sequential <c>PREFIX-nnn</c> code for a master table.</summary>
    private static async Task<string> NextCodeAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string table, string prefix, CancellationToken ct)
    {
        // The next number is the highest numeric suffix among live PREFIX-nnn codes plus one.
        // Example: with GRP-001 and GRP-003 live, this yields GRP-004.
        var seq = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            $@"SELECT COALESCE(MAX(substring(code FROM length(@Prefix) + 2)::int), 0) + 1 FROM {table}
WHERE company_id = @CompanyId AND code ~ ('^' || @Prefix || '-[0-9]+$') AND NOT is_deleted",
            new { CompanyId = companyId, Prefix = prefix }, tx, cancellationToken: ct));
        // The "000" format pads to at least three digits: seq 7 gives PREFIX-007, and seq 1000
        // prints in full as PREFIX-1000.
        return $"{prefix}-{seq.ToString("000", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Returns null when the item is not found in the given company. No transaction is passed to
    /// this query.
    /// </summary>
    private static async Task<ItemDto?> GetByIdOrNullAsync(NpgsqlConnection conn, Guid companyId, Guid id, bool canSeeCost, CancellationToken ct)
    {
        // Cost comes back NULL for roles that may not see it.
        var dto = await conn.QuerySingleOrDefaultAsync<ItemDto>(new CommandDefinition(
            SelectItems(true, "") + "\n  AND i.id = @Id", new { CompanyId = companyId, Id = id, CanSeeCost = canSeeCost }, cancellationToken: ct));
        // Vehicle tags are parsed only when a row came back.
        if (dto != null) ParseVehicleTags(dto);
        return dto;
    }

}
