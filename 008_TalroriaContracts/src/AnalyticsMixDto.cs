namespace Talroria.Contracts;

// Moved here from Analytics.2.cs (that file's other types repeat ones built elsewhere; it stays out of the build).

/// <summary>
/// The mix of payments taken in the period: how much went over the counter at the till, how
/// much was invoiced on account, and the split between them.
/// </summary>
public sealed record AnalyticsMixDto(
    int Invoices,
    decimal? Invoiced,
    decimal? PaidAtCounter,
    decimal? OnAccount,
    decimal? CounterPct,
    decimal? AccountPct);
