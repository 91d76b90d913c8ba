using System;

namespace Talroria.Contracts;

/// <summary>
/// One source document's cost contribution, optionally tied to a sold line.
/// </summary>
public record JobSubworkCostDto(
    Guid    DocId,
    string  DocNo,
    string  Vendor,
    decimal? CostNet,
    Guid?   LineKey,
    string? LineLabel,
    decimal? SoldNet,
    decimal? Markup,
    decimal? MarkupPct);
