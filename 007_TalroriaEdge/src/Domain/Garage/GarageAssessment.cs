/*
 * GarageAssessment turns one AssessmentInput (figures for the period, the figures for the period
 * before, and a set of targets) into a list of findings, each written in English and Arabic.
 * Evaluate runs a fixed series of checks. Each check needs its nullable measure to have a value
 * and to miss its target, and some also need enough data or the CanSeeCost or CanSeeMoney flag.
 * Impact scores each finding, F derives its severity through SeverityOf, and the list is sorted by
 * score. The file also declares BayMove, a positional record of a job id, From and To strings, a
 * timestamp and a By string.
 */
using System.Globalization;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Plain-language findings on how a garage is doing. This class guesses nothing: it reads only
/// what the yard already measured and shows what the numbers say, and how sure they are.
///
/// If a number could not be measured for this yard, no finding is produced from it.
/// </summary>
public static class GarageAssessment
{
    /// <summary>A customer's estimate is counted as waiting only once it has waited this long.</summary>
    public const int WaitingDays = 2;

    /// <summary>Invoices older than this many days are counted as overdue.</summary>
    public const int OverdueInvoiceDays = 45;

    /// <summary>The fewest comebacks that can raise a finding.</summary>
    public const int MinComebacks = 2;

    /// <summary>The fewest deliveries with a promised time on which the on-time rate is judged.</summary>
    public const int MinDelivered = 3;

    /// <summary>Customers who came back are only counted once at least this many were served.</summary>
    public const int MinCustomers = 5;

    /// <summary>At most this many technicians are named for low efficiency.</summary>
    public const int MaxTechnicians = 3;

    /// <summary>From this score a finding is High.</summary>
    public const int HighFrom = 60;

    /// <summary>From this score a finding is Medium.</summary>
    public const int MediumFrom = 30;

    /// <summary>
    /// Codes stamped on each finding; Evaluate also uses them, compared ordinally, as the second
    /// sort key after the score.
    /// </summary>
    public const string MarginFell = "MARGIN_FELL";
    public const string MarginLow = "MARGIN_LOW";
    public const string EfficiencyLow = "EFFICIENCY_LOW";
    public const string ApprovalLow = "APPROVAL_LOW";
    public const string CollectionSlow = "COLLECTION_SLOW";
    public const string ComebacksHigh = "COMEBACKS_HIGH";
    public const string UtilisationLow = "UTILISATION_LOW";
    public const string OnTimeLow = "ONTIME_LOW";
    public const string RepeatLow = "REPEAT_LOW";
    public const string TurnaroundSlow = "TURNAROUND_SLOW";
    public const string RevenueFell = "REVENUE_FELL";

    /// <summary>
    /// Thresholds: margin must fall at least 2 points to count as fallen, a parts-cost rise of 5%
    /// or more adds a sentence, a technician is flagged below 90% of the target, an approval drop
    /// of 5 points changes the title, and revenue must fall at least 15%.
    /// </summary>
    public const decimal MarginFallPoints = 2.0m;
    public const decimal PartsRisePct = 5.0m;
    public const decimal EfficiencyTolerance = 0.9m;
    public const decimal ApprovalDropPoints = 5.0m;
    public const decimal RevenueFallPct = 15.0m;

    /// <summary>
    /// The gap to the target as a share of the target, times how much that measure matters,
    /// rounded and capped at 100. A measure with no target or no gap finds nothing at all.
    /// </summary>
    public static int Impact(decimal gap, decimal target, decimal weight)
    {
        // A target of zero or less would divide by zero, and a gap of zero or less means the
        // measure meets or beats its target, so both score 0.
        if (target <= 0 || gap <= 0)
        {
            return 0;
        }

        // Example: gap 4, target 20, weight 1.5 gives 4/20*100*1.5 = 30 (MEDIUM); gap 15 with the
        // same target gives 112.5, which rounds to 113 and is capped at 100.
        decimal score = Math.Min(100m, Math.Round(gap / target * 100m * weight, 0, MidpointRounding.AwayFromZero));
        // The value lies between 0 and 100 here, so the cast to int cannot overflow; a tiny gap
        // can round down to 0.
        return (int)score;
    }

    /// <summary>The band a score falls in: HIGH from 60, MEDIUM from 30, otherwise LOW.</summary>
    public static string SeverityOf(int impact) =>
        impact >= HighFrom ? "HIGH" : impact >= MediumFrom ? "MEDIUM" : "LOW";

    /// <summary>
    /// Returns an empty list when no check fires; apart from the two margin checks, every check is
    /// independent and adds at most one finding, except the technician check, which can add up to
    /// three.
    /// </summary>
    public static IReadOnlyList<AssessmentFindingDto> Evaluate(AssessmentInput i)
    {
        GarageTargetsDto t = i.Targets;
        var found = new List<AssessmentFindingDto>();

        // Both margin checks need cost visibility, and only one can fire: a fall of 2 points or
        // more wins even when the margin is still above target.
        if (i.CanSeeCost && i.MarginPct is decimal margin)
        {
            // Example: PrevMarginPct 32 and margin 29.5 give a drop of 2.5, which is at least 2,
            // so the fall branch is taken.
            bool fell = i.PrevMarginPct is decimal before && before - margin >= MarginFallPoints;
            if (fell)
            {
                // Safe to read because fell is true only when PrevMarginPct has a value.
                decimal prev = i.PrevMarginPct!.Value;
                decimal dropped = prev - margin;

                // The rise is only worked out when there was a previous parts cost above zero; a
                // null result adds no sentence.
                decimal? partsRise = i.PrevPartsCost > 0
                    ? GaragePct.One(i.PartsCost - i.PrevPartsCost, i.PrevPartsCost)
                    : null;

                string extraEn = partsRise is decimal p && p >= PartsRisePct
                    ? $" Parts cost rose {N0(p)}% on {i.PartsJobs} jobs." : "";
                string extraAr = partsRise is decimal q && q >= PartsRisePct
                    ? $" ارتفعت تكلفة القطع {N0(q)}% في {i.PartsJobs} أعمال." : "";

                // Here the score measures the drop against the target margin, not the distance to
                // the target; a target of 0 or less yields impact 0 and LOW.
                found.Add(F(MarginFell, Impact(dropped, t.GrossMarginPct, 1.5m),
                    $"Margin fell {N1(dropped)} points against the period before",
                    $"انخفض هامش الربح {N1(dropped)} نقطة مقارنة بالفترة السابقة",
                    $"Margin went from {N1(prev)}% to {N1(margin)}%.{extraEn}",
                    $"انتقل الهامش من {N1(prev)}% إلى {N1(margin)}%.{extraAr}",
                    "Review the prices of parts and the discounts given.",
                    "راجع أسعار القطع والخصومات الممنوحة.",
                    "garage-job-pnl"));
            }
            else if (margin < t.GrossMarginPct)
            {
                // Example: target 25 and margin 20 give gap 5, so 5/25*100*1.5 = 30, which is
                // MEDIUM.
                decimal gap = t.GrossMarginPct - margin;
                found.Add(F(MarginLow, Impact(gap, t.GrossMarginPct, 1.5m),
                    $"Margin is {N1(margin)}% (target {N1(t.GrossMarginPct)}%)",
                    $"هامش الربح {N1(margin)}% (الهدف {N1(t.GrossMarginPct)}%)",
                    "The margin of the period is under the target.",
                    "هامش الفترة أقل من الهدف.",
                    "Look at the jobs with the lowest margin and at the parts prices.",
                    "راجع الأعمال الأقل ربحًا وأسعار القطع.",
                    "garage-job-pnl"));
            }
        }

        // With target 85 the cut-off is 76.5, so 76 is flagged and 77 is not; technicians with no
        // efficiency are skipped, the lowest come first, ties go by name ignoring case, and at
        // most three are kept.
        var slowTechnicians = i.Technicians
            .Where(x => x.EfficiencyPct is decimal e && e < t.EfficiencyPct * EfficiencyTolerance)
            .OrderBy(x => x.EfficiencyPct)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxTechnicians);

        foreach (AssessmentTechnician tech in slowTechnicians)
        {
            // Cannot be null, because the filter kept only technicians with a value.
            decimal eff = tech.EfficiencyPct!.Value;
            // When no job ran over its sold hours, the evidence falls back to the total hours
            // clocked.
            string overEn = tech.JobsOverEstimate > 0 ? $"Hours clocked exceed sold hours on {tech.JobsOverEstimate} jobs." : $"{N1(tech.ClockedHours)} hours were clocked.";
            string overAr = tech.JobsOverEstimate > 0 ? $"الساعات المسجلة تتجاوز الساعات المباعة في {tech.JobsOverEstimate} أعمال." : $"سُجلت {N1(tech.ClockedHours)} ساعة.";

            found.Add(F(EfficiencyLow, Impact(t.EfficiencyPct - eff, t.EfficiencyPct, 1.0m),
                $"{tech.Name} efficiency is {N0(eff)}% (target {N0(t.EfficiencyPct)}%)",
                $"كفاءة {tech.Name} {N0(eff)}% (الهدف {N0(t.EfficiencyPct)}%)",
                overEn, overAr,
                "Check how the time is booked and the standard times of the services.",
                "تحقق من طريقة تسجيل الوقت والأوقات القياسية للخدمات.",
                "garage-labour-hours"));
        }

        // Fires only below target; a drop of 5 points or more from the previous period changes
        // only the title wording, never the score.
        if (i.ApprovalRatePct is decimal approval && approval < t.ApprovalRatePct)
        {
            bool fell = i.PrevApprovalRatePct is decimal prev && prev - approval >= ApprovalDropPoints;

            string eventEn = fell ? $"Approval rate dropped to {N0(approval)}%" : $"Approval rate is {N0(approval)}% (target {N0(t.ApprovalRatePct)}%)";
            string eventAr = fell ? $"انخفضت نسبة الموافقة إلى {N0(approval)}%" : $"نسبة الموافقة {N0(approval)}% (الهدف {N0(t.ApprovalRatePct)}%)";

            // The count shown comes from the input field, while the day figure in the text comes
            // from WaitingDays.
            string extraEn = i.EstimatesWaitingOver2Days > 0 ? $"{i.EstimatesWaitingOver2Days} estimates have waited more than {WaitingDays} days." : "Customers decline more of the work offered.";
            string extraAr = i.EstimatesWaitingOver2Days > 0 ? $"{i.EstimatesWaitingOver2Days} عروض تنتظر الرد أكثر من {WaitingDays} أيام." : "يرفض العملاء جزءًا أكبر من العمل المعروض.";

            found.Add(F(ApprovalLow, Impact(t.ApprovalRatePct - approval, t.ApprovalRatePct, 1.2m),
                eventEn, eventAr, extraEn, extraAr,
                "Call the customers who have not answered and review the prices offered.",
                "اتصل بالعملاء الذين لم يردوا وراجع الأسعار المعروضة.",
                "garage-advisor-performance"));
        }

        // Needs money visibility. Example: target 30 and 45 days give 15/30*100 = 50, which is
        // MEDIUM.
        if (i.CanSeeMoney && i.CollectionDays is decimal days && days > t.CollectionDays)
        {
            string extraEn = i.CustomersOver45Days > 0 ? $"{i.CustomersOver45Days} customers have invoices older than {OverdueInvoiceDays} days." : "Open invoices are growing older.";
            string extraAr = i.CustomersOver45Days > 0 ? $"{i.CustomersOver45Days} عملاء لديهم فواتير أقدم من {OverdueInvoiceDays} يومًا." : "الفواتير المفتوحة تزداد قدمًا.";

            found.Add(F(CollectionSlow, Impact(days - t.CollectionDays, t.CollectionDays, 1.0m),
                $"Customers take {N0(days)} days to pay (target {N0(t.CollectionDays)})",
                $"يستغرق العملاء {N0(days)} يومًا للدفع (الهدف {N0(t.CollectionDays)})",
                extraEn, extraAr,
                "Chase the oldest invoices first.",
                "تابع أقدم الفواتير أولاً.",
                "garage-pending-invoices"));
        }

        // A rate above target is ignored unless at least two cars came back, so one comeback in a
        // small period raises nothing.
        if (i.ComebackRatePct is decimal comeback && comeback > t.ComebackRatePct && i.Comebacks >= MinComebacks)
        {
            // The text blames one technician only when that technician's count covers every
            // comeback.
            bool sameTechnician = i.TopComebackTechnician is not null && i.ComebacksByTopTechnician >= i.Comebacks;

            string extraEn = sameTechnician ? $"{i.Comebacks} cars came back, all after work by {i.TopComebackTechnician}." : $"{i.Comebacks} cars came back.";
            string extraAr = sameTechnician ? $"عادت {i.Comebacks} سيارات، كلها بعد عمل {i.TopComebackTechnician}." : $"عادت {i.Comebacks} سيارات.";

            // The target is floored at 1 so that a target of 0 still scores: a rate of 2.5 then
            // gives 2.5/1*100 = 250, capped at 100, which is HIGH.
            found.Add(F(ComebacksHigh, Impact(comeback - t.ComebackRatePct, Math.Max(t.ComebackRatePct, 1m), 1.0m),
                $"Comebacks are {N1(comeback)}% (target {N1(t.ComebackRatePct)}%)",
                $"نسبة الإرجاع {N1(comeback)}% (الهدف {N1(t.ComebackRatePct)}%)",
                extraEn, extraAr,
                "Look at the cause of each comeback and check the work before the car leaves.",
                "افحص سبب كل إرجاع وتحقق من العمل قبل خروج السيارة.",
                "garage-comebacks"));
        }

        // Weighted 0.8, so the same relative gap scores lower than for margin or approval.
        if (i.UtilisationPct is decimal util && util < t.UtilisationPct)
        {
            found.Add(F(UtilisationLow, Impact(t.UtilisationPct - util, t.UtilisationPct, 0.8m),
                $"Technicians worked {N0(util)}% of the time they were here (target {N0(t.UtilisationPct)}%)",
                $"عمل الفنيون {N0(util)}% من وقت حضورهم (الهدف {N0(t.UtilisationPct)}%)",
                "Hours worked against the hours between clock-in and clock-out.",
                "الساعات المنجزة مقابل الساعات بين تسجيل الدخول والخروج.",
                "Check that jobs are lined up so nobody waits for work or parts.",
                "تأكد من تجهيز الأعمال حتى لا ينتظر أحد عملاً أو قطعًا.",
                "garage-labour-hours"));
        }

        // The rate is judged only once at least three deliveries carried a promised time.
        if (i.OnTimePct is decimal onTime && onTime < t.OnTimePct && i.DeliveredWithPromise >= MinDelivered)
        {
            found.Add(F(OnTimeLow, Impact(t.OnTimePct - onTime, t.OnTimePct, 1.0m),
                $"{N0(onTime)}% of cars were delivered on time (target {N0(t.OnTimePct)}%)",
                $"{N0(onTime)}% من السيارات سُلّمت في موعدها (الهدف {N0(t.OnTimePct)}%)",
                $"{i.DeliveredWithPromise} deliveries had a promised time.",
                $"{i.DeliveredWithPromise} تسليمات كان لها موعد.",
                "Promise realistic times at check-in and tell the customer early when a car will be late.",
                "ضع مواعيد واقعية عند الاستقبال وأخبر العميل مبكرًا عند التأخر.",
                "garage-in-garage"));
        }

        // Example: target 2 and a turnaround of 3 give 1/2*100*0.8 = 40, which is MEDIUM.
        if (i.TurnaroundDays is decimal turn && turn > t.TurnaroundDays)
        {
            found.Add(F(TurnaroundSlow, Impact(turn - t.TurnaroundDays, t.TurnaroundDays, 0.8m),
                $"A car takes {N1(turn)} days from check-in to delivery (target {N1(t.TurnaroundDays)})",
                $"تستغرق السيارة {N1(turn)} يومًا من الاستقبال إلى التسليم (الهدف {N1(t.TurnaroundDays)})",
                "The middle car of the period.",
                "السيارة الوسطى في الفترة.",
                "Look at the oldest jobs and at what each is waiting for.",
                "راجع أقدم الأعمال وما ينتظره كل منها.",
                "garage-in-garage"));
        }

        // Needs at least five customers served; 0.6 is the lowest weight, so this finding ranks
        // low for the same relative gap.
        if (i.RepeatRatePct is decimal repeat && repeat < t.RepeatRatePct && i.Customers >= MinCustomers)
        {
            found.Add(F(RepeatLow, Impact(t.RepeatRatePct - repeat, t.RepeatRatePct, 0.6m),
                $"{N0(repeat)}% of customers came back (target {N0(t.RepeatRatePct)}%)",
                $"عاد {N0(repeat)}% من العملاء (الهدف {N0(t.RepeatRatePct)}%)",
                $"{i.Customers} customers were served.",
                $"تمت خدمة {i.Customers} عملاء.",
                "Send service reminders and call customers who have not been for six months.",
                "أرسل تذكيرات الصيانة واتصل بالعملاء الذين لم يزوروا منذ ستة أشهر.",
                "page:analytics"));
        }

        // Example: previous revenue 10000 sets the bar at 8500, and revenue of exactly 8500 fires
        // because the test is less than or equal.
        if (i.CanSeeMoney && i.PrevRevenue > 0 && i.Revenue <= i.PrevRevenue * (1 - RevenueFallPct / 100))
        {
            // GaragePct.One is given the fall and the previous revenue; its result may be null.
            decimal? drop = GaragePct.One(i.PrevRevenue - i.Revenue, i.PrevRevenue);
            // A null percentage becomes 0, which gives Impact 0 and LOW.
            decimal pct = drop ?? 0m;
            // A target of 100 makes the score equal the percent fall: a 15% fall scores 15 (LOW)
            // and a 30% fall scores 30 (MEDIUM).
            found.Add(F(RevenueFell, Impact(pct, 100m, 1.0m),
                $"Revenue fell {N0(pct)}% against the period before",
                $"انخفضت الإيرادات {N0(pct)}% مقارنة بالفترة السابقة",
                "Fewer cars were invoiced.",
                "عدد السيارات المفوترة أقل.",
                "Look at the cars checked in and at the work not yet invoiced.",
                "راجع السيارات المستقبلة والأعمال التي لم تُفوتر بعد.",
                "page:analytics"));
        }

        // Highest score first; code and then English title, both ordinal, break ties so the same
        // input always gives the same order.
        return found
            .OrderByDescending(f => f.Impact)
            .ThenBy(f => f.Code, StringComparer.Ordinal)
            .ThenBy(f => f.TitleEn, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// "0.#" keeps at most one decimal and drops a trailing zero (12.0 gives "12", 12.34 gives
    /// "12.3"); the invariant culture keeps the dot as the separator whatever the server locale.
    /// </summary>
    private static string N1(decimal v) => v.ToString("0.#", CultureInfo.InvariantCulture);
    private static string N0(decimal v) => v.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Severity is derived here from the same impact value stored on the finding, so the two always
    /// agree.
    /// </summary>
    private static AssessmentFindingDto F(
        string code, int impact, string titleEn, string titleAr, string evEn, string evAr, string actEn, string actAr, string report) =>
        new(code, SeverityOf(impact), impact, titleEn, titleAr, evEn, evAr, actEn, actAr, report);
}

public sealed record BayMove(Guid JobId, string From, string To, DateTimeOffset At, string By);
