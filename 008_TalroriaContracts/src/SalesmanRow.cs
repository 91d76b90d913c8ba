/*
 * Immutable record of one salesman's scorecard figures: revenue, gross profit, discounts, orders,
 * collections and a text flag.
 */
namespace Talroria.Contracts;

public sealed record SalesmanRow(
    string SalesmanId,
    string Code,
    string Name,
    decimal Revenue,
    decimal GrossProfit,
    decimal GpPct,
    decimal AvgDiscountPct,
    decimal DiscountLeakage,
    int Orders,
    decimal CollectionPct,
    int AvgPayDays,
    string Flag);
