using System.Data;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ItemsApi
{
    private static readonly HashSet<string> ItemTypes = new(StringComparer.Ordinal)
        { "STOCK", "SERVICE", "BUNDLE" };
    private static readonly HashSet<string> CostMethods = new(StringComparer.Ordinal)
        { "MAVG", "WAVG", "FIFO", "LIFO" };
    private static readonly HashSet<string> BarcodeKinds = new(StringComparer.Ordinal)
        { "EAN13", "EAN8", "CODE128", "CODE39", "UPC", "QR", "DATAMATRIX" };

    /// <summary>Decode the vehicle tags JSON into the client-facing list.</summary>
    private static void ParseVehicleTags(ItemDto item)
    {
        // Blank or malformed JSON leaves VehicleTags as it was. Blank entries in a valid array are
        // dropped.
        if (string.IsNullOrWhiteSpace(item.VehicleTagsJson)) return;
        try
        {
            var parsed = JsonSerializer.Deserialize<List<string>>(item.VehicleTagsJson);
            if (parsed != null) item.VehicleTags = parsed.Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        }
        catch (JsonException) { /* ignore malformed JSON */ }
    }

    /// <summary>
    /// Serialise the optional workshop attributes to JSON.
    /// Returns (json, null) or (null, validationError).
    /// </summary>
    private static (string? Json, IResult? Error) GarageAttrsJson(ItemGarageAttrs? g)
    {
        // No attributes means nothing is stored and no error is returned.
        if (g == null) return (null, null);
        // Rounding to 2 places must leave the value unchanged, so 1.25 passes and 1.255 is
        // rejected.
        if (g.StandardHours is { } hrs && (hrs < 0 || hrs > 999.99m || decimal.Round(hrs, 2) != hrs))
            return (null, ApiErrors.Validation("Standard time must be between 0 and 999.99 hours, with at most 2 decimals."));
        if (g.NextServiceKm is { } sk && (sk < 1 || sk > 1000000))
            return (null, ApiErrors.Validation("Next service km must be between 1 and 1,000,000."));
        if (g.NextServiceMonths is { } sm && (sm < 1 || sm > 120))
            return (null, ApiErrors.Validation("Next service months must be between 1 and 120."));
        if (g.WarrantyDays is { } wd && (wd < 1 || wd > 3650))
            return (null, ApiErrors.Validation("Warranty days must be between 1 and 3,650."));
        if (g.WarrantyKm is { } wk && (wk < 1 || wk > 1000000))
            return (null, ApiErrors.Validation("Warranty km must be between 1 and 1,000,000."));

        // Validate + dedupe vehicle tags (brand alone, or "brand|model").
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var vehicles = new List<string>();
        foreach (var raw in g.VehicleTags ?? new List<string>())
        {
            // Split with a limit of 2 keeps any further '|' inside the model part. A null entry
            // becomes empty and is skipped, the same as a tag with a blank brand.
            var parts = (raw ?? "").Split('|', 2).Select(p => p.Trim()).ToArray();
            if (parts[0].Length == 0) continue;
            // A blank model collapses to the brand alone, so "Ford|" and "Ford" count as one tag.
            // Deduping ignores case and keeps the first spelling seen.
            var tag = parts.Length > 1 && parts[1].Length > 0 ? $"{parts[0]}|{parts[1]}" : parts[0];
            if (tag.Length > 80)
                return (null, ApiErrors.Validation("A vehicle tag can be at most 80 characters."));
            if (seen.Add(tag)) vehicles.Add(tag);
        }
        // The limit is checked after deduping, so repeated tags do not count toward the 60.
        if (vehicles.Count > 60)
            return (null, ApiErrors.Validation("An item can carry at most 60 vehicle tags."));

        // Unset numbers are still written, as JSON null, so the stored object always has these
        // keys. Only "consumable" is left out when it is off.
        var attrs = new Dictionary<string, object?>
        {
            ["stdHours"] = g.StandardHours,
            ["vehicles"] = vehicles,
            ["nextServiceKm"] = g.NextServiceKm,
            ["nextServiceMonths"] = g.NextServiceMonths,
            ["warrantyDays"] = g.WarrantyDays,
            ["warrantyKm"] = g.WarrantyKm,
        };
        if (g.Consumable == true) attrs["consumable"] = true;   // omit key when off
        var json = JsonSerializer.Serialize(attrs);
        return (json, null);
    }

    private static Task<List<ItemUomDto>> ItemUomsAsync(NpgsqlConnection conn, Guid itemId, CancellationToken ct)
        => conn.QueryAsync<ItemUomDto>(new CommandDefinition(
            """
            SELECT iu.id AS Id, u.code AS UomCode, u.name AS UomName, iu.factor AS Factor,
                   iu.barcode_able AS BarcodeAble, iu.is_sales_default AS IsSalesDefault,
                   iu.is_purchase_default AS IsPurchaseDefault
            FROM item_uom iu
            JOIN uom u ON u.id = iu.uom_id
            WHERE iu.item_id = @ItemId AND NOT iu.is_deleted
            ORDER BY iu.factor, u.code
            """,
            new { ItemId = itemId },
            cancellationToken: ct)).ContinueWith(t => t.Result.AsList(), ct);

    private static Task<List<ItemBarcodeDto>> ItemBarcodesAsync(NpgsqlConnection conn, Guid itemId, CancellationToken ct)
        => conn.QueryAsync<ItemBarcodeDto>(new CommandDefinition(
            """
            SELECT ib.id AS Id, ib.barcode AS Barcode, u.code AS UomCode, ib.kind AS Kind,
                   ib.is_primary AS IsPrimary
            FROM item_barcode ib
            LEFT JOIN uom u ON u.id = ib.uom_id
            WHERE ib.item_id = @ItemId AND NOT ib.is_deleted
            ORDER BY ib.is_primary DESC, ib.barcode
            """,
            new { ItemId = itemId },
            cancellationToken: ct)).ContinueWith(t => t.Result.AsList(), ct);

    private static Task<List<ItemAltCodeDto>> ItemAltCodesAsync(NpgsqlConnection conn, Guid itemId, CancellationToken ct)
        => conn.QueryAsync<ItemAltCodeDto>(new CommandDefinition(
            """
            SELECT ac.id AS Id, ac.code AS Code, ac.label AS Label,
                   p.code AS SupplierCode, p.name AS SupplierName
            FROM item_alt_code ac
            LEFT JOIN party p ON p.id = ac.supplier_id AND NOT p.is_deleted
            WHERE ac.item_id = @ItemId AND NOT ac.is_deleted
            ORDER BY ac.code
            """,
            new { ItemId = itemId },
            cancellationToken: ct)).ContinueWith(t => t.Result.AsList(), ct);

    /// <summary>
    /// Links are stored in one direction but read both ways, so an item sees a product that lists
    /// it as an alternative too. UNION also drops a product linked in both directions, and deleted
    /// items on the other side are left out.
    /// </summary>
    private static Task<List<ItemAltProductDto>> ItemAltProductsAsync(NpgsqlConnection conn, Guid itemId, CancellationToken ct)
        => conn.QueryAsync<ItemAltProductDto>(new CommandDefinition(
            """
            WITH links AS (
                SELECT alt_item_id AS other_id FROM item_alt_product WHERE item_id = @ItemId AND NOT is_deleted
                UNION
                SELECT item_id AS other_id FROM item_alt_product WHERE alt_item_id = @ItemId AND NOT is_deleted
            )
            SELECT i.id AS Id, i.code AS ItemCode, i.name AS ItemName
            FROM links l
            JOIN item i ON i.id = l.other_id AND NOT i.is_deleted
            ORDER BY i.code
            """,
            new { ItemId = itemId },
            cancellationToken: ct)).ContinueWith(t => t.Result.AsList(), ct);

    private static string NormalizeItemType(string value)
    {
        var text = value.Trim().ToUpperInvariant();
        // Unknown text comes back upper-cased rather than rejected, so callers still have to check
        // it against ItemTypes.
        return text switch
        {
            "STOCK" or "STOCK ITEM" => "STOCK",
            "SERVICE" => "SERVICE",
            "BUNDLE" => "BUNDLE",
            _ => text,
        };
    }

    private static string NormalizeCostMethod(string? value)
    {
        // A missing cost method falls back to moving average. Aliases map to the codes in
        // CostMethods, and any other text passes through upper-cased.
        if (string.IsNullOrWhiteSpace(value))
            return "MAVG";
        var text = value.Trim().ToUpperInvariant();
        return text switch
        {
            "MOVING AVERAGE" or "M-AVG" or "AVG" => "MAVG",
            "WEIGHTED AVERAGE" or "WEIGHTED AVG" or "W-AVG" => "WAVG",
            _ => text,
        };
    }

    private static string CleanCode(string text)
    {
        // Every character that is not an ASCII letter or digit becomes '-', and dashes at the ends
        // are trimmed. For example " ab c/1 " gives "AB-C-1". Runs of dashes in the middle are
        // kept.
        var cleaned = new string(text.Trim().ToUpperInvariant()
            .Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' ? c : '-').ToArray()).Trim('-');
        // Input with nothing usable, such as "***", falls back to "NEW".
        return string.IsNullOrWhiteSpace(cleaned) ? "NEW" : cleaned;
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Lower-cased LIKE pattern with %, _ and \ escaped (Postgres default escape is \\).</summary>
    private static string LookupTerm(string value)
        => value.Trim().ToLowerInvariant()
            .Replace("\\", @"\\", StringComparison.Ordinal)
            .Replace("%", @"\%", StringComparison.Ordinal)
            .Replace("_", @"\_", StringComparison.Ordinal);

    private static Task<string?> DefaultCostMethodAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        => conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT value->>'defaultCostMethod'
            FROM app_setting
            WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
            """,
            new { CompanyId = companyId, Key = "inventory.costing" },
            cancellationToken: ct));

    private static IResult? ValidateImage(byte[]? image)
    {
        // An absent or empty image is not an error.
        if (image is null || image.Length == 0)
        {
            return null;
        }
        return image.Length <= MaxImageBytes ? null : ApiErrors.Validation("image cannot exceed 512 KB.");
    }

    /// <summary>
    /// An explicit limit is held to 1..500. With no limit, a search gets 50 rows and a call with no
    /// query gets no limit at all (null).
    /// </summary>
    private static int? ClampLookupLimit(string? query, int? limit)
        => limit.HasValue
            ? Math.Clamp(limit.Value, 1, 500)
            : query == null ? null : 50;

    private sealed class ItemUomBriefRow
    {
        public Guid ItemId { get; set; }
        public string Code { get; set; } = "";
        public decimal Factor { get; set; }
        public bool IsSalesDefault { get; set; }
        public bool IsPurchaseDefault { get; set; }
    }

    private sealed class ItemAltCodeBriefRow
    {
        public Guid ItemId { get; set; }
        public string Code { get; set; } = "";
        public bool IsAlt { get; set; }
    }

    private sealed record CurrentItem(
        Guid Id,
        string ItemType,
        string CostMethod,
        decimal StandardCost,
        string BaseUom,
        string? SalesUom,
        string? PurchaseUom,
        string VatCode);

    private sealed partial record ResolvedItemInputs(
        string ItemType,
        Guid BaseUomId,
        Guid? SalesUomId,
        Guid? PurchaseUomId,
        Guid VatId,
        Guid? GroupId,
        Guid? BrandId,
        Guid? CategoryId,
        Guid? RcmCategoryId);
}
