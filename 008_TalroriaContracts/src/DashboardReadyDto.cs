/*
 * Immutable record pairing a job's Guid with its document number, plate, party name and state
 * code.
 */
using System;

namespace Talroria.Contracts;

public sealed record DashboardReadyDto(Guid JobId, string DocNo, string Plate, string PartyName, string StateCode);
