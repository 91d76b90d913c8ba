/*
 * Immutable record of one job's stay in a bay, with in and out times carried as strings.
 */
using System;

namespace Talroria.Contracts;

public sealed record BayStayRowDto(string Bay, Guid JobId, string DocType, string DocNo, string Plate, string VehicleText, string PartyName, string InAt, string OutAt, string OutReason, bool Current, bool Recorded, string MovedBy, decimal OccupiedHours);
