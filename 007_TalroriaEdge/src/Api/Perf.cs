/*
 * Immutable records that carry performance report rows for items and groups, and a customer
 * section that bundles top, gaining and declining customer lists with a split and concentration.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Edge.Api;

public sealed record PerfItemRow(
    Guid? Id, string Code, string Name, decimal Sales, decimal GrossProfit,
    decimal? MarginPct, decimal Qty, decimal Prior, decimal? ChangePct);

public sealed record PerfGroupRow(
    Guid? Id, string Name, decimal Sales, decimal GrossProfit,
    decimal? MarginPct, decimal Qty, decimal? SharePct);

/// <summary>
/// Walk-in sales have no customer count of their own, unlike the new and returning figures.
/// </summary>
public sealed record CustomerSplit(
    int NewCustomers, decimal NewSales, int ReturningCustomers,
    decimal ReturningSales, decimal WalkInSales);

public sealed record CustomerSection(
    IReadOnlyList<PerfCustomerRow> Top, IReadOnlyList<PerfCustomerRow> Gainers,
    IReadOnlyList<PerfCustomerRow> Decliners, CustomerSplit Split,
    CustomerConcentration Concentration);
