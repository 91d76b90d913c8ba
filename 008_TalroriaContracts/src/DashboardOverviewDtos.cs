/*
 * Declares immutable record contracts for a labour efficiency report row and a dashboard overview,
 * which holds monetary totals, counts and nested lists of month, ageing-bucket and ready records.
 * Omitting ChequesInHand leaves it null.
 */
namespace Talroria.Contracts;

// ─── Reports: Labour Efficiency ──────────────────────────────
public sealed record LabourEfficiencyRowDto(
    Guid JobId, string DocType, string DocNo, string Plate, string CompletedOn,
    Guid? TechnicianId, string TechnicianName, decimal SoldHours, decimal ClockedHours,
    string Result, decimal? HoursOver);

// ─── Dashboard Overview ─────────────────────────────────────
public sealed record DashboardOverviewDto(
    decimal? RevenueMonth, decimal? ProfitMonth, decimal? CashBank,
    decimal? Receivables, decimal? Payables, decimal? StockValue,
    IReadOnlyList<DashboardMonthDto> Months,
    IReadOnlyList<DashboardBucketDto> ReceivableAgeing,
    int Parties90, int LowStockItems, int WaitingEstimate, int AwaitingApproval,
    IReadOnlyList<DashboardReadyDto> Ready,
    decimal? ChequesInHand = null);

/// <summary>
/// Each figure is nullable, so any one of them may be absent for a month.
/// </summary>
public sealed record DashboardMonthDto(string Month, decimal? Revenue, decimal? Costs, decimal? Profit);
