/*
 * Immutable record holding one row of a parts report, grouping item lineage, demand quantities,
 * profit figures, stock levels and velocity, where nullable fields may be absent for a row.
 */
using System;

namespace Talroria.Contracts
{
    /// <summary>
    /// Positional record, so two rows with equal field values compare equal.
    /// </summary>
    public sealed record PartReportRowDto(
        string Key,
        string Label,
        // Lineage
        Guid? ItemId,
        string? ItemCode,
        string? ItemName,
        string? GroupName,
        string? Supplier,
        string? Uom,
        // Demand signal
        decimal Qty,
        decimal QtyInvoiced,
        decimal QtyIssued,
        int Jobs,
        // Dept P&L
        decimal? Cost,
        decimal? SalesValue,
        decimal? Margin,
        decimal? MarginPct,
        // Inventory state
        decimal? QtyOnHand,
        decimal? QtyReserved,
        decimal? QtyAvailable,
        // Replenishment / velocity
        string? LastSoldOn,
        decimal? DaysOfCover,
        string? MoverClass);
}
