/*
 * Lists one company's sales visits for the Sales Activity screen as a JSON array. The handler
 * checks the entitlement gate and then resolves the company. It opens a connection and works out
 * which salesmen the caller can see. Optional filters and free-text words become Dapper parameters
 * for a single SQL query. That query joins visits to salesman, customer or prospect, enquiry,
 * linked documents and lookup names, and returns the newest visits first, capped by a clamped
 * limit.
 */
using System.Text.Json;
using System.Data.Common;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Sales-activity API (Supply Chain → Sales Activity): the salesman's daily visits, company-scoped via
/// <see cref="RequestScope"/> and limited to the salesmen the caller may see.
/// </summary>
public static partial class SalesActivityApi
{
    private static async Task<IResult> ListVisitsAsync(IEntitlements ent, RequestScope scope, CancellationToken ct, NpgsqlDataSource db, IUserContextAccessor users,
        string? from, string? to, string? q, Guid? salesmanId, string? type, string? status, Guid? partyId, Guid? enquiryId,
        bool? followUpOverdue, bool? unplanned, int? limit)
    {
        // A non-null result from Gate ends the request before any company lookup or database work.
        var denied = Gate(ent);
        if (denied != null) return denied;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await EnsureSeededAsync(conn, companyId, ct);

        // The visibility result feeds the query's @All and @Ids parameters, and an error from it
        // is returned unchanged.
        var (vis, err) = await VisAsync(conn, companyId, users, ct);
        if (err != null) return err;

        DateOnly? fromDate = null, toDate = null;
        // An absent date leaves its bound null, so the SQL skips that bound. A supplied date that
        // fails TryDate returns a validation error, and no query runs.
        if (Blank(from) != null)
        {
            if (!TryDate(from, out var f)) return ApiErrors.Validation("from must be yyyy-MM-dd.");
            fromDate = f;
        }
        if (Blank(to) != null)
        {
            if (!TryDate(to, out var t)) return ApiErrors.Validation("to must be yyyy-MM-dd.");
            toDate = t;
        }

        // The words get parameter names prefixed with W and are bound into p. Bind must run before
        // the query because Predicate later adds SQL that refers to those parameters.
        var words = WordQuery.Parse(q, "W");
        var p = new DynamicParameters();
        words.Bind(p);
        p.Add("C", companyId);
        p.Add("All", vis.All);
        p.Add("Ids", vis.Ids);
        p.Add("From", fromDate);
        p.Add("To", toDate);
        p.Add("S", salesmanId);
        // Type is upper-cased here and compared with upper(v.activity_type), so it matches in any
        // case. Status is upper-cased but compared with v.status as stored.
        p.Add("Type", Blank(type)?.ToUpperInvariant());
        p.Add("Status", Blank(status)?.ToUpperInvariant());
        p.Add("Party", partyId);
        p.Add("Enq", enquiryId);
        // Only true narrows the list to overdue follow-ups, and false or null leave it unfiltered.
        // For Unplanned, null means no filter, true keeps visits with no plan line, and false
        // keeps planned ones.
        p.Add("Over", followUpOverdue);
        p.Add("Unplanned", unplanned);
        // A missing limit becomes 500, zero becomes 1, and 5000 becomes 2000.
        p.Add("Lim", Math.Clamp(limit ?? 500, 1, 2000));

        // The search covers lookup names with their raw-code fallback, so a word matches what the
        // list shows.
        var hay = WordQuery.Haystack(new[]
        {
            "p.code", "p.name", "pr.code", "pr.name", "e.name", "v.persons_met", "v.discussion", "v.outcome", "v.next_action",
            "COALESCE(at.name, v.activity_type)", "COALESCE(pu.name, v.purpose_code)", "q.enquiry_no"
        });

        // Each optional parameter is cast so that a null value disables its condition.
        // Soft-deleted visits are excluded. Customer name and code come from the party, or from
        // the prospect when there is no party.
        var rows = await RowsAsync(conn, @"SELECT v.id, v.client_uuid, v.salesman_id, e.code AS salesman_code, e.name AS salesman_name, v.plan_line_id, v.visit_date::text AS visit_date,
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
WHERE v.company_id = @C AND NOT v.is_deleted AND (@All OR v.salesman_id = ANY(@Ids)) AND (@From::date IS NULL OR v.visit_date >= @From::date) AND (@To::date IS NULL OR v.visit_date <= @To::date)
  AND (@S::uuid IS NULL OR v.salesman_id = @S) AND (@Type::text IS NULL OR upper(v.activity_type) = @Type) AND (@Status::text IS NULL OR v.status = @Status)
  AND (@Party::uuid IS NULL OR v.party_id = @Party) AND (@Enq::uuid IS NULL OR v.enquiry_id = @Enq)
  AND (@Over::boolean IS NOT TRUE OR (v.next_action_due IS NOT NULL AND NOT v.next_action_done AND v.next_action_due < CURRENT_DATE))
  AND (@Unplanned::boolean IS NULL OR (v.plan_line_id IS NULL) = @Unplanned::boolean) AND " + words.Predicate(hay) + @"
ORDER BY v.visit_date DESC, v.check_in_at DESC NULLS LAST LIMIT @Lim", p, ct, null);

        return Results.Ok(rows);
    }
}
