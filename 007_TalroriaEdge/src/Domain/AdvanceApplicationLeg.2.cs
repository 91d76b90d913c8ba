/*
 * Holds one advance document's applied net amount and the VAT reversed on it.
 */
namespace Talroria.Edge.Domain;

public sealed record AdvanceApplicationLeg(
    Guid AdvanceDocId, decimal NetApplied, decimal VatReversed);
