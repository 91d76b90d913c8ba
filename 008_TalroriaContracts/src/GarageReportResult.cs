/*
 * Report contracts: a generic result holds rows of any class type plus display metadata, notes, an
 * optional total row and summary lines.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Amount and Pct are nullable, so a summary line may leave out either value.
/// </summary>
public sealed record SummaryLineDto(string Key, decimal? Amount, decimal? Pct);

/// <summary>
/// The class constraint on TRow lets TotalRow default to null.
/// </summary>
public sealed record GarageReportResult<TRow>(
    IReadOnlyList<TRow> Rows,
    string AsAt,
    string Currency,
    bool AmountsHidden,
    bool Truncated,
    IReadOnlyList<string> Notes,
    TRow? TotalRow = null,
    bool InsuranceAvailable = false,
    IReadOnlyList<SummaryLineDto>? Summary = null) where TRow : class;
