namespace Talroria.Contracts;

/// <summary>
/// One (item, vehicle) row of the Part-by-Vehicle drill-down: how much of an
/// item was consumed on jobs tied to that vehicle make/model, plus whether
/// the core tag list has the item kit-tagged.
/// </summary>
public sealed record PartByVehicleRowDto(
    string Make,
    string Model,
    int Rank,
    Guid ItemId,
    string ItemCode,
    string ItemName,
    decimal QtyUsed,
    int Jobs,
    bool Tagged);
