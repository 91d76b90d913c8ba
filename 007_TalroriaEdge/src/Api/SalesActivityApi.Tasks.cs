/*
 * Builds one salesman's triage inbox and maps service error codes onto HTTP error results. The
 * inbox method checks entitlement and resolves the company. It seeds the activity lookups,
 * resolves and checks the target salesman, and reads the touch-days setting. It then runs eight
 * read queries one after another on a single connection, all sharing one parameter object
 * (company, salesman, stale days). The results come back as lists plus seven counts, because the
 * two overdue follow-up lists share one tile. ToResult is separate from the inbox: it turns a code
 * string into NotFound, Forbidden or Validation, and any other code into a Conflict carrying that
 * code.
 */
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The salesman-activity bounded context: the field-sales engine. This part wires the <b>triage inbox</b> — the
/// roll-up that decides "what needs attention today" — and the mapping of service error codes onto HTTP.
/// <para>
/// The inbox uses <c>VisAsync</c> for the field-sales visibility filter and for the caller's own salesman.
/// None of the buckets write anything — apart from seeding the lookups, the inbox only reads.
/// </para>
/// </summary>
public static partial class SalesActivityApi
{
    /// <summary>
    /// The salesman-activity triage inbox: everything that needs action for one salesman. Counts are the seven
    /// tiles; "asOf" pins the day the buckets were computed.
    /// </summary>
    public static async Task<IResult> TasksAsync(Guid? salesmanId, IEntitlements ent, [FromServices] NpgsqlDataSource db,
        [FromServices] RequestScope scope, [FromServices] IUserContextAccessor users, CancellationToken ct)
    {
        // Gate returns either a ready response or null. The `is { } flag` pattern matches only a
        // non-null result and returns it unchanged. This runs before the company is resolved or a
        // connection is opened, so a refused caller costs no database work.
        if (Gate(ent) is { } flag) return flag;
        // Every query below filters on this id through the @C parameter. The lookup joins also
        // match on the row's company_id, so names are resolved only from the same company's lookup
        // rows.
        Guid company = await scope.CompanyIdAsync(ct);
        // One connection serves the seeding, the visibility check, the config read and all eight
        // bucket queries. Each call is awaited before the next starts, which a single Npgsql
        // connection requires because it runs one command at a time. `await using` disposes the
        // connection on every return path, including the early returns below.
        await using var conn = await db.OpenConnectionAsync(ct);
        // the activity lookups must exist before the plan-line join below reads them.
        await EnsureSeededAsync(conn, company, ct);

        // ---- visibility: default to the caller's own salesman, and refuse one the caller cannot see.
        var (vis, scopeErr) = await VisAsync(conn, company, users, ct);
        // VisAsync yields both the visibility object and an optional error result. When the error
        // is set, it is returned as the response and the visibility object is not used. From here
        // on, `vis` supplies both the default salesman and the CanSee check.
        if (scopeErr is not null) return scopeErr;
        // An explicit salesmanId always takes precedence over the caller's own. For example, if
        // the caller passes no id and their own employee id is E, then sid becomes E. If the
        // caller passes some other id X, then sid is X and must still pass the CanSee check two
        // lines below.
        var sid = salesmanId ?? vis.MyEmployeeId;
        // This case is reached only when no id was passed and the caller has no employee id of
        // their own. It is answered with 200, not an error. The body is deliberately thin: counts
        // is an empty object and only plannedToday is present, as an empty list. Clients reading
        // the other bucket lists must tolerate their absence here. This check must come before
        // CanSee, because `sid.Value` would throw on null.
        if (sid is null) return Results.Ok(new { salesmanId = (Guid?)null, asOf = Today().ToString("yyyy-MM-dd"), counts = new { }, plannedToday = new List<object>() });
        // The check also applies when sid came from the caller's own employee id, so CanSee
        // decides even the default case. Once it passes, each bucket filters on @S directly.
        // paymentsDue is the exception: it matches COALESCE(d.salesman_id, p.salesman_id), so an
        // invoice with no salesman of its own is attributed to its customer's salesman.
        if (!vis.CanSee(sid.Value)) return ApiErrors.Forbidden("You cannot see that salesman's tasks.");
        // Only the third value of the config tuple is used. It becomes @Stale, which only the
        // awaiting-customer bucket reads, through make_interval(days => @Stale). For example, with
        // touchDays 7, a QUOTED enquiry whose status changed 10 days ago is listed, and one
        // changed 5 days ago is not. The overdue enquiry and action buckets select rows due on or
        // before CURRENT_DATE. Their follow_up_overdue column, however, uses a strict less-than,
        // so an item due today is listed but carries follow_up_overdue = false.
        var (_, _, touchDays) = await ConfigAsync(conn, company, ct);
        var sp = new
        {
            C = company,
            S = sid,
            Stale = touchDays
        };  // enquiry / quotation "stale" threshold (config: touch days).

        // ---- vis 2: planned today. The day's call list — a visit may still be logged against it.
        var plannedToday = await RowsAsync(conn,
            "SELECT l.id, l.plan_id, l.salesman_id, e.name AS salesman_name, l.plan_date::text AS plan_date, l.party_id, l.prospect_id,\r\n" +
            "       COALESCE(p.name, pr.name) AS customer_name, COALESCE(p.code, pr.code) AS customer_code,\r\n" +
            "       CASE WHEN l.party_id IS NOT NULL THEN 'Customer' ELSE 'Prospect' END AS customer_kind, l.contact_person, l.area, l.location,\r\n" +
            "       l.intended_time::text AS intended_time, l.purpose_code, COALESCE(pu.name, l.purpose_code) AS purpose_name, l.planned_follow_up,\r\n" +
            "       l.enquiry_id, q.enquiry_no, l.origin, l.status, l.reason_code, COALESCE(mr.name, l.reason_code) AS reason_name, l.reason_note,\r\n" +
            "       l.rescheduled_from_id, l.rescheduled_to_id,\r\n" +
            "       (SELECT v.id FROM sa_visit v WHERE v.plan_line_id = l.id AND NOT v.is_deleted ORDER BY v.check_in_at NULLS LAST LIMIT 1) AS visit_id,\r\n" +
            "       (l.status = 'PLANNED' AND l.plan_date < CURRENT_DATE) AS overdue\r\n" +
            "FROM sa_plan_line l\r\n" +
            "JOIN employee e ON e.id = l.salesman_id LEFT JOIN party p ON p.id = l.party_id LEFT JOIN sa_prospect pr ON pr.id = l.prospect_id\r\n" +
            "LEFT JOIN sa_enquiry q ON q.id = l.enquiry_id\r\n" +
            "LEFT JOIN sa_lookup pu ON pu.company_id = l.company_id AND pu.kind = 'PURPOSE' AND upper(pu.code) = upper(l.purpose_code) AND NOT pu.is_deleted\r\n" +
            "LEFT JOIN sa_lookup mr ON mr.company_id = l.company_id AND mr.kind = 'MISS_REASON' AND upper(mr.code) = upper(l.reason_code) AND NOT mr.is_deleted\nWHERE l.company_id = @C AND l.salesman_id = @S AND NOT l.is_deleted AND l.plan_date = CURRENT_DATE AND l.status = 'PLANNED' ORDER BY l.intended_time NULLS LAST, customer_name", sp, ct);

        // ---- vis 3: overdue visits. A visit that is still only planned once its date has passed — owned, named action.
        var overdueVisits = await RowsAsync(conn,
            "SELECT l.id, l.plan_id, l.salesman_id, e.name AS salesman_name, l.plan_date::text AS plan_date, l.party_id, l.prospect_id,\r\n" +
            "       COALESCE(p.name, pr.name) AS customer_name, COALESCE(p.code, pr.code) AS customer_code,\r\n" +
            "       CASE WHEN l.party_id IS NOT NULL THEN 'Customer' ELSE 'Prospect' END AS customer_kind, l.contact_person, l.area, l.location,\r\n" +
            "       l.intended_time::text AS intended_time, l.purpose_code, COALESCE(pu.name, l.purpose_code) AS purpose_name, l.planned_follow_up,\r\n" +
            "       l.enquiry_id, q.enquiry_no, l.origin, l.status, l.reason_code, COALESCE(mr.name, l.reason_code) AS reason_name, l.reason_note,\r\n" +
            "       l.rescheduled_from_id, l.rescheduled_to_id,\r\n" +
            "       (SELECT v.id FROM sa_visit v WHERE v.plan_line_id = l.id AND NOT v.is_deleted ORDER BY v.check_in_at NULLS LAST LIMIT 1) AS visit_id,\r\n" +
            "       (l.status = 'PLANNED' AND l.plan_date < CURRENT_DATE) AS overdue\r\n" +
            "FROM sa_plan_line l\r\n" +
            "JOIN employee e ON e.id = l.salesman_id LEFT JOIN party p ON p.id = l.party_id LEFT JOIN sa_prospect pr ON pr.id = l.prospect_id\r\n" +
            "LEFT JOIN sa_enquiry q ON q.id = l.enquiry_id\r\n" +
            "LEFT JOIN sa_lookup pu ON pu.company_id = l.company_id AND pu.kind = 'PURPOSE' AND upper(pu.code) = upper(l.purpose_code) AND NOT pu.is_deleted\r\n" +
            "LEFT JOIN sa_lookup mr ON mr.company_id = l.company_id AND mr.kind = 'MISS_REASON' AND upper(mr.code) = upper(l.reason_code) AND NOT mr.is_deleted\nWHERE l.company_id = @C AND l.salesman_id = @S AND NOT l.is_deleted AND l.plan_date < CURRENT_DATE AND l.status = 'PLANNED' ORDER BY l.plan_date DESC LIMIT 100", sp, ct);

        // ---- vis 4: overdue enquiry follow-ups. Open enquiries whose next follow-up date has arrived.
        var overdueEnquiryFollowUps = await RowsAsync(conn,
            "SELECT q.id, q.enquiry_no, q.receipt_date::text AS receipt_date, q.party_id, q.prospect_id,\r\n" +
            "       COALESCE(p.name, pr.name) AS customer_name, COALESCE(p.code, pr.code) AS customer_code,\r\n" +
            "       CASE WHEN q.party_id IS NOT NULL THEN 'Customer' ELSE 'Prospect' END AS customer_kind, q.contact_person,\r\n" +
            "       q.source_code, COALESCE(src.name, q.source_code) AS source_name, q.description, q.qty, q.unit, q.delivery_location,\r\n" +
            "       q.expected_date::text AS expected_date, q.salesman_id, e.code AS salesman_code, e.name AS salesman_name, q.priority,\r\n" +
            "       q.status, COALESCE(st.name, q.status) AS status_name, q.status_changed_at, q.lost_reason_code, lr.name AS lost_reason_name, q.lost_note,\r\n" +
            "       q.commercial_notes, q.next_follow_up_date::text AS next_follow_up_date, q.follow_up_count, q.last_follow_up_at,\r\n" +
            "       q.first_quoted_at, q.closed_at, q.quotation_doc_id, qd.doc_no AS quotation_no, q.order_doc_id, od.doc_no AS order_no,\r\n" +
            "       (CASE WHEN q.status IN ('WON','LOST','CLOSED') THEN COALESCE(q.closed_at::date, q.status_changed_at::date) ELSE CURRENT_DATE END - q.receipt_date) AS age_days,\r\n" +
            "       (q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION')) AS is_open,\r\n" +
            "       (q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION') AND q.next_follow_up_date < CURRENT_DATE) AS follow_up_overdue,\r\n" +
            "       (SELECT COUNT(*) FROM sa_attachment a WHERE a.owner_kind = 'ENQUIRY' AND a.owner_id = q.id AND NOT a.is_deleted) AS attachment_count\r\n" +
            "FROM sa_enquiry q\r\n" +
            "LEFT JOIN party p ON p.id = q.party_id LEFT JOIN sa_prospect pr ON pr.id = q.prospect_id JOIN employee e ON e.id = q.salesman_id\r\n" +
            "LEFT JOIN sa_lookup src ON src.company_id = q.company_id AND src.kind = 'SOURCE' AND upper(src.code) = upper(q.source_code) AND NOT src.is_deleted\r\n" +
            "LEFT JOIN sa_lookup st ON st.company_id = q.company_id AND st.kind = 'STATUS' AND upper(st.code) = q.status AND NOT st.is_deleted\r\n" +
            "LEFT JOIN sa_lookup lr ON lr.company_id = q.company_id AND lr.kind = 'LOST_REASON' AND upper(lr.code) = upper(q.lost_reason_code) AND NOT lr.is_deleted\r\n" +
            "LEFT JOIN doc qd ON qd.id = q.quotation_doc_id LEFT JOIN doc od ON od.id = q.order_doc_id\r\n" +
            "WHERE q.company_id = @C AND q.salesman_id = @S AND NOT q.is_deleted AND q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION')\r\n" +
            "  AND q.next_follow_up_date <= CURRENT_DATE ORDER BY q.next_follow_up_date LIMIT 100", sp, ct);

        // ---- vis 5: overdue visit actions — next agreed actions whose due date has arrived and are not done.
        var overdueActions = await RowsAsync(conn,
            "SELECT v.id, v.client_uuid, v.salesman_id, e.code AS salesman_code, e.name AS salesman_name, v.plan_line_id, v.visit_date::text AS visit_date,\r\n" +
            "       v.party_id, v.prospect_id, COALESCE(p.name, pr.name) AS customer_name, COALESCE(p.code, pr.code) AS customer_code,\r\n" +
            "       CASE WHEN v.party_id IS NOT NULL THEN 'Customer' ELSE 'Prospect' END AS customer_kind,\r\n" +
            "       v.activity_type, COALESCE(at.name, v.activity_type) AS activity_name, v.purpose_code, COALESCE(pu.name, v.purpose_code) AS purpose_name,\r\n" +
            "       v.persons_met, v.check_in_at, v.check_out_at, v.check_in_lat, v.check_in_lng, v.check_in_accuracy, v.check_out_lat, v.check_out_lng,\r\n" +
            "       v.discussion, v.outcome, v.next_action, v.next_action_due::text AS next_action_due, v.next_action_done, v.status,\r\n" +
            "       v.enquiry_id, q.enquiry_no, v.quotation_doc_id, qd.doc_no AS quotation_no, v.order_doc_id, od.doc_no AS order_no, v.collection_doc_id, cd.doc_no AS collection_no,\r\n" +
            "       v.source, (v.plan_line_id IS NULL) AS unplanned,\r\n" +
            "       (v.next_action_due IS NOT NULL AND NOT v.next_action_done AND v.next_action_due < CURRENT_DATE) AS follow_up_overdue\r\n" +
            "FROM sa_visit v\r\n" +
            "JOIN employee e ON e.id = v.salesman_id LEFT JOIN party p ON p.id = v.party_id LEFT JOIN sa_prospect pr ON pr.id = v.prospect_id\r\n" +
            "LEFT JOIN sa_enquiry q ON q.id = v.enquiry_id LEFT JOIN doc qd ON qd.id = v.quotation_doc_id LEFT JOIN doc od ON od.id = v.order_doc_id LEFT JOIN doc cd ON cd.id = v.collection_doc_id\r\n" +
            "LEFT JOIN sa_lookup at ON at.company_id = v.company_id AND at.kind = 'ACTIVITY_TYPE' AND upper(at.code) = upper(v.activity_type) AND NOT at.is_deleted\r\n" +
            "LEFT JOIN sa_lookup pu ON pu.company_id = v.company_id AND pu.kind = 'PURPOSE' AND upper(pu.code) = upper(v.purpose_code) AND NOT pu.is_deleted\r\n" +
            "WHERE v.company_id = @C AND v.salesman_id = @S AND NOT v.is_deleted AND v.next_action_due IS NOT NULL AND NOT v.next_action_done AND v.next_action_due <= CURRENT_DATE\r\n" +
            "ORDER BY v.next_action_due LIMIT 100", sp, ct);

        // ---- vis 6: enquiries pending follow-up. NEW / UNDER_REVIEW — received but not yet actioned.
        var pendingEnquiries = await RowsAsync(conn,
            "SELECT q.id, q.enquiry_no, q.receipt_date::text AS receipt_date, q.party_id, q.prospect_id,\r\n" +
            "       COALESCE(p.name, pr.name) AS customer_name, COALESCE(p.code, pr.code) AS customer_code,\r\n" +
            "       CASE WHEN q.party_id IS NOT NULL THEN 'Customer' ELSE 'Prospect' END AS customer_kind, q.contact_person,\r\n" +
            "       q.source_code, COALESCE(src.name, q.source_code) AS source_name, q.description, q.qty, q.unit, q.delivery_location,\r\n" +
            "       q.expected_date::text AS expected_date, q.salesman_id, e.code AS salesman_code, e.name AS salesman_name, q.priority,\r\n" +
            "       q.status, COALESCE(st.name, q.status) AS status_name, q.status_changed_at, q.lost_reason_code, lr.name AS lost_reason_name, q.lost_note,\r\n" +
            "       q.commercial_notes, q.next_follow_up_date::text AS next_follow_up_date, q.follow_up_count, q.last_follow_up_at,\r\n" +
            "       q.first_quoted_at, q.closed_at, q.quotation_doc_id, qd.doc_no AS quotation_no, q.order_doc_id, od.doc_no AS order_no,\r\n" +
            "       (CASE WHEN q.status IN ('WON','LOST','CLOSED') THEN COALESCE(q.closed_at::date, q.status_changed_at::date) ELSE CURRENT_DATE END - q.receipt_date) AS age_days,\r\n" +
            "       (q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION')) AS is_open,\r\n" +
            "       (q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION') AND q.next_follow_up_date < CURRENT_DATE) AS follow_up_overdue,\r\n" +
            "       (SELECT COUNT(*) FROM sa_attachment a WHERE a.owner_kind = 'ENQUIRY' AND a.owner_id = q.id AND NOT a.is_deleted) AS attachment_count\r\n" +
            "FROM sa_enquiry q\r\n" +
            "LEFT JOIN party p ON p.id = q.party_id LEFT JOIN sa_prospect pr ON pr.id = q.prospect_id JOIN employee e ON e.id = q.salesman_id\r\n" +
            "LEFT JOIN sa_lookup src ON src.company_id = q.company_id AND src.kind = 'SOURCE' AND upper(src.code) = upper(q.source_code) AND NOT src.is_deleted\r\n" +
            "LEFT JOIN sa_lookup st ON st.company_id = q.company_id AND st.kind = 'STATUS' AND upper(st.code) = q.status AND NOT st.is_deleted\r\n" +
            "LEFT JOIN sa_lookup lr ON lr.company_id = q.company_id AND lr.kind = 'LOST_REASON' AND upper(lr.code) = upper(q.lost_reason_code) AND NOT lr.is_deleted\r\n" +
            "LEFT JOIN doc qd ON qd.id = q.quotation_doc_id LEFT JOIN doc od ON od.id = q.order_doc_id\nWHERE q.company_id = @C AND q.salesman_id = @S AND NOT q.is_deleted AND q.status IN ('NEW','UNDER_REVIEW') ORDER BY q.receipt_date LIMIT 100", sp, ct);

        // ---- vis 7: quotations waiting for office. Quotation requested, so pricing / availability is owed.
        var pendingQuotations = await RowsAsync(conn,
            "SELECT q.id, q.enquiry_no, q.receipt_date::text AS receipt_date, q.party_id, q.prospect_id,\r\n" +
            "       COALESCE(p.name, pr.name) AS customer_name, COALESCE(p.code, pr.code) AS customer_code,\r\n" +
            "       CASE WHEN q.party_id IS NOT NULL THEN 'Customer' ELSE 'Prospect' END AS customer_kind, q.contact_person,\r\n" +
            "       q.source_code, COALESCE(src.name, q.source_code) AS source_name, q.description, q.qty, q.unit, q.delivery_location,\r\n" +
            "       q.expected_date::text AS expected_date, q.salesman_id, e.code AS salesman_code, e.name AS salesman_name, q.priority,\r\n" +
            "       q.status, COALESCE(st.name, q.status) AS status_name, q.status_changed_at, q.lost_reason_code, lr.name AS lost_reason_name, q.lost_note,\r\n" +
            "       q.commercial_notes, q.next_follow_up_date::text AS next_follow_up_date, q.follow_up_count, q.last_follow_up_at,\r\n" +
            "       q.first_quoted_at, q.closed_at, q.quotation_doc_id, qd.doc_no AS quotation_no, q.order_doc_id, od.doc_no AS order_no,\r\n" +
            "       (CASE WHEN q.status IN ('WON','LOST','CLOSED') THEN COALESCE(q.closed_at::date, q.status_changed_at::date) ELSE CURRENT_DATE END - q.receipt_date) AS age_days,\r\n" +
            "       (q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION')) AS is_open,\r\n" +
            "       (q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION') AND q.next_follow_up_date < CURRENT_DATE) AS follow_up_overdue,\r\n" +
            "       (SELECT COUNT(*) FROM sa_attachment a WHERE a.owner_kind = 'ENQUIRY' AND a.owner_id = q.id AND NOT a.is_deleted) AS attachment_count\r\n" +
            "FROM sa_enquiry q\r\n" +
            "LEFT JOIN party p ON p.id = q.party_id LEFT JOIN sa_prospect pr ON pr.id = q.prospect_id JOIN employee e ON e.id = q.salesman_id\r\n" +
            "LEFT JOIN sa_lookup src ON src.company_id = q.company_id AND src.kind = 'SOURCE' AND upper(src.code) = upper(q.source_code) AND NOT src.is_deleted\r\n" +
            "LEFT JOIN sa_lookup st ON st.company_id = q.company_id AND st.kind = 'STATUS' AND upper(st.code) = q.status AND NOT st.is_deleted\r\n" +
            "LEFT JOIN sa_lookup lr ON lr.company_id = q.company_id AND lr.kind = 'LOST_REASON' AND upper(lr.code) = upper(q.lost_reason_code) AND NOT lr.is_deleted\r\n" +
            "LEFT JOIN doc qd ON qd.id = q.quotation_doc_id LEFT JOIN doc od ON od.id = q.order_doc_id\nWHERE q.company_id = @C AND q.salesman_id = @S AND NOT q.is_deleted AND q.status = 'QUOTATION_REQUESTED' ORDER BY q.status_changed_at LIMIT 100", sp, ct);

        // ---- vis 8: quotations awaiting customer. Quoted or negotiating, but gone quiet past the configured window.
        var awaitingCustomer = await RowsAsync(conn,
            "SELECT q.id, q.enquiry_no, q.receipt_date::text AS receipt_date, q.party_id, q.prospect_id,\r\n" +
            "       COALESCE(p.name, pr.name) AS customer_name, COALESCE(p.code, pr.code) AS customer_code,\r\n" +
            "       CASE WHEN q.party_id IS NOT NULL THEN 'Customer' ELSE 'Prospect' END AS customer_kind, q.contact_person,\r\n" +
            "       q.source_code, COALESCE(src.name, q.source_code) AS source_name, q.description, q.qty, q.unit, q.delivery_location,\r\n" +
            "       q.expected_date::text AS expected_date, q.salesman_id, e.code AS salesman_code, e.name AS salesman_name, q.priority,\r\n" +
            "       q.status, COALESCE(st.name, q.status) AS status_name, q.status_changed_at, q.lost_reason_code, lr.name AS lost_reason_name, q.lost_note,\r\n" +
            "       q.commercial_notes, q.next_follow_up_date::text AS next_follow_up_date, q.follow_up_count, q.last_follow_up_at,\r\n" +
            "       q.first_quoted_at, q.closed_at, q.quotation_doc_id, qd.doc_no AS quotation_no, q.order_doc_id, od.doc_no AS order_no,\r\n" +
            "       (CASE WHEN q.status IN ('WON','LOST','CLOSED') THEN COALESCE(q.closed_at::date, q.status_changed_at::date) ELSE CURRENT_DATE END - q.receipt_date) AS age_days,\r\n" +
            "       (q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION')) AS is_open,\r\n" +
            "       (q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION') AND q.next_follow_up_date < CURRENT_DATE) AS follow_up_overdue,\r\n" +
            "       (SELECT COUNT(*) FROM sa_attachment a WHERE a.owner_kind = 'ENQUIRY' AND a.owner_id = q.id AND NOT a.is_deleted) AS attachment_count\r\n" +
            "FROM sa_enquiry q\r\n" +
            "LEFT JOIN party p ON p.id = q.party_id LEFT JOIN sa_prospect pr ON pr.id = q.prospect_id JOIN employee e ON e.id = q.salesman_id\r\n" +
            "LEFT JOIN sa_lookup src ON src.company_id = q.company_id AND src.kind = 'SOURCE' AND upper(src.code) = upper(q.source_code) AND NOT src.is_deleted\r\n" +
            "LEFT JOIN sa_lookup st ON st.company_id = q.company_id AND st.kind = 'STATUS' AND upper(st.code) = q.status AND NOT st.is_deleted\r\n" +
            "LEFT JOIN sa_lookup lr ON lr.company_id = q.company_id AND lr.kind = 'LOST_REASON' AND upper(lr.code) = upper(q.lost_reason_code) AND NOT lr.is_deleted\r\n" +
            "LEFT JOIN doc qd ON qd.id = q.quotation_doc_id LEFT JOIN doc od ON od.id = q.order_doc_id\r\n" +
            "WHERE q.company_id = @C AND q.salesman_id = @S AND NOT q.is_deleted AND q.status IN ('QUOTED','UNDER_NEGOTIATION') AND q.status_changed_at < now() - make_interval(days => @Stale)\r\n" +
            "ORDER BY q.status_changed_at LIMIT 100", sp, ct);

        // ---- vis 9: payments due. Open receivables on this salesman's sales invoices that are due within a week,
        //      net of the receivable entries posted against each invoice.
        var paymentsDue = await RowsAsync(conn,
            "SELECT d.id AS doc_id, d.doc_no, d.doc_date::text AS doc_date, d.due_date::text AS due_date, p.id AS party_id, p.name AS customer_name, o.outstanding,\r\n" +
            "       GREATEST(CURRENT_DATE - COALESCE(d.due_date, d.doc_date), 0) AS days_overdue\r\n" +
            "FROM doc d JOIN party p ON p.id = d.party_id\r\n" +
            "CROSS JOIN LATERAL (SELECT ROUND(COALESCE((SELECT SUM(og.debit - og.credit) FROM gl_entry og JOIN account oa ON oa.id = og.account_id WHERE og.doc_id = d.id AND oa.account_type = 'Receivable' AND NOT og.is_deleted), 0)\r\n" +
            "                      - COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account ac ON ac.id = g.account_id WHERE g.against_doc_id = d.id AND ac.account_type = 'Receivable' AND NOT g.is_deleted), 0), 2) AS outstanding) o\r\n" +
            "WHERE d.company_id = @C AND d.doc_type = 'SI' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND COALESCE(d.salesman_id, p.salesman_id) = @S\r\n" +
            "  AND o.outstanding > 0.005 AND COALESCE(d.due_date, d.doc_date) <= CURRENT_DATE + 7\r\n" +
            "ORDER BY COALESCE(d.due_date, d.doc_date) LIMIT 100", sp, ct);

        // There are eight lists but seven tiles: overdueFollowUps adds the enquiry follow-ups and
        // the visit actions together, so 3 and 2 show as 5. Each count is the size of a returned
        // list, not a full total. Every query except plannedToday has LIMIT 100, so a tile caps at
        // 100 (200 for the merged one), while plannedToday is uncapped. asOf comes from Today() in
        // the process, while the bucket filters use the database's CURRENT_DATE. In paymentsDue,
        // an invoice debiting 1000 to receivables with 400 credited against it shows outstanding
        // 600. Its days_overdue is today minus the due date (or the doc date when there is no due
        // date), floored at 0.
        return Results.Ok(new
        {
            salesmanId = sid, asOf = Today().ToString("yyyy-MM-dd"),
            counts = new
            {
                plannedToday = plannedToday.Count, overdueVisits = overdueVisits.Count, overdueFollowUps = overdueEnquiryFollowUps.Count + overdueActions.Count,
                pendingEnquiries = pendingEnquiries.Count, pendingQuotations = pendingQuotations.Count, awaitingCustomer = awaitingCustomer.Count, paymentsDue = paymentsDue.Count,
            },
            plannedToday, overdueVisits, overdueEnquiryFollowUps, overdueActions, pendingEnquiries, pendingQuotations, awaitingCustomer, paymentsDue,
        });
    }

    /// <summary>
    /// Map a stable service error code onto the API's uniform error envelope; any other code becomes a conflict.
    /// </summary>
    internal static IResult ToResult(string code, string message) => code switch
    {
        "NOT_FOUND" => ApiErrors.NotFound(message),
        "FORBIDDEN" => ApiErrors.Forbidden(message),
        "VALIDATION" => ApiErrors.Validation(message),
        _ => ApiErrors.Conflict(code, message),
    };
}
