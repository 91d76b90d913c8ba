namespace Talroria.Contracts;

/// <summary>
/// Talroria.Contracts.VanPackTax.
/// </summary>
/// <param name="Code">string.</param>
/// <param name="Name">string.</param>
/// <param name="Rate">decimal.</param>
/// <param name="Kind">string.</param>
public record VanPackTax(string Code, string Name, decimal Rate, string Kind);
