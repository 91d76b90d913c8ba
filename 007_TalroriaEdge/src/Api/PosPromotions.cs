using System.Collections.Generic;

namespace Talroria.Edge.Api
{
    /// <summary>One applied promotion: receipts, takings and share.</summary>
    public sealed record PosPromoRow(string Code, int Receipts, decimal Takings, decimal SharePct);

    /// <summary>
    /// Promotion usage: receipts with a promotion, their share, and one row per
    /// promotion. Pure: no database access.
    /// </summary>
    public sealed record PosPromotions(
        int ReceiptsWithPromotion,
        decimal SharePct,
        IReadOnlyList<PosPromoRow> Rows);
}
