using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The figures behind the garage's day-end, period, and per-vehicle sales reports:
/// <para>(1) DAY-END. For a chosen day: the cars received and delivered, what was sold (job versus counter, credit notes taken
/// off, net / VAT / gross), what was collected (by payment mode and by source), and what was put on account.</para>
/// <para>Money is read in the company's base currency only; documents in another currency are counted apart, not added in.
/// A credit note is filed under its invoice's job or counter path and counts negative.</para>
/// <para>(2) PERIOD / BUSINESS PERFORMANCE. One line per day, week, or month over a range: jobs opened and delivered, invoiced
/// totals, collections, and the average days from a job's entry to its delivery.</para>
/// <para>(3) VEHICLE SALES per vehicle over a range.</para>
/// <para>THE INSURANCE SLICE (Talroria-unique). When the insurance module is installed, sales, collections, and job counts can be
/// filtered by payer: everything, jobs with an insurance claim, or jobs without one; a counter sale carries no job and so counts
/// as cash work. When the module is absent no claim query is run.</para>
/// </summary>
public static class GarageSalesReports
{
    /// <summary>The day-end statement's sections.</summary>
    public const string SectionJobs = "Jobs";
    public const string SectionInvoiced = "Invoiced";
    public const string SectionCollected = "Collected";
    public const string SectionOnAccount = "On account";

    /// <summary>An invoice's kind (job, quick counter sale, credit note) and a payment's source (receipt, advance, counter).</summary>
    public const string KindJob = "JOB";
    public const string KindQuick = "QUICK";
    public const string KindCredit = "CREDIT";
    public const string SourceReceipt = "RECEIPT";
    public const string SourceAdvance = "ADVANCE";
    public const string SourceCounter = "COUNTER";

    /// <summary>A garage sales invoice.</summary>
    private const string GarageSi = "(d.doc_type = 'SI')";

    /// <summary>A payer filter over its document's job (@Payer ∈ ALL/INSURANCE/CASH, @InsuranceJobs the claims' jobs): counter-sale
    /// documents carry no job, so they are cash work — filtering to insurance really is filtering to the claims.</summary>
    private const string PayerArm = """
        (@Payer = 'ALL'
         OR (@Payer = 'INSURANCE' AND {0} = ANY(@InsuranceJobs))
         OR (@Payer = 'CASH' AND ({0} IS NULL OR NOT {0} = ANY(@InsuranceJobs))))
        """;

    /// <summary>Collections by day, source, and mode; credit modes and post-dated cheques are left out.</summary>
    private static readonly string PaymentsSql = $"""
        SELECT d.doc_date AS Day,
               CASE d.doc_type WHEN 'RV' THEN 'RECEIPT' WHEN 'ADR' THEN 'ADVANCE' ELSE 'COUNTER' END AS Source,
               COALESCE(pm.kind, pay.mode) AS Mode, count(*)::int AS Payments, COALESCE(SUM(pay.amount), 0) AS Amount
        FROM doc d
        JOIN doc_payment pay ON pay.doc_id = d.id AND NOT pay.is_deleted
        LEFT JOIN payment_mode pm ON pm.id = pay.mode_id
        WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
          AND d.doc_type IN ('RV', 'ADR', 'SI')
          AND d.doc_date BETWEEN @From::date AND @To::date AND btrim(d.currency) = @Base
          AND pay.mode <> 'CREDIT' AND pay.pdc_due_date IS NULL
          AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
          AND {string.Format(CultureInfo.InvariantCulture, PayerArm, "d.garage_job_id")}
        GROUP BY 1, 2, 3
        """;

    /// <summary>Collection modes, the legacy's column order; whatever the kind list does not name is Other.</summary>
    public static readonly IReadOnlyList<string> ModeWords = ["Cash", "Card", "Bank transfer", "Cheque", "Other"];

    /// <summary>The page's period groupings.</summary>
    public const string ByDay = "day";

    public const string ByWeek = "week";
    public const string ByMonth = "month";

    /// <summary>The largest day range a per-day grid reads.</summary>
    public const int MaxDays = 92;

    /// <summary>The invoice judgement in SQL: a sale is an SI; a credit note against an SI is filed under its invoice's job or
    /// counter path.</summary>
    private static readonly string InvoicesSql = $"""
        SELECT d.doc_date AS Day,
               CASE WHEN d.doc_type = 'SR' THEN 'CREDIT' WHEN COALESCE(d.garage_job_id, src.garage_job_id) IS NOT NULL THEN 'JOB' ELSE 'QUICK' END AS Kind,
               count(*)::int AS Count, COALESCE(SUM(d.taxable), 0) AS Net, COALESCE(SUM(d.vat_total), 0) AS Vat,
               COALESCE(SUM(d.grand_total), 0) AS Gross
        FROM doc d
        LEFT JOIN doc src ON d.doc_type = 'SR' AND src.id = d.ref_doc_id
        WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
          AND d.doc_date BETWEEN @From::date AND @To::date AND btrim(d.currency) = @Base
          AND ({GarageSi} OR (d.doc_type = 'SR' AND src.doc_type = 'SI'))
          AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
          AND {string.Format(CultureInfo.InvariantCulture, PayerArm, "COALESCE(d.garage_job_id, src.garage_job_id)")}
        GROUP BY 1, 2
        """;

    /// <summary>What fell on the receivables account that day: the invoices on account — still owed — the page's own figure.</summary>
    private static readonly string OnAccountSql = $"""
        SELECT d.doc_date AS Day, COALESCE(SUM(g.debit - g.credit), 0) AS Amount
        FROM doc d
        JOIN gl_entry g ON g.doc_id = d.id AND NOT g.is_deleted
        JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
        WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED') AND {GarageSi}
          AND d.doc_date BETWEEN @From::date AND @To::date AND btrim(d.currency) = @Base
          AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
          AND {string.Format(CultureInfo.InvariantCulture, PayerArm, "d.garage_job_id")}
        GROUP BY 1
        """;

    /// <summary>How many documents the page leaves out as another currency's (MYFGNINVOICE).</summary>
    private static readonly string ForeignSql = """
        SELECT count(DISTINCT d.id)::int
        FROM doc d
        LEFT JOIN doc src ON d.doc_type = 'SR' AND src.id = d.ref_doc_id
        WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
          AND d.doc_date BETWEEN @From::date AND @To::date AND btrim(d.currency) <> @Base
          AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
          AND ((d.doc_type = 'SI')
               OR (d.doc_type = 'SR' AND src.doc_type = 'SI')
               OR (d.doc_type IN ('RV', 'ADR') AND EXISTS (SELECT 1 FROM doc_payment pay WHERE pay.doc_id = d.id AND NOT pay.is_deleted
                                                         AND pay.mode <> 'CREDIT' AND pay.pdc_due_date IS NULL)))
        """;

    /// <summary>A payment technique's word, by its kind.</summary>
    public static string ModeWord(string? kind) => kind?.Trim().ToUpperInvariant() switch
    {
        "CASH" => "Cash",
        "CARD" => "Card",
        "BANK" => "Bank transfer",
        "CHEQUE" => "Cheque",
        _ => "Other",
    };

    /// <summary>The payment kinds the day screen totals, Other last.</summary>
    public static readonly IReadOnlyList<string> ModeKinds = ["CASH", "CARD", "BANK", "CHEQUE", "OTHER"];

    /// <summary>Every insurance job's id in the company, for the payer filter — "ANY(@InsuranceJobs)" over a document's job names
    /// a claim. No ids and no query when the module is off.</summary>
    public static async Task<Guid[]> InsuranceJobIdsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        bool insuranceInstalled, CancellationToken ct)
    {
        // When the module is off, the empty array makes the INSURANCE arm match nothing. The CASH
        // arm then matches every document, because NOT ANY over an empty array is true.
        if (!insuranceInstalled) { return []; }
        return (await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT garage_job_id FROM garage_insurance_claim WHERE company_id = @CompanyId AND NOT is_deleted",
            new { CompanyId = companyId }, transaction: tx, cancellationToken: ct))).ToArray();
    }

    /// <summary>Insurer names for the given jobs' claims (the latest by row version), for the page's "claim" column — empty when the
    /// module is off or no claim matches; a job missing here is one with no claim.</summary>
    public static async Task<IReadOnlyDictionary<Guid, string>> InsurersAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        bool insuranceInstalled, IReadOnlyCollection<Guid> jobIds, CancellationToken ct)
    {
        if (!insuranceInstalled || jobIds.Count == 0) { return new Dictionary<Guid, string>(); }
        var rows = await conn.QueryAsync<(Guid JobId, string Name)>(new CommandDefinition("""
            SELECT c.garage_job_id, ip.name FROM garage_insurance_claim c JOIN party ip ON ip.id = c.insurer_party_id
            WHERE c.company_id = @CompanyId AND c.garage_job_id = ANY(@JobIds) AND NOT c.is_deleted
            ORDER BY c.row_version
            """, new { CompanyId = companyId, JobIds = jobIds.ToArray() }, transaction: tx, cancellationToken: ct));
        var map = new Dictionary<Guid, string>();
        // The rows arrive ordered by row_version, so a later claim overwrites an earlier one for
        // the same job, leaving the latest insurer for each job.
        foreach (var (jobId, name) in rows) { map[jobId] = name; }
        return map;
    }

    /// <summary>One branch-set's invoices, collections, put-to-account days, and other-currency document count over a span and
    /// payer filter (ALL/INSURANCE/CASH); <paramref name="insuranceJobIds"/> is every company job that has a claim.</summary>
    public static async Task<SalesFacts> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DateOnly from, DateOnly to,
        string baseCurrency, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, string payer, IReadOnlyCollection<Guid> insuranceJobIds, CancellationToken ct)
    {
        // From and To travel as midnight DateTimes and are cast to date in SQL, so BETWEEN
        // includes both end days.
        var args = new
        {
            CompanyId = companyId, From = from.ToDateTime(TimeOnly.MinValue), To = to.ToDateTime(TimeOnly.MinValue),
            Base = baseCurrency, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray(),
            Payer = payer, InsuranceJobs = insuranceJobIds.ToArray(),
        };
        var invoices = (await conn.QueryAsync<(DateTime Day, string Kind, int Count, decimal Net, decimal Vat, decimal Gross)>(
            new CommandDefinition(InvoicesSql, args, transaction: tx, cancellationToken: ct)))
            .Select(r => new InvoiceDayGroup(DateOnly.FromDateTime(r.Day), r.Kind, r.Count, r.Net, r.Vat, r.Gross)).ToList();
        var payments = (await conn.QueryAsync<(DateTime Day, string Source, string? Mode, int Payments, decimal Amount)>(
            new CommandDefinition(PaymentsSql, args, transaction: tx, cancellationToken: ct)))
            .Select(r => new PaymentDayGroup(DateOnly.FromDateTime(r.Day), r.Source, r.Mode, r.Payments, r.Amount)).ToList();
        var onAccount = (await conn.QueryAsync<(DateTime Day, decimal Amount)>(
            new CommandDefinition(OnAccountSql, args, transaction: tx, cancellationToken: ct)))
            .Select(r => new OnAccountDay(DateOnly.FromDateTime(r.Day), r.Amount)).ToList();
        // This count covers documents only and is never added into any amount.
        var excludedForeign = await conn.ExecuteScalarAsync<int>(new CommandDefinition(ForeignSql, args, transaction: tx, cancellationToken: ct));
        return new SalesFacts(invoices, payments, onAccount, excludedForeign);
    }

    /// <summary>The jobs received, opened, and delivered over a span and payer filter. Received and delivered are judged in the
    /// garage's calendar; a job with no stored receipt time counts as received on its document date. Each delivery keeps the day its
    /// job was received.</summary>
    public static async Task<JobDayFacts> LoadJobsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        DateOnly from, DateOnly to, GarageReportScope scope, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds,
        string payer, IReadOnlyCollection<Guid> insuranceJobIds, CancellationToken ct)
    {
        var ReceivedSql = $"""
            SELECT j.doc_date AS DocDate, j.extra->>'receivedAt' AS ReceivedAt
            FROM doc j
            WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED', 'AMENDED', 'CANCELLED')
              AND (@AllBranches OR j.branch_id = ANY(@AllowedBranchIds))
              AND (j.doc_date BETWEEN @From::date AND @To::date OR left(j.extra->>'receivedAt', 10) BETWEEN @FromText AND @ToText)
              AND {string.Format(CultureInfo.InvariantCulture, PayerArm, "j.id")}
            """;
        // A job can pass through DELIVERED more than once, and max() keeps only its latest
        // delivery inside the window, so each job counts once. The window runs from the start of
        // the from-day to the end of the to-day in the garage's own time zone, expressed in UTC.
        var DeliveredSql = $"""
            SELECT max(wh.acted_at) AS DeliveredAt, j.doc_date AS DocDate, j.extra->>'receivedAt' AS ReceivedAt
            FROM doc_workflow_history wh
            JOIN doc j ON j.id = wh.doc_id
            WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND wh.to_state = 'DELIVERED'
              AND wh.acted_at >= @StartUtc::timestamptz AND wh.acted_at < @EndUtc::timestamptz
              AND (@AllBranches OR j.branch_id = ANY(@AllowedBranchIds))
              AND {string.Format(CultureInfo.InvariantCulture, PayerArm, "j.id")}
            GROUP BY j.id, j.doc_date, j.extra->>'receivedAt'
            """;
        // FromText and ToText widen the range by one day on each side because receivedAt is stored
        // as an instant, and its first ten characters (the UTC date) can sit a day away from the
        // garage's local date. Rows are over-fetched here and then clipped exactly after
        // conversion with scope.LocalDate. For a range of 10 to 12 March, the text bounds are 9
        // and 13 March.
        var window = new { CompanyId = companyId, From = from.ToDateTime(TimeOnly.MinValue), To = to.ToDateTime(TimeOnly.MinValue),
            FromText = from.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ToText = to.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StartUtc = scope.DayBoundsUtc(from).Start.UtcDateTime,
            EndUtc = scope.DayBoundsUtc(to).End.UtcDateTime, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray(),
            Payer = payer, InsuranceJobs = insuranceJobIds.ToArray() };
        var receivedRows = (await conn.QueryAsync<(DateTime DocDate, string? ReceivedAt)>(
            new CommandDefinition(ReceivedSql, window, transaction: tx, cancellationToken: ct))).AsList();
        var received = new List<DateOnly>();
        var opened = new List<DateOnly>();
        foreach (var (docDate, receivedAt) in receivedRows)
        {
            var openedOn = DateOnly.FromDateTime(docDate);
            // An opened job is counted by its document date alone, because the query may have
            // fetched it only for its receipt time.
            if (openedOn >= from && openedOn <= to) { opened.Add(openedOn); }
            var at = ParseInstant(receivedAt);
            // A job opened before the range can still count as received inside it when its stored
            // receipt time falls in the range, and the reverse holds too. Without a stored receipt
            // time the opening date stands in, so such a job is received and opened on the same
            // day.
            var receivedOn = at is { } localAt ? scope.LocalDate(localAt) : openedOn;
            if (receivedOn >= from && receivedOn <= to) { received.Add(receivedOn); }
        }
        var rows = (await conn.QueryAsync<(DateTime DeliveredAt, DateTime DocDate, string? ReceivedAt)>(
            new CommandDefinition(DeliveredSql, window, transaction: tx, cancellationToken: ct))).AsList();
        // Dapper hands back acted_at with an unspecified kind, so it is marked as UTC before being
        // moved into the garage's calendar. Without that step the offset would come from the
        // server's local zone.
        var deliveries = rows.Select(r => (Day: scope.LocalDate(new DateTimeOffset(DateTime.SpecifyKind(r.DeliveredAt, DateTimeKind.Utc))),
            EnteredOn: ParseInstant(r.ReceivedAt) is { } at ? scope.LocalDate(at) : DateOnly.FromDateTime(r.DocDate))).ToList();
        return new JobDayFacts(received, opened, deliveries);
    }

    /// <summary>The day-end statement for one day: cars received and delivered (Jobs), what was sold by kind (Invoiced), what was
    /// collected by mode and by source (Collected), and what was put on account (On account), each with its total before that day.
    /// <paramref name="inGarageNow"/> is the live count, today only (null otherwise).</summary>
    public static IReadOnlyList<DailyLine> Daily(DateOnly day, SalesFacts facts, JobDayFacts jobs, int? inGarageNow)
    {
        var lines = new List<DailyLine>
        {
            new(SectionJobs, "Cars received", jobs.ReceivedDays.Count(d => d == day), null, null, null,
                jobs.ReceivedDays.Count(d => d < day)),
            new(SectionJobs, "Cars delivered", jobs.Deliveries.Count(x => x.Day == day), null, null, null,
                jobs.Deliveries.Count(x => x.Day < day)),
        };
        // This line carries only a count and has no earlier-days total.
        if (inGarageNow is { } n) { lines.Add(new DailyLine(SectionJobs, "Cars in the garage now", n)); }
        // an invoice's own section; credit notes count and total negative (handback).
        foreach (var (kind, label) in new[] { (KindJob, "Job invoices"), (KindQuick, "Quick invoices"), (KindCredit, "Credit notes (returns)") })
        {
            // Credit notes are stored as positive totals, and only here are they turned negative.
            // The earlier-days total is signed the same way, so a day with 2 credit notes of 50
            // gross shows -100.
            var sign = kind == KindCredit ? -1m : 1m;
            var onDay = facts.Invoices.Where(i => i.Kind == kind && i.Day == day).ToList();
            var earlier = facts.Invoices.Where(i => i.Kind == kind && i.Day < day).ToList();
            lines.Add(new DailyLine(SectionInvoiced, label, onDay.Sum(i => i.Count),
                sign * onDay.Sum(i => i.Net), sign * onDay.Sum(i => i.Vat), sign * onDay.Sum(i => i.Gross), sign * earlier.Sum(i => i.Gross)));
        }
        // by payment technique — receipts, advances, and counter payments alike.
        foreach (var word in ModeWords)
        {
            // Every mode the switch does not name is grouped under Other, and that includes a null
            // mode. This keeps the five lines adding up to Total collected.
            var onDay = facts.Payments.Where(p => ModeWord(p.Mode) == word && p.Day == day).ToList();
            lines.Add(new DailyLine(SectionCollected, word, onDay.Sum(p => p.Payments), null, null,
                onDay.Sum(p => p.Amount), facts.Payments.Where(p => ModeWord(p.Mode) == word && p.Day < day).Sum(p => p.Amount)));
        }
        // The total is taken from all payments on the day rather than by adding up the mode lines,
        // yet both cover the same rows.
        var collected = facts.Payments.Where(p => p.Day == day).ToList();
        lines.Add(new DailyLine(SectionCollected, "Total collected", collected.Sum(p => p.Payments), null, null,
            collected.Sum(p => p.Amount), facts.Payments.Where(p => p.Day < day).Sum(p => p.Amount)));
        // by how it came in.
        foreach (var (source, label) in new[] { (SourceAdvance, "of which advances"), (SourceReceipt, "of which receipts"), (SourceCounter, "of which paid at the counter") })
        {
            var onDay = collected.Where(p => p.Source == source).ToList();
            lines.Add(new DailyLine(SectionCollected, label, onDay.Sum(p => p.Payments), null, null,
                onDay.Sum(p => p.Amount), facts.Payments.Where(p => p.Source == source && p.Day < day).Sum(p => p.Amount)));
        }

        lines.Add(new DailyLine(SectionOnAccount, "Put on account (not paid yet)", null, null, null,
            facts.OnAccount.Where(o => o.Day == day).Sum(o => o.Amount), facts.OnAccount.Where(o => o.Day < day).Sum(o => o.Amount)));
        return lines;
    }

    /// <summary>The totals of one day's grid — what the working day-end screen shows at a glance above the detail.</summary>
    public static DayMoney DayTotals(SalesFacts facts, DateOnly day)
    {
        // Credit notes are left out of the day's totals entirely rather than being subtracted, so
        // these figures can differ from the net of the Invoiced section.
        var invoices = facts.Invoices.Where(i => i.Day == day && i.Kind != KindCredit).ToList();
        var payments = facts.Payments.Where(p => p.Day == day).ToList();
        return new DayMoney(invoices.Sum(i => i.Net), invoices.Sum(i => i.Vat), invoices.Sum(i => i.Gross),
            payments.Sum(p => p.Amount), ModeKinds.Select(k => (
                k, payments.Where(p => ModeKind(p.Mode) == k).Sum(p => p.Amount))).ToList());
    }

    /// <summary>A payment technique's kind for the day screen's own columns.</summary>
    public static string ModeKind(string? mode) => mode?.Trim().ToUpperInvariant() switch
    {
        "CASH" => "CASH",
        "CARD" => "CARD",
        "BANK" => "BANK",
        "CHEQUE" => "CHEQUE",
        _ => "OTHER",
    };

    /// <summary>Whether the interval is too long for a per-day grid.</summary>
    public static bool TooManyDays(DateOnly from, DateOnly to) => to.DayNumber - from.DayNumber + 1 > MaxDays;

    /// <summary>The start of the company's financial year containing today, for a fiscal start month (out-of-range clamped to
    /// January).</summary>
    public static DateOnly FinancialYearStart(DateOnly today, int fiscalStartMonth)
    {
        // For fiscal month 4 and today's date of 15 February 2025, the start becomes 1 April 2025.
        // Because that is later than today, the year steps back to 1 April 2024.
        var month = fiscalStartMonth is >= 1 and <= 12 ? fiscalStartMonth : 1;
        var start = new DateOnly(today.Year, month, 1);
        return start > today ? start.AddYears(-1) : start;
    }

    /// <summary>The periods covering an interval, each with its key and its own dates clipped to the interval. "month" — the months
    /// overlapping the interval, keyed by month; "week" — the weeks (Monday-start) overlapping the interval; else one period per day.</summary>
    public static IReadOnlyList<(string Key, DateOnly From, DateOnly To)> Periods(DateOnly from, DateOnly to, string by)
    {
        var periods = new List<(string Key, DateOnly From, DateOnly To)>();
        for (var start = by switch
             {
                 ByMonth => new DateOnly(from.Year, from.Month, 1),
                 ByWeek => from.AddDays(-((int)from.DayOfWeek + 6) % 7),
                 _ => from,
             }; start <= to; start = by switch
             {
                 ByMonth => start.AddMonths(1),
                 ByWeek => start.AddDays(7),
                 _ => start.AddDays(1),
             })
        {
            var next = by switch
            {
                ByMonth => start.AddMonths(1),
                ByWeek => start.AddDays(7),
                _ => start.AddDays(1),
            };
            // The first and last periods are clipped to the range, while the inner periods stay
            // whole.
            var clipFrom = start < from ? from : start;
            // For a range from 15 January to 10 March by month, the last period runs from 1 March
            // to 10 March.
            var clipTo = next.AddDays(-1) > to ? to : next.AddDays(-1);
            // A week or day is keyed by its clipped start, so a first week that begins mid-week is
            // keyed by the range's own from-date rather than by its Monday.
            var key = by == ByMonth ? start.ToString("yyyy-MM", CultureInfo.InvariantCulture) : clipFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            periods.Add((key, clipFrom, clipTo));
        }
        return periods;
    }

    /// <summary>One business-performance line per period: jobs opened and delivered, invoiced (count/net/VAT/gross, credit notes
    /// out), collected, and the average days from a delivered job's entry to its delivery.</summary>
    public static IReadOnlyList<BusinessLine> Business(DateOnly from, DateOnly to, string by, SalesFacts facts, JobDayFacts jobs)
    {
        return [.. Periods(from, to, by).Select(p =>
        {
            // As in DayTotals, credit notes are dropped here rather than netted off.
            var invoices = facts.Invoices.Where(i => i.Kind != KindCredit && i.Day >= p.From && i.Day <= p.To).ToList();
            var deliveries = jobs.Deliveries.Where(x => x.Day >= p.From && x.Day <= p.To).ToList();
            return new BusinessLine(p.Key, p.From, p.To,
                jobs.OpenedDays.Count(d => d >= p.From && d <= p.To), deliveries.Count,
                invoices.Sum(i => i.Count), invoices.Sum(i => i.Net), invoices.Sum(i => i.Vat), invoices.Sum(i => i.Gross),
                facts.Payments.Where(x => x.Day >= p.From && x.Day <= p.To).Sum(x => x.Amount),
                GarageReportMath.AverageDays(deliveries.Select(x => GarageReportMath.DaysBetween(x.ReceivedDate, x.Day)).ToList()));
        })];
    }

    /// <summary>The per-vehicle breakdown: each asset's visits and invoices, invoiced, received, and outstanding money
    /// (<see cref="JobMoneyQueries.VisitTotals"/>), and its latest invoice date, largest invoiced first.</summary>
    public static IReadOnlyList<VehicleSalesLine> VehicleSales(IEnumerable<VehicleSalesInvoice> invoices, string baseCurrency) =>
        [.. invoices.GroupBy(i => i.AssetId)
            .Select(g =>
            {
                // Plate, vehicle text and owner are all taken from the group's first invoice, so
                // they assume an asset's invoices agree on them.
                var first = g.First();
                var money = JobMoneyQueries.VisitTotals(
                    g.Select(i => new VisitInvoice(i.Status, i.Currency, i.GrandTotal, i.Outstanding)), baseCurrency);
                return new VehicleSalesLine(
                    g.Key, first.Plate, GarageReportMath.VehicleText(first.Make, first.Model, first.Year), first.OwnerName,
                    g.Select(i => i.VisitId).Distinct().Count(), g.Count(),
                    money.Invoiced, GarageReportMath.Received(money.Invoiced, money.Outstanding), money.Outstanding,
                    g.Max(i => i.Date));
            })
            .OrderByDescending(v => v.Invoiced).ThenBy(v => v.Plate, StringComparer.Ordinal)];

    /// <summary>A stored timestamp's parse, taken as UTC when it names no offset; null when blank or unreadable.</summary>
    private static DateTimeOffset? ParseInstant(string? text)
        => string.IsNullOrWhiteSpace(text) || !DateTimeOffset.TryParse(text,
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var instant) ? null : instant;
}
