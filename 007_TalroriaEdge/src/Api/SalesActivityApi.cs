/*
 * Holds the SQL text for sales-activity data as string constants on a partial static class. The
 * seed script creates each company's default lookup codes and document-numbering rows and can be
 * rerun without adding duplicates. The four SELECT constants return enquiries, plan lines, month
 * plans and visits with display names and computed flags joined in. Each ends after its last join,
 * with no WHERE or ORDER BY, so filtering and ordering have to be added to the text.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Talroria.Contracts;
using Talroria.Edge.Data;

namespace Talroria.Edge.Api;

public static partial class SalesActivityApi
{
    private const string SeedSql = """
        INSERT INTO sa_lookup (company_id, kind, code, name, sort_order, is_system)
        SELECT c.id, v.kind, v.code, v.name, v.sort_order, v.is_system
        FROM company c
        CROSS JOIN (VALUES
          ('SOURCE','VISIT','Customer visit',10,false),('SOURCE','CALL','Phone call',20,false),('SOURCE','EMAIL','Email',30,false),
          ('SOURCE','MESSAGING','Messaging (WhatsApp)',40,false),('SOURCE','REFERRAL','Referral',50,false),('SOURCE','WALK_IN','Walk-in',60,false),
          ('PURPOSE','PROSPECTING','New prospecting',10,false),('PURPOSE','ENQUIRY_FOLLOW_UP','Enquiry follow-up',20,false),
          ('PURPOSE','QUOTATION_FOLLOW_UP','Quotation follow-up',30,false),('PURPOSE','ORDER_FOLLOW_UP','Order follow-up',40,false),
          ('PURPOSE','COLLECTION','Collection',50,false),('PURPOSE','CUSTOMER_SERVICE','Customer service',60,false),
          ('LOST_REASON','PRICE','Price too high',10,false),('LOST_REASON','COMPETITOR','Went to a competitor',20,false),
          ('LOST_REASON','LEAD_TIME','Delivery time too long',30,false),('LOST_REASON','NO_STOCK','Item not available',40,false),
          ('LOST_REASON','CUSTOMER_CANCELLED','Customer cancelled the requirement',50,false),('LOST_REASON','NO_RESPONSE','No response from the customer',60,false),
          ('LOST_REASON','OTHER','Other',900,false),
          ('MISS_REASON','CUSTOMER_UNAVAILABLE','Customer not available',10,false),('MISS_REASON','CUSTOMER_REQUEST','Customer asked to move it',20,false),
          ('MISS_REASON','TRAVEL','Travel or traffic',30,false),('MISS_REASON','URGENT_TASK','Urgent task came up',40,false),
          ('MISS_REASON','SALESMAN_LEAVE','Salesman on leave or sick',50,false),('MISS_REASON','OTHER','Other',900,false),
          ('ACTIVITY_TYPE','VISIT','Visit',10,true),('ACTIVITY_TYPE','CALL','Call',20,true),('ACTIVITY_TYPE','MEETING','Meeting',30,true),('ACTIVITY_TYPE','FOLLOW_UP','Follow-up',40,true),
          ('STATUS','NEW','New',10,true),('STATUS','UNDER_REVIEW','Under review',20,true),('STATUS','QUOTATION_REQUESTED','Quotation requested',30,true),
          ('STATUS','QUOTED','Quoted',40,true),('STATUS','UNDER_NEGOTIATION','Under negotiation',50,true),('STATUS','WON','Won',60,true),
          ('STATUS','LOST','Lost',70,true),('STATUS','CLOSED','Closed',80,true)
        ) AS v(kind, code, name, sort_order, is_system)
        WHERE c.id = @C AND NOT EXISTS (SELECT 1 FROM sa_lookup l WHERE l.company_id = c.id AND l.kind = v.kind AND upper(l.code) = v.code AND NOT l.is_deleted)
        ON CONFLICT DO NOTHING;
        INSERT INTO sa_numbering (company_id, kind, prefix, pad, next_no)
        SELECT c.id, v.kind, v.prefix, 6, 1 FROM company c
        CROSS JOIN (VALUES ('ENQUIRY','ENQ-'),('PLAN','MPL-')) AS v(kind, prefix)
        WHERE c.id = @C AND NOT EXISTS (SELECT 1 FROM sa_numbering n WHERE n.company_id = c.id AND n.kind = v.kind AND NOT n.is_deleted)
        ON CONFLICT DO NOTHING;
        """;

    /// <summary>
    /// Plain key text; none of the SQL in this class refers to it.
    /// </summary>
    private const string ConfigKey = "salesact.config";

    /// <summary>
    /// Customer columns come from the party row when one joins and fall back to the prospect row.
    /// customer_kind reports Customer whenever party_id is set. Source, status and lost-reason
    /// names fall back as follows: source and status show the raw code when no live lookup matches,
    /// and lost_reason_name is left null. The status join compares q.status unchanged with
    /// upper(st.code), so a lowercase status finds no name. age_days subtracts receipt_date from an
    /// end date. For WON, LOST and CLOSED the end date is closed_at, or else status_changed_at, and
    /// for other statuses it is today. For example, an open enquiry received 10 days ago gives 10.
    /// A closed one with neither timestamp gives null. follow_up_overdue is true only for the five
    /// open statuses with a follow-up date before today. It is null when that date is missing. The
    /// inner join on employee drops enquiries whose salesman_id has no employee row.
    /// </summary>
    private const string EnquirySelect = """
        SELECT q.id, q.enquiry_no, q.receipt_date::text AS receipt_date, q.party_id, q.prospect_id,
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
        """;

    /// <summary>
    /// Purpose and miss-reason names match codes case-insensitively and fall back to the raw code.
    /// visit_id takes the non-deleted visit for the line with the earliest check_in_at. Visits
    /// without a check-in sort last, so one is returned only when none has checked in. overdue is
    /// true only for PLANNED lines whose plan_date is before today. Lines whose salesman has no
    /// employee row are left out by the inner join.
    /// </summary>
    private const string PlanLineSelect = """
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
        """;

    /// <summary>
    /// The four line counts skip soft-deleted lines. lines_total also skips CANCELLED lines, so
    /// done, missed and rescheduled counts sit inside it with PLANNED lines making up the rest.
    /// decided_by_name uses the user's full_name unless it is empty, then the username. It is null
    /// when decided_by is unset, because of the left join.
    /// </summary>
    private const string PlanSelect = """
        SELECT m.id, m.plan_no, m.salesman_id, e.code AS salesman_code, e.name AS salesman_name, m.period, m.period_from::text AS period_from, m.period_to::text AS period_to,
               m.status, m.daily_visit_target, m.target_visits, m.target_sales, m.target_collection, m.target_new_customers, m.notes,
               m.copied_from_plan_id, m.submitted_at, m.decided_at, m.decision_note, COALESCE(NULLIF(du.full_name, ''), du.username::text) AS decided_by_name,
               (SELECT COUNT(*) FROM sa_plan_line l WHERE l.plan_id = m.id AND NOT l.is_deleted AND l.status <> 'CANCELLED') AS lines_total,
               (SELECT COUNT(*) FROM sa_plan_line l WHERE l.plan_id = m.id AND NOT l.is_deleted AND l.status = 'DONE') AS lines_done,
               (SELECT COUNT(*) FROM sa_plan_line l WHERE l.plan_id = m.id AND NOT l.is_deleted AND l.status = 'MISSED') AS lines_missed,
               (SELECT COUNT(*) FROM sa_plan_line l WHERE l.plan_id = m.id AND NOT l.is_deleted AND l.status = 'RESCHEDULED') AS lines_rescheduled
        FROM sa_month_plan m JOIN employee e ON e.id = m.salesman_id LEFT JOIN app_user du ON du.id = m.decided_by
        """;

    /// <summary>
    /// The doc table is joined three times under separate aliases, so quotation, order and
    /// collection numbers each resolve on their own. unplanned is true when the visit has no plan
    /// line. follow_up_overdue needs a due date, next_action_done false and the due date before
    /// today. With no due date the first test makes it false rather than null. Activity-type and
    /// purpose names match lookup codes ignoring case and fall back to the stored code.
    /// </summary>
    private const string VisitSelect = """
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
        """;
}
