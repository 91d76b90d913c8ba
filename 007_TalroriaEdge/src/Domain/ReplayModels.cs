using System;

namespace Talroria.Edge.Domain
{

    /*──────── ReplayModels.cs ────────────────────────────────────────────────
    *  Re-play hesaplamalarının hareket ve maliyet modelleri.
    *───────────────────────────────────────────────────────────────────────────*/
    public readonly record struct ReplayMove
    (
        Guid Id,
        ReplayKind Kind,
        decimal Qty,
        decimal Rate   // yalnız SALE için dolu
    );

    /// <summary>
    /// One result per replayed movement, carrying the unit cost applied and the average cost and
    /// on-hand quantity left after that movement, so later movements build on these values.
    /// </summary>
    public sealed record ReplayCost(
        Guid Id,
        ReplayKind Kind,
        decimal Qty,
        decimal UnitCost,      // MALİYET (Rate’li satışta -> satış anındaki maliyet)
        decimal UnsettledUnits,
        decimal SoldAheadUnits,
        decimal AvgAfter,      // move sonrasındaki ortalama maliyet
        decimal OnHandAfter
    );

}
