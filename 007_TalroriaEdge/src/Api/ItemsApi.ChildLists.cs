/*
 * Loads an item's child lists (units of measure, barcodes, alternate codes and linked alternate
 * products) with Dapper, and supplies helpers that normalize item input, read the company's
 * default cost method and check image size. Each loader skips soft-deleted rows, binds the item id
 * as a parameter and turns Dapper's result into a List through a continuation. The type and
 * cost-method normalizers map known spellings to canonical codes and return any other input
 * trimmed and uppercased rather than rejecting it. CleanCode never returns an empty string.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ItemsApi
{
    /// <summary>
    /// Ordinal comparison means a lookup matches only exact uppercase codes, such as those the
    /// normalizers below produce.
    /// </summary>
    private static readonly HashSet<string> ItemTypes = new(StringComparer.Ordinal)
        { "STOCK", "SERVICE", "BUNDLE" };
    private static readonly HashSet<string> CostMethods = new(StringComparer.Ordinal)
        { "MAVG", "WAVG", "FIFO", "LIFO" };

    /// <summary>
    /// Reading t.Result rethrows a failed query as an AggregateException. Passing ct to
    /// ContinueWith cancels the continuation if the token fires first.
    /// </summary>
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

    /// <summary>
    /// The LEFT JOIN keeps barcodes with no unit, giving them a null UomCode. The ordering lists
    /// the primary barcode first.
    /// </summary>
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

    /// <summary>
    /// The supplier's deleted filter sits in the ON clause, so a deleted supplier only nulls the
    /// supplier columns and the alternate code is still returned.
    /// </summary>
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
    /// Links may be stored in either direction, so both columns are searched. UNION drops the
    /// duplicate when a pair is stored both ways.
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
        // Example: " stock item " becomes "STOCK ITEM", which maps to "STOCK".
        var text = value.Trim().ToUpperInvariant();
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
        // Null, empty or whitespace input falls back to moving average.
        if (string.IsNullOrWhiteSpace(value))
            return "MAVG";
        var text = value.Trim().ToUpperInvariant();
        // Unmapped values pass through uppercased, so " fifo " returns "FIFO" and an unknown word
        // comes back as-is in uppercase.
        return text switch
        {
            "MOVING AVERAGE" or "M-AVG" or "AVG" => "MAVG",
            "WEIGHTED AVERAGE" or "WEIGHTED AVG" or "W-AVG" => "WAVG",
            _ => text,
        };
    }

    private static string CleanCode(string text)
    {
        // Each character that isn't an ASCII letter, digit or hyphen becomes a hyphen, and runs
        // are not collapsed. For example, " ab c/1 " gives "AB-C-1" and "a  b" gives "A--B". Edge
        // hyphens are then trimmed.
        var cleaned = new string(text.Trim().ToUpperInvariant()
            .Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' ? c : '-').ToArray()).Trim('-');
        // Input made only of symbols or spaces trims down to nothing, so "NEW" is returned
        // instead.
        return string.IsNullOrWhiteSpace(cleaned) ? "NEW" : cleaned;
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The -&gt;&gt; operator extracts the JSON field as text. The result is null when there is no
    /// setting row or the key is absent.
    /// </summary>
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
        // A missing or empty image is not an error.
        if (image is null || image.Length == 0)
        {
            return null;
        }
        // A length exactly equal to MaxImageBytes passes; only larger images are rejected.
        return image.Length <= MaxImageBytes ? null : ApiErrors.Validation("image cannot exceed 512 KB.");
    }

	private sealed record CurrentItem(
		Guid Id,
		string Code,
		string LongDescription,
		string ItemType,
		string CostMethod,
		decimal StandardCost,
		string BaseUom,
		string SalesUom,
		string PurchaseUom,
		string VatCode
	);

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
