/*
 * Holds optional margin and discount percentage limits, each paired with a text setting; None
 * leaves both limits null.
 */
namespace Talroria.Edge.Domain;

public sealed record CommissionGuards(decimal? MinMarginPct, string BelowMinMargin, decimal? MaxDiscountPct, string AboveMaxDiscount, string BelowCost)
{
	public static CommissionGuards None { get; } = new(null, "ZERO", null, "ZERO", "NONE");
}
