/*
 * Immutable record with required VisitId, VisitNo and Date; OriginalJobNo, Reason, Covered and
 * Cost may be null.
 */
using System;

namespace Talroria.Contracts;

public sealed record CarFileComebackDto(
    Guid VisitId, string VisitNo, string Date,
    string? OriginalJobNo, string? Reason,
    string? Covered,
    decimal? Cost
);
