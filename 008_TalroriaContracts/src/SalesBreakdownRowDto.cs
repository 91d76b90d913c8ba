using System;

namespace Talroria.Contracts;

/// <summary>One row of the Sales Breakdown grid — an item, a group-by bucket, or a technician.
/// Financial columns are nullable so they can be left empty when hidden.
/// SharePct is the row's share of the returned total.
/// <paramref name="By"/> is the group-by target's display value — informational, not part of the key.
/// </summary>
public sealed record SalesBreakdownRowDto(
	string Key,
	string Label,
	Guid? ItemId,
	string? ItemCode,
	string? ItemKind,
	string? GroupName,
	string? Supplier,
	string? Uom,
	decimal Qty,
	int Jobs,
	decimal? Revenue,
	decimal? AvgPrice,
	decimal? Cost,
	decimal? Margin,
	decimal? MarginPct,
	decimal? SharePct,
	string By = "");
