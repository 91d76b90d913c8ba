namespace Talroria.Contracts;

/// <summary>
/// The car-file financial summary — one vehicle's whole history:
/// revenue vs cost on its jobs, profit, gross margin %, cost-per-km,
/// cash position. Any figure without data reads null.
/// </summary>
public sealed record CarFileTotalsDto(
    // Cash on the vehicle's invoices.
    decimal? Billed,
    decimal? CreditNotes,
    decimal? Received,
    decimal? CreditApplied,
    decimal? Outstanding,
    decimal? AdvancesHeld,
    // Revenue vs cost, on the vehicle's job lines.
    decimal? Revenue,
    decimal? PartsCost,
    decimal? LabourCost,
    decimal? OtherCost,
    decimal? TotalCost,
    decimal? Profit,
    decimal? MarginPct,
    string? MarginBasis,
    decimal? CostPerKm,
    decimal? KmCovered);
