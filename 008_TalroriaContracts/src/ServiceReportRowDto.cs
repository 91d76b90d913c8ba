/*
 * Immutable record holding one row of a service report: line, quantity and job counts, sold,
 * standard and clocked hours, and nullable efficiency, revenue and average price.
 */
using System;

namespace Talroria.Contracts
{
    public sealed record ServiceReportRowDto(
        string Key,
        string Label,
        Guid? ItemId,
        string? ItemCode,
        // Volume
        int Lines,
        decimal Qty,
        int Jobs,
        // Productivity
        decimal SoldHours,
        decimal StandardHours,
        decimal ClockedHours,
        decimal? EfficiencyPct,
        decimal? Revenue,
        decimal? AvgPrice);
}
