namespace Talroria.Edge.Domain.Garage;

/// One sold row.
public sealed record JobCostSoldLine(Guid LineKey, string Category, decimal Net, decimal OpenQty, decimal Factor, decimal UnitCost);

/// Non-sold/overhead cost per category.
public sealed record JobCostLedger(decimal PartsCogs, decimal Materials, decimal Subwork, decimal Expenses, decimal Consumables = 0m);

/// One costing Purchase/Expense document linked to its sold line.
public sealed record JobCostSubworkDoc(Guid DocId, string DocNo, string Vendor, decimal CostNet, Guid? LineKey, string LineLabel, decimal? SoldNet);

/// Everything the job cost computation needs.
public sealed record JobCostInput(
    IReadOnlyList<JobCostSoldLine> Lines,
    JobCostLedger Ledger,
    JobLabourResult Labour,
    IReadOnlyList<JobCostSubworkDoc> Subwork,
    int BaseDecimals);

/// One per-category report row (sold vs cost, margin, cost basis, optional hours column).
public sealed record JobCostRow(string Category, decimal SoldNet, decimal CostNet, decimal Margin, string CostBasis, decimal? Hours);
