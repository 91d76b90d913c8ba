/*
 * Immutable records describing a job's material documents, its per-category cost rows and its
 * subwork costs, with nullable fields wherever a value may be absent.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Docs must always be passed, while StockWarnings may be omitted and then stays null.
/// </summary>
public record JobMaterialsDto(
    Guid JobId,
    string JobNo,
    string? AccountCode,
    string? WarehouseCode,
    List<JobMaterialDocDto> Docs,
    bool AmountsHidden,
    IReadOnlyList<string>? StockWarnings = null);

/// <summary>
/// Every figure is nullable, so a row can hold a category with only some amounts set.
/// </summary>
public record JobCostRowDto(
    string? Category,
    decimal? SoldNet,
    decimal? CostNet,
    decimal? Margin,
    string? CostBasis,
    decimal? Hours);

public record JobSubworkCostDto(
    Guid DocId,
    string? DocNo,
    string? Vendor,
    decimal? CostNet,
    Guid? LineKey,
    string? LineLabel,
    decimal? SoldNet,
    decimal? Markup,
    decimal? MarkupPct);
