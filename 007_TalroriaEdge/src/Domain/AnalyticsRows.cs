/*
 * Immutable inventory analytics row records, compared by value rather than by reference.
 */
namespace Talroria.Edge.Domain;

/// <summary>
/// Turnover and DaysOfCover are nullable, so consumers must handle rows without them.
/// </summary>
public sealed record InvCategoryRow(string Category, int Items, decimal Value,
    decimal ConsumptionValue, decimal? Turnover, decimal? DaysOfCover);
public sealed record InvAbcClass(string Class, int Items, decimal ConsumptionValue,
    decimal SharePct, decimal StockValue);
