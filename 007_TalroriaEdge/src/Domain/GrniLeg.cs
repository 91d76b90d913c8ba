/*
 * Immutable settlement leg: amount with optional GRN document id, party id, narration.
 */
namespace Talroria.Edge.Domain;

public sealed record GrniLeg(
    Guid? GrnDocId,
    Guid? PartyId,
    decimal Amount,
    string? Narration = null);
