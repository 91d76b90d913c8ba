/*
 * Serves a vehicle's full service history over one GET route and shapes parts of the answer from
 * data already loaded. FullAsync hands the bound query values and services to FullCoreAsync. The
 * private helpers turn service line states, billed parts, store movements and work events into
 * part drafts and line statuses, build an odometer map per visit, and build a strip of common
 * services, last services and live warranties. OdometersAsync is the only helper here that queries
 * the database, on the caller's connection and optional transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Vehicle full history. One endpoint:
/// GET /garage/vehicles/{id}/history/full.
/// </summary>
public static partial class GarageVehicleFullHistoryApi
{
    /// <summary>
    /// Default page size; BuildStrip also caps its warranty list at this count.
    /// </summary>
    private const int DefaultTake = 10;
    private const int MaxTake = 50;
    /// <summary>
    /// Caps both the common-service and last-service lists built in BuildStrip.
    /// </summary>
    private const int MaxNames = 6;

    public static void Map(IEndpointRouteBuilder api)
    {
        // The guid route constraint means an id that is not a GUID never reaches the handler.
        api.MapGet("/garage/vehicles/{id:guid}/history/full", FullAsync);
    }

    /// <summary>
    /// Forwards every bound value unchanged and passes null for the one extra FullCoreAsync
    /// argument.
    /// </summary>
    public static async Task<IResult> FullAsync(Guid id, string? from, string? to, int? take,
        int? skip, bool? warranty, bool? insurance, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
        => await FullCoreAsync(id, from, to, take, skip, warranty, insurance, ent, db, scope,
            null, ct);

    /// <summary>
    /// Gives one entry per line, trimmed, with blank lines dropped, so "a\r\n b\n\n" yields ["a",
    /// "b"]; null or whitespace text yields an empty array.
    /// </summary>
    private static string[] SplitComplaints(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? System.Array.Empty<string>()
            : text.Split(['\n', '\r'],
                System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

    /// <summary>
    /// A recorded decision wins over work outcomes: DECLINED stays DECLINED and WITHDRAWN shows as
    /// CANCELLED. Otherwise the line's outcome from the work events is used, and a line with no
    /// outcome is OPEN.
    /// </summary>
    private static string LineStatus(ServiceLineState s, Dictionary<Guid, string> outcomes)
        => s.Decision == "DECLINED" ? "DECLINED"
            : s.Decision == "WITHDRAWN" ? "CANCELLED"
            : outcomes.TryGetValue(s.Line.LineKey, out var o) ? o : "OPEN";

    private static List<PartDraft> PartDrafts(Guid jobId, string jobDate,
        IReadOnlyList<ServiceLineState> states, JobBilledParts? billed, List<StoreRow> store,
        List<WorkEvent> events)
    {
        var list = new List<PartDraft>();
        // Outcomes are keyed by line key and are read only by the billable pass below.
        var outcomes = WorkTime.LineOutcomes(events);
        // A group of one line keeps that line's key; a merged group has none.
        var parts = states.Where(s => string.Equals(s.Line.ItemType, "STOCK",
            System.StringComparison.OrdinalIgnoreCase)).ToList();
        // Billable stock lines merge per item id; lines with no item id share one null-key group,
        // which can match neither a billed item nor a store row.
        foreach (var grp in parts.Where(s => s.Billable).GroupBy(s => s.Line.ItemId))
        {
            var first = grp.First();
            var prev = grp.Key is { } pid ? billed?.Items.FirstOrDefault(i => i.ItemId == pid) : null;
            var mustBeStore = grp.Key is { } sid && store.Any(r => r.ItemId == sid);
            // One line without a DONE outcome leaves the group OPEN, unless billing already
            // carries it.
            var settled = grp.All(s => outcomes.TryGetValue(s.Line.LineKey, out var o)
                && o == "DONE");
            // A billed quantity above zero makes the draft BILLING and DONE, with the billed cost.
            // Failing that, store rows for the item make it STORE; otherwise it is NOT_YET.
            list.Add(new PartDraft
            {
                LineKey = grp.Count() == 1 ? first.Line.LineKey : null,
                ItemId = grp.Key,
                ItemCode = first.Line.ItemCode ?? "",
                Name = first.Line.DisplayDescription,
                Qty = grp.Sum(s => s.Line.Qty),
                Uom = first.Line.UomCode,
                IssueKind = prev is not null && prev.Qty > 0 ? "BILLING"
                    : mustBeStore ? "STORE" : "NOT_YET",
                Status = (prev is not null && prev.Qty > 0) || settled ? "DONE" : "OPEN",
                // net only: part rows carry the charge VAT inclusive
                Amount = grp.Sum(s => s.Line.LineTotal - s.Line.VatAmt),
                Cost = prev is not null && prev.Qty > 0 ? prev.Cost : null
            });
        }
        // Non-billable lines stay one draft each, take their status from the decision alone, and
        // get no issue kind or cost.
        foreach (var s in parts.Where(s => !s.Billable))
            list.Add(new PartDraft
            {
                LineKey = s.Line.LineKey, ItemId = s.Line.ItemId,
                ItemCode = s.Line.ItemCode ?? "", Name = s.Line.DisplayDescription,
                Qty = s.Line.Qty, Uom = s.Line.UomCode,
                Status = s.Decision == "DECLINED" ? "DECLINED" : s.Decision == "WITHDRAWN" ? "CANCELLED" : "OPEN",
                Amount = s.Line.LineTotal - s.Line.VatAmt
            });
        // IN rows count as returns and subtract while other rows add, so OUT 3 and IN 1 net to 2.
        // Items netting to zero or less are skipped.
        foreach (var grp in store.GroupBy(r => r.ItemId))
        {
            var qty = grp.Sum(r => string.Equals(r.Direction, "IN", System.StringComparison.Ordinal) ? -r.Qty : r.Qty);
            if (qty <= 0) continue;
            var first = grp.First();
            var existing = list.FirstOrDefault(p => p.ItemId == grp.Key && p.IssueKind == "STORE");
            // A STORE draft from the billable pass keeps its line quantity and only gains the
            // summed cost of all the item's store rows, IN rows included.
            if (existing is not null) existing.Cost = (existing.Cost ?? 0) + grp.Sum(r => r.Cost ?? 0);
            else list.Add(new PartDraft
            {
                ItemId = grp.Key, ItemCode = first.ItemCode, Name = first.ItemName,
                Qty = qty, Uom = first.Uom, IssueKind = "STORE", Status = "DONE",
                Cost = grp.Sum(r => r.Cost ?? 0)
            });
        }
        return list;
    }

    /// <summary>First-in and last-out odometer per visit. When no reading has a phase,
    /// the first and last readings stand in.</summary>
    private static async Task<Dictionary<Guid, MetaRow>> OdometersAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid companyId, Guid vehicleId, Guid[] visitIds,
        bool allBranches, Guid[] allowedBranchIds, CancellationToken ct)
    {
        // With no visits the query is skipped and an empty map is returned.
        if (visitIds.Length == 0) return new();
        // Each document maps to a visit: its job link, else for SI documents the linked job, else
        // itself. Linked documents count only when submitted or amended and in an allowed branch.
        // Readings order by time, then row version. A visit with no IN or OUT reading falls back
        // to its first reading for in, and to its last for out only when it has more than one, so
        // a lone reading is never both.
        var sql = $@"WITH vd AS (
  SELECT d.id AS doc_id, COALESCE(d.garage_job_id, CASE WHEN d.doc_type = 'SI' THEN {GarageSql.SiJobLink("d")} END, d.id) AS visit_id
  FROM doc d
  WHERE d.company_id = @CompanyId AND NOT d.is_deleted
    AND (d.id = ANY(@VisitIds)
         OR (d.status IN ('SUBMITTED','AMENDED') AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
             AND (d.garage_job_id = ANY(@VisitIds)
                  OR (d.doc_type = 'SI' AND d.garage_job_id IS NULL AND {GarageSql.SiJobLink("d")} = ANY(@VisitIds)))))
), odo AS (
  SELECT vd.visit_id,
         (array_agg(r.reading_value ORDER BY r.read_at, r.row_version) FILTER (WHERE r.phase = 'IN'))[1] AS in_first,
         (array_agg(r.reading_value ORDER BY r.read_at DESC, r.row_version DESC) FILTER (WHERE r.phase = 'OUT'))[1] AS out_last,
         (array_agg(r.reading_value ORDER BY r.read_at, r.row_version))[1] AS any_first,
         (array_agg(r.reading_value ORDER BY r.read_at DESC, r.row_version DESC))[1] AS any_last,
         COALESCE(bool_or(r.phase IN ('IN','OUT')), false) AS has_phase, count(*)::int AS n
  FROM garage_vehicle_reading r JOIN vd ON vd.doc_id = r.doc_id
  WHERE r.garage_vehicle_id = @AssetId AND r.reading_type = 'ODO_KM' AND {GarageSql.LiveReading("r")}
  GROUP BY vd.visit_id
)
SELECT v.id AS VisitId,
       COALESCE(odo.in_first, CASE WHEN NOT odo.has_phase THEN odo.any_first END) AS OdoIn,
       COALESCE(odo.out_last, CASE WHEN NOT odo.has_phase AND odo.n > 1 THEN odo.any_last END) AS OdoOut
FROM unnest(@VisitIds) AS v(id) LEFT JOIN odo ON odo.visit_id = v.id";
        var rows = await conn.QueryAsync<MetaRow>(new CommandDefinition(sql,
            new { CompanyId = companyId, AssetId = vehicleId, VisitIds = visitIds,
                AllBranches = allBranches, AllowedBranchIds = allowedBranchIds }, tx, cancellationToken: ct));
        // The unnest and left join give one row per requested id, with null readings when none
        // exist, so ids must be distinct for ToDictionary to accept them.
        return rows.ToDictionary(r => r.VisitId);
    }

    /// <summary>Strip: common services, last services and live warranties from the
    /// already-read light rows and loaded states. No extra queries.</summary>
    private static VehicleFullHistoryStripDto BuildStrip(List<LightRow> live,
        IReadOnlyDictionary<Guid, IReadOnlyList<ServiceLineState>> states,
        Dictionary<Guid, GarageWarranty.Period> periods,
        Dictionary<Guid, MetaRow> odo, VehicleDto vehicle, DateOnly today)
    {
        // Service tuples: name, visit date, odometer in at that visit, base document number.
        var items = new List<(string Name, string Date, decimal? Odo, string No)>();
        var ws = new List<FullHistoryWarrantyDto>();
        // Ordinal comparison orders yyyy-MM-dd strings by date. Walking newest first means each
        // name group later starts with its newest spelling.
        foreach (var row in live.OrderByDescending(x => x.Date, System.StringComparer.Ordinal))
            foreach (var s in states.GetValueOrDefault(row.DocId)
                ?? (System.Collections.Generic.IReadOnlyList<ServiceLineState>)System.Array.Empty<ServiceLineState>())
            {
                // Only billable lines feed services and warranties.
                if (!s.Billable) continue;
                var name = s.Line.DisplayDescription;
                var no = GarageWorkReader.BaseNo(s.Line.DocType == "JC" ? s.Line.DocNo : s.Line.DocNo);
                // Only non-stock lines with a name count as services. The odometer comes from the
                // map entry for this row's document id, or null when there is none.
                if (!string.Equals(s.Line.ItemType, "STOCK", System.StringComparison.OrdinalIgnoreCase)
                    && name != "")
                    items.Add((name, row.Date, odo.GetValueOrDefault(row.DocId)?.OdoIn, no));
                // Warranties can come from any billable line, stock included, whose item has a
                // period and whose row date parses.
                if (s.Line.ItemId is { } iid && periods.TryGetValue(iid, out var p)
                    && System.DateOnly.TryParseExact(row.Date, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var d))
                {
                    var end = GarageWarranty.EndsOn(d, p);
                    var dl = end is { } e ? GarageWarranty.DaysLeft(today, e) : (int?)null;
                    // No end date: live for two years from the visit.
                    var live2 = end is not null ? dl >= 0 : today.DayNumber - d.DayNumber <= 730;
                    // With an end date, a warranty is live while days left is zero or more.
                    // Without one, a visit 730 days ago is still live and one 731 days ago is not.
                    if (live2) ws.Add(new FullHistoryWarrantyDto(name, no, row.Date,
                        end?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        GarageWarranty.Text(p, false), dl));
                }
            }
        // Common services: count per name, case-insensitive.
        var common = items
            .GroupBy(d => d.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new FullHistoryCommonServiceDto(g.First().Name, g.Count()))
            .OrderByDescending(c => c.Count)
            .ThenBy(c => c.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .Take(MaxNames).ToList();
        // Last done: most recent visit per name, newest first, then a-z.
        var last = items
            .GroupBy(d => d.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.Date, System.StringComparer.Ordinal).First())
            .OrderByDescending(x => x.Date, System.StringComparer.Ordinal)
            .ThenBy(x => x.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .Take(MaxNames)
            .Select(x => new FullHistoryLastServiceDto(x.Name, x.Date, x.Odo, x.No))
            .ToList();
        // Warranties sort by end date ascending; open-ended ones compare as "9999" and so come
        // last. The vehicle's next due date and reading pass through unchanged.
        return new VehicleFullHistoryStripDto(common, last,
            ws.OrderBy(w => w.EndsOn ?? "9999", System.StringComparer.Ordinal)
              .Take(DefaultTake).ToList(), vehicle.NextDueDate, vehicle.NextDueReading);
    }
}
