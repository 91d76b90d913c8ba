/*
 * Holds one commission rule: optional filter lists, a pay type, a percentage, an amount, optional
 * customers and a priority defaulting to 0.
 */
namespace Talroria.Edge.Domain;

public sealed record CommissionRule(
    string Id, IReadOnlyList<string>? ItemGroups, IReadOnlyList<string>? Categories,
    IReadOnlyList<string>? Brands, IReadOnlyList<string>? Items, IReadOnlyList<string>? Branches,
    IReadOnlyList<string>? DocTypes, string? PayType, decimal Pct, decimal Amount,
    IReadOnlyList<string>? Customers = null, int Priority = 0);
