/*
 * Records carry workshop-use documents, each with material lines and a nullable cost, grouped
 * under one expense account and warehouse.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record WorkshopUseDocDto(System.Guid DocId, string DocNo, string Date, string? Note, string? IssuedBy,
    List<JobMaterialLineDto> Lines, decimal? Cost);

/// <summary>
/// StockWarnings may be left out and is then null.
/// </summary>
public record WorkshopUseDto(
    string AccountCode,
    string AccountName,
    string WarehouseCode,
    List<WorkshopUseDocDto> Docs,
    bool AmountsHidden,
    IReadOnlyList<string>? StockWarnings = null);
