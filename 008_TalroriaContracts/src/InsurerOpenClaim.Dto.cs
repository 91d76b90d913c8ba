/*
 * Record of one open claim document, its nullable totals, and its job details.
 */
namespace Talroria.Contracts;

public record InsurerOpenClaimDto(Guid DocId, string DocNo, string Date, decimal? GrandTotal, decimal? Outstanding,
    Guid JobId, string JobNo, string? ClaimNo, string? LpoNo, string Plate, string CustomerName);
