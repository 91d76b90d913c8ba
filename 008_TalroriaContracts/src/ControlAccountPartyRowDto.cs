/*
 * Immutable record pairing a party's id, code and name with its balance.
 */
namespace Talroria.Contracts;

public record ControlAccountPartyRowDto(
    Guid PartyId,
    string PartyCode,
    string PartyName,
    decimal Balance);
