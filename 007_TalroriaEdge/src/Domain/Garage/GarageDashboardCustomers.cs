/*
 * Builds the customers dashboard from one DashContext. Repeat-visit statistics for the current and
 * previous periods and the customer mix come from GarageAnalytics. Inline SQL supplies fleet
 * accounts, lapsed customers and the company country. Insurer claims and their ageing load only
 * when insurance is both enabled on the context and installed. Every query runs in sequence on the
 * context's connection and transaction, and each source is shaped into rows with
 * GarageDashboardKit.Row, then gathered into KPIs and six lists of a DashView. The branch filter
 * reaches the analytics, claim and lapsed queries, but the fleet query filters by company only.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>The <c>customers</c> dashboard: who the garage services, how loyal they are, the fleet accounts
/// that run their own books, and the insurer claims and ageing once the workshop has insurance work.</summary>
public static class GarageDashboardCustomers
{
    public const string Id = "customers";
    /// <summary>
    /// Subtracted from the scope's today to give the lapsed cutoff; only customers whose latest job
    /// falls strictly before that date count as lapsed.
    /// </summary>
    public const int LapsedDays = 183;   // six months without a job
    public const int TopN = 10;
    /// <summary>
    /// Labels for stored customer-type keys; GetValueOrDefault shows any unlisted key as it is.
    /// </summary>
    static readonly Dictionary<string, string> TypeWord = new()
    {
        ["INDIVIDUAL"] = "Individual", ["COMPANY"] = "Company", ["FLEET"] = "Fleet", ["INSURANCE"] = "Insurance", ["NOT_SET"] = "Not set"
    };
    /// <summary>
    /// Labels for open claim states only, since PAID claims are dropped before grouping; unlisted
    /// states are shown raw.
    /// </summary>
    static readonly Dictionary<string, string> ClaimWord = new()
    {
        ["NO_INSURER_INVOICE"] = "Waiting for the insurer invoice",
        ["UNPAID"] = "Insurer invoice unpaid",
        ["PART_PAID"] = "Insurer part paid"
    };

    public static async Task<DashView> LoadAsync(DashContext c, CancellationToken ct)
    {
        var p = c.Period;
        var notes = c.Scope.NewNotes();
        var K = GarageDashboardKit.Kpi;
        // The same call runs for the current and previous periods so each KPI can compare against
        // the earlier period.
        var cur = await GarageAnalytics.RepeatAsync(c.Conn, c.Tx, c.CompanyId, p.From, p.To, c.AllBranches, c.Allowed, ct);
        var prev = await GarageAnalytics.RepeatAsync(c.Conn, c.Tx, c.CompanyId, p.PrevFrom, p.PrevTo, c.AllBranches, c.Allowed, ct);
        // TopN caps how many customers the mix returns for the top-customers list.
        var (types, mix) = await GarageAnalytics.CustomerMixAsync(c.Conn, c.Tx, c.CompanyId, p.From, p.To, c.AllBranches, c.Allowed, TopN, ct);

        // who the revenue comes from, and what kind of car owners they are
        var topRows = mix.Where(t => t.Key != "" && t.Revenue is > 0).Select(t => GarageDashboardKit.Row("customer", t.Key, t.Label, t.SharePct is { } s ? $"{s:0.0}%" : null, t.Revenue)).ToList();
        // Rows with null or non-positive revenue fail the `is > 0` pattern and are dropped, as
        // they are for top customers, which also skip entries with an empty key.
        var typeRows = types.Where(t => t.Revenue is > 0).Select(t
            => GarageDashboardKit.Row("text", null, TypeWord.GetValueOrDefault(t.Key, t.Key), t.SharePct is { } s ? $"{s:0.0}%" : null, t.Revenue)).ToList();

        // fleet accounts and how many cars each runs, with what they owe us now
        var fleet = (await c.Conn.QueryAsync<FleetRow>(new CommandDefinition(@"
SELECT p.id AS PartyId, p.name AS Name,
       (SELECT count(*)::int FROM garage_vehicle v WHERE v.party_id = p.id AND NOT v.is_deleted AND v.is_active) AS Cars,
       COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
                 WHERE g.party_id = p.id AND NOT g.is_deleted), 0) AS Owes,
       (SELECT max(si.doc_date) FROM doc si WHERE si.party_id = p.id AND si.doc_type = 'SI' AND si.status IN ('SUBMITTED', 'AMENDED') AND NOT si.is_deleted) AS LastInvoice
FROM party p
WHERE p.company_id = @C AND NOT p.is_deleted AND p.is_active AND p.extra->>'garageType' = 'FLEET'
ORDER BY 4 DESC NULLS LAST, p.name",
            new { C = c.CompanyId }, c.Tx, cancellationToken: ct))).ToList();
        // The SQL orders by the fourth column (Owes) descending, then by name, so these five are
        // the largest debtors. Zero or negative balances and zero car counts show as empty cells.
        var fleetRows = fleet.Take(5).Select(f => GarageDashboardKit.Row("customer", f.PartyId.ToString(), f.Name,
            f.LastInvoice is { } d ? GarageReportScope.Day(DateOnly.FromDateTime(d)) : null,
            f.Owes > 0 ? f.Owes : null, "money", f.Cars > 0 ? f.Cars.ToString(CultureInfo.InvariantCulture) : null)).ToList();

        // insurer work: what we are chasing each insurer for, and how long it has sat there
        var claimRows = new List<DashRowDto>();
        var ageRows = new List<DashRowDto>();
        var openClaims = 0;
        var excessCollected = 0m;
        // Claims, excess and ageing are computed only when both flags are true; otherwise their
        // lists stay empty and their KPIs are not added.
        var insured = c.Insurance && c.Scope.InsuranceInstalled;
        if (insured)
        {
            var claims = await GarageInsuranceAgeing.LoadClaimsAsync(c.Conn, c.Tx, c.CompanyId, null, null, null, null, c.AllBranches, c.Allowed, ct);
            // Money facts are fetched in one call for the distinct job ids, then looked up per
            // claim when building each status.
            var money = await JobMoneyQueries.JobMoneyFactsManyAsync(c.Conn, c.Tx, c.CompanyId, claims.Select(x => x.JobId).Distinct().ToArray(), ct, c.AllBranches, c.Allowed);
            var all = claims.Select(x => GarageInsuranceAgeing.Status(x, money[x.JobId])).ToList();
            var open = all.Where(s => s.ClaimState != "PAID").ToList();
            openClaims = open.Count;
            // Counts what was paid on each excess invoice across all claims, paid ones included.
            // For example, a total of 500 with 200 outstanding adds 300, and a negative
            // outstanding of -50 is clamped to 0, adding 500.
            excessCollected = all.Where(s => s.ExcessInvoice is not null).Sum(s => s.ExcessInvoice!.GrandTotal - Math.Max(s.ExcessInvoice!.Outstanding, 0m));
            // Open claims are grouped by state, with the claim count as the value and the owed sum
            // as the amount. The order is waiting-for-invoice, then unpaid, then anything else.
            claimRows = open.GroupBy(s => s.ClaimState).Select(g => (Type: g.Key, Count: g.Count(), Owed: g.Sum(s => s.InsurerOwes)))
                .OrderBy(g => g.Type == "NO_INSURER_INVOICE" ? 0 : g.Type == "UNPAID" ? 1 : 2)
                .Select(g => GarageDashboardKit.Row("insurer", null, ClaimWord.GetValueOrDefault(g.Type, g.Type), g.Count.ToString(CultureInfo.InvariantCulture), g.Owed > 0 ? g.Owed : null)).ToList();

            var report = GarageInsuranceAgeing.Summarise(GarageInsuranceAgeing.Items(all, c.Scope.Today));
            // The last summary entry is used as the overall total, and only its buckets with a
            // positive amount become rows.
            var total = report[^1];
            ageRows = [.. total.Buckets.Where(b => b.Amount > 0).Select(b
                => GarageDashboardKit.Row("insurer", null, b.Bucket + " days", b.Count.ToString(CultureInfo.InvariantCulture), b.Amount))];
        }

        // going dark: a customer who had been coming for several visits and then stopped
        var cutoff = c.Scope.Today.AddDays(-LapsedDays);
        // Counts submitted or amended, non-cancelled job cards per active party within the allowed
        // branches. HAVING keeps parties whose latest visit is before the cutoff, and the ordering
        // puts the most frequent former visitors first. The cutoff is sent as midnight and cast
        // back to a date.
        var lapsed = (await c.Conn.QueryAsync<LapsedRow>(new CommandDefinition(@"
SELECT p.id AS PartyId, p.name AS Name, p.mobile AS Mobile, p.phone AS Phone, max(j.doc_date) AS LastVisit, count(*)::int AS Visits
FROM doc j JOIN party p ON p.id = j.party_id AND NOT p.is_deleted AND p.is_active
WHERE j.company_id = @C AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED', 'AMENDED')
  AND COALESCE(j.workflow_state, '') <> 'CANCELLED' AND (@All OR j.branch_id = ANY(@Allowed))
GROUP BY p.id, p.name, p.mobile, p.phone
HAVING max(j.doc_date) < @Cutoff::date
ORDER BY count(*) DESC, max(j.doc_date) DESC, p.name",
            new { C = c.CompanyId, All = c.AllBranches, Allowed = c.Allowed.ToArray(), Cutoff = cutoff.ToDateTime(TimeOnly.MinValue) }, c.Tx, cancellationToken: ct))).ToList();
        // The company's country gives the dial code used to turn local numbers into WhatsApp
        // links.
        var dial = Talroria.Edge.Api.Garage.GaragePhone.DialCodeFor(await c.Conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT country FROM company WHERE id = @C", new { C = c.CompanyId }, c.Tx, cancellationToken: ct)));
        var lapsedRows = lapsed.Take(5).Select(l =>
        {
            // Uses the mobile number, or the phone when the mobile is blank. If no WhatsApp link
            // results, the row links to the customer instead.
            var wa = Talroria.Edge.Api.Garage.GaragePhone.ToWhatsApp(string.IsNullOrWhiteSpace(l.Mobile) ? l.Phone : l.Mobile, dial);
            var day = GarageReportScope.Day(DateOnly.FromDateTime(l.LastVisit));
            return wa is not null ? GarageDashboardKit.Row("whatsapp", wa, l.Name, day, null, "text") : GarageDashboardKit.Row("customer", l.PartyId.ToString(), l.Name, day, null, "text");
        }).ToList();

        // New customers are served minus returning; for example, 120 served with 45 returning
        // gives 75 new. Fleet and lapsed counts have no previous-period value.
        var kpis = new List<DashKpiDto>
        {
            K("Customers served", "count", cur.Customers, prev.Customers, "UP", null, "page:analytics"),
            K("New customers", "count", cur.Customers - cur.ReturningCustomers, prev.Customers - prev.ReturningCustomers, "UP", null, "page:analytics"),
            K("Repeat rate", "pct", cur.RepeatRatePct, prev.RepeatRatePct, "UP", null, "page:analytics"),
            K("Days between visits", "days", cur.AvgDaysBetweenVisits, prev.AvgDaysBetweenVisits, "NONE", null, "page:analytics"),
            K("Fleet accounts", "count", fleet.Count, null, "NONE", null, null),
            K("Not seen in 6 months", "count", lapsed.Count, null, "DOWN", null, null)
        };
        if (insured)
        {
            kpis.Add(K("Open claims", "count", openClaims, null, "NONE", null, "garage-claims"));
            kpis.Add(K("Excess collected", "money", excessCollected, null, "NONE", null, "garage-excess-invoices"));
        }

        // The fleet and win-back counts are the full totals, while their rows are capped at five.
        var lists = GarageDashboardKit.Lists(
            GarageDashboardKit.List("Top customers", topRows.Count, "page:analytics", topRows),
            GarageDashboardKit.List("Customer mix", typeRows.Count, "page:analytics", typeRows),
            GarageDashboardKit.List("Fleet accounts and their cars", fleet.Count, null, fleetRows),
            GarageDashboardKit.List("Insurer claims", claimRows.Count, "garage-claims", claimRows),
            GarageDashboardKit.List("Insurer ageing", ageRows.Count, "garage-insurer-ageing", ageRows),
            GarageDashboardKit.List("Win back: not seen in 6 months", lapsed.Count, null, lapsedRows));
        return new DashView(kpis, [], lists, null, notes);
    }

    /// <summary>
    /// Dapper fills these by matching the SQL column aliases to property names, so renaming either
    /// side breaks the mapping.
    /// </summary>
    sealed class FleetRow { public Guid PartyId { get; set; } public string Name { get; set; } = ""; public int Cars { get; set; } public decimal Owes { get; set; } public DateTime? LastInvoice { get; set; } }
    sealed class LapsedRow { public Guid PartyId { get; set; } public string Name { get; set; } = ""; public string? Mobile { get; set; } public string? Phone { get; set; } public DateTime LastVisit { get; set; } public int Visits { get; set; } }
}
