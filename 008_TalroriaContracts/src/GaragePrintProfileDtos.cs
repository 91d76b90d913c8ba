/*
 * Positional records nest into one print profile, which a view record pairs with header and footer
 * pixel sizes and a save request carries alone.
 */
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>
    /// ShowOn values go unchecked here.
    /// </summary>
    public record GaragePrintBankDto(
        string Bank,
        string AccountName,
        string AccountNo,
        string Iban,
        string Branch,
        string Swift,
        string Currency,
        string[] ShowOn);

    public record GaragePrintTextsDto(
        string TermsEn,
        string TermsAr,
        string RemarksEn,
        string RemarksAr);


    public record GaragePrintImagesDto(
        string HeaderMode,
        string HeaderPages,
        bool FooterOn);

    /// <summary>
    /// Record equality compares Banks and Texts by reference, not content.
    /// </summary>
    public record GaragePrintProfileDto(
        GaragePrintCompanyDto Company,
        GaragePrintBankDto[] Banks,
        Dictionary<string, GaragePrintTextsDto> Texts,
        string FooterLineEn,
        string FooterLineAr,
        GaragePrintImagesDto Images);

    /// <summary>
    /// Pixel sizes sit outside the profile, so saving sends none.
    /// </summary>
    public record GaragePrintProfileViewDto(
        GaragePrintProfileDto Profile,
        int HeaderWidthPx,
        int HeaderHeightPx,
        int FooterWidthPx,
        int FooterHeightPx
    );

    public record SaveGaragePrintProfileRequest(
    GaragePrintProfileDto Profile);

}
