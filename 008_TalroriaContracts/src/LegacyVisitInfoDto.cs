/*
 * Positional record with value equality bundling a visit's status flags, insurer and invoice
 * references, currency, and nullable net and VAT amounts, so a missing amount stays distinct from
 * zero.
 */
namespace Talroria.Contracts;

public record LegacyVisitInfoDto(
    string OldStatus,
    string StateGroup,
    string DisplayStatus,
    bool IsRepeatWork,
    bool OnHold,
    bool VehicleInGarage,
    string InsurerName,
    string ClaimNo,
    string LpoNo,
    string PoliceReport,
    string InvoiceNos,
    string PaymentStatus,
    string Currency,
    decimal? AmountNet,
    decimal? AmountVat,
    string WorkSummary,
    string Recommendations,
    string FuelText);
