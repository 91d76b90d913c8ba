using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Factor counts base units in one of this unit, so a carton of 24 pieces is sent with Factor 24
/// and the base unit itself with 1. Omitted flags leave the unit scannable and not a default.
/// </summary>
public record ItemUomRequest(
    string UomCode,
    decimal Factor,
    bool BarcodeAble = true,
    bool IsSalesDefault = false,
    bool IsPurchaseDefault = false);

/// <summary>
/// Kind falls back to "CODE128" when omitted, and a null UomCode ties the barcode to the base unit.
/// </summary>
public record ItemBarcodeRequest(
    string Barcode,
    string? UomCode = null,
    string Kind = "CODE128",
    bool IsPrimary = false);

public record ItemAltCodeRequest(
    string Code,
    string? Label = null,
    string? SupplierCode = null);

public sealed class ItemUomDto
{
    public Guid Id { get; init; }
    public string UomCode { get; init; } = "";
    public string UomName { get; init; } = "";
    public decimal Factor { get; init; }       // how many BASE units per 1 of this unit
    public bool BarcodeAble { get; init; }     // can this UoM's barcode be scanned?
    public bool IsSalesDefault { get; init; }
    public bool IsPurchaseDefault { get; init; }
}

public sealed class ItemBarcodeDto
{
    public Guid Id { get; init; }
    public string Barcode { get; init; } = "";
    public string Kind { get; init; } = "";
    public string? UomCode { get; init; }      // null = base unit
    public bool IsPrimary { get; init; }
}

public sealed class ItemAltCodeDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";    // supplier / comparison code
    public string? Label { get; init; }
    public string? SupplierCode { get; init; }
    public string? SupplierName { get; init; }
}

// Alt Products — comparison-only pointers to other Items (alternatives at other suppliers, legacy
// codes, brand variants). Stock-agnostic: a pointer never moves, reserves or tracks stock for the item.
public sealed class ItemAltProductDto
{
    public Guid Id { get; init; }
    public string ItemCode { get; init; } = "";
    public string ItemName { get; init; } = "";
}

/// <summary>
/// Points at the other item by its code, not its Id.
/// </summary>
public record ItemAltProductRequest(string ItemCode);

// Alternatives for the item-detail panel. Minimal projection over the Alt Products set.
public sealed class ItemAlternativeDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? NameAr { get; init; }
    public string BaseUom { get; init; } = "";
    /// <summary>
    /// Rates are nullable so an unpriced alternative stays distinct from a zero price, while
    /// AvailableQty always carries a value.
    /// </summary>
    public decimal? SalesRate { get; init; }
    public decimal? PurchaseRate { get; init; }
    public decimal AvailableQty { get; init; }
}

// One item, its full UoM / barcode / alt-code card.
public record ItemDetailDto(
    ItemDto Item,
    List<ItemUomDto> Uoms,
    List<ItemBarcodeDto> Barcodes,
    List<ItemAltCodeDto> AltCodes,
    List<ItemAltProductDto> AltProducts);
