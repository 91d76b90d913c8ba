/*
 * Flags a line as a diagnosis placeholder only when its code matches and its total is exactly
 * zero.
 */
namespace Talroria.Edge.Domain.Garage;

public static class GaragePlaceholder
{
    /// <summary>
    /// ガレージ診断プレースホルダ行かどうかを判定する（項目コード GAR-DIAG かつ金額 0）。
    /// </summary>
    public static bool IsZeroDiagnosis(string itemCode, decimal lineTotal)
    {
        // Letter case is ignored, and a null item code compares unequal, so the result is false.
        return string.Equals(itemCode, "GAR-DIAG", StringComparison.OrdinalIgnoreCase)
               && lineTotal == 0;
    }
}
