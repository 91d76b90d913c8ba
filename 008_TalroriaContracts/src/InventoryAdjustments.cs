/*
 * Defines an inventory adjustment request: a warehouse-level header that holds a list of line
 * requests, each giving an item, a quantity and a direction.
 */
namespace Talroria.Contracts;

/// <summary>
/// Only the first three parameters are required; all the others default to null.
/// </summary>
public record InventoryAdjustmentLineRequest(
    string ItemCode,
    decimal Qty,
    string Direction,
    string? UomCode = null,
    decimal? Rate = null,
    string? Remarks = null,
    string? AccountCode = null,
    string? BatchNo = null,
    string? ExpiryDate = null,
    List<string>? SerialNos = null,
    string? ReasonCode = null,
    string? ReasonText = null);

public record InventoryAdjustmentRequest(
    string WarehouseCode,
    List<InventoryAdjustmentLineRequest> Lines,
    string? Date = null,
    string? Reason = null,
    string? Notes = null,
    string? AccountCode = null,
    string? JobCenterCode = null,
    Guid? ServiceOrderId = null);
