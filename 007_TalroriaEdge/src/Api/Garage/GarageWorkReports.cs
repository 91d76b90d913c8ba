using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Npgsql;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The two productivity reports on the shared
/// <c>GarageReportsApi.OpenAsync</c> rail. Read-only: nothing is written,
/// the transaction is only committed. The outcomes are the measured
/// standard times, verbatim - never re-rated.
/// </summary>
public static class GarageWorkReports
{
    public const string ClockNotInstalledNote = "CLOCK_NOT_INSTALLED";

    /// <summary>Technician productivity: per technician over the range -
    /// sold, clocked, efficiency, jobs, current presence. Sold hours not yet
    /// assigned total in one "Not assigned" row; a "Total" row closes the
    /// report.</summary>
    public static async Task<IResult> TechnicianProductivityAsync(
        string? from, string? to, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        var g = GarageAccess.Gate(ent); if (g is not null) return g;
        var (fromDay, fromErr) = GarageReportParams.Date(from, "from"); if (fromErr is not null) return fromErr;
        var (toDay, toErr) = GarageReportParams.Date(to, "to");        if (toErr is not null)   return toErr;
        // The span is checked only when both dates are given; a single bound, or neither, skips
        // the range check.
        if (fromDay is { } f && toDay is { } t)
        { var oor = GarageReportParams.Range(f, t); if (oor is not null) return oor; }
        var (asOfParsed, asOfErr) = GarageReportParams.AsOf(asOf); if (asOfErr is not null) return asOfErr;

        var (ctx, err) = await GarageReportsApi.OpenAsync("O", null, branch, asOfParsed, db, scope, ct: ct);
        if (ctx is null) return err!;
        // Disposing the context at scope exit releases the connection and transaction on every
        // return path, including the clock-absent early return.
        await using var hb = ctx;

        var notes = ctx.Notes(0);
        // Without a clock the report still succeeds: zero rows plus the note, before any
        // productivity query runs. The transaction is not committed on this path.
        if (!ctx.Scope.ClockInstalled)
        {   // The clock-absent contract: the report renders, zero rows and
            // the note - never an error.
            notes.Add(ClockNotInstalledNote);
            return Results.Ok(ctx.Envelope<ProductivityRowDto>([], false, notes));
        }

        // A missing bound defaults independently: no "from" starts at the first of the scope's
        // month, and no "to" ends at the scope's today.
        var p = await GarageProductivity.LoadAsync(
            ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope.Clock,
            fromDay ?? ctx.Scope.FirstOfMonth, toDay ?? ctx.Scope.Today,
            ctx.AllBranches, ctx.AllowedBranchIds, ct);

        var rows = p.Technicians.Select(r => new ProductivityRowDto(
            r.TechnicianId, r.Name, r.Skill, r.Presence,
            r.SoldHours, r.ClockedHours, r.EfficiencyPct, r.Jobs, false)).ToList();
        // Unassigned sold hours get their own row only when non-zero, so a fully assigned range
        // shows no "Not assigned" line. The row carries zero clocked hours, zero jobs and no
        // efficiency.
        if (p.UnassignedSoldHours != 0m)
            rows.Add(new ProductivityRowDto(null, "Not assigned", null, null,
                p.UnassignedSoldHours, 0m, null, 0, IsUnassigned: true));
        // The total comes from the loader's own totals, not a sum of the rows, and is passed as
        // the envelope's totals rather than appended to the rows.
        var total = new ProductivityRowDto(null, "Total", null, null,
            p.TotalSoldHours, p.TotalClockedHours, p.TotalEfficiencyPct, p.TotalJobs, false);

        // Nothing is written; committing only ends the read transaction before the response is
        // built.
        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, false, notes, totalRow: total));
    }

    /// <summary>Labour efficiency: the labour lines of the completed,
    /// in-range jobs set beside the technician clock - the sold and clocked
    /// hours with their result, as measured.</summary>
    public static async Task<IResult> LabourEfficiencyAsync(
        string? from, string? to, string? job, string? technician, string? branch,
        string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        var g = GarageAccess.Gate(ent); if (g is not null) return g;
        var (fromDay, fromErr) = GarageReportParams.Date(from, "from"); if (fromErr is not null) return fromErr;
        var (toDay, toErr) = GarageReportParams.Date(to, "to");        if (toErr is not null)   return toErr;
        if (fromDay is { } f && toDay is { } t)
        { var oor = GarageReportParams.Range(f, t); if (oor is not null) return oor; }
        var (asOfParsed, asOfErr) = GarageReportParams.AsOf(asOf); if (asOfErr is not null) return asOfErr;

        Guid? jobId = null;
        if (!string.IsNullOrWhiteSpace(job))
        {
            // A blank filter means no filter; a non-blank value must parse as a Guid after
            // trimming, or the request fails validation before any database work.
            if (!Guid.TryParse(job.Trim(), out var jid))
                return GarageErrors.Validation("JOB_INVALID", "job must be the job's id.");
            jobId = jid;
        }
        Guid? technicianId = null;
        if (!string.IsNullOrWhiteSpace(technician))
        {
            if (!Guid.TryParse(technician.Trim(), out var tid))
                return GarageErrors.Validation("TECHNICIAN_INVALID", "technician must be the technician's id.");
            technicianId = tid;
        }

        var (ctx, err) = await GarageReportsApi.OpenAsync("O", null, branch, asOfParsed, db, scope, ct: ct);
        if (ctx is null) return err!;
        await using var hb = ctx;

        var notes = ctx.Notes(0);
        // Same clock-absent contract as the productivity report.
        if (!ctx.Scope.ClockInstalled)
        {   // The clock-absent contract - zero rows, the note, no error.
            notes.Add(ClockNotInstalledNote);
            return Results.Ok(ctx.Envelope<LabourEfficiencyRowDto>([], false, notes));
        }

        var rows2 = await GarageProductivity.EfficiencyAsync(
            ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope.Clock,
            fromDay ?? ctx.Scope.FirstOfMonth, toDay ?? ctx.Scope.Today,
            jobId, technicianId, ctx.AllBranches, ctx.AllowedBranchIds, ct);

        // Each row carries the fixed document kind "JC", and the completion time is reduced to its
        // day.
        var rows = rows2.Select(l => new LabourEfficiencyRowDto(
            l.JobId, "JC", l.DocNo, l.Plate,
            GarageReportScope.Day(l.CompletedOn), l.TechnicianId, l.TechnicianName,
            l.SoldHours, l.ClockedHours, l.Result, l.HoursOver)).ToList();

        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, false, notes));
    }
}
