namespace Talroria.Contracts;

/// <summary>
/// Vehicle-owner denormalise. Snapshot of a Party of type
/// VehicleOwner used in V2 vehicles. ERP flags isActive.
/// </summary>
public record VehicleOwnerDto(
    Guid PartyId,
    string Code,
    string Name,
    string NameAr,
    string Phone,
    string Mobile,
    string Trn,
    bool IsActive,
    string? Emirate = null,
    string? ContactName = null,
    string? ContactMobile = null);
