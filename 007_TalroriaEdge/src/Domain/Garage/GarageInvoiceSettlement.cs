/*
 * Derives non-negative paid and due amounts for an invoice.
 */
namespace Talroria.Edge.Domain.Garage;

public static class GarageInvoiceSettlement
{
    /// <summary>
    /// Example: total 100 and outstanding -20 give 120, which is capped at 100.
    /// </summary>
    public static decimal Paid(decimal grandTotal, decimal outstanding) =>
        Math.Min(Math.Max(grandTotal - outstanding, 0), Math.Max(grandTotal, 0));

    public static decimal BalanceDue(decimal outstanding) => Math.Max(outstanding, 0);
}
