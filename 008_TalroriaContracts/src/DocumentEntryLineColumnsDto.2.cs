namespace Talroria.Contracts;

/// <summary>
/// Per-line optional columns shown in the document entry grid.
/// </summary>
public record DocumentEntryLineColumnsDto(
    bool Desc    = false,
    bool Loc     = false,
    bool Disc    = false,
    bool Tax     = false,
    bool VatAmt  = false,
    bool Serials = false,
    bool Return  = false,
    bool Batch   = false,
    bool Expiry  = false,
    bool AltNo   = false)
{
    /// <summary>All columns off.</summary>
    public static DocumentEntryLineColumnsDto Defaults { get; } = new();
}
