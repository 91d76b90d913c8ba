/*
 * Immutable payment leg: mode string, amount, and an optional mode id.
 */
namespace Talroria.Edge.Domain;

public sealed record PaymentLeg(string Mode, decimal Amount, Guid? ModeId = null);
