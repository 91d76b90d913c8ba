/*
 * Immutable record describing how one currency's amounts are displayed.
 */
namespace Talroria.Contracts;

/// <summary>
/// Denominations may be omitted and is then null.
/// </summary>
public record CurrencyFormatDto(
    string Code, string Symbol, string SymbolPosition,
    int Decimals, int SubunitRatio,
    string UnitName, string UnitNamePlural, string UnitNameAr,
    string SubunitName, string SubunitNamePlural, string SubunitNameAr,
    decimal? RoundingStep, decimal[]? Denominations = null);
