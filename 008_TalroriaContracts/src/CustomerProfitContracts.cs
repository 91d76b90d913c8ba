namespace Talroria.Contracts;

/// <summary>
/// Request for customer profitability over the From–To range. Omitted arguments take these
/// defaults: returns included, cost of capital 9 (a percentage, 9m rather than 0.09), a 60-day
/// at-risk window and 50 top rows.
/// </summary>
public sealed record CustomerProfitRequest(
    string From,
    string To,
    string? Branch = null,
    bool IncludeReturns = true,
    decimal CostOfCapitalPct = 9m,    // configurable cost of capital
    int AtRiskDays = 60,              // credit-at-risk threshold window
    int TopN = 50);

/// <summary>
/// One customer's profitability on the credit-adjusted ("true") basis.
/// </summary>
public sealed record CustomerProfitRow(
    string PartyId,
    string? Code,
    string? Name,
    string? Salesman,
    decimal Revenue,
    decimal GrossProfit,
    decimal GpPct,
    int AvgPayDays,
    decimal CapitalTied,
    decimal CostOfCredit,
    decimal TrueProfit,
    string Action);

/// <summary>
/// One RFM segment aggregate.
/// </summary>
public sealed record RfmSegmentRow(
    string Segment,
    int Count,
    decimal Revenue,
    decimal Gp,
    string Play);

/// <summary>
/// One first-purchase-month cohort's lifetime profile, plus its repeat-purchase rate.
/// </summary>
public sealed record CohortRow(
    string Cohort,
    int Customers,
    decimal Revenue,
    decimal GpPct,
    decimal RepeatRatePct);
