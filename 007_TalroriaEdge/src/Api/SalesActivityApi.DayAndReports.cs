/*
 * Reschedules and cancels planned visits, builds a salesman's day view and serves the tabular
 * activity reports, all against PostgreSQL through Dapper. Each public endpoint first checks the
 * entitlement gate, takes company and user from the request scope, opens its own connection and
 * checks line access or salesman visibility before reading or writing. Rescheduling runs in one
 * transaction that locks the old line, plans a copy on the new date and links the two lines both
 * ways. Reports flow through RepArgsAsync for permission and range checks, BuildReport for columns
 * and SQL, then optional word filtering and column totals.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Sales activity tracking: planned visits, a salesman's day and the activity reports.
/// </summary>
public static partial class SalesActivityApi
{
    // ----------------------------------------------------------------------------------- reschedule

    /// <summary>
    /// Moves a planned visit to another date without the HTTP layer: a new line is planned on the new
    /// date and the old line is marked rescheduled with its reason.
    /// </summary>
    internal static async Task<IResult> RescheduleCoreAsync(NpgsqlConnection conn, Guid companyId,
        Guid id, string newDate, string? newTime, string reason, string? note, Guid userId,
        Guid? branchId, CancellationToken ct)
    {
        if (!TryDate(newDate, out var date)) return ApiErrors.Validation("newDate must be yyyy-MM-dd.");
        // A blank newTime skips this check, and the insert below then keeps the old line's
        // intended time.
        if (Blank(newTime) is not null && !TryTime(newTime, out var time)) return ApiErrors.Validation("newTime must be HH:mm.");
        // The reason must be a MISS_REASON lookup of this company; it is checked before the
        // transaction opens, so a bad reason never takes a row lock.
        if (!await LookupOkAsync(conn, companyId, "MISS_REASON", reason, ct))
            return ApiErrors.Validation("A rescheduled visit needs a reason from the list.");

        // Locking, inserting the new line and marking the old one share this transaction, so
        // either both lines change or neither does.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // FOR UPDATE holds the row until commit, so two reschedules of the same line run one after
        // the other: the second then reads status RESCHEDULED and gets the conflict below. The
        // nullable tuple makes a missing row come back as null.
        var old = await conn.QuerySingleOrDefaultAsync<(Guid salesman, DateOnly day, string status, Guid? party, Guid? prospect,
                string? contact, string area, string? location,
                TimeOnly? time, string purpose, string? follow, Guid? enquiry)?>(
            """
            SELECT salesman_id, plan_date, status, party_id, prospect_id, contact_person, area, location, intended_time, purpose_code, planned_follow_up, enquiry_id
            FROM sa_plan_line WHERE id = @Id AND company_id = @C AND NOT is_deleted FOR UPDATE
            """, new { Id = id, C = companyId }, tx, cancellationToken: ct);
        // Also covers lines of another company and soft-deleted lines. Returning here leaves the
        // transaction uncommitted, and disposing it rolls it back.
        if (old is null) return ApiErrors.NotFound("planned visit not found.");
        if (old.Value.status != "PLANNED") return ApiErrors.Conflict("LINE_STATE", "Only a planned visit can be rescheduled.");
        if (date == old.Value.day) return ApiErrors.Validation("Choose a different date.");

        // Supplies the plan id for the salesman on the new date, using the same transaction, so
        // the new line hangs off that day's plan.
        var (plan, _) = await EnsurePlanAsync(conn, tx, companyId, old.Value.salesman, date, userId, branchId, ct);

        // The new line copies customer, contact, area, purpose, follow-up and enquiry from the old
        // one, gets origin RESCHEDULED and points back through rescheduled_from_id. Its time is
        // the old time when newTime is blank, otherwise the parsed newTime.
        var newId = await conn.ExecuteScalarAsync<Guid>(
            """
            INSERT INTO sa_plan_line (company_id, plan_id, salesman_id, plan_date, party_id, prospect_id, contact_person, area, location, intended_time, purpose_code, planned_follow_up, enquiry_id, origin, rescheduled_from_id, updated_by)
            VALUES (@C, @Plan, @S, @Date, @Party, @Prospect, @Contact, @Area, @Loc, @Time, @Purpose, @Follow, @Enq, 'RESCHEDULED', @From, @U) RETURNING id
            """, new
            {
                C = companyId, Plan = plan, S = old.Value.salesman, Date = date, Party = old.Value.party, Prospect = old.Value.prospect,
                Contact = old.Value.contact, Area = old.Value.area, Loc = old.Value.location,
                Time = Blank(newTime) is null ? old.Value.time : TryTime(newTime, out var t) ? t : (TimeOnly?)null,
                Purpose = old.Value.purpose, Follow = old.Value.follow, Enq = old.Value.enquiry, From = id, U = userId,
            }, tx, cancellationToken: ct);

        // No status condition is needed here because the row is locked and was checked as PLANNED.
        // The reason is stored trimmed and upper-cased; DayAsync joins reason names with upper()
        // on both sides.
        await conn.ExecuteAsync("UPDATE sa_plan_line SET status = 'RESCHEDULED', reason_code = @R, reason_note = @N, rescheduled_to_id = @To, updated_by = @U WHERE id = @Id",
            new { Id = id, R = reason.Trim().ToUpperInvariant(), N = Blank(note), To = newId, U = userId }, tx, cancellationToken: ct);

        await tx.CommitAsync(ct);
        return Results.Ok(new { id, status = "RESCHEDULED", rescheduledToId = newId });
    }

    /// <summary>
    /// HTTP wrapper: requires write access to the line, then hands the same open connection to
    /// RescheduleCoreAsync.
    /// </summary>
    public static async Task<IResult> ReschedulePlanLineAsync(Guid id, SaRescheduleRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (line, denied, _) = await LineAccessAsync(conn, companyId, id, write: true, users, ct);
        if (denied is not null) return denied;

        return await RescheduleCoreAsync(conn, companyId, id, req.NewDate, req.NewTime, req.ReasonCode, req.Note, userId,
            await scope.BranchIdAsync(ct), ct);
    }

    /// <summary>
    /// Cancels without an explicit transaction; the status condition in the UPDATE does the state
    /// check and the write in one statement.
    /// </summary>
    public static async Task<IResult> CancelPlanLineAsync(Guid id, SaDecisionRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (line, denied, _) = await LineAccessAsync(conn, companyId, id, write: true, users, ct);
        if (denied is not null) return denied;

        // A line that is not PLANNED (for example already RESCHEDULED or CANCELLED) matches no
        // row, so n is 0 and the caller gets a conflict. Only a free-text note is stored, no
        // reason code.
        var n = await conn.ExecuteAsync("UPDATE sa_plan_line SET status = 'CANCELLED', reason_note = @N, updated_by = @U WHERE id = @Id AND status = 'PLANNED'",
            new { Id = id, N = Blank(req.Note), U = userId }, cancellationToken: ct);
        return n == 0 ? ApiErrors.Conflict("LINE_STATE", "Only a planned visit can be cancelled.") : Results.Ok(new { id, status = "CANCELLED" });
    }

    // ------------------------------------------------------------------------------------ the day

    /// <summary>
    /// A salesman's day: the planned lines of the date (today also brings earlier lines still planned)
    /// and the unplanned visits of that date.
    /// </summary>
    public static async Task<IResult> DayAsync(string? date, Guid? salesmanId, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        // No date means today; an unparseable date leaves default(DateOnly), which the next line
        // turns into a validation error.
        var day = Blank(date) is null ? Today() : TryDate(date, out var asOf) ? asOf : default;
        if (day == default) return ApiErrors.Validation("date must be yyyy-MM-dd.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Runs before the queries below, which join sa_lookup for display names.
        await EnsureSeededAsync(conn, companyId, ct);
        var (vis, visDenied) = await VisAsync(conn, companyId, users, ct);
        if (visDenied is not null) return visDenied;
        // Without an explicit salesman the caller's own employee record is used; a caller with
        // none gets an empty day rather than an error.
        var sid = salesmanId ?? vis.MyEmployeeId;
        if (sid is null) return Results.Ok(new { date = day.ToString("yyyy-MM-dd"), salesmanId = (Guid?)null, lines = new List<object>(), visits = new List<object>() });
        // The visibility check applies to the caller's own id as well as to an explicit one.
        if (!vis.CanSee(sid.Value)) return ApiErrors.Forbidden("You cannot see that salesman's day.");

        // Lines of the date, plus, when the date asked for is CURRENT_DATE, earlier lines still
        // PLANNED, which come back flagged overdue. Lookup names match codes case-insensitively
        // and fall back to the code; visit_id is the line's earliest visit by check-in, with
        // unchecked visits last.
        var lines = await RowsAsync(conn,
            """
            SELECT l.id, l.plan_id, l.salesman_id, e.name AS salesman_name, l.plan_date::text AS plan_date, l.party_id, l.prospect_id,
                   COALESCE(p.name, pr.name) AS customer_name, COALESCE(p.code, pr.code) AS customer_code,
                   CASE WHEN l.party_id IS NOT NULL THEN 'Customer' ELSE 'Prospect' END AS customer_kind, l.contact_person, l.area, l.location,
                   l.intended_time::text AS intended_time, l.purpose_code, COALESCE(pu.name, l.purpose_code) AS purpose_name, l.planned_follow_up,
                   l.enquiry_id, q.enquiry_no, l.origin, l.status, l.reason_code, COALESCE(mr.name, l.reason_code) AS reason_name, l.reason_note,
                   l.rescheduled_from_id, l.rescheduled_to_id,
                   (SELECT v.id FROM sa_visit v WHERE v.plan_line_id = l.id AND NOT v.is_deleted ORDER BY v.check_in_at NULLS LAST LIMIT 1) AS visit_id,
                   (l.status = 'PLANNED' AND l.plan_date < CURRENT_DATE) AS overdue
            FROM sa_plan_line l
            JOIN employee e ON e.id = l.salesman_id LEFT JOIN party p ON p.id = l.party_id LEFT JOIN sa_prospect pr ON pr.id = l.prospect_id
            LEFT JOIN sa_enquiry q ON q.id = l.enquiry_id
            LEFT JOIN sa_lookup pu ON pu.company_id = l.company_id AND pu.kind = 'PURPOSE' AND upper(pu.code) = upper(l.purpose_code) AND NOT pu.is_deleted
            LEFT JOIN sa_lookup mr ON mr.company_id = l.company_id AND mr.kind = 'MISS_REASON' AND upper(mr.code) = upper(l.reason_code) AND NOT mr.is_deleted
            WHERE l.company_id = @C AND l.salesman_id = @S AND NOT l.is_deleted AND (l.plan_date = @D OR (@D = CURRENT_DATE AND l.plan_date < @D AND l.status = 'PLANNED'))
            ORDER BY l.plan_date, l.intended_time NULLS LAST, customer_name
            """, new { C = companyId, S = sid, D = day }, ct);

        // Only unplanned visits (no plan_line_id) of that date are listed here; a visit made
        // against a plan line reaches the client through visit_id on the lines. follow_up_overdue
        // is set when an open next action is due before today.
        var visits = await RowsAsync(conn,
            """
            SELECT v.id, v.client_uuid, v.salesman_id, e.code AS salesman_code, e.name AS salesman_name, v.plan_line_id, v.visit_date::text AS visit_date,
                   v.party_id, v.prospect_id, COALESCE(p.name, pr.name) AS customer_name, COALESCE(p.code, pr.code) AS customer_code,
                   CASE WHEN v.party_id IS NOT NULL THEN 'Customer' ELSE 'Prospect' END AS customer_kind,
                   v.activity_type, COALESCE(at.name, v.activity_type) AS activity_name, v.purpose_code, COALESCE(pu.name, v.purpose_code) AS purpose_name,
                   v.persons_met, v.check_in_at, v.check_out_at, v.check_in_lat, v.check_in_lng, v.check_in_accuracy, v.check_out_lat, v.check_out_lng,
                   v.discussion, v.outcome, v.next_action, v.next_action_due::text AS next_action_due, v.next_action_done, v.status,
                   v.enquiry_id, q.enquiry_no, v.quotation_doc_id, qd.doc_no AS quotation_no, v.order_doc_id, od.doc_no AS order_no, v.collection_doc_id, cd.doc_no AS collection_no,
                   v.source, (v.plan_line_id IS NULL) AS unplanned,
                   (v.next_action_due IS NOT NULL AND NOT v.next_action_done AND v.next_action_due < CURRENT_DATE) AS follow_up_overdue
            FROM sa_visit v
            JOIN employee e ON e.id = v.salesman_id LEFT JOIN party p ON p.id = v.party_id LEFT JOIN sa_prospect pr ON pr.id = v.prospect_id
            LEFT JOIN sa_enquiry q ON q.id = v.enquiry_id LEFT JOIN doc qd ON qd.id = v.quotation_doc_id LEFT JOIN doc od ON od.id = v.order_doc_id LEFT JOIN doc cd ON cd.id = v.collection_doc_id
            LEFT JOIN sa_lookup at ON at.company_id = v.company_id AND at.kind = 'ACTIVITY_TYPE' AND upper(at.code) = upper(v.activity_type) AND NOT at.is_deleted
            LEFT JOIN sa_lookup pu ON pu.company_id = v.company_id AND pu.kind = 'PURPOSE' AND upper(pu.code) = upper(v.purpose_code) AND NOT pu.is_deleted
            WHERE v.company_id = @C AND v.salesman_id = @S AND NOT v.is_deleted AND v.visit_date = @D AND v.plan_line_id IS NULL ORDER BY v.check_in_at NULLS LAST
            """, new { C = companyId, S = sid, D = day }, ct);

        return Results.Ok(new { date = day.ToString("yyyy-MM-dd"), salesmanId = sid, lines, visits });
    }

    // ------------------------------------------------------------------------------------ reports

    /// <summary>
    /// Reads and checks the report filters: the reports permission, the date range (this month by
    /// default, at most about two years) and the salesman the caller may see.
    /// </summary>
    private static async Task<(RepArgs? args, IResult? error)> RepArgsAsync(NpgsqlConnection conn, Guid companyId, string? from, string? to,
        Guid? salesmanId, Guid? partyId, string? status, string? groupBy, string? period, IUserContextAccessor users, CancellationToken ct)
    {
        // Visibility is resolved first, because both the permission and the salesman check below
        // read from it.
        var (vis, visDenied) = await VisAsync(conn, companyId, users, ct);
        if (visDenied is not null) return (null, visDenied);
        if (!vis.User.Has("salesact.reports"))
            return (null, ApiErrors.Forbidden("You are not allowed to open the sales activity reports."));

        var today = Today();
        // The default range runs from the first of the current month to today, so on the 17th it
        // covers days 1 to 17.
        var fromDate = new DateOnly(today.Year, today.Month, 1);
        var toDate = today;
        // TryDate overwrites the default through the out argument; on failure the method returns
        // at once, so the overwritten value is never used.
        if (Blank(from) is not null && !TryDate(from, out fromDate)) return (null, ApiErrors.Validation("from must be yyyy-MM-dd."));
        if (Blank(to) is not null && !TryDate(to, out toDate)) return (null, ApiErrors.Validation("to must be yyyy-MM-dd."));
        if (toDate < fromDate) return (null, ApiErrors.Validation("to cannot be before from."));
        // The limit is on the day difference: a range of two full years is 729 or 730 days and
        // passes, while 801 days is rejected.
        if (toDate.DayNumber - fromDate.DayNumber > 800) return (null, ApiErrors.Validation("Choose a range of at most about two years."));
        // An explicit salesman must be visible; without one, the All/Ids pair in RepArgs limits
        // rows to the visible salesmen.
        if (salesmanId is { } s && !vis.CanSee(s)) return (null, ApiErrors.Forbidden("You cannot see that salesman."));

        // Status is upper-cased and groupBy lower-cased here, so callers may send either case.
        return (new RepArgs(companyId, vis.All, vis.Ids, fromDate, toDate, salesmanId, partyId,
            Blank(status)?.ToUpperInvariant(), Blank(groupBy)?.ToLowerInvariant(), Blank(period)), null);
    }

    private static object Args(RepArgs a) =>
        new { a.C, a.All, a.Ids, a.From, a.To, a.S, a.Party, a.Status, a.Period };

    public static async Task<IResult> ReportAsync(string name, string? from, string? to, Guid? salesmanId, Guid? partyId,
        string? status, string? groupBy, string? period, string? q, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        // The name is lower-cased before the lookup and is returned in that form.
        name = name.ToLowerInvariant();
        if (!ReportTitles.ContainsKey(name)) return ApiErrors.NotFound($"report '{name}' does not exist.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await EnsureSeededAsync(conn, companyId, ct);
        var (args, denied) = await RepArgsAsync(conn, companyId, from, to, salesmanId, partyId, status, groupBy, period, users, ct);
        if (denied is not null) return denied;

        var (cols, sql) = BuildReport(name, args!);
        var rows = await RowsAsync(conn, sql, Args(args!), ct);
        // Word filtering runs in memory after the query, over the string form of every value in
        // each row; the parsed result only decides whether to filter, and Matches reads q again.
        var words = WordQuery.Parse(q, "W");
        if (!words.IsEmpty)
            rows = rows.Where(r => WordQuery.Matches(q, r.Values.Select(x => x?.ToString()).ToArray())).ToList();

        // Totals cover only int and money columns and use the rows left after word filtering;
        // missing or null values count as zero, and values convert with invariant culture.
        var totals = new Dictionary<string, decimal>();
        foreach (var col in cols.Where(x => x.Kind is "int" or "money"))
            totals[col.Key] = rows.Sum(r => r.TryGetValue(col.Key, out var v) && v is not null
                ? Convert.ToDecimal(v, CultureInfo.InvariantCulture) : 0m);

        return Results.Ok(new
        {
            name,
            title = ReportTitles[name],
            from = args!.From.ToString("yyyy-MM-dd"),
            to = args.To.ToString("yyyy-MM-dd"),
            columns = cols.Select(c => new { c.Key, c.Header, c.Kind, c.Drill }),
            rows,
            totals,
        });
    }

    /// <summary>The salesman filter of a report query for the table alias given.</summary>
    private static string ScopeSql(string alias) =>
        $"(@All OR {alias}.salesman_id = ANY(@Ids)) AND (@S::uuid IS NULL OR {alias}.salesman_id = @S)";
}
