using System;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Occupancy of one bay over a period.
/// </summary>
public sealed record BayUtilisation(
    string Bay,
    DateOnly PeriodStart,
    DateOnly PeriodEnd,
    decimal OccupiedHours,
    decimal OpenHours,
    decimal? UtilisationPct,
    int Jobs);
