namespace Talroria.Edge.Domain;

/// <summary>Satır girdisi.</summary>
public sealed record CalcLine(
    Guid LineId, int LineNo, Guid? ItemId, string? ItemType, string? CostMethod,
    Guid? WarehouseId, Guid? RackId, decimal Qty, decimal BaseQty,
    decimal Net, decimal Vat, decimal Total, Guid? TaxCodeId,
    short? BoxSale, short? BoxPurchase,
    Guid? RefLineId = null, string? Extra = null,
    IReadOnlyList<string>? SerialNos = null, bool TrackSerial = false,
    string? TaxKind = null,
    Guid? RcmCategoryId = null,
    decimal RcmVat = 0m);

/// <summary>Genel hesap çıktısı.</summary>
public sealed record DocCalc(
    IReadOnlyList<CalcLine> Lines,
    decimal Subtotal, decimal Taxable, decimal VatTotal,
    decimal Rounding, decimal GrandTotal,
    decimal DiscountAfterTax = 0m);
