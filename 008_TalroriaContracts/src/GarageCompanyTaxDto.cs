/*
 * Company tax-invoice readiness flags with a reason string, plus a request carrying an optional
 * VAT-registration flag.
 */
namespace Talroria.Contracts;

public record GarageCompanyTaxDto(
    string? Trn,
    bool TrnValid,
    bool TrnIsPlaceholder,
    bool NameIsPlaceholder,
    bool NotVatRegistered,
    bool Demo,
    bool CanIssueTaxInvoice,
    string Reason);
public record GarageCompanyTaxRequest(
    bool? NotVatRegistered);
