/*
 * A tax code's rate and kind, with optional linked accounts and return box numbers.
 */
namespace Talroria.Contracts;

public sealed class TaxCodeDto
{
    public Guid Id { get; init; }
    /// <summary>
    /// Code, Name and Kind start as empty strings rather than null.
    /// </summary>
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? NameAr { get; init; }
    public decimal Rate { get; init; }
    public string Kind { get; init; } = "";
    public string? OutputAccountCode { get; init; }
    public string? OutputAccountName { get; init; }
    public string? InputAccountCode { get; init; }
    public string? InputAccountName { get; init; }
    /// <summary>
    /// The box numbers are nullable shorts, so either may be absent.
    /// </summary>
    public short? VatBoxSale { get; init; }
    public short? VatBoxPurchase { get; init; }
    public bool IsActive { get; init; }
    public long RowVersion { get; init; }
}
