/*
 * Answers the garage consumables-used report request: it checks and normalises the query
 * parameters, opens a report context for the branch and as-of date, and loads consumable moves for
 * the period inside its transaction. It then groups the moves into rows and adds a total row. The
 * whole report goes back in the context's envelope.
 */
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>Garage report of consumables used, grouped as requested, with a total row; cost is hidden unless the user may see both prices and cost.</summary>
public static class GarageConsumablesReport
{
    public static async Task<IResult> ConsumablesUsedAsync(
        string? from, string? to, string? groupBy, string? source, string? item, string? technician, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;

        // A non-null error from period parsing is returned unchanged.
        var (fromDay, toDay, reportAsOf, badJan) = GarageHistoryReports.Period(from, to, asOf);
        if (badJan is not null) return badJan;
        // A blank groupBy defaults to item; input is trimmed and lowercased before matching, so "
        // Item " is accepted.
        string grouping = string.IsNullOrWhiteSpace(groupBy) ? "item" : groupBy.Trim().ToLowerInvariant();
        if (!GarageConsumablesUsage.Groups.Contains(grouping))
            return GarageErrors.Validation("GROUP_INVALID", $"groupBy must be one of {string.Join(", ", GarageConsumablesUsage.Groups)}.");
        // A blank source means ALL; the value is matched case-insensitively after uppercasing.
        string src = string.IsNullOrWhiteSpace(source) ? "ALL" : source.Trim().ToUpperInvariant();
        if (src is not ("ALL" or "JOBS" or "WORKSHOP"))
            return GarageErrors.Validation("SOURCE_INVALID", "source must be ALL, JOBS or WORKSHOP.");
        Guid? technicianId = null;
        if (!string.IsNullOrWhiteSpace(technician))
        {
            if (!Guid.TryParse(technician.Trim(), out var tid))
                return GarageErrors.Validation("TECHNICIAN_INVALID", "technician must be the technician's id.");
            technicianId = tid;
        }

        // When opening fails, ctx is null and fail carries the response to return.
        var (ctx, fail) = await GarageReportsApi.OpenAsync("M", null, branch, reportAsOf, db, scope, ct: ct);
        if (ctx is null) return fail!;
        await using var _ = ctx;

        // A missing bound falls back to the scope's first of month or today.
        var moves = await GarageConsumablesUsage.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId,
            fromDay ?? ctx.Scope.FirstOfMonth, toDay ?? ctx.Scope.Today,
            src, item, technicianId, ctx.AllBranches, ctx.AllowedBranchIds, ct);
        await ctx.Tx.CommitAsync(ct);

        bool canCost = ctx.CanSeePrices && ctx.CanSeeCost;
        ConsumableUsedRowDto Row(ConsumableGroup g) => new(g.Key, g.Label, g.ItemCode, g.Uom, g.Qty, g.Jobs, g.Entries, GarageReportsApi.Mask(g.Cost, canCost));

        // Rows are capped at 5000. With 5200 groups, 5000 are returned with truncated set to true.
        var rows = GarageConsumablesUsage.Build(moves, grouping, "Workshop (no car)", "No technician assigned").Select(Row).ToList();
        bool truncated = rows.Count > 5000;
        if (truncated) rows = rows.Take(5000).ToList();
        // The total is built from all moves, so it still covers the 200 dropped rows.
        var report = ctx.Envelope(rows, truncated, ctx.Notes(), Row(GarageConsumablesUsage.Total(moves, "Total"))) with { AmountsHidden = !canCost };
        return Results.Ok(report);
    }
}
