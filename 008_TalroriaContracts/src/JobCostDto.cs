using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// One job's costing: sold and cost totals, margin, hours, and the cost
/// and sub-work rows behind them.
/// </summary>
public record JobCostDto(
    Guid JobId,
    string JobNo,
    string? Currency,          // null when amounts hidden (operative caller)
    bool Supported,
    bool Invoiced,
    decimal? SoldNet,          // null when amounts hidden
    decimal? CostToDate,       // null when amounts hidden
    decimal? Margin,           // null when amounts hidden
    decimal? MarginPct,        // null when amounts hidden
    List<JobCostRowDto> Rows,
    List<JobSubworkCostDto> Subwork,
    decimal ClockedHours,
    decimal SoldHours,
    bool LabourEstimate,
    int TechniciansWithoutRate,
    bool AmountsHidden,
    string AsAt,
    string MarginBasis = "CLOCK",
    int LabourLinesWithoutCost = 0,
    // The manual-cost memo: the manual costs keyed on service lines, the computed cost of the same
    // categories, computed less manual, and how many lines carry a manual cost (null/0 when none or hidden).
    decimal? ManualCostTotal = null,
    decimal? ComputedCostTotal = null,
    decimal? ManualCostDifference = null,
    int ManualCostLines = 0)
{
    /// <summary>
    /// True when the labour figure is an estimate.
    /// </summary>
    public bool LabourEstimate { get; init; } = LabourEstimate;

    /// <summary>
    /// Count of technicians who clocked time on the job without an hourly
    /// rate.
    /// </summary>
    public int TechniciansWithoutRate { get; init; } = TechniciansWithoutRate;

    /// <summary>
    /// True when the amounts are withheld from the caller and left null.
    /// </summary>
    public bool AmountsHidden { get; init; } = AmountsHidden;

    /// <summary>
    /// The point in time the costing reflects, formatted for display.
    /// </summary>
    public string AsAt { get; init; } = AsAt;

    /// <summary>
    /// The basis the margin is shown on; CLOCK by default.
    /// </summary>
    public string MarginBasis { get; init; } = MarginBasis;

    /// <summary>
    /// Count of labour entries on the job that produced no labour cost line.
    /// </summary>
    public int LabourLinesWithoutCost { get; init; } = LabourLinesWithoutCost;
}
