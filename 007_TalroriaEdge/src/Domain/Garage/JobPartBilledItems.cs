/*
 * Holds what a job has already been invoiced for, both per job line and per stock item.
 * JobBilledParts pairs a dictionary keyed by line key with an item list, and Of looks a line up,
 * giving null when it has no invoiced row. Full needs Qty above zero, so a zero-quantity line
 * never counts as fully issued.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// What one line of a job has been invoiced for.
/// </summary>
public sealed record BilledPartLine(
    Guid LineKey, Guid ItemId, decimal Qty, decimal IssuedQty, string InvoiceNos)
{
    /// <summary>All of the line's quantity has been issued.</summary>
    public bool Full => Qty > 0m && IssuedQty >= Qty;
}

/// <summary>
/// What one stock item of a job has been invoiced for, summed over its job lines — item-based where
/// <see cref="BilledPartLine"/> is line-based.
/// </summary>
public sealed record BilledPartItem(Guid ItemId, string? ItemCode, string? Description, string? Uom,
    decimal Qty, decimal Cost, string? InvoiceNos, Guid FirstInvoiceId, string? FirstInvoiceDate);

/// <summary>
/// What's already been invoiced for a job's lines, by line and by item.
/// </summary>
public sealed record JobBilledParts(
    IReadOnlyDictionary<Guid, BilledPartLine> ByLine,
    IReadOnlyList<BilledPartItem> Items)
{
    /// <summary>The line's billing row, or null when nothing of it has been invoiced.</summary>
    public BilledPartLine? Of(Guid lineKey) => ByLine.TryGetValue(lineKey, out var l) ? l : null;

    /// <summary>
    /// A shared empty instance, for which Of returns null for every line key and Items is empty.
    /// </summary>
    public static readonly JobBilledParts None = new(
        new Dictionary<Guid, BilledPartLine>(), Array.Empty<BilledPartItem>());
}
