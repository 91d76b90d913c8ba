using System.Collections.Generic;

namespace Talroria.Edge.Api;

/// <summary>
/// One bucket on the sales trend: Sales, GP and margin, and document count,
/// grouped by week or month.
/// </summary>
public sealed record SalesTrendPoint(string Key, string Label, decimal Sales, decimal GrossProfit, decimal? MarginPct, int Documents);

/// <summary>
/// Weekly and monthly sales trend.
/// </summary>
public sealed record SalesTrend(IReadOnlyList<SalesTrendPoint> Weeks, IReadOnlyList<SalesTrendPoint> Months);

/// <summary>
/// Stock sold but not yet costed: line count, units and sales value, with the basis
/// used and a note.
/// </summary>
public sealed record SoldNoCost(int Lines, decimal Units, decimal SalesValue, string Basis, string Note);
