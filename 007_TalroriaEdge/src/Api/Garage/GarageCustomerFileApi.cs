using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using ReportContext = Talroria.Edge.Api.Garage.GarageReportsApi.ReportContext;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The workshop's customer file. Two reads. The <b>cars</b>
/// tab: the customer's owned cars plus every car he has brought in, each with its job and visit
/// counts and dates under the same heal-and-exclude discipline every other window uses (a
/// stored <c>driver_party_id</c> the customer no longer holds names nobody; a job on a deleted
/// asset is not a car's record). The <b>jobs</b> tab: the repair file in the complaint's own
/// words under OPEN / DELIVERED / ALL, with the money status and the three job figures masked together
/// when prices are hidden.
///
/// Read-only: no endpoint here writes, flips a lock or calls OpenJobCost. A missing or foreign
/// customer id is a 404 rather than an empty file.
/// </summary>
public static class GarageCustomerFileApi
{
    /// <summary>
    /// This is the only set of scope values allowed. JobsAsync compares the normalized input
    /// against it.
    /// </summary>
    public static readonly string[] Scopes = { "OPEN", "DELIVERED", "ALL" };
    private const int DefaultSize = 25;
    private const int MaxSize = 100;

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/customers/{id:guid}/cars", CarsAsync);
        api.MapGet("/garage/customers/{id:guid}/jobs", JobsAsync);
    }

    /// <summary>True when the id is a live CUSTOMER/BOTH party of this company - the read never
    /// trusts the caller that the id means what it says.</summary>
    private static async Task<bool> IsCustomerAsync(ReportContext ctx, Guid id, System.Threading.CancellationToken ct)
        => await ctx.Conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM party WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND kind IN ('CUSTOMER','BOTH'))",
            new { Id = id, ctx.CompanyId },
            ctx.Tx, cancellationToken: ct));

    /// <summary>The customer's cars: every vehicle attached to him (his owned plate, regardless
    /// of active flag) and every plate he has brought in. Per
    /// plate: job count, last visit date, odometer and next-due pair.</summary>
    public static async Task<IResult> CarsAsync(
        Guid id,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, System.Threading.CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;

        var (ctx, fail) = await GarageReportsApi.OpenAsync("P", null, null, default, db, scope, null, ct);
        if (ctx is null) return fail!;
        await using var _ = ctx;

        // This check runs before any board read, so a missing or foreign id returns 404 and never
        // an empty file.
        if (!await IsCustomerAsync(ctx, id, ct)) return ApiErrors.NotFound($"Customer {id} not found.");

        // Every plate this customer has brought in. The shared read heals a stored driver the
        // customer no longer holds by falling back to the JOB's own customer - the docflow fills
        // those defaults and never clears them on a re-pick - and excludes jobs on deleted assets.
        var board = await GarageJobBoard.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, new JobBoardFilter(Party: id.ToString()),
            ctx.AllBranches, ctx.AllowedBranchIds, ctx.Scope, ct);
        // Only jobs with an asset count as visits. Count and Last come from the same group, so a
        // car with one job has Count 1 and Last equal to that job's ReceivedOn.
        var visits = board.Rows.Where(r => r.AssetId is not null).GroupBy(r => r.AssetId!.Value)
            .ToDictionary(g => g.Key, g => (Count: g.Count(), Last: g.Max(r => r.ReceivedOn)));
        // Passed to ANY(@Brought) in the car query. An empty array matches nothing, so the owned
        // cars still come back on their own.
        var brought = board.Rows.Where(r => r.AssetId is not null).Select(r => r.AssetId!.Value).Distinct().ToArray();

        // The cars: the owned plate first, then what was brought in. One row per vehicle - a
        // plate can be both owned and brought. OWNER = the party on the vehicle.
        var rows = (await ctx.Conn.QueryAsync<CarRow>(new CommandDefinition(
            @"SELECT v.id AS VehicleId, v.plate_display AS Plate, v.make AS Make, v.model AS Model, v.model_year AS Year, v.is_active AS IsActive,
       v.party_id AS OwnerPartyId, op.name AS OwnerName, (v.party_id = @PartyId) AS Owned,
       v.next_due_date::text AS NextDueDate, v.next_due_reading AS NextDueReading,
       (SELECT r.reading_value FROM garage_vehicle_reading r
        WHERE r.garage_vehicle_id = v.id AND NOT r.is_deleted ORDER BY r.read_at DESC, r.row_version DESC LIMIT 1) AS LastOdometer
FROM garage_vehicle v
LEFT JOIN party op ON op.id = v.party_id
WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND (v.party_id = @PartyId OR v.id = ANY(@Brought))
ORDER BY v.plate_display",
            new { ctx.CompanyId, PartyId = id, Brought = brought },
            ctx.Tx, cancellationToken: ct))).ToList();

        // Ordering puts owned cars first, then the latest visit first, then the plate by ordinal
        // compare. LastVisit is a day string and compares as text, and a car never brought in
        // sorts as "" so it comes last among its group.
        var cars = rows.Select(c => new CustomerFileCarDto(c.VehicleId, c.Plate, c.Make, c.Model, c.Year, c.Owned, c.IsActive,
            c.OwnerPartyId, c.OwnerName,
            visits.TryGetValue(c.VehicleId, out var v) ? v.Count : 0,
            visits.TryGetValue(c.VehicleId, out v) ? GarageReportScope.Day(v.Last) : null,
            c.LastOdometer, c.NextDueDate, c.NextDueReading))
            .OrderByDescending(c => c.Owned).ThenByDescending(c => c.LastVisit ?? "").ThenBy(c => c.Plate, System.StringComparer.Ordinal)
            .ToList();

        // Both reads end by committing the transaction, even though nothing here writes to the
        // database.
        await ctx.Tx.CommitAsync(ct);
        // The owned and brought counts add up to cars.Count, because every row is either owned or
        // not.
        return Results.Ok(new CustomerFileCarsDto(id, cars.Count(c => c.Owned), cars.Count(c => !c.Owned), cars));
    }

    /// <summary>The customer's repair file under a scope: the complaint in the customer's own
    /// words, the mechanic's fault line, stage and money. Money masked as a unit when prices are
    /// hidden. The three scope counts make the tab header and the empty state honest.</summary>
    public static async Task<IResult> JobsAsync(
        Guid id, string? scope, int? page, int? size,
        IEntitlements ent, NpgsqlDataSource db, RequestScope requestScope, System.Threading.CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        // Paging is checked before a connection is opened, so bad paging input never reaches the
        // database.
        var (p, s, pageFail) = GarageAccess.Paging(page, size, DefaultSize, MaxSize);
        if (pageFail is not null) return pageFail;
        // A blank or missing scope means ALL. Case and surrounding spaces are dropped, so " open "
        // is accepted as OPEN.
        var norm = string.IsNullOrWhiteSpace(scope) ? "ALL" : scope.Trim().ToUpperInvariant();
        if (!Scopes.Contains(norm)) return GarageErrors.Validation("SCOPE_INVALID", "scope must be OPEN, DELIVERED or ALL.");

        var (ctx, fail) = await GarageReportsApi.OpenAsync("P", null, null, default, db, requestScope, null, ct);
        if (ctx is null) return fail!;
        await using var _ = ctx;

        if (!await IsCustomerAsync(ctx, id, ct)) return ApiErrors.NotFound($"Customer {id} not found.");

        var board = await GarageJobBoard.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, new JobBoardFilter(Party: id.ToString()),
            ctx.AllBranches, ctx.AllowedBranchIds, ctx.Scope, ct);

        // The three counts, over the whole file - the same predicates the board scope uses.
        var open = board.Rows.Count(r => r.Stage != "CANCELLED" && !r.Terminal);
        var delivered = board.Rows.Count(r => r.Stage == "DELIVERED");
        // The OPEN and DELIVERED predicates must match the ones for open and delivered above, or
        // the tab count and the list will not agree.
        var picked = board.Rows.Where(r => norm switch { "OPEN" => r.Stage != "CANCELLED" && !r.Terminal, "DELIVERED" => r.Stage == "DELIVERED", _ => true }).ToList();
        // Page p begins at (p - 1) * s. For example, p = 3 and s = 25 skips 50 rows and takes 51
        // to 75. A page past the end is empty, not an error.
        var pageRows = picked.Skip((p - 1) * s).Take(s).ToList();

        // The complaint in the customer's own words: WO.complaints, its first line. One read for
        // the page.
        var complaints = pageRows.Count == 0 ? new Dictionary<Guid, string?>()
            : (await ctx.Conn.QueryAsync<(Guid Id, string? Complaints)>(new CommandDefinition(
                @"SELECT d.id, NULLIF(btrim(split_part(COALESCE(d.extra->>'complaints', ''), E'\n', 1)), '') FROM doc d
WHERE d.company_id = @CompanyId AND d.id = ANY(@Ids)",
                new { ctx.CompanyId, Ids = pageRows.Select(r => r.JobId).ToArray() }, ctx.Tx, cancellationToken: ct)))
                .ToDictionary(x => x.Id, x => x.Complaints);
        var canSee = ctx.CanSeePrices;

        // The complaint is cut to 160 characters. The three money figures and the money status are
        // all masked under the same canSee flag, so they are hidden or shown together.
        var jobs = pageRows.Select(r => new CustomerFileJobDto(
            r.JobId, r.DocNo, GarageReportScope.Day(r.ReceivedOn), r.AssetId, r.Plate, r.VehicleText, r.StateCode, r.StateName, r.Terminal,
            (complaints.GetValueOrDefault(r.JobId)) is { Length: > 160 } c ? c[..160] : complaints.GetValueOrDefault(r.JobId),
            GarageReportsApi.Mask(r.JobValue, canSee), GarageReportsApi.Mask(r.Invoiced, canSee), GarageReportsApi.Mask(r.Outstanding, canSee),
            GarageReportsApi.MaskWord(r.MoneyStatus, canSee))).ToList();
        await ctx.Tx.CommitAsync(ct);
        // The total is board.Rows.Count, while picked.Count is the size of the chosen scope. The
        // last flag tells the client that the money fields were masked.
        return Results.Ok(new CustomerFileJobsDto(id, norm, open, delivered, board.Rows.Count, p, s, picked.Count,
            ctx.Scope.Currency, !canSee, jobs));
    }

    private sealed class CarRow
    {
        public Guid VehicleId { get; set; }
        public string Plate { get; set; } = "";
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public bool IsActive { get; set; }
        public Guid? OwnerPartyId { get; set; }
        public string? OwnerName { get; set; }
        public bool Owned { get; set; }
        public string? NextDueDate { get; set; }
        public decimal? NextDueReading { get; set; }
        public decimal? LastOdometer { get; set; }
    }
}
