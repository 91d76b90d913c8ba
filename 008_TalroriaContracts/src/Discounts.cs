/*
 * Positional records carrying discount slabs by quantity range and buy-get item rules.
 */
namespace Talroria.Contracts
{
    public record DiscountSlabDto(decimal QtyFrom, decimal? QtyTo, decimal Pct);
    public record DiscountBogoDto(string BuyItem, decimal BuyQty, string GetItem, decimal GetQty, int MaxRepeats = 0);
}
