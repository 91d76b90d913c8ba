/*
 * Holds one sales performance report: company and currency settings, the current and prior date
 * ranges, an optional branch filter, each analysis section, assessment text, and the analytics
 * that were unavailable.
 */
using System.Text.Json.Serialization;

namespace Talroria.Edge.Api;

/// <summary>
/// The trailing parameters have defaults, so callers can omit the cost basis fields, which then
/// read as frozen, and the per-salesman items, trend and no-cost sections, which then stay null.
/// </summary>
public sealed record SalesPerformanceResult(
    string Company,
    string Currency,
    int Decimals,
    string From,
    string To,
    string PriorFrom,
    string PriorTo,
    int Days,
    Guid? Branch,
    IReadOnlyList<BranchOption> BranchOptions,
    SalesSummary Summary,
    SalesHeat Heat,
    IReadOnlyList<PerfSalesmanRow> Salesmen,
    CustomerSection Customers,
    ItemSection Items,
    DiscountSection Discounts,
    ReturnsSection Returns,
    IReadOnlyList<string> Assessment,
    IReadOnlyList<AnalyticsUnavailable> Unavailable,
    long Ms,
    string CostBasis = "frozen",
    string CostBasisLabel = "Frozen at posting",
    string CostBasisNote = "",
    string CompanyCostBasis = "frozen",
    IReadOnlyList<SalesmanItems>? ItemsBySalesman = null,
    SalesTrend? Trend = null,
    SoldNoCost? NoCost = null);
