/*
 * Serves the service-contract list and single-contract views and checks that the foreign keys of a
 * contract request belong to the caller's company. Both read endpoints pass the entitlement gate,
 * scope every query to the caller's company, then enrich the contract rows with visit, billing and
 * fee figures from separate queries. Money fields are removed when the user may not see them.
 * OwnedAsync and CheckReferencesAsync give callers a first-failure validation check of referenced
 * quotation, order, salesman, crew and payment-term ids.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    /// <summary>
    /// Lists up to 500 contracts, newest start date first, filtered by the optional arguments. A
    /// null or blank filter switches off its clause through the "IS NULL OR" pattern in the SQL.
    /// </summary>
    public static async Task<IResult> ContractsAsync(string? status, Guid? partyId, string? q, int? endingInDays,
        bool? needsRenewal, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, IUserContextAccessor? users = null,
        bool? noBranch = null)
    {
        if (Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        var br = await ReadBranchesAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Status is upper-cased before it is compared, so "active" matches ACTIVE. q is wrapped
        // for a case-insensitive substring match: "acme" becomes "%acme%". endingInDays = 30 keeps
        // ACTIVE contracts ending today through today + 30, both ends inclusive. needsRenewal
        // keeps ACTIVE, not-yet-renewed contracts whose end date falls on or before today plus
        // each contract's own renewal_notice_days, which includes ones already past their end.
        // days_left turns negative once the end date has passed.
        var rows = await RowsAsync(conn,
            "SELECT c.id, c.contract_no, c.party_id, p.code AS party_code, p.name AS party_name, p.phone AS party_phone, c.title, c.status, c.term_kind,\r\n"
            + "       c.start_date::text AS start_date, c.end_date::text AS end_date,\r\n"
            + "       c.billing_frequency, c.billing_timing, c.billing_day, c.billing_basis, c.prorate, c.invoice_mode, c.period_anchor,\r\n"
            + "       c.payment_term_id, pt.name AS payment_term_name, pt.days AS payment_term_days,\r\n"
            + "       c.auto_renew, c.renewal_notice_days, c.renewal_uplift_pct, c.renewed_from_id, rf.contract_no AS renewed_from_no, c.renewed_to_id, rt.contract_no AS renewed_to_no,\r\n"
            + "       c.quotation_doc_id, qd.doc_no AS quotation_no, c.order_doc_id, od.doc_no AS order_no,\r\n"
            + "       c.salesman_id, sm.name AS salesman_name, c.team_id, t.name AS team_name, c.job_center_id, jc.code AS job_center_code,\r\n"
            + "       c.notes, c.cancel_reason_code, c.cancel_note, c.cancelled_at, c.activated_at, c.updated_at,\r\n"
            + "       c.branch_id, (SELECT b.code FROM branch b WHERE b.id = c.branch_id) AS branch_code, (SELECT b.name FROM branch b WHERE b.id = c.branch_id) AS branch_name,\r\n"
            + "       (c.status = 'ACTIVE' AND c.end_date < @Today::date) AS is_past_end,\r\n"
            + "       (c.end_date - @Today::date) AS days_left\r\n"
            + "FROM sc_contract c\r\nJOIN party p ON p.id = c.party_id\r\nLEFT JOIN payment_term pt ON pt.id = c.payment_term_id\r\nLEFT JOIN sc_contract rf ON rf.id = c.renewed_from_id\r\nLEFT JOIN sc_contract rt ON rt.id = c.renewed_to_id\r\n"
            + "LEFT JOIN doc qd ON qd.id = c.quotation_doc_id\r\nLEFT JOIN doc od ON od.id = c.order_doc_id\r\nLEFT JOIN employee sm ON sm.id = c.salesman_id\r\nLEFT JOIN sc_team t ON t.id = c.team_id\r\nLEFT JOIN job_center jc ON jc.id = c.job_center_id\r\n"
            + "WHERE c.company_id = @C AND NOT c.is_deleted\r\n  AND (@Status::text IS NULL OR c.status = @Status)\r\n  AND (@P::uuid IS NULL OR c.party_id = @P)\r\n"
            + "  AND (@Q::text IS NULL OR c.contract_no ILIKE @Q OR p.name ILIKE @Q OR p.code ILIKE @Q OR c.title ILIKE @Q)\r\n"
            + "  AND (@Ending::int IS NULL OR (c.status = 'ACTIVE' AND c.end_date BETWEEN @Today::date AND @Today::date + @Ending))\r\n"
            + "  AND (NOT @Renew OR (c.status = 'ACTIVE' AND c.renewed_to_id IS NULL AND c.end_date <= @Today::date + c.renewal_notice_days))\r\n"
            + "  AND (NOT @NoBranch OR c.branch_id IS NULL)"
            + BranchIn(br, "c.branch_id")
            + "\r\nORDER BY c.start_date DESC, c.contract_no DESC LIMIT 500",
            new { C = companyId, Status = Blank(status)?.ToUpperInvariant(), P = partyId, Q = Blank(q) is { } s2 ? "%" + s2 + "%" : null,
                Ending = endingInDays, Renew = needsRenewal is true, NoBranch = noBranch is true }, ct);
        // The follow-up aggregates run only when the list has rows, so no query is sent with an
        // empty id array.
        if (rows.Count > 0)
        {
            var ids = rows.Select(r => (Guid)r["id"]!).ToArray();
            // The visit total leaves out CANCELLED and RESCHEDULED visits. Overdue means PLANNED
            // or IN_PROGRESS with a date before today. next_visit is the earliest such visit dated
            // today or later.
            var counts = await RowsAsync(conn, "SELECT contract_id,\r\n       count(*) FILTER (WHERE status <> 'CANCELLED' AND status <> 'RESCHEDULED') AS visits_total,\r\n       count(*) FILTER (WHERE status = 'DONE') AS visits_done,\r\n       count(*) FILTER (WHERE status = 'MISSED') AS visits_missed,\r\n       count(*) FILTER (WHERE status IN ('PLANNED','IN_PROGRESS') AND scheduled_date < @Today::date) AS visits_overdue,\r\n       min(scheduled_date) FILTER (WHERE status IN ('PLANNED','IN_PROGRESS') AND scheduled_date >= @Today::date)::text AS next_visit\r\nFROM sc_visit WHERE contract_id = ANY(@Ids) AND NOT is_deleted GROUP BY contract_id",
                new { Ids = ids }, ct);
            // periods_billed counts only PERIOD billing rows, but billed_amount sums the amount of
            // every billing row regardless of kind.
            var billed = await RowsAsync(conn, "SELECT contract_id, count(*) FILTER (WHERE kind = 'PERIOD') AS periods_billed, COALESCE(sum(amount),0) AS billed_amount FROM sc_billing WHERE contract_id = ANY(@Ids) AND NOT is_deleted GROUP BY contract_id", new { Ids = ids }, ct);
            // The join to sc_contract lets the FixedInForceSql condition refer to contract columns
            // as c. Only service lines passing it add to the monthly fee.
            var monthly = await RowsAsync(conn, "SELECT s.contract_id, COALESCE(sum(s.monthly_fee),0) AS monthly_fee FROM sc_contract_service s JOIN sc_contract c ON c.id = s.contract_id WHERE s.contract_id = ANY(@Ids) AND " + FixedInForceSql + " GROUP BY s.contract_id", new { Ids = ids }, ct);
            // Result rows are matched back by id with a linear search per contract, and the
            // lookups use camel-case keys. A contract missing from an aggregate gets 0L counts, a
            // 0m amount and a null next visit instead of a missing key.
            foreach (var r in rows)
            {
                var c = counts.FirstOrDefault(x => Equals(x["contractId"], r["id"]));
                r["visitsTotal"] = c?["visitsTotal"] ?? 0L; r["visitsDone"] = c?["visitsDone"] ?? 0L;
                r["visitsMissed"] = c?["visitsMissed"] ?? 0L; r["visitsOverdue"] = c?["visitsOverdue"] ?? 0L;
                r["nextVisit"] = c?["nextVisit"];
                var b = billed.FirstOrDefault(x => Equals(x["contractId"], r["id"]));
                r["periodsBilled"] = b?["periodsBilled"] ?? 0L;
                r["billedAmount"] = b?["billedAmount"] ?? 0m;
                r["monthlyFee"] = monthly.FirstOrDefault(x => Equals(x["contractId"], r["id"]))?["monthlyFee"] ?? 0m;
            }
        }

        if (!await SeesMoneyAsync(users, ct))
        {
            // Users without the money view get the money fields stripped here at the source —
            // never rely on the UI to hide a number the response still carries.
            foreach (var r in rows) { Strip(r, ListMoneyKeys); Strip(r, HeadMoneyKeys); }
        }
        return Results.Ok(rows);
    }

    /// <summary>
    /// Returns one contract with its service lines and visit counts, plus a billing plan for users
    /// allowed to see money. The head query carries the same columns as the list query, minus the
    /// list's filters.
    /// </summary>
    public static async Task<IResult> ContractAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, IUserContextAccessor? users = null)
    {
        if (Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var head = await RowAsync(conn,
            "SELECT c.id, c.contract_no, c.party_id, p.code AS party_code, p.name AS party_name, p.phone AS party_phone, c.title, c.status, c.term_kind,\r\n"
            + "       c.start_date::text AS start_date, c.end_date::text AS end_date,\r\n"
            + "       c.billing_frequency, c.billing_timing, c.billing_day, c.billing_basis, c.prorate, c.invoice_mode, c.period_anchor,\r\n"
            + "       c.payment_term_id, pt.name AS payment_term_name, pt.days AS payment_term_days,\r\n"
            + "       c.auto_renew, c.renewal_notice_days, c.renewal_uplift_pct, c.renewed_from_id, rf.contract_no AS renewed_from_no, c.renewed_to_id, rt.contract_no AS renewed_to_no,\r\n"
            + "       c.quotation_doc_id, qd.doc_no AS quotation_no, c.order_doc_id, od.doc_no AS order_no,\r\n"
            + "       c.salesman_id, sm.name AS salesman_name, c.team_id, t.name AS team_name, c.job_center_id, jc.code AS job_center_code,\r\n"
            + "       c.notes, c.cancel_reason_code, c.cancel_note, c.cancelled_at, c.activated_at, c.updated_at,\r\n"
            + "       c.branch_id, (SELECT b.code FROM branch b WHERE b.id = c.branch_id) AS branch_code, (SELECT b.name FROM branch b WHERE b.id = c.branch_id) AS branch_name,\r\n"
            + "       (c.status = 'ACTIVE' AND c.end_date < @Today::date) AS is_past_end,\r\n"
            + "       (c.end_date - @Today::date) AS days_left\r\n"
            + "FROM sc_contract c\r\nJOIN party p ON p.id = c.party_id\r\nLEFT JOIN payment_term pt ON pt.id = c.payment_term_id\r\nLEFT JOIN sc_contract rf ON rf.id = c.renewed_from_id\r\nLEFT JOIN sc_contract rt ON rt.id = c.renewed_to_id\r\n"
            + "LEFT JOIN doc qd ON qd.id = c.quotation_doc_id\r\nLEFT JOIN doc od ON od.id = c.order_doc_id\r\nLEFT JOIN employee sm ON sm.id = c.salesman_id\r\nLEFT JOIN sc_team t ON t.id = c.team_id\r\nLEFT JOIN job_center jc ON jc.id = c.job_center_id\n"
            + "WHERE c.id = @Id AND c.company_id = @C AND NOT c.is_deleted",
            new { Id = id, C = companyId }, ct);
        // A contract of another company or a soft-deleted one gives the same not-found answer as
        // an unknown id.
        if (head is null) return ApiErrors.NotFound("contract not found.");

        // Service lines are filtered only by contract id; the company check has already been done
        // on the head. Versions of one line come out in effective-date order, with an open start
        // first and an open end last.
        var services = await RowsAsync(conn,
            "SELECT s.id, s.line_no, s.site_id, st.code AS site_code, st.name AS site_name, s.item_id, i.code AS item_code, i.name AS item_name, s.description,\r\n"
            + "       s.freq_kind, s.interval_n, s.weekdays, s.month_day, s.custom_dates::text AS custom_dates, s.visit_time::text AS visit_time, s.duration_minutes,\r\n"
            + "       s.team_id, t.name AS team_name, s.monthly_fee, s.visit_rate, s.checklist::text AS checklist, s.is_active,\r\n"
            + "       s.bill_basis, s.effective_from::text AS effective_from, s.effective_to::text AS effective_to\r\n"
            + "FROM sc_contract_service s\r\nJOIN item i ON i.id = s.item_id\r\nLEFT JOIN sc_site st ON st.id = s.site_id\r\nLEFT JOIN sc_team t ON t.id = s.team_id\r\nWHERE s.contract_id = @Id AND NOT s.is_deleted ORDER BY s.line_no, s.effective_from NULLS FIRST, s.effective_to NULLS LAST",
            new { Id = id }, ct);
        // customDates and checklist are selected as text and passed through JsonStrings before
        // they are returned. A visit time such as "09:30:00" is cut to "09:30".
        foreach (var o in services)
        {
            o["customDates"] = JsonStrings(o["customDates"]);
            o["checklist"] = JsonStrings(o["checklist"]);
            if (o["visitTime"] is string vt && vt.Length >= 5) o["visitTime"] = vt[..5];
        }
        // Without GROUP BY this aggregate yields a single row, so a contract with no visits
        // reports zeros rather than null.
        var visitCounts = await RowAsync(conn,
            "SELECT count(*) FILTER (WHERE status NOT IN ('CANCELLED','RESCHEDULED')) AS total,\r\n"
            + "       count(*) FILTER (WHERE status = 'DONE') AS done,\r\n"
            + "       count(*) FILTER (WHERE status = 'MISSED') AS missed,\r\n"
            + "       count(*) FILTER (WHERE status IN ('PLANNED','IN_PROGRESS') AND scheduled_date < @Today::date) AS overdue,\r\n"
            + "       count(*) FILTER (WHERE status IN ('PLANNED','IN_PROGRESS') AND scheduled_date >= @Today::date) AS upcoming\r\n"
            + "FROM sc_visit WHERE contract_id = @Id AND NOT is_deleted", new { Id = id }, ct);

        if (!await SeesMoneyAsync(users, ct))
        {
            // Without the money view, the head's and every service line's money fields are stripped
            // and no billing plan is returned.
            Strip(head, HeadMoneyKeys);
            foreach (var o in services) Strip(o, ServiceMoneyKeys);
            return Results.Ok(new { head, services, visitCounts, billingPlan = (object?)null });
        }
        // The billing plan is computed only on this path, after the money check, and it uses
        // today's date.
        var billingPlan = await BillingPlanAsync(conn, companyId, id, Today(), ct);
        return Results.Ok(new { head, services, visitCounts, billingPlan = (object?)billingPlan });
    }

    /// <summary>
    /// An absent reference (null id) passes. Otherwise the row must exist, belong to the company
    /// and not be soft-deleted.
    /// </summary>
    private static async Task<bool> OwnedAsync(NpgsqlConnection conn, string table, Guid? id, Guid companyId, CancellationToken ct)
    {
        if (id is null) return true;
        // The table name is placed into the SQL text rather than bound as a parameter, so it is
        // limited to this fixed list. Any other name throws instead of reaching the database.
        if (table is not ("doc" or "employee" or "sc_team" or "payment_term" or "sc_site")) throw new ArgumentException("table not allowed", nameof(table));
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition($"SELECT EXISTS (SELECT 1 FROM {table} WHERE id = @Id AND company_id = @C AND NOT is_deleted)",
            new { Id = id, C = companyId }, cancellationToken: ct));
    }

    /// <summary>
    /// Returns the validation error for the first reference that fails, in the order written here,
    /// or null when every reference passes.
    /// </summary>
    private static async Task<IResult?> CheckReferencesAsync(NpgsqlConnection conn, Guid companyId, ScContractRequest req, CancellationToken ct)
    {
        if (!await OwnedAsync(conn, "doc", req.QuotationDocId, companyId, ct)) return ApiErrors.Validation("That quotation does not belong to this company.");
        if (!await OwnedAsync(conn, "doc", req.OrderDocId, companyId, ct)) return ApiErrors.Validation("That sales order does not belong to this company.");
        if (!await OwnedAsync(conn, "employee", req.SalesmanId, companyId, ct)) return ApiErrors.Validation("That salesman is not an employee of this company.");
        if (!await OwnedAsync(conn, "sc_team", req.TeamId, companyId, ct)) return ApiErrors.Validation("That crew does not belong to this company.");
        if (!await OwnedAsync(conn, "payment_term", req.PaymentTermId, companyId, ct)) return ApiErrors.Validation("That payment term does not belong to this company.");
        // A null service list counts as empty. Only each line's crew is checked, and the first
        // foreign crew stops the loop.
        foreach (var s in req.Services ?? [])
            if (!await OwnedAsync(conn, "sc_team", s.TeamId, companyId, ct)) return ApiErrors.Validation("A service line names a crew of another company.");
        return null;
    }
}
