namespace Talroria.Contracts;

/// <summary>
/// One lifecycle line of an estimate revision.
/// </summary>
public record ServiceEstimateRevisionLineDto(
    Guid LineKey,
    int LineNo,
    string ChangeKind,
    string? ItemCode,
    string  Description,
    decimal Qty,
    string  Uom,
    decimal? Rate,
    decimal? DiscPct,
    string? TaxCode,
    decimal? VatAmt,
    decimal? LineTotal,
    string  LineHash,
    ServiceLineStateDto Current);

/// <summary>
/// Estimate revision view: one revision of a job's estimate with its lines
/// and print data.
/// </summary>
public record ServiceEstimateRevisionDto(
    ServiceEstimateRevisionSummaryDto Revision,
    Guid    JobId,
    string  JobDocNo,
    string? PartyCode,
    string  PartyName,
    string? Currency,
    List<ServiceEstimateRevisionLineDto> Lines,
    DocDetailDto? PrintDoc,
    EstimatePrintExtrasDto? PrintExtras = null);

/// <summary>
/// Display-only estimate-print extras.
/// </summary>
public record EstimatePrintExtrasDto(
    string RevisionLabel,
    string? RevisionTitle,
    string? RevisionTitleAr,
    string? ValidUntil,
    string? VehiclePlate,
    string? VehicleMakeModel,
    string? VehicleVin,
    string? VehicleDisplay,
    decimal? PriorApprovedInclVat,
    decimal? RunningInclVat,
    string? ApprovalSignature = null);
