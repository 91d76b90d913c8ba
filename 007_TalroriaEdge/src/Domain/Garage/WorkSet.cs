/*
 * Immutable records bundling per-line work facts with jobs, segments, technician lookups and
 * labour results.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Record equality compares every field, so facts sharing a LineKey but differing in Qty are
/// unequal.
/// </summary>
public sealed record WorkLineFact(
    Guid JobId,
    Guid LineKey,
    string DocNo,
    Guid? ItemId,
    string ItemCode,
    string ItemName,
    string Description,
    decimal Qty,
    string Uom,
    decimal SoldHours,
    decimal? StandardHours,
    decimal Net,
    bool InBase);

/// <summary>
/// Assignments nests dictionaries keyed by a LineKey and TechnicianId pair under an outer Guid.
/// </summary>
public sealed record WorkSet(
    IReadOnlyList<WorkJob> Jobs,
    IReadOnlyList<WorkLineFact> Lines,
    IReadOnlyList<WorkSegment> Segments,
    IReadOnlyDictionary<Guid, IReadOnlyDictionary<(Guid LineKey, Guid TechnicianId), WorkEvent>> Assignments,
    IReadOnlyDictionary<Guid, string> TechnicianNames,
    IReadOnlyDictionary<Guid, decimal?> TechnicianRates,
    decimal? StandardRate,
    IReadOnlyDictionary<Guid, JobLabourResult> Labour,
    bool ClockInstalled);
