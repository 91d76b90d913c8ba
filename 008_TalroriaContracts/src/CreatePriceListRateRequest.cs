namespace Talroria.Contracts;

// Moved here from PriceListDtos.cs (that file's other types repeat ones built elsewhere; it stays out of the build).

public record CreatePriceListRateRequest(
    string PriceListCode,
    string ItemCode,
    decimal Rate,
    string? UomCode = null,
    decimal MinQty = 0m,
    string? ValidFrom = null);

/// <summary>
/// Same members as the create shape, plus IsActive.
/// </summary>
public record UpdatePriceListRateRequest(
    string PriceListCode,
    string ItemCode,
    decimal Rate,
    string? UomCode = null,
    decimal MinQty = 0m,
    string? ValidFrom = null,
    bool IsActive = true);
