/*
 * Immutable records carry dashboard data: the views with a default, a period with its comparison
 * range, KPI figures against previous values, and two-series trend points.
 */
namespace Talroria.Contracts;

public sealed record DashboardViewsDto(IReadOnlyList<DashboardViewDto> Views, string DefaultView);

public sealed record DashPeriodDto(
    string Key, string From, string To, string PrevFrom, string PrevTo, int Days);

public sealed record DashKpiDto(
    string Key,
    string Unit,
    decimal? Value,
    decimal? Previous,
    decimal? Change,
    decimal? ChangePct,
    string? Good,
    string? Basis,
    string? Report);

/// <summary>
/// A and B are nullable, so a point can lack either series' value.
/// </summary>
public sealed record DashPointDto(string Label, decimal? A, decimal? B);

public sealed record DashTrendDto(
    string Key,
    string Unit,
    string NameA,
    string NameB,
    IReadOnlyList<DashPointDto> Points);
