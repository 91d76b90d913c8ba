/*
 * Nullable company names and addresses in English and Arabic, plus contact fields.
 */
namespace Talroria.Contracts;

public record GaragePrintCompanyDto(
    string? NameEn, string? NameAr,
    string? AddressEn, string? AddressAr,
    string? Phone, string? Email, string? Website,
    string? Trn);
