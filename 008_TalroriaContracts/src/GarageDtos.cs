/*
 * Immutable records carry garage search hits with summary chips, and a vehicle's history with
 * summary, paged visits, readings and recommendations.
 */
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// Vehicle, Owner and Chips are nullable, so a hit may carry any of them or none.
/// </summary>
public record GarageLookupHitDto(
    string Kind,
    string MatchedOn,
    int Rank,
    VehicleListItemDto? Vehicle,
    VehicleOwnerDto? Owner,
    GarageLookupChipsDto? Chips);

/// <summary>
/// Dates travel as strings, and counts are plain ints that are never null.
/// </summary>
public record GarageLookupChipsDto(
    string? LastVisitDate,
    Guid? LastVisitDocId,
    string? LastVisitDocNo,
    string? LastVisitDocType,
    int VisitCount,
    decimal? LastOdometer,
    string? LastOdometerAt,
    decimal? OwnerOutstanding,
    string? Currency,
    int OwnerVehicleCount,
    Guid? OpenJobId,
    string? OpenJobNo,
    string? OpenJobState);

/// <summary>
/// Only visits are paged; readings and recommendations come as whole lists.
/// </summary>
public record VehicleHistoryDto(
    VehicleDto Vehicle,
    VehicleHistorySummaryDto Summary,
    PagedResult<VehicleVisitDto> Visits,
    IReadOnlyList<VehicleReadingDto> Readings,
    IReadOnlyList<RecommendedWorkRowDto> Recommendations,
    bool AmountsHidden,
    string AsAt);
