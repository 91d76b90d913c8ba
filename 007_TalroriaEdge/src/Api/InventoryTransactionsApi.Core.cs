/*
 * Gives the route map and the garage consumables and materials handlers three entry points, each
 * passing its arguments in a new order to the adjustment, transfer receive or reconciliation
 * handler. It also turns one request line into a PreparedLine for the adjustment, issue and
 * transfer handlers. PrepareLineAsync works on the caller's open connection and transaction and
 * returns either a line or the first error found, never both.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;
/// <summary>
/// The names the route map and the garage consumables/materials handlers call for the adjustment,
/// transfer receive and reconciliation, each forwarding to its handler in the other parts, and the
/// line preparation that the adjustment, issue and transfer handlers call; the latter moved here from
/// the older one-file copy InventoryTransactionsApi.9.cs, which stays out of the build (README).
/// </summary>
internal static partial class InventoryTransactionsApi
{

    /// <summary>
    /// The request is passed on with the null-forgiving operator and no check; openingStockRates,
    /// the idempotency key and the garage kind keep their defaults unless a caller sets them.
    /// </summary>
    internal static Task<IResult> AdjustmentCoreAsync(
        InventoryAdjustmentRequest? req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct,
        string? idempotencyKey = null,
        string? garageKind = null,
        bool openingStockRates = false) =>
        CreateInventoryTransactionAsync(req!, scope, db, ent, posting, openingStockRates, idempotencyKey, garageKind, ct);

    public static Task<IResult> ReceiveTransferAsync(
        Guid id,
        InventoryTransferReceiveRequest? req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct) =>
        HandleReceivePostedAsync(req!, ent, scope, db, posting, id, ct);

    public static Task<IResult> ReconciliationAsync(
        InventoryReconciliationRequest? req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct) =>
        ReconcileAsync(ent, scope, req!, db, posting, ct);

    /// <summary>
    /// Checks run cheapest first, so a bad line fails before any item or unit lookup. Every message
    /// names the line as lines[index], so index must be the line's position in the request.
    /// </summary>
    private static async Task<(PreparedLine? Line, IResult? Error)> PrepareLineAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        InventoryTxLineRequest req,
        string? defaultDirection,
        int index,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.ItemCode))
        {
            return (null, ApiErrors.Validation($"lines[{index}].itemCode is required."));
        }
        if (req.Qty <= 0)
        {
            return (null, ApiErrors.Validation($"lines[{index}].qty must be greater than zero."));
        }
        // A missing rate passes this check, because a lifted comparison with null is false, and
        // GetValueOrDefault below stores it as 0.
        if (req.Rate < 0)
        {
            return (null, ApiErrors.Validation($"lines[{index}].rate cannot be negative."));
        }

        var (item, itemError) = await ResolveItemAsync(conn, tx, companyId, req.ItemCode, ct);
        if (itemError is not null) return (null, itemError);
        // Only STOCK items can move through inventory; the message gives the item's code and its
        // actual type.
        if (item!.ItemType != "STOCK")
        {
            return (null, ApiErrors.Validation(
                $"itemCode '{item.Code}' is {item.ItemType}; inventory transactions require STOCK items."));
        }

        // The unit is resolved for this item, and its conversion factor is kept on the line next
        // to its id.
        var (uom, uomError) = await ResolveUomAsync(conn, tx, item, req.UomCode, ct);
        if (uomError is not null) return (null, uomError);
        (string? expiryDate, IResult? expiryError) = ParseOptionalDate(req.ExpiryDate, $"lines[{index}].expiryDate");
        if (expiryError is not null) return (null, expiryError);
        // An empty serial list is stored as null, not as an empty array. The warehouse is left
        // null, and the direction goes into the Extra JSON.
        var serialNos = NormalizeSerialNos(req.SerialNos);
        return (new PreparedLine(
            Item: item,
            Qty: req.Qty,
            UomId: uom!.UomId,
            Factor: uom.Factor,
            Rate: req.Rate.GetValueOrDefault(),
            WarehouseId: null,
            Extra: JsonSerializer.Serialize(new { direction = defaultDirection }, WebJson),
            BatchNo: NullIfBlank(req.BatchNo),
            ExpiryDate: expiryDate,
            SerialNos: serialNos.Count == 0 ? null : serialNos.ToArray()), null);
    }
}
