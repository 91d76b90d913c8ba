namespace Talroria.Contracts;

/// <summary>
/// Talroria.Contracts.VanPackRate.
/// </summary>
/// <param name="ItemCode">string.</param>
/// <param name="IsDefaultList">bool = false.</param>
public record VanPackRate(
    string PriceListCode, string ItemCode, string Uom, decimal Rate,
    decimal MinQty, string ValidFrom, bool IsDeleted, bool IsDefaultList = false);
