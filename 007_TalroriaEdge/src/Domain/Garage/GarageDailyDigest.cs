using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One garage's daily digest, gathered once from the same
/// queries the reports and the day close use, and handed to the printable and to the
/// digest API.
///
/// Money is management data here: every amount is null for a caller who may not see
/// prices, and the day's expenses also need cost access. The counts — workshop, people,
/// stock, booked work for tomorrow and the items asking for attention — stay visible to
/// the whole garage. <see cref="Compose"/> decides the headline purely from the day's
/// figures, so there is no second opinion to drift from.
/// </summary>
public static class GarageDailyDigest
{
    /// <summary>Section keys that may be requested. An unknown key is a 422.</summary>
    public static readonly IReadOnlyList<string> SectionKeys =
        ["money", "workshop", "people", "stock", "tomorrow", "attention"];

    // The same ratio for every language — never translated.
    public const decimal StrongRatio = 1.15m;
    /// <summary>
    /// The thresholds are shared by the English and Arabic headlines, so both languages always
    /// agree on the mode.
    /// </summary>
    public const decimal SlowRatio = 0.75m;

    // Canonical wording for the debrief clauses; Arabic names the weekday.
    private static readonly string[] ArWeekdays =
        ["الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت"];

    public const string AttentionDayNotClosed = "DAY_NOT_CLOSED";
    public const string AttentionMoneyProblems = "MONEY_PROBLEMS";
    public const string AttentionLate = "LATE_CARS";
    public const string AttentionWaiting = "WAITING_ANSWERS";
    public const string AttentionStock = "STOCK_SHORT";
    public const string AttentionUnlinked = "UNLINKED_BOOKINGS";

    // How many stock / booking lines ride along; the count is always the full set.
    private const int ShortList = 5;
    // The day-close event that holds the counted-cash breakdown (GarageDayCloseApi).
    private const string CloseEvent = "garage.day.close";

    public static string Day(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static async Task<DigestModel> BuildAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, DateOnly day,
        DigestAccess access, CancellationToken ct, TimeZoneInfo? zone = null)
    {
        bool prices    = access.CanSeePrices;
        // Expenses need both rights. Cost access without price access still hides them.
        bool cost      = access.CanSeePrices && access.CanSeeCost;
        bool allBranches = access.AllBranches;
        Guid[] allowed = access.AllowedBranchIds.ToArray();

        var scope = await GarageReportScope.CreateAsync(conn, tx, companyId,
            new ReportAsOf(null, day, null), zone, null, ct);
        var notes = scope.NewNotes();

        var d = await GarageDashboardQueries.LoadAsync(
            conn, tx, companyId, scope, new DashboardRequest(scope.FirstOfLastMonth, "ALL", 30, 5, false, false, false),
            allBranches, allowed, ct);
        string? cur = GarageReportScope.ForeignCurrencyNote(d.ForeignDocuments);
        if (cur is not null) notes.Add(cur);

        // Reports: the same fact-table totals every money report agrees on.
        var back = day.AddDays(-7);
        var insuranceJobs = await GarageSalesReports.InsuranceJobIdsAsync(conn, tx, companyId,
            scope.InsuranceInstalled, ct);
        // Sales and jobs are loaded from day-7 through the day. Headline needs exactly that span
        // for the seven-day average and the same-weekday comparison.
        var sales = await GarageSalesReports.LoadAsync(conn, tx, companyId, back, day, scope.Currency,
            allBranches, allowed, "ALL", insuranceJobs, ct);
        var jobs = await GarageSalesReports.LoadJobsAsync(conn, tx, companyId, back, day, scope,
            allBranches, allowed, "ALL", insuranceJobs, ct);
        var money = GarageSalesReports.DayTotals(sales, day);

        // The day-close breakdown — refunds cash out, the counted drawer.
        var close = await GarageDayClose.LoadAsync(conn, tx, companyId, day, scope.Currency,
            null, allBranches, allowed, ct, null);
        // Refunds come from the counted-drawer breakdown and are subtracted from collected money
        // when the digest is built.
        decimal refunds = close.Modes.Sum(m => m.Refunds);
        decimal onAccount = sales.OnAccount.Where(o => o.Day == day).Sum(o => o.Amount);
        decimal receipts = sales.Payments.Where(p => p.Day == day && p.Source == "RECEIPT")
            .Sum(p => p.Amount);
        var (closes, shortOver) = await DayClosesAsync(conn, tx, companyId, day, ct);

        // Expenses submitted for the day, in the base currency only.
        decimal expenses = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(d.grand_total), 0) FROM doc d
            WHERE d.company_id = @C AND d.doc_type = 'EXP' AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
              AND d.doc_date = @Day::date AND btrim(d.currency) = @Base AND (@All OR d.branch_id = ANY(@Allowed))
            """,
            new { C = companyId, Day = day.ToDateTime(TimeOnly.MinValue), Base = scope.Currency,
                  All = allBranches, Allowed = allowed },
            transaction: tx, cancellationToken: ct));

        // Register activity is read from the day-close totals, not from the sales facts.
        bool register = close.Receipts > 0 || close.Refunds > 0;
        // The warning needs register activity and no close. It also needs the day to be today or
        // earlier, so a future day with entered receipts raises nothing.
        bool dayNotClosed = register && closes == 0 && day <= scope.Today;

        // ---- Money: management only -----------------------------------------
        var digestMoney = new Talroria.Contracts.DigestMoney(
            Mask(money.Net, prices), Mask(money.Vat, prices), Mask(money.Total, prices),
            Mask(money.Collected - refunds, prices),
            money.ByMode.Select(m => new DigestAmountByMode(m.Mode, Mask(m.Amount, prices))).ToList(),
            Mask(refunds, prices), close.Refunds, Mask(onAccount, prices), Mask(receipts, prices),
            closes > 0 ? Mask(shortOver, prices) : null,
            closes, closes > 0, Mask(expenses, cost));

        // ---- Workshop: what came back is operational ---------------------------
        // Turnaround: the deliveries that closed on the day, received-to-picked-up in
        // calendar days, never negative.
        var deliveries = jobs.Deliveries.Where(j => j.Day == day).ToList();
        // Each delivery counts whole calendar days from receipt to pickup, clamped at zero. A car
        // received on the 3rd and picked up on the 5th counts 2, and a pickup dated before receipt
        // counts 0.
        decimal? turnaround = GarageReportMath.AverageDays(
            deliveries.Select(j => Math.Max(0, j.Day.DayNumber - j.ReceivedDate.DayNumber)).ToList());
        var late = d.LateCars ?? [];
        int comebacks = await GarageComebacks.CountAsync(conn, tx, companyId, day, day,
            allBranches, allowed, ct);
        int answers = await ApprovalsAnsweredAsync(conn, tx, companyId, scope, day, allBranches, allowed, ct);
        // A dashboard without a WIP tile reports zero cars in progress.
        int inWip = d.Tiles.FirstOrDefault(t => t.Key == "WIP")?.Count ?? 0;
        int waiting = d.NotInvoiced.Jobs;
        var digestWorkshop = new DigestWorkshop(
            jobs.ReceivedDays.Count(x => x == day),
            deliveries.Count,
            inWip,
            waiting,
            Mask(d.NotInvoiced.Total, prices),
            d.BoardOverdue,
            late.Select(r => new DigestCar(r.Plate, r.DocNo, r.PartyName, r.OverdueDays ?? 0)).ToList(),
            comebacks,
            d.AwaitingJobs,
            answers,
            turnaround);

        // ---- People: attendance and rates are everyone's, sales are not --------
        var techs = new List<DigestTechnician>();
        decimal totalClocked = 0m, totalSold = 0m;
        decimal? totalEff = null;
        if (scope.ClockInstalled)
        {
            var p = await GarageProductivity.LoadAsync(conn, tx, companyId, scope.Clock, day, day,
                allBranches, allowed, ct);
            // Technicians with neither clocked nor sold hours on the day are left off the list.
            // The totals still come from the productivity report as a whole.
            techs = p.Technicians
                .Where(t => t.ClockedHours > 0 || t.SoldHours > 0)
                .Select(t => new DigestTechnician(t.Name, t.ClockedHours, t.SoldHours, t.EfficiencyPct))
                .ToList();
            totalClocked = p.TotalClockedHours; totalSold = p.TotalSoldHours; totalEff = p.TotalEfficiencyPct;
        }
        else notes.Add("PRODUCTIVITY_NOT_AVAILABLE");

        // The currency's decimal count travels in the model so amounts can be formatted
        // consistently downstream.
        int decimals = await GarageStaffPerformance.CurrencyDecimalsAsync(conn, tx, scope.Currency, ct);
        var adv = await GarageStaffPerformance.AdvisorsAsync(conn, tx, companyId, scope, day, day, decimals,
            allBranches, allowed, ct);
        // Sales without an advisor and advisors with no invoicing are excluded. Ties on the amount
        // go to the name compared without case, so the pick is stable.
        var top = adv.Where(a => a.AdvisorId is not null && a.Invoiced > 0)
            .OrderByDescending(a => a.Invoiced).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        var digestPeople = new DigestPeople(
            scope.ClockInstalled, techs, totalClocked, totalSold, totalEff,
            top is null ? null : new DigestAdvisor(top.Name, top.CheckIns, Mask(top.Invoiced, prices)));

        // ---- Stock: operational, and what needs to be ordered ------------------
        var shortfalls = (await GarageStockReservation.ShortfallsAsync(conn, tx, companyId, ct))
            .OrderBy(w => w.Available).ToList();     // most negative first, so the screen can lead with it
        var overview = await GarageOverview.LoadAsync(conn, tx, companyId, day, allBranches, allowed, ct);
        // The count is the full shortfall set, while only the first five lines, most negative
        // first, are listed.
        var digestStock = new DigestStock(shortfalls.Count,
            shortfalls.Take(ShortList).Select(w => new DigestStockLine(
                w.ItemCode, w.ItemName, GarageStockReservation.Text(w.Needed),
                GarageStockReservation.Text(w.OnHand), w.Negative)).ToList(),
            overview.LowStockItems);

        // ---- Tomorrow: booked work, local (tomorrow) and untied (reminders) ----
        var rem = await GarageRemindersApi.LoadAsync(conn, companyId, allBranches, allowed,
            scope.Clock, day, day.AddDays(7), includeHidden: false, ct);
        var tomorrowBookings = rem.TomorrowBookings;
        // Tomorrow is the day after the digest day, not the day after the current clock date.
        var digestTomorrow = new DigestTomorrow(Day(day.AddDays(1)),
            tomorrowBookings.Count,
            tomorrowBookings.Take(ShortList).Select(b => new DigestBooking(
                LocalTime(scope, b.StartsAt), b.CustomerName, b.Plate, b.Complaint)).ToList(),
            rem.Rows.Count);

        // ---- Attention: what needs a decision ---------------------------------
        int problems = (await JobConsistency.ProblemJobIdsAsync(conn, tx, companyId,
            scope.Clock.FirstOfLastMonth, allBranches, allowed, ct, 300)).Count;
        // Unlinked bookings are those marked arrived without a job, within the garage's local day
        // converted to UTC bounds.
        int unlinked = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            """
            SELECT count(*)::int FROM garage_booking b
            WHERE b.company_id = @C AND NOT b.is_deleted AND b.status = 'ARRIVED' AND b.converted_job_id IS NULL
              AND b.starts_at >= @S AND b.starts_at < @E
            """,
            new { C = companyId, S = scope.DayBoundsUtc(day).Start.UtcDateTime,
                  E = scope.DayBoundsUtc(day).End.UtcDateTime },
            transaction: tx, cancellationToken: ct));

        var items = new List<DigestAttentionItem>();
        // Zero counts are never added, so the attention list holds only items that need a
        // decision.
        void add(string code, int count) { if (count > 0) items.Add(new DigestAttentionItem(code, count)); }
        // The unclosed day is a yes/no condition and is reported as a count of 1.
        add(AttentionDayNotClosed, dayNotClosed ? 1 : 0);
        add(AttentionMoneyProblems, problems);
        add(AttentionLate, d.BoardOverdue);
        add(AttentionWaiting, d.AwaitingJobs);
        add(AttentionStock, shortfalls.Count);
        add(AttentionUnlinked, unlinked);
        var digestAttention = new DigestAttention(problems, dayNotClosed, unlinked, items);

        var headline = Headline(day, scope.Currency, prices, jobs, sales);
        // A missing company row yields an empty name rather than null.
        string name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT name FROM company WHERE id = @C", new { C = companyId },
            transaction: tx, cancellationToken: ct)) ?? "";

        return new DigestModel(
            Day(day), day.DayOfWeek.ToString(), name, scope.Currency, decimals,
            AmountsHidden: !prices, scope.AsOf.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            headline, digestMoney, digestWorkshop, digestPeople, digestStock, digestTomorrow,
            digestAttention, notes);
    }

    /// <summary>A value the caller is not allowed to see is null, never zero.</summary>
    private static decimal? Mask(decimal value, bool canSee) => canSee ? value : null;

    /// <summary>
    /// A start time without an offset is read as UTC. An unparsable start time shows as an empty
    /// string instead of failing the digest.
    /// </summary>
    private static string LocalTime(GarageReportScope scope, string isoStartsAt) =>
        DateTimeOffset.TryParse(isoStartsAt, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var at)
            ? scope.LocalTime(at)
            : "";

    /// <summary>Every close of the day, counted once, with its shortage over. Only the
    /// latest audit row of each close is read, and a reopen is not counted. The variance
    /// of each mode is already signed over, so it is summed, never removed.</summary>
    private static async Task<(int Closes, decimal ShortOver)> DayClosesAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, DateOnly day, CancellationToken ct)
    {
        // DISTINCT ON keeps one row per close, the newest by time, with id breaking ties. A close
        // that was later reopened is therefore judged by its last audit row only.
        var rows = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT DISTINCT ON (a.entity_id) a.data::text
            FROM audit_log a
            WHERE a.company_id = @C AND a.event = @Event AND NOT a.is_deleted AND a.data->>'date' = @Day
            ORDER BY a.entity_id, a.at DESC, a.id DESC
            """,
            new { C = companyId, Event = CloseEvent, Day = Day(day) },
            transaction: tx, cancellationToken: ct))).ToList();

        // With no rows the result is (0, 0). The caller then reports the shortage over as null
        // rather than zero.
        int closes = 0;
        decimal over = 0m;
        foreach (var json in rows)
        {
            // A row whose JSON does not parse is neither counted as a close nor added to the
            // variance.
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // The latest row of a close being a reopen drops that close from the count and
                // from the shortage over.
                if (root.TryGetProperty("reopen", out var reopen) && reopen.ValueKind == JsonValueKind.True) continue;
                closes++;
                if (root.TryGetProperty("modes", out var modes) && modes.ValueKind == JsonValueKind.Array)
                    foreach (var m in modes.EnumerateArray())
                        if (m.TryGetProperty("variance", out var v) && v.ValueKind == JsonValueKind.Number)
                            over += v.GetDecimal();
            }
            catch (JsonException) { /* a malformed row is skipped */ }
        }
        return (closes, over);
    }

    /// <summary>Jobs with a line approval answered (approved or declined) during the day,
    /// counted once per job, by the decision's stored time, window via the shared scope.</summary>
    private static Task<int> ApprovalsAnsweredAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, GarageReportScope scope,
        DateOnly day, bool allBranches, Guid[] allowed, CancellationToken ct)
    {
        // The window is half-open, from the start of the local day up to but not including the
        // next one. An answer recorded exactly at midnight belongs to the following day.
        var (fromUtc, toUtc) = scope.DayBoundsUtc(day);
        return conn.ExecuteScalarAsync<int>(new CommandDefinition(
            """
            SELECT count(DISTINCT a.garage_job_id)::int
            FROM garage_line_approval a
            JOIN doc j ON j.id = a.garage_job_id
            WHERE a.company_id = @C AND NOT a.is_deleted AND a.decision IN ('APPROVED', 'DECLINED')
              AND a.recorded_at >= @S AND a.recorded_at < @E AND (@All OR j.branch_id = ANY(@Allowed))
            """,
            new { C = companyId, S = fromUtc.UtcDateTime, E = toUtc.UtcDateTime,
                  All = allBranches, Allowed = allowed },
            transaction: tx, cancellationToken: ct));
    }

    /// <summary>The single plain sentence that opens the page. Deterministic and
    /// computed from the already-agreed figures alone — no LLM, no network.</summary>
    private static DigestHeadline Headline(DateOnly day, string currency, bool prices,
        JobDayFacts jobs, SalesFacts sales)
    {
        int carsIn = jobs.ReceivedDays.Count(x => x == day);
        // The headline compares on payments collected only when the caller may see prices.
        // Otherwise it compares on cars delivered, so the mode and the percentage never reveal
        // money.
        var primary = prices
            ? (Func<DateOnly, decimal>)(x => sales.Payments.Where(p => p.Day == x).Sum(p => p.Amount))
            : (x => jobs.Deliveries.Count(j => j.Day == x));
        int carsOut = jobs.Deliveries.Count(j => j.Day == day);
        decimal collected = sales.Payments.Where(p => p.Day == day).Sum(p => p.Amount);
        // The window covers the seven days before the day and excludes the day itself. Index 7 is
        // the same weekday, so that day is counted both in the average and in the direct
        // comparison.
        var sevenDays = Enumerable.Range(1, 7).Select(i => primary(day.AddDays(-i))).ToList();

        return Compose(day, currency, prices, carsIn, carsOut, collected,
            metric: primary(day), sameWeekday: primary(day.AddDays(-7)),
            sevenDayAverage: sevenDays.Average());
    }

    /// <summary>Pure headline composition — the mode from the day's own figures:
    /// strong from 1.15× the prior 7-day average up, slow from 0.75× down, steady
    /// between, and quiet on a day with nothing at all. The comparison falls back to
    /// the same weekday when there is no prior week to average. Banker's rounding
    /// is not in play — the percentage is AwayFromZero, never ToEven.</summary>
    public static DigestHeadline Compose(DateOnly day, string currency, bool prices,
        int carsIn, int carsOut, decimal collected,
        decimal metric, decimal sameWeekday, decimal sevenDayAverage)
    {
        string weekday = day.DayOfWeek.ToString();
        // DayOfWeek runs from Sunday as 0, which matches the order of ArWeekdays.
        string ar = ArWeekdays[(int)day.DayOfWeek];
        string taken = $"{collected.ToString("N0", CultureInfo.InvariantCulture)} {currency}";

        // The quiet check comes before the baseline comparison. A day with nothing in, out or
        // collected is QUIET whatever the prior week looked like.
        if (carsIn == 0 && carsOut == 0 && collected == 0m)
            return new DigestHeadline("QUIET",
                "Quiet day: no cars in or out and nothing collected.",
                "يوم هادئ: لا سيارات دخلت أو خرجت ولا تحصيل.");

        // When the prior seven days average to zero, the same weekday becomes the baseline. With
        // an average of 0 and a same-weekday value of 400, the baseline is 400.
        decimal baseline = sevenDayAverage > 0m ? sevenDayAverage : sameWeekday;
        string mode;
        string labelEn, labelAr;
        // With no baseline at all, any positive metric counts as strong and zero counts as steady.
        // Nothing can be slow, because there is nothing to fall from.
        if (baseline <= 0m)
        {
            mode = metric > 0m ? "STRONG" : "STEADY";
            labelEn = mode == "STRONG" ? "Strong day" : "Steady day";
            labelAr = mode == "STRONG" ? "يوم قوي" : "يوم عادي";
        }
        else
        {
            // Both bounds are inclusive. Against a baseline of 1000, a metric of 1150 gives 1.15
            // and is STRONG, 750 gives 0.75 and is SLOW, and 1100 is STEADY.
            decimal ratio = metric / baseline;
            (mode, labelEn, labelAr) = ratio >= StrongRatio ? ("STRONG", "Strong day", "يوم قوي")
                : ratio <= SlowRatio ? ("SLOW", "Slow day", "يوم بطيء")
                : ("STEADY", "Steady day", "يوم عادي");
        }

        // The Arabic clause has no singular/plural switch and always uses the same noun form.
        var clauses = new List<string> { $"{carsOut} {(carsOut == 1 ? "car" : "cars")} out" };
        var clausesAr = new List<string> { $"خرجت {carsOut} سيارة" };
        if (prices)
        {
            clauses.Add($"{taken} collected");
            clausesAr.Add($"تم تحصيل {taken}");
        }

        string tail = "", tailAr = "";
        // The tail is left off when the same weekday had nothing, which also keeps the division
        // off zero.
        if (sameWeekday > 0m)
        {
            // The percentage is rounded half away from zero. A metric of 1005 against 1000 gives
            // 0.5, which rounds to +1% where ToEven would give 0. A change of -0.5 becomes -1%.
            decimal pct = Math.Round((metric - sameWeekday) / sameWeekday * 100m, 0, MidpointRounding.AwayFromZero);
            // Only positive values get an explicit "+". A negative value already carries its minus
            // from ToString, and zero prints as "0%".
            string sign = pct > 0 ? "+" : "";
            tail = $" ({sign}{pct.ToString("0", CultureInfo.InvariantCulture)}% vs last {weekday})";
            tailAr = $" ({sign}{pct.ToString("0", CultureInfo.InvariantCulture)}% مقارنة بـ{ar} الماضي)";
        }

        return new DigestHeadline(mode,
            $"{labelEn}: {string.Join(", ", clauses)}{tail}",
            $"{labelAr}: {string.Join("، ", clausesAr)}{tailAr}");
    }
}
