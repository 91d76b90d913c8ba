/*
 * Applies one advance document: net amount, VAT reversed, exchange difference defaulting zero.
 */
namespace Talroria.Edge.Domain;

public sealed record AdvanceApplicationLeg(
    Guid AdvanceDocId,
    decimal NetApplied,
    decimal VatReversed,
    decimal FxDelta = 0m,
    string? ControlAccountType = null);
