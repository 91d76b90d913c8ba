using System.Data;
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>The garage job history — two read-side projections: a job's cross-document <b>timeline</b>
/// and a customer's <b>visit history + balance</b>. Money figures are masked with the same
/// <c>GarageReportsApi.Mask</c> rules the reports use.</summary>
public static class GarageHistoryApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{id:guid}/timeline", TimelineAsync);
        api.MapGet("/garage/customers/{id:guid}/history", CustomerHistoryAsync);
    }

    /// <summary>One job's timeline. <b>Visibility</b>: unless the user sees all branches, the job's branch
    /// must be in the calling user's allowed branches; a job without a branch is refused. Amounts are
    /// masked when prices are hidden, cost amounts also when costs are hidden.</summary>
    public static async Task<IResult> TimelineAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        // The "P" window and null dates only satisfy OpenAsync's signature; this projection
        // filters by job, not by period, and a failed open hands back the ready-made error result
        // instead of a context.
        var (ctx, fail) = await GarageReportsApi.OpenAsync("P", null, null, default, db, scope, null, ct);   // sentinel: no window on this projection
        if (ctx is null) return fail!;
        await using (ctx)
        {
            // The job is looked up inside the report transaction, scoped to the company and to
            // non-deleted job cards; any other document type answers not found.
            var job = await ctx.Conn.QuerySingleOrDefaultAsync<(Guid Id, Guid? BranchId)?>(new CommandDefinition(
                "SELECT id, branch_id FROM doc WHERE id = @Id AND company_id = @CompanyId AND doc_type = 'JC' AND NOT is_deleted",
                new { Id = id, CompanyId = ctx.CompanyId }, transaction: ctx.Tx, cancellationToken: ct));
            if (job is null) return ApiErrors.NotFound($"Job {id} not found.");
            if (!ctx.AllBranches)
            {
                var bid = ctx.AllowedBranchIds;
                // A job with no branch is refused the same as one in a foreign branch, so
                // branch-restricted users never see unassigned jobs.
                if (job.Value.BranchId is not { } b || !bid.Contains(b)) return ApiErrors.Forbidden("This user is not assigned to the job's branch.");
            }

            // Branch rights are passed down as well, so events from linked documents are filtered
            // by the same allowed-branch set as the job itself.
            var events = await GarageJobTimeline.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, id, ctx.Scope.ClockInstalled, ctx.AllBranches, ctx.AllowedBranchIds, ct);
            // Cost amounts need both rights: a user who can see costs but not prices gets them
            // masked, because canCost is false whenever canSee is false.
            var canSee = ctx.CanSeePrices; var canCost = canSee && ctx.CanSeeCost;
            var rows = events.Select(e => new JobTimelineEventDto(
                e.At.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                e.Kind, e.Text, e.Detail, e.Who, e.DocId, e.DocType, e.DocNo,
                GarageReportsApi.Mask(e.Amount, e.IsCost ? canCost : canSee), e.Note)).ToList();
            // The transaction is committed only after all reads succeed; an early return disposes
            // the context without committing.
            await ctx.Tx.CommitAsync(ct);
            // Masked tells the client that money fields were hidden, not that they are zero.
            return Results.Ok(new JobTimelineDto(id, ctx.Scope.Currency, AmountsHidden: !canSee, Events: rows));
        }
    }

    /// <summary>One customer's garage profile — visits, first and last visit, open jobs, job value,
    /// invoiced amount, balance, foreign documents, the customer's cars and recent jobs (money masked
    /// when prices are hidden). Only <b>customers</b> are answer-able — any other party id is
    /// "not found".</summary>
    public static async Task<IResult> CustomerHistoryAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var (ctx, fail) = await GarageReportsApi.OpenAsync("P", null, null, default, db, scope, null, ct);
        if (ctx is null) return fail!;
        await using (ctx)
        {
            // Suppliers and deleted parties match no row, so they answer not found rather than
            // forbidden, and the endpoint does not reveal that the id exists.
            var party = await ctx.Conn.QuerySingleOrDefaultAsync<(string Code, string Name)?>(new CommandDefinition(
                "SELECT code, name FROM party WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND kind IN ('CUSTOMER','BOTH')",
                new { Id = id, CompanyId = ctx.CompanyId }, transaction: ctx.Tx, cancellationToken: ct));
            if (party is null) return ApiErrors.NotFound($"Customer {id} not found.");

            var facts = await GarageCustomerHistory.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, id, ctx.Scope, ctx.AllBranches, ctx.AllowedBranchIds, ct);
            var canSee = ctx.CanSeePrices;
            decimal? balance = null;
            // The balance is loaded only when prices are visible, which skips that query for
            // masked users; it stays null otherwise.
            if (canSee)
            {
                var balances = await GarageOwnerBalance.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, new[] { id }, ct);
                // A customer missing from the balance map gets the decimal default of zero, not
                // null.
                balance = balances.GetValueOrDefault(id);
            }
            var dto = new CustomerHistoryDto(
                id, party.Value.Code, party.Value.Name, facts.Visits,
                facts.FirstVisit is { } f ? GarageReportScope.Day(f) : null,
                facts.LastVisit is { } l ? GarageReportScope.Day(l) : null,
                facts.OpenJobs,
                GarageReportsApi.Mask(facts.JobValue, canSee),
                GarageReportsApi.Mask(facts.Invoiced, canSee),
                GarageReportsApi.Mask(balance, canSee),
                ctx.Scope.Currency, AmountsHidden: !canSee,
                facts.ForeignDocuments,
                facts.Cars.Select(c => new CustomerCarDto(c.VehicleId, c.Plate, c.VehicleText, c.IsActive, c.Visits, c.LastVisit is { } d ? GarageReportScope.Day(d) : null, c.LastOdometer)).ToList(),
                facts.RecentJobs.Select(r => new CustomerJobDto(r.JobId, r.DocNo, GarageReportScope.Day(r.ReceivedOn), r.Plate, r.VehicleText, r.StateCode, r.StateName,
                    GarageReportsApi.Mask(r.JobValue, canSee), GarageReportsApi.Mask(r.Invoiced, canSee), GarageReportsApi.Mask(r.Outstanding, canSee), GarageReportsApi.MaskWord(r.MoneyStatus, canSee))).ToList());
            await ctx.Tx.CommitAsync(ct);
            return Results.Ok(dto);
        }
    }
}
