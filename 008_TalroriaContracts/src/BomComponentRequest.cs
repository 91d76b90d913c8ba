/*
 * Describes one bill-of-materials component: item code, quantity, and an optional unit code.
 */
namespace Talroria.Contracts
{
    public record BomComponentRequest(
            string ItemCode,
            decimal Qty,
            string? UomCode = null
        );
}
