/*
 * Sends service-visit notifications, exports visits as an iCalendar file, and renders
 * service-contract PDFs. RunNotificationsAsync reads company settings once, then sends crew
 * reminders for visits starting soon and, from the digest hour on, daily digests to crew, to
 * supervisors ("svc.approve") and to billers ("svc.bill"), each narrowed to the branches that
 * recipient may see. It returns how many reminders and digests it sent. CalendarIcsAsync checks
 * the requested range, loads visits limited to the caller's branches (and, when asked, to their
 * own teams), and writes each one as a VEVENT. RenderScPdfAsync picks a print template, applies
 * the brand theme to its layout, and hands the parsed layout to TemplatePdf.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using NpgsqlTypes;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{

    /// <summary>
    /// Every helper call passes a null transaction. Reminders count each visit that reached at
    /// least one recipient, and digests count each user notified.
    /// </summary>
    internal static async Task<ScNotifyRunResult> RunNotificationsAsync(NpgsqlConnection conn,
        Guid companyId, DateTime now, CancellationToken ct)
    {
        // Settings switch both sections: NotifyCrewMinutesBefore of 0 or less turns reminders off,
        // and DailyDigest plus DailyDigestHour control the digests.
        var s = await LoadSettingsAsync(conn, companyId, ct);
        var today = DateOnly.FromDateTime(now);
        var reminders = 0;
        var digests = 0;
        string? line;

        // Crew reminders: today's planned visits that start in the next N minutes, capped at midnight.
        if (s.NotifyCrewMinutesBefore > 0)
        {
            var time = TimeOnly.FromDateTime(now);
            var to = time.AddMinutes(s.NotifyCrewMinutesBefore);
            // TimeOnly.AddMinutes wraps past midnight, so with now 23:50 and 30 minutes the end
            // becomes 00:20, which is below 23:50 and is clamped to 23:59. Without the clamp,
            // BETWEEN 23:50 AND 00:20 would match nothing.
            if (to < time) to = new TimeOnly(23, 59);
            // Only PLANNED visits dated today on ACTIVE contracts, with a time inside the
            // inclusive window, are picked up. A visit with no scheduled time fails BETWEEN and
            // gets no reminder.
            var soon = (await conn.QueryAsync<(Guid Id, Guid? TeamId, string T)>(new CommandDefinition(
                @"SELECT v.id, v.team_id, to_char(v.scheduled_time, 'HH24:MI') FROM sc_visit v JOIN sc_contract c ON c.id = v.contract_id AND c.status = 'ACTIVE'
WHERE v.company_id = @C AND NOT v.is_deleted AND v.status = 'PLANNED' AND v.scheduled_date = @D AND v.scheduled_time BETWEEN @F AND @T",
                new { C = companyId, D = today, F = time, T = to }, cancellationToken: ct))).ToList();
            foreach (var v in soon)
            {
                (line, _, var branch) = await VisitLineAsync(conn, null, v.Id, ct);
                var crew = await CrewUsersAsync(conn, null, companyId, v.TeamId, ct);
                // Crew members are kept only if WhoMaySeeAsync allows them for the visit's branch.
                // When nobody is left, nothing is sent and the visit is not counted.
                var recipients = await WhoMaySeeAsync(conn, null, companyId, crew, branch, ct);
                if (recipients.Count == 0) continue;
                await Notifier.NotifyAsync(conn, null, companyId, recipients, KindVisit, $"Starts at {v.T}: {line}",
                    "Your next visit.", $"/service/visits/{v.Id}", null, ct);
                reminders += 1;
            }
        }

        // Crew/supervisor/biller digests: not before the scheduled hour.
        if (s.DailyDigest && now.Hour >= s.DailyDigestHour)
        {
            // From here, line holds the day's date label shared by all digest titles.
            line = Dmy(today);
            // The CTE joins team leaders and team members that have an app user, and UNION drops
            // duplicates. The result is one row per user and contract branch, with the count of
            // distinct planned visits today and the earliest HH24:MI time, which sorts correctly
            // as text because it is zero-padded.
            var perUserBranch = (await conn.QueryAsync<(Guid UserId, Guid? Branch, int Cnt, string? First)>(new CommandDefinition(
                @"WITH crew_user AS (
  SELECT t.id AS team_id, e.app_user_id AS user_id FROM sc_team t JOIN employee e ON e.id = t.leader_id WHERE t.company_id = @C AND NOT t.is_deleted AND e.app_user_id IS NOT NULL
  UNION
  SELECT m.team_id, e.app_user_id FROM sc_team_member m JOIN employee e ON e.id = m.employee_id WHERE m.company_id = @C AND NOT m.is_deleted AND e.app_user_id IS NOT NULL
)
SELECT cu.user_id, c.branch_id, count(DISTINCT v.id)::int, min(to_char(v.scheduled_time, 'HH24:MI'))
FROM crew_user cu JOIN sc_visit v ON v.team_id = cu.team_id AND NOT v.is_deleted AND v.status = 'PLANNED' AND v.scheduled_date = @D
JOIN sc_contract c ON c.id = v.contract_id AND c.status = 'ACTIVE'
GROUP BY cu.user_id, c.branch_id",
                new { C = companyId, D = today }, cancellationToken: ct))).ToList();
            var techBranches = await ReadBranchesOfAsync(conn, null, companyId,
                perUserBranch.Select(x => x.UserId), ct);
            foreach (var u in perUserBranch.GroupBy(x => x.UserId))
            {
                // Only rows whose branch the user may see are kept. For example, rows (A, 2,
                // 09:00) and (B, 1, 07:30) with only A allowed give a count of 2, first visit at
                // 09:00.
                var mine = u.Where(x => Inside(techBranches[u.Key], x.Branch)).ToList();
                int cnt = mine.Sum(x => x.Cnt);
                // A user whose visits all fall in branches they can't see gets no digest.
                if (cnt == 0) continue;
                var firstT = mine.Select(x => x.First).Where(x => x is not null).OrderBy(x => x).FirstOrDefault();
                await Notifier.NotifyAsync(conn, null, companyId, [u.Key], KindDigest,
                    $"Your visits today ({line})", $"{cnt} visit(s){(firstT is null ? "" : $", the first at {firstT}")}.", "/service/my-day",
                    null, ct);
                digests += 1;
            }

            // Overdue means any earlier date still PLANNED or IN_PROGRESS on an ACTIVE or ON_HOLD
            // contract. Missed looks only at yesterday and does not filter on contract status.
            var overdueBy = (await conn.QueryAsync<(Guid? Branch, int Cnt)>(new CommandDefinition(
                @"SELECT c.branch_id, count(*)::int FROM sc_visit v JOIN sc_contract c ON c.id = v.contract_id AND c.status IN ('ACTIVE','ON_HOLD')
WHERE v.company_id = @C AND NOT v.is_deleted AND v.status IN ('PLANNED','IN_PROGRESS') AND v.scheduled_date < @D
GROUP BY c.branch_id",
                new { C = companyId, D = today }, cancellationToken: ct))).ToList();
            var missedBy = (await conn.QueryAsync<(Guid? Branch, int Cnt)>(new CommandDefinition(
                @"SELECT c.branch_id, count(*)::int FROM sc_visit v JOIN sc_contract c ON c.id = v.contract_id
WHERE v.company_id = @C AND NOT v.is_deleted AND v.status = 'MISSED' AND v.scheduled_date = @Y
GROUP BY c.branch_id",
                new { C = companyId, Y = today.AddDays(-1) }, cancellationToken: ct))).ToList();
            var supervisors = await UsersWithPermAsync(conn, null, companyId, "svc.approve", ct);
            var supBranches = await ReadBranchesOfAsync(conn, null, companyId, supervisors, ct);
            foreach (var u in supervisors)
            {
                // Counts are summed over the supervisor's visible branches. For example, overdue
                // A=3, B=2 and missed A=1 with only A visible gives 3 overdue and 1 missed.
                int overdue = overdueBy.Where(x => Inside(supBranches[u], x.Branch)).Sum(x => x.Cnt);
                int missed = missedBy.Where(x => Inside(supBranches[u], x.Branch)).Sum(x => x.Cnt);
                // A supervisor with nothing overdue or missed gets no digest.
                if (overdue + missed == 0) continue;
                await Notifier.NotifyAsync(conn, null, companyId, [u], KindDigest, $"Visits needing attention ({line})",
                    $"{overdue} overdue (not done, date passed), {missed} missed yesterday.", "/service/calendar", null, ct);
                digests += 1;
            }

            // Biller lookups run only when at least one billing period is due.
            var due = await DueBillingsAsync(conn, companyId, today, null, ct);
            if (due.Count > 0)
            {
                var billers = await UsersWithPermAsync(conn, null, companyId, "svc.bill", ct);
                var billBranches = await ReadBranchesOfAsync(conn, null, companyId, billers, ct);
                foreach (var u in billers)
                {
                    // Each due item's "branchId" is read with as Guid?, so a value that is not a
                    // Guid reaches Inside as null.
                    var n = due.Count(d => Inside(billBranches[u], d["branchId"] as Guid?));
                    if (n == 0) continue;
                    await Notifier.NotifyAsync(conn, null, companyId, [u], KindDigest, $"Contract invoices due ({line})",
                        $"{n} billing period(s) ready to invoice.", "/service/billing", null, ct);
                    digests += 1;
                }
            }
        }

        return new ScNotifyRunResult(reminders, digests);
    }

    // Calendar feed .ics: a lean inline writer (CRLF folding, escaping). Scope: the caller's branches;
    // mine=1 = teams they lead or belong to.
    public static async Task<IResult> CalendarIcsAsync(string? from, string? to, Guid? teamId, Guid? contractId,
        Guid? visitId, bool? mine, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Gate returns an error result when the entitlements block the feature, and that result is
        // returned as is.
        if (Gate(ent) is { } blocked) return blocked;
        // Without parameters, the window runs from today to 30 days later.
        var f = Today();
        var t = Today().AddDays(30);
        var fs = Blank(from);
        if (fs is not null && !TryDate(fs, out f)) return ApiErrors.Validation("from must be yyyy-MM-dd.");
        var ts = Blank(to);
        if (ts is not null && !TryDate(ts, out t)) return ApiErrors.Validation("to must be yyyy-MM-dd.");
        // Both dates are inclusive. An end before the start, or more than 400 days after it, is
        // rejected. This check also applies when a single visitId is requested.
        if (t < f || t.DayNumber - f.DayNumber > 400) return ApiErrors.Validation("Choose a range of at most about a year.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        Guid[]? teams = null;
        // The query finds teams the user leads or is an active member of. If there are none, the
        // result is an empty array rather than null, so ANY(@Teams) matches nothing and the
        // calendar comes out empty.
        if (mine == true)
            teams = (await conn.QueryAsync<Guid>(new CommandDefinition(
                @"SELECT DISTINCT t.id FROM sc_team t LEFT JOIN sc_team_member m ON m.team_id = t.id AND NOT m.is_deleted
JOIN employee e ON e.app_user_id = @U AND e.company_id = @C AND NOT e.is_deleted AND (e.id = t.leader_id OR e.id = m.employee_id)
WHERE t.company_id = @C AND NOT t.is_deleted",
                new { C = companyId, U = userId }, cancellationToken: ct))).ToArray();
        // A visitId replaces the date range. Team, contract, own-team and branch filters are
        // applied together, and the rows are ordered by date then time, with untimed visits last,
        // up to 3000 rows.
        var rows = (await conn.QueryAsync<(Guid Id, DateOnly Date, TimeOnly? Time, int Dur, string Customer, string? Site,
                string? Address, string? Area, string? Phone, string Service, string Contract, string? Team, string VStatus, string CheckJson)>(
            new CommandDefinition(
                @"SELECT v.id, v.scheduled_date, v.scheduled_time, v.duration_minutes, p.name, st.name, st.address, st.area, COALESCE(st.contact_phone, p.phone),
       s.description, c.contract_no, t.name, v.status, v.checklist::text
FROM sc_visit v JOIN party p ON p.id = v.party_id JOIN sc_contract_service s ON s.id = v.service_id JOIN sc_contract c ON c.id = v.contract_id
LEFT JOIN sc_site st ON st.id = v.site_id LEFT JOIN sc_team t ON t.id = v.team_id
WHERE v.company_id = @C AND NOT v.is_deleted AND v.status IN ('PLANNED','IN_PROGRESS','DONE')
  AND (@V::uuid IS NOT NULL AND v.id = @V OR @V::uuid IS NULL AND v.scheduled_date BETWEEN @F AND @T)
  AND (@Team::uuid IS NULL OR v.team_id = @Team) AND (@K::uuid IS NULL OR v.contract_id = @K) AND (@Teams::uuid[] IS NULL OR v.team_id = ANY(@Teams))" + BranchIn(await ReadBranchesAsync(scope, ct), "c.branch_id") +
                @"
ORDER BY v.scheduled_date, v.scheduled_time NULLS LAST LIMIT 3000",
                new { C = companyId, V = visitId, F = f, T = t, Team = teamId, K = contractId, Teams = teams }, cancellationToken: ct))).ToList();
        // The same crew-reminder setting decides whether each event gets a VALARM.
        var minutes = (await LoadSettingsAsync(conn, companyId, ct)).NotifyCrewMinutesBefore;   // VALARM per visit when reminders are on
        var calName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT name FROM company WHERE id = @C", new { C = companyId }, cancellationToken: ct)) ?? "Talroria";

        var ics = new IcsWriter();
        ics.Line("BEGIN:VCALENDAR");
        ics.Line("VERSION:2.0");
        ics.Line("PRODID:-//Talroria//Service Contracts//EN");
        ics.Line("CALSCALE:GREGORIAN");
        ics.Line("METHOD:PUBLISH");
        ics.Line("X-WR-CALNAME:" + IcsWriter.Escape(calName + " visits"));
        // One UTC stamp is shared by every event in this feed.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        foreach (var v in rows)
        {
            ics.Line("BEGIN:VEVENT");
            // The UID is built from the visit id, so re-fetching the feed updates existing events
            // instead of duplicating them.
            ics.Line($"UID:{v.Id:N}@talroria-service");
            ics.Line("DTSTAMP:" + stamp);
            if (v.Time is { } tm)
            {
                // timed visits are emitted as floating local time: exact HH:MM for crew
                var start = v.Date.ToDateTime(tm);
                // With no TZID and no Z, clients show the time as written in their own zone.
                ics.Line("DTSTART:" + start.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
                // The end is the start plus the duration, for example 09:30 plus 90 minutes ends
                // at 11:00.
                ics.Line("DTEND:" + start.AddMinutes(v.Dur).ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
            }
            else
            {
                // An untimed visit becomes an all-day event, and its DTEND is the exclusive next
                // day.
                ics.Line("DTSTART;VALUE=DATE:" + v.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                ics.Line("DTEND;VALUE=DATE:" + v.Date.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            }
            ics.Line("SUMMARY:" + IcsWriter.Escape($"{v.Service} - {v.Customer}{(v.Site is null ? "" : $" ({v.Site})")}"));
            var location = string.Join(", ", new[] { v.Site, v.Address, v.Area }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (location.Length > 0) ics.Line("LOCATION:" + IcsWriter.Escape(location));
            var checks = JsonStrings(null); // default = no checklist
            // Only non-empty "text" values of the checklist items are kept. Malformed JSON is
            // swallowed, so one bad checklist doesn't fail the whole feed.
            try { checks = JsonSerializer.Deserialize<List<Dictionary<string, object?>>>(v.CheckJson, Json)?.Select(x => x.GetValueOrDefault("text")?.ToString() ?? "")
                .Where(x => x.Length > 0).ToList() ?? []; } catch (JsonException) { }
            var desc = $"Contract {v.Contract}{(v.Team is null ? "" : $", crew {v.Team}")}{(v.Phone is null ? "" : $", contact {v.Phone}")}" +
                       (checks.Count == 0 ? "" : "\nChecklist: " + string.Join("; ", checks));
            ics.Line("DESCRIPTION:" + IcsWriter.Escape(desc));
            // DONE visits are marked CONFIRMED, and PLANNED or IN_PROGRESS visits are marked
            // TENTATIVE.
            ics.Line("STATUS:" + (v.VStatus == "DONE" ? "CONFIRMED" : "TENTATIVE"));
            if (minutes > 0 && v.VStatus != "DONE")
            {
                ics.Line("BEGIN:VALARM");
                ics.Line("ACTION:DISPLAY");
                ics.Line("DESCRIPTION:" + IcsWriter.Escape($"{v.Service} - {v.Customer}"));
                // Timed visits alarm the configured minutes before their start. All-day visits
                // alarm 480 minutes before the all-day start.
                ics.Line($"TRIGGER:-PT{(v.Time is null ? 480 : minutes)}M");
                ics.Line("END:VALARM");
            }
            ics.Line("END:VEVENT");
        }
        ics.Line("END:VCALENDAR");
        // Single-visit exports are named visit.ics, and ranges use their ISO dates in the name.
        var name = visitId is not null ? "visit.ics" : $"visits-{Iso(f)}-to-{Iso(t)}.ics";
        return Results.File(Encoding.UTF8.GetBytes(ics.ToString()), "text/calendar; charset=utf-8", name);
    }

    // Renders a service-contract document through the print layout engine, with the brand theme
    // applied before parsing. Null when no template of that docType exists.
    internal static async Task<byte[]?> RenderScPdfAsync(NpgsqlConnection conn, Guid companyId, string docType,
        TemplateData data, string? format, string? lang, CancellationToken ct)
    {
        // The Arabic flag is set when lang equals "ar", ignoring case.
        var chosen = await TemplatesApi.ResolveTemplateIdAsync(conn, companyId, docType, format,
            string.Equals(lang, "ar", StringComparison.OrdinalIgnoreCase), ct);
        // An id resolved above is used directly, otherwise the match is by docType. The default
        // template is preferred, then the company's own over the shared one. IsBase is true for
        // the shared template with no company.
        var t = await conn.QuerySingleOrDefaultAsync<(string Layout, bool IsBase)?>(new CommandDefinition(
            @"SELECT layout::text, (company_id IS NULL) FROM print_template
WHERE kind = 'DOCUMENT' AND NOT is_deleted AND (company_id = @CompanyId OR company_id IS NULL)
  AND ((@Chosen IS NOT NULL AND id = @Chosen) OR (@Chosen IS NULL AND doc_type = @DocType))
ORDER BY is_default DESC, company_id NULLS LAST LIMIT 1",
            new { CompanyId = companyId, Chosen = chosen, DocType = docType }, cancellationToken: ct));
        if (t is null) return null;
        // The theme is applied to the layout text before it is parsed.
        var layoutJson = await BrandTheme.ApplyAsync(conn, companyId, t.Value.Layout, t.Value.IsBase, ct);
        // The parsed document stays alive until rendering finishes and is disposed when the method
        // returns.
        using var layoutDoc = System.Text.Json.JsonDocument.Parse(layoutJson);
        return await TemplatePdf.RenderAsync(layoutDoc.RootElement, data, ct);
    }
}
