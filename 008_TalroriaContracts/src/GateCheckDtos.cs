/*
 * Gate data travels as plain records: a check result wraps the echoed query, a verdict and the
 * matching passes, each carrying vehicle, customer and status details, while a separate record
 * confirms one pass's exit.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

// Gate check-if-released contracts.
// Verdict: CLEARED (no ACTIVE pass) | RELEASED (ACTIVE passes exist) | EXITED (all passes EXITED).
public record GateCheckPassDto(
    Guid ReleaseId,
    string GatePassNo,
    string ReleasedAt,           // ISO UTC timestamp
    string? JobNo,
    string? Plate,
    string? Make,
    string? Model,
    string? Colour,
    string? CustomerName,
    string? ReleasedToName,
    string Status,               // ACTIVE | EXITED
    string? ExitedAt,
    string? ExitedBy
);

/// <summary>
/// Verdict is a plain string, so callers must compare against the exact upper-case codes; Passes is
/// a mutable list.
/// </summary>
public record GateCheckResultDto(
    string Query,                // echo of the user query
    string Verdict,              // CLEARED | RELEASED | EXITED
    List<GateCheckPassDto> Passes
);

// Exit-verification confirm. ReleaseId is the pass that was exited.
// ExitedAt is an ISO UTC timestamp.
public record GateExitResultDto(
    Guid ReleaseId,
    string GatePassNo,
    string ExitedAt,
    string ExitedBy
);
