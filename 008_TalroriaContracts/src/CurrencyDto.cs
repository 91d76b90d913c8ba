/*
 * Describes one currency as an immutable positional record with names, subunit ratio, symbol
 * placement and an optional rounding step; Denominations defaults to null, so callers may omit it.
 */
using System.Runtime.CompilerServices;

namespace Talroria.Contracts;

public record CurrencyDto(
    Guid Id,
    string Code,
    string Name,
    string NameAr,
    string Symbol,
    int Decimals,
    bool IsBase,
    bool IsActive,
    string UnitName,
    string UnitNamePlural,
    string UnitNameAr,
    string SubunitName,
    string SubunitNamePlural,
    string SubunitNameAr,
    int SubunitRatio,
    string SymbolPosition,
    decimal? RoundingStep,
    decimal[]? Denominations = null
);
