/*
 * Builds a summary of one customer's garage history by running the job board query filtered to the
 * party, then reading that party's vehicles with their latest odometer reading in the caller's
 * transaction. Cancelled jobs are removed before visits, spend and open jobs are counted. The
 * recent-jobs list is cut from the unfiltered board rows. Visits per vehicle come from grouping
 * jobs by asset. Vehicles that appear on jobs but are not registered to the party are added as
 * inactive entries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Everything a service advisor needs to know about a customer before asking for the odometer:
/// how often they come, which cars, what they spend, and what is open right now. Built from the
/// jobs already in hand and the canonical assets.
/// </summary>
public sealed record CustomerCar(
    System.Guid VehicleId,
    string Plate,
    string? VehicleText,
    bool IsActive,
    int Visits,
    System.DateOnly? LastVisit,
    decimal? LastOdometer);

public sealed record CustomerHistoryFacts(
    int Visits,
    System.DateOnly? FirstVisit,
    System.DateOnly? LastVisit,
    int OpenJobs,
    decimal JobValue,
    decimal Invoiced,
    int ForeignDocuments,
    IReadOnlyList<CustomerCar> Cars,
    IReadOnlyList<JobBoardRow> RecentJobs);

public static class GarageCustomerHistory
{
    /// <summary>
    /// Caps RecentJobs to the first ten board rows, in the order the board returns them; cancelled
    /// jobs are not removed from that list.
    /// </summary>
    public const int RecentJobs = 10;

    public static async Task<CustomerHistoryFacts> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        System.Guid companyId, System.Guid partyId,
        GarageReportScope scope, bool allBranches, IReadOnlyCollection<System.Guid> allowed,
        CancellationToken ct)
    {
        var board = await GarageJobBoard.LoadAsync(conn, tx, companyId,
            new JobBoardFilter(null, null, false, null, false, "ALL", partyId.ToString(), null, null, false, 5000, false, true),
            allBranches, allowed, scope, ct);
        // Every state except CANCELLED counts as a visit, so all the totals below, including
        // FirstVisit, LastVisit and Invoiced, leave cancelled jobs out.
        var visits = board.Rows.Where(r => r.StateCode != "CANCELLED").ToList();

        // The correlated subquery takes the newest non-deleted reading per vehicle and breaks ties
        // on read_at by the higher row_version; a vehicle with no readings gets a null
        // LastOdometer. Make, model and year are joined with spaces, and an all-blank result
        // becomes null.
        const string CarSql = """
            SELECT v.id AS VehicleId, v.plate_display AS Plate,
                   NULLIF(btrim(concat_ws(' ', v.make, v.model, v.model_year::text)), '') AS VehicleText, v.is_active AS IsActive,
                   (SELECT r.reading_value FROM garage_vehicle_reading r
                    WHERE r.garage_vehicle_id = v.id AND NOT r.is_deleted ORDER BY r.read_at DESC, r.row_version DESC LIMIT 1) AS LastOdometer
            FROM garage_vehicle v
            WHERE v.company_id = @CompanyId AND v.party_id = @PartyId AND NOT v.is_deleted
            ORDER BY v.is_active DESC, v.plate_display
            """;
        var ownedCars = (await conn.QueryAsync<CarRow>(new CommandDefinition(
            CarSql, new { CompanyId = companyId, PartyId = partyId },
            transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();

        // Jobs without an asset are left out of the per-car figures but still count in the
        // customer totals.
        var byCar = visits.Where(r => r.AssetId is not null).GroupBy(r => r.AssetId!.Value)
            .ToDictionary(g => g.Key, g => (Visits: g.Count(), LastVisit: g.Max(r => r.ReceivedOn)));
        var known = ownedCars.Select(c => c.VehicleId).ToHashSet();

        var carsSeen = ownedCars.Select(c =>
        {
            // When the car has no jobs, v is the default tuple, so Visits is 0 and LastVisit is
            // forced to null.
            var found = byCar.TryGetValue(c.VehicleId, out var v);
            return new CustomerCar(c.VehicleId, c.Plate, c.VehicleText, c.IsActive, v.Visits, found ? v.LastVisit : null, c.LastOdometer);
        }).ToList();
        // A car can be repaired without ever having been linked to the customer.
        // It still belongs in the history.
        carsSeen.AddRange(visits.Where(r => r.AssetId is not null && !known.Contains(r.AssetId.Value))
            .GroupBy(r => r.AssetId!.Value)
            .Select(g => new CustomerCar(g.Key, g.First().Plate, g.First().VehicleText, false, g.Count(), g.Max(r => r.ReceivedOn), null)));

        // With no visits, the dates are null and the sums are zero, so Min and Max are never
        // called on an empty list. Cars sort by most recent visit first and unvisited cars last by
        // way of DateOnly.MinValue, then by plate in ordinal order, so for two unvisited cars AB1
        // comes before aa2.
        return new CustomerHistoryFacts(
            visits.Count,
            visits.Count == 0 ? null : visits.Min(r => r.ReceivedOn),
            visits.Count == 0 ? null : visits.Max(r => r.ReceivedOn),
            visits.Count(r => !r.Terminal),
            visits.Sum(r => r.JobValue ?? 0m),
            visits.Sum(r => r.Invoiced),
            board.ForeignDocumentCount,
            carsSeen.OrderByDescending(c => c.LastVisit ?? System.DateOnly.MinValue).ThenBy(c => c.Plate, System.StringComparer.Ordinal).ToList(),
            board.Rows.Take(RecentJobs).ToList());
    }

    /// <summary>
    /// Dapper fills these properties by matching the column aliases in CarSql.
    /// </summary>
    private sealed class CarRow
    {
        public System.Guid VehicleId { get; set; }
        public string Plate { get; set; } = default!;
        public string? VehicleText { get; set; }
        public bool IsActive { get; set; }
        public decimal? LastOdometer { get; set; }
    }
}
