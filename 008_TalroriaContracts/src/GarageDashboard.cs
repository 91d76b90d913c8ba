/*
 * Declares immutable positional records that carry a dashboard view, garage targets and scorecard
 * KPI rows as plain data with value equality.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;
/// <summary>
/// List members are read-only to consumers, though callers may still pass mutable lists.
/// </summary>
public sealed record GarageDashboardViewDto(string View, DashPeriodDto Period, string Currency, bool AmountsHidden, bool CostHidden, string AsAt, IReadOnlyList<string> Notes, DashHealthDto Health, IReadOnlyList<DashKpiDto> Kpis, IReadOnlyList<DashTrendDto> Trends, IReadOnlyList<DashListDto> Lists);
public sealed record GarageTargetsDto(decimal ApprovalRatePct, decimal ComebackRatePct, decimal UtilisationPct, decimal EfficiencyPct, decimal GrossMarginPct, decimal CollectionDays, decimal RepeatRatePct, decimal OnTimePct, decimal TurnaroundDays);
/// <summary>
/// The numeric fields are nullable, so a KPI row can exist without a value, target or comparison
/// figure.
/// </summary>
public sealed record ScorecardKpiDto(string Key, string Unit, decimal? Value, decimal? Target, decimal? Previous, decimal? Change, decimal? ChangePct, string Good, string Light, string Definition, string DefinitionAr);
