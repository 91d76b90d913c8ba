/*
 * Positional records that carry company settings, item details and barcodes, with value-based
 * equality from the record type.
 */
namespace Talroria.Contracts;

public record VanPackCompany(
    string Name,
    string Trn,
    string BaseCurrency,
    int Decimals
);

public record VanPackItem(
    string Code,
    string Name,
    string NameAr,
    string Type,
    string Uom,
    string SalesUom,
    string TaxCode,
    decimal TaxRate,
    bool TrackSerial,
    bool TrackBatch,
    bool TrackExpiry,
    decimal? MinPrice,
    bool IsActive,
    long RowVersion
);

/// <summary>
/// Links to an item only through its ItemCode and Uom strings.
/// </summary>
public record VanPackBarcode(
    string Barcode,
    string ItemCode,
    string Uom,
    bool IsDeleted
);
