/*
 * Immutable records carry a profitability report: rows of sales and margin figures, summary counts
 * and amounts, and a result bundling these with display text.
 */
using System.Text.Json.Serialization;
#nullable enable annotations
namespace Talroria.Contracts;

public sealed record ProfitRow(
    string   Key,
    string   Label,
    string   SubLabel,
    decimal  Qty,
    decimal  AvgSell,
    decimal  AvgCost,
    decimal  Revenue,
    decimal  Cost,
    decimal  GrossProfit,
    decimal  GpPct,
    decimal  GpPerUnit,
    decimal  ContributionPct,
    string   Classification);

public sealed record ProfitKpis(
    int      ItemsSold,
    int      ItemsStocked,
    int      StarCount,
    decimal  StarGpSharePct,
    int      DrainCount,
    decimal  DrainGp,
    int      NeverSoldCount,
    decimal  NeverSoldCapital);

/// <summary>
/// Totals reuses the ProfitRow shape, so the totals line has the same columns as each data row.
/// </summary>
public sealed record ProfitabilityResult(
    string     Title,
    string     Crumb,
    string     GroupBy,
    ProfitKpis Kpis,
    ProfitRow[] Rows,
    ProfitRow  Totals,
    int        RowCount,
    long       Ms,
    string     Note);
