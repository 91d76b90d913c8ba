namespace Talroria.Contracts;

/// <summary>
/// One calendar month of the analytics time-series.
///
/// Month identifies the month, Jobs is the number of jobs counted in it.
/// Revenue, Cost, Profit and MarginPct are optional; a null value means the
/// figure is not available.
/// </summary>
public sealed record AnalyticsMonthDto(
    string Month,
    int Jobs,
    decimal? Revenue,
    decimal? Cost,
    decimal? Profit,
    decimal? MarginPct);

/// <summary>
/// One revenue breakdown row backing a Statistics leaderboard. Key is the
/// machine-readable group key; Label is the display name; Detail is optional
/// secondary text. SharePct is the row's share of the period's total revenue.
/// </summary>
public sealed record AnalyticsGroupDto(
    string Key,
    string Label,
    string? Detail,
    int Jobs,
    int Invoices,
    decimal? Revenue,
    decimal? SharePct);
