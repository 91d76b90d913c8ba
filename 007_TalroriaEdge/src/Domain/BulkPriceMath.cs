using System;

namespace Talroria.Edge.Domain;

public static class BulkPriceMath
{
    public const decimal MaxPrice = 10_000_000_000_000m;

    public static bool IsWithinBound(decimal value)
        => value >= 0 && value <= MaxPrice;

    public static bool TryParseMode(string? text, out BulkPriceMode mode)
    {
        switch ((text ?? "").Trim().ToUpperInvariant())
        {
            case "SET": mode = BulkPriceMode.Set; return true;
            case "PERCENT": mode = BulkPriceMode.Percent; return true;
            // An unrecognised mode still assigns Set because out parameters must be written;
            // callers must check the return value.
            default: mode = BulkPriceMode.Set; return false;
        }
    }

    /// <summary>
    /// PERCENT allows down to -100, so a price can be cut to exactly zero but never below.
    /// </summary>
    public static bool IsValidValue(BulkPriceMode mode, decimal value)
        => mode == BulkPriceMode.Set ? value >= 0 : value >= -100;

    /// <summary>
    /// Applies a bulk change at display precision. SET replaces the value with the given one,
    /// rounded to <paramref name="decimals"/>; PERCENT scales the old value and rounds to
    /// <paramref name="decimals"/> again. A NULL old price is left NULL under PERCENT (nothing to
    /// scale). Overflow clamps to just above <see cref="MaxPrice"/> for the caller's bound check
    /// to reject.
    /// </summary>
    public static decimal? Apply(decimal? old, BulkPriceMode mode, decimal value, int decimals)
    {
        try
        {
            if (mode == BulkPriceMode.Set)
                return MoneyMath.Round(value, decimals);
            // Checked after SET, so SET fills a missing price while PERCENT leaves it null.
            if (old == null)
                return null;
            return MoneyMath.Round(old.Value * (1 + value / 100m), decimals);
        }
        catch (OverflowException)
        {
            // Clamping just past MaxPrice makes an overflowed result fail IsWithinBound instead of
            // throwing out of a bulk update.
            return MaxPrice + 1;
        }
    }
}
