/*
 * Declares immutable record shapes passed between checkout code: sold lines, till item lookups and
 * payments.
 */
namespace Talroria.Contracts;

/// <summary>
/// Optional fields default to null when omitted, and record equality compares the two list fields
/// by reference rather than by their contents.
/// </summary>
public record PosSaleLine(
    string ItemCode, decimal Qty,
    decimal? Rate = null, decimal? DiscPct = null,
    string? UomCode = null, string? Barcode = null,
    decimal? Factor = null,
    List<string>? PromoCodes = null,
    string? Note = null,
    List<string>? SerialNos = null
);

public record PosItemLookupDto(
    string ItemCode, string Name,
    string VatCode, string UomCode,
    decimal Factor, decimal Price,
    string? Barcode = null,
    string? CategoryName = null,
    string? PosTileColor = null
);

public record PosPayment(string Mode, decimal Amount, string? ModeCode = null, string? Ref = null);
