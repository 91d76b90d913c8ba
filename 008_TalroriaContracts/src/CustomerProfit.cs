namespace Talroria.Contracts;

/// <summary>The customer-profitability dashboard pivot: KPI tiles + an RFM segment tally +
/// a cohort retention grid.</summary>
public sealed record CustomerProfitResult(
    string Title,
    string Crumb,
    CustomerProfitKpis Kpis,
    CustomerProfitRow[] Rows,
    RfmSegmentRow[] Rfm,
    CohortRow[] Cohorts,
    int RowCount,
    long Ms,
    string Note);

/// <summary>The customer-profitability KPI tiles.</summary>
public sealed record CustomerProfitKpis(
    int ActiveCustomers,
    int RegisteredCustomers,
    decimal Top5GpSharePct,
    decimal AvgGpPct,
    decimal GpPctMin,
    decimal GpPctMax,
    decimal CostOfCredit,
    decimal CostOfCapitalPct,
    int AtRiskCount,
    decimal AtRiskGp);
