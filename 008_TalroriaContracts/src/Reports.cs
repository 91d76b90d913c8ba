/*
 * Declares three immutable positional records, one per report row shape, which compare by value.
 */
using System;

namespace Talroria.Contracts
{
    /// <summary>
    /// Every numeric field is nullable, so a row may carry a count, money amounts, both or neither.
    /// </summary>
    public sealed record DailyRowDto(
        string Section,
        string Metric,
        int? Count,
        decimal? Net,
        decimal? Vat,
        decimal? Amount,
        decimal? MonthToDate,
        string Note
    );

    /// <summary>
    /// Visits and Invoices always hold a value, while AssetId and the money fields may be null.
    /// </summary>
    public sealed record VehicleSalesRowDto(
        Guid? AssetId,
        string Plate,
        string VehicleText,
        string OwnerName,
        int Visits,
        int Invoices,
        decimal? Invoiced,
        decimal? Received,
        decimal? Owes,
        string LastVisitOn
    );

    /// <summary>
    /// Period, From and To are plain strings, and only the three counts are non-nullable.
    /// </summary>
    public sealed record BusinessRowDto(
        string Period,
        string From,
        string To,
        int JobsOpened,
        int JobsDelivered,
        int Invoices,
        decimal? Net,
        decimal? Vat,
        decimal? Invoiced,
        decimal? Collected,
        decimal? AvgDaysInGarage
    );
}
