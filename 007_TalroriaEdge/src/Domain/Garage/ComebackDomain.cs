/*
 * Immutable records for comeback jobs: a ComebackLine wraps one ComebackJob with its cost figures
 * and a basis, and a ComebackReport holds those lines with report-level figures.
 */
namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Only Bearer, BearerName and OriginalInvoiceNo default to null; the nullable ids must still be
/// passed explicitly.
/// </summary>
public sealed record ComebackJob(Guid JobId, string DocNo, DateOnly Date, string StateCode, Guid? CentreId,
    Guid? AssetId, string Plate, string VehicleText, Guid? PartyId, string PartyName, Guid? OriginalJobId,
    string OriginalJobNo, string Reason, string Covered, string? Bearer = null, string? BearerName = null,
    string? OriginalInvoiceNo = null);
public sealed record ComebackLine(ComebackJob Job, decimal PartsCost, decimal LabourCost, decimal TotalCost, string Basis);
/// <summary>
/// The report's cost figures are stored as given and are not derived from Lines here.
/// </summary>
public sealed record ComebackReport(IReadOnlyList<ComebackLine> Lines, decimal PartsCost, decimal LabourCost, decimal TotalCost, string Basis);
