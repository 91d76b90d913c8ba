/*
 * Holds the vehicle fields for a write as a positional record; only region, plate code and number
 * are non-nullable.
 */
namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The last five parameters have defaults, so callers may leave them out, and both Clear flags then
/// default to false.
/// </summary>
internal sealed record VehicleWrite(
    string Region, string PlateCode, string Number, string? PlateDisplay,
    string? Vin, string? Make, string? Model, int? Year,
    string? Colour, string? EngineNo, string? Variant,
    Guid? OwnerPartyId, decimal? OdometerKm,
    string? BodyType = null, bool ClearBodyType = false,
    string? NextDueDate = null, decimal? NextDueReading = null, bool ClearNextDue = false);
