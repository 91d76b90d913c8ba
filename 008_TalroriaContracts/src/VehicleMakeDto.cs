namespace Talroria.Contracts;

/// <summary>
/// A vehicle make (manufacturer).
/// </summary>
public record VehicleMakeDto(
    Guid Id,
    string Name,
    string NameAr,
    string Country,
    bool IsCustom,
    List<VehicleModelDto> Models,
    bool IsActive = true
);
