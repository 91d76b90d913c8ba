/*
 * Returns a vehicle's work-segment history grouped into calendar days, newest first, and pages
 * over days rather than segments. The delegate checks for an API key and garage ownership, reads
 * all segments through the repository, then groups, pages and shapes them in memory into an
 * anonymous response. ExecuteLogicAsync only forwards its arguments to that delegate.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

public static partial class GarageVehicleFullHistoryApi
{
    private static readonly Func<Guid, string, string?, int?, int?, bool?, bool?,
        IEntitlements, NpgsqlDataSource, RequestScope, CancellationToken,
        Task<IResult>> _impl = async (vehicleId, edge_guid, fromDate, limit, offset,
            includeSigningInfo, includeFlags,
            auth, dataSource, scope, ct) =>
    {
        if (!auth.HasApiKey) return Results.Unauthorized();
        var garageResult = await GarageOwnershipGuard.RequireGarageAsync(auth, dataSource, ct);
        // A non-null Error from the guard is returned as it is, so no history is read for a caller
        // without a garage.
        if (garageResult.Error is not null) return garageResult.Error;

        // A missing limit means 200, and the value is clamped to 1..1000: 5000 becomes 1000 and 0
        // becomes 1. A negative offset becomes 0.
        var pageSize = Math.Clamp(limit ?? 200, 1, 1000);
        var pageOffset = Math.Max(offset ?? 0, 0);
        var repo = new GarageVehicleHistoryRepo(dataSource, scope.DebugSql,
            scope.LogSql ? (msg => Console.WriteLine(msg)) : null);
        // Fetches every segment from the first row, because paging below runs over days rather
        // than segments and the day count covers the whole history.
        var allSegments = await repo.GetAllSegmentsPagedAsync(vehicleId, edge_guid, fromDate, int.MaxValue, 0, ct);

        // Segments group by the date part of DisplayDate, so any times on one day share a group.
        var grouped = allSegments.GroupBy(s => s.DisplayDate.Date).OrderByDescending(g => g.Key).ToList();
        // This counts every day of the history read, not only the page's.
        var totalDays = grouped.Count;
        var pagedGroups = grouped.Skip(pageOffset).Take(pageSize).ToList();

        // Segments without a distance or duration are skipped in the sums, so such a day reports
        // 0. Signing info and flags also need garage scope, not just the request flag.
        var days = pagedGroups.Select(g => new
        {
            date = g.Key.ToString("yyyy-MM-dd"),
            session_count = g.Count(),
            total_distance_km = g.Where(s => s.DistanceKm.HasValue).Sum(s => s.DistanceKm!.Value),
            total_duration_min = g.Where(s => s.DurationMin.HasValue).Sum(s => s.DurationMin!.Value),
            segments = g.Select(s => WorkSegmentDto.FromDomain(s, (includeSigningInfo ?? false) && auth.HasGarageScope, (includeFlags ?? false) && auth.HasGarageScope)).ToList(),
            day_summary = (object?)null
        }).ToList();

        // Page comes from offset by integer division: offset 400 with page size 200 gives 3, and
        // offset 250 gives 2.
        var response = new
        {
            vehicle_id = vehicleId.ToString(),
            days,
            total_days = totalDays,
            page = (pageOffset / pageSize) + 1,
            page_size = pageSize
        };
        return Results.Ok(response);
    };

    private static readonly Func<WorkSegment, decimal> _distSelector = s => s.DistanceKm!.Value;

    public static async Task<IResult> ExecuteLogicAsync(
        Guid vehicleId, string edge_guid, string? fromDate, int? limit, int? offset,
        bool? includeSigningInfo, bool? includeFlags,
        IEntitlements auth, NpgsqlDataSource dataSource, RequestScope scope,
        CancellationToken ct = default)
        => await _impl(vehicleId, edge_guid, fromDate, limit, offset,
                       includeSigningInfo, includeFlags,
                       auth, dataSource, scope, ct);
}
