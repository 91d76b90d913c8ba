namespace Talroria.Contracts;

/// <summary>
/// Car File payload: a read-only, per-vehicle history of visits, invoices, receipts, parts, services,
/// labour, costs, claims and comebacks, with the next service, odometer readings and rolled-up totals.
/// </summary>
public sealed record CarFileDto(
    CarFileHeaderDto Header,
    CarFileTotalsDto Totals,
    IReadOnlyList<CarFileVisitDto> Visits,
    IReadOnlyList<CarFileInvoiceDto> Invoices,
    IReadOnlyList<CarFileReceiptDto> Receipts,
    IReadOnlyList<CarFilePartDto> Parts,
    IReadOnlyList<CarFileServiceDto> Services,
    IReadOnlyList<CarFileLabourDto> Labour,
    IReadOnlyList<CarFileCostDto> Costs,
    IReadOnlyList<CarFileCostDocDto> CostDocs,
    IReadOnlyList<CarFileClaimDto> Claims,
    IReadOnlyList<CarFileComebackDto> Comebacks,
    CarFileNextServiceDto NextService,
    IReadOnlyList<CarFileOdoDto> Odometer,
    string Currency,
    bool AmountsHidden,
    bool CostHidden,
    string AsAt,
    IReadOnlyList<string> Notes);
