/*
 * Positional records carry per-visit rows for a car file (labour hours, costs, cost documents and
 * insurance claims), each tagged with a visit id and number.
 */
namespace Talroria.Contracts;

public sealed record CarFileLabourDto(
    Guid VisitId,
    string VisitNo,
    Guid? TechnicianId,
    string TechnicianName,
    decimal ClockedHours,
    decimal PlannedHours,
    decimal SoldHours);

public sealed record CarFileCostDto(
    Guid VisitId,
    string VisitNo,
    string Kind,
    decimal? Amount,
    string? Basis);

/// <summary>
/// Date is kept as a string, not a DateTime.
/// </summary>
public sealed record CarFileCostDocDto(
    Guid VisitId,
    string VisitNo,
    Guid DocId,
    string DocType,
    string DocNo,
    string Date,
    string Kind,
    string PartyName,
    decimal? Amount);

/// <summary>
/// Excess and both invoice ids are nullable, so a claim may carry neither.
/// </summary>
public sealed record CarFileClaimDto(
    Guid VisitId,
    string VisitNo,
    string? ClaimNo,
    string InsurerName,
    string? LpoNo,
    decimal? Excess,
    Guid? ExcessInvoiceId,
    Guid? InsurerInvoiceId);
