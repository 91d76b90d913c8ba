/*
 * Immutable record of VAT-inclusive totals for each approval state; every amount is nullable, and
 * only BillableInclVat may be omitted.
 */
namespace Talroria.Contracts;

public record ServiceApprovalTotalsDto(
    decimal? QuotedInclVat,
    decimal? ApprovedInclVat,
    decimal? DeclinedInclVat,
    decimal? PendingInclVat,
    decimal? ToIssueInclVat,
    decimal? WithdrawnInclVat,
    decimal? DirectInclVat,
    decimal? BillableInclVat = null);
