/*
 * Pairs a sale document line's sold, settled and over quantities with the Ctu entries listed
 * against it.
 */
namespace Talroria.Edge.Domain;

    public sealed record ConflictRow(Guid SaleDocId, string SaleDocNo, Guid SaleDocLineId, string ItemCode,
        decimal SoldQty, decimal SettledQty, decimal OverQty, IReadOnlyList<ConflictCtu> Ctus);
