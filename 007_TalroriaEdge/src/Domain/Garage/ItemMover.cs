/*
 * Immutable record summarising one item's usage and stock on hand, with a mover class and rank.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record ItemMover(
    Guid ItemId,
    string ItemCode,
    string ItemName,
    string Brand,
    decimal QtyUsed,
    int Jobs,
    DateOnly? LastUsedOn,
    DateOnly? LastMovedOn,
    decimal QtyOnHand,
    decimal ValueOnHand,
    string MoverClass,
    int Rank);
