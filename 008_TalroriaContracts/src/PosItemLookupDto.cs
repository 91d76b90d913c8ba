namespace Talroria.Contracts;

/// <summary>
/// POS till row: item line plus price, optional Barcode, CategoryName and PosTileColor.
/// </summary>
public record PosItemLookupDto(
    string ItemCode,
    string Name,
    string VatCode,
    string UomCode,
    decimal Factor,
    decimal Price,
    string? Barcode = null,
    string? CategoryName = null,
    string? PosTileColor = null);
