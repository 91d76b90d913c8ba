using System;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// A supervisor's correction of a raw punch — file a missing one, or fix one that was wrongly
/// recorded.
///
/// OccurredAt is the local wall time ("yyyy-MM-ddTHH:mm[:ss]") the correction is about.
///
/// Kind is "IN" or "OUT".
/// </summary>
public sealed record AttendanceCorrectionRequest(
    Guid?   EmployeeId,
    string  Kind,
    string  OccurredAt,
    string? Reason);
