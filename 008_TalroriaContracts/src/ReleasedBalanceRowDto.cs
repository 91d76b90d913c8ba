using System;

namespace Talroria.Contracts;

/// <summary>
/// Row projection for the released-but-unpaid report. One row per
/// release event — a single job can appear multiple times if it was
/// re-released, which is the intent: each release is its own
/// accountability record.
/// </summary>
public sealed record ReleasedBalanceRowDto(
    Guid ReleaseId,
    Guid JobId,
    string DocType,
    string DocNo,
    string GatePassNo,
    string ReleasedOn,
    string? PartyName,
    string? PartyPhone,
    string? Plate,
    string OverrideReason,
    decimal? OwedAtRelease,
    decimal? OwesNow,
    string? InvoiceNos,
    int DaysSinceRelease);
