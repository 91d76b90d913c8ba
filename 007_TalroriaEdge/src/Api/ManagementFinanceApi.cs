/*
 * Serves two owner-level management reports built from the general ledger: a cash and liquidity
 * view and a receivables and payables health view. Each endpoint runs the same checks in order
 * (the Reports entitlement, owner analytics access, then the date and window), opens one
 * connection and hands it to a Build method that runs a series of independent SQL sections. Most
 * sections go through a local Section wrapper, so a database or mapping failure empties only that
 * section, records its name as unavailable and adds a warning as the first finding. Both builders
 * share CompanyAsync, OpenItemsSql and PaymentBehaviourAsync, and they pass the raw sums to
 * ManagementFinance to build tiles, forecasts and findings.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>The management view (tenant, entitlement <see cref="Feature.Reports"/>): how the money stands and what is coming.</summary>
internal static class ManagementFinanceApi
{
    /// <summary>
    /// Fixed 90-day span used in several places: the cash forecast length (whatever the requested
    /// window), the default cash window, the activity period behind DSO and DPO, and the upper edge
    /// of the "neutral" runway band.
    /// </summary>
    const int ForecastHorizon = 90;

    /// <summary>
    /// Registers both reports as GET routes relative to whatever prefix the caller's route builder
    /// already carries.
    /// </summary>
    public static void MapManagementFinance(this IEndpointRouteBuilder api)
    {
        api.MapGet("reports/management/cash", CashAsync);
        api.MapGet("reports/management/receivables", ReceivablesAsync);
    }

    /// <summary>Where the cash is and what is coming: balances, movement, cheques, and a forecast built only from amounts already on the books.</summary>
    public static async Task<IResult> CashAsync(string? asOf, int? days, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Each check returns an IResult only when the request is blocked, so the first check that
        // fails ends the request. The entitlement check runs before the owner check.
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } g) return g;
        if (await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Cash and liquidity", ct) is { } gated) return gated;
        // A blank asOf is not an error: TryDate substitutes today's date.
        if (!TryDate(asOf, out var date)) return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        // A null days value matches neither relational pattern, so it passes here and is defaulted
        // to ForecastHorizon below. The value 6 is rejected, and 7 and 365 are both accepted.
        if (days is < 7 or > 365) return ApiErrors.Validation("days must be between 7 and 365.");

        var companyId = await scope.CompanyIdAsync(ct);
        // One connection serves every query of the report and is disposed when the handler
        // returns.
        await using var conn = await db.OpenConnectionAsync(ct);
        // Approved payroll is added to the forecast only when the tenant also holds the
        // ReportFinance entitlement.
        var dto = await BuildCashAsync(conn, companyId, date, days ?? ForecastHorizon,
            ent.Has(Feature.ReportFinance), ct);
        return Results.Ok(dto);
    }

    /// <summary>Who owes and who is owed: the ageing, the days, where the money is sitting, and the accounts that need a look.</summary>
    public static async Task<IResult> ReceivablesAsync(string? asOf, int? days, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } g) return g;
        if (await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Receivables and payables health", ct) is { } gated) return gated;
        if (!TryDate(asOf, out var date)) return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        // The bounds are the same as for cash, but a null window defaults to 30 days here, not 90.
        if (days is < 7 or > 365) return ApiErrors.Validation("days must be between 7 and 365.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await BuildReceivablesAsync(conn, companyId, date, days ?? 30, ct));
    }

    /// <summary>
    /// Returns display defaults when data is missing. With no company row, the default tuple gives
    /// a null name and currency, which become "Company" and "AED". With no matching non-deleted
    /// currency row, or a null currency (UPPER(NULL) matches nothing), decimals falls back to 2.
    /// </summary>
    static async Task<(string Name, string Currency, int Decimals)> CompanyAsync(NpgsqlConnection conn,
        Guid companyId, CancellationToken ct)
    {
        // QuerySingleOrDefaultAsync into a value tuple yields a tuple of nulls, not null, when no
        // row is found. This is why the member reads below need no null check.
        var company = await conn.QuerySingleOrDefaultAsync<(string? Name, string? Currency)>(
            new CommandDefinition("SELECT name, base_currency FROM company WHERE id = @C", new { C = companyId }, cancellationToken: ct));
        // The code comparison ignores case on both sides, and LIMIT 1 keeps duplicate codes from
        // raising an error.
        var decimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE UPPER(code) = UPPER(@Cur) AND NOT is_deleted LIMIT 1",
            new { Cur = company.Currency }, cancellationToken: ct)) ?? 2;
        return (company.Name ?? "Company", company.Currency ?? "AED", decimals);
    }

    /// <summary>
    /// Builds one row per open SI/PI document, or opening-balance journal, that carries a party.
    /// The row gives the party, the due date (the document date when no due date is set), the age
    /// in days at the as-of date, and the outstanding amount. Outstanding is the document's own
    /// postings on Receivable/Payable accounts, minus settlements that other live documents dated
    /// on or before asOf posted against it. Example: an invoice debits 1,000 to receivables and a
    /// receipt credits 400 against it, so outstanding is 600. A due date 10 days before asOf gives
    /// age 10, and a future due date gives a negative age. Only fixed fragments are spliced in;
    /// asOf must name a SQL parameter.
    /// </summary>
    static string OpenItemsSql(bool receivable, string asOf = "@A") => "SELECT d.party_id AS party_id, COALESCE(d.due_date, d.doc_date) AS due,\r\n" +
$"""
       ({asOf}::date - COALESCE(d.due_date, d.doc_date)) AS age,
       COALESCE((SELECT SUM({(receivable ? "og.debit - og.credit" : "og.credit - og.debit")}) FROM gl_entry og JOIN account oa ON oa.id = og.account_id
                 WHERE og.doc_id = d.id AND oa.account_type = '{(receivable ? "Receivable" : "Payable")}' AND NOT og.is_deleted), 0)
       - COALESCE((SELECT SUM({(receivable ? "g.credit - g.debit" : "g.debit - g.credit")}) FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc kd ON kd.id = g.doc_id
                   WHERE g.against_doc_id = d.id AND a.account_type = '{(receivable ? "Receivable" : "Payable")}' AND NOT g.is_deleted
                     AND NOT kd.is_deleted AND kd.doc_date <= {asOf}::date), 0) AS outstanding
FROM doc d
WHERE d.company_id = @C AND (d.doc_type = '{(receivable ? "SI" : "PI")}' OR (d.doc_type = 'JV' AND d.extra->>'source' = 'OPENING')) AND d.party_id IS NOT NULL
  AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND d.doc_date <= {asOf}::date
""";

    /// <summary>
    /// Measures how late each customer pays, per party, over the 180 days ending at asOf (pay_date
    /// from asOf-179 through asOf). Each inner row is one receipt voucher settling one sales
    /// invoice, with the net amount it credited to receivables. Non-positive rows are dropped. The
    /// outer query splits rows at asOf-89 into the latest 90 days ("now") and the 90 before, and
    /// sums the amount and the amount multiplied by days late (pay date minus due date, negative
    /// when paid early) for each half.
    /// </summary>
    static async Task<List<PayRow>> PaymentBehaviourAsync(NpgsqlConnection conn, Guid companyId, DateOnly asOf, CancellationToken ct)
    {
        const string sql = @"SELECT k.party_id AS partyid, p.code AS code, p.name AS name,
       COALESCE(SUM(k.amt) FILTER (WHERE k.pay_date >= @A::date - 89), 0) AS amtnow,
       COALESCE(SUM(k.amt * (k.pay_date - k.due)) FILTER (WHERE k.pay_date >= @A::date - 89), 0) AS wnow,
       COALESCE(SUM(k.amt) FILTER (WHERE k.pay_date < @A::date - 89), 0) AS amtbefore,
       COALESCE(SUM(k.amt * (k.pay_date - k.due)) FILTER (WHERE k.pay_date < @A::date - 89), 0) AS wbefore
FROM (
    SELECT inv.party_id, pd.doc_date AS pay_date, COALESCE(inv.due_date, inv.doc_date) AS due, SUM(g.credit - g.debit) AS amt
    FROM gl_entry g
    JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
    JOIN doc pd ON pd.id = g.doc_id AND NOT pd.is_deleted AND pd.doc_type = 'RV'
    JOIN doc inv ON inv.id = g.against_doc_id AND inv.doc_type = 'SI' AND inv.party_id IS NOT NULL
    WHERE g.company_id = @C AND NOT g.is_deleted AND g.against_doc_id IS NOT NULL
      AND pd.doc_date BETWEEN @A::date - 179 AND @A::date
    GROUP BY inv.party_id, pd.id, pd.doc_date, inv.id, inv.due_date, inv.doc_date
) k JOIN party p ON p.id = k.party_id
WHERE k.amt > 0
GROUP BY k.party_id, p.code, p.name";
        // Dapper maps the lowercase aliases to PayRow properties by name, ignoring case. asOf is
        // passed in its ISO text form and cast to date in SQL.
        var rows = await conn.QueryAsync<PayRow>(new CommandDefinition(sql, new { C = companyId, A = ManagementFinance.Iso(asOf) }, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Amount-weighted average days late, rounded to one decimal. It is null when nothing was paid,
    /// so a zero amount never divides. Example: 1,000 paid 10 days late and 3,000 paid 2 days late
    /// give weighted 16,000 over 4,000, which is 4.0.
    /// </summary>
    static decimal? WeightedLate(decimal weighted, decimal amount) => amount > 0 ? Math.Round(weighted / amount, 1) : null;

    // The cash position, the movement, the accounts, the forecast and the cheques against it.
    internal static async Task<CashLiquidityDto> BuildCashAsync(NpgsqlConnection conn, Guid companyId,
        DateOnly asOf, int days, bool includePayroll, CancellationToken ct)
    {
        // Timed so the response can report its build time in Ms.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var company = await CompanyAsync(conn, companyId, ct);
        var unavailable = new List<string>();
        // The window includes asOf and spans exactly days days. With days=30, windowStart is
        // asOf-29 and priorEnd is asOf-59, so priorEnd is the first day of the equally long prior
        // window, which ends at asOf-30.
        var windowStart = asOf.AddDays(-(days - 1));
        var priorEnd = windowStart.AddDays(-days);
        var args = new { C = companyId, A = ManagementFinance.Iso(asOf), W0 = ManagementFinance.Iso(windowStart), P0 = ManagementFinance.Iso(priorEnd) };

        // Catches only database, mapping, cast and format failures. It records the section's
        // display name and returns null so later code can test for null. Cancellation and any
        // other exception still end the whole request.
        async Task<T?> Section<T>(string name, Func<Task<T>> run) where T : class
        {
            try { return await run(); }
            catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException or InvalidCastException or FormatException)
            { unavailable.Add(name); return null; }
        }

        // 1) Every cash and bank account, its balance now and the movement over the period.
        const string accSql = @"SELECT a.code, a.name, a.account_type,
       (SELECT MIN(ba.name) FROM bank_account ba WHERE ba.gl_account_id = a.id AND NOT ba.is_deleted) AS bank,
       COALESCE(x.balance, 0), COALESCE(x.movement, 0)
FROM account a
LEFT JOIN (
    SELECT g.account_id, SUM(g.debit - g.credit) AS balance,
           SUM(g.debit - g.credit) FILTER (WHERE d.doc_date >= @W0::date) AS movement
    FROM gl_entry g JOIN doc d ON d.id = g.doc_id
    WHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date <= @A::date
    GROUP BY g.account_id
) x ON x.account_id = a.id
WHERE a.company_id = @C AND a.account_type IN ('Cash','Bank') AND NOT a.is_group AND NOT a.is_deleted
  AND (a.is_active OR COALESCE(x.balance, 0) <> 0)
ORDER BY a.account_type DESC, a.code";
        // Dapper fills the value tuple by column position, which is why the unaliased balance and
        // movement columns map correctly. Balance is debit minus credit up to asOf, and movement
        // is the part dated on or after the window start. Inactive accounts appear only while they
        // hold a balance. Sorting account_type descending lists Cash before Bank.
        var accounts = await Section("cash and bank accounts", async () => (await conn.QueryAsync<(string Code, string Name, string AccountType, string? Bank, decimal Balance, decimal Movement)>(
            new CommandDefinition(accSql, args, cancellationToken: ct)))
            .Select(a => new CashAccountRow(a.Code, a.Name, a.AccountType, a.Bank, a.Balance, a.Movement)).ToList());
        // Null when the accounts section failed, and 0 when the company has no cash or bank
        // accounts. Several later steps treat null as unavailable.
        var position = accounts?.Sum(a => a.Balance);

        // 2) The net per day already on the books: one row per document, so a journal moving money both ways is not read as
        //    both inflow and outflow, and only real cash accounts count.
        const string dailySql = @"SELECT t.doc_date::text, COALESCE(SUM(GREATEST(t.net, 0)), 0), COALESCE(SUM(GREATEST(-t.net, 0)), 0)
FROM (
    SELECT d.id, d.doc_date, SUM(g.debit - g.credit) AS net
    FROM gl_entry g
    JOIN account a ON a.id = g.account_id AND a.account_type IN ('Cash','Bank') AND NOT a.is_group AND NOT a.is_deleted
    JOIN doc d ON d.id = g.doc_id
    WHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date BETWEEN @P0::date AND @A::date
    GROUP BY d.id, d.doc_date
) t
GROUP BY t.doc_date";
        // Covers the prior window as well, so one query feeds both periods. A document that moves
        // 500 from one bank to another nets to 0 and counts as neither inflow nor outflow. The
        // date comes back as text and is parsed exactly as yyyy-MM-dd.
        var daily = await Section("cash movement", async () => (await conn.QueryAsync<(string d, decimal i, decimal o)>(
            new CommandDefinition(dailySql, args, cancellationToken: ct)))
            .Select(r => (Date: DateOnly.ParseExact(r.d, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), In: r.i, Out: r.o)).ToList());
        List<BalancePoint>? trend = null;
        List<WeekRow>? weekly = null;
        decimal? inTotal = null, outTotal = null, priorIn = null, priorOut = null;
        decimal? averageBurn = null;
        if (daily is not null)
        {
            // Days with no documents have no row, which in every sum below is the same as a zero
            // day.
            var current = daily.Where(r => r.Date >= windowStart).ToList();
            var prior = daily.Where(r => r.Date < windowStart).ToList();
            inTotal = current.Sum(r => r.In);
            outTotal = current.Sum(r => r.Out);
            priorIn = prior.Sum(r => r.In);
            priorOut = prior.Sum(r => r.Out);
            // The average daily net uses at most the last 30 days, even in a 90-day window. The
            // divisor is the full basis length, not the count of days that had activity. Example:
            // a net of -15,000 over the last 30 days gives -500 a day.
            var basisDays = Math.Min(30, days);
            var burnFrom = asOf.AddDays(-(basisDays - 1));
            averageBurn = current.Where(r => r.Date >= burnFrom).Sum(r => r.In - r.Out) / basisDays;
            weekly = ManagementFinance.Weekly(current, asOf, days);
            if (position is { } start)
            {
                var netByDay = current.ToDictionary(r => r.Date, r => r.In - r.Out);
                // The trend is reconstructed backwards from today's position. With a position of
                // 100,000, money in of 40,000 and money out of 55,000, the balance at the window
                // start is taken as 115,000, and each day's net is applied forward from there.
                trend = ManagementFinance.Trend(start - (inTotal.Value - outTotal.Value), windowStart, asOf, netByDay);
            }
        }

        // Where the money came from and where it went, over the same window.
        const string catSql = @"SELECT CASE WHEN t.net > 0 THEN 'IN' ELSE 'OUT' END AS dir, t.counter,
       string_agg(DISTINCT t.doc_type, ', ' ORDER BY t.doc_type) AS types, SUM(ABS(t.net)) AS amount, COUNT(*) AS docs
FROM (
    SELECT dm.doc_type, dm.net,
           COALESCE((SELECT ca.name FROM gl_entry cg JOIN account ca ON ca.id = cg.account_id
                     WHERE cg.doc_id = dm.id AND NOT cg.is_deleted
                       AND NOT (ca.account_type IN ('Cash','Bank') AND NOT ca.is_group)
                     ORDER BY (cg.debit + cg.credit) DESC, cg.entry_no LIMIT 1), 'Other') AS counter
    FROM (
        SELECT d.id, d.doc_type, SUM(g.debit - g.credit) AS net
        FROM gl_entry g
        JOIN account a ON a.id = g.account_id AND a.account_type IN ('Cash','Bank') AND NOT a.is_group AND NOT a.is_deleted
        JOIN doc d ON d.id = g.doc_id
        WHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date BETWEEN @W0::date AND @A::date
        GROUP BY d.id, d.doc_type HAVING SUM(g.debit - g.credit) <> 0
    ) dm
) t
GROUP BY 1, 2";
        // For every document that changed the cash balance within the window, its largest non-cash
        // ledger line names the counterparty account (ties go to the lower entry_no; 'Other' when
        // there is none). Positive nets are grouped as IN and the rest as OUT, per counterparty,
        // with the distinct document types joined by ", " and a document count.
        var categories = await Section("cash categories", async () => (await conn.QueryAsync<(string d, string counter, string types, decimal amount, long docs)>(
            new CommandDefinition(catSql, args, cancellationToken: ct))).AsList());
        List<CashCategory>? money_in = null, money_out = null;
        if (categories is not null)
        {
            // At most six categories per direction are kept by TopCategories. The joined type
            // codes are turned into readable names, and the bigint count is narrowed to int.
            money_in = ManagementFinance.TopCategories(categories.Where(c => c.d == "IN").Select(c => (c.counter, DocTypeNames(c.types), c.amount, (int)c.docs)), 6);
            money_out = ManagementFinance.TopCategories(categories.Where(c => c.d == "OUT").Select(c => (c.counter, DocTypeNames(c.types), c.amount, (int)c.docs)), 6);
        }

        // Cheques still open: registered or deposited, from documents that still stand.
        const string pdcSql = @"SELECT p.direction, p.status, p.due_date::text, party.name, p.cheque_no, p.bank, p.amount
FROM pdc p
LEFT JOIN party party ON party.id = p.party_id
LEFT JOIN doc src ON src.id = p.doc_id
WHERE p.company_id = @C AND NOT p.is_deleted AND p.status IN ('REGISTERED','DEPOSITED')
  AND (src.id IS NULL OR src.status IN ('SUBMITTED','AMENDED'))
ORDER BY p.due_date, p.cheque_no";
        // Only cheques still REGISTERED or DEPOSITED count. A cheque linked to a source document
        // counts only while that document is submitted or amended, and a cheque with no source
        // document always counts. Rows arrive ordered by due date and then cheque number.
        var pdcRows = await Section("post-dated cheques", async () => (await conn.QueryAsync<(string direction, string status, string dueDate, string? party, string? cheque, string? bank, decimal amount)>(
            new CommandDefinition(pdcSql, args, cancellationToken: ct))).AsList());
        PdcSummary? pdc = null;
        var largestIssuedThisWeek = 0m;
        if (pdcRows is not null)
        {
            var rows = pdcRows.Select(r => (r.direction, r.status,
                Due: DateOnly.ParseExact(r.dueDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), r.party, r.cheque, r.bank, r.amount)).ToList();
            // The next-30 window is inclusive at both ends, from asOf to asOf+30. Anything dated
            // before asOf is treated as past its date.
            var next30 = asOf.AddDays(30);
            // Past-dated cheques are listed together with those due soon. Because of the query's
            // ordering, the 25-row cap keeps the earliest dates, and the total count still covers
            // every open cheque.
            var rowsDue = rows.Where(r => (r.Due >= asOf && r.Due <= next30) || r.Due < asOf);
            pdc = new PdcSummary(
                rows.Where(r => r.direction == "RECEIVED" && r.Due >= asOf && r.Due <= next30).Sum(r => r.amount),
                rows.Where(r => r.direction == "ISSUED" && r.Due >= asOf && r.Due <= next30).Sum(r => r.amount),
                rows.Where(r => r.direction == "RECEIVED" && r.Due < asOf).Sum(r => r.amount),
                rows.Where(r => r.direction == "ISSUED" && r.Due < asOf).Sum(r => r.amount),
                rows.Count,
                rowsDue.Take(25).Select(r => new PdcDueRow(ManagementFinance.Iso(r.Due), r.direction, r.status, r.party, r.cheque, r.bank, r.amount, r.Due < asOf)).ToList());
            // Covers issued cheques dated from asOf through asOf+7, both inclusive. DefaultIfEmpty
            // makes the result 0 rather than an exception when there are none.
            largestIssuedThisWeek = rows.Where(r => r.direction == "ISSUED" && r.Due >= asOf && r.Due <= asOf.AddDays(7)).Select(r => r.amount).DefaultIfEmpty(0m).Max();
        }

        // The forecast: everything hung on its due date, the balance pushed through it.
        decimal? avgLate = null;
        // Runs outside Section. A database error here only leaves avgLate null for the confidence
        // rating and does not add the section to the unavailable list.
        try
        {
            var behaviour = await PaymentBehaviourAsync(conn, companyId, asOf, ct);
            avgLate = WeightedLate(behaviour.Sum(p => p.WNow), behaviour.Sum(p => p.AmtNow));
        }
        catch (NpgsqlException) { /* the confidence label only; the forecast itself is unaffected */ }

        CashForecast? forecast = null;
        decimal overdueInflow = 0;
        // The forecast starts from the cash position and needs the cheque list, so it is skipped
        // with a note when either section failed.
        if (position is null || pdcRows is null)
            unavailable.Add("cash forecast (needs the cash position and the cheques)");
        else
        {
            forecast = await Section("cash forecast", async () =>
            {
                var items = new List<ForecastItem>();
                var excluded = new List<string>();
                var tomorrow = asOf.AddDays(1);
                var cur = company.Currency;
                var openAr = 0m;

                // Receivables already past due are left out of the forecast and only totalled for
                // a note and the findings. Amounts due today are moved to tomorrow, so every item
                // falls after asOf. overdueInflow is an outer variable; it is reported only when
                // the forecast succeeds.
                foreach (var b in await DueBucketsAsync(conn, companyId, asOf, receivable: true, ct))
                {
                    if (b.Due < asOf) overdueInflow += b.Amount;     // already due: excluded below, never delayed
                    else
                    {
                        openAr += b.Amount;
                        items.Add(new ForecastItem(b.Due > asOf ? b.Due : tomorrow, "receivables", b.Amount));
                    }
                }
                decimal lateBills = 0; var lateBillCount = 0;
                // Unlike receivables, overdue supplier bills stay in the forecast, dated tomorrow,
                // which is the cautious side. Their amount and document count feed the note below.
                foreach (var b in await DueBucketsAsync(conn, companyId, asOf, receivable: false, ct))
                {
                    if (b.Due < asOf) { lateBills += b.Amount; lateBillCount += b.Bills; }
                    items.Add(new ForecastItem(b.Due > asOf ? b.Due : tomorrow, "payables", -b.Amount));
                }

                decimal lateChequesIn = 0, lateChequesOut = 0;
                // Received cheques past their date are left out. Any other direction is handled by
                // the else branch as issued: it is always forecast (past-dated ones tomorrow) and
                // also totalled when late. The else binds to the outer direction test because the
                // inner if already has its own else.
                foreach (var r in pdcRows)
                {
                    var dueOn = DateOnly.ParseExact(r.dueDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    if (r.direction == "RECEIVED")
                        if (dueOn < asOf) lateChequesIn += r.amount;
                        else items.Add(new ForecastItem(dueOn > asOf ? dueOn : tomorrow, "chequesIn", r.amount));
                    else
                    {
                        if (dueOn < asOf) lateChequesOut += r.amount;
                        items.Add(new ForecastItem(dueOn > asOf ? dueOn : tomorrow, "chequesOut", -r.amount));
                    }
                }

                // Payroll already approved but not yet paid, on the date it is to be paid.
                if (includePayroll)
                {
                    // The regex admits only YYYY-MM periods, so the slices below always parse as
                    // digits. A month outside 1–12 is skipped by the range check.
                    const string payrollSql = @"SELECT period, COALESCE((totals->>'net')::numeric, 0)
FROM payroll_run
WHERE company_id = @C AND NOT is_deleted AND status = 'APPROVED' AND period ~ '^[0-9]{4}-[0-9]{2}$'";
                    foreach (var run in (await conn.QueryAsync<(string period, decimal net)>(
                        new CommandDefinition(payrollSql, args, cancellationToken: ct))).Where(r => r.net > 0))
                    {
                        var year = int.Parse(run.period[..4], System.Globalization.CultureInfo.InvariantCulture);
                        var month = int.Parse(run.period[5..], System.Globalization.CultureInfo.InvariantCulture);
                        if (month is < 1 or > 12) continue;
                        // A run is assumed to be paid on the last day of its month. A period
                        // already in the past is dated tomorrow.
                        var paidOn = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
                        items.Add(new ForecastItem(paidOn > asOf ? paidOn : tomorrow, "payroll", -run.net));
                    }
                }

                // Each note appears only when its amount is positive, and the amounts use the
                // company currency.
                if (overdueInflow > 0) excluded.Add($"{ManagementFinance.Amt(cur, overdueInflow)} of customer invoices are already overdue and are not counted: no payment date is known.");
                if (lateChequesIn > 0) excluded.Add($"{ManagementFinance.Amt(cur, lateChequesIn)} of received cheques are past their date and not yet cleared; they are not counted.");
                if (lateBills > 0) excluded.Add($"{ManagementFinance.Amt(cur, lateBills)} of overdue supplier bills ({lateBillCount}) are counted as paid tomorrow, the prudent assumption.");
                if (lateChequesOut > 0) excluded.Add($"{ManagementFinance.Amt(cur, lateChequesOut)} of issued cheques are past their date and uncleared; they are counted as presented tomorrow.");

                var labels = new Dictionary<string, string>
                {
                    ["receivables"] = "Customer invoices by due date", ["payables"] = "Supplier bills by due date",
                    ["chequesIn"] = "Cheques received", ["chequesOut"] = "Cheques issued", ["payroll"] = "Approved payroll not yet paid"
                };
                // The forecast always spans ForecastHorizon days from the current position,
                // whatever window the caller chose. The labels map each item category key to its
                // display text.
                var (points, horizons, firstNegative, sources) = ManagementFinance.Forecast(position.Value, asOf, ForecastHorizon, items, labels);
                // Confidence receives the number of forecast items across sources, the open
                // receivables that are not yet due, the overdue receivables left out, and the
                // weighted days late, which may be null.
                var (conf, reason) = ManagementFinance.Confidence(sources.Sum(s => s.Items), openAr, overdueInflow, avgLate);
                return new CashForecast(
                    "Only what is already on the books: customer invoices and supplier bills by their due date, post-dated cheques and approved payroll that is not yet paid. It is not a prediction of new sales or new purchases.",
                    conf, reason, position.Value, points, horizons, sources,
                    firstNegative is { } n ? ManagementFinance.Iso(n) : null, excluded);
            });
        }

        // The headline tiles, then the findings.
        var currency = company.Currency;
        var tiles = new List<MgmtTile>();
        // The comparison value is the balance at the window start, worked out the same way as the
        // trend's opening balance. accounts cannot be null here because position is derived from
        // it.
        if (position is not null && inTotal is not null && outTotal is not null)
            tiles.Add(ManagementFinance.MoneyTile("position", "Cash and bank", position.Value,
                position.Value - (inTotal.Value - outTotal.Value), true, $"{accounts!.Count} account(s)"));
        else if (position is not null)
            tiles.Add(ManagementFinance.MoneyTile("position", "Cash and bank", position.Value, null, true, $"{accounts!.Count} account(s)"));
        if (inTotal is not null && priorIn is not null) tiles.Add(ManagementFinance.MoneyTile("in", "Money in", inTotal.Value, priorIn.Value, true, $"last {days} days"));
        if (outTotal is not null && priorOut is not null) tiles.Add(ManagementFinance.MoneyTile("out", "Money out", outTotal.Value, priorOut.Value, false, $"last {days} days"));
        if (inTotal is not null && outTotal is not null && priorIn is not null && priorOut is not null)
            tiles.Add(ManagementFinance.MoneyTile("net", "Net movement", inTotal.Value - outTotal.Value, priorIn.Value - priorOut.Value, true, $"last {days} days"));
        // The runway tile text treats a null runway as "not burning cash". The tile grades 30 days
        // or fewer as bad, up to ForecastHorizon as neutral, and longer as good.
        var runway = position is not null && averageBurn is not null ? ManagementFinance.RunwayDays(position.Value, averageBurn.Value) : null;
        var runwayDto = averageBurn is not null ? new CashRunway(averageBurn.Value, runway, Math.Min(30, days)) : null;
        if (runwayDto is not null)
            tiles.Add(new MgmtTile("runway", "Runway", "days", runway,
                runway is null ? "not burning cash" : null,
                runway is null ? "good" : runway <= 30 ? "bad" : runway <= ForecastHorizon ? "neutral" : "good",
                runway is null ? $"net movement is positive over the last {runwayDto.BasisDays} days" : $"at {ManagementFinance.Amt(currency, runwayDto.NetPerDay)} net burn a day"));
        // Only a horizon exactly 30 days long becomes the tile. Its lowest-balance date is changed
        // from ISO form to dd/MM/yyyy for display.
        var thirty = forecast?.Horizons.FirstOrDefault(h => h.Days == 30);
        if (thirty is not null)
            tiles.Add(new MgmtTile("forecast30", "Cash in 30 days", "money", thirty.Closing, null, thirty.Lowest < 0 ? "bad" : "neutral",
                $"lowest {ManagementFinance.Amt(currency, thirty.Lowest)} on {DateOnly.ParseExact(thirty.LowestDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)}"));
        // Cheques due in the next 30 days, received less issued.
        if (pdc is not null)
            tiles.Add(new MgmtTile("pdc", "Cheques due in 30 days", "money", pdc.ReceivedNext30 - pdc.IssuedNext30, null,
                pdc.ReceivedNext30 - pdc.IssuedNext30 < 0 ? "bad" : "neutral",
                $"in {ManagementFinance.Amt(currency, pdc.ReceivedNext30)}, out {ManagementFinance.Amt(currency, pdc.IssuedNext30)}"));

        // The horizon with the smallest low point supplies the minimum balance and its date to the
        // findings.
        var lowest = forecast?.Horizons.OrderBy(h => h.Lowest).FirstOrDefault();
        var findings = ManagementFinance.CashAssessment(new ManagementFinance.CashFacts(
            currency, asOf, days, position,
            accounts?.Select(a => (a.Name, a.Balance)).ToList() ?? new(),
            inTotal is not null && outTotal is not null ? inTotal.Value - outTotal.Value : null,
            averageBurn,
            runway,
            forecast?.FirstNegativeDate is { } nd ? DateOnly.ParseExact(nd, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null,
            lowest?.Lowest,
            lowest is not null ? DateOnly.ParseExact(lowest.LowestDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null,
            pdc?.IssuedNext30,
            pdc?.ReceivedNext30,
            pdc?.ReceivedOverdue,
            pdc is null ? null : largestIssuedThisWeek,
            forecast is null ? null : overdueInflow,
            forecast?.Confidence));
        // Placed first so the missing sections are the first thing the reader sees.
        if (unavailable.Count > 0) findings.Insert(0, new MgmtFinding("warn", $"Some sections could not be computed and are marked not available: {string.Join(", ", unavailable)}.", null));

        sw.Stop();
        return new CashLiquidityDto(
            AsOf: ManagementFinance.Iso(asOf), Currency: company.Currency, Decimals: company.Decimals, Days: days, From: ManagementFinance.Iso(windowStart),
            Tiles: tiles, Position: position, Accounts: accounts, Trend: trend,
            Weekly: weekly, Inflows: money_in, Outflows: money_out, Pdc: pdc, Forecast: forecast, Runway: runwayDto,
            Findings: findings, Unavailable: unavailable, Ms: sw.ElapsedMilliseconds);
    }

    // Open invoices or bills grouped by due date: the amount still open and how many documents.
    static async Task<List<(DateOnly Due, decimal Amount, int Bills)>> DueBucketsAsync(NpgsqlConnection conn, Guid companyId,
        DateOnly asOf, bool receivable, CancellationToken ct)
    {
        // Keeps only documents with a positive open amount, so settled documents and documents in
        // credit drop out. Each row is one due date, with its total and the number of documents.
        var sql = "SELECT t.due::text, SUM(t.outstanding), COUNT(*)\r\nFROM (" + OpenItemsSql(receivable) + ") t\r\nWHERE t.outstanding > 0\r\nGROUP BY t.due";
        var rows = await conn.QueryAsync<(string due, decimal amount, long count)>(new CommandDefinition(sql,
            new { C = companyId, A = ManagementFinance.Iso(asOf) }, cancellationToken: ct));
        return rows.Select(r => (DateOnly.ParseExact(r.due, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), r.amount, (int)r.count)).ToList();
    }

    /// <summary>
    /// Splits the ", "-joined type codes from the category query and replaces known codes with
    /// readable names. Unknown codes are kept as they are.
    /// </summary>
    static string DocTypeNames(string types) =>
        string.Join(", ", types.Split(", ", StringSplitOptions.RemoveEmptyEntries).Select(t => DocNames.TryGetValue(t, out var name) ? name : t));

    // Receivables and payables health: the ageing, collection, credit limits, payment behaviour and the monthly ratios.
    internal static async Task<ReceivablesHealthDto> BuildReceivablesAsync(NpgsqlConnection conn, Guid companyId,
        DateOnly asOf, int days, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var company = await CompanyAsync(conn, companyId, ct);
        var unavailable = new List<string>();
        var windowStart = asOf.AddDays(-(days - 1));
        var priorEnd = windowStart.AddDays(-days);
        // P1 is the last day of the prior window. With days=30 the windows are asOf-29..asOf (W0
        // onward) and asOf-59..asOf-30 (P0 to P1).
        var priorAsOf = windowStart.AddDays(-1);
        var args = new { C = companyId, A = ManagementFinance.Iso(asOf), W0 = ManagementFinance.Iso(windowStart), P0 = ManagementFinance.Iso(priorEnd), P1 = ManagementFinance.Iso(priorAsOf) };

        async Task<T?> Section<T>(string name, Func<Task<T>> run) where T : class
        {
            try { return await run(); }
            catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException or InvalidCastException or FormatException)
            { unavailable.Add(name); return null; }
        }

        // Ledger balances: the genuine money position, old or new alike.
        const string balSql = @"SELECT
  COALESCE(SUM(g.debit - g.credit) FILTER (WHERE a.account_type = 'Receivable' AND d.doc_date <= @A::date), 0) AS ar,
  COALESCE(SUM(g.debit - g.credit) FILTER (WHERE a.account_type = 'Receivable' AND d.doc_date <= @P1::date), 0) AS arprior,
  COALESCE(SUM(g.credit - g.debit) FILTER (WHERE a.account_type = 'Payable' AND d.doc_date <= @A::date), 0) AS ap,
  COALESCE(SUM(g.credit - g.debit) FILTER (WHERE a.account_type = 'Payable' AND d.doc_date <= @P1::date), 0) AS approior
FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
WHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND a.account_type IN ('Receivable','Payable')
  AND d.doc_date <= @A::date";
        // An aggregate with no GROUP BY always returns exactly one row, so QuerySingleAsync does
        // not fail when there are no entries; the COALESCEs return 0. AR is debit minus credit and
        // AP is credit minus debit, so each balance is positive in its normal direction.
        var bal = await Section("ledger balances", () => conn.QuerySingleAsync<LedgerBal>(
            new CommandDefinition(balSql, args, cancellationToken: ct)));

        // Receivables and payables ageing as of the date, per party.
        async Task<List<AgeingParty>> AgingAsync(bool receivable)
        {
            // Buckets each party's open items by age: zero or less is not yet due, 1–30, 31–60,
            // 61–90, and over 90 days past due. Parties with nothing open are dropped by the
            // outstanding filter.
            var sql = "SELECT p.id AS partyid, p.code AS code, p.name AS name,\r\n" +
                "       COALESCE(SUM(t.outstanding) FILTER (WHERE t.age <= 0), 0) AS notdue,\r\n" +
                "       COALESCE(SUM(t.outstanding) FILTER (WHERE t.age BETWEEN 1 AND 30), 0) AS b1to30,\r\n" +
                "       COALESCE(SUM(t.outstanding) FILTER (WHERE t.age BETWEEN 31 AND 60), 0) AS b31to60,\r\n" +
                "       COALESCE(SUM(t.outstanding) FILTER (WHERE t.age BETWEEN 61 AND 90), 0) AS b61to90,\r\n" +
                "       COALESCE(SUM(t.outstanding) FILTER (WHERE t.age > 90), 0) AS over90,\r\n" +
                "       SUM(t.outstanding) AS total\r\n" +
                "FROM (" + OpenItemsSql(receivable) + ") t\r\n" +
                "JOIN party p ON p.id = t.party_id\r\n" +
                "WHERE t.outstanding > 0\r\n" +
                "GROUP BY p.id, p.code, p.name";
            return (await conn.QueryAsync<PartyAgeRow>(new CommandDefinition(sql, args, cancellationToken: ct))).Select(r =>
                new AgeingParty(r.PartyId, r.Code, r.Name, r.NotDue, r.B1To30, r.B31To60, r.B61To90, r.Over90, r.Total, r.B1To30 + r.B31To60 + r.B61To90 + r.Over90)).ToList();
        }
        var ar = await Section("receivables ageing", () => AgingAsync(receivable: true));
        var ap = await Section("payables ageing", () => AgingAsync(receivable: false));
        // The ledger balance is preferred as the headline total. If the balances section failed,
        // the sum of the per-party ageing totals is used instead.
        var receivables = ar is null ? null : ManagementFinance.Side("AR", ar, bal?.Ar ?? ar.Sum(p => p.Total), 200);
        AgeingSide? payables = ap is null ? null : ManagementFinance.Side("AP", ap, bal?.Ap ?? ap.Sum(p => p.Total), 200);

        // Monthly trend: six month-end points, each with its own 90 days of sales and purchases.
        const string trendSql = @"WITH pts AS (
    SELECT LEAST((date_trunc('month', @A::date) - make_interval(months => n) + interval '1 month' - interval '1 day')::date, @A::date) AS e
    FROM generate_series(0, 5) AS n
)
SELECT pts.e::text,
  COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
            JOIN doc d ON d.id = g.doc_id WHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date <= pts.e), 0),
  COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
            JOIN doc d ON d.id = g.doc_id AND d.doc_type IN ('SI','SR')
            WHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date > pts.e - 90 AND d.doc_date <= pts.e), 0),
  COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id AND a.account_type = 'Payable'
            JOIN doc d ON d.id = g.doc_id WHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date <= pts.e), 0),
  COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id AND a.account_type = 'Payable'
            JOIN doc d ON d.id = g.doc_id AND d.doc_type IN ('PI','PR')
            WHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date > pts.e - 90 AND d.doc_date <= pts.e), 0)
FROM pts ORDER BY pts.e";
        // The points arrive in ascending date order, so the last entry is the current month and
        // the one before it is the previous month-end. Each is labelled yyyy-MM and turned into
        // DSO and DPO over ForecastHorizon days.
        var trend = await Section("DSO and DPO trend", async () => (await conn.QueryAsync<(string e, decimal ar, decimal sales, decimal ap, decimal purchases)>(
            new CommandDefinition(trendSql, args, cancellationToken: ct))).Select(r => new TrendPoint(
            DateOnly.ParseExact(r.e, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
            r.e,
            ManagementFinance.DaysOutstanding(r.ar, r.sales, ForecastHorizon), ManagementFinance.DaysOutstanding(r.ap, r.purchases, ForecastHorizon))).ToList());

        // Collection effectiveness: how much of what fell due in the window came in, here and in the prior equal window.
        const string ceiSql = @"SELECT COALESCE(SUM(g.debit - g.credit) FILTER (WHERE d.doc_date < @W0::date), 0) AS b,
       COALESCE(SUM(g.debit - g.credit) FILTER (WHERE d.doc_date < @P0::date), 0) AS b0,
       COALESCE(SUM(g.debit - g.credit) FILTER (WHERE d.doc_date >= @W0::date AND d.doc_type IN ('SI','SR')), 0) AS s,
       COALESCE(SUM(g.debit - g.credit) FILTER (WHERE d.doc_date >= @P0::date AND d.doc_date < @W0::date AND d.doc_type IN ('SI','SR')), 0) AS s0,
       COALESCE(SUM(g.debit - g.credit), 0) AS e
FROM gl_entry g JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
JOIN doc d ON d.id = g.doc_id
WHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date <= @A::date";
        var cei = await Section("collection effectiveness", async () =>
        {
            var t = await conn.QuerySingleAsync<CeiBase>(new CommandDefinition(ceiSql, args, cancellationToken: ct));
            // Throwing here is deliberate: Section catches InvalidOperationException, so with no
            // ageing this section is reported as unavailable rather than computed without its
            // not-yet-due figure.
            var notDueNow = receivables?.Buckets.FirstOrDefault(x => x.Key == "notDue")?.Amount
                ?? throw new InvalidOperationException("the ageing is needed for the not-yet-due balance");
            // The same open-items query runs as of P1, the last day of the prior window, to get
            // what was not yet due at that point.
            var notDueBefore = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT COALESCE(SUM(t.outstanding) FILTER (WHERE t.age <= 0 AND t.outstanding > 0), 0)\r\nFROM (" + OpenItemsSql(receivable: true, asOf: "@P1") + ") t",
                args, cancellationToken: ct));
            // Whatever left receivables other than through sales documents counts as collected,
            // and what was owed minus what is still not due counts as due. Example: B 50,000, S
            // 30,000, E 45,000 and notDueNow 20,000 give collected 35,000 and due 60,000. The
            // prior window uses B as its closing balance.
            var collected = t.B + t.S - t.E;
            var due = t.B + t.S - notDueNow;
            var priorCollected = t.B0 + t.S0 - t.B;
            var priorDue = t.B0 + t.S0 - notDueBefore;
            return new CollectionStats(collected, due, ManagementFinance.Effectiveness(collected, due), ManagementFinance.Effectiveness(priorCollected, priorDue));
        });

        // Uses the party on each ledger line, not the document's party. Only parties with a
        // positive credit limit are checked, and those whose receivables balance exceeds it are
        // listed with the largest excess first.
        const string breachSql = @"SELECT p.id AS partyid, p.code AS code, p.name AS name, SUM(g.debit - g.credit) AS bal, p.credit_limit AS lim
FROM gl_entry g
JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
JOIN doc d ON d.id = g.doc_id
JOIN party p ON p.id = g.party_id
WHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date <= @A::date AND p.credit_limit > 0
GROUP BY p.id, p.code, p.name, p.credit_limit
HAVING SUM(g.debit - g.credit) > p.credit_limit
ORDER BY SUM(g.debit - g.credit) - p.credit_limit DESC";
        var cl = await Section("credit limits", async () => (await conn.QueryAsync<BreachRow>(new CommandDefinition(breachSql, args, cancellationToken: ct))).AsList());
        // The limit is always positive here, so the division is safe. Example: a balance of 12,000
        // against a limit of 10,000 gives an excess of 2,000 and a utilisation of 120.0.
        List<CreditBreach>? breaches = cl?.Select(b => new CreditBreach(b.PartyId, b.Code, b.Name, b.Bal, b.Lim, b.Bal - b.Lim, Math.Round(b.Bal / b.Lim * 100, 1))).ToList();

        // Who pays worse than they used to: the last 90 days against the 90 before.
        decimal? avgLate = null;
        var payers = await Section("payment behaviour", async () =>
        {
            var behaviour = await PaymentBehaviourAsync(conn, companyId, asOf, ct);
            // Sets the outer avgLate from inside the section, so it stays null when this section
            // fails.
            avgLate = WeightedLate(behaviour.Sum(p => p.WNow), behaviour.Sum(p => p.AmtNow));
            // When the receivables ageing is unavailable, every payer's overdue amount reads as 0.
            // Ageing rows are grouped by party, so each key is unique.
            var overdueById = ar?.ToDictionary(p => p.PartyId, p => p.Overdue) ?? new();
            var trendRows = new List<PayerTrend>();
            foreach (var p in behaviour)
            {
                var before = WeightedLate(p.WBefore, p.AmtBefore);
                var now = WeightedLate(p.WNow, p.AmtNow);
                var overdue = overdueById.GetValueOrDefault(p.PartyId);
                var status = ManagementFinance.PayerStatus(p.AmtBefore, before, p.AmtNow, now, overdue);
                // Of the statuses PayerStatus returns, only these three are kept.
                if (status is "Worsening" or "Stopped" or "Improving")
                    trendRows.Add(new PayerTrend(p.PartyId, p.Code, p.Name, before, now, Difference(before, now), p.AmtNow, overdue, status));
            }
            // Sorting puts Stopped first, then Worsening, then Improving. Within each group the
            // largest increase in days late comes first, then the largest overdue amount, and at
            // most 12 rows are kept.
            return trendRows.OrderBy(r => r.Status == "Stopped" ? 0 : r.Status == "Worsening" ? 1 : 2)
                .ThenByDescending(r => r.Change ?? 0).ThenByDescending(r => r.Overdue).Take(12).ToList();
        });
        // A local function may be called before its declaration. The result is null unless both
        // periods have a weighted figure, and a positive value means the customer pays later than
        // before.
        static decimal? Difference(decimal? before, decimal? now) => before is null || now is null ? null : now.Value - before.Value;

        var currency = company.Currency;
        var tiles = new List<MgmtTile>();
        if (receivables is not null)
        {
            tiles.Add(ManagementFinance.MoneyTile("ar", "Receivables", receivables.Total, bal?.ArPrior, false, $"{receivables.PartyCount} customer(s) owe you"));
            // An overdue share of 30% or more is graded bad, 10% or less good, and anything
            // between, or no share at all, neutral.
            tiles.Add(new MgmtTile("arOverdue", "Overdue receivables", "money", receivables.Overdue, null,
                receivables.OverdueShare is { } os ? (os >= 30 ? "bad" : os <= 10 ? "good" : "neutral") : "neutral",
                receivables.OverdueShare is { } o ? o.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "% of receivables" : null));
        }
        var dso = trend?.LastOrDefault()?.Dso;
        // The comparison needs at least two trend points. Otherwise it is null.
        var dsoPrior = trend is { Count: >= 2 } ? trend[^2].Dso : null;
        var dpo = trend?.LastOrDefault()?.Dpo;
        var dpoPrior = trend is { Count: >= 2 } ? trend[^2].Dpo : null;
        if (trend is not null) tiles.Add(ManagementFinance.DaysTile("dso", "DSO", dso, dsoPrior, true, dso is null ? "no sales in the last 90 days" : "balance over 90-day billing", "last month"));
        if (cei is not null) tiles.Add(ManagementFinance.PercentTile("cei", "Collection effectiveness", cei.Effectiveness, cei.PriorEffectiveness, true,
            cei.Effectiveness is null ? "nothing fell due in the period" : $"collected {ManagementFinance.Amt(currency, cei.Collected)} of {ManagementFinance.Amt(currency, cei.Due)} due"));
        // The tile appears only when a top-five share exists, and 70% or more is graded bad.
        if (receivables is not null && receivables.Top5Share is { } t5) tiles.Add(new MgmtTile("top5", "Top 5 customers' share", "percent", t5, null, t5 >= 70 ? "bad" : "neutral", "of receivables"));
        if (payables is not null)
        {
            tiles.Add(ManagementFinance.MoneyTile("ap", "Payables", payables.Total, bal?.ApPrior, false, $"owed to {payables.PartyCount} supplier(s)"));
            // Any overdue amount owed to suppliers grades the tile bad.
            tiles.Add(new MgmtTile("apOverdue", "Overdue payables", "money", payables.Overdue, null,
                payables.Overdue > 0 ? "bad" : "good", payables.OverdueShare is { } o ? o.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "% of payables" : null));
        }
        if (trend is not null) tiles.Add(ManagementFinance.DaysTile("dpo", "DPO", dpo, dpoPrior, false, dpo is null ? "no purchases in the last 90 days" : "balance over 90-day purchases", "last month"));

        var findings = ManagementFinance.ReceivablesAssessment(new ManagementFinance.RecvFacts(
            currency, receivables?.Total, receivables?.Overdue, receivables?.Buckets.FirstOrDefault(b => b.Key == "over90")?.Amount, receivables?.OverdueShare,
            payables?.Total, payables?.Overdue, dso, dsoPrior, dpo, cei?.Effectiveness, cei?.PriorEffectiveness,
            receivables?.Top.FirstOrDefault()?.Name, receivables?.Top.FirstOrDefault()?.Share, receivables?.Top5Share,
            days, breaches ?? new(), payers ?? new()));
        // Placed first so the missing sections are the first thing the reader sees.
        if (unavailable.Count > 0) findings.Insert(0, new MgmtFinding("warn", $"Some sections could not be computed and are marked not available: {string.Join(", ", unavailable)}.", null));

        sw.Stop();
        var iso = ManagementFinance.Iso(asOf);
        return new ReceivablesHealthDto(
            AsOf: iso, Currency: currency, Decimals: company.Decimals, Days: days, Tiles: tiles,
            Receivables: receivables, Payables: payables, Trend: trend, Collection: cei, CreditBreaches: breaches?.Take(15).ToList(), CreditBreachCount: breaches?.Count, Payers: payers,
            AvgDaysLate: avgLate, Findings: findings, Unavailable: unavailable, Ms: sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Accepts only an exact yyyy-MM-dd after trimming, in the invariant culture.
    /// </summary>
    static bool TryDate(string? raw, out DateOnly d)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            // A blank value means today, taken from the server's local clock.
            d = DateOnly.FromDateTime(DateTime.Now);
            return true;
        }
        return DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d);
    }

    /// <summary>
    /// Keys are the document type codes stored in doc.doc_type, as they appear in the aggregated
    /// type lists.
    /// </summary>
    static readonly Dictionary<string, string> DocNames = new()
    {
        ["SI"] = "sales invoices", ["SR"] = "sales returns", ["PI"] = "purchase invoices", ["PR"] = "purchase returns",
        ["RV"] = "receipt vouchers", ["PV"] = "payment vouchers", ["POS"] = "POS sales", ["JV"] = "journals",
        ["CONTRA"] = "bank entries", ["EXP"] = "expenses", ["CN"] = "credit notes"
    };

    /// <summary>
    /// Dapper fills these row classes by matching the lowercase SQL aliases (partyid, amtnow,
    /// wbefore, and so on) to property names, ignoring case.
    /// </summary>
    sealed class PayRow { public Guid PartyId { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = ""; public decimal AmtNow { get; set; } public decimal WNow { get; set; } public decimal AmtBefore { get; set; } public decimal WBefore { get; set; } }
    sealed class PartyAgeRow { public Guid PartyId { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = ""; public decimal NotDue { get; set; } public decimal B1To30 { get; set; } public decimal B31To60 { get; set; } public decimal B61To90 { get; set; } public decimal Over90 { get; set; } public decimal Total { get; set; } }
    /// <summary>
    /// Filled from the ar, arprior, ap and approior aliases of the ledger balance query.
    /// </summary>
    sealed class LedgerBal { public decimal Ar { get; set; } public decimal ArPrior { get; set; } public decimal Ap { get; set; } public decimal ApPrior { get; set; } }
    /// <summary>
    /// Filled from the b, b0, s, s0 and e aliases of the collection effectiveness query.
    /// </summary>
    sealed class CeiBase { public decimal B { get; set; } public decimal B0 { get; set; } public decimal S { get; set; } public decimal S0 { get; set; } public decimal E { get; set; } }
    sealed class BreachRow { public Guid PartyId { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = ""; public decimal Bal { get; set; } public decimal Lim { get; set; } }
}
