using System;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// What the bay-occupancy maths needs to know about one job.
/// </summary>
public sealed record BayJobFacts(
    Guid JobId,
    string DocNo,
    Guid? BranchId,
    string? Plate,
    string? VehicleText,
    string? PartyName,
    DateTimeOffset ReceivedAt,
    string? CurrentBay,
    DateTimeOffset? LeftAt,
    DateTimeOffset? CancelledAt);
