/*
 * Immutable records holding a revised estimate's draft lines and its taxable, VAT, VAT-inclusive,
 * prior approved and running totals.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record RevisionLineDraft(ServiceLineState State, string ChangeKind, decimal Taxable);

public sealed record EstimateRevisionDraft(
    IReadOnlyList<RevisionLineDraft> Lines,
    decimal TotalTaxable,
    decimal TotalVat,
    decimal TotalInclVat,
    decimal PriorApprovedInclVat,
    decimal RunningInclVat);
