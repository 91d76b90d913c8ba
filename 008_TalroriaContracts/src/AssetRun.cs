using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>Server-backed depreciation schedule: one row per asset with
/// its charge and posted flag for each period.</summary>
public record DepreciationScheduleAssetDto(
    Guid AssetId,
    string Code,
    string Name,
    string CategoryCode,
    string Status,
    decimal OpeningAccumulated,
    List<decimal> Charges,
    List<bool> Posted,
    decimal ClosingAccumulated);

/// <summary>
/// Depreciation schedule for the From..To range. Periods labels the columns; each row's Charges and
/// Posted, and PeriodPosted and PeriodProjected, are read by index against Periods.
/// PostedDifference sits beside PostedTotal and GlPostedTotal so a schedule that disagrees with the
/// ledger can be seen.
/// </summary>
public record DepreciationScheduleReportDto(
    string From,
    string To,
    List<string> Periods,
    List<DepreciationScheduleAssetDto> Rows,
    List<decimal> PeriodPosted,
    List<decimal> PeriodProjected,
    decimal PostedTotal,
    decimal GlPostedTotal,
    decimal PostedDifference);

/// <summary>One row of the asset movement statement.</summary>
public record AssetMovementRowDto(
    Guid AssetId,
    string Code,
    string Name,
    string CategoryCode,
    decimal OpeningCost,
    decimal Additions,
    decimal Disposals,
    decimal ClosingCost,
    decimal OpeningAccumulated,
    decimal Depreciation,
    decimal DisposalsAccumulated,
    decimal ClosingAccumulated,
    decimal OpeningWdv,
    decimal ClosingWdv,
    decimal DisposalProceeds,
    decimal GainLoss);
