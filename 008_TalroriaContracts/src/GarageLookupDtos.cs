using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

// ================================================================
// GARAGE FRONT DESK -- LOOKUP CONTRACTS
// ================================================================

/// <summary>
/// Lean typeahead row for the front-desk sheet (customers).
/// </summary>
public record GarageTypeaheadCustomerDto(
    Guid PartyId,
    string? Code,
    string Name,
    string? NameAr,
    string? Phone,
    string? Mobile,
    string? Trn,
    bool IsActive,
    string? Emirate,
    string? ContactName,
    string? ContactMobile,
    int CarCount,
    string? LatestPlate);

/// <summary>
/// Lean typeahead row for the front-desk sheet (cars).
/// Optional job fields when the car is already in the shop.
/// </summary>
public record GarageTypeaheadCarDto(
    Guid VehicleId,
    string PlateDisplay,
    string Vin,
    string? Make,
    string? Model,
    int? Year,
    string? Colour,
    Guid? OwnerPartyId,
    string? OwnerName,
    string? OwnerMobile,
    Guid? JobId = null,
    string? JobNo = null,
    string? JobState = null);

/// <summary>
/// Lookup result for a query, with the parsed plate and the matching hits.
/// </summary>
public record GarageLookupResultDto(
    string Query,
    string? ParsedPlateDisplay,
    IReadOnlyList<GarageLookupHitDto> Hits,
    bool Truncated,
    bool AmountsHidden,
    int InactiveMatches = 0);
