/*
 * Request record whose every field defaults to null, so a caller can set only the values it
 * supplies.
 */
namespace Talroria.Contracts;

/// <summary>
/// Unlike the category record, accounts here carry only codes, not names.
/// </summary>
public record AssetCategorySaveRequest
(
    string? Code = null,
    string? Name = null,
    string? NameAr = null,
    string? AssetAccountCode = null,
    string? AccumDepAccountCode = null,
    string? DepExpenseAccountCode = null,
    string? DefaultMethod = null,
    int? DefaultLifeMonths = null,
    decimal? DefaultResidualPct = null,
    decimal? DefaultRbRate = null,
    bool? IsActive = null
);
