namespace Talroria.Contracts;

/// <summary>
/// Request to update a currency.
/// Fields left null are not set by the caller.
/// </summary>
public record UpdateCurrencyRequest(
    string? Name = null,
    string? NameAr = null,
    string? Symbol = null,
    int? Decimals = null,
    bool? IsBase = null,
    bool? IsActive = null,
    string? UnitName = null,
    string? UnitNamePlural = null,
    string? UnitNameAr = null,
    string? SubunitName = null,
    string? SubunitNamePlural = null,
    string? SubunitNameAr = null,
    int? SubunitRatio = null,
    string? SymbolPosition = null,
    decimal? RoundingStep = null,
    bool ClearRoundingStep = false);
