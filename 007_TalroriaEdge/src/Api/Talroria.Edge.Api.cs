/*
 * Immutable result records for a returns summary, per-salesman item sales and branch choices, with
 * nullable ids and percentages so those values can be left unset.
 */
using System;
using System.Collections.Generic;
using Talroria.Contracts;
using Dapper;
using Npgsql;
namespace Talroria.Edge.Api;

public sealed record ReturnedItem(string Code, string Name, decimal Amount);
/// <summary>
/// TopItems nests ReturnedItem rows, and RatePct and PriorRatePct may be null.
/// </summary>
public sealed record ReturnsSection(decimal Returned, decimal Sold, decimal? RatePct, decimal? PriorRatePct, int Documents, IReadOnlyList<ReturnedItem> TopItems);
public sealed record BranchOption(Guid Id, string Name);
public sealed record SalesmanItemRow(Guid? ItemId, string Code, string Name, decimal Sales, decimal GrossProfit, decimal? MarginPct, decimal Qty, decimal? SharePct);
/// <summary>
/// Items nests SalesmanItemRow rows under one salesman's totals.
/// </summary>
public sealed record SalesmanItems(Guid? SalesmanId, string Salesman, decimal Sales, decimal GrossProfit, decimal? MarginPct, IReadOnlyList<SalesmanItemRow> Items);
