namespace Talroria.Contracts;

/// <summary>
/// Optional entry line-grid columns the operator has ticked on:
/// Desc Loc Disc Tax VatAmt Serials Return Batch Expiry AltNo DiscAmt.
/// </summary>
/// <param name="Desc">Typed description column</param>
/// <param name="Loc">Stock location column</param>
/// <param name="Disc">Percentage discount column</param>
/// <param name="Tax">Tax code column</param>
/// <param name="VatAmt">VAT amount column</param>
/// <param name="Serials">Serial entry column</param>
/// <param name="Return">Returned serial source column</param>
/// <param name="Batch">Batch number column</param>
/// <param name="Expiry">Expiry column</param>
/// <param name="AltNo">Alt number column</param>
/// <param name="DiscAmt">Discount amount column, the amount counterpart of Disc</param>
public record DocumentEntryLineColumnsDto(
    bool Desc = false,
    bool Loc = false,
    bool Disc = false,
    bool Tax = false,
    bool VatAmt = true,
    bool Serials = false,
    bool Return = false,
    bool Batch = false,
    bool Expiry = false,
    bool AltNo = false,
    bool? DiscAmt = null)
{
    /// <summary>
    /// The default columns: only VatAmt ticked.
    /// </summary>
    public static DocumentEntryLineColumnsDto Defaults { get; } = new(VatAmt: true);
}
