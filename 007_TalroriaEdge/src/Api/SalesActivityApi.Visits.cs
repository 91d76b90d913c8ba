using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Reports;
using Talroria.Edge.Security;

// ============================================================================
//  Sales Activity API - visits, the enquiry status rules and the report
//  titles and rows of the sales-activity module, keyed in per company.
// ============================================================================

namespace Talroria.Edge.Api;

/// <summary>Visit recording and the flow reports over them.</summary>
public static partial class SalesActivityApi
{
    /// <summary>One visit, with whether the caller may act for its salesman.</summary>
    public static async Task<IResult> VisitAsync(System.Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        var blocked = Gate(ent);
        if (blocked != null) return blocked;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (v, err) = await VisAsync(conn, companyId, users, ct);
        if (err != null) return err;

        var d = await RowAsync(conn, """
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
            WHERE v.id = @Id AND v.company_id = @C AND NOT v.is_deleted
            """, new { Id = id, C = companyId }, ct);
        // The visibility check runs after the read, so a visit of a salesman the caller may not
        // see answers exactly like a missing one, and its existence is not revealed.
        if (d == null || !v.CanSee((System.Guid)d["salesmanId"]!)) return ApiErrors.NotFound("visit not found.");
        return Results.Ok(new { visit = d, canAct = v.CanActFor((System.Guid)d["salesmanId"]!) });
    }

    /// <summary>Null when the position is usable; otherwise the message naming <paramref name="what"/>.</summary>
    private static string? CheckGps(decimal? lat, decimal? lng, string what)
    {
        // A lone latitude or longitude is rejected rather than stored; both absent is allowed and
        // means no position was given.
        if (lat.HasValue != lng.HasValue) return what + ": give both latitude and longitude.";
        // Bounds are inclusive, so exactly 90 or -180 passes, while 90.0001 latitude or 180.5
        // longitude is reported as outside the map.
        var outside = (lat is decimal la && (la < -90m || la > 90m))
                   || (lng is decimal lo && (lo < -180m || lo > 180m));
        return outside ? what + ": the position is outside the map." : null;
    }

    public static async Task<IResult> CreateVisitAsync(SaVisitRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, IAuditWriter audit, CancellationToken ct)
    {
        var blocked = Gate(ent);
        if (blocked != null) return blocked;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Seeding runs before the visibility lookup and the write, so lookups the visit refers to
        // exist for a company's first visit.
        await EnsureSeededAsync(conn, companyId, ct);
        var (v, err) = await VisAsync(conn, companyId, users, ct);
        if (err != null) return err;

        // Only a create passes the branch; an update passes null here and the visit id instead.
        var o = await ApplyVisitAsync(conn, companyId, await scope.BranchIdAsync(ct), v, userId, req, null, ct);
        if (o.Failed) return ToResult(o.Code, o.Message);
        // The audit entry is written only for a real insert; a replay of the same request returns
        // the earlier id with 200 and writes no second entry.
        if (o.Created)
            await audit.WriteAsync("sales-activity.visit.create", "sales-activity", o.Id, new { source = req.Source ?? "WEB", planLineId = req.PlanLineId }, ct);
        // A replay answers 200 with replayed set rather than 201, so a retrying client can tell
        // its earlier post already landed.
        return o.Created
            ? Results.Created($"/api/v1/sales-activity/visits/{o.Id}", new { id = o.Id })
            : Results.Ok(new { id = o.Id, replayed = true });
    }

    public static async Task<IResult> UpdateVisitAsync(System.Guid id, SaVisitRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        var blocked = Gate(ent);
        if (blocked != null) return blocked;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (v, err) = await VisAsync(conn, companyId, users, ct);
        if (err != null) return err;

        // Edits go through the same checks as a create, including the salesman visibility held in
        // v.
        var o = await ApplyVisitAsync(conn, companyId, null, v, userId, req, id, ct);
        return o.Failed ? ToResult(o.Code, o.Message) : Results.Ok(new { id });
    }

    /// <summary>The enquiry statuses that still count as open - the columns on the Enquiries page, and the ageing report's working set.</summary>
    internal static readonly string[] OpenStatuses = ["NEW", "UNDER_REVIEW", "QUOTATION_REQUESTED", "QUOTED", "UNDER_NEGOTIATION"];
    /// <summary>
    /// Keys and values compare ordinally, so statuses and priorities must arrive in exact upper
    /// case; "won" matches no entry.
    /// </summary>
    private static readonly string[] Priorities = ["LOW", "NORMAL", "HIGH", "URGENT"];

    /// <summary>The statuses each one may move to. A won enquiry can only be closed; a lost or closed one can only go back under review.</summary>
    internal static readonly Dictionary<string, string[]> Transitions = new(StringComparer.Ordinal)
    {
        ["NEW"] = ["UNDER_REVIEW", "QUOTATION_REQUESTED", "LOST", "CLOSED"],
        ["UNDER_REVIEW"] = ["NEW", "QUOTATION_REQUESTED", "LOST", "CLOSED"],
        ["QUOTATION_REQUESTED"] = ["UNDER_REVIEW", "LOST", "CLOSED"],
        ["QUOTED"] = ["UNDER_NEGOTIATION", "QUOTATION_REQUESTED", "LOST", "CLOSED"],
        ["UNDER_NEGOTIATION"] = ["QUOTATION_REQUESTED", "LOST", "CLOSED"],
        ["WON"] = ["CLOSED"],
        ["LOST"] = ["UNDER_REVIEW"],
        ["CLOSED"] = ["UNDER_REVIEW"],
    };

    /// <summary>The title of each report.</summary>
    private static readonly Dictionary<string, string> ReportTitles = new(StringComparer.Ordinal)
    {
        ["planned-vs-actual"] = "Planned versus actual visits",
        ["missed"] = "Missed and rescheduled visits",
        ["enquiry-pipeline"] = "Enquiry pipeline",
        ["enquiry-ageing"] = "Open enquiries and ageing",
        ["followups"] = "Follow-ups due and overdue",
        ["quotation-turnaround"] = "Quotation turnaround",
        ["conversion"] = "Conversion: enquiry to quotation to order",
        ["lost-reasons"] = "Why enquiries were lost",
        ["targets"] = "Monthly targets versus actuals",
        ["activity-map"] = "Salesman activity map",
    };

    /// <summary>A database value as a decimal; null reads as zero.</summary>
    internal static decimal Sum(object? o) => o is null ? 0m : Convert.ToDecimal(o, CultureInfo.InvariantCulture);

    /// <summary>One result row from a dictionary, in the column order given after the label.</summary>
    internal static AnRow Row(Dictionary<string, object?> r, string keyCol, string labelCol, params string[] vals)
        => An.Row(Convert.ToString(r[keyCol], CultureInfo.InvariantCulture) ?? "", Convert.ToString(r[labelCol], CultureInfo.InvariantCulture) ?? "",
              vals.Select(x => Sum(r[x])).ToArray());

    /// <summary>Whose data a sales-activity request may reach. <paramref name="All"/> means no row filter at all; otherwise <paramref name="Ids"/> is the only salesmen the caller may see. <paramref name="MyEmployeeId"/> is set when the caller is themselves a salesman, so their own actions stay open.</summary>
    internal sealed record Vis(TalroriaUser User, System.Guid UserId, System.Guid? MyEmployeeId, bool All, System.Guid[] Ids)
    {
        /// <summary>May the caller read this salesman's data?</summary>
        public bool CanSee(System.Guid salesmanId) => All || Ids.Contains(salesmanId);
        /// <summary>May the caller post this salesman's visits? Their own always; another salesman's only with salesact.assign, and then only if they could see them anyway.</summary>
        public bool CanActFor(System.Guid salesmanId) => MyEmployeeId == salesmanId || (User.Has("salesact.assign") && CanSee(salesmanId));
    }

    /// <summary>One report column: the row key, its column header, its kind and an optional drill target.</summary>
    private sealed record RCol(string Key, string Header, string Kind = "text", string? Drill = null);

    /// <summary>The report controls a handler gathered - the company, the visible salesmen, the date window, and the optional filters.</summary>
    private sealed partial record RepArgs(System.Guid C, bool All, System.Guid[] Ids, System.DateOnly From, System.DateOnly To, System.Guid? S, System.Guid? Party, string? Status, string? Group, string? Period);
}
