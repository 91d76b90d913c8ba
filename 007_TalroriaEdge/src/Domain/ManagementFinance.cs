/*
 * Turns raw figures gathered elsewhere into display-ready results for two finance dashboards:
 * tiles with a coloured period-over-period delta, a daily balance trend, weekly in/out buckets,
 * top spending categories, a cash forecast from dated items with 30/60/90-day summaries,
 * receivable and payable ageing, and payer statuses. Every method is static and reads only its
 * arguments and read-only static tables, so calls can come in any order. The records CashFacts and
 * RecvFacts gather figures such as position, runway, first negative day and DSO. The two
 * assessment methods turn each record into a list of findings, each tagged with a severity and an
 * optional link.
 */
using System.Globalization;

namespace Talroria.Edge.Domain;

// -- Management Central: the pure computations (non-authoritative) --
//
// Every number the two analytics sub-apps show is computed HERE and nowhere else, so the
// rules can be tested without a database or a clock. The endpoint only gathers the raw rows
// and turns this module's findings into tiles, charts and tables.
//
// Figures, not predictions. No model, no ML: only what is already on the books: dated
// invoices/bills, post-dated cheques and statutory payroll, plus the transaction history.
// The pitch is honesty: every assessment names what it holds and what it deliberately left
// out, so the owner cannot mistake a known-dates picture for a sales forecast.
public static class ManagementFinance
{
    /// <summary>
    /// Invariant culture keeps dates, digits and separators the same whatever the server's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public const string ForecastBasis =
        "Only what is already on the books: customer invoices and supplier bills by their due date, " +
        "post-dated cheques and approved payroll that is not yet paid. It is not a prediction of new sales or new purchases.";

    public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Drops the sign, so the wording around each call must say whether the amount is short,
    /// overdrawn or owed. One or more shows whole units and less shows two decimals: -1234.4 in USD
    /// gives "USD 1,234", and 0.5 gives "USD 0.50".
    /// </summary>
    public static string Amt(string currency, decimal v) => currency + " " + Math.Abs(v).ToString(Math.Abs(v) >= 1m ? "N0" : "N2", Inv);
    /// <summary>
    /// Takes a value that is already in percent: 12.345 gives "12.3%".
    /// </summary>
    private static string Pct(decimal v) => v.ToString("0.0", Inv) + "%";
    private static string Day(DateOnly d) => d.ToString("d MMM yyyy", Inv);
    private static string Plural(int n, string one, string many) => n == 1 ? one : many;

    // -- Tiles: a headline value, one period-over-period delta, and a colour --
    public static MgmtTile MoneyTile(string key, string label, decimal now, decimal? prior, bool higherIsBetter, string? note = null)
    {
        // With no prior figure the tile shows no delta and stays neutral.
        string? delta = null;
        var tone = "neutral";
        if (prior is { } p)
        {
            // A zero prior gives no percentage: nothing if the current figure is also zero,
            // otherwise a plain note.
            if (p == 0m)
                delta = now == 0m ? null : "no prior figure";
            else
            {
                // Dividing by the absolute prior keeps a plus sign meaning the figure went up.
                // Prior -100 and now -50 gives +50.0%; prior 100 and now 110 gives +10.0%.
                var pct = (now - p) / Math.Abs(p) * 100m;
                delta = pct.ToString("+0.0;-0.0;0.0", Inv) + "% vs prior period";
                // Moves under half a percent stay neutral. Otherwise the direction is compared
                // with higherIsBetter, so +10.0% with higherIsBetter false is bad.
                if (Math.Abs(pct) >= 0.5m)
                    tone = (pct > 0m) == higherIsBetter ? "good" : "bad";
            }
        }
        return new MgmtTile(key, label, "money", now, delta, tone, note);
    }

    public static MgmtTile DaysTile(string key, string label, decimal? now, decimal? earlier, bool lowerIsBetter, string? note = null, string earlierName = "last month")
    {
        string? delta = null;
        var tone = "neutral";
        if (now is { } d && earlier is { } e)
        {
            // The difference is rounded to whole days away from zero before any comparison. Now
            // 45.4 against 43 gives 2 and "+2 days vs last month", which is bad when
            // lowerIsBetter. A rounded one-day move stays neutral.
            var diff = Math.Round(d - e, 0, MidpointRounding.AwayFromZero);
            delta = diff == 0m ? "no change vs " + earlierName
                               : diff.ToString("+0;-0", Inv) + " " + (Math.Abs(diff) == 1m ? "day" : "days") + " vs " + earlierName;
            if (Math.Abs(diff) >= 2m)
                tone = (diff < 0m) == lowerIsBetter ? "good" : "bad";
        }
        return new MgmtTile(key, label, "days", now, delta, tone, note);
    }

    public static MgmtTile PercentTile(string key, string label, decimal? now, decimal? prior, bool higherIsBetter, string? note = null)
    {
        string? delta = null;
        var tone = "neutral";
        if (now is { } n && prior is { } p)
        {
            // Percentages are compared in points, not as a relative change. 42.0 against 38.5
            // gives "+3.5 pts", which passes the two-point threshold for a colour.
            var pt = n - p;
            delta = pt.ToString("+0.0;-0.0;0.0", Inv) + " pts vs prior period";
            if (Math.Abs(pt) >= 2m)
                tone = (pt > 0m) == higherIsBetter ? "good" : "bad";
        }
        return new MgmtTile(key, label, "percent", now, delta, tone, note);
    }

    // -- Trend: balance on each of the N days --
    public static List<BalancePoint> Trend(decimal openingBefore, DateOnly from, DateOnly to, IReadOnlyDictionary<DateOnly, decimal> netByDay)
    {
        // openingBefore is the balance before from, and each day's net is added before that day's
        // point is written, so the first point already includes from's movements. Days missing
        // from netByDay repeat the previous balance. A from later than to gives an empty list.
        var points = new List<BalancePoint>();
        var balance = openingBefore;
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            if (netByDay.TryGetValue(d, out var net)) balance += net;
            points.Add(new BalancePoint(Iso(d), balance));
        }
        return points;
    }

    // -- Weekly breakdown: seven-day buckets, most recent first --
    public static List<WeekRow> Weekly(
        IReadOnlyList<(DateOnly Day, decimal In, decimal Out)> daily, DateOnly asOf, int days)
    {
        // The window is the last days days ending on asOf, inclusive. weeks rounds up, so days 30
        // gives 5 buckets with from at asOf minus 29.
        var from = asOf.AddDays(-(days - 1));
        var rows = new List<WeekRow>();
        var weeks = (days + 6) / 7;
        // Because i counts down, the first row added is the oldest bucket and the last row ends on
        // asOf. With days 30 the first bucket would start at asOf minus 34; it is clamped to from
        // and holds only two days.
        for (var i = weeks - 1; i >= 0; i--)
        {
            var end = asOf.AddDays(-7 * i);
            var start = end.AddDays(-6);
            if (start < from) start = from;
            decimal moneyIn = 0m, moneyOut = 0m;
            // Every daily row is scanned for every bucket. Rows outside the window fall in no
            // bucket and are dropped. Each row is labelled by its end date.
            foreach (var d in daily)
                if (d.Day >= start && d.Day <= end) { moneyIn += d.In; moneyOut += d.Out; }
            rows.Add(new WeekRow(Iso(end), moneyIn, moneyOut, moneyIn - moneyOut));
        }
        return rows;
    }

    // -- Spending by category: top N of the money out, the rest grouped as Other --
    public static List<CashCategory> TopCategories(IEnumerable<(string Key, string Name, decimal Amount, int Count)> rows, int top)
    {
        // Zero and negative amounts are dropped before ranking, so shares are of positive spending
        // only. With none left, the result is empty.
        var ordered = rows.Where(r => r.Amount > 0m).OrderByDescending(r => r.Amount).ToList();
        var total = ordered.Sum(r => r.Amount);
        if (total <= 0m) return new List<CashCategory>();
        // Each share is rounded to one decimal on its own, so the shares may not add to exactly
        // 100. A top of zero sends every category to Other.
        var list = ordered.Take(top)
            .Select(r => new CashCategory(r.Key, r.Name, r.Amount, Math.Round(r.Amount / total * 100m, 1), r.Count))
            .ToList();
        var rest = ordered.Skip(top).ToList();
        if (rest.Count > 0)
        {
            var restAmount = rest.Sum(r => r.Amount);
            // Other's name joins the distinct names of the remaining rows, sorted alphabetically.
            // Names that already hold ", " are split first, so a combined name is not repeated.
            // Its count is the sum of the remaining rows' counts.
            list.Add(new CashCategory("Other",
                string.Join(", ", rest.SelectMany(r => r.Name.Split(", ")).Distinct().OrderBy(x => x)),
                restAmount, Math.Round(restAmount / total * 100m, 1), rest.Sum(r => r.Count)));
        }
        return list;
    }

    // -- Runway: whole days until the balance reaches zero at the given day's net --
    public static int? RunwayDays(decimal position, decimal netPerDay)
        => netPerDay >= 0m ? null : position <= 0m ? 0 : (int)Math.Floor(position / -netPerDay);

    // -- 90-day forecast from on-the-books dates only --
    public static (List<ForecastPoint> Points, List<ForecastHorizon> Horizons, DateOnly? FirstNegative,
                   List<ForecastSource> Sources)
        Forecast(decimal opening, DateOnly asOf, int horizon,
                 IReadOnlyList<ForecastItem> items, IReadOnlyDictionary<string, string> sourceLabels)
    {
        // Only items dated after asOf and no later than asOf plus horizon count; items on asOf
        // itself are treated as already in opening. Amounts on the same day are netted into one
        // figure.
        var net = new Dictionary<DateOnly, decimal>();
        var datedItems = items.Where(i => i.Date > asOf && i.Date <= asOf.AddDays(horizon)).ToList();
        foreach (var i in datedItems)
            net[i.Date] = net.GetValueOrDefault(i.Date) + i.Amount;

        // The point list starts with asOf at the opening balance, so it holds horizon + 1 points.
        // balanceAt[n] is the balance n days after asOf.
        var points = new List<ForecastPoint> { new(Iso(asOf), opening) };
        var balanceAt = new decimal[horizon + 1];
        balanceAt[0] = opening;
        // A negative opening makes asOf itself the first negative day. Otherwise the first day the
        // running balance dips below zero is kept, and later days do not replace it.
        DateOnly? firstNegative = opening < 0m ? asOf : null;
        var running = opening;
        for (var n = 1; n <= horizon; n++)
        {
            var d = asOf.AddDays(n);
            running += net.GetValueOrDefault(d);
            balanceAt[n] = running;
            points.Add(new ForecastPoint(Iso(d), running));
            if (running < 0m && firstNegative is null) firstNegative = d;
        }

        // Summaries are built only for those of 30, 60 and 90 days that fit within horizon.
        // Example: opening 1,000, an item of -1,500 on day 3 and one of +800 on day 10 give, at 30
        // days, inflow 800, outflow 1,500, closing 300 and lowest -500 on asOf plus 3, which is
        // also the first negative day.
        var horizons = new List<ForecastHorizon>();
        foreach (var n in new[] { 30, 60, 90 })
        {
            if (n > horizon) continue;
            var limit = asOf.AddDays(n);
            var inflow = datedItems.Where(i => i.Date <= limit && i.Amount > 0m).Sum(i => i.Amount);
            var outflow = -datedItems.Where(i => i.Date <= limit && i.Amount < 0m).Sum(i => i.Amount);
            // The low point starts at the opening balance, and the strict comparison keeps the
            // earliest day among equal lows. If no day is lower, the date reported is asOf.
            var lowest = balanceAt[0];
            var lowestDay = 0;
            for (var d = 1; d <= n; d++)
                if (balanceAt[d] < lowest) { lowest = balanceAt[d]; lowestDay = d; }
            horizons.Add(new ForecastHorizon(n, inflow, outflow, balanceAt[n], lowest, Iso(asOf.AddDays(lowestDay))));
        }

        // Sources cover the whole horizon, not one band. A source key with no label is shown as
        // the key itself, and the list is sorted by key.
        var sources = datedItems.GroupBy(i => i.Source)
            .Select(g => new ForecastSource(g.Key,
                sourceLabels.TryGetValue(g.Key, out var l) ? l : g.Key,
                g.Where(i => i.Amount > 0m).Sum(i => i.Amount),
                -g.Where(i => i.Amount < 0m).Sum(i => i.Amount),
                g.Count()))
            .OrderBy(s => s.Key).ToList();

        return (points, horizons, firstNegative, sources);
    }

    // One verdict on how much reliance to place on the figures, with the reasons.
    public static (string Level, string Reason) Confidence(int datedItems, decimal openReceivable, decimal overdueInflow, decimal? avgDaysLate)
    {
        // With nothing dated, the verdict is Low at once, whatever the other arguments are.
        if (datedItems == 0)
            return ("Low", "Nothing dated is on the books for the next 90 days, so there is nothing to forecast from. " +
                           "It holds only dated items already recorded; future sales, purchases not yet entered, rent and tax are not in it.");
        var reasons = new List<string> { "It holds only dated items already recorded; future sales, purchases not yet entered, rent and tax are not in it." };
        var level = "High";
        // overdueShare is a fraction of all customer money, open plus overdue: 300 overdue and 700
        // open gives 0.3. When both are zero it is 0.
        var overdueShare = openReceivable + overdueInflow > 0m ? overdueInflow / (openReceivable + overdueInflow) : 0m;
        // Late payment of 10 to under 30 days gives Medium, and 30 or more gives Low. Under 10
        // adds no reason and keeps High. No history adds a reason but still keeps High.
        if (avgDaysLate is { } late && late >= 10m)
        {
            reasons.Add("Customers have recently paid about " + Math.Round(late, 0, MidpointRounding.AwayFromZero).ToString("0", Inv) +
                        " days after the due date, so money in may arrive later than shown.");
            level = late >= 30m ? "Low" : "Medium";
        }
        else if (avgDaysLate is null)
        {
            reasons.Add("There is no recent payment history to judge how late customers pay.");
        }
        // An overdue share of a quarter or more lowers only High to Medium, and half or more
        // forces Low. Example: 12 days late with a 0.3 share gives Medium with both reasons, the
        // second reading "30.0% of customer money ...".
        if (overdueShare >= 0.25m)
        {
            reasons.Add(Pct(overdueShare * 100m) + " of customer money is already overdue and is not counted at all.");
            if (level == "High") level = "Medium";
            if (overdueShare >= 0.5m) level = "Low";
        }
        return (level, string.Join(" ", reasons));
    }

    // -- Ageing: a bucket per day-band of how overdue a debt is --
    // Bands: not yet due, 1-30, 31-60, 61-90, over 90.
    private static readonly string[] BucketKeys = { "notDue", "d1to30", "d31to60", "d61to90", "over90" };
    /// <summary>
    /// Labels share positions with BucketKeys and with the amounts array in Side, so all three must
    /// stay in the same order.
    /// </summary>
    private static readonly string[] BucketLabels = { "Not yet due", "1-30 days", "31-60 days", "61-90 days", "Over 90 days" };

    /// <summary>
    /// Each band includes its upper bound: 0 or less is not yet due, 30 falls in 1-30, 31 in 31-60,
    /// and 91 in over 90.
    /// </summary>
    public static int AgeBucketIndex(int ageDays)
        => ageDays <= 0 ? 0 : ageDays <= 30 ? 1 : ageDays <= 60 ? 2 : ageDays <= 90 ? 3 : 4;

    public static AgeingSide Side(string kind, IReadOnlyList<AgeingParty> parties, decimal ledgerBalance, int maxRows)
    {
        // Bucket and party shares are taken against the summed Total, not the sum of the buckets.
        // When that sum is zero or negative, shares are 0 and both the overdue share and the
        // top-five share are null.
        var total = parties.Sum(p => p.Total);
        var overdue = parties.Sum(p => p.Overdue);
        var amounts = new[]
        {
            parties.Sum(p => p.NotDue), parties.Sum(p => p.B1To30), parties.Sum(p => p.B31To60),
            parties.Sum(p => p.B61To90), parties.Sum(p => p.Over90)
        };
        var buckets = amounts.Select((a, i) => new AgeBucket(BucketKeys[i], BucketLabels[i], a,
            total > 0m ? Math.Round(a / total * 100m, 1) : 0m)).ToList();
        // Parties are ranked by Total once. Concentration rows use the top five and party rows are
        // cut to maxRows, while the count passed covers all parties. The last value is the ledger
        // balance minus the summed party total.
        var ordered = parties.OrderByDescending(p => p.Total).ToList();
        var concentration = ordered.Take(5)
            .Select(p => new ConcentrationRow(p.Name, p.Total, total > 0m ? Math.Round(p.Total / total * 100m, 1) : 0m))
            .ToList();
        var top5 = total > 0m ? Math.Round(ordered.Take(5).Sum(p => p.Total) / total * 100m, 1) : (decimal?)null;
        return new AgeingSide(kind, total, overdue,
            total > 0m ? Math.Round(overdue / total * 100m, 1) : null,
            buckets, ordered.Take(maxRows).ToList(), parties.Count, concentration, top5,
            ledgerBalance, ledgerBalance - total);
    }

    // How long the type of money stays outstanding: the balance expressed as a number of
    // days of that type's own activity in the window. Null where there was no activity.
    public static decimal? DaysOutstanding(decimal balance, decimal billed, int windowDays)
        => billed > 0m ? Math.Round(balance / billed * windowDays, 1) : null;

    // How much of the money due in the period came in. Null where nothing fell due.
    public static decimal? Effectiveness(decimal collected, decimal due)
        => due > 0m ? Math.Round(collected / due * 100m, 1) : null;

    // The one status a customer gets, read from whether they still pay and whether they
    // are still late. Stopped is the important one: paid before, quiet now, still overdue.
    public const decimal WorseningDays = 7m;

    /// <summary>
    /// Checks run in order. A payer who paid before and nothing now is Stopped if anything is
    /// overdue, else Quiet. Any other case without payments in both periods, or without a lateness
    /// figure for both, is New. Only then does the change in lateness decide: 5 days before and 13
    /// now gives 8, at least WorseningDays, so Worsening; -7 or lower is Improving; anything
    /// between is Steady.
    /// </summary>
    public static string PayerStatus(decimal amountBefore, decimal? lateBefore, decimal amountNow, decimal? lateNow, decimal overdueOutstanding)
    {
        if (amountBefore > 0m && amountNow <= 0m)
            return overdueOutstanding > 0m ? "Stopped" : "Quiet";
        if (amountNow <= 0m || amountBefore <= 0m || lateBefore is null || lateNow is null)
            return "New";
        var change = lateNow.Value - lateBefore.Value;
        return change >= WorseningDays ? "Worsening" : change <= -WorseningDays ? "Improving" : "Steady";
    }

    // -- Cash assessment: rule-based, no model --
    public sealed record CashFacts(
        string Currency, DateOnly AsOf, int Days,
        decimal? Position, IReadOnlyList<(string Name, decimal Balance)> Accounts,
        decimal? NetPeriod, decimal? BurnPerDay, int? RunwayDays,
        DateOnly? FirstNegative, decimal? ForecastLowest, DateOnly? ForecastLowestDate,
        decimal? PdcIssuedNext30, decimal? PdcReceivedNext30, decimal? PdcReceivedOverdue,
        decimal? LargestIssuedPdcWithin7, decimal? OverdueInflowNotCounted,
        string Confidence);

    // Rules over the facts; unprovided figures are skipped (null = not computed).
    public static List<MgmtFinding> CashAssessment(CashFacts f)
    {
        // Findings come out in the order the rules run, starting with overdrawn accounts.
        var c = f.Currency;
        var findings = new List<MgmtFinding>();

        // At most three overdrawn accounts are named, most overdrawn first. Amt drops the sign, so
        // the text reads "overdrawn by" a positive amount.
        foreach (var a in f.Accounts.Where(a => a.Balance < 0m).OrderBy(a => a.Balance).Take(3))
            findings.Add(new MgmtFinding("danger", a.Name + " is overdrawn by " + Amt(c, a.Balance) + ".", "/accounting/banking"));

        // The combined negative position is reported only when no single account is overdrawn, so
        // the same shortfall is not named twice.
        if (f.Position is { } pos && pos < 0m && !f.Accounts.Any(a => a.Balance < 0m))
            findings.Add(new MgmtFinding("danger", "Cash and bank together are negative: " + Amt(c, pos) + " overdrawn.", null));

        // The forecast finding needs today's position to be zero or above. The lowest point is
        // added only when both its amount and its date are given.
        if (f.FirstNegative is { } neg && f.Position is { } posNow && posNow >= 0m)
            findings.Add(new MgmtFinding("danger", "On what is already on the books, cash falls below zero on " + Day(neg) +
                                                   (f.ForecastLowest is { } low && f.ForecastLowestDate is { } ld
                                                       ? $" and reaches its lowest, {Amt(c, low)} short, on {Day(ld)}."
                                                       : "."), null));

        // A runway over 90 days gives no finding, and 30 days or fewer is danger. RunwayDays
        // returns null when the net per day is zero or positive and 0 when the position is not
        // above zero. Otherwise it floors position over daily burn, so 10,000 at -300 a day gives
        // 33.
        if (f.RunwayDays is { } days && f.BurnPerDay is { } burn)
        {
            var text = $"At the current net burn of {Amt(c, burn)} a day, cash covers about {days} {Plural(days, "day", "days")}.";
            if (days <= 90) findings.Add(new MgmtFinding(days <= 30 ? "danger" : "warn", text, null));
        }

        // A net of exactly zero adds nothing.
        if (f.NetPeriod is { } net)
        {
            if (net < 0m)
                findings.Add(new MgmtFinding("warn", $"Money out exceeded money in by {Amt(c, net)} over the last {f.Days} days.", null));
            else if (net > 0m)
                findings.Add(new MgmtFinding("success", $"Cash grew by {Amt(c, net)} over the last {f.Days} days.", null));
        }

        // Issued cheques due within 30 days warn when they reach half of a positive position:
        // 6,000 against 10,000 cash reads "60.0% of today's cash". With no positive cash, any
        // amount is danger.
        if (f.PdcIssuedNext30 is { } paid && paid > 0m && f.Position is { } open && open > 0m && paid >= open * 0.5m)
            findings.Add(new MgmtFinding("warn", $"Cheques you issued, worth {Amt(c, paid)}, fall due in the next 30 days: {Pct(paid / open * 100m)} of today's cash.", "/accounting/pdc"));
        if (f.PdcIssuedNext30 is { } paid2 && paid2 > 0m && f.Position is { } open2 && open2 <= 0m)
            findings.Add(new MgmtFinding("danger", "Cheques you issued, worth " + Amt(c, paid2) + ", fall due in the next 30 days and there is no cash to cover them.", "/accounting/pdc"));
        // With a zero or negative position the 20% threshold is zero or below, so any positive
        // cheque due within 7 days triggers this warning.
        if (f.LargestIssuedPdcWithin7 is { } big && big > 0m && f.Position is { } open3 && big >= open3 * 0.2m)
            findings.Add(new MgmtFinding("warn", "A cheque of " + Amt(c, big) + " you issued falls due within 7 days.", "/accounting/pdc"));
        if (f.PdcReceivedOverdue is { } due && due > 0m)
            findings.Add(new MgmtFinding("warn", Amt(c, due) + " of cheques you received are past their date and not yet cleared.", "/accounting/pdc"));
        if (f.OverdueInflowNotCounted is { } late && late > 0m)
            findings.Add(new MgmtFinding("info", Amt(c, late) + " owed by customers is already overdue and is not counted in the forecast.", "/analytics/receivables"));

        // The closing success line is added when nothing was found or every finding is already a
        // success, so it can follow a "Cash grew" finding. Its wording speaks of the next 90 days
        // only when no negative day was found and a position was given.
        if (findings.Count == 0 || findings.All(x => x.Severity == "success"))
            findings.Add(new MgmtFinding("success", f.FirstNegative is null && f.Position is not null
                ? "Cash is positive and stays above zero for the next 90 days on what is already on the books."
                : "Nothing in cash needs attention today.", null));
        return findings;
    }

    // -- Receivables & payables assessment, and the facts it is reading --
    public sealed record RecvFacts(
        string Currency,
        decimal? ArTotal, decimal? ArOverdue, decimal? ArOver90, decimal? ArOverdueShare,
        decimal? ApTotal, decimal? ApOverdue,
        decimal? Dso, decimal? DsoEarlier, decimal? Dpo,
        decimal? Cei, decimal? CeiPrior,
        string? Top1Name, decimal? Top1Share, decimal? Top5Share, int Days,
        IReadOnlyList<CreditBreach> Breaches,
        IReadOnlyList<PayerTrend> Payers);

    public static List<MgmtFinding> ReceivablesAssessment(RecvFacts f)
    {
        var c = f.Currency;
        var findings = new List<MgmtFinding>();

        // Here the overdue share arrives in percent (0 to 100), unlike the fraction used by
        // Confidence. 50 or more is danger, 30 or more is warn, and anything lower is info.
        if (f.ArTotal is { } total && total > 0m && f.ArOverdue is { } over && over > 0m && f.ArOverdueShare is { } share)
        {
            var tone = share >= 50m ? "danger" : share >= 30m ? "warn" : "info";
            findings.Add(new MgmtFinding(tone, Pct(share) + " of receivables (" + Amt(c, over) + ") is overdue.", "/reports/outstanding"));
        }
        if (f.ArOver90 is { } d90 && d90 > 0m)
            findings.Add(new MgmtFinding("danger", Amt(c, d90) + " has been overdue for more than 90 days: chase it or consider a provision.", "/reports/outstanding"));
        // DSO must move by at least five days either way to be mentioned. Days are rounded to
        // whole numbers away from zero for the text.
        if (f.Dso is { } dso && f.DsoEarlier is { } dsoPrev && dso - dsoPrev >= 5m)
            findings.Add(new MgmtFinding("warn", $"Customers are taking longer to pay: DSO rose from {Math.Round(dsoPrev, 0, MidpointRounding.AwayFromZero).ToString("0", Inv)} to {Math.Round(dso, 0, MidpointRounding.AwayFromZero).ToString("0", Inv)} days.", null));
        else if (f.Dso is { } dso2 && f.DsoEarlier is { } dsoPrev2 && dsoPrev2 - dso2 >= 5m)
            findings.Add(new MgmtFinding("success", $"Collections are speeding up: DSO fell from {Math.Round(dsoPrev2, 0, MidpointRounding.AwayFromZero).ToString("0", Inv)} to {Math.Round(dso2, 0, MidpointRounding.AwayFromZero).ToString("0", Inv)} days.", null));

        // A collection rate under 70 is flagged, and under 50 it is danger. The prior period's
        // rate is quoted only when it is given.
        if (f.Cei is { } cei && cei < 70m)
            findings.Add(new MgmtFinding(cei < 50m ? "danger" : "warn", $"Only {Pct(cei)} of what fell due in the last {f.Days} days was collected" + (f.CeiPrior is { } prevCei ? $" (the period before: {Pct(prevCei)})." : "."), null));
        // At most one concentration finding appears: a single customer at 30% or more takes
        // precedence over a top-five share of 70% or more.
        if (f.Top1Share is { } top1 && top1 >= 30m && f.Top1Name is not null)
            findings.Add(new MgmtFinding("warn", f.Top1Name + " alone is " + Pct(top1) + " of what customers owe you: a concentration risk.", "/reports/outstanding"));
        else if (f.Top5Share is { } top5 && top5 >= 70m)
            findings.Add(new MgmtFinding("info", "Your five biggest customers owe " + Pct(top5) + " of all receivables.", "/reports/outstanding"));

        // The first breach is described as the largest excess, so the list must already be sorted
        // by excess, largest first.
        if (f.Breaches.Count > 0)
        {
            var worst = f.Breaches[0];
            findings.Add(new MgmtFinding("warn", $"{f.Breaches.Count} {Plural(f.Breaches.Count, "customer is", "customers are")} over the credit limit; the largest excess is {worst.Name} at {Amt(c, worst.Excess)} above the limit.", "/reports/outstanding"));
        }
        // Payers are matched on the exact status strings PayerStatus returns. The first worsening
        // payer is used as the example, and a missing Change reads as 0 days.
        var worsening = f.Payers.Where(p => p.Status == "Worsening").ToList();
        if (worsening.Count > 0)
            findings.Add(new MgmtFinding("warn", $"{worsening.Count} {Plural(worsening.Count, "customer is", "customers are")} paying later than before; {worsening[0].Name} now pays about {Math.Round(worsening[0].Change.GetValueOrDefault(), 0, MidpointRounding.AwayFromZero).ToString("0", Inv)} days later than in the previous three months.", null));
        var stopped = f.Payers.Where(p => p.Status == "Stopped").ToList();
        if (stopped.Count > 0)
            findings.Add(new MgmtFinding("danger", $"{stopped.Count} {Plural(stopped.Count, "customer who paid before has", "customers who paid before have")} not paid anything in the last 90 days while money is overdue, for example {stopped[0].Name}.", "/reports/outstanding"));

        if (f.ApOverdue is { } apLate && apLate > 0m)
            findings.Add(new MgmtFinding("warn", Amt(c, apLate) + " owed to suppliers is already overdue.", "/reports/outstanding"));
        // A gap of 15 days or more between DSO and DPO is reported as info, not as a warning.
        if (f.Dso is { } dso3 && f.Dpo is { } dpo && dso3 - dpo >= 15m)
            findings.Add(new MgmtFinding("info", $"You collect in about {Math.Round(dso3, 0, MidpointRounding.AwayFromZero).ToString("0", Inv)} days but pay suppliers in about {Math.Round(dpo, 0, MidpointRounding.AwayFromZero).ToString("0", Inv)}: your own cash finances the gap.", null));

        // Unlike the cash rules, this fallback success appears only when no finding at all was
        // produced.
        if (findings.Count == 0)
            findings.Add(new MgmtFinding("success", "Receivables and payables look healthy: nothing needs attention today.", null));
        return findings;
    }
}
