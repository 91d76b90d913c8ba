/*
 * Immutable extra charge leg: target account, amount, and optional narration text.
 */
namespace Talroria.Edge.Domain;

public sealed record ChargeLeg(AccountRef Account, decimal Amount, string? Narration = null);
