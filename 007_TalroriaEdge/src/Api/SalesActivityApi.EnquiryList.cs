/*
 * Builds and runs a single filtered SQL query over sales enquiries for the caller's company and
 * returns the rows as JSON. Optional query parameters each add a condition that is skipped when
 * the value is null. Rows are limited to salesmen the caller may see, and free text is matched
 * through WordQuery against a list of joined columns.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class SalesActivityApi
{
    // ---------------- the activity list ----------------

    /// <summary>
    /// The rep's follow-up register, most-recent-receipt first, with the customer NAME (prospects
    /// included), the doc refs and a word-query on top.
    /// <para><c>from</c>/<c>to</c> filter the RECEIPT date (yyyy-MM-dd); <c>status</c> a stage code;
    /// <c>salesmanId</c> scopes to one rep; <c>source</c> a source code; <c>priority</c>;
    /// <c>open=true</c> = the pipeline (status in the open stages); <c>overdue=true</c> = open AND
    /// next follow-up before today; <c>partyId</c> one company's enquiries; <c>q</c> the word-query
    /// over enquiry no / names / contact / description / line descriptions / doc nos.</para>
    /// </summary>
    static async Task<IResult> ListAsync(
        IEntitlements ent, RequestScope scope, NpgsqlDataSource db, IUserContextAccessor users,
        string? from, string? to, string? q, string? status, Guid? salesmanId,
        string? source, string? priority, bool? open, bool? overdue, Guid? partyId, int? limit, CancellationToken ct)
    {
        // The entitlement gate runs before any database work, so a denied caller never opens a
        // connection.
        if (Gate(ent) is { } denied) return denied;
        var company = await scope.CompanyIdAsync(ct);
        await using var c = await db.OpenConnectionAsync(ct);
        // Seeding and visibility both use this one open connection, and both finish before the
        // list query is built.
        await EnsureSeededAsync(c, company, ct);
        // The All and Ids values from vis become the @All/@Ids filter below: either every
        // salesman, or only enquiries whose salesman_id is in Ids.
        var (vis, fail) = await VisAsync(c, company, users, ct);
        if (fail is not null) return fail;

        DateOnly? fromDate = null, toDate = null;
        // Dates are parsed only when Blank returns a value, so an empty or missing bound means no
        // limit on that side. A value that fails to parse stops the request with a validation
        // error.
        if (Blank(from) is not null)
        {
            if (!TryDate(from!, out var d1)) return ApiErrors.Validation("from must be yyyy-MM-dd.");
            fromDate = d1;
        }
        if (Blank(to) is not null)
        {
            if (!TryDate(to!, out var d2)) return ApiErrors.Validation("to must be yyyy-MM-dd.");
            toDate = d2;
        }

        // Parameters are named with the prefix "W". Bind puts the query's values into the same
        // parameter bag as the filters below, so the predicate added to the SQL can refer to them.
        var w = WordQuery.Parse(q, "W");
        var p = new DynamicParameters();
        w.Bind(p);
        p.Add("C", company);
        p.Add("All", vis.All);
        p.Add("Ids", vis.Ids);
        // Status and priority are uppercased and compared exactly with the stored column. Source
        // is also compared against upper(q.source_code), so its match ignores case on both sides.
        p.Add("Status", Blank(status)?.ToUpperInvariant());
        p.Add("S", salesmanId);
        p.Add("Src", Blank(source)?.ToUpperInvariant());
        p.Add("Prio", Blank(priority)?.ToUpperInvariant());
        p.Add("From", fromDate);
        p.Add("To", toDate);
        // Open=true keeps the five open stages and false keeps every other status. Overdue=false
        // filters nothing, the same as null.
        p.Add("Open", open);
        p.Add("Over", overdue);
        p.Add("Party", partyId);
        // A missing limit becomes 500; 0 is raised to 1 and 5000 is cut to 2000.
        p.Add("Lim", Math.Clamp(limit ?? 500, 1, 2000));
        // Every expression listed here is searched by the word-query. The last one joins all
        // non-deleted line descriptions of the enquiry into a single string.
        var hay = WordQuery.Haystack(
            "q.enquiry_no", "p.code", "p.name", "pr.code", "pr.name", "q.contact_person", "q.description",
            "q.delivery_location", "e.name", "e.code", "COALESCE(src.name, q.source_code)", "COALESCE(st.name, q.status)", "q.priority",
            "qd.doc_no", "od.doc_no",
            "(SELECT string_agg(l.description, ' ') FROM sa_enquiry_line l WHERE l.enquiry_id = q.id AND NOT l.is_deleted)");
        // For WON, LOST or CLOSED rows, age_days counts up to the closing date, or to the
        // status-change date when closed_at is null. For any other status it counts up to today,
        // so an open enquiry received 10 days ago shows 10. Ties on receipt date are ordered by
        // enquiry number, highest first.
        var rows = await RowsAsync(c,
            @"SELECT q.id, q.enquiry_no, q.receipt_date::text AS receipt_date, q.party_id, q.prospect_id,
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
WHERE q.company_id = @C AND NOT q.is_deleted AND (@All OR q.salesman_id = ANY(@Ids))
  AND (@Status::text IS NULL OR q.status = @Status) AND (@S::uuid IS NULL OR q.salesman_id = @S) AND (@Src::text IS NULL OR upper(q.source_code) = @Src)
  AND (@Prio::text IS NULL OR q.priority = @Prio) AND (@From::date IS NULL OR q.receipt_date >= @From::date) AND (@To::date IS NULL OR q.receipt_date <= @To::date)
  AND (@Open::boolean IS NULL OR (q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION')) = @Open::boolean)
  AND (@Over::boolean IS NULL OR @Over = false OR (q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION') AND q.next_follow_up_date < CURRENT_DATE))
  AND (@Party::uuid IS NULL OR q.party_id = @Party) AND " + w.Predicate(hay) + @"
ORDER BY q.receipt_date DESC, q.enquiry_no DESC LIMIT @Lim", p, ct);
        // An empty match still returns 200 with an empty list.
        return Results.Ok(rows);
    }
}
