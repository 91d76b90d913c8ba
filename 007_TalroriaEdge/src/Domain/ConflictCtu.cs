/*
 * Holds one Ctu entry's quantity within a conflict, with its Keep and Blocked values.
 */
namespace Talroria.Edge.Domain;

    public sealed record ConflictCtu(Guid CtuId, string CtuNo, DateTime CtuDate, decimal Qty, bool Keep, string Blocked);
