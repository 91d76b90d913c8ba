/*
 * Immutable record pairing an account reference with an amount; narration is null unless given.
 */
namespace Talroria.Edge.Domain;

public sealed record ChargeLeg(AccountRef Account, decimal Amount, string? Narration = null);
