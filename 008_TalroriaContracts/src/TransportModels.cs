namespace Talroria.Contracts;

/// <summary>
/// Request body for a report matrix over a date range.
/// </summary>
public sealed record MatrixRequest(
    string ReportKey,
    string From,
    string To,
    string Granularity = "Month",
    string? RowDimension = null,
    string[]? Measures = null,
    MatrixFilters? Filters = null,
    MatrixOptions? Options = null);

/// <summary>
/// Each dimension defaults to null and may be omitted. With no JsonPropertyName here, wire names
/// follow the serializer's naming policy.
/// </summary>
public sealed record MatrixFilters(
    string[]? Branch = null,
    string[]? CostCenter = null,
    string[]? Party = null,
    string[]? Group = null,
    string[]? Warehouse = null,
    string[]? Salesman = null);
