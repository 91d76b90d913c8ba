/*
 * Immutable value record: a Ctu's id, number, date, quantity, keep flag, blocked text.
 */
namespace Talroria.Edge.Domain;

public sealed record ConflictCtu(Guid CtuId, string CtuNo, DateTime CtuDate, decimal Qty, bool Keep, string Blocked);
