namespace Talroria.Contracts;

/// <summary>
/// One vehicle tile shown in the Customer File modal — "Cars" grid view.
/// Lean projection for the list query: identity + light aggregates + one
/// owning party summary line. Full odometer/service detail is in the
/// single-car detail view (handled elsewhere).
/// </summary>
public sealed record CustomerFileCarDto(
    Guid VehicleId,
    string Plate,
    string Make,
    string Model,
    int? Year,
    bool Owned,
    bool IsActive,
    Guid? OwnerPartyId,
    string? OwnerName,
    int Visits,                 // closed doc count (email-today exclusion applied server-side)
    string? LastVisit,          // formatted yyyy-MM-dd, null if never visited
    decimal? LastOdometer,
    string? NextDueDate,        // formatted yyyy-MM-dd, null if none scheduled
    decimal? NextDueReading);
