/*
 * Immutable record linking one source document line to a job, supplier and amount.
 */
namespace Talroria.Edge.Domain.Garage;
public sealed record JobSubworkLine(Guid DocId, string DocType, string DocNo, DateOnly Date, Guid JobId, string JobNo, string? Plate, string Supplier, string Description, string? AccountCode, decimal Amount);
