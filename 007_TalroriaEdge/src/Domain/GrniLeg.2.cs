/*
 * Immutable record holding an amount with an optional document id, party id and narration.
 */
namespace Talroria.Edge.Domain;

public sealed record GrniLeg(Guid? GrnDocId, Guid? PartyId, decimal Amount, string? Narration = null);
