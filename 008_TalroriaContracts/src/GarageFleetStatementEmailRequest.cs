/*
 * Names a party and a recipient; Subject and Body default to null.
 */
namespace Talroria.Contracts;

public sealed record GarageFleetStatementEmailRequest(Guid PartyId, string To, string? Subject = null, string? Body = null);
