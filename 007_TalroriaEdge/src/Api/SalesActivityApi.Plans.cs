/*
 * Handles file attachments on sales enquiries (base64 upload, download, soft delete) and monthly
 * sales plans (list, detail with actual results, creation with optional line generation). Each
 * public handler first runs Gate(ent), then resolves the company from RequestScope, opens a
 * connection and checks visibility through VisAsync or EnquiryAccessAsync before it reads or
 * writes rows. A plan period is a yyyy-MM string that TryPeriod turns into the month's first and
 * last day. EnsurePlanAsync finds or inserts the month plan, and CreatePlanAsync calls it inside
 * its own transaction so the insert, the target update and any generated lines commit together.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Npgsql;
using NpgsqlTypes;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class SalesActivityApi
{
    public static async Task<IResult> UploadAttachmentAsync(Guid id, SaAttachmentUpload req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } locked) { return locked; }
        // Path.GetFileName drops any directory part, so "docs/q1/report.pdf" is stored as
        // "report.pdf"; a null or whitespace-only filename ends up empty and is rejected.
        var name = Path.GetFileName(req.Filename?.Trim() ?? "");
        if (string.IsNullOrEmpty(name)) { return ApiErrors.Validation("filename is required."); }
        byte[] bytes;
        try
        {
            // A data URL such as "data:application/pdf;base64,AAAA" is cut after its first comma,
            // so only "AAAA" is decoded; plain base64 without the "data:" prefix is decoded as
            // given.
            var base64 = (req.Base64 ?? "").Trim();
            var comma = base64.IndexOf(',');
            if (base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0) { base64 = base64[(comma + 1)..]; }
            bytes = Convert.FromBase64String(base64);
        }
        catch (FormatException) { return ApiErrors.Validation("base64 is not valid."); }
        if (bytes.Length == 0) { return ApiErrors.Validation("The file is empty."); }
        // 10_485_760 is 10 × 1024 × 1024. The check runs on the decoded bytes, so the limit
        // applies to the file size and not to the longer base64 text.
        if (bytes.Length > 10_485_760) { return ApiErrors.Validation("A file cannot exceed 10 MB."); }
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Upload needs write access to the owning enquiry. When access fails, the second element
        // carries the response returned to the caller, and the third element is not used here.
        var (readable, locked2, _) = await EnquiryAccessAsync(conn, companyId, id, write: true, users, ct);
        if (!readable) { return locked2!; }
        // owner_kind is fixed to 'ENQUIRY', which is the only kind the download and delete queries
        // look for. The current user is written as both uploader and last updater.
        const string sql = """
                           INSERT INTO sa_attachment (company_id, owner_kind, owner_id, filename, mime, bytes, uploaded_by, updated_by)
                           VALUES (@C, 'ENQUIRY', @Id, @Name, @Mime, @Bytes, @U, @U) RETURNING id
                           """;
        var newId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(sql,
            new { C = companyId, Id = id, Name = name, Mime = Blank(req.Mime), Bytes = bytes, U = userId }, cancellationToken: ct));
        // The Location header points at the download route for the new id, and size reports the
        // decoded byte count.
        return Results.Created($"/api/v1/sales-activity/attachments/{newId}/file", new { id = newId, filename = name, size = bytes.Length });
    }

    public static async Task<IResult> DownloadAttachmentAsync(Guid attachmentId, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } locked) { return locked; }
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The row is confined to this company, enquiry ownership and undeleted rows before any
        // access check, so a missing or deleted file gives 404 without consulting the enquiry.
        const string sql = """
                           SELECT owner_id, filename, mime, bytes FROM sa_attachment
                           WHERE id = @Id AND company_id = @C AND owner_kind = 'ENQUIRY' AND NOT is_deleted
                           """;
        var row = await conn.QuerySingleOrDefaultAsync<(Guid OwnerId, string Filename, string? Mime, byte[] Bytes)?>(
            new CommandDefinition(sql, new { Id = attachmentId, C = companyId }, cancellationToken: ct));
        if (row is null) { return ApiErrors.NotFound("file not found."); }
        // Read access is checked against the enquiry that owns the file, not against the
        // attachment itself.
        var (readable, locked2, _) = await EnquiryAccessAsync(conn, companyId, row.Value.OwnerId, write: false, users, ct);
        if (!readable) { return locked2!; }
        // A stored null mime falls back to application/octet-stream, and the stored filename
        // becomes the download name.
        return Results.File(row.Value.Bytes, row.Value.Mime ?? "application/octet-stream", row.Value.Filename);
    }

    public static async Task<IResult> DeleteAttachmentAsync(Guid attachmentId, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } locked) { return locked; }
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string find = "SELECT owner_id FROM sa_attachment WHERE id = @Id AND company_id = @C AND owner_kind = 'ENQUIRY' AND NOT is_deleted";
        // ExecuteScalarAsync<Guid?> yields null when no row matches, which becomes the 404 below.
        var ownerId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(find, new { Id = attachmentId, C = companyId }, cancellationToken: ct));
        if (ownerId is null) { return ApiErrors.NotFound("file not found."); }
        // Deleting needs the same write access to the owning enquiry that uploading does.
        var (readable, locked2, _) = await EnquiryAccessAsync(conn, companyId, ownerId.Value, write: true, users, ct);
        if (!readable) { return locked2!; }
        // This is a soft delete. The UPDATE filters by id alone because the lookup above already
        // confined the id to this company and to undeleted enquiry attachments.
        const string sql = "UPDATE sa_attachment SET is_deleted = true, updated_by = @U WHERE id = @Id";
        await conn.ExecuteAsync(new CommandDefinition(sql, new { Id = attachmentId, U = userId }, cancellationToken: ct));
        return Results.Ok(new { id = attachmentId });
    }

    /// <summary>Parse a period (yyyy-MM) into its first and last day.</summary>
    private static bool TryPeriod(string? period, out DateOnly from, out DateOnly to)
    {
        // Both out values must be assigned before the early return, so they start at default.
        to = from = default;
        // Appending "-01" and parsing exactly means "2026-02" becomes 2026-02-01. Inputs like
        // "2026-2" or "2026-02-15" (which becomes "2026-02-15-01") fail.
        if (!DateOnly.TryParseExact((period?.Trim() ?? "") + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out from))
        {
            return false;
        }
        // Adding a month and stepping back a day gives the last day: 2026-02-01 → 2026-03-01 →
        // 2026-02-28, and 2024-02 ends on 2024-02-29.
        to = from.AddMonths(1).AddDays(-1);
        return true;
    }

    public static async Task<IResult> PlansAsync(string? period, Guid? salesmanId, string? status,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } locked) { return locked; }
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // VisAsync decides which salesmen this user may see; a non-null denial ends the request
        // before any plan is read.
        var (vis, denied) = await VisAsync(conn, companyId, users, ct);
        if (denied != null) { return denied; }
        // Each optional filter is skipped when its parameter is null through the "@X IS NULL OR"
        // pattern, and @All bypasses the salesman id list. Line counts ignore deleted lines, and
        // lines_total also leaves out CANCELLED. Results are capped at 500, newest period first.
        const string sql = """
                           SELECT m.id, m.plan_no, m.salesman_id, e.code AS salesman_code, e.name AS salesman_name, m.period, m.period_from::text AS period_from, m.period_to::text AS period_to,
                                  m.status, m.daily_visit_target, m.target_visits, m.target_sales, m.target_collection, m.target_new_customers, m.notes,
                                  m.copied_from_plan_id, m.submitted_at, m.decided_at, m.decision_note, COALESCE(NULLIF(du.full_name, ''), du.username::text) AS decided_by_name,
                                  (SELECT COUNT(*) FROM sa_plan_line l WHERE l.plan_id = m.id AND NOT l.is_deleted AND l.status <> 'CANCELLED') AS lines_total,
                                  (SELECT COUNT(*) FROM sa_plan_line l WHERE l.plan_id = m.id AND NOT l.is_deleted AND l.status = 'DONE') AS lines_done,
                                  (SELECT COUNT(*) FROM sa_plan_line l WHERE l.plan_id = m.id AND NOT l.is_deleted AND l.status = 'MISSED') AS lines_missed,
                                  (SELECT COUNT(*) FROM sa_plan_line l WHERE l.plan_id = m.id AND NOT l.is_deleted AND l.status = 'RESCHEDULED') AS lines_rescheduled
                           FROM sa_month_plan m JOIN employee e ON e.id = m.salesman_id LEFT JOIN app_user du ON du.id = m.decided_by
                           WHERE m.company_id = @C AND NOT m.is_deleted AND (@All OR m.salesman_id = ANY(@Ids)) AND (@P::text IS NULL OR m.period = @P)
                             AND (@S::uuid IS NULL OR m.salesman_id = @S) AND (@St::text IS NULL OR m.status = @St)
                           ORDER BY m.period DESC, e.name LIMIT 500
                           """;
        // Status is upper-cased so "approved" matches a stored "APPROVED". vis.All and vis.Ids
        // become parameters named All and Ids. The period is compared as text and is not validated
        // here.
        var rows = await RowsAsync(conn, sql, new { C = companyId, vis.All, vis.Ids, P = Blank(period), S = salesmanId, St = Blank(status)?.ToUpperInvariant() }, ct);
        return Results.Ok(rows);
    }

    // Actual visits, activities, sales, collections and new customers for a (salesman, month).
    internal static async Task<Dictionary<string, object?>> PlanActualsAsync(NpgsqlConnection conn, Guid companyId, Guid salesmanId, string period, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // All five figures come back as one row of scalar subqueries. visits_done counts completed
        // activities whose type is VISIT in any case, while activities_done counts every completed
        // activity. Sales match on the period text, and the other figures match on the from–to
        // date range. Collections are submitted or amended RV documents attributed to the
        // document's salesman or, when that is null, the party's salesman. The interpolated string
        // splices in the SQL fragment from MoneyMath.BaseDocTotalSql. New customers are dated from
        // the party id's first 12 hex digits, read as 48-bit Unix milliseconds, divided by 1000
        // for seconds and cast to a date.
        var sql = $"""
                   SELECT
                     (SELECT COUNT(*) FROM sa_visit v WHERE v.company_id = @C AND v.salesman_id = @S AND NOT v.is_deleted AND v.status = 'COMPLETED' AND upper(v.activity_type) = 'VISIT' AND v.visit_date BETWEEN @From AND @To) AS visits_done,
                     (SELECT COUNT(*) FROM sa_visit v WHERE v.company_id = @C AND v.salesman_id = @S AND NOT v.is_deleted AND v.status = 'COMPLETED' AND v.visit_date BETWEEN @From AND @To) AS activities_done,
                     (SELECT COALESCE(SUM(f.net_amount), 0) FROM fact_sales_line f WHERE f.company_id = @C AND f.salesman_id = @S AND f.period_month = @Period AND NOT f.is_deleted) AS sales_actual,
                     (SELECT COALESCE(SUM({MoneyMath.BaseDocTotalSql("d", "grand_total")}), 0) FROM doc d LEFT JOIN party p ON p.id = d.party_id
                        WHERE d.company_id = @C AND d.doc_type = 'RV' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND COALESCE(d.salesman_id, p.salesman_id) = @S AND d.doc_date BETWEEN @From AND @To) AS collection_actual,
                     (SELECT COUNT(*) FROM party p WHERE p.company_id = @C AND p.salesman_id = @S AND NOT p.is_deleted AND p.kind IN ('CUSTOMER','BOTH') AND to_timestamp(('x' || substr(replace(p.id::text, '-', ''), 1, 12))::bit(48)::bigint / 1000.0)::date BETWEEN @From AND @To) AS new_customers_actual
                   """;
        return await RowAsync(conn, sql, new { C = companyId, S = salesmanId, From = from, To = to, Period = period }, ct);
    }

    public static async Task<IResult> PlanAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } locked) { return locked; }
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (vis, denied) = await VisAsync(conn, companyId, users, ct);
        if (denied != null) { return denied; }

        const string headSql = """
                               SELECT m.id, m.plan_no, m.salesman_id, e.code AS salesman_code, e.name AS salesman_name, m.period, m.period_from::text AS period_from, m.period_to::text AS period_to,
                                      m.status, m.daily_visit_target, m.target_visits, m.target_sales, m.target_collection, m.target_new_customers, m.notes,
                                      m.copied_from_plan_id, m.submitted_at, m.decided_at, m.decision_note, COALESCE(NULLIF(du.full_name, ''), du.username::text) AS decided_by_name,
                                      (SELECT COUNT(*) FROM sa_plan_line l WHERE l.plan_id = m.id AND NOT l.is_deleted AND l.status <> 'CANCELLED') AS lines_total,
                                      (SELECT COUNT(*) FROM sa_plan_line l WHERE l.plan_id = m.id AND NOT l.is_deleted AND l.status = 'DONE') AS lines_done,
                                      (SELECT COUNT(*) FROM sa_plan_line l WHERE l.plan_id = m.id AND NOT l.is_deleted AND l.status = 'MISSED') AS lines_missed,
                                      (SELECT COUNT(*) FROM sa_plan_line l WHERE l.plan_id = m.id AND NOT l.is_deleted AND l.status = 'RESCHEDULED') AS lines_rescheduled
                               FROM sa_month_plan m JOIN employee e ON e.id = m.salesman_id LEFT JOIN app_user du ON du.id = m.decided_by
                               WHERE m.id = @Id AND m.company_id = @C AND NOT m.is_deleted
                               """;
        // RowAsync keys columns in camel case, which is why salesman_id is read below as
        // "salesmanId".
        var head = await RowAsync(conn, headSql, new { Id = id, C = companyId }, ct);
        // A plan whose salesman the user cannot see gets the same not-found response as a plan
        // that does not exist.
        if (head is null || !vis.CanSee((Guid)head["salesmanId"]!))
        {
            return ApiErrors.NotFound("plan not found.");
        }

        // A line targets either a party or a prospect, and the name, code and kind fall back
        // accordingly. Purpose and miss-reason names come from company lookups matched
        // case-insensitively, and fall back to the raw code. visit_id takes the earliest undeleted
        // visit by check-in, with unchecked-in visits last. overdue compares against the
        // database's current date.
        const string linesSql = """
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
                                WHERE l.plan_id = @Id AND NOT l.is_deleted ORDER BY l.plan_date, l.intended_time NULLS LAST, customer_name
                                """;
        // The lines query filters by plan id alone because the head query has already tied this
        // plan to the company and to a visible salesman.
        var lines = await RowsAsync(conn, linesSql, new { Id = id }, ct);
        // The result of TryPeriod is not checked here. from and to only bound the date-range
        // subqueries in PlanActualsAsync.
        TryPeriod(head["period"] as string, out var from, out var to);
        var actuals = await PlanActualsAsync(conn, companyId, (Guid)head["salesmanId"]!, (string)head["period"]!, from, to, ct);
        // Only the second of the three configuration values is used here.
        var (_, trackOffPlan, _) = await ConfigAsync(conn, companyId, ct);
        // Editing is open to anyone who may act for the plan's salesman, or to any approver.
        // Deciding needs both the approve permission and visibility of that salesman.
        return Results.Ok(new { head, lines, actuals, trackOffPlan, canEdit = vis.CanActFor((Guid)head["salesmanId"]!) || vis.User.Has("salesact.approve"), canDecide = vis.User.Has("salesact.approve") && vis.CanSee((Guid)head["salesmanId"]!) });
    }

    /// <summary>The plan a salesman works on for a date: find the plan covering that month, or create it.</summary>
    internal static async Task<(Guid? Id, IResult? Denied)> EnsurePlanAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid salesmanId, DateOnly forDate, Guid userId, Guid? branchId, CancellationToken ct)
    {
        // The date is reduced to its month, so 2026-03-17 looks up period "2026-03".
        var period = forDate.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        const string find = "SELECT id FROM sa_month_plan WHERE company_id = @C AND salesman_id = @S AND period = @P AND NOT is_deleted";
        var existing = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(find, new { C = companyId, S = salesmanId, P = period }, transaction: tx, cancellationToken: ct));
        // An existing plan is returned unchanged. In this method the Denied element is null on
        // both paths.
        if (existing is { } existingId)
        {
            return (existingId, null);
        }

        // The period was just formatted as yyyy-MM, so parsing it back here succeeds.
        TryPeriod(period, out var from, out var to);
        // With a caller's transaction, the number and insert join it and the caller commits.
        // Without one, this method opens, commits and disposes its own, so the plan number and the
        // plan row are saved together.
        var own = tx ?? await conn.BeginTransactionAsync(ct);
        var number = await NextNoAsync(conn, own, companyId, "PLAN", userId, ct);
        const string insert = """
                              INSERT INTO sa_month_plan (company_id, branch_id, plan_no, salesman_id, period, period_from, period_to, created_by, updated_by)
                              VALUES (@C, @B, @No, @S, @P, @From, @To, @U, @U) RETURNING id
                              """;
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(insert,
            new { C = companyId, B = branchId, No = number, S = salesmanId, P = period, From = from, To = to, U = userId }, transaction: own, cancellationToken: ct));
        if (tx is null)
        {
            await own.CommitAsync(ct);
            await own.DisposeAsync();
        }
        return (id, null);
    }

    public static async Task<IResult> CreatePlanAsync(SaPlanRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } locked) { return locked; }
        // The period is validated before any database work; "2026-12" passes, while "12/2026"
        // returns a validation error.
        if (!TryPeriod(req.Period, out var from, out var to))
        {
            return ApiErrors.Validation("period must be yyyy-MM, for example 2026-12.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // EnsureSeededAsync runs before visibility and actor checks, on the same connection.
        await EnsureSeededAsync(conn, companyId, ct);
        var (vis, denied) = await VisAsync(conn, companyId, users, ct);
        if (denied != null) { return denied; }
        // ActingSalesman picks the salesman the plan is for; on success sid is later used with
        // .Value.
        var (sid, actDenied) = ActingSalesman(vis, req.SalesmanId);
        if (actDenied != null) { return actDenied; }
        if (TargetsInvalid(req) is { } invalid) { return invalid; }

        // The period is trimmed to match what TryPeriod parsed. A duplicate plan returns 409
        // PLAN_EXISTS before any transaction starts.
        const string exists = "SELECT id FROM sa_month_plan WHERE company_id = @C AND salesman_id = @S AND period = @P AND NOT is_deleted";
        var existingId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(exists,
            new { C = companyId, S = sid, P = req.Period.Trim() }, cancellationToken: ct));
        if (existingId != null)
        {
            return Results.Json(new ApiError("PLAN_EXISTS", "This salesman already has a plan for that month.", null, null), statusCode: 409);
        }

        await using var tx = await conn.BeginTransactionAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        // Passing the month's first day makes EnsurePlanAsync derive the same period string.
        // Because a duplicate was rejected above, this normally inserts a new plan inside tx.
        var (id, _) = await EnsurePlanAsync(conn, tx, companyId, sid!.Value, from, userId, branchId, ct);
        const string upd = """
                           UPDATE sa_month_plan SET daily_visit_target = @Dv, target_visits = @Tv, target_sales = @Ts, target_collection = @Tc, target_new_customers = @Tn, notes = @Notes, updated_by = @U WHERE id = @Id
                           """;
        await conn.ExecuteAsync(new CommandDefinition(upd,
            new { Id = id, Dv = req.DailyVisitTarget, Tv = req.TargetVisits, Ts = req.TargetSales, Tc = req.TargetCollection, Tn = req.TargetNewCustomers, Notes = Blank(req.Notes), U = userId }, transaction: tx, cancellationToken: ct));

        var added = 0;
        // The mode is upper-cased, so "previous" and "PREVIOUS" both select copying. Null or
        // "NONE" adds no lines, and added stays 0.
        var mode = Blank(req.GenerateFrom)?.ToUpperInvariant();
        if (mode == "PREVIOUS")
        {
            added = await GenerateFromPreviousAsync(conn, tx, companyId, id!.Value, sid!.Value, from, to, userId, ct);
        }
        else if (mode == "FREQUENCY")
        {
            added = await GenerateFromFrequencyAsync(conn, tx, companyId, id!.Value, sid!.Value, from, to, userId, ct);
        }
        else if (mode != null && mode != "NONE")
        {
            // This return happens after the insert and target update. The await using disposes tx
            // without a commit, so Npgsql rolls those changes back.
            return ApiErrors.Validation("generateFrom must be PREVIOUS, FREQUENCY or NONE.");
        }

        // The audit entry is written only after the commit succeeds, and it sits outside the
        // transaction.
        await tx.CommitAsync(ct);
        await audit.WriteAsync("sales-activity.plan.create", "sales-activity", id,
            new { req.Period, salesmanId = sid, added }, ct);
        return Results.Created($"/api/v1/sales-activity/plans/{id}", new { id, added });
    }
}
