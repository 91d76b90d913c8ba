/*
 * Init-only class describing one serial-numbered stock unit with its location, item, warranty,
 * current document and buyer; values are set only when the object is created.
 */
namespace Talroria.Contracts;

public sealed class SerialUnitDto
{
    public Guid Id { get; init; }
    public Guid ItemId { get; init; }
    /// <summary>
    /// Non-nullable strings default to empty rather than null when not set.
    /// </summary>
    public string SerialNo { get; init; } = "";
    public string Status { get; init; } = "";
    public string? WarehouseCode { get; init; }
    public string? WarehouseName { get; init; }
    public string? RackCode { get; init; }
    public string ItemCode { get; init; } = "";
    public string ItemName { get; init; } = "";
    /// <summary>
    /// Warranty and document dates are strings, unlike UpdatedAt.
    /// </summary>
    public string? WarrantyStart { get; init; }
    public string? WarrantyEnd { get; init; }
    public bool WarrantyExpired { get; init; }
    public int? WarrantyDaysLeft { get; init; }
    public string? CurrentDocNo { get; init; }
    public string? CurrentDocType { get; init; }
    public string? CurrentDocDate { get; init; }
    public DateTime UpdatedAt { get; init; }
    public string? SoldToCode { get; init; }
    public string? SoldToName { get; init; }
}
