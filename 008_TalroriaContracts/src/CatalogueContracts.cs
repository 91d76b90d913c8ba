using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// A model and its year span (`YearTo` null = open-ended).
public record VehicleModelDto(
    Guid Id,
    string Name,
    string NameAr,
    string? BodyType,
    int? YearFrom,
    int? YearTo,
    bool IsCustom,
    bool IsActive = true);

/// Request bodies for adding a company's own makes and models to the
/// catalogue.
public record AddVehicleMakeRequest(
    string Name,
    string? NameAr = null);

/// <summary>
/// Names the target make by its name text, not by an Id, unlike the Guid-keyed DTOs. Year bounds
/// and body type may be left null; no rule in this record ties YearFrom to YearTo, so a span check,
/// if any, happens where the request is handled.
/// </summary>
public record AddVehicleModelRequest(
    string Make,
    string Name,
    string? NameAr = null,
    string? BodyType = null,
    int? YearFrom = null,
    int? YearTo = null);

/// Counts only (no rows): `Services` + `Parts` over the starter catalogue,
/// `AlreadyPresent` how many of them the company already holds, and
/// `CompanyItemCount` how many items its own catalogue holds today.
public record StarterCataloguePreviewDto(
    int Services,
    int Parts,
    int AlreadyPresent,
    int CompanyItemCount,
    List<string> Groups);
