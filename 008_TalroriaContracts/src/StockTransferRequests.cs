namespace Talroria.Contracts;

/// <summary>
/// One row inside a bulk stock-posting request. Shared shape for
/// item receipts, item issues and warehouse transfers — each request
/// wraps a <c>List&lt;InventoryTxLineRequest&gt;</c> alongside
/// its own header fields.
/// </summary>
public record InventoryTxLineRequest(
    string ItemCode,
    decimal Qty,
    string? UomCode = null,
    decimal? Rate = null,
    string? Remarks = null,
    string? BatchNo = null,
    string? ExpiryDate = null,
    List<string>? SerialNos = null);

/// <summary>
/// Bulk-transfer request moving the listed quantities from
/// <c>FromWarehouseCode</c> into <c>ToWarehouseCode</c>, optionally
/// via a transit warehouse.
/// </summary>
public record InventoryTransferRequest(
    string FromWarehouseCode,
    string ToWarehouseCode,
    List<InventoryTxLineRequest> Lines,
    string? Date = null,
    string? Notes = null,
    bool ViaTransit = false,
    string? TransitWarehouseCode = null);

/// <summary>
/// Receive-side request closing out a parked transfer.
/// </summary>
public record InventoryTransferReceiveRequest(
    string? Date = null,
    string? Notes = null);
