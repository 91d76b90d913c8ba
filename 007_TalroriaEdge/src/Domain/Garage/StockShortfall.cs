namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// A stock item that open jobs need beyond what is on hand, or whose on-hand balance is already negative. Returned by
/// GarageStockReservation.ShortfallsAsync, one finding per item. AVAILABLE is on hand minus open reservation; it goes negative
/// when more is reserved than is in stock.
/// </summary>
public sealed record StockShortfall(System.Guid ItemId, string ItemCode, string ItemName, decimal Needed, decimal OnHand, decimal Available, bool Negative = false);
