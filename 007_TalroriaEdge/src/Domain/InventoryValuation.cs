namespace Talroria.Edge.Domain;

/// <summary>Inventory-valuation profile for one company/period/warehouse window.</summary>
public sealed record InvAnalysis(
    int StockedItems, decimal StockValue, decimal OpeningValue, decimal ConsumptionValue,
    decimal? Turnover, decimal? DaysOfCover,
    IReadOnlyList<InvAbcClass> Abc, IReadOnlyList<InvRow> AbcTop, IReadOnlyList<InvCategoryRow> Categories,
    InvBucket Slow, InvBucket Dead, IReadOnlyList<InvRow> DeadRows, IReadOnlyList<InvRow> SlowRows,
    int StockOuts, decimal? LostSales, IReadOnlyList<InvRow> StockOutRows,
    int BelowReorder, IReadOnlyList<InvRow> BelowReorderRows,
    int Overstocked, decimal ExcessValue, IReadOnlyList<InvRow> OverstockRows,
    int NegativeItems, IReadOnlyList<InvRow> NegativeRows,
    decimal? StockChangePct, decimal DeadSharePct);

/// <summary>Profile-independent inventory figures.</summary>
public sealed record InvExtras(
    decimal ShrinkLoss, decimal? ShrinkLossPrior,
    int ExpiredBatches, decimal ExpiredValue, int NearExpiryBatches, decimal NearExpiryValue,
    int ExpiryTrackedItems, int NegativeWarehousePositions);
