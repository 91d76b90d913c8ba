/*
 * Immutable positional records carrying point-of-sale results: a scale-barcode match, a
 * serial-number check and one salesman receipt row; records compare by value.
 */
namespace Talroria.Contracts;

// Scale-barcode resolution result.
public record PosScaleResolveDto(
    bool Matched,
    string? Reason,
    string? ItemCode,
    string? ItemName,
    string? UomCode,
    string? Kind,
    decimal? Qty,
    decimal? UnitPrice,
    decimal? LabelValue,
    decimal? LineTotal
);

/// <summary>
/// Ok flags the check outcome; the other fields are nullable.
/// </summary>
public record PosSerialCheckDto(
    bool Ok,
    string? Reason,
    string? ItemCode,
    string? Status
);

/// <summary>
/// Date travels as a string, not a DateTime.
/// </summary>
public record PosSalesmanReceiptRowDto(
    string DocType,
    string DocNo,
    string Date,
    string Status,
    string SalesmanCode,
    string? SalesmanName,
    string? PartyCode,
    string? PartyName,
    string? BranchCode,
    decimal Net,
    decimal Vat,
    decimal TotalAmount,
    decimal CommissionPct,
    decimal Commission,
    decimal Tip
);
