/*
 * Immutable positional record carrying one document line's supplier, branch, item and warehouse
 * details with its age, quantity and value figures; instances compare by value.
 */
namespace Talroria.Edge.Domain;

public sealed record GrniOpenItem(
    string Kind, Guid DocId, string DocType, string DocNo, DateTime DocDate, int AgeDays,
    string SupplierCode, string SupplierName, string BranchCode, int LineNo,
    string ItemCode, string ItemName, string WarehouseCode,
    decimal ReceivedQty, decimal InvoicedQty, decimal PendingQty, decimal PendingValue, decimal NotAccruedValue);
