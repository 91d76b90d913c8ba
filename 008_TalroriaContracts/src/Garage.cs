/*
 * Shapes for reading and saving garage print settings, plus the string keys and size limits that
 * go with them.
 */
namespace Talroria.Contracts;

/// <summary>
/// Full settings: the three document families are required, while discounts and designs may be null
/// and the voucher design falls back to "classic" when omitted.
/// </summary>
public record GaragePrintSettingsDto(GaragePrintFamilyDto JobCard, GaragePrintFamilyDto Estimate,
    GaragePrintFamilyDto Invoice,
    Dictionary<string, GaragePrintDiscountShowDto>? Discounts = null,
    List<GaragePrintDesignDto>? Designs = null,
    string VoucherDesign = "classic");

/// <summary>
/// Every member defaults to null, so a patch can carry only the fields a caller sets.
/// </summary>
public record GaragePrintFamilyPatch(string? Paper = null, string? Variant = null,
    Dictionary<string, bool>? Show = null, string? TermsEn = null, string? TermsAr = null,
    string? Design = null);

/// <summary>
/// Each family patch, the discount map and the voucher design are optional and default to null.
/// </summary>
public record SaveGaragePrintSettingsRequest(GaragePrintFamilyPatch? JobCard = null,
    GaragePrintFamilyPatch? Estimate = null, GaragePrintFamilyPatch? Invoice = null,
    Dictionary<string, GaragePrintDiscountShowPatch>? Discounts = null,
    string? VoucherDesign = null);

public static class GaragePrintProfileKeys
{
    public const string SettingKey = "garage.printProfile";

    public const string Estimate = "estimate";
    public const string Invoice = "invoice";
    public const string Proforma = "proforma";
    public const string JobCard = "jobCard";
    public const string Receipt = "receipt";

    public static readonly string[] Families = { Estimate, Invoice, Proforma, JobCard, Receipt };
    /// <summary>
    /// The same keys as Families, minus JobCard.
    /// </summary>
    public static readonly string[] ShowOn = { Estimate, Invoice, Proforma, Receipt };

    public const string HeaderOff = "off";
    public const string HeaderReplace = "replace";
    public const string HeaderAbove = "above";
    public static readonly string[] HeaderModes = { HeaderOff, HeaderReplace, HeaderAbove };

    public const string PagesEvery = "every";
    public const string PagesFirst = "first";
    public static readonly string[] HeaderPages = { PagesEvery, PagesFirst };

    public const int MaxAccounts = 3;
    public const int TermsMax = 1200;
    public const int RemarksMax = 300;
    public const int LineMax = 200;
    /// <summary>
    /// 2_097_152 is 2 × 1024 × 1024 bytes.
    /// </summary>
    public const long ImageMaxBytes = 2_097_152;
    public const int ImageMinWidthPx = 800;
}
