/*
 * Immutable positional record carrying one asset category's data, with value-based equality from
 * the record type.
 */
using System;

namespace Talroria.Contracts;

/// <summary>
/// Each linked ledger account appears twice, once as a code and once as a name.
/// </summary>
public record AssetCategoryDto
(
    Guid Id,
    string Code,
    string Name,
    string? NameAr,
    string AssetAccountCode,
    string AssetAccountName,
    string AccumDepAccountCode,
    string AccumDepAccountName,
    string DepExpenseAccountCode,
    string DepExpenseAccountName,
    string DefaultMethod,
    int DefaultLifeMonths,
    decimal DefaultResidualPct,
    decimal DefaultRbRate,
    bool IsActive,
    int AssetCount
);
