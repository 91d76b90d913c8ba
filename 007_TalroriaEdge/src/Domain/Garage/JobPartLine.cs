using System;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One parts line of a Job — approved quantity, invoiced quantity, issued quantity
/// and the linked revenue / cost of that line.
/// </summary>
public sealed record JobPartLine(
    Guid JobId,
    Guid ItemId,
    decimal QtyApproved,
    decimal QtyInvoiced,
    decimal QtyIssued,
    decimal Revenue,
    decimal Cost);
