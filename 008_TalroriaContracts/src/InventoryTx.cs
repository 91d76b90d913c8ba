/*
 * Records for inventory results: the posted document's id, number and debit and credit totals; one
 * list row per transaction with nullable source and transfer fields; and one stock balance row per
 * item and warehouse.
 */
using System;

namespace Talroria.Contracts
{
    public record InventoryTxResult(Guid DocId, string DocNo, decimal TotalDebit, decimal TotalCredit);

    public record InventoryTxListRowDto(
        Guid Id,
        string DocNo,
        string Type,
        string Date,
        string Status,
        string? Source,
        string? TransferStatus,
        string? FromWarehouseCode,
        string? ToWarehouseCode,
        decimal Qty,
        decimal Value);

    public record InventoryStockRowDto(
        string ItemCode,
        string ItemName,
        string WarehouseCode,
        decimal BalanceQty,
        decimal BalanceValue,
        decimal Mavg);
}
