using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public sealed class UomDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public bool AllowDecimals { get; init; }
    public int Decimals { get; init; }
    public bool IsActive { get; init; }
}

// Stock Item masters for the Item form. Targeted pickers, not full catalogs. Group, Brand and
// Category share one option shape; TaxCodes is the only bare list here.
public sealed class ItemMasterOptionDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? NameAr { get; init; }
    /// <summary>
    /// On rows of another kind, the Group-only and Category-only fields keep their defaults (null,
    /// 0, false), so those values carry no meaning there.
    /// </summary>
    public string? PosTileColor { get; init; }   // hex — Group only
    public int DisplayOrder { get; init; }       // Category only
    public bool ShowInPos { get; init; }         // Group only
    public bool IsActive { get; init; }
    public string? DefaultVatCode { get; init; } // Group: seeds a new item's VAT
}

/// <summary>
/// TaxCodes carries bare code strings, with no Id or name.
/// </summary>
public record ItemMastersDto(
    List<UomDto> Uoms,
    List<ItemMasterOptionDto> Groups,
    List<ItemMasterOptionDto> Brands,
    List<ItemMasterOptionDto> Categories,
    List<string> TaxCodes);
