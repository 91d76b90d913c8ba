using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The /garage/reports/* endpoint group. Every handler opens a connection and a read-only,
/// repeatable-read snapshot through <see cref="OpenAsync"/>, which validates the shared status and branch
/// filters, applies the report's access class and narrows the branch scope before the snapshot scope is
/// built.
/// Access classes: O and P need only garage.view; M needs the right to see garage prices; C needs the
/// right to see prices and cost access; I needs garage.insurance.view. Per-row visibility masks columns
/// rather than refusing the report.
/// </summary>
public static class GarageReportsApi
{
    /// <summary>Access classes.</summary>
    public const string ClassO = "O";
    /// <summary>
    /// These values are compared in ClassErrorAsync and stored in Routes. Any new class needs a
    /// case there, or OpenAsync throws.
    /// </summary>
    public const string ClassP = "P";
    public const string ClassM = "M";
    public const string ClassC = "C";
    public const string ClassI = "I";

    /// <summary>
    /// Each route registered here must have a matching Routes entry with its class and permission.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        // A — registers management
        api.MapGet("/garage/reports/job-register", GarageJobReports.JobRegisterAsync);
        api.MapGet("/garage/reports/in-garage", GarageJobReports.InGarageAsync);
        api.MapGet("/garage/reports/gate-passes", GarageJobReports.GatePassesAsync);
        // B — owed tracking
        api.MapGet("/garage/reports/not-invoiced", GarageOwedReports.NotInvoicedAsync);
        api.MapGet("/garage/reports/pending-invoices", GarageOwedReports.PendingInvoicesAsync);
        api.MapGet("/garage/reports/quick-invoices", GarageOwedReports.QuickInvoicesAsync);
        api.MapGet("/garage/reports/released-with-balance", GarageOwedReports.ReleasedWithBalanceAsync);
        // C — sales and invoices
        api.MapGet("/garage/reports/daily", GarageCollectedReports.DailyAsync);
        api.MapGet("/garage/reports/vehicle-sales", GarageCollectedReports.VehicleSalesAsync);
        api.MapGet("/garage/reports/business", GarageCollectedReports.BusinessAsync);
        api.MapGet("/garage/reports/job-pnl", GarageProfitReports.JobPnlAsync);
        api.MapGet("/garage/reports/job-documents", GarageProfitReports.JobDocumentsAsync);
        api.MapGet("/garage/reports/job-parts", GarageProfitReports.JobPartsAsync);
        api.MapGet("/garage/reports/job-subwork", GarageProfitReports.JobSubworkAsync);
        api.MapGet("/garage/reports/supplement-variance", GarageExtrasReports.SupplementVarianceAsync);
        // D — service and vehicle retention
        api.MapGet("/garage/reports/service-due", GarageExtrasReports.ServiceDueAsync);
        // E — insurance
        api.MapGet("/garage/reports/claims", GarageInsuranceReports.ClaimsAsync);
        api.MapGet("/garage/reports/insurer-ageing", GarageInsuranceReports.InsurerAgeingAsync);
        api.MapGet("/garage/reports/excess-invoices", GarageInsuranceReports.ExcessInvoicesAsync);
        // F — productivity and utilisation
        api.MapGet("/garage/reports/technician-productivity", GarageWorkReports.TechnicianProductivityAsync);
        api.MapGet("/garage/reports/labour-efficiency", GarageWorkReports.LabourEfficiencyAsync);
        api.MapGet("/garage/reports/bay-history", GarageHistoryReports.BayHistoryAsync);
        api.MapGet("/garage/reports/bay-utilisation", GarageHistoryReports.BayUtilisationAsync);
        api.MapGet("/garage/reports/technician-performance", GarageHistoryReports.TechnicianPerformanceAsync);
        api.MapGet("/garage/reports/advisor-performance", GarageHistoryReports.AdvisorPerformanceAsync);
        // G — parts and supplier history
        api.MapGet("/garage/reports/item-movements", GarageHistoryReports.ItemMovementsAsync);
        api.MapGet("/garage/reports/parts-movers", GarageHistoryReports.PartsMoversAsync);
        api.MapGet("/garage/reports/parts-by-vehicle", GarageHistoryReports.PartsByVehicleAsync);
        // H — comebacks
        api.MapGet("/garage/reports/comebacks", GarageComebackReport.ComebacksAsync);
        // I — retrospective invoicing cleanup
        api.MapGet("/garage/reports/unknown-cost-sales", GarageUnknownCostReport.UnknownCostSalesAsync);
        // J — tyres and consumables work report
        api.MapGet("/garage/reports/consumed-items", GarageUsageReports.ConsumedItemsAsync);
        api.MapGet("/garage/reports/consumables-used", GarageConsumablesReport.ConsumablesUsedAsync);
        // K — parts progress
        api.MapGet("/garage/reports/parts-report", GarageUsageReports.PartsReportAsync);
        // L — services progress
        api.MapGet("/garage/reports/services-report", GarageUsageReports.ServicesReportAsync);
        api.MapGet("/garage/reports/labour-hours", GarageUsageReports.LabourHoursAsync);
        // M — sales overview
        api.MapGet("/garage/reports/service-sales", GarageUsageReports.ServiceSalesAsync);
        api.MapGet("/garage/reports/part-sales", GarageUsageReports.PartSalesAsync);
        api.MapGet("/garage/reports/car-sales", GarageUsageReports.CarSalesAsync);
        api.MapGet("/garage/reports/technician-sales", GarageUsageReports.TechnicianSalesAsync);
        api.MapGet("/garage/reports/customer-sales", GarageUsageReports.CustomerSalesAsync);
        // N — sales analytics
        api.MapGet("/garage/reports/analytics", GarageUsageReports.AnalyticsAsync);
    }

    /// <summary>One garage report's endpoint registration metadata.</summary>
    /// <param name="Slug">URL fragment after /garage/reports/.</param>
    /// <param name="Class">Access class O/P/M/C/I.</param>
    /// <param name="RouteKey">Permission the report requires.</param>
    internal sealed record ReportRoute(string Slug, string Class, string RouteKey);

    /// <summary>
    /// The 41-route table: one entry for each route Map above registers, with its access class and
    /// permission.
    /// </summary>
    internal static readonly IReadOnlyList<ReportRoute> Routes =
    [
        new("job-register", ClassP, "garage.view"),
        new("in-garage", ClassP, "garage.view"),
        new("gate-passes", ClassP, "garage.view"),
        new("not-invoiced", ClassM, "garage.prices.view"),
        new("pending-invoices", ClassM, "garage.prices.view"),
        new("quick-invoices", ClassP, "garage.view"),
        new("released-with-balance", ClassM, "garage.prices.view"),
        new("daily", ClassM, "garage.prices.view"),
        new("vehicle-sales", ClassM, "garage.prices.view"),
        new("business", ClassM, "garage.prices.view"),
        new("job-pnl", ClassC, "garage.prices.view"),
        new("job-documents", ClassM, "garage.prices.view"),
        new("job-parts", ClassP, "garage.view"),
        new("job-subwork", ClassC, "garage.prices.view"),
        new("supplement-variance", ClassM, "garage.prices.view"),
        new("service-due", ClassO, "garage.vehicles.view"),
        new("claims", ClassI, "garage.insurance.view"),
        new("insurer-ageing", ClassI, "garage.insurance.view"),
        new("excess-invoices", ClassI, "garage.insurance.view"),
        new("technician-productivity", ClassO, "garage.view"),
        new("labour-efficiency", ClassO, "garage.view"),
        new("bay-history", ClassO, "garage.view"),
        new("bay-utilisation", ClassO, "garage.view"),
        new("technician-performance", ClassO, "garage.view"),
        new("advisor-performance", ClassP, "garage.view"),
        new("item-movements", ClassP, "garage.view"),
        new("parts-movers", ClassP, "garage.view"),
        new("parts-by-vehicle", ClassO, "garage.view"),
        new("comebacks", ClassP, "garage.view"),
        new("unknown-cost-sales", ClassC, "garage.prices.view"),
        new("consumed-items", ClassM, "garage.prices.view"),
        new("consumables-used", ClassM, "garage.prices.view"),
        new("parts-report", ClassM, "garage.prices.view"),
        new("services-report", ClassP, "garage.view"),
        new("labour-hours", ClassP, "garage.view"),
        new("service-sales", ClassM, "garage.prices.view"),
        new("part-sales", ClassM, "garage.prices.view"),
        new("car-sales", ClassM, "garage.prices.view"),
        new("technician-sales", ClassM, "garage.prices.view"),
        new("customer-sales", ClassM, "garage.prices.view"),
        new("analytics", ClassM, "garage.prices.view"),
    ];

    /// <summary>Optional report parameters. Zone = the time zone used for the report's dates;
    /// InsuranceInstalled overrides the stored setting; MaxRows overrides the report row cap.</summary>
    internal sealed record ReportOptions(
        TimeZoneInfo? Zone = null,
        bool? InsuranceInstalled = null,
        int? MaxRows = null);

    /// <summary>Opens the connection and a repeatable-read READ-ONLY TRANSACTION, validates the report's
    /// shared status and branch filters and its access class, narrows the branch scope, then builds the
    /// report snapshot scope. On a refusal the transaction and connection are released and the error is
    /// returned. Callers own the context.</summary>
    internal static async Task<(ReportContext? Context, IResult? Error)> OpenAsync(
        string? reportClass, string? status, string? branch,
        ReportAsOf? asOf, NpgsqlDataSource db, RequestScope scope,
        ReportOptions? options = null, CancellationToken ct = default)
    {
        // These are resolved before a connection is opened, so a failure here holds no pooled
        // connection.
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);

        var conn = await db.OpenConnectionAsync(ct);
        // Kept nullable so cleanup still works when BeginTransactionAsync itself fails.
        NpgsqlTransaction? tx = null;
        try
        {
            // Repeatable read makes every query a handler runs see one database snapshot, so
            // totals and rows agree even while jobs change. Read-only keeps reports from writing
            // anything.
            tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
            // PostgreSQL only accepts SET TRANSACTION before the first query of the transaction,
            // so this must stay right after BEGIN and ahead of every lookup below.
            await conn.ExecuteAsync(
                new CommandDefinition("SET TRANSACTION READ ONLY", transaction: tx, cancellationToken: ct));

            // Job state codes are read from the database only when the status is not accepted
            // against an empty list, so most requests skip that query.
            if (status is not null && GarageReportParams.StatusKnown(status, Array.Empty<string>()) is not null)
            {
                // Codes are loaded per company, so one company's states never validate another's
                // filter.
                var states = await GarageReportParams.JobStateCodesAsync(conn, tx, companyId, ct);
                var bad = GarageReportParams.StatusKnown(status, states);
                if (bad is not null)
                {
                    return await Bail(bad);
                }
            }

            Guid? branchId = null;
            if (!string.IsNullOrWhiteSpace(branch))
            {
                // The code is trimmed and matched case-insensitively, within this company only,
                // and deleted branches never match.
                branchId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                    "SELECT id FROM branch WHERE company_id = @CompanyId AND upper(code) = upper(@Code) AND NOT is_deleted",
                    new { CompanyId = companyId, Code = branch.Trim() }, tx, cancellationToken: ct));
                if (branchId is null)
                {
                    return await Bail(GarageErrors.Validation("BRANCH_INVALID",
                        $"There is no branch with the code '{branch.Trim()}'."));
                }
            }

            // The status and branch filters are checked before the access class. A malformed
            // request therefore gets a validation error even from a user the class would refuse.
            var classError = await ClassErrorAsync(reportClass, user, scope, ct);
            if (classError is not null)
            {
                return await Bail(classError);
            }

            // ?branch=X narrows further, inside the user's branch scope only.
            if (branchId is Guid b)
            {
                // A user with all-branch access may pick any branch of the company. Any other user
                // gets 403 for a branch outside their assigned set, rather than an empty report.
                if (!allBranches && !allowed.Contains(b))
                {
                    return await Bail(ApiErrors.Forbidden("This user is not assigned to that branch."));
                }
                // The single requested branch replaces the user's scope. It can narrow it but
                // never widen it, because the check above has already run.
                allBranches = false;
                allowed = [b];
            }

            // The snapshot scope is built last, after every refusal, so a refused request never
            // pays for it. It reads inside the same snapshot transaction.
            var bay = await GarageReportScope.CreateAsync(conn, tx, companyId, asOf ?? default,
                options?.Zone, options?.InsuranceInstalled, ct);

            var context = new ReportContext
            {
                Conn = conn,
                Tx = tx,
                CompanyId = companyId,
                User = user,
                CanSeePrices = GarageAccess.CanSeePrices(user),
                CanSeeCost = GarageAccess.CanSeeCost(user),
                CanSeeInsurance = GarageAccess.CanSeeInsurance(user),
                AllBranches = allBranches,
                AllowedBranchIds = allowed,
                Scope = bay,
            };
            return (context, null);
        }
        catch
        {
            // Every exception, cancellation included, releases the transaction and connection
            // before it is rethrown. A half-built context would otherwise leak a pooled
            // connection.
            await BailCleanupAsync();
            throw;
        }

        // Each refusal path returns through here, so the connection is never left open with a null
        // context.
        async Task<(ReportContext? Context, IResult? Error)> Bail(IResult error)
        {
            await BailCleanupAsync();
            return (null, error);
        }

        async Task BailCleanupAsync()
        {
            if (tx is not null)
            {
                // The transaction is disposed before the connection, which rolls back the open
                // read-only transaction.
                await tx.DisposeAsync();
            }
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Class-level report security. O/P need only garage.view. M needs the right to see garage
    /// prices. C (job P&amp;L) needs the right to see prices and, beyond that, cost access. I (claims)
    /// insists on garage.insurance.view. What varies afterwards by row is masked in COLUMNS
    /// (Mask/MaskWord), not by refusing the report. Returns null when access is fine for the class.
    /// </summary>
    internal static async ValueTask<IResult?> ClassErrorAsync(string? reportClass, TalroriaUser? user,
        RequestScope scope, CancellationToken ct)
    {
        // Returns null when access is allowed. Every non-null result is the response to send back.
        switch (reportClass)
        {
            case ClassO:
            case ClassP:
                return null;
            case ClassM:
                return GarageAccess.CanSeePrices(user)
                    ? null
                    : ApiErrors.Forbidden(
                        "This report shows money. It needs the right to see garage prices (garage.prices.view).");
            case ClassC:
                if (!GarageAccess.CanSeePrices(user))
                {
                    return ApiErrors.Forbidden(
                        "This report shows money. It needs the right to see garage prices (garage.prices.view).");
                }
                // Cost access is checked only once price access is granted, so a user without
                // prices always gets the price message first.
                return await ReportSecurity.RequireCostAccessAsync(scope, "This report", ct);
            case ClassI:
                // A null user is not refused here. Only a present user without
                // garage.insurance.view is refused.
                return user is null || user.Has("garage.insurance.view")
                    ? null
                    : ApiErrors.Forbidden("This report shows insurance claims. It needs garage.insurance.view.");
            default:
                // An unknown class is a programming error in the route table, not a client error.
                // It throws instead of producing a 403.
                throw new ArgumentOutOfRangeException(nameof(reportClass), reportClass, "Unknown report class.");
        }
    }

    /// <summary>Value or null, depending on what the caller may see.</summary>
    internal static decimal? Mask(decimal value, bool canSee) => GarageJobConvert.Mask(value, canSee);

    /// <summary>
    /// Nullable overload: a null value stays null whatever the caller may see.
    /// </summary>
    internal static decimal? Mask(decimal? value, bool canSee) => canSee ? value : null;

    /// <summary>A word (reason, outcome...) masked the same way.</summary>
    internal static string? MaskWord(string? value, bool canSee) => canSee ? value : null;

    /// <summary>Everything a report handler needs: the snapshot connection/transaction, the scope, the
    /// visibility flags, and the branch rule. Disposing it closes the transaction and releases the
    /// connection.</summary>
    internal sealed class ReportContext : IAsyncDisposable
    {
        public required NpgsqlConnection Conn { get; init; }
        public required NpgsqlTransaction Tx { get; init; }
        public required Guid CompanyId { get; init; }
        public required TalroriaUser? User { get; init; }
        public required bool CanSeePrices { get; init; }
        public required bool CanSeeCost { get; init; }
        /// <summary>
        /// Defaults to true only when a context is built outside OpenAsync. OpenAsync always sets
        /// it from the user.
        /// </summary>
        public bool CanSeeInsurance { get; init; } = true;
        public required bool AllBranches { get; init; }
        public required Guid[] AllowedBranchIds { get; init; }
        public required GarageReportScope Scope { get; init; }

        /// <summary>A note list pre-loaded with the scope's notes, the foreign-currency note and the
        /// insurance-off note.</summary>
        public List<string> Notes(int foreignInvoices = 0, bool payerReport = false)
        {
            // Each call starts a fresh list from the scope, so a handler can add notes without
            // affecting other calls.
            var notes = Scope.NewNotes();
            var foreignNote = GarageReportScope.ForeignCurrencyNote(foreignInvoices);
            if (foreignNote is not null)
            {
                notes.Add(foreignNote);
            }
            // The insurance-off note is added only for reports about who pays, when insurance is
            // not installed.
            if (payerReport && !Scope.InsuranceInstalled)
            {
                notes.Add("INSURANCE_NOT_INSTALLED");
            }
            return notes;
        }

        public GarageReportResult<T> Envelope<T>(IReadOnlyList<T> rows, bool truncated = false,
            IReadOnlyList<string>? notes = null, T? totalRow = null,
            IReadOnlyList<SummaryLineDto>? summary = null) where T : class =>
            new(rows, Scope.AsAtIso, Scope.Currency, AmountsHidden: !CanSeePrices,
                Truncated: truncated, Notes: notes ?? Array.Empty<string>(), TotalRow: totalRow,
                InsuranceAvailable: Scope.InsuranceInstalled, Summary: summary);

        /// <summary>
        /// Owned by the handler that received the context from OpenAsync. The transaction is closed
        /// first, then the connection goes back to the pool.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Tx.DisposeAsync();
            await Conn.DisposeAsync();
        }
    }
}
