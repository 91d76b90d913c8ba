/*
 * Enum of document families, numbered from zero in the order listed.
 */
namespace Talroria.Edge.Printing;

public enum DocFamily
{
    Sales,
    Purchase,
    Voucher,
    Journal,
    StockMove,
}
