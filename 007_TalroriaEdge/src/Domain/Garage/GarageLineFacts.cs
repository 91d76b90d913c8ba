namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Facts about a garage line that the garage rules read: its item type, whether it is sub-work,
/// its unit of measure, standard hours, and the labour, excess and added-at-billing markers.
/// </summary>
public sealed record GarageLineFacts(
    string? ItemType,
    bool IsSubwork,
    string? UomCode,
    decimal? StandardHours = null,
    bool LabourFlag = false,
    bool IsExcess = false,
    bool AddedAtBilling = false);  // an item added at the counter: no source, paid into the plain invoice
