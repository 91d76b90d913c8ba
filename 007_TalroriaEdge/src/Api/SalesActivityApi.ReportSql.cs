/*
 * Builds the column layout and the PostgreSQL text for each named sales-activity report, returning
 * both as one pair from a single switch. Every case limits rows to company @C, skips soft-deleted
 * rows and adds the ScopeSql predicate for its table alias, and most bound a date column by @From
 * and @To. The optional @Party and @Status filters switch off when those parameters are null.
 * Grouped reports pick their grouping expression from a fixed set of literals, so only those
 * strings are spliced into the SQL, and any unknown report name falls through to the
 * visit-location listing.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class SalesActivityApi
{
    // every report: its columns and its SQL (named parameters @C @From @To, plus @Party and @Status where it filters on them)
    private static (RCol[] Cols, string Sql) BuildReport(string name, RepArgs a)
    {
        // Report names match as exact, case-sensitive strings, and anything unmatched reaches the
        // default branch.
        switch (name)
        {
            // Plan lines and completed visits are aggregated separately under the same key, then
            // merged so each group shows planned against logged work.
            case "planned-vs-actual":
            {
                // Any value other than "day" or "month", null included, becomes "salesman". The
                // result is also written into the SQL as the group column, so only these three
                // literals ever reach it.
                var group = a.Group is "day" or "month" ? a.Group : "salesman";
                // The plan side and the visit side must produce identical key text so the FULL
                // JOIN on k pairs them. For example, a plan and a visit in the same month both
                // give the same YYYY-MM string.
                var planKey = group == "day" ? "l.plan_date::text" : group == "month" ? "to_char(l.plan_date, 'YYYY-MM')" : "l.salesman_id::text";
                var visitKey = group == "day" ? "v.visit_date::text" : group == "month" ? "to_char(v.visit_date, 'YYYY-MM')" : "v.salesman_id::text";
                // Salesman groups join on the id but display the employee name. Day and month
                // groups reuse the key as the label.
                var planLabel = group == "salesman" ? "e.name" : planKey;
                var visitLabel = group == "salesman" ? "e.name" : visitKey;
                // Planned and logged carry link templates whose {group} and {key} match the group
                // and key columns the query returns. Completion counts only due lines: done,
                // missed, and still-planned lines already past their date. Rescheduled and
                // upcoming lines are left out. For example, 6 done, 2 missed and 2 open give
                // 100*6/10 = 60.0, and a group with none gives 0 instead of dividing by zero. The
                // FULL JOIN keeps groups that have only plans or only visits, with absent counts
                // coalesced to 0.
                return (new[] { new RCol("label", group == "day" ? "Day" : group == "month" ? "Month" : "Salesman"), new RCol("planned", "Planned", "int", "/sales/plans?{group}={key}"),
                    new RCol("done", "Done", "int", null), new RCol("missed", "Missed", "int", null), new RCol("rescheduled", "Rescheduled", "int", null),
                    new RCol("open", "Date passed, no outcome", "int", null), new RCol("upcoming", "Still to come", "int", null), new RCol("completionPct", "Done of those due %", "pct"),
                    new RCol("logged", "Visits logged", "int", "/sales/visits?{group}={key}"), new RCol("unplanned", "of which unplanned", "int", null) },
                    $@"WITH pl AS (
  SELECT {planKey} AS k, {planLabel} AS label, COUNT(*) AS planned, COUNT(*) FILTER (WHERE l.status = 'DONE') AS done, COUNT(*) FILTER (WHERE l.status = 'MISSED') AS missed,
         COUNT(*) FILTER (WHERE l.status = 'RESCHEDULED') AS rescheduled, COUNT(*) FILTER (WHERE l.status = 'PLANNED' AND l.plan_date < CURRENT_DATE) AS open,
         COUNT(*) FILTER (WHERE l.status = 'PLANNED' AND l.plan_date >= CURRENT_DATE) AS upcoming
  FROM sa_plan_line l JOIN employee e ON e.id = l.salesman_id
  WHERE l.company_id = @C AND NOT l.is_deleted AND l.status <> 'CANCELLED' AND l.plan_date BETWEEN @From AND @To AND {ScopeSql("l")} GROUP BY 1, 2),
vi AS (
  SELECT {visitKey} AS k, {visitLabel} AS label, COUNT(*) AS logged, COUNT(*) FILTER (WHERE v.plan_line_id IS NULL) AS unplanned
  FROM sa_visit v JOIN employee e ON e.id = v.salesman_id
  WHERE v.company_id = @C AND NOT v.is_deleted AND v.status = 'COMPLETED' AND v.visit_date BETWEEN @From AND @To AND {ScopeSql("v")} GROUP BY 1, 2)
SELECT COALESCE(pl.k, vi.k) AS key, COALESCE(pl.label, vi.label) AS label, '{group}' AS ""group"",
       COALESCE(planned, 0) AS planned, COALESCE(done, 0) AS done, COALESCE(missed, 0) AS missed, COALESCE(rescheduled, 0) AS rescheduled,
       COALESCE(open, 0) AS open, COALESCE(upcoming, 0) AS upcoming,
       CASE WHEN COALESCE(done, 0) + COALESCE(missed, 0) + COALESCE(open, 0) = 0 THEN 0
            ELSE ROUND(100.0 * COALESCE(done, 0) / (COALESCE(done, 0) + COALESCE(missed, 0) + COALESCE(open, 0)), 1) END AS completion_pct,
       COALESCE(logged, 0) AS logged, COALESCE(unplanned, 0) AS unplanned
FROM pl FULL JOIN vi ON pl.k = vi.k ORDER BY 2");
            }
            // Lists each plan line that ended MISSED or RESCHEDULED, newest plan date first.
            case "missed":
                // The customer is the party name or, failing that, the prospect name. Purpose and
                // reason names come from lookups matched case-insensitively by code and fall back
                // to the raw code. Moved to is read from the line that rescheduled_to_id points at
                // and stays null when none is set. The casts on @Party and @Status let a null
                // parameter disable its filter.
                return (new[] { new RCol("planDate", "Planned date", "date"), new RCol("salesmanName", "Salesman"), new RCol("customerName", "Customer / prospect"),
                    new RCol("customerKind", "Type"), new RCol("purposeName", "Purpose"), new RCol("status", "Outcome"), new RCol("reasonName", "Reason"),
                    new RCol("reasonNote", "Note"), new RCol("rescheduledTo", "Moved to", "date") },
                    $@"SELECT l.id, l.plan_date::text AS plan_date, e.name AS salesman_name, COALESCE(p.name, pr.name) AS customer_name,
       CASE WHEN l.party_id IS NOT NULL THEN 'Customer' ELSE 'Prospect' END AS customer_kind, COALESCE(pu.name, l.purpose_code) AS purpose_name,
       CASE l.status WHEN 'MISSED' THEN 'Missed' ELSE 'Rescheduled' END AS status, COALESCE(mr.name, l.reason_code) AS reason_name, l.reason_note,
       (SELECT n.plan_date::text FROM sa_plan_line n WHERE n.id = l.rescheduled_to_id) AS rescheduled_to
FROM sa_plan_line l JOIN employee e ON e.id = l.salesman_id LEFT JOIN party p ON p.id = l.party_id LEFT JOIN sa_prospect pr ON pr.id = l.prospect_id
LEFT JOIN sa_lookup pu ON pu.company_id = l.company_id AND pu.kind = 'PURPOSE' AND upper(pu.code) = upper(l.purpose_code) AND NOT pu.is_deleted
LEFT JOIN sa_lookup mr ON mr.company_id = l.company_id AND mr.kind = 'MISS_REASON' AND upper(mr.code) = upper(l.reason_code) AND NOT mr.is_deleted
WHERE l.company_id = @C AND NOT l.is_deleted AND l.status IN ('MISSED','RESCHEDULED') AND l.plan_date BETWEEN @From AND @To AND {ScopeSql("l")}
  AND (@Party::uuid IS NULL OR l.party_id = @Party) AND (@Status::text IS NULL OR l.status = @Status)
ORDER BY l.plan_date DESC, e.name");
            // Summarises enquiries received in the range, grouped by one chosen dimension.
            case "enquiry-pipeline":
            {
                // Unknown or missing groupings default to "status".
                var group = a.Group is "source" or "salesman" or "priority" or "age" ? a.Group : "status";
                // The same expression fills both label and key, so the link template receives the
                // displayed value. The age bands use the age_days computed in the inner query: 7
                // days is '0-7 days', and 8 days is '8-14 days'.
                var labelSql = group switch
                {
                    "source" => "COALESCE(src.name, q.source_code)",
                    "salesman" => "e.name",
                    "priority" => "q.priority",
                    "age" => "CASE WHEN age_days <= 7 THEN '0-7 days' WHEN age_days <= 14 THEN '8-14 days' WHEN age_days <= 30 THEN '15-30 days' ELSE 'Over 30 days' END",
                    _ => "COALESCE(st.name, q.status)"
                };
                var heading = group switch
                {
                    "source" => "Source",
                    "salesman" => "Salesman",
                    "priority" => "Priority",
                    "age" => "Age of open enquiries",
                    _ => "Status"
                };
                // The inner query measures age_days as date differences. Won, lost or closed
                // enquiries end at their closing date, falling back to the status-change date, and
                // all others end today. For example, an enquiry received on the 1st and won on the
                // 11th is 10 days old. For the "age" grouping the extra is_open condition keeps
                // only open enquiries, so the bands describe current backlog. Groups sort by
                // enquiry count descending, then by label.
                return (new[] { new RCol("label", heading), new RCol("enquiries", "Enquiries", "int", "/sales/enquiries?{group}={key}"), new RCol("open", "Open", "int", null),
                    new RCol("won", "Won", "int", null), new RCol("lost", "Lost", "int", null), new RCol("avgAgeDays", "Average age (days)", "days"),
                    new RCol("overdueFollowUps", "Follow-ups overdue", "int", null) },
                    $@"SELECT {labelSql} AS label, '{group}' AS ""group"", {labelSql} AS key, COUNT(*) AS enquiries, COUNT(*) FILTER (WHERE is_open) AS open, COUNT(*) FILTER (WHERE q.status = 'WON') AS won,
       COUNT(*) FILTER (WHERE q.status = 'LOST') AS lost, ROUND(AVG(age_days), 1) AS avg_age_days, COUNT(*) FILTER (WHERE overdue) AS overdue_follow_ups
FROM (SELECT q0.*, (CASE WHEN q0.status IN ('WON','LOST','CLOSED') THEN COALESCE(q0.closed_at::date, q0.status_changed_at::date) ELSE CURRENT_DATE END - q0.receipt_date) AS age_days,
             (q0.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION')) AS is_open,
             (q0.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION') AND q0.next_follow_up_date < CURRENT_DATE) AS overdue
      FROM sa_enquiry q0) q
JOIN employee e ON e.id = q.salesman_id
LEFT JOIN sa_lookup src ON src.company_id = q.company_id AND src.kind = 'SOURCE' AND upper(src.code) = upper(q.source_code) AND NOT src.is_deleted
LEFT JOIN sa_lookup st ON st.company_id = q.company_id AND st.kind = 'STATUS' AND upper(st.code) = q.status AND NOT st.is_deleted
WHERE q.company_id = @C AND NOT q.is_deleted AND q.receipt_date BETWEEN @From AND @To AND {ScopeSql("q")} AND (@Party::uuid IS NULL OR q.party_id = @Party)
  AND (@Status::text IS NULL OR q.status = @Status) {(group == "age" ? "AND is_open" : "")}
GROUP BY 1 ORDER BY 4 DESC, 1");
            }
            // Lists open enquiries with no lower date bound, so any enquiry received up to @To
            // stays listed however old it is. Its age is always measured to today, not to @To.
            case "enquiry-ageing":
                // Days overdue is today minus the next follow-up date when that date has passed,
                // and 0 otherwise. For example, a follow-up due 5 days ago shows 5.
                return (new[] { new RCol("enquiryNo", "Enquiry", "text", "/sales/enquiries/{id}"), new RCol("receiptDate", "Received", "date"),
                    new RCol("customerName", "Customer / prospect"), new RCol("salesmanName", "Salesman"), new RCol("statusName", "Status"), new RCol("priority", "Priority"),
                    new RCol("ageDays", "Age (days)", "days"), new RCol("ageBand", "Age band"), new RCol("followUpCount", "Follow-ups made", "int", null),
                    new RCol("lastFollowUp", "Last follow-up", "date"), new RCol("nextFollowUpDate", "Next follow-up", "date"), new RCol("overdueDays", "Days overdue", "days") },
                    $@"SELECT q.id, q.enquiry_no, q.receipt_date::text AS receipt_date, COALESCE(p.name, pr.name) AS customer_name, e.name AS salesman_name, COALESCE(st.name, q.status) AS status_name,
       q.priority, (CURRENT_DATE - q.receipt_date) AS age_days,
       CASE WHEN CURRENT_DATE - q.receipt_date <= 7 THEN '0-7 days' WHEN CURRENT_DATE - q.receipt_date <= 14 THEN '8-14 days' WHEN CURRENT_DATE - q.receipt_date <= 30 THEN '15-30 days' ELSE 'Over 30 days' END AS age_band,
       q.follow_up_count, q.last_follow_up_at::date::text AS last_follow_up, q.next_follow_up_date::text AS next_follow_up_date,
       CASE WHEN q.next_follow_up_date < CURRENT_DATE THEN CURRENT_DATE - q.next_follow_up_date ELSE 0 END AS overdue_days
FROM sa_enquiry q JOIN employee e ON e.id = q.salesman_id LEFT JOIN party p ON p.id = q.party_id LEFT JOIN sa_prospect pr ON pr.id = q.prospect_id
LEFT JOIN sa_lookup st ON st.company_id = q.company_id AND st.kind = 'STATUS' AND upper(st.code) = q.status AND NOT st.is_deleted
WHERE q.company_id = @C AND NOT q.is_deleted AND q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION') AND {ScopeSql("q")}
  AND q.receipt_date <= @To AND (@Party::uuid IS NULL OR q.party_id = @Party) AND (@Status::text IS NULL OR q.status = @Status)
ORDER BY age_days DESC, q.enquiry_no");
            // Combines overdue and upcoming follow-ups on open enquiries with unfinished next
            // actions from visits into one to-do list.
            case "followups":
                // UNION ALL takes its column names from the first branch, so the visit branch only
                // has to match position and type. The hidden column d carries the raw due date for
                // sorting. GREATEST floors days overdue at 0 for items not yet due. Only @To
                // bounds the due date, so every past-due item is included. For visits, the
                // reference joins the visit date as DD/MM/YYYY with the activity name.
                return (new[] { new RCol("kind", "What"), new RCol("ref", "Reference"), new RCol("customerName", "Customer / prospect"), new RCol("salesmanName", "Salesman"),
                    new RCol("dueDate", "Due", "date"), new RCol("daysOverdue", "Days overdue", "days"), new RCol("detail", "To do") },
                    $@"SELECT * FROM (
  SELECT 'Enquiry follow-up' AS kind, q.enquiry_no AS ref, COALESCE(p.name, pr.name) AS customer_name, e.name AS salesman_name, q.next_follow_up_date::text AS due_date,
         GREATEST(CURRENT_DATE - q.next_follow_up_date, 0) AS days_overdue, q.description AS detail, q.next_follow_up_date AS d
  FROM sa_enquiry q JOIN employee e ON e.id = q.salesman_id LEFT JOIN party p ON p.id = q.party_id LEFT JOIN sa_prospect pr ON pr.id = q.prospect_id
  WHERE q.company_id = @C AND NOT q.is_deleted AND q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION') AND q.next_follow_up_date IS NOT NULL
    AND q.next_follow_up_date <= @To AND {ScopeSql("q")} AND (@Party::uuid IS NULL OR q.party_id = @Party)
  UNION ALL
  SELECT 'Visit next action', to_char(v.visit_date, 'DD/MM/YYYY') || ' ' || COALESCE(at.name, v.activity_type), COALESCE(p.name, pr.name), e.name, v.next_action_due::text,
         GREATEST(CURRENT_DATE - v.next_action_due, 0), v.next_action, v.next_action_due
  FROM sa_visit v JOIN employee e ON e.id = v.salesman_id LEFT JOIN party p ON p.id = v.party_id LEFT JOIN sa_prospect pr ON pr.id = v.prospect_id
  LEFT JOIN sa_lookup at ON at.company_id = v.company_id AND at.kind = 'ACTIVITY_TYPE' AND upper(at.code) = upper(v.activity_type) AND NOT at.is_deleted
  WHERE v.company_id = @C AND NOT v.is_deleted AND v.next_action_due IS NOT NULL AND NOT v.next_action_done AND v.next_action_due <= @To AND {ScopeSql("v")}
    AND (@Party::uuid IS NULL OR v.party_id = @Party)
) f ORDER BY d, kind");
            // Measures per salesman how quickly enquiries received in the range got their first
            // quotation.
            case "quotation-turnaround":
                // Turnaround is the date of the first quotation minus the receipt date, in whole
                // days, taken only over quoted enquiries. For example, an enquiry received on the
                // 3rd and first quoted on the 5th counts 2 days and falls within two days. Still
                // waiting counts enquiries whose status is QUOTATION_REQUESTED, whether or not
                // they were quoted earlier.
                return (new[] { new RCol("label", "Salesman"), new RCol("enquiries", "Quoted enquiries", "int", null),
                    new RCol("avgDays", "Average days to first quotation", "days"), new RCol("fastestDays", "Fastest", "days"), new RCol("slowestDays", "Slowest", "days"),
                    new RCol("withinTwoDays", "Within 2 days", "int", null), new RCol("stillWaiting", "Waiting for a quotation now", "int", null) },
                    $@"SELECT e.name AS label, COUNT(*) FILTER (WHERE q.first_quoted_at IS NOT NULL) AS enquiries,
       ROUND(AVG(q.first_quoted_at::date - q.receipt_date) FILTER (WHERE q.first_quoted_at IS NOT NULL), 1) AS avg_days,
       MIN(q.first_quoted_at::date - q.receipt_date) FILTER (WHERE q.first_quoted_at IS NOT NULL) AS fastest_days,
       MAX(q.first_quoted_at::date - q.receipt_date) FILTER (WHERE q.first_quoted_at IS NOT NULL) AS slowest_days,
       COUNT(*) FILTER (WHERE q.first_quoted_at IS NOT NULL AND q.first_quoted_at::date - q.receipt_date <= 2) AS within_two_days,
       COUNT(*) FILTER (WHERE q.status = 'QUOTATION_REQUESTED') AS still_waiting
FROM sa_enquiry q JOIN employee e ON e.id = q.salesman_id
WHERE q.company_id = @C AND NOT q.is_deleted AND q.receipt_date BETWEEN @From AND @To AND {ScopeSql("q")} AND (@Party::uuid IS NULL OR q.party_id = @Party)
GROUP BY e.name ORDER BY e.name");
            // Tracks enquiries through quotation to won or lost, per salesman or per receipt
            // month.
            case "conversion":
            {
                // Only "month" groups by month, and every other value groups by salesman.
                var byMonth = a.Group == "month";
                var labelSql = byMonth ? "to_char(q.receipt_date, 'YYYY-MM')" : "e.name";
                // Both percentages round to one decimal and give 0 when their denominator is zero.
                // For example, 20 enquiries with 15 quoted and 6 won give 75.0 and 40.0.
                return (new[] { new RCol("label", byMonth ? "Month" : "Salesman"), new RCol("enquiries", "Enquiries", "int", null), new RCol("quoted", "Quoted", "int", null),
                    new RCol("won", "Won (order raised)", "int", null), new RCol("lost", "Lost", "int", null), new RCol("stillOpen", "Still open", "int", null),
                    new RCol("enquiryToQuotePct", "Enquiry to quotation %", "pct"), new RCol("quoteToOrderPct", "Quotation to order %", "pct") },
                    $@"SELECT {labelSql} AS label, COUNT(*) AS enquiries, COUNT(*) FILTER (WHERE q.first_quoted_at IS NOT NULL) AS quoted, COUNT(*) FILTER (WHERE q.status = 'WON') AS won,
       COUNT(*) FILTER (WHERE q.status = 'LOST') AS lost, COUNT(*) FILTER (WHERE q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION')) AS still_open,
       CASE WHEN COUNT(*) = 0 THEN 0 ELSE ROUND(100.0 * COUNT(*) FILTER (WHERE q.first_quoted_at IS NOT NULL) / COUNT(*), 1) END AS enquiry_to_quote_pct,
       CASE WHEN COUNT(*) FILTER (WHERE q.first_quoted_at IS NOT NULL) = 0 THEN 0
            ELSE ROUND(100.0 * COUNT(*) FILTER (WHERE q.status = 'WON') / COUNT(*) FILTER (WHERE q.first_quoted_at IS NOT NULL), 1) END AS quote_to_order_pct
FROM sa_enquiry q JOIN employee e ON e.id = q.salesman_id
WHERE q.company_id = @C AND NOT q.is_deleted AND q.receipt_date BETWEEN @From AND @To AND {ScopeSql("q")} AND (@Party::uuid IS NULL OR q.party_id = @Party)
GROUP BY 1 ORDER BY 1");
            }
            // Breaks down enquiries closed in the range by lost reason, dating each by its closing
            // date or, failing that, its status-change date.
            case "lost-reasons":
                // A missing reason gets the label 'No reason recorded' and an empty-string key, so
                // the link template still gets a value. The windowed SUM totals all groups, so
                // share is the group's part of every lost or closed enquiry. For example, 3 of 12
                // gives 25.0.
                return (new[] { new RCol("label", "Reason"), new RCol("enquiries", "Enquiries", "int", "/sales/enquiries?status=LOST&reason={key}"),
                    new RCol("sharePct", "Share %", "pct"), new RCol("closed", "of which closed (not lost)", "int") },
                    $@"SELECT COALESCE(lr.name, q.lost_reason_code, 'No reason recorded') AS label, COALESCE(q.lost_reason_code, '') AS key, COUNT(*) AS enquiries,
       ROUND(100.0 * COUNT(*) / SUM(COUNT(*)) OVER (), 1) AS share_pct, COUNT(*) FILTER (WHERE q.status = 'CLOSED') AS closed
FROM sa_enquiry q LEFT JOIN sa_lookup lr ON lr.company_id = q.company_id AND lr.kind = 'LOST_REASON' AND upper(lr.code) = upper(q.lost_reason_code) AND NOT lr.is_deleted
WHERE q.company_id = @C AND NOT q.is_deleted AND q.status IN ('LOST','CLOSED') AND COALESCE(q.closed_at::date, q.status_changed_at::date) BETWEEN @From AND @To AND {ScopeSql("q")}
GROUP BY 1, 2 ORDER BY 3 DESC");
            // Compares each monthly plan that overlaps the range, rejected ones excluded, with
            // actuals computed for that plan's own salesman and period.
            case "targets":
                // Each percentage is NULL when its target is null or zero, not 0, so a missing
                // target does not show as failure. Visits count only completed VISIT-type
                // activity. Sales sum the fact lines of the plan's period month. Collections sum
                // RV documents that are submitted or amended, credited to the document's salesman
                // or else the party's. New customers are dated by reading the first 12 hex digits
                // of the party id as a millisecond Unix timestamp.
                return (new[] { new RCol("salesmanName", "Salesman"), new RCol("period", "Month"), new RCol("planStatus", "Plan"),
                    new RCol("targetVisits", "Visits target", "int", null), new RCol("visitsDone", "Visits done", "int", null), new RCol("visitsPct", "%", "pct"),
                    new RCol("targetSales", "Sales target", "money", null), new RCol("salesActual", "Sales actual", "money", null), new RCol("salesPct", "%", "pct"),
                    new RCol("targetCollection", "Collection target", "money", null), new RCol("collectionActual", "Collected", "money", null), new RCol("collectionPct", "%", "pct"),
                    new RCol("targetNewCustomers", "New customers target", "int", null), new RCol("newCustomersActual", "New customers", "int", null), new RCol("newCustomersPct", "%", "pct") },
                    $@"SELECT e.name AS salesman_name, m.period, m.status AS plan_status, m.target_visits, x.visits_done,
       CASE WHEN COALESCE(m.target_visits, 0) = 0 THEN NULL ELSE ROUND(100.0 * x.visits_done / m.target_visits, 1) END AS visits_pct,
       m.target_sales, x.sales_actual, CASE WHEN COALESCE(m.target_sales, 0) = 0 THEN NULL ELSE ROUND(100.0 * x.sales_actual / m.target_sales, 1) END AS sales_pct,
       m.target_collection, x.collection_actual, CASE WHEN COALESCE(m.target_collection, 0) = 0 THEN NULL ELSE ROUND(100.0 * x.collection_actual / m.target_collection, 1) END AS collection_pct,
       m.target_new_customers, x.new_customers_actual, CASE WHEN COALESCE(m.target_new_customers, 0) = 0 THEN NULL ELSE ROUND(100.0 * x.new_customers_actual / m.target_new_customers, 1) END AS new_customers_pct
FROM sa_month_plan m JOIN employee e ON e.id = m.salesman_id
CROSS JOIN LATERAL (SELECT
  (SELECT COUNT(*) FROM sa_visit v WHERE v.company_id = m.company_id AND v.salesman_id = m.salesman_id AND NOT v.is_deleted AND v.status = 'COMPLETED' AND upper(v.activity_type) = 'VISIT' AND v.visit_date BETWEEN m.period_from AND m.period_to) AS visits_done,
  (SELECT COALESCE(SUM(f.net_amount), 0) FROM fact_sales_line f WHERE f.company_id = m.company_id AND f.salesman_id = m.salesman_id AND f.period_month = m.period AND NOT f.is_deleted) AS sales_actual,
  (SELECT COALESCE(SUM({MoneyMath.BaseDocTotalSql("d", "grand_total")}), 0) FROM doc d LEFT JOIN party p ON p.id = d.party_id WHERE d.company_id = m.company_id AND d.doc_type = 'RV' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
     AND COALESCE(d.salesman_id, p.salesman_id) = m.salesman_id AND d.doc_date BETWEEN m.period_from AND m.period_to) AS collection_actual,
  (SELECT COUNT(*) FROM party p WHERE p.company_id = m.company_id AND p.salesman_id = m.salesman_id AND NOT p.is_deleted AND p.kind IN ('CUSTOMER','BOTH')
     AND to_timestamp(('x' || substr(replace(p.id::text, '-', ''), 1, 12))::bit(48)::bigint / 1000.0)::date BETWEEN m.period_from AND m.period_to) AS new_customers_actual) x
WHERE m.company_id = @C AND NOT m.is_deleted AND m.period_to >= @From AND m.period_from <= @To AND {ScopeSql("m")} AND m.status <> 'REJECTED'
ORDER BY m.period DESC, e.name");
            // Lists the located visits in the range for plotting a route.
            default:
                // Only visits with both check-in coordinates appear. Stop numbers restart for each
                // salesman and day in check-in order, so check-ins at 09:10, 11:30 and 14:05
                // become stops 1, 2 and 3. Check-in time is shown as HH24:MI in a fixed time zone.
                return (new[] { new RCol("visitDate", "Date", "date"), new RCol("seq", "Stop", "int", null), new RCol("salesmanName", "Salesman"), new RCol("customerName", "Customer / prospect"),
                    new RCol("checkInAt", "Checked in"), new RCol("activityName", "Activity"), new RCol("outcome", "Outcome"), new RCol("lat", "Latitude"), new RCol("lng", "Longitude") },
                    $@"SELECT v.id, v.visit_date::text AS visit_date, v.salesman_id, ROW_NUMBER() OVER (PARTITION BY v.salesman_id, v.visit_date ORDER BY v.check_in_at) AS seq, e.name AS salesman_name,
       COALESCE(p.name, pr.name) AS customer_name, to_char(v.check_in_at AT TIME ZONE 'Asia/Dubai', 'HH24:MI') AS check_in_at, COALESCE(at.name, v.activity_type) AS activity_name, v.outcome,
       v.check_in_lat AS lat, v.check_in_lng AS lng
FROM sa_visit v JOIN employee e ON e.id = v.salesman_id LEFT JOIN party p ON p.id = v.party_id LEFT JOIN sa_prospect pr ON pr.id = v.prospect_id
LEFT JOIN sa_lookup at ON at.company_id = v.company_id AND at.kind = 'ACTIVITY_TYPE' AND upper(at.code) = upper(v.activity_type) AND NOT at.is_deleted
WHERE v.company_id = @C AND NOT v.is_deleted AND v.check_in_lat IS NOT NULL AND v.check_in_lng IS NOT NULL AND v.visit_date BETWEEN @From AND @To AND {ScopeSql("v")}
ORDER BY v.visit_date, e.name, v.check_in_at");
        }
    }
}
