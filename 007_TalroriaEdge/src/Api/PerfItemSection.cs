/*
 * Immutable records shape item performance output: ItemSection bundles top items, category and
 * brand groups with one MarginLeak, which carries below-cost and below-target amounts and counts
 * alongside its PerfLeakRow list.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Edge.Api;

public sealed record ItemSection(
    IReadOnlyList<PerfItemRow> TopItems,
    IReadOnlyList<PerfGroupRow> Categories,
    IReadOnlyList<PerfGroupRow> Brands,
    MarginLeak Leak);

public sealed record MarginLeak(
    decimal TargetMarginPct,
    decimal BelowCostLoss,
    int BelowCostItems,
    decimal TargetShortfall,
    int BelowTargetItems,
    IReadOnlyList<PerfLeakRow> Items);

/// <summary>
/// Id and MarginPct may be null, and BelowCost is a stored flag that nothing here derives from
/// Shortfall or GrossProfit.
/// </summary>
public sealed record PerfLeakRow(
    Guid? Id,
    string Code,
    string Name,
    decimal Sales,
    decimal GrossProfit,
    decimal? MarginPct,
    decimal Shortfall,
    bool BelowCost);
