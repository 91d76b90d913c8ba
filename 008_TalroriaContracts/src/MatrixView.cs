using System;

namespace Talroria.Contracts
{
    // --- MatrixView / MatrixDrill ---
    // The Technical-Reports-as-a-Matrix contract.
    // The wire gets the shape, the labels and the numbers as decimal? (null = no data,
    // never a fake 0) — no formatting strings beyond the optional number format hint.

    /// <summary>The whitelisted knobs of MatrixRun. String fields, so
    /// "no such value" reaches Core's validation instead of dying in the proto converter.</summary>
    public sealed record MatrixOptions(
        string Compare = "none",   // none | prior-period | budget | last-year
        bool ZeroSuppress = true,  // hide profile instruments with total ≈ 0
        bool Heatmap = false,      // ask Core for heat values (deviation vs. total)
        int? TopN = null,          // keep the n profile instruments with the highest total; null = all
        string Basis = "accrual"); // accrual | cash

    /// <summary>One column of the shape, labels prepared by Core (locale-based).
    /// From/To (yyyy-MM-dd) let a drill-through reconstruct the column range; Kind =
    /// "row" | "month" | "quarter" | "year" | "total" | "rangeTotal" | "variance".</summary>
    public sealed record MatrixColumn(string Key, string Label, string Kind, string From, string To);

    /// <summary>A matrix row. Kind = "group" (subtotal, dynamic depth) | "profile" (one chart
    /// line — the analysis unit) | "misc" (one chart line, not a kind of its own) |
    /// "dimension" (profile-less mode) | "subtotal" | "total". Level = position in the
    /// grouping hierarchy, 0 = innermost — for dynamic reports every group level is returned
    /// so the UI can render nested rows indented. Cells parallels the matrix columns;
    /// Total = Core's cross-check on the primary column. DrillKey identifies the instrument
    /// for a drill-through.</summary>
    public sealed record MatrixRow(
        string Label,
        string Kind,
        int Level,
        decimal?[] Cells,
        decimal? Total,
        string? Format = null,
        string? DrillKey = null);

    /// <summary>The tile's freshness + verification annotation (compute time in ms plus the
    /// invariant checks Core ran and their outcome, e.g. "grid-reconciliation:ok").</summary>
    public sealed record MatrixMeta(int RowCount, long Ms, string[] InvariantChecks, string Basis, string? Note = null);

    /// <summary>A drill-through request for one row of a matrix tile. RowId is what the tile
    /// rendered into the row DTO's DrillKey (a ProfileId or a dimension NodeId). From/To are
    /// the clicked column's range (yyyy-MM-dd). ReportKey names the calling tile.</summary>
    public sealed record MatrixDrillRequest(string ReportKey, string RowId, string From, string To);
}
