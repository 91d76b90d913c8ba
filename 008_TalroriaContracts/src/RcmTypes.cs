/*
 * Holds two records for an Rcm category: one carries the fields to save, the other returns them
 * with an Id and an ItemCount.
 */
namespace Talroria.Contracts;

/// <summary>
/// Only Code through EffectiveTo are required; omitted members take their defaults, so TaxCode
/// becomes RCM-ELEC and the VAT boxes 3 and 10.
/// </summary>
public record RcmCategorySaveRequest(
    string Code,
    string Name,
    string NameAr,
    string LegalRef,
    string EffectiveFrom,
    string EffectiveTo,
    bool AppliesSales = true,
    bool AppliesPurchase = true,
    bool RequiresDeclaration = true,
    bool ExcludeZeroRatedExport = true,
    string StatementEn = "",
    string StatementAr = "",
    string TaxCode = "RCM-ELEC",
    short? VatBoxSupply = 3,
    short? VatBoxInput = 10,
    bool IsActive = true);

/// <summary>
/// Carries every save field, with no defaults.
/// </summary>
public record RcmCategoryDto(
    Guid Id,
    string Code,
    string Name,
    string NameAr,
    string LegalRef,
    string EffectiveFrom,
    string EffectiveTo,
    bool AppliesSales,
    bool AppliesPurchase,
    bool RequiresDeclaration,
    bool ExcludeZeroRatedExport,
    string StatementEn,
    string StatementAr,
    string TaxCode,
    short? VatBoxSupply,
    short? VatBoxInput,
    bool IsActive,
    int ItemCount);
