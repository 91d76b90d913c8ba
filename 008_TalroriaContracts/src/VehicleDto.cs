namespace Talroria.Contracts;

/// <summary>
/// V2-#2 — Vehicle wire DTO. The owner is a denormalised VehicleOwnerDto.
///
/// LastReading is denormalised from ERP VehicleStatus so the picker
/// rows can show "last reading 84,230" without a second sync. Null
/// until the first reading is recorded.
/// </summary>
public record VehicleDto(
    Guid Id,
    string AssetClass,
    string Code,
    string PlateRegion,
    string PlateShort,
    string PlateCode,
    string PlateNumber,
    string PlateDisplay,
    string Vin,
    string Make,
    string Model,
    int? Year,
    string Colour,
    string EngineNo,
    string Variant,
    VehicleOwnerDto? Owner,
    bool IsActive,
    string? InactiveReason,
    string? InactiveAt,
    VehicleReadingDto? LastReading,
    long RowVersion,
    string UpdatedAt,
    string? BodyType = null,
    string? NextDueDate = null,
    decimal? NextDueReading = null);
