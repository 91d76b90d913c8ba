/*
 * Holds one document line's pricing, tax and consumption figures as an immutable record, deriving
 * the quantity still open.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record JobLineState(
    Guid LineId,
    Guid DocId,
    string DocType,
    string DocNo,
    int LineNo,
    Guid? ItemId,
    string? ItemCode,
    string Description,
    decimal Qty,
    decimal Rate,
    decimal DiscPct,
    Guid? TaxCodeId,
    decimal VatAmt,
    decimal LineTotal,
    decimal ConsumedQty,
    Guid LineKey,
    int? RevisionNo,
    string Origin,
    string State,
    bool Billable)
{
    /// <summary>
    /// Not clamped at zero: Qty 5 with ConsumedQty 7 gives -2.
    /// </summary>
    public decimal OpenQty => Qty - ConsumedQty;
}
