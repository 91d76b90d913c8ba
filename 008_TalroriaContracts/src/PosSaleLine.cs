/*
 * A sale line record where only ItemCode and Qty are required.
 */
namespace Talroria.Contracts;

public record PosSaleLine(
    string ItemCode,
    decimal Qty,
    decimal? Rate = null,
    decimal? DiscPct = null,
    string? UomCode = null,
    string? Barcode = null,
    decimal? Factor = null);
