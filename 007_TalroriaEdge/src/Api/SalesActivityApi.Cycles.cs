/*
 * Manages visit cycles (create, partial update, soft delete) and returns one enquiry with its
 * lines, events and visits, plus two helpers that write enquiry lines and events inside a
 * transaction the caller supplies. Each endpoint runs the same way: check entitlements with Gate,
 * resolve company and user from the request scope, open one connection, and get the caller's
 * visibility from VisAsync. Only then does it check ownership or validate input, and then it
 * writes. Cycle rows are never removed; a delete sets is_deleted, and every lookup here skips rows
 * where it is set.
 */
using System.Data.Common;
using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

// =====================  SALES ACTIVITY  =====================
//
// The sales force's working module: visit cycles (sa_visit_cycle — the work-plan rule a rep repeats, every N days
// or on a weekday, under one stated purpose), visits (sa_visit) and enquiries (sa_enquiry, one priced ask) with
// their lines (sa_enquiry_line) and status history (sa_enquiry_event).
//
// Access: a caller sees and acts only on the work of the salesmen their visibility allows.
public static partial class SalesActivityApi
{
    // ===== visit cycles =====

    public static async Task<IResult> CreateCycleAsync(SaCycleRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // Gate runs before any database work, so a caller without the entitlement is turned away
        // without opening a connection.
        if (Gate(ent) is { } blocked) return blocked;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // VisAsync supplies the visibility used for every later ownership check; a non-null bad
        // result is returned as it is.
        var (vis, bad) = await VisAsync(conn, companyId, users, ct);
        if (bad is not null) return bad;
        // creating: true is passed here and false in UpdateCycleAsync, so ValidateCycleAsync can
        // apply different rules to new and existing cycles.
        if (await ValidateCycleAsync(conn, companyId, req, creating: true, ct) is { } v) return v;
        // ActingSalesman chooses the salesman the cycle is recorded under, from the caller's
        // visibility and the optional req.SalesmanId, and can refuse the request.
        var (sid, actBad) = ActingSalesman(vis, req.SalesmanId);
        if (actBad is not null) return actBad;
        // The return value is not checked here; at is only written when IntendedTime is not blank,
        // and otherwise the time column gets null.
        TryTime(req.IntendedTime, out var at);
        // ProspectId is stored only when PartyId is null, so a request that carries both is saved
        // against the party alone. The purpose code is upper-cased, so "visit" is stored as
        // "VISIT".
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(@"INSERT INTO sa_visit_cycle (company_id, salesman_id, party_id, prospect_id, every_days, weekday, purpose_code, intended_time, area, updated_by)
VALUES (@C, @S, @P, @Pr, @Every, @Wd, @Purpose, @Time, @Area, @U) RETURNING id", new
        {
            C = companyId,
            S = sid,
            P = req.PartyId,
            Pr = req.PartyId is null ? req.ProspectId : null,
            Every = req.EveryDays,
            Wd = req.Weekday,
            Purpose = Blank(req.PurposeCode)?.ToUpperInvariant(),
            Time = Blank(req.IntendedTime) is null ? (TimeOnly?)null : at,
            Area = Blank(req.Area),
            U = userId
        }, cancellationToken: ct));
        return Results.Ok(new { id });
    }

    public static async Task<IResult> UpdateCycleAsync(Guid id, SaCycleRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } blocked) return blocked;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (vis, bad) = await VisAsync(conn, companyId, users, ct);
        if (bad is not null) return bad;
        // The owner lookup is limited to the caller's company and to rows not deleted. A null
        // result covers a missing id, another company's row and an already deleted row, and all
        // three get the same 404.
        var owner = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT salesman_id FROM sa_visit_cycle WHERE id = @Id AND company_id = @C AND NOT is_deleted", new { Id = id, C = companyId }, cancellationToken: ct));
        if (owner is null) return ApiErrors.NotFound("visit cycle not found.");
        // CanActFor is stricter than seeing the row, so a cycle belonging to another visible
        // salesman gives 403 rather than 404.
        if (!vis.CanActFor(owner.Value)) return ApiErrors.Forbidden("This belongs to another salesman.");
        if (await ValidateCycleAsync(conn, companyId, req, creating: false, ct) is { } v) return v;
        TryTime(req.IntendedTime, out var at);
        // COALESCE makes this a partial update: every null field keeps its stored value, so no
        // field can be cleared through this call. For example, EveryDays = 7 with everything else
        // null changes only every_days. The WHERE clause checks only id because the owner query
        // above already confirmed the company.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE sa_visit_cycle SET every_days = COALESCE(@Every, every_days), weekday = COALESCE(@Wd, weekday), purpose_code = COALESCE(@Purpose, purpose_code),
  intended_time = COALESCE(@Time, intended_time), area = COALESCE(@Area, area), is_active = COALESCE(@Active, is_active), updated_by = @U WHERE id = @Id",
            new { Id = id, Every = req.EveryDays, Wd = req.Weekday, Purpose = Blank(req.PurposeCode)?.ToUpperInvariant(),
                Time = Blank(req.IntendedTime) is null ? (TimeOnly?)null : at, Area = Blank(req.Area), Active = req.IsActive, U = userId }, cancellationToken: ct));
        return Results.Ok(new { id });
    }

    public static async Task<IResult> DeleteCycleAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } blocked) return blocked;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (vis, bad) = await VisAsync(conn, companyId, users, ct);
        if (bad is not null) return bad;
        var owner = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT salesman_id FROM sa_visit_cycle WHERE id = @Id AND company_id = @C AND NOT is_deleted", new { Id = id, C = companyId }, cancellationToken: ct));
        if (owner is null) return ApiErrors.NotFound("visit cycle not found.");
        if (!vis.CanActFor(owner.Value)) return ApiErrors.Forbidden("This belongs to another salesman.");
        // This is a soft delete. A second delete of the same id returns 404, because the owner
        // query skips rows where is_deleted is set.
        await conn.ExecuteAsync(new CommandDefinition("UPDATE sa_visit_cycle SET is_deleted = true, updated_by = @U WHERE id = @Id",
            new { Id = id, U = userId }, cancellationToken: ct));
        return Results.Ok(new { id });
    }

    // ===== enquiries =====

    public static async Task<IResult> EnquiryAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } blocked) return blocked;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (vis, bad) = await VisAsync(conn, companyId, users, ct);
        if (bad is not null) return bad;
        // age_days counts days from receipt. Closed statuses (WON, LOST, CLOSED) measure up to
        // closed_at, or up to status_changed_at when that is null; open ones measure up to today.
        // For example, received on the 1st and closed on the 11th gives 10. follow_up_overdue is
        // true only for the five open statuses with a follow-up date before today. The status
        // lookup upper-cases st.code but compares it with q.status as stored.
        var head = await RowAsync(conn, @"SELECT q.id, q.enquiry_no, q.receipt_date::text AS receipt_date, q.party_id, q.prospect_id,
       COALESCE(p.name, pr.name) AS customer_name, COALESCE(p.code, pr.code) AS customer_code,
       CASE WHEN q.party_id IS NOT NULL THEN 'Customer' ELSE 'Prospect' END AS customer_kind, q.contact_person,
       q.source_code, COALESCE(src.name, q.source_code) AS source_name, q.description, q.qty, q.unit, q.delivery_location,
       q.expected_date::text AS expected_date, q.salesman_id, e.code AS salesman_code, e.name AS salesman_name, q.priority,
       q.status, COALESCE(st.name, q.status) AS status_name, q.status_changed_at, q.lost_reason_code, lr.name AS lost_reason_name, q.lost_note,
       q.commercial_notes, q.next_follow_up_date::text AS next_follow_up_date, q.follow_up_count, q.last_follow_up_at,
       q.first_quoted_at, q.closed_at, q.quotation_doc_id, qd.doc_no AS quotation_no, q.order_doc_id, od.doc_no AS order_no,
       (CASE WHEN q.status IN ('WON','LOST','CLOSED') THEN COALESCE(q.closed_at::date, q.status_changed_at::date) ELSE CURRENT_DATE END - q.receipt_date) AS age_days,
       (q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION')) AS is_open,
       (q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION') AND q.next_follow_up_date < CURRENT_DATE) AS follow_up_overdue,
       (SELECT COUNT(*) FROM sa_attachment a WHERE a.owner_kind = 'ENQUIRY' AND a.owner_id = q.id AND NOT a.is_deleted) AS attachment_count
FROM sa_enquiry q
LEFT JOIN party p ON p.id = q.party_id LEFT JOIN sa_prospect pr ON pr.id = q.prospect_id JOIN employee e ON e.id = q.salesman_id
LEFT JOIN sa_lookup src ON src.company_id = q.company_id AND src.kind = 'SOURCE' AND upper(src.code) = upper(q.source_code) AND NOT src.is_deleted
LEFT JOIN sa_lookup st ON st.company_id = q.company_id AND st.kind = 'STATUS' AND upper(st.code) = q.status AND NOT st.is_deleted
LEFT JOIN sa_lookup lr ON lr.company_id = q.company_id AND lr.kind = 'LOST_REASON' AND upper(lr.code) = upper(q.lost_reason_code) AND NOT lr.is_deleted
LEFT JOIN doc qd ON qd.id = q.quotation_doc_id LEFT JOIN doc od ON od.id = q.order_doc_id
WHERE q.id = @Id AND q.company_id = @C AND NOT q.is_deleted", new { Id = id, C = companyId }, ct, null);
        // An enquiry the caller cannot see returns the same 404 as a missing one, so its existence
        // is not revealed. The salesmanId key holds the salesman_id column.
        if (head is null || !vis.CanSee((Guid)head["salesmanId"]!)) return ApiErrors.NotFound("enquiry not found.");
        // Lines come back in line_no order, which WriteLinesAsync numbers from 1 in request order.
        var lines = await RowsAsync(conn,
            @"SELECT l.id, l.line_no, l.item_id, i.code AS item_code, l.description, l.qty, l.unit, l.notes
FROM sa_enquiry_line l LEFT JOIN item i ON i.id = l.item_id WHERE l.enquiry_id = @Id AND NOT l.is_deleted ORDER BY l.line_no",
            new { Id = id }, ct, null);
        // Events are listed by time, with id breaking ties. by_name falls back to the username
        // when full_name is null or empty.
        var events = await RowsAsync(conn,
            @"SELECT ev.id, ev.at, ev.kind, ev.from_status, ev.to_status, ev.note, ev.doc_id, d.doc_no, COALESCE(NULLIF(u.full_name, ''), u.username::text) AS by_name
FROM sa_enquiry_event ev LEFT JOIN doc d ON d.id = ev.doc_id LEFT JOIN app_user u ON u.id = ev.by_user
WHERE ev.enquiry_id = @Id AND NOT ev.is_deleted ORDER BY ev.at, ev.id", new { Id = id }, ct, null);
        // Only the 50 most recent linked visits are returned, newest first.
        var visits = await RowsAsync(conn,
            @"SELECT v.id, v.visit_date::text AS visit_date, v.activity_type, v.status, v.outcome, v.next_action, v.next_action_due::text AS next_action_due
FROM sa_visit v WHERE v.enquiry_id = @Id AND NOT v.is_deleted ORDER BY v.visit_date DESC LIMIT 50", new { Id = id }, ct, null);
        var cur = (string)head["status"]!;
        // An enquiry whose status has no entry in Transitions gets an empty list of allowed next
        // statuses.
        var allowed = Transitions.TryGetValue(cur, out var arr) ? arr : Array.Empty<string>();
        // canAct is reported separately because a caller may see an enquiry without being allowed
        // to act on it.
        return Results.Ok(new { head, lines, events, visits, allowedStatuses = allowed, canAct = vis.CanActFor((Guid)head["salesmanId"]!) });
    }

    /// <summary>
    /// Replaces all lines of an enquiry. It soft-deletes every live line, then inserts the given
    /// lines numbered 1, 2, 3 in list order; an empty list leaves no live lines. Both steps use tx,
    /// so an insert that fails can be rolled back together with the deletion.
    /// </summary>
    private static async Task WriteLinesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid enquiryId, List<SaEnquiryLineRequest> lines, Guid userId, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition("UPDATE sa_enquiry_line SET is_deleted = true, updated_by = @U WHERE enquiry_id = @E AND NOT is_deleted",
            new { E = enquiryId, U = userId }, tx, cancellationToken: ct));
        var no = 0;
        foreach (var l in lines)
        {
            no++;
            // The item is matched by code, ignoring case, within the company. An unknown or blank
            // code leaves item_id null. A blank description takes the item's name, or an empty
            // string when no item matches. A null Qty is stored as 0.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO sa_enquiry_line (company_id, enquiry_id, line_no, item_id, description, qty, unit, notes, updated_by)
VALUES (@C, @E, @No, (SELECT id FROM item WHERE company_id = @C AND upper(code) = upper(@Item) AND NOT is_deleted),
        COALESCE(@Desc, (SELECT name FROM item WHERE company_id = @C AND upper(code) = upper(@Item) AND NOT is_deleted), ''), @Qty, @Unit, @Notes, @U)",
                new
                {
                    C = companyId,
                    E = enquiryId,
                    No = no,
                    Item = Blank(l.ItemCode),
                    Desc = Blank(l.Description),
                    Qty = l.Qty ?? 0,
                    Unit = Blank(l.Unit),
                    Notes = Blank(l.Notes),
                    U = userId
                }, tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Appends one history row to an enquiry. The same userId fills both by_user and updated_by.
    /// from, to, note and docId may be null. The row is written on the caller's transaction, so it
    /// commits or rolls back with the change it records.
    /// </summary>
    internal static Task AddEventAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid enquiryId,
        string kind, string? from, string? to, string? note, Guid? docId, Guid? userId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO sa_enquiry_event (company_id, enquiry_id, kind, from_status, to_status, note, doc_id, by_user, updated_by)
VALUES (@C, @E, @Kind, @From, @To, @Note, @Doc, @U, @U)",
            new { C = companyId, E = enquiryId, Kind = kind, From = from, To = to, Note = note, Doc = docId, U = userId },
            tx, cancellationToken: ct));
}
