/*
 * Immutable record carrying a cancelled POS document's number, id and status.
 */
namespace Talroria.Contracts;

public record PosCancelResult(
    string DocNo,
    Guid DocId,
    string Status);
