namespace Talroria.Contracts;

/// <summary>
/// Talroria.Contracts.VanPackCustomer.
/// </summary>
/// <param name="Code">string.</param>
/// <param name="Name">string.</param>
/// <param name="NameAr">string.</param>
/// <param name="Trn">string.</param>
/// <param name="Type">string.</param>
/// <param name="Phone">string.</param>
/// <param name="CreditLimit">decimal.</param>
/// <param name="CreditDays">int.</param>
/// <param name="PriceListCode">string.</param>
/// <param name="Balance">decimal.</param>
/// <param name="IsActive">bool.</param>
/// <param name="RowVersion">long.</param>
public record VanPackCustomer(
    string Code, string Name, string NameAr, string Trn, string Type,
    string Phone, decimal CreditLimit, int CreditDays, string PriceListCode,
    decimal Balance, bool IsActive, long RowVersion);
