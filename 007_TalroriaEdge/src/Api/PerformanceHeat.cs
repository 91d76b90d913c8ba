using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>Sales heat map.</summary>
public sealed record SalesHeat(IReadOnlyList<HeatCell> Cells, decimal MaxSales, string Basis);

/// <summary>Per-salesman analytics row, with prior-period comparison.</summary>
public sealed record PerfSalesmanRow(Guid? Id, string Name, decimal Sales, decimal GrossProfit,
    decimal? MarginPct, int Documents, decimal? AvgTicket,
    decimal Prior, decimal? ChangePct, decimal? SharePct, decimal Discount, decimal? DiscountPct);

/// <summary>Per-customer row with change vs the prior period.</summary>
public sealed record PerfCustomerRow(Guid? Id, string Name, decimal Sales, decimal GrossProfit,
    decimal? MarginPct, int Documents, decimal Prior, decimal Change, decimal? ChangePct, decimal? SharePct, bool IsNew);

/// <summary>Customer concentration: how much revenue the top customers drive.</summary>
public sealed record CustomerConcentration(decimal Top5Sales, decimal? Top5SharePct, int Customers,
    string? TopCustomer, decimal? TopCustomerSharePct);
