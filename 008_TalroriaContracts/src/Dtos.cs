// ─────────────────────────────  Claims  ─────────────────────────────
using System;

namespace Talroria.Contracts;

/// <summary>
/// One flat row per claim, compared by value across every member; the excess and insurer amounts
/// are nullable so a missing figure stays distinct from zero, JobDate and AccidentOn are carried as
/// strings rather than DateTime, and AgeDays becomes 0 when a caller omits it.
/// </summary>
public sealed record ClaimRowDto(
    Guid ClaimId, Guid JobId,
    string DocType, string DocNo, string JobDate,
    string ClaimNo, string PolicyNo, string LpoNo,
    string InsurerName, string PartyName,
    string Plate, string VehicleText, string AccidentOn,
    string ExcessMode, decimal? ExcessGross, string ExcessInvoiceNo, decimal? ExcessOwes,
    string InsurerInvoiceNo, decimal? InsurerInvoiced, decimal? InsurerOwes,
    string ClaimState, int AgeDays = 0);

// ─────────────────────────────  Statements  ─────────────────────────
public sealed record InsurerAgeingRowDto(
    Guid DocId, string DocType, string DocNo, string Date,
    string InsurerName, string ClaimNo, string LpoNo, string JobNo, string Plate,
    int DaysSinceInvoice, string Bucket, decimal? Total, decimal? Outstanding);
