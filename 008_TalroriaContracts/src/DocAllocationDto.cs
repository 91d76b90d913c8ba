/*
 * Immutable record pairing a document's id, number and text date with an amount.
 */
namespace Talroria.Contracts;

public record DocAllocationDto(Guid DocId, string DocNo, string Date, decimal Amount);
