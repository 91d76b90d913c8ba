using System;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One contiguous occupancy of a bay by a job.
/// </summary>
public sealed record BayStay(
    string Bay,
    Guid JobId,
    string DocNo,
    string? Plate,
    string? VehicleText,
    string? PartyName,
    DateTimeOffset In,
    DateTimeOffset? Out,
    string? OutReason,
    bool Current,
    bool Recorded,
    string? MovedBy,
    decimal Hours);
