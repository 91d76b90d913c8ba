/*
 * Declares two immutable report row records, one for per-job profit and margin, and one for
 * comebacks tied to an original job.
 */
namespace Talroria.Contracts;

/// <summary>
/// LabourCost and MarginBasis default to null, so callers may pass only the first seventeen values.
/// </summary>
public sealed record JobPnlRowDto(
    Guid? JobId, string DocType, string DocNo, string CenterCode, string? PartyName,
    string Plate, string VehicleText, string InsurerName, int Jobs, string InvoicedOn,
    decimal? Revenue, decimal? PartsCost, decimal? OtherCost, decimal? TotalCost,
    decimal? Profit, decimal? MarginPct, bool IsLowMargin, decimal? LabourCost = null,
    string? MarginBasis = null);

/// <summary>
/// The last four parameters are optional and default to null.
/// </summary>
public sealed record ComebackRowDto(
    Guid? JobId, string DocType, string DocNo, Guid? OriginalJobId, string OriginalJobNo,
    string? Date, string Plate, string VehicleText, string? PartyName, string? Reason,
    string Covered, string StateCode, decimal? PartsCost, decimal? LabourCost, decimal? TotalCost,
    string? CostBasis = null,
    // Who bears the comeback's cost, and the original job's invoice.
    string? Bearer = null, string? BearerName = null, string? OriginalInvoiceNo = null);
