namespace Talroria.Contracts;

/// <summary>Home-dashboard KPI summary.</summary>
public record DashboardDto(
    decimal TodaySales,
    decimal Receivables,
    decimal Payables,
    decimal Cash,
    decimal CardPendingSettlement = 0);
