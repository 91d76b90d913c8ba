/*
 * Immutable record shapes for estimate data, compared by value, with dates carried as strings
 * rather than date types.
 */
using System;

namespace Talroria.Contracts;

/// <summary>
/// Total is nullable, so readers must handle a missing amount.
/// </summary>
public record ApprovalCodeDto(
    string Code,
    string ExpiresAt,
    int LineCount,
    decimal? Total,
    string Currency,
    int MinutesValid);

/// <summary>
/// Only the last three fields are optional and are null when omitted.
/// </summary>
public record EstimateRegisterRowDto(
    string Kind,
    string Key,
    Guid? JobId,
    Guid? QuoteId,
    int? RevisionNo,
    string EstimateNo,
    string Date,
    string Customer,
    string Plate,
    string JobNo,
    decimal? Total,
    string Currency,
    string ValidUntil,
    string Status,
    string ApprovedBy,
    string ApprovedChannel,
    bool IsLatest,
    int RevisionCount,
    string LpoNo = null,
    string ManualRef = null,
    string DeclineReason = null);

/// <summary>
/// The money and percentage figures may be null, while the counts are always plain integers.
/// </summary>
public record EstimateFirstSummaryDto(
    int Open,
    decimal? OpenTotal,
    int OldestAgeDays,
    int Approved,
    int Declined,
    decimal? ConversionPct);

public sealed record EstimateFirstSettingsDto(bool Enabled);
