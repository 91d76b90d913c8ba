/*
 * Holds one line of a job's document as an immutable positional record, carrying item details,
 * quantity, pricing, discount, VAT and total figures, consumed quantity and an optional referenced
 * line.
 */
using System;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The last five parameters default to null, so callers can omit them. DisplayDescription returns
/// an empty string when the description is blank and ItemName is null.
/// </summary>
public sealed record JobLineRow(
    Guid    JobId,
    Guid    DocId,
    string  DocType,
    string  DocNo,
    Guid    DocLineId,
    int     LineNo,
    Guid    LineKey,
    string  StampedHash,
    Guid?   ItemId,
    string? ItemCode,
    string? Description,
    decimal Qty,
    Guid?   UomId,
    string? UomCode,
    decimal Rate,
    decimal DiscPct,
    decimal DiscAmt,
    Guid?   TaxCodeId,
    string? TaxCode,
    decimal VatAmt,
    decimal LineTotal,
    decimal ConsumedQty,
    Guid?   RefLineId,
    string? ItemName    = null,
    string? Currency    = null,
    string? ItemType    = null,
    string? ItemGroupCode = null,
    string? ItemGarageJson = null
)
{
    /// <summary>Trimmed <c>Description</c> when it is not blank; otherwise the item name.</summary>
    public string DisplayDescription =>
        !string.IsNullOrWhiteSpace(Description) ? Description.Trim() : ItemName ?? "";
}
