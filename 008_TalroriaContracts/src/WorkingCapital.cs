namespace Talroria.Contracts;

/// <summary>
/// Read model for <c>/working-capital</c>. One record per always-on panel
/// of the agent's brief — KPI math, dead-stock table, ABC classes, stock-
/// out impacts, and the synthesis copy.
/// </summary>
public sealed record WorkingCapitalResult(
    string Title,
    string Crumb,
    string AsOf,
    int InventoryDays,
    int ReceivableDays,
    int PayableDays,
    int Ccc,
    decimal CashLocked,
    decimal ValueOfOneDay,
    decimal AnnualGp,
    DeadStockRow[] DeadStock,
    int DeadSkuCount,
    decimal DeadStockValue,
    decimal DeadStockSharePct,
    AbcRow[] Abc,
    int StockOutItems,
    int StockOutDays,
    decimal LostRevenue,
    decimal LostGp,
    string Insight,
    long Ms);

/// <summary>
/// One row of the dead-stock table. LastSold is plain text, so any ordering by how long stock has
/// sat should use DaysIdle.
/// </summary>
public sealed record DeadStockRow(
    string ItemId,
    string Item,
    decimal Qty,
    decimal Value,
    int DaysIdle,
    string LastSold,
    string Cover,
    string Action,
    string ActionTone,
    string ExpiryChip);

/// <summary>
/// One entry of WorkingCapitalResult.Abc, describing a single ABC stock class.
/// </summary>
public sealed record AbcRow(
    string Class,
    string Tone,
    int Skus,
    decimal Value,
    decimal GpSharePct,
    decimal Turn);
