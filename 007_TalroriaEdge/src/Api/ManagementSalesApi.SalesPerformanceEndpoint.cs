/*
 * Serves a sales performance report for the caller's company. It checks the feature entitlement
 * and owner analytics access, then validates the period, branch, target margin and cost basis
 * inputs. One pooled connection then resolves the cost basis and builds the report, with a
 * stopwatch handed to the builder.
 */
using System.Diagnostics;
using Talroria.Contracts;
using Npgsql;
using Talroria.Edge.Reports;
                
                namespace Talroria.Edge.Api;

                internal static partial class ManagementSalesApi
                {
                    public static async Task<IResult?> SalesPerformance(Talroria.Contracts.IEntitlements ent, RequestScope scope, System.Threading.CancellationToken ct, string? from, string? to, string? branch, decimal? targetMargin, string? basis, NpgsqlDataSource db) {
    if (ApiErrors.FeatureGate(ent, Feature.CrossBranchAnalytics) is { } g) return g;
    if (await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Sales performance", ct) is { } deny) return deny;
    // The period is judged against today's date from the server's local clock.
    if (!TryPeriod(from, to, DateOnly.FromDateTime(DateTime.Now), out var period, out var err)) return ApiErrors.Validation(err!);
    Guid? branchId = null;
    if (!string.IsNullOrWhiteSpace(branch))
    {
        if (!Guid.TryParse(branch, out var id)) return ApiErrors.Validation("branch must be a branch id.");
        branchId = id;
    }
    // An omitted margin means 15, and both bounds, 0 and 100, are accepted.
    var target = targetMargin ?? 15m;
    if (target < 0 || target > 100) return ApiErrors.Validation("targetMargin must be between 0 and 100.");
    // This only rejects unparseable text; an empty basis is resolved later against the company's
    // setting.
    if (!string.IsNullOrWhiteSpace(basis) && CostBasis.Parse(basis) == null) return ApiErrors.Validation("basis must be frozen or live.");
    var sw = Stopwatch.StartNew();
    var companyId = await scope.CompanyIdAsync(ct);
    await using var conn = await db.OpenConnectionAsync(ct);
    var b = await CostBasis.ResolveAsync(conn, companyId, basis, ct);
    // A caller without cost access gets frozen figures instead of a refusal.
    if (b == "live" && !await ReportSecurity.CanSeeCostAsync(scope, ct)) b = "frozen";
    var result = await BuildSalesAsync(conn, companyId, period, branchId, target, sw, ct, b);
    // The company default is reported separately, so it may differ from the basis actually used.
    result = result with { CompanyCostBasis = await CostBasis.CompanyDefaultAsync(conn, companyId, ct) };
    return Results.Ok(result);
}
                }
