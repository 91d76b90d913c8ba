namespace Talroria.Contracts;

/// <summary>
/// Request to create a new currency.
/// </summary>
public record CreateCurrencyRequest(
    string Code,
    string Name,
    string? NameAr = null,
    string? Symbol = null,
    int Decimals = 2,
    bool IsBase = false,
    bool IsActive = true,
    string? UnitName = null,
    string? UnitNamePlural = null,
    string? UnitNameAr = null,
    string? SubunitName = null,
    string? SubunitNamePlural = null,
    string? SubunitNameAr = null,
    int SubunitRatio = 100,
    string? SymbolPosition = null,
    decimal? RoundingStep = null);
