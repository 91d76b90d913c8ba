/*
 * Immutable record holding hours per date, technician and job; names may be null.
 */
using System;

namespace Talroria.Edge.Data.Garage;

public sealed record WorkHoursRow(
    DateOnly Date,
    Guid TechnicianId,
    string? TechnicianName,
    Guid JobId,
    string? JobNo,
    Guid? LineKey,
    decimal Hours,
    bool HasManual);
