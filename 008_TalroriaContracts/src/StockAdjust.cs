/*
 * Records for previewing a stock adjustment: a request names a warehouse and item lines, and each
 * result row reports quantities, cost, value effect and an optional warning.
 */
using System.Collections.Generic;

namespace Talroria.Contracts
{
    public record StockAdjustPreviewLine(string ItemCode, string Direction, decimal Qty, string? UomCode = null);
    public record StockAdjustPreviewRequest(string WarehouseCode, List<StockAdjustPreviewLine> Lines);
    public record StockAdjustPreviewRow(string ItemCode, string ItemName, string Direction, decimal Qty, decimal Factor,
        decimal SystemQty, decimal NewQty, decimal UnitCost, decimal ValueEffect, string? Warning);
}
