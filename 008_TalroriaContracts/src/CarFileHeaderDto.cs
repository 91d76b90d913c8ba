namespace Talroria.Contracts;

/// <summary>
/// The car-file header strip — the vehicle + its owner, most recent most-
/// interesting condensed values.
/// </summary>
public sealed record CarFileHeaderDto(
    Guid VehicleId,
    string? Plate,
    string? Make,
    string? Model,
    int? Year,
    string? Colour,
    string? Vin,
    Guid? OwnerPartyId,
    string? OwnerName,
    string? OwnerPhone,
    int Visits,
    string? FirstVisit,
    string? LastVisit,
    decimal? LastOdometer);
