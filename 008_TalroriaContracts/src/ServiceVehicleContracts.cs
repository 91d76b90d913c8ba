/*
 * Immutable records for updating a vehicle, setting whether it is active, and describing a clash
 * with an existing vehicle; both request records require a RowVersion.
 */
using System;

namespace Talroria.Contracts;

/// <summary>
/// Every parameter after RowVersion defaults to null or false, so callers can supply only some
/// fields; NextDueDate is plain text.
/// </summary>
public record UpdateVehicleRequest(
    long RowVersion,
    string? PlateText = null,
    string? PlateRegion = null,
    string? PlateCode = null,
    string? PlateNumber = null,
    string? Vin = null,
    string? Make = null,
    string? Model = null,
    int? Year = null,
    string? Colour = null,
    string? EngineNo = null,
    string? Variant = null,
    Guid? OwnerPartyId = null,
    string? BodyType = null,
    string? NextDueDate = null,
    decimal? NextDueReading = null,
    bool ClearNextDue = false,
    bool ConfirmNewCar = false);

public record SetVehicleActiveRequest(
    long RowVersion,
    bool IsActive,
    string? Reason = null);

/// <summary>
/// ExistingVin is the only nullable existing-vehicle detail.
/// </summary>
public record VehicleConflictResponse(
    string Code,
    string Message,
    Guid ExistingVehicleId,
    string ExistingPlateDisplay,
    string? ExistingVin,
    bool ExistingIsActive,
    string ExistingOwnerName);
