/*
 * Immutable records for the summary strip, exposing read-only lists; NextDueKm may be null.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record VehicleFullHistoryStripDto(
    IReadOnlyList<FullHistoryCommonServiceDto> MostCommon,
    IReadOnlyList<FullHistoryLastServiceDto> LastOfKind,
    IReadOnlyList<FullHistoryWarrantyDto> WarrantyRunning,
    string NextDueDate,
    decimal? NextDueKm);

/// <summary>
/// Pairs a service name with how often it occurs.
/// </summary>
public record FullHistoryCommonServiceDto(string Name, int Count);
