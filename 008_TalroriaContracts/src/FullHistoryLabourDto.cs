namespace Talroria.Contracts;

/// <summary>Labour or non-stock line in the full history.</summary>
public record FullHistoryLabourDto(
    Guid? LineKey,
    string? ItemCode,
    string? Description,
    string Kind,
    decimal Qty,
    string? Uom,
    decimal? Hours,
    IReadOnlyList<string>? Technicians,
    string Status,
    string Origin,
    decimal? Amount);
