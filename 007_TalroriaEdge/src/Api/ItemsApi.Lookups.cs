/*
 * Provides shared helpers for the item master endpoints. They find or insert units of measure,
 * look up tax codes and company-scoped masters by code or name, and get master codes either from
 * typed text or by generating them. MasterOptionsAsync feeds the pickers: it walks group and
 * category hierarchies with recursive SQL and returns other masters as flat lists. An item's
 * detail is built from its main row, with its vehicle-tag JSON parsed, plus separate queries for
 * units, barcodes, alternate codes and substitutes. Most database helpers accept the caller's
 * optional transaction, so their reads and inserts join the caller's unit of work.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Npgsql;
using SkiaSharp;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Auth;
using Talroria.Edge.Data;

namespace Talroria.Edge.Api;

/// <summary>Item master API: lookups for pickers, quick-create from the document entry grid, and search for the Items screen.</summary>
internal static partial class ItemsApi
{
    /// <summary>
    /// The comparison is ordinal, so a kind sent as ean13 is not found unless it is uppercased
    /// first.
    /// </summary>
    private static readonly HashSet<string> BarcodeKinds = new(StringComparer.Ordinal)
    {
        "EAN13", "EAN8", "CODE128", "CODE39", "UPC", "QR", "DATAMATRIX",
    };

    /// <summary>
    /// Returns the id of a live unit that matches the input, and inserts one only when nothing
    /// matches. A unit matches on its uppercased code equal to the cleaned code, or on a
    /// case-insensitive name. Example: "Box 12" cleans to BOX-12, so it finds a unit coded BOX-12
    /// or one named "box 12". If several rows match, ORDER BY code LIMIT 1 always picks the same
    /// one.
    /// </summary>
    private static async Task<Guid> ResolveOrCreateUomAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        string codeOrName, string? explicitName, bool allowDecimals, int decimals, Guid userId, CancellationToken ct,
        bool? isActive = null)
    {
        var text = codeOrName.Trim();
        var code = CleanCode(text);
        var existing = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
SELECT id FROM uom
WHERE NOT is_deleted AND (upper(code) = @Code OR lower(name) = lower(@Text))
ORDER BY code LIMIT 1
""", new { Code = code, Text = text }, transaction: tx, cancellationToken: ct));
        if (existing is { } found) return found;

        // A new unit is named after the typed text unless an explicit name was given, while its
        // code is always the cleaned form.
        var name = string.IsNullOrWhiteSpace(explicitName) ? text : explicitName.Trim();
        // When isActive is null, COALESCE makes the new unit active, so only an explicit false
        // creates it inactive.
        return await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
INSERT INTO uom (code, name, allow_decimals, decimals, is_active, updated_by)
VALUES (@Code, @Name, @AllowDecimals, @Decimals, COALESCE(@IsActive, true), @UserId)
RETURNING id
""", new { Code = code, Name = name, AllowDecimals = allowDecimals, Decimals = decimals, IsActive = isActive, UserId = userId }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Unlike units, tax codes are only looked up, never created, and never matched by name. The
    /// stored code is compared without upper(), so it matches only if it is stored exactly as the
    /// trimmed, uppercased input. A missing, inactive or deleted code yields null.
    /// </summary>
    internal static Task<Guid?> ResolveTaxCodeAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, string code, CancellationToken ct)
        => conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM tax_code WHERE code = @Code AND is_active AND NOT is_deleted",
            new { Code = code.Trim().ToUpperInvariant() }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// The table name is spliced into the SQL text, so the table must have company_id, code, name
    /// and is_deleted columns. Code is compared with upper(code) as given, so callers pass it
    /// already uppercased, as CleanCode produces. Text is matched case-insensitively against the
    /// name.
    /// </summary>
    private static Task<Guid?> FindCompanyMasterAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        string table, string code, string text, CancellationToken ct)
        => conn.ExecuteScalarAsync<Guid?>(new CommandDefinition($"""
SELECT id FROM {table}
WHERE company_id = @CompanyId AND NOT is_deleted
  AND (upper(code) = @Code OR lower(name) = lower(@Text))
ORDER BY code LIMIT 1
""", new { CompanyId = companyId, Code = code, Text = text }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Returns a code for a quick-created master. A typed code is tried first, and a generated one
    /// is used when MasterCodes gives no code for it. The standalone or the transactional
    /// MasterCodes call is chosen by whether a transaction was passed.
    /// </summary>
    private static async Task<string> QuickMasterCodeAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid userId,
        string typeKey, string? typed, CancellationToken ct)
    {
        // A null typed value skips straight to generation, while an empty string still makes the
        // first call.
        if (typed is not null)
        {
            var decision = tx is null
                ? await MasterCodes.ResolveStandaloneAsync(conn, companyId, null, typeKey, typed, userId, default(ImportMode), ct)
                : await MasterCodes.ResolveForCreateAsync(conn, tx, companyId, null, typeKey, typed, userId, default(ImportMode), ct);
            if (decision.Code is not null) return decision.Code;
        }
        var generated = tx is null
            ? await MasterCodes.ResolveStandaloneAsync(conn, companyId, null, typeKey, null, userId, default(ImportMode), ct, forceGenerate: true)
            : await MasterCodes.ResolveForCreateAsync(conn, tx, companyId, null, typeKey, null, userId, default(ImportMode), ct, forceGenerate: true);
        // The null-forgiving operator relies on the forceGenerate call always returning a code.
        return generated.Code!;
    }

    /// <summary>The one master picker source.
    /// Group/category adds ParentCode/ParentName/Level/Path (the tree) + HasChildren; brand and UOM are flat
    /// lists, so Path shows their name and the pickers render a flat list.</summary>
    private static async Task<List<ItemMasterOptionDto>> MasterOptionsAsync(NpgsqlConnection conn, Guid companyId, string table, bool includePos, CancellationToken ct, string status = "ALL")
    {
        // Three column lists fill one DTO shape. With includePos, the POS tile fields are read and
        // the VAT code is null. Groups without POS read their default VAT code through the
        // tax_code join. Every other case fills the POS fields with fixed values: display order 0
        // and shown in POS.
        var posCols = includePos
            ? "g.id AS Id, g.code AS Code, g.name AS Name, g.name_ar AS NameAr, g.pos_tile_color AS PosTileColor, g.display_order AS DisplayOrder, g.show_in_pos AS ShowInPos, g.is_active AS IsActive, NULL::text AS DefaultVatCode, g.row_version AS RowVersion"
            : table == "item_group"
                ? "g.id AS Id, g.code AS Code, g.name AS Name, g.name_ar AS NameAr, NULL::text AS PosTileColor, 0 AS DisplayOrder, g.show_in_pos AS ShowInPos, g.is_active AS IsActive, tc.code AS DefaultVatCode, g.row_version AS RowVersion"
                : "g.id AS Id, g.code AS Code, g.name AS Name, g.name_ar AS NameAr, NULL::text AS PosTileColor, 0 AS DisplayOrder, true AS ShowInPos, g.is_active AS IsActive, NULL::text AS DefaultVatCode, g.row_version AS RowVersion";
        // Only the group column list refers to tc, so the tax_code join is added for groups alone.
        var join = table == "item_group" ? "LEFT JOIN tax_code tc ON tc.id = g.default_vat_code_id" : "";
        // countColumn is used only in the tree branch, so in practice it is only ever group_id or
        // category_id.
        var countColumn = table == "item_group" ? "group_id" : "category_id"; // brand/uom don't carry a tree
        if (table is "item_group" or "item_category")
        {
            // The walk starts at roots: rows with no parent, or whose parent is deleted or
            // missing, so children of a deleted parent come up at level 0 rather than vanishing.
            // Each step adds " › name" to the path and "/code" to the sort key, so a child sorted
            // as 01/02 follows its parent 01. The walk ignores is_active, so an active child of an
            // inactive parent keeps its full path. Depth stops at 16; rows in a parent cycle are
            // never reached and fall back to level 0, their own name and their own code.
            var tree = await conn.QueryAsync<ItemMasterOptionDto>(new CommandDefinition($"""
WITH RECURSIVE tree AS (
    SELECT g.id, 0 AS lvl, g.name::text AS path, g.code::text AS sortkey
    FROM {table} g
    WHERE g.company_id = @CompanyId AND NOT g.is_deleted
      AND (g.parent_id IS NULL
           OR NOT EXISTS (SELECT 1 FROM {table} p WHERE p.id = g.parent_id AND NOT p.is_deleted))
    UNION ALL
    SELECT c.id, t.lvl + 1, t.path || ' › ' || c.name, t.sortkey || '/' || c.code
    FROM {table} c JOIN tree t ON c.parent_id = t.id
    WHERE c.company_id = @CompanyId AND NOT c.is_deleted AND t.lvl < 16
)
SELECT {posCols},
       pa.code AS ParentCode, pa.name AS ParentName,
       COALESCE(t.lvl, 0) AS Level, COALESCE(t.path, g.name) AS Path,
       EXISTS (SELECT 1 FROM {table} ch WHERE ch.parent_id = g.id AND NOT ch.is_deleted) AS HasChildren,
       (SELECT count(*)::int FROM {table} ch WHERE ch.parent_id = g.id AND NOT ch.is_deleted) AS ChildCount,
       {(table == "item_group" ? "talroria_item_group_pos_visible(g.id)" : "true")} AS PosVisible,
       (SELECT count(*)::int FROM item it WHERE it.{countColumn} = g.id AND NOT it.is_deleted) AS ItemCount,
       (WITH RECURSIVE sub AS (
            SELECT g.id AS id, 0 AS d
            UNION ALL
            SELECT c.id, sub.d + 1 FROM {table} c JOIN sub ON c.parent_id = sub.id WHERE NOT c.is_deleted AND sub.d < 16)
        SELECT count(*)::int FROM item it WHERE it.{countColumn} IN (SELECT id FROM sub) AND NOT it.is_deleted) AS ItemCountTotal
FROM {table} g
LEFT JOIN tree t ON t.id = g.id
LEFT JOIN {table} pa ON pa.id = g.parent_id AND NOT pa.is_deleted
{join}
WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND {MasterActive.Clause("g.is_active")}
ORDER BY COALESCE(t.sortkey, g.code)
""", new { CompanyId = companyId, Status = status }, cancellationToken: ct));
            // ItemCountTotal walks each node's live descendants again, up to depth 16, and counts
            // the items that sit on the node or any of them.
            return tree.AsList();
        }
        // Flat masters report no parent, level 0 and no children. ChildCount and the item counts
        // are not selected, so they keep their DTO defaults. Active rows sort before inactive
        // ones.
        var flat = await conn.QueryAsync<ItemMasterOptionDto>(new CommandDefinition($"""
SELECT {posCols}, NULL::text AS ParentCode, NULL::text AS ParentName, 0 AS Level, g.name AS Path, false AS HasChildren
FROM {table} g
{join}
WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND {MasterActive.Clause("g.is_active")}
ORDER BY g.is_active DESC, g.code
""", new { CompanyId = companyId, Status = status }, cancellationToken: ct));
        return flat.AsList();
    }

    // Long (detail) description: returns the body text trimmed, or null when blank. The gate
    // is the Setting below.
    internal static string? CleanLongDescription(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    // Reads the Setting fresh on every check - no snapshot, so flipping it on/off takes effect
    // immediately.
    internal static async Task<bool> RequireLongDescriptionAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<bool?>(new CommandDefinition("""
SELECT (value->>'requireItemLongDescription')::boolean
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
""", new { CompanyId = companyId, Key = "document.entry" }, cancellationToken: ct)) == true;

    /// <summary>
    /// Returns a validation result only when no long description was supplied and the company
    /// setting requires one; null means carry on. Only null counts as missing, so a whitespace
    /// string passes unless it was first cleaned by CleanLongDescription. The null test comes first
    /// so the settings query is skipped whenever text is present.
    /// </summary>
    private static async Task<IResult?> LongDescriptionRefusalAsync(NpgsqlConnection conn, Guid companyId,
        string code, string? name, string? longDescription, CancellationToken ct)
    {
        if (longDescription is not null) return null;
        // RequireLongDescriptionAsync compares against true, so a missing settings row or key
        // counts as not required.
        if (!await RequireLongDescriptionAsync(conn, companyId, ct)) return null;
        // The item name travels in the message, so the refusal names its subject rather
        // than showing a bare item code.
        return ApiErrors.Validation($"longDescription is required for item '{code} - {name?.Trim()}': Settings > Document Entry > Require long description on items is on.");
    }

    /// <summary>Vehicle tags ride the item row as a JSON array (<c>item.vehicle_tags_json</c>).
    /// Parsing is tolerant: a malformed array (someone wrote directly to postgres, say) yields
    /// no tags rather than a 500 on every Items-screen open of that item.</summary>
    private static void ParseVehicleTags(ItemDto item)
    {
        // A blank column leaves VehicleTags untouched, not set to an empty list.
        if (string.IsNullOrWhiteSpace(item.VehicleTagsJson)) return;
        try
        {
            // A JSON null literal deserializes to null and also leaves the tags unset. Blank
            // entries are dropped, and non-string elements throw a JsonException, which is caught
            // below.
            var tags = JsonSerializer.Deserialize<List<string>>(item.VehicleTagsJson);
            if (tags is not null) item.VehicleTags = tags.Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        }
        catch (JsonException) { /* malformed - no tags, don't 500 */ }
    }

    /// <summary>Build the vehicle_tags_json blob from the Garage toggle's payload. An
    /// out-of-range number or tag refuses the payload wholesale (nothing saved). Null attrs
    /// yield no blob (the item was just turned off Garage).</summary>
    private static (string? Json, IResult? Error) GarageAttrsJson(ItemGarageAttrs? g)
    {
        // Null attributes mean no blob and no error.
        if (g is null) return (null, null);
        // A value passes the two-decimal test only if rounding it to 2 places does not change it.
        // For example, 1.25 passes, 1.255 fails, and 1000 fails the range. Each check returns the
        // first failure, and a null field skips its check.
        if (g.StandardHours is { } sh && (sh < 0m || sh > 999.99m || decimal.Round(sh, 2) != sh))
            return (null, ApiErrors.Validation("Standard time must be between 0 and 999.99 hours, with at most 2 decimals."));
        if (g.NextServiceKm is { } nk && (nk < 1 || nk > 1_000_000))
            return (null, ApiErrors.Validation("Next service km must be between 1 and 1,000,000."));
        if (g.NextServiceMonths is { } nm && (nm < 1 || nm > 120))
            return (null, ApiErrors.Validation("Next service months must be between 1 and 120."));
        if (g.WarrantyDays is { } wd && (wd < 1 || wd > 3650))
            return (null, ApiErrors.Validation("Warranty days must be between 1 and 3,650."));
        if (g.WarrantyKm is { } wk && (wk < 1 || wk > 1_000_000))
            return (null, ApiErrors.Validation("Warranty km must be between 1 and 1,000,000."));
        // Matching ignores case, and the first spelling seen is the one kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var vehicles = new List<string>();
        foreach (var t in g.VehicleTags ?? [])
        {
            // The tag splits at the first '|' into a make and an optional model, and both are
            // trimmed. " Toyota | Corolla " becomes "Toyota|Corolla", "Toyota|" becomes "Toyota",
            // and "|Corolla" or a null entry is skipped.
            var parts = (t ?? "").Split('|', 2).Select(p => p.Trim()).ToArray();
            if (parts[0].Length == 0) continue;              // no make: not a row
            var tag = parts.Length > 1 && parts[1].Length > 0 ? $"{parts[0]}|{parts[1]}" : parts[0];
            // The 80-character limit applies to the trimmed, recombined tag.
            if (tag.Length > 80) return (null, ApiErrors.Validation("A vehicle tag can be at most 80 characters."));
            // After "Toyota|Corolla", a later "toyota|corolla" is dropped.
            if (seen.Add(tag)) vehicles.Add(tag);            // distinct, case-insensitive
        }
        // The limit counts distinct, non-blank tags, so 61 entries that include one duplicate
        // still pass.
        if (vehicles.Count > 60) return (null, ApiErrors.Validation("An item can carry at most 60 vehicle tags."));
        // Unset numbers are written as JSON nulls, and the key names are fixed here in camelCase.
        var data = new Dictionary<string, object?>
        {
            ["stdHours"] = g.StandardHours,
            ["vehicles"] = vehicles,
            ["nextServiceKm"] = g.NextServiceKm,
            ["nextServiceMonths"] = g.NextServiceMonths,
            ["warrantyDays"] = g.WarrantyDays,
            ["warrantyKm"] = g.WarrantyKm,
        };
        // Consumable: stored ONLY when on - the blob stays exactly as before for any item
        // where the toggle was left off.
        if (g.Consumable == true) data["consumable"] = true;
        return (JsonSerializer.Serialize(data), null);
    }

    /// <summary>
    /// Lowercases the term and escapes LIKE wildcards. The backslash is doubled first, so the
    /// escapes added for % and _ are not doubled again. For example, "50%_Off" becomes "50\%\_off".
    /// </summary>
    private static string LookupTerm(string value)
        => value.Trim().ToLowerInvariant()
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// With no limit, a query gets 50 and no query gets null. A given limit is clamped to 1–500, so
    /// 0 becomes 1 and 1000 becomes 500.
    /// </summary>
    private static int? ClampLookupLimit(string? query, int? limit)
        => limit is null
            ? query is not null ? 50 : null
            : Math.Clamp(limit.Value, 1, 500);

    private sealed class ItemPickFigures
    {
        /// <summary>
        /// The figures are nullable, so an item with no matching row reads as null, which can be
        /// told apart from a real zero.
        /// </summary>
        public Guid ItemId { get; set; }
        public decimal? LastPurchaseRate { get; set; }
        public decimal? OnHandQty { get; set; }
        public decimal? ReservedQty { get; set; }
    }

    private sealed partial class ItemUomBriefRow
    {
        /// <summary>
        /// One row pairs an item with a unit factor, so an item with several units appears once per
        /// factor.
        /// </summary>
        public Guid ItemId { get; set; }
        public decimal Factor { get; set; }
    }
}
