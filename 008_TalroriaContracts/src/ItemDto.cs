/*
 * Carries one inventory item between layers, covering master data, pricing, tax, reverse-charge
 * category, service intervals and stock figures. Most properties are init-only and fixed when the
 * item is built. The settable ones, such as stock quantities, unit lists, scan codes and vehicle
 * tags, can be filled in afterwards.
 */
namespace Talroria.Contracts;

public sealed class ItemDto
{
    public Guid Id { get; init; }
    /// <summary>
    /// Required text fields default to an empty string, so a deserialized or partly built item
    /// never holds null here.
    /// </summary>
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? NameAr { get; init; }
    public string BaseUom { get; init; } = "";
    public decimal? ReorderLevel { get; init; }
    public decimal? MinimumStock { get; init; }
    public decimal? MaximumStock { get; init; }
    public bool TrackBatch { get; init; }
    public bool TrackSerial { get; init; }
    public bool IsActive { get; init; }
    public string VatCode { get; init; } = "";
    public string CostMethod { get; init; } = "";
    public string? ItemType { get; init; }
    public string? GroupCode { get; init; }
    public string? GroupName { get; init; }
    public string? BrandCode { get; init; }
    public string? BrandName { get; init; }
    public string? CategoryCode { get; init; }
    public string? CategoryName { get; init; }
    public string? SalesUom { get; init; }
    public string? PurchaseUom { get; init; }
    public decimal? MinPrice { get; init; }
    public decimal? StandardCost { get; init; }
    public decimal? ReorderQty { get; init; }
    public bool TrackExpiry { get; init; }
    public string? Notes { get; init; }
    public string? Barcode { get; init; }
    public decimal? Price { get; init; }
    public string? HsCode { get; init; }
    public int? WarrantyMonths { get; init; }
    public string? PosTileColor { get; init; }
    /// <summary>
    /// System.Text.Json writes this byte array as a base64 string, which can make a list of items
    /// large.
    /// </summary>
    public byte[]? Image { get; init; }
    public decimal? AvgCost { get; init; }
    public decimal? OnHand { get; init; }
    /// <summary>
    /// Reserved and Available are settable, unlike OnHand, so they can be worked out after the item
    /// is built.
    /// </summary>
    public decimal? Reserved { get; set; }
    public decimal? Available { get; set; }
    /// <summary>
    /// Collections start empty, so callers can add to them or loop over them without a null check.
    /// </summary>
    public List<ItemUomBrief> Uoms { get; set; } = new();
    public List<string> ScanCodes { get; set; } = new();
    public string? TaxCategoryCode { get; init; }
    public List<string> AltCodes { get; set; } = new();

    public Guid? RcmCategoryId { get; init; }
    public string? RcmCategoryCode { get; init; }
    public string? RcmCategoryName { get; init; }
    public bool RcmExcluded { get; init; }
    public bool HasAlternatives { get; init; }

    public decimal? StandardHours { get; init; }

    public int? NextServiceKm { get; init; }
    public int? NextServiceMonths { get; init; }
    /// <summary>
    /// Left out of JSON output and input, so only the VehicleTags list crosses the wire.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? VehicleTagsJson { get; init; }
    public List<string> VehicleTags { get; set; } = new();

    // Product details the item list fills after its query (007 Api/ItemsApi.cs): the last purchase
    // rate, the stock figures (left null on service and bundle items) and the barcode -> UoM map.
    public decimal? LastPurchaseRate { get; set; }
    public decimal? OnHandQty { get; set; }
    public decimal? ReservedQty { get; set; }
    public decimal? AvailableQty { get; set; }
    /// <summary>
    /// Uses the default string comparer, so barcode lookups are case-sensitive.
    /// </summary>
    public Dictionary<string, string> ScanUnits { get; set; } = new();
}
