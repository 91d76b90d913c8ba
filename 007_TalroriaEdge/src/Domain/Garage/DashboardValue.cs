using System.Security.Claims;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage
{
    /// <summary>Everything the garage dashboard needs, resolved ONCE per request.</summary>
    /// <remarks>
    /// The whole request-scoped state is one immutable value, built once (in the serving
    /// transaction) and threaded through the builders.
    /// </remarks>
    public sealed record DashContext(
        NpgsqlConnection Conn,
        NpgsqlTransaction Tx,

        Guid CompanyId,
        GarageReportScope Scope,
        DashboardPeriod Period,

        // What THIS viewer is entitled to see, resolved per request.
        bool Prices,
        bool Cost,
        bool Insurance,
        bool AllBranches,
        IReadOnlyCollection<Guid> Allowed,

        // Rounding override, read once.
        int Decimals,

        // Read once and carried, so targets and the period's figures can be compared
        // without a second round trip.
        GarageTargetsDto Targets,

        // The advisor slicer lens. null = no lens (company-wide view).
        Guid? AdvisorEmployeeId = null,

        // False when the user has no bound employee record — fail closed.
        bool AdvisorLinked = true);

    /// <summary>One dashboard's full presentation, in canonical order.</summary>
    /// <remarks>
    /// <c>Lists</c> holds every ranked list, every composition, every distribution
    /// (tiles are <c>Kpis</c>).
    /// </remarks>
    public sealed record DashView(
        IReadOnlyList<DashKpiDto> Kpis,
        IReadOnlyList<DashTrendDto> Trends,
        IReadOnlyList<DashListDto> Lists,
        DashHealthDto Health,
        IReadOnlyList<string> Notes);

    /// <summary>
    /// One period's raw figures — the shape SHARED by the Labour dash and the Snapshot
    /// report, so both agree on what a period is.
    /// </summary>
    public sealed record PeriodFacts(
        decimal Revenue,
        decimal Cost,
        decimal Labour,
        string LabourBasis,
        int CarsIn,
        int CarsOut,

        // BILLING basis. What Gross after tax is on.
        decimal Invoiced,

        // CASH basis (the customer paid). What Money after tax is on.
        decimal Collected,

        // Work not yet invoiced — a TOTAL, never status-filtered.
        decimal JobsNet,

        // How many jobs were invoiced in the period.
        int JobsInvoiced,

        // How many jobs were billed and then came back. A rate lives on its own
        // denominator, so the caller divides it by JobsInvoiced.
        int Comebacks,

        // The CASH behind those invoices, in the same currency as `Collected`.
        decimal PaidOnInvoices = 0m);
}
