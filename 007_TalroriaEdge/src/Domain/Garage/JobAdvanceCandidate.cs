/*
 * Sealed positional record holding one document's id, number, date text, currency, rate and three
 * amounts, with value-based equality.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record JobAdvanceCandidate(Guid DocId, string DocNo, string Date,
    string Currency, decimal FxRate, decimal Gross, decimal NetPosted,
    decimal NetApplied);
