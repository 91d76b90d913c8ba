/*
 * Immutable positional records that carry dashboard figures: counts, money totals, board rows and
 * ageing buckets.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Money fields are nullable decimals, so a figure can be absent instead of zero, while job counts
/// are plain ints.
/// </summary>
public sealed record DashboardKpisDto(
    int JobsIn,
    int JobsOut,
    decimal? InvoicedNet,
    decimal? InvoicedVat,
    decimal? InvoicedTotal,
    decimal? CollectedTotal,
    IReadOnlyList<DashboardModeDto> CollectedByMode,
    int AwaitingJobs,
    decimal? AwaitingQuoted,
    decimal? WipValue,
    decimal? AvgDaysInGarage);

public sealed record DashboardModeDto(string Kind, decimal? Amount);

public sealed record DashboardBoardDto(int Total, int Overdue, int DueToday, IReadOnlyList<InGarageRowDto> Rows);

public sealed record DashboardAgeingDto(int Jobs, decimal? Total, IReadOnlyList<DashboardBucketDto> Buckets, IReadOnlyList<NotInvoicedRowDto> Oldest);

public sealed record DashboardBucketDto(string Bucket, int Jobs, decimal? Amount);
