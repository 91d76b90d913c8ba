/*
 * Immutable record shapes for an analysis report: rows group into blocks, and blocks plus headline
 * figures form one result.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;

namespace Talroria.Edge.Reports;

// ═══════════════════════════════════════════════════════════
//  ANALYSIS BOOKS
// ═══════════════════════════════════════════════════════════

public sealed record AnRow(string Key, string Label, string Sub, decimal[] Values, string Drill);

/// <summary>
/// Each row's Values array sits beside the block's Series and Units arrays, but nothing here checks
/// that their lengths match.
/// </summary>
public sealed record AnBlock(
    string Id, string Title,
    string Chart, string[] Series, string[] Units, int Plot,
    IReadOnlyList<AnRow> Rows, decimal[] Totals,
    string Note);

public sealed record AnFigure(string Id, string Label, decimal Value, string Unit, string Sub, string Tone);

/// <summary>
/// Empty is stored as given and not computed from Figures or Blocks.
/// </summary>
public sealed record AnResult(
    string Kind, string From, string To,
    IReadOnlyList<AnFigure> Figures,
    IReadOnlyList<AnBlock> Blocks,
    bool Empty);
