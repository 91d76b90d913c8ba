/*
 * Immutable record of one item's stock movement from a document, carrying quantities, cost and
 * optional job details.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record ItemMovement(
    Guid LedgerId,
    DateOnly Date,
    DateTimeOffset PostedAt,
    Guid ItemId,
    string ItemCode,
    string ItemName,
    string Warehouse,
    Guid DocId,
    string DocType,
    string DocNo,
    string PartyName,
    decimal QtyIn,
    decimal QtyOut,
    decimal QtyBalance,
    decimal CostRate,
    decimal CostValue,
    bool IsReversal,
    Guid? JobId,
    string JobNo,
    string Plate);
