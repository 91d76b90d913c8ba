/*
 * Positional record gathering the optional inputs for creating a vehicle: plate parts, identity,
 * owner, odometer and next-due values.
 */
using System;

namespace Talroria.Contracts;

/// <summary>
/// Every parameter has a default (null, or false for ConfirmNewCar), so callers can name only what
/// they supply.
/// </summary>
public record CreateVehicleRequest(
    string? PlateText     = null,
    string? PlateRegion   = null,
    string? PlateCode     = null,
    string? PlateNumber   = null,
    string? Vin           = null,
    string? Make          = null,
    string? Model         = null,
    int?    Year          = null,
    string? Colour        = null,
    string? EngineNo      = null,
    string? Variant       = null,
    Guid?   OwnerPartyId  = null,
    decimal? OdometerKm   = null,
    string? BodyType      = null,
    string? NextDueDate    = null,
    decimal? NextDueReading = null,
    bool    ConfirmNewCar  = false);
