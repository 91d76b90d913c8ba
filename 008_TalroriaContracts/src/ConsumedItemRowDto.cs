namespace Talroria.Contracts;

/// <summary>
/// One row of the consumed-items table (spare parts / consumables):
/// how many were consumed on jobs, plus profitability.
/// </summary>
public sealed record ConsumedItemRowDto(
    string Key,
    string Label,
    Guid? ItemId,
    string? ItemCode,
    string? ItemName,
    string ItemKind,
    string GroupName,
    string Uom,
    decimal Qty,
    int Jobs,
    decimal? Cost,
    decimal? SalesValue,
    decimal? Margin,
    decimal? MarginPct);
