/*
 * Immutable record pairing span hours with worked hours per date and technician.
 */
using System;

namespace Talroria.Edge.Data.Garage;

public sealed record WorkPresenceRow(
    DateOnly Date,
    Guid TechnicianId,
    decimal SpanHours,
    decimal WorkedHours);
