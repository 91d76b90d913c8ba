/*
 * Defines one counted line for an inventory reconciliation, naming the item, the warehouse and the
 * counted quantity.
 */
namespace Talroria.Contracts;

/// <summary>
/// Only the first three values are required.
/// </summary>
public record InventoryReconciliationLineRequest(
    string ItemCode,
    string WarehouseCode,
    decimal CountedQty,
    string? UomCode = null,
    decimal? Rate = null,
    string? Remarks = null,
    string? AccountCode = null,
    string? BatchNo = null,
    string? ExpiryDate = null,
    List<string>? SerialNos = null,
    string? ReasonCode = null,
    string? ReasonText = null);
