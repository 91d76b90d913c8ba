/*
 * Builds the list of a company's active vehicles that are due for service. LoadAsync runs one
 * query that returns each matching vehicle with its last submitted or amended JC/SI visit date and
 * its latest live odometer reading, limited to the allowed branches unless allBranches is set.
 * Resolve then picks one reason per vehicle in C#, and vehicles with no reason are dropped. The
 * result is sorted by reason, due date, time since the last visit, then plate.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>One machine's due facts (WSDL), read raw and resolved in C#.</summary>
public sealed record ServiceDueFacts(
    Guid AssetId, string? Plate, string? Make, string? Model, int? Year,
    string? OwnerName, string? OwnerPhone, DateOnly? LastVisitOn, decimal? LastOdometer,
    DateOnly? NextDueOn, decimal? NextDueReading);

/// <summary>
/// DaysSinceVisit is null when the vehicle has no counted visit.
/// </summary>
public sealed record ServiceDueItem(ServiceDueFacts Vehicle, string Reason /* DATE | ODOMETER | NOT_SEEN */, int? DaysSinceVisit);

/// <summary>
/// What's due for service (WSDL), resolved in C#.
/// </summary>
public static class GarageServiceDue
{
    /// <summary>
    /// Resolve checks these reasons in declaration order and returns the first that matches, so a
    /// vehicle that is both date-due and odometer-due is reported only as DATE.
    /// </summary>
    public const string Date = "DATE";                          // the stored date is within the window, or past due
    /// <summary>
    /// Example: next due at 15000 with a latest reading of 14600 and a kmWindow of 500 gives 400 ≤
    /// 500, so ODOMETER. An overdue reading gives a negative gap, which also qualifies.
    /// </summary>
    public const string Odometer = "ODOMETER";                  // the stored reading is within kmWindow of the latest one — or past it
    /// <summary>
    /// A vehicle with no visit date at all never gets this reason.
    /// </summary>
    public const string NotSeen = "NOT_SEEN";                   // no live visit on it inside notSeenDays

    /// <summary>The reason this machine is on the list, or null.</summary>
    public static string? Resolve(ServiceDueFacts v, DateOnly today, int withinDays, int notSeenDays, decimal kmWindow) =>
        v.NextDueOn is { } d && d <= today.AddDays(withinDays) ? Date
        : v.NextDueReading is { } r && v.LastOdometer is { } last && r - last <= kmWindow ? Odometer
        : v.LastVisitOn is { } seen && GarageReportMath.DaysBetween(seen, today) > notSeenDays ? NotSeen
        : null;

    /// <summary>
    /// The caller supplies today rather than it being read from the clock. allowedBranchIds is only
    /// consulted when allBranches is false.
    /// </summary>
    public static async Task<IReadOnlyList<ServiceDueItem>> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DateOnly today,
        int withinDays, int notSeenDays, decimal kmWindow, string? q,
        bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds,
        CancellationToken ct)
    {
        // A null, empty or whitespace search means no filter. Otherwise the trimmed term is used.
        var query = string.IsNullOrWhiteSpace(q) ? null : q.Trim();

        // The LATERAL ... ON true joins give exactly one row per vehicle, with nulls when there is
        // no visit or reading. A reading without a doc_id passes the branch check. Readings with
        // the same read_at are ordered by row_version.
        var sql = $"""
            SELECT v.id AS AssetId, v.plate_display AS Plate, v.make AS Make, v.model AS Model, v.model_year::int AS Year,
                   p.name AS OwnerName, COALESCE(NULLIF(p.mobile, ''), NULLIF(p.phone, '')) AS OwnerPhone,
                   lv.last_visit AS LastVisit, lr.value AS LastOdometer, v.next_due_date AS NextDue, v.next_due_reading AS NextDueReading
            FROM garage_vehicle v
            LEFT JOIN party p ON p.id = v.party_id
            LEFT JOIN LATERAL (SELECT max(d.doc_date) AS last_visit FROM doc d
                               WHERE d.company_id = v.company_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
                                 AND d.garage_vehicle_id = v.id AND d.doc_type IN ('JC', 'SI')
                                 AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))) lv ON true
            LEFT JOIN LATERAL (SELECT r.reading_value AS value FROM garage_vehicle_reading r
                               LEFT JOIN doc rd ON rd.id = r.doc_id
                               WHERE r.garage_vehicle_id = v.id AND r.reading_type = 'ODO_KM' AND {GarageSql.LiveReading("r")}
                                 AND (r.doc_id IS NULL OR @AllBranches OR rd.branch_id = ANY(@AllowedBranchIds))
                               ORDER BY r.read_at DESC, r.row_version DESC LIMIT 1) lr ON true
            WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND v.is_active
              AND (@Q::text IS NULL OR upper(COALESCE(v.plate_display, '')) LIKE @QUpper ESCAPE '\'
                   OR upper(COALESCE(v.secondary_ref, '')) LIKE @QUpper ESCAPE '\' OR lower(COALESCE(p.name, '')) LIKE @QLower ESCAPE '\')
            """;

        // Vehicle plate and secondary_ref are matched against the upper-cased, LIKE-escaped term,
        // and owner name is matched against the LikeTerm form with lower().
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(sql, new
        {
            CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray(),
            Q = query,
            QUpper = query is null ? null : "%" + GarageAccess.LikeEscape(query.ToUpperInvariant()) + "%",
            QLower = query is null ? null : "%" + GarageAccess.LikeTerm(query) + "%",
        }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        var items = new List<ServiceDueItem>();
        foreach (var r in rows)
        {
            // Database timestamps are cut to their date part, so time of day plays no part in the
            // day counts.
            var v = new ServiceDueFacts(
                r.AssetId, r.Plate, r.Make, r.Model, r.Year, r.OwnerName, r.OwnerPhone,
                r.LastVisit is { } lv ? DateOnly.FromDateTime(lv) : null, r.LastOdometer,
                r.NextDue is { } nd ? DateOnly.FromDateTime(nd) : null, r.NextDueReading);
            // A null result from Resolve means the vehicle is not due and is left out.
            if (Resolve(v, today, withinDays, notSeenDays, kmWindow) is { } reason)
                items.Add(new ServiceDueItem(v, reason,
                    v.LastVisitOn is { } seen ? GarageReportMath.DaysBetween(seen, today) : null));
        }

        // DATE items come first, then ODOMETER, then NOT_SEEN. Within these, the earliest due date
        // comes first and undated items go last, then the longest unseen. Plate, compared
        // ordinally, breaks the remaining ties.
        return items
            .OrderBy(i => i.Reason switch { Date => 0, Odometer => 1, _ => 2 })
            .ThenBy(i => i.Vehicle.NextDueOn ?? DateOnly.MaxValue)
            .ThenByDescending(i => i.DaysSinceVisit ?? 0)
            .ThenBy(i => i.Vehicle.Plate, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Dapper maps the SQL column aliases onto these properties by name, so renaming an alias
    /// without renaming its property leaves that property at its default.
    /// </summary>
    private sealed class Row
    {
        public Guid AssetId { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public string? OwnerName { get; set; }
        public string? OwnerPhone { get; set; }
        public DateTime? LastVisit { get; set; }
        public decimal? LastOdometer { get; set; }
        public DateTime? NextDue { get; set; }
        public decimal? NextDueReading { get; set; }
    }
}
