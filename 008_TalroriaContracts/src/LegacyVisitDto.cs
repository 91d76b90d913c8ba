/*
 * Declares two immutable records: a legacy visit summary that embeds its line items as a read-only
 * list, and the shape of each line.
 */
namespace Talroria.Contracts;

/// <summary>
/// Dates stay as nullable strings and amounts as nullable decimals, so the record itself parses and
/// validates nothing.
/// </summary>
public record LegacyVisitDto(
    Guid Id,
    string LegacyNo,
    string? VisitDate,
    string? DeliveredDate,
    string DisplayStatus,
    string OldStatus,
    string StateGroup,
    bool IsRepeatWork,
    bool OnHold,
    bool VehicleInGarage,
    Guid? PartyId,
    string? PartyName,
    string? InsurerName,
    string? ClaimNo,
    string? LpoNo,
    string? PoliceReport,
    string? AdvisorName,
    decimal? Odometer,
    string? FuelText,
    string? Complaints,
    string? Recommendations,
    string? WorkSummary,
    string? InvoiceNos,
    string? Currency,
    decimal? AmountNet,
    decimal? AmountVat,
    decimal? AmountTotal,
    string? PaymentStatus,
    bool AmountsHidden,
    IReadOnlyList<LegacyLineDto> Lines,
    bool LinesTruncated);

/// <summary>
/// Every pricing field is nullable, so a line can carry a description with no quantity, rate or
/// amount.
/// </summary>
public record LegacyLineDto(
    int LineNo,
    string? LineSource,
    string? ItemType,
    string? Description,
    decimal? Qty,
    decimal? Rate,
    decimal? Amount);
