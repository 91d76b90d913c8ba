/*
 * Immutable record of one numbered document line: optional item, quantity, unit, and billable and
 * stock flags.
 */
using System;

namespace Talroria.Edge.Data.Garage;

internal sealed record WorkLine(
    Guid LineKey,
    Guid DocId,
    string DocType,
    string DocNo,
    int LineNo,
    Guid? ItemId,
    string? ItemCode,
    string? Description,
    decimal Qty,
    string? UomCode,
    string? Decision,
    bool Billable,
    bool IsStock);
