/*
 * Declares immutable records for an overview response: sales figures paired with prior-period
 * values, open decisions with a top list, and a result bundling periods, health, tiles, trend,
 * branches and unavailable analytics.
 */
using System.Security.Claims;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Each current figure has a Prior counterpart; ratio and average fields are nullable, while totals
/// and counts always carry a value.
/// </summary>
public sealed record SalesSummary(decimal Sales, decimal PriorSales, decimal? ChangePct,
                                  decimal GrossProfit, decimal? MarginPct, decimal? PriorMarginPct,
                                  int Documents, int PriorDocuments, decimal? AvgTicket, decimal? PriorAvgTicket,
                                  decimal Discount, decimal Returned);

/// <summary>
/// OpenCount is stored apart from Top, so it need not equal Top's length.
/// </summary>
public sealed record OverviewDecisions(int OpenCount, decimal AtStake, IReadOnlyList<OverviewDecision> Top);

/// <summary>
/// Period bounds are strings, with the prior range beside the current one.
/// </summary>
public sealed record OverviewResult(string Company, string Currency, int Decimals,
                                    string From, string To, string PriorFrom, string PriorTo, int Days,
                                    HealthScore Health, IReadOnlyList<OverviewTile> Tiles,
                                    IReadOnlyList<OverviewTrendPoint> Trend, IReadOnlyList<OverviewBranch> Branches,
                                    OverviewDecisions Decisions, IReadOnlyList<string> Assessment,
                                    IReadOnlyList<AnalyticsUnavailable> Unavailable, long Ms);
