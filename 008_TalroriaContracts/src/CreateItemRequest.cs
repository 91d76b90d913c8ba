namespace Talroria.Contracts;

/// <summary>
/// Request to create an item. Written from its callers (declared nowhere): the slots follow the order
/// ItemsApi.Update.cs maps an UpdateItemRequest onto it and the starter catalogue passes them; the
/// members after Garage are the optional ones the create handlers read.
/// </summary>
public record CreateItemRequest(
    string Code,
    string Name,
    string? NameAr,
    string? BaseUom,
    string? VatCode,
    decimal? ReorderLevel,
    bool TrackBatch,
    bool TrackSerial,
    string? ItemType,
    string? GroupCode,
    string? BrandCode,
    string? CategoryCode,
    string? SalesUom,
    string? PurchaseUom,
    decimal? MinPrice,
    string? CostMethod,
    decimal? StandardCost,
    decimal? ReorderQty,
    decimal? MinimumStock,
    decimal? MaximumStock,
    bool TrackExpiry,
    string? Notes,
    string? HsCode,
    int? WarrantyMonths,
    List<ItemUomRequest>? Uoms,
    List<ItemBarcodeRequest>? Barcodes,
    string? TaxCategoryCode,
    string? RcmCategoryCode,
    bool RcmExcluded,
    byte[]? Image,
    List<ItemAltCodeRequest>? AltCodes,
    List<ItemAltProductRequest>? AltProducts,
    ItemGarageAttrs? Garage,
    bool IsActive = true,
    decimal? UnitWeight = null,
    decimal? UnitVolume = null,
    string? LongDescription = null,
    bool? ShowInPos = null);
