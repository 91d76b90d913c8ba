/*
 * Resolvers run one Dapper query on the caller's connection and transaction and return a tuple
 * holding either the found row or a validation IResult, never both, so callers test Error before
 * using Row. The validators return null when the input passes and otherwise the first
 * ApiErrors.Validation result, with lines[index] in the message. MarkTransferReceivedAsync is the
 * exception: it opens its own pooled connection instead of joining a transaction. The string
 * helpers at the end turn blank input into null and give codes one trimmed, upper-case form.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class InventoryTransactionsApi
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading JSON.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    private sealed record WarehouseRow(Guid Id, string Code);

    private sealed partial class TransferReceiveLineRow
    {
        public Guid ItemId { get; set; }
        public Guid BaseUomId { get; set; }
        public decimal StandardCost { get; set; }
        public decimal Qty { get; set; }
        public Guid UomId { get; set; }
        /// <summary>
        /// Qty multiplied by Factor gives the quantity in the item's base unit, the figure the
        /// serial-count rule checks.
        /// </summary>
        public decimal Factor { get; set; }
        public decimal Rate { get; set; }
        public string? Remarks { get; set; }
        public string? BatchNo { get; set; }
        /// <summary>
        /// Held as text, matching the yyyy-MM-dd string that ParseOptionalDate returns.
        /// </summary>
        public string? ExpiryDate { get; set; }
        public string[]? SerialNos { get; set; }
    }

    /// <summary>
    /// Runs on a fresh connection outside any caller transaction, so this update commits on its own
    /// even if later work in the request fails.
    /// </summary>
    private static async Task MarkTransferReceivedAsync(
        NpgsqlDataSource db,
        Guid companyId,
        Guid sourceDocId,
        Guid receivedDocId,
        string receivedDocNo,
        Guid userId,
        CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // The || merge keeps the existing keys in extra and overwrites only these three.
        // ReceivedDocId is passed as a string, so the JSON holds a text value. A missing or
        // non-STN document matches no row and raises no error, because the affected-row count is
        // ignored.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE doc
            SET extra = extra || jsonb_build_object(
                    'transferStatus', 'RECEIVED',
                    'receivedDocId', @ReceivedDocId,
                    'receivedDocNo', @ReceivedDocNo
                ),
                updated_by = @UserId
            WHERE company_id = @CompanyId AND id = @SourceDocId AND doc_type = 'STN'
            """,
            new
            {
                CompanyId = companyId,
                SourceDocId = sourceDocId,
                ReceivedDocId = receivedDocId.ToString(),
                ReceivedDocNo = receivedDocNo,
                UserId = userId
            },
            cancellationToken: ct));
    }

    /// <summary>
    /// Checks run in a fixed order: batch, then expiry, then serials. A line missing both batch and
    /// serials reports only the batch error.
    /// </summary>
    private static IResult? ValidateBatchSerialRequirement(
        ItemRow item,
        decimal qty,
        decimal factor,
        string? batchNo,
        string? expiryDate,
        string[]? serialNos,
        int index)
    {
        if (item.TrackBatch && string.IsNullOrWhiteSpace(batchNo))
            return ApiErrors.Validation($"lines[{index}].batchNo is required for batch-tracked item '{item.Code}'.");
        if (item.TrackExpiry && string.IsNullOrWhiteSpace(expiryDate))
            return ApiErrors.Validation($"lines[{index}].expiryDate is required for item '{item.Code}' (expiry-tracked).");

        // Null serials count as an empty list, so a non-serial item with no serials passes.
        var serials = serialNos ?? Array.Empty<string>();
        if (item.TrackSerial)
        {
            if (serials.Length == 0)
                return ApiErrors.Validation($"lines[{index}].serialNos is required for serial-tracked item '{item.Code}'.");
            // Example: qty 2 in a unit with factor 6 gives 12 base units, so exactly 12 serials
            // are needed. qty 1.5 with factor 1 is fractional and is always rejected, whatever the
            // serial count.
            var qtyBase = qty * factor;
            if (qtyBase != decimal.Truncate(qtyBase) || serials.Length != qtyBase)
                return ApiErrors.Validation($"lines[{index}].serialNos count must equal the quantity ({qtyBase.ToString(System.Globalization.CultureInfo.InvariantCulture)}).");
            // Grouping ignores case, so "ab1" and "AB1" clash, and the message shows the spelling
            // seen first.
            var duplicate = serials.GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1)?.Key;
            if (duplicate is not null)
                return ApiErrors.Validation($"lines[{index}].serialNos contains duplicate serial '{duplicate}'.");
        }
        else if (serials.Length != 0)
        {
            // Serials sent for an item that does not track serials are rejected rather than
            // silently dropped.
            return ApiErrors.Validation($"lines[{index}].serialNos can be used only with serial-tracked items.");
        }
        return null;
    }

    /// <summary>
    /// Trims each serial and drops blank entries. It does not dedupe, so duplicates still reach the
    /// case-insensitive check in ValidateBatchSerialRequirement.
    /// </summary>
    private static List<string> NormalizeSerialNos(IEnumerable<string>? values)
        => (values ?? Enumerable.Empty<string>())
            .Select(static s => s.Trim())
            .Where(static s => s.Length > 0)
            .ToList();

    /// <summary>
    /// The code is trimmed and upper-cased before the exact SQL comparison, so it matches only
    /// codes stored in upper case. The error echoes the caller's trimmed spelling.
    /// </summary>
    private static async Task<(WarehouseRow? Row, IResult? Error)> ResolveWarehouseAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string code,
        CancellationToken ct)
    {
        // QuerySingleOrDefault expects at most one active row per company and code, and Dapper
        // throws if more come back.
        var row = await conn.QuerySingleOrDefaultAsync<WarehouseRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code
            FROM warehouse
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = NormalizeCode(code) },
            transaction: tx,
            cancellationToken: ct));
        return row is null
            ? (null, ApiErrors.Validation($"warehouseCode '{code.Trim()}' was not found or is inactive."))
            : (row, null);
    }

    /// <summary>
    /// The code must belong to a TRANSIT-type warehouse, so an ordinary warehouse code is rejected
    /// here even if ResolveWarehouseAsync would accept it.
    /// </summary>
    private static async Task<(WarehouseRow? Row, IResult? Error)> ResolveTransitWarehouseAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? code,
        CancellationToken ct)
    {
        // With no code given, the first active TRANSIT warehouse in code order is used. With TR-A
        // and TR-B both active, TR-A wins.
        if (string.IsNullOrWhiteSpace(code))
        {
            var row = await conn.QuerySingleOrDefaultAsync<WarehouseRow>(new CommandDefinition(
                """
                SELECT id AS Id, code AS Code
                FROM warehouse
                WHERE company_id = @CompanyId AND type = 'TRANSIT'
                  AND is_active AND NOT is_deleted
                ORDER BY code
                LIMIT 1
                """,
                new { CompanyId = companyId },
                transaction: tx,
                cancellationToken: ct));

            return row is null
                ? (null, ApiErrors.Validation("transitWarehouseCode is required because no active TRANSIT warehouse exists."))
                : (row, null);
        }

        var matched = await conn.QuerySingleOrDefaultAsync<WarehouseRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code
            FROM warehouse
            WHERE company_id = @CompanyId AND code = @Code AND type = 'TRANSIT'
              AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = NormalizeCode(code) },
            transaction: tx,
            cancellationToken: ct));
        return matched is null
            ? (null, ApiErrors.Validation($"transitWarehouseCode '{code.Trim()}' was not found as an active TRANSIT warehouse."))
            : (matched, null);
    }

    /// <summary>
    /// Unlike warehouse codes, the item code is only trimmed, not upper-cased, so the match is
    /// case-sensitive. The inner join means an item whose base unit row is missing is reported as
    /// not found. A null standard cost comes back as 0.
    /// </summary>
    private static async Task<(ItemRow? Row, IResult? Error)> ResolveItemAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string code,
        CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<ItemRow>(new CommandDefinition(
            """
            SELECT i.id AS Id,
                   i.code AS Code,
                   i.name AS Name,
                   i.item_type AS ItemType,
                   i.base_uom AS BaseUomId,
                   u.code AS BaseUomCode,
                   COALESCE(i.standard_cost, 0) AS StandardCost,
                   i.track_batch AS TrackBatch,
                   i.track_expiry AS TrackExpiry,
                   i.track_serial AS TrackSerial
            FROM item i
            JOIN uom u ON u.id = i.base_uom
            WHERE i.company_id = @CompanyId AND i.code = @Code AND i.is_active AND NOT i.is_deleted
            """,
            new { CompanyId = companyId, Code = code.Trim() },
            transaction: tx,
            cancellationToken: ct));
        return row is null
            ? (null, ApiErrors.Validation($"itemCode '{code.Trim()}' was not found or is inactive."))
            : (row, null);
    }

    private static async Task<(UomRow? Row, IResult? Error)> ResolveUomAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        ItemRow item,
        string? uomCode,
        CancellationToken ct)
    {
        // A blank unit or the item's own base unit code, compared ignoring case, gives factor 1
        // without touching the database.
        if (string.IsNullOrWhiteSpace(uomCode) || string.Equals(item.BaseUomCode, uomCode.Trim(), StringComparison.OrdinalIgnoreCase))
            return (new UomRow(item.BaseUomId, 1m), null);

        // The unit is looked up by code without a company filter and left-joined to this item's
        // conversions. The base unit always yields factor 1, and any other unit takes its factor
        // from item_uom.
        var row = await conn.QuerySingleOrDefaultAsync<UomRow>(new CommandDefinition(
            """
            SELECT u.id AS UomId,
                   CASE WHEN u.id = @BaseUomId THEN 1 ELSE iu.factor END AS Factor
            FROM uom u
            LEFT JOIN item_uom iu ON iu.uom_id = u.id AND iu.item_id = @ItemId AND NOT iu.is_deleted
            WHERE u.code = @Code AND u.is_active AND NOT u.is_deleted
            """,
            new { ItemId = item.Id, BaseUomId = item.BaseUomId, Code = uomCode.Trim() },
            transaction: tx,
            cancellationToken: ct));
        if (row is null)
            return (null, ApiErrors.Validation($"uomCode '{uomCode.Trim()}' was not found or is inactive."));
        // A unit that exists but has a factor of zero or less is reported as not configured for
        // this item.
        if (row.Factor <= 0)
            return (null, ApiErrors.Validation($"uomCode '{uomCode.Trim()}' is not configured for item '{item.Code}'."));
        return (row, null);
    }

    /// <summary>
    /// Uses the moving average after the item's most recent ledger posting across all warehouses.
    /// Ties on posted_at are broken by row_version.
    /// </summary>
    private static async Task<decimal> DefaultCostAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid itemId,
        decimal standardCost,
        CancellationToken ct)
    {
        var latest = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            """
            SELECT mavg_after
            FROM stock_ledger
            WHERE company_id = @CompanyId AND item_id = @ItemId AND NOT is_deleted
            ORDER BY posted_at DESC, row_version DESC
            LIMIT 1
            """,
            new { CompanyId = companyId, ItemId = itemId },
            transaction: tx,
            cancellationToken: ct));
        // No ledger row, or a latest average of 0 or less, falls back to standardCost. Example:
        // latest null and standardCost 10 gives MoneyMath.Round4(10).
        return MoneyMath.Round4(latest is > 0 ? latest.Value : standardCost);
    }

    /// <summary>
    /// On-hand is the sum of qty_in minus qty_out over every non-deleted ledger row for this item
    /// and warehouse, and 0 when there are none. Example: in 10, out 3, in 5 gives 12.
    /// </summary>
    private static async Task<decimal> CurrentWarehouseQtyAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid itemId,
        Guid warehouseId,
        CancellationToken ct)
        => await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(qty_in - qty_out), 0)
            FROM stock_ledger
            WHERE company_id = @CompanyId AND item_id = @ItemId AND warehouse_id = @WarehouseId AND NOT is_deleted
            """,
            new { CompanyId = companyId, ItemId = itemId, WarehouseId = warehouseId },
            transaction: tx,
            cancellationToken: ct));

    private static async Task<IResult?> ValidatePostingAccountAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? accountCode,
        int index,
        CancellationToken ct)
    {
        // Only null skips the check. An empty or padded string is queried as given and fails.
        if (accountCode is null)
            return null;

        // A posting account must be active and not a group account.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (
                SELECT 1
                FROM account
                WHERE company_id = @CompanyId AND code = @Code
                  AND is_active AND NOT is_group AND NOT is_deleted
            )
            """,
            new { CompanyId = companyId, Code = accountCode },
            transaction: tx,
            cancellationToken: ct));
        return exists ? null : ApiErrors.Validation($"lines[{index}].accountCode '{accountCode}' is not an active posting account.");
    }

    /// <summary>
    /// Blank input is not an error and returns (null, null). Otherwise the trimmed text must match
    /// yyyy-MM-dd exactly, and impossible calendar days fail parsing.
    /// </summary>
    private static (string? Value, IResult? Error) ParseOptionalDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
            return (null, null);
        if (!DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
            return (null, ApiErrors.Validation($"{field} must be a valid YYYY-MM-DD date."));
        // The date is re-formatted with the invariant culture, so the stored value is always the
        // canonical yyyy-MM-dd form.
        return (parsed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), null);
    }

    private static string? NormalizeDocType(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();

    /// <summary>
    /// Only IN or OUT survive, after trimming and ignoring case. " in " gives "IN", and "both"
    /// gives null.
    /// </summary>
    private static string? NormalizeDirection(string? value)
    {
        var direction = value?.Trim().ToUpperInvariant();
        return direction is "IN" or "OUT" ? direction : null;
    }

    /// <summary>
    /// This is the single code form used for warehouse lookups, so any code written for comparison
    /// there must go through it.
    /// </summary>
    private static string NormalizeCode(string value) => value.Trim().ToUpperInvariant();

    private static string? NormalizeCodeOrNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : NormalizeCode(value);

    /// <summary>
    /// Trims non-blank text and returns null for null, empty or whitespace-only input.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
