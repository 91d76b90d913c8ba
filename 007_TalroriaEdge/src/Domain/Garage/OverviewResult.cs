using Npgsql;
using Talroria.Contracts;
namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Morning-at-a-glance briefing: KPIs, a monthly trend, ageing buckets
/// and work-queue counts.
/// </summary>
public sealed record OverviewResult(
    decimal RevenueMonth, decimal CostsMonth, decimal ProfitMonth,
    decimal CashBank, decimal Receivables, decimal Payables,
    decimal StockValue, IReadOnlyList<OverviewMonth> Months,
    IReadOnlyList<(string Bucket, int Count, decimal Amount)> Ageing,
    int Parties90, int LowStockItems, int WaitingEstimate, int AwaitingApproval, IReadOnlyList<OverviewReady> Ready, decimal ChequesInHand = 0);
