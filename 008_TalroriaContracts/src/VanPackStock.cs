namespace Talroria.Contracts;

/// <summary>
/// Talroria.Contracts.VanPackStock.
/// </summary>
/// <param name="ItemCode">string.</param>
/// <param name="Qty">decimal.</param>
public record VanPackStock(string ItemCode, decimal Qty);
