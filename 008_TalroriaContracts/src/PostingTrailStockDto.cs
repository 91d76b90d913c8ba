namespace Talroria.Contracts;

/// <summary>
/// A stock ledger entry in the posting trail.
/// </summary>
public record PostingTrailStockDto(
    string ItemCode,
    string ItemName,
    string WarehouseCode,
    string WarehouseName,
    decimal QtyIn,
    decimal QtyOut,
    decimal Rate,
    decimal ValueDelta,
    decimal BalanceQty,
    decimal BalanceValue,
    decimal? MavgAfter,
    bool IsReversal);
