/*
 * A line of a credited document: its quantities are required, but Rate and LineTotal may be null.
 */
namespace Talroria.Contracts;

public record CreditLineDto(
    Guid LineId,
    int LineNo,
    string ItemCode,
    string Description,
    bool IsStock,
    decimal Qty,
    decimal CreditedQty,
    decimal OpenQty,
    string Uom,
    decimal? Rate,
    decimal? LineTotal);
