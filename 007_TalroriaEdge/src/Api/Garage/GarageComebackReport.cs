/*
 * Builds the comebacks-and-warranty report. It validates the date, as-of, covered and bearer
 * parameters, then opens a report context that carries a connection, a transaction and the branch
 * scope. It loads comeback jobs for the period and caps them at a row limit. It then fetches cost
 * sums for jobs with a centre and labour cost rows for all jobs, composes per-line and total
 * costs, and masks them unless the viewer may see both prices and cost.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Bundles the raw query strings so the public handler and callers that supply report options share
/// one core method.
/// </summary>
internal sealed record ComebacksQuery(string? From = null, string? To = null, string? Covered = null, string? Branch = null,
    string? Q = null, string? AsOf = null, string? Bearer = null);

/// <summary>
/// Garage comebacks-and-warranty report: JC-comeback lines inside the period + a TOTAL
/// roll-up footer. Cost fields and basis are null unless the viewer can see both prices and cost.
/// Dims: Covered, Bearer, Branch, Q, From/To/AsOf.
/// </summary>
public static class GarageComebackReport
{
    /// <summary>
    /// Added to the notes of every successful response.
    /// </summary>
    public const string CostNote = "LABOUR_COST_ESTIMATED";

    /// <summary>
    /// Passes null options, so this path uses the default cap of 5000 rows.
    /// </summary>
    public static Task<IResult> ComebacksAsync(
        string? from, string? to, string? covered, string? branch,
        string? q, string? asOf, string? bearer, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
        => ComebacksCoreAsync(new ComebacksQuery(from, to, covered, branch, q, asOf, bearer), ent, db, scope, null, ct);

    internal static async Task<IResult> ComebacksCoreAsync(ComebacksQuery query, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } reject) return reject;

        var (fromDay, fromReject) = GarageReportParams.Date(query.From, "from");
        if (fromReject is not null) return fromReject;
        var (toDay, toReject) = GarageReportParams.Date(query.To, "to");
        if (toReject is not null) return toReject;
        // The range check runs only when both ends are supplied.
        if (fromDay is { } f && toDay is { } t)
        {
            if (GarageReportParams.Range(f, t) is { } rangeReject) return rangeReject;
        }

        var (asOf, asOfReject) = GarageReportParams.AsOf(query.AsOf);
        if (asOfReject is not null) return asOfReject;

        // A blank value means ALL; anything else is trimmed and upper-cased, so " warranty "
        // becomes "WARRANTY" before validation.
        var covered = string.IsNullOrWhiteSpace(query.Covered) ? "ALL" : query.Covered.Trim().ToUpperInvariant();
        if (covered != "ALL" && !JobComeback.IsCovered(covered))
            return GarageErrors.Validation("COVERED_INVALID", "covered must be ALL, WARRANTY or CUSTOMER.");

        // A blank bearer or "all" in any case becomes null, meaning no bearer filter.
        string? bearer = string.IsNullOrWhiteSpace(query.Bearer) || query.Bearer.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase)
            ? null : query.Bearer.Trim().ToUpperInvariant();
        if (bearer is not null && !JobComeback.IsBearer(bearer))
            return GarageErrors.Validation("BEARER_INVALID", "bearer must be ALL, GARAGE, SUPPLIER or INSURER.");

        var (ctx, reject2) = await GarageReportsApi.OpenAsync("P", null, query.Branch,
            asOf, db, scope, options, ct);
        // OpenAsync gives either a context or a rejection, so the rejection is returned as-is when
        // no context comes back.
        if (ctx is null) return reject2!;
        await using (ctx)
        {
            // Missing bounds default to the first of the month through today.
            var from = fromDay ?? ctx.Scope.FirstOfMonth;
            var to = toDay ?? ctx.Scope.Today;
            var qNorm = GarageReportParams.Q(query.Q);
            var max = options?.MaxRows ?? 5000;
            // The search text is upper-cased, escaped for LIKE and wrapped in % for a contains
            // match, so "ab" becomes "%AB%".
            var jobs = await GarageComebacks.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, from, to,
                covered == "ALL" ? null : covered,
                qNorm is null ? null : "%" + GarageAccess.LikeEscape(qNorm.ToUpperInvariant()) + "%",
                ctx.AllBranches, ctx.AllowedBranchIds, max, ct, bearer);
            // If the loader returns more than max rows, the list is trimmed to max and the
            // response is flagged as truncated; for example, 5001 rows with the default cap become
            // 5000.
            var truncated = jobs.Count > max;
            if (truncated) jobs = jobs.Take(max).ToList();

            // Only jobs that have a CentreId take part in the cost-sum lookup.
            var sums = await GarageJobPnl.LoadSumsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId,
                jobs.Where(j => j.CentreId is not null).Select(j => j.CentreId!.Value).ToArray(), ct);
            var labourRows = await GarageLabourCostReader.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId,
                jobs.Select(j => j.JobId).ToArray(), ctx.Scope.AsOf, ct, ctx.Scope.ClockInstalled);
            var report = GarageComebacks.Compose(jobs, sums, labourRows);
            // Both permissions are required; without either one, all cost figures are masked and
            // the basis is null.
            var canSee = ctx.CanSeePrices && ctx.CanSeeCost;

            var rows = report.Lines.Select(l => new ComebackRowDto(
                l.Job.JobId, "JC", l.Job.DocNo, l.Job.OriginalJobId, l.Job.OriginalJobNo,
                GarageReportScope.Day(l.Job.Date), l.Job.Plate, l.Job.VehicleText, l.Job.PartyName,
                l.Job.Reason, l.Job.Covered, l.Job.StateCode,
                GarageReportsApi.Mask(l.PartsCost, canSee),
                GarageReportsApi.Mask(l.LabourCost, canSee),
                GarageReportsApi.Mask(l.TotalCost, canSee),
                canSee ? l.Basis : null,
                l.Job.Bearer, l.Job.BearerName, l.Job.OriginalInvoiceNo)).ToList();

            // The TOTAL footer leaves every job field empty and carries only the report-level
            // costs and basis, masked under the same rule as the lines.
            var total = new ComebackRowDto(null, "TOTAL", null, null, null, null, null, null, null, null, null, null,
                GarageReportsApi.Mask(report.PartsCost, canSee),
                GarageReportsApi.Mask(report.LabourCost, canSee),
                GarageReportsApi.Mask(report.TotalCost, canSee),
                canSee ? report.Basis : null,
                null, null, null);

            var notes = ctx.Notes(0, false);
            notes.Add(CostNote);
            // The context's transaction is committed before the response envelope is built.
            await ctx.Tx.CommitAsync(ct);
            return TypedResults.Ok(ctx.Envelope(rows, truncated, notes, total, null));
        }
    }
}
