/*
 * Serves two named sales-activity analyses after a feature gate: "activity" compares planned visit
 * lines with what was done, and "pipeline" follows enquiries from receipt through quotation to won
 * or lost. Both use one connection, which is seeded for the company and then used to turn the date
 * range and salesman filter into query parameters. Each analysis reads headline totals into
 * figures, then builds chart blocks from grouped queries that are all limited to the company,
 * undeleted rows and the ScopeSql condition. The result carries the range as yyyy-MM-dd and a flag
 * that is true when the headline totals are zero.
 */
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Reports;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class SalesActivityApi
{
    // ------------- Plan vs actual analytics -------------

    public static async Task<IResult> AnalysisAsync(string name, string? from, string? to, Guid? salesmanId,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        var block = Gate(ent);
        if (block is not null)
            return block;

        // Lowercasing makes the name case-insensitive, so "Activity" is accepted. The result ids
        // later append the lowercased name.
        name = name.ToLowerInvariant();
        if (name is not ("activity" or "pipeline"))
            return ApiErrors.NotFound($"analysis '{name}' does not exist.");

        // Every step after this uses the same connection. EnsureSeededAsync runs before the
        // arguments are resolved and before any analytics query.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await EnsureSeededAsync(conn, companyId, ct);

        // An error from argument resolution is returned before any figures are read.
        var (a, err) = await RepArgsAsync(conn, companyId, from, to, salesmanId, null, null, null, null, users, ct);
        if (err is not null)
            return err;
        // The queries below bind @C, @From and @To from these parameters.
        var args = Args(a);

        var figures = new List<AnFigure>();
        var blocks = new List<AnBlock>();

        // Only "activity" and "pipeline" get past the name check, so any other valid name falls
        // through to the pipeline analysis below.
        if (name == "activity")
        {
            // Planned counts every line that is not cancelled, so rescheduled lines are included.
            // Open counts lines still PLANNED whose date is before the database's CURRENT_DATE.
            var t = await RowAsync(conn,
                "SELECT COUNT(*) FILTER (WHERE l.status <> 'CANCELLED') AS planned, COUNT(*) FILTER (WHERE l.status = 'DONE') AS done, COUNT(*) FILTER (WHERE l.status = 'MISSED') AS missed,\r\n" +
                "       COUNT(*) FILTER (WHERE l.status = 'RESCHEDULED') AS rescheduled, COUNT(*) FILTER (WHERE l.status = 'PLANNED' AND l.plan_date < CURRENT_DATE) AS open\r\n" +
                "FROM sa_plan_line l WHERE l.company_id = @C AND NOT l.is_deleted AND l.plan_date BETWEEN @From AND @To AND " + ScopeSql("l"),
                args, ct);
            // Only completed visits count as logged. A completed visit with no plan line is
            // counted as unplanned.
            var u = await RowAsync(conn,
                "SELECT COUNT(*) AS logged, COUNT(*) FILTER (WHERE v.plan_line_id IS NULL) AS unplanned FROM sa_visit v\r\n" +
                "WHERE v.company_id = @C AND NOT v.is_deleted AND v.status = 'COMPLETED' AND v.visit_date BETWEEN @From AND @To AND " + ScopeSql("v"),
                args, ct);

            // Only visits whose date has come count as due: done, missed or still open.
            // Rescheduled and future planned lines are left out, so completion is not dragged down
            // by visits not yet owed.
            var due = Sum(t["done"]) + Sum(t["missed"]) + Sum(t["open"]);
            figures.Add(new AnFigure("planned", "Visits planned", Sum(t["planned"]), "count"));
            figures.Add(new AnFigure("done", "Planned visits done", Sum(t["done"]), "count"));
            // Example: 16 done, 3 missed, 1 open gives due 20 and completion 80, which is marked
            // good. With nothing due, no tone is set.
            figures.Add(new AnFigure("completion", "Done of those due", An.PctOf(Sum(t["done"]), due), "pct", null,
                due == 0 ? null : An.PctOf(Sum(t["done"]), due) >= 80 ? "good" : "bad"));
            // Any missed visit marks the figure bad. With none, no tone is set.
            figures.Add(new AnFigure("missed", "Missed", Sum(t["missed"]), "count", null, Sum(t["missed"]) > 0 ? "bad" : null));
            figures.Add(new AnFigure("rescheduled", "Rescheduled", Sum(t["rescheduled"]), "count"));
            figures.Add(new AnFigure("unplanned", "Unplanned visits logged", Sum(u["unplanned"]), "count", $"of {Sum(u["logged"]):0} logged"));

            // Keys lists every period in the range. The daily flag picks day or month buckets, and
            // the same flag drives PeriodSql so the keys match.
            var (keys, daily) = An.Periods(a.From, a.To);
            // The outer GROUP BY k gives one row per period key, which the dictionary below needs.
            var byDay = await RowsAsync(conn,
                $"SELECT k, SUM(planned) AS planned, SUM(done) AS done FROM (\r\n  SELECT {An.PeriodSql("l.plan_date", daily)} AS k, " +
                "COUNT(*) FILTER (WHERE l.status <> 'CANCELLED') AS planned, COUNT(*) FILTER (WHERE l.status = 'DONE') AS done\r\n  " +
                "FROM sa_plan_line l WHERE l.company_id = @C AND NOT l.is_deleted AND l.plan_date BETWEEN @From AND @To AND " + ScopeSql("l") +
                " GROUP BY 1) x GROUP BY k", args, ct);
            // Keys must be unique; ToDictionary throws on a duplicate key.
            var map = byDay.ToDictionary(r => (string)r["k"]!);
            // Periods with no plan lines still appear, as rows of two zeros, so the chart covers
            // the whole range.
            blocks.Add(An.Block("trend", daily ? "Planned and done by day" : "Planned and done by month", "column", ["Planned", "Done"], ["count", "count"],
                keys.Select(k => map.TryGetValue(k, out var r) ? An.Row(k, k, [Sum(r["planned"]), Sum(r["done"])]) : An.Row(k, k, new decimal[2])).ToList()));

            // Not done means lines that are MISSED, or still PLANNED with a date that has passed.
            // The inner join to employee leaves out lines whose salesman has no employee row.
            var bySalesman = await RowsAsync(conn,
                "SELECT e.name AS label, e.id::text AS key, COUNT(*) FILTER (WHERE l.status = 'DONE') AS done, COUNT(*) FILTER (WHERE l.status IN ('MISSED','PLANNED') AND l.plan_date < CURRENT_DATE) AS not_done\r\n" +
                "FROM sa_plan_line l JOIN employee e ON e.id = l.salesman_id WHERE l.company_id = @C AND NOT l.is_deleted AND l.plan_date BETWEEN @From AND @To AND " + ScopeSql("l") +
                " GROUP BY e.name, e.id", args, ct);
            blocks.Add(An.Block("by-salesman", "Visits by salesman", "bars", ["Done", "Not done"], ["count", "count"],
                An.Top(bySalesman.Select(r => Row(r, "key", "label", "done", "notDone")), 10), 1));

            // The label is the lookup's name when a MISS_REASON entry matches the code
            // case-insensitively, and otherwise the raw reason code. Only missed and rescheduled
            // lines are counted.
            var byReason = await RowsAsync(conn,
                "SELECT COALESCE(mr.name, l.reason_code) AS label, l.reason_code AS key, COUNT(*) AS n FROM sa_plan_line l\r\n" +
                "LEFT JOIN sa_lookup mr ON mr.company_id = l.company_id AND mr.kind = 'MISS_REASON' AND upper(mr.code) = upper(l.reason_code) AND NOT mr.is_deleted\r\n" +
                "WHERE l.company_id = @C AND NOT l.is_deleted AND l.status IN ('MISSED','RESCHEDULED') AND l.plan_date BETWEEN @From AND @To AND " + ScopeSql("l") + " GROUP BY 1, 2", args, ct);
            blocks.Add(An.Block("reasons", "Why visits were missed or moved", "donut", ["Visits"], ["count"], An.Top(byReason.Select(r => Row(r, "key", "label", "n")), 5)));

            // The last argument is true only when no visit was planned and none was logged in the
            // range.
            return Results.Ok(new AnResult("sales-activity-activity", a.From.ToString("yyyy-MM-dd"), a.To.ToString("yyyy-MM-dd"), figures, blocks,
                Sum(t["planned"]) + Sum(u["logged"]) == 0));
        }

        // Open means one of five statuses. Overdue means an open enquiry whose next follow-up date
        // is before the database's CURRENT_DATE. Turnaround averages the days from receipt to the
        // first quote over quoted enquiries only, rounded to one decimal: quotes after 2 and 5
        // days give 3.5.
        var p = await RowAsync(conn,
            "SELECT COUNT(*) AS total, COUNT(*) FILTER (WHERE q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION')) AS open,\r\n" +
            "       COUNT(*) FILTER (WHERE q.first_quoted_at IS NOT NULL) AS quoted, COUNT(*) FILTER (WHERE q.status = 'WON') AS won, COUNT(*) FILTER (WHERE q.status = 'LOST') AS lost,\r\n" +
            "       ROUND(AVG(q.first_quoted_at::date - q.receipt_date) FILTER (WHERE q.first_quoted_at IS NOT NULL), 1) AS turnaround,\r\n" +
            "       COUNT(*) FILTER (WHERE q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION') AND q.next_follow_up_date < CURRENT_DATE) AS overdue\r\n" +
            "FROM sa_enquiry q WHERE q.company_id = @C AND NOT q.is_deleted AND q.receipt_date BETWEEN @From AND @To AND " + ScopeSql("q"),
            args, ct);
        figures.Add(new AnFigure("raised", "Enquiries raised", Sum(p["total"]), "count"));
        figures.Add(new AnFigure("open", "Open now", Sum(p["open"]), "count"));
        // Quoted is judged by a first quote time being set, not by current status, so won or lost
        // enquiries that were quoted still count.
        figures.Add(new AnFigure("e2q", "Enquiry to quotation", An.PctOf(Sum(p["quoted"]), Sum(p["total"])), "pct"));
        // Example: 10 quoted and 4 won gives 40 percent.
        figures.Add(new AnFigure("q2o", "Quotation to order", An.PctOf(Sum(p["won"]), Sum(p["quoted"])), "pct"));
        // The unit "days" tells the client that turnaround is an average in days, not a count.
        figures.Add(new AnFigure("turnaround", "Average days to quote", Sum(p["turnaround"]), "days"));
        // Any overdue follow-up marks the figure bad.
        figures.Add(new AnFigure("overdue", "Follow-ups overdue", Sum(p["overdue"]), "count", null, Sum(p["overdue"]) > 0 ? "bad" : null));

        // A lookup name replaces the status code as the label when a STATUS entry matches.
        // Otherwise the status itself is shown.
        var byStatus = await RowsAsync(conn,
            "SELECT COALESCE(st.name, q.status) AS label, q.status AS key, COUNT(*) AS n FROM sa_enquiry q\r\n" +
            "LEFT JOIN sa_lookup st ON st.company_id = q.company_id AND st.kind = 'STATUS' AND upper(st.code) = q.status AND NOT st.is_deleted\r\n" +
            "WHERE q.company_id = @C AND NOT q.is_deleted AND q.receipt_date BETWEEN @From AND @To AND " + ScopeSql("q") + " GROUP BY 1, 2", args, ct);
        blocks.Add(An.Block("status", "Enquiries by status", "donut", ["Enquiries"], ["count"], An.Top(byStatus.Select(r => Row(r, "key", "label", "n")), 5)));

        // Won is counted per source alongside the total, so each bar pairs enquiries with wins
        // from that source.
        var bySource = await RowsAsync(conn,
            "SELECT COALESCE(src.name, q.source_code) AS label, q.source_code AS key, COUNT(*) AS n, COUNT(*) FILTER (WHERE q.status = 'WON') AS won FROM sa_enquiry q\r\n" +
            "LEFT JOIN sa_lookup src ON src.company_id = q.company_id AND src.kind = 'SOURCE' AND upper(src.code) = upper(q.source_code) AND NOT src.is_deleted\r\n" +
            "WHERE q.company_id = @C AND NOT q.is_deleted AND q.receipt_date BETWEEN @From AND @To AND " + ScopeSql("q") + " GROUP BY 1, 2", args, ct);
        blocks.Add(An.Block("source", "Enquiries by source", "bars", ["Enquiries", "Won"], ["count", "count"], An.Top(bySource.Select(r => Row(r, "key", "label", "n", "won")), 8), 1));

        var (pkeys, pdaily) = An.Periods(a.From, a.To);
        var pbyDay = await RowsAsync(conn,
            $"SELECT {An.PeriodSql("q.receipt_date", pdaily)} AS k, COUNT(*) AS raised, COUNT(*) FILTER (WHERE q.status = 'WON') AS won FROM sa_enquiry q\r\n" +
            "WHERE q.company_id = @C AND NOT q.is_deleted AND q.receipt_date BETWEEN @From AND @To AND " + ScopeSql("q") + " GROUP BY 1", args, ct);
        // Grouping by the period expression gives one row per key, so the dictionary does not meet
        // a duplicate.
        var pmap = pbyDay.ToDictionary(r => (string)r["k"]!);
        // As in the activity trend, periods with no enquiries are filled with zero rows.
        blocks.Add(An.Block("trend", pdaily ? "Enquiries raised and won by day" : "Enquiries raised and won by month", "column", ["Raised", "Won"], ["count", "count"],
            pkeys.Select(k => pmap.TryGetValue(k, out var r) ? An.Row(k, k, [Sum(r["raised"]), Sum(r["won"])]) : An.Row(k, k, new decimal[2])).ToList()));

        // Both LOST and CLOSED enquiries are counted here. An enquiry with no reason code gets the
        // label "No reason" and an empty key, so such enquiries form one group.
        var byLost = await RowsAsync(conn,
            "SELECT COALESCE(lr.name, q.lost_reason_code, 'No reason') AS label, COALESCE(q.lost_reason_code, '') AS key, COUNT(*) AS n FROM sa_enquiry q\r\n" +
            "LEFT JOIN sa_lookup lr ON lr.company_id = q.company_id AND lr.kind = 'LOST_REASON' AND upper(lr.code) = upper(q.lost_reason_code) AND NOT lr.is_deleted\r\n" +
            "WHERE q.company_id = @C AND NOT q.is_deleted AND q.status IN ('LOST','CLOSED') AND q.receipt_date BETWEEN @From AND @To AND " + ScopeSql("q") + " GROUP BY 1, 2", args, ct);
        blocks.Add(An.Block("lost", "Why enquiries were lost", "donut", ["Enquiries"], ["count"], An.Top(byLost.Select(r => Row(r, "key", "label", "n")), 5)));

        // The age band ignores the requested range: it covers every open enquiry and measures days
        // since receipt up to CURRENT_DATE. For example, 10 days falls in "8-14 days" and 31 days
        // in "Over 30 days".
        var byAge = await RowsAsync(conn,
            "SELECT band AS label, band AS key, COUNT(*) AS n FROM (SELECT CASE WHEN CURRENT_DATE - q.receipt_date <= 7 THEN '0-7 days' WHEN CURRENT_DATE - q.receipt_date <= 14 THEN '8-14 days' WHEN CURRENT_DATE - q.receipt_date <= 30 THEN '15-30 days' ELSE 'Over 30 days' END AS band\r\n" +
            "  FROM sa_enquiry q WHERE q.company_id = @C AND NOT q.is_deleted AND q.status IN ('NEW','UNDER_REVIEW','QUOTATION_REQUESTED','QUOTED','UNDER_NEGOTIATION') AND " + ScopeSql("q") + ") x GROUP BY band", args, ct);
        // Bands are sorted by this list, since grouping returns them in no set order; a label must
        // match one of these exactly.
        var order = new[] { "0-7 days", "8-14 days", "15-30 days", "Over 30 days" };
        // A label not in the order list gets index -1 and would sort before every band.
        blocks.Add(An.Block("ageing", "Open enquiries by age", "bars", ["Enquiries"], ["count"],
            byAge.OrderBy(r => Array.IndexOf(order, (string)r["label"]!)).Select(r => Row(r, "key", "label", "n")).ToList()));

        // The empty flag here rests only on the count of enquiries received in the range.
        return Results.Ok(new AnResult("sales-activity-pipeline", a.From.ToString("yyyy-MM-dd"), a.To.ToString("yyyy-MM-dd"), figures, blocks,
            Sum(p["total"]) == 0));
    }
}
