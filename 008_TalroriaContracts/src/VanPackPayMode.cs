namespace Talroria.Contracts;

/// <summary>
/// Talroria.Contracts.VanPackPayMode.
/// </summary>
/// <param name="Code">string.</param>
/// <param name="Name">string.</param>
/// <param name="Kind">string.</param>
/// <param name="RequiresRef">bool.</param>
public record VanPackPayMode(
    string Code, string Name, string Kind, bool RequiresRef = false);
