/*
 * Immutable record pairing a party's advance balance with its net balance, both decimals.
 */
namespace Talroria.Contracts;

public record PartyOnAccountDto(decimal AdvanceBalance, decimal NetBalance);
