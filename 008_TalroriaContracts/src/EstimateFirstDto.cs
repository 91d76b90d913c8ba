/*
 * Immutable estimate summary in which dates and times travel as strings and RowVersion is a long.
 */
using System;
namespace Talroria.Contracts;
/// <summary>
/// The last four parameters default to null, so callers may omit them.
/// </summary>
public sealed record EstimateFirstDto(
    Guid Id,
    Guid JobId,
    string EstNo,
    string Status,
    string? ApprovedJobNo,
    string? LpoNo,
    string? LpoDate,
    string? DecidedAt,
    string? DecidedByName,
    string? DeclineReason,
    long RowVersion,
    string? ApproverName = null,
    string? Channel = null,
    decimal? Total = null,
    string? CheckedInAt = null
);
