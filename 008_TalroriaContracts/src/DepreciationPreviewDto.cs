/*
 * Positional records that carry a depreciation preview: a period summary with totals and counts
 * that holds a list of per-asset rows.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

// Read-only result of a depreciation preview run for one period.
public record DepreciationPreviewDto(
    string Period,
    string DocDate,
    List<DepreciationPreviewRowDto> Rows,
    decimal TotalCharge,
    int ChargeCount,
    int BlockedCount);

/// <summary>
/// One asset's line in the preview, with its charge, balances, outcome and message; CategoryName
/// defaults to null, so callers may leave it out.
/// </summary>
public record DepreciationPreviewRowDto(
    Guid AssetId,
    string Code,
    string Name,
    string CategoryCode,
    int MonthIndex,
    decimal Charge,
    decimal Cost,
    decimal AccumulatedBefore,
    decimal WrittenDownAfter,
    string Outcome,
    string Message,
    string? CategoryName = null);
