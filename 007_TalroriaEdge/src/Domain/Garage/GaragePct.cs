namespace Talroria.Edge.Domain.Garage;

public static class GaragePct
{
    /// <summary>
    /// numerator/denominator としたパーセンテージを 小数第1位 で丸める。
    /// 分母が 0 のとき null。
    /// 工賃改善・粗利診断など garage 内数値表示の共通基底。
    /// </summary>
    public static decimal? One(decimal numerator, decimal denominator)
    {
        // Null rather than zero when the denominator is 0; midpoints round away from zero, so 1/8
        // gives 12.5 and 1/16 gives 6.3.
        return denominator == 0
            ? null
            : Math.Round(numerator / denominator * 100m, 1, MidpointRounding.AwayFromZero);
    }
}
