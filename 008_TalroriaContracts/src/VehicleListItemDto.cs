/*
 * Positional record for one vehicle list row, combining plate, vehicle, owner and visit fields.
 */
using System;

namespace Talroria.Contracts;

/// <summary>
/// Only OpenJobId and OpenJobNo have defaults, so callers may leave them out.
/// </summary>
public record VehicleListItemDto(
    Guid    Id,
    string? PlateDisplay,
    string? PlateRegion,
    string? PlateCode,
    string? PlateNumber,
    string? Vin,
    string? Make,
    string? Model,
    int?    Year,
    string? Colour,
    Guid?   OwnerPartyId,
    string? OwnerName,
    string? OwnerPhone,
    bool    IsActive,
    string? LastVisitDate,
    decimal? LastOdometer,
    long RowVersion,
    Guid? OpenJobId = null,
    string? OpenJobNo = null);
