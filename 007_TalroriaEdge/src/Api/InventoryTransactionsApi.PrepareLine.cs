/*
 * Validates one incoming stock-movement line and turns it into either a PreparedLine or an error
 * result. Checks run in a fixed order: field checks, item lookup, unit lookup, expiry parsing,
 * then serial normalization, and the first failure returns at once with a null line. Lookups use
 * the caller's connection and transaction.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using NpgsqlTypes;
using Talroria.Contracts;
using Talroria.Edge.Auth;

namespace Talroria.Edge.Api;

internal static partial class InventoryTransactionsApi {

    /// <summary>
    /// Batch, expiry and serial fields default to null when not supplied.
    /// </summary>
    private sealed record PreparedLine(
        ItemRow Item,
        decimal Qty,
        Guid UomId,
        decimal Factor,
        decimal Rate,
        Guid? WarehouseId,
        string Extra,
        string? BatchNo = null,
        string? ExpiryDate = null,
        string[]? SerialNos = null
    );

    /// <summary>
    /// Exactly one member of the returned tuple is non-null; index only labels error paths, such as
    /// lines[2].qty.
    /// </summary>
    private static async Task<(PreparedLine? Line, IResult? Error)> PrepareRequestLineAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        InventoryTxLineRequest req,
        int index,
        string defaultDirection,
        CancellationToken ct) {
        if (string.IsNullOrWhiteSpace(req.ItemCode)) return (null, ApiErrors.Validation($"lines[{index}].itemCode is required."));
        if (req.Qty <= 0m) return (null, ApiErrors.Validation($"lines[{index}].qty must be greater than zero."));
        // A null rate passes this check and becomes a valuation rate of 0 below.
        if (req.Rate is < 0m) return (null, ApiErrors.Validation($"lines[{index}].rate cannot be negative."));

        var (item, itemError) = await ResolveItemAsync(conn, tx, companyId, req.ItemCode, ct);
        if (itemError is not null) return (null, itemError);
        // The type is checked after resolving, so the message can quote the resolved item code.
        if (item.ItemType != "STOCK") return (null, ApiErrors.Validation($"itemCode '{item.Code}' is {item.ItemType}; inventory transactions require STOCK items."));

        var (uom, uomError) = await ResolveUomAsync(conn, tx, item, req.UomCode, ct);
        if (uomError is not null) return (null, uomError);

        var (expiryDate, expiryError) = ParseOptionalDate(req.ExpiryDate, $"lines[{index}].expiryDate");
        if (expiryError is not null) return (null, expiryError);
        var serialNos = NormalizeSerialNos(req.SerialNos);

        return (new PreparedLine(
                Item: item,
                Qty: req.Qty,
                UomId: uom.UomId,
                Factor: uom.Factor,
                Rate: req.Rate ?? 0m,
                WarehouseId: null,
                Extra: JsonSerializer.Serialize(new { direction = defaultDirection }, WebJson),
                BatchNo: NullIfBlank(req.BatchNo),
                ExpiryDate: expiryDate,
                SerialNos: serialNos.Count == 0 ? null : serialNos.ToArray()),
            null);
    }
}
