/*
 * Serves the operational reports for service contracts from a single GET handler that dispatches
 * on the report name. It first resolves the shared inputs: the access gate, the from/to window,
 * the company, the caller's branch filter fragments and one anonymous parameter object. Each case
 * then runs its own SQL through Dapper or RowsAsync and shapes the result into figures, breakdowns
 * and detail rows. The four contract-register reports merge per-contract money into SQL rows in
 * memory. Anticipated income is built in C# from billing runs, using recorded billing amounts
 * where they exist and forecasts for the rest.
 */
using Dapper;
using Microsoft.AspNetCore.Http.Features;
using Npgsql;
using Talroria.Edge.Auth;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Service Contracts operational reports. Each report is one round-trip that returns the
/// headline figures, the breakdown rows and the rows behind the figures.
/// </summary>
public static partial class ServiceContractsApi
{
    /// <summary>GET reports/{name}: one operational report by name.</summary>
    public static async Task<IResult> ReportAsync(Talroria.Contracts.IEntitlements access, RequestScope scope, NpgsqlDataSource dbs, string name,
            string? from, string? to, Guid? partyId, Guid? teamId, Guid? contractId, string? state,
            string? groupBy, CancellationToken ct)
        {
            // Gate returns a ready-made result when access is refused, so no report work or
            // database connection happens for a refused caller.
            var gate = Gate(access);
            if (gate != null) return gate;
            var today = Today();
            // Moves back to the first of the current month, for example from the 17th by
            // AddDays(-16).
            var monthStart = today.AddDays(-today.Day + 1);
            // By default the window runs from the 1st of the month two months back up to today, so
            // it covers two full past months plus the current one.
            var f = monthStart.AddMonths(-2);
            var t = today;
            // Blank yields a value only for a supplied parameter, so f and t keep their defaults
            // unless a date is given, and a malformed date is rejected before any query runs.
            if (Blank(from) is { } fromText && !TryDate(fromText, out f)) return ApiErrors.Validation("from must be yyyy-MM-dd.");
            if (Blank(to) is { } toText && !TryDate(toText, out t)) return ApiErrors.Validation("to must be yyyy-MM-dd.");
            // Anticipated income is exempt because it re-derives its own defaults and repeats this
            // check itself. For example, a future from with no to would leave t as today, which is
            // earlier than f, and that would wrongly fail here.
            if (t < f && name != "anticipated-income") return ApiErrors.Validation("to cannot be before from.");
            var companyId = await scope.CompanyIdAsync(ct);
            var branches = await ReadBranchesAsync(scope, ct);
            // Both branch filters are SQL fragments appended straight after the last WHERE
            // condition. This one targets the contract's branch column, so it only works in
            // queries that join sc_contract as c.
            var branchIn = BranchIn(branches, "c.branch_id");
            // This variant filters on the visit's contract id, for the queries below that do not
            // join the contract table.
            var contractIn = ContractIn(branches, "v.contract_id");
            await using var db = await dbs.OpenConnectionAsync(ct);
            // One parameter object serves every SQL query in this method. A null P, Team or K
            // disables that filter through the "@X::uuid IS NULL OR" pattern. State is upper-cased
            // so that a lower-case query value still matches the computed lifecycle state.
            var args = new
            {
                C = companyId, F = f, T = t,
                P = partyId, Team = teamId, K = contractId,
                State = Blank(state)?.ToUpperInvariant()
            };

            // Any name not listed falls to the default branch and returns not-found.
            switch (name)
            {
                // These four names run the same queries and return the same shape. Only renewals
                // narrows the rows; the others differ only in the report field.
                case "register":
                case "renewals":
                case "collections":
                case "profitability":
                {
                    // The contract list is not limited by from/to. monthly_fee sums only in-force
                    // fixed services and is 0 when there are none. visits_total leaves out
                    // cancelled and rescheduled visits, so it is the count actually expected to
                    // happen. days_left turns negative once the end date has passed.
                    var contracts = await RowsAsync(db, $"""
                        SELECT c.id, c.contract_no, p.code AS party_code, p.name AS party_name, c.title, c.start_date::text AS start_date, c.end_date::text AS end_date,
                               (c.end_date - @Today::date) AS days_left, c.status, ({LifecycleSql}) AS state, c.auto_renew, c.renewal_notice_days, c.renewal_uplift_pct,
                               rt.contract_no AS renewed_to_no, rf.contract_no AS renewed_from_no, jc.code AS job_center_code, c.billing_frequency, c.billing_basis,
                               COALESCE((SELECT sum(s.monthly_fee) FROM sc_contract_service s WHERE s.contract_id = c.id AND {FixedInForceSql}), 0) AS monthly_fee,
                               (SELECT count(*) FROM sc_visit v WHERE v.contract_id = c.id AND NOT v.is_deleted AND v.status = 'DONE') AS visits_done,
                               (SELECT count(*) FROM sc_visit v WHERE v.contract_id = c.id AND NOT v.is_deleted AND v.status NOT IN ('CANCELLED','RESCHEDULED')) AS visits_total
                        FROM sc_contract c JOIN party p ON p.id = c.party_id
                        LEFT JOIN sc_contract rt ON rt.id = c.renewed_to_id LEFT JOIN sc_contract rf ON rf.id = c.renewed_from_id LEFT JOIN job_center jc ON jc.id = c.job_center_id
                        WHERE c.company_id = @C AND NOT c.is_deleted AND (@P::uuid IS NULL OR c.party_id = @P) AND (@K::uuid IS NULL OR c.id = @K){branchIn}
                        ORDER BY c.end_date, c.contract_no
                        """, args, ct);
                    // Money figures come from a separate query restricted by the same branch
                    // fragment. ToDictionary throws if that query ever returns two rows for one
                    // contract.
                    var money = await RowsAsync(db, MoneySql + branchIn, args, ct);
                    var moneyById = money.ToDictionary(r => (Guid)r["contractId"]);
                    foreach (var r in contracts)
                    {
                        // A contract with no money row gets null here, so every figure below falls
                        // back to zero.
                        var m = moneyById.GetValueOrDefault((Guid)r["id"]);
                        var billed = (decimal)(m?["billed"] ?? 0m);
                        var outstanding = (decimal)(m?["outstanding"] ?? 0m);
                        var income = (decimal)(m?["income"] ?? 0m);
                        var expense = (decimal)(m?["expense"] ?? 0m);
                        // Settled is derived rather than read: billed 1000 with 250 outstanding
                        // gives settled 750.
                        r["billed"] = billed; r["outstanding"] = outstanding; r["settled"] = billed - outstanding;
                        r["draftInvoices"] = m?["draftInvoices"] ?? 0L; r["income"] = income; r["expense"] = expense;
                        r["profit"] = income - expense;
                        // Margin is null when income is zero, which avoids a division by zero.
                        // Income 800 and expense 600 give 200 × 100 / 800 = 25.00.
                        r["marginPct"] = income == 0m ? null : MoneyMath.Round2((income - expense) * 100m / income);
                    }
                    IEnumerable<IDictionary<string, object?>> rows = contracts;
                    // The state and renewals filters narrow only the listed rows and the totals.
                    // byState is counted from the unfiltered contracts, so its counts keep showing
                    // every state.
                    if (args.State != null) rows = rows.Where(r => (string?)r["state"] == args.State);
                    if (name == "renewals") rows = rows.Where(r => (string?)r["state"] is "EXPIRING" or "EXPIRED");
                    var list = rows.ToList();
                    var byState = contracts.GroupBy(r => (string)r["state"]!).ToDictionary(g => g.Key, g => g.Count());
                    return Results.Ok(new
                    {
                        report = name,
                        contracts = list,
                        byState,
                        // Per-column totals so the screen footer matches the column it sits under.
                        totals = new
                        {
                            billed = list.Sum(r => (decimal)r["billed"]!),
                            settled = list.Sum(r => (decimal)r["settled"]!),
                            outstanding = list.Sum(r => (decimal)r["outstanding"]!),
                            income = list.Sum(r => (decimal)r["income"]!),
                            expense = list.Sum(r => (decimal)r["expense"]!),
                            profit = list.Sum(r => (decimal)r["profit"]!)
                        }
                    });
                }

                // Rows here are built per billing run in C# rather than by a single query, because
                // amounts for periods not yet billed must be forecast.
                case "anticipated-income":
                {
                    // From/to default to the twelve months from the start of this month because the
                    // question is "what is coming", not "what happened".
                    if (Blank(from) == null) f = today.AddDays(-today.Day + 1);
                    // A missing to becomes one day short of twelve months after from. For example,
                    // from the 1st of a month it gives the last day of the month eleven months
                    // later.
                    if (Blank(to) == null) t = f.AddMonths(12).AddDays(-1);
                    // The check is repeated after the defaults are applied, because the shared
                    // check earlier was skipped for this report.
                    if (t < f) return ApiErrors.Validation("to cannot be before from.");
                    var all = await LoadBillContractsAsync(db, companyId, contractId, ct, branches: branches);
                    // Only these three statuses are forecast. On-hold contracts stay in the list
                    // but are flagged onHold on each of their rows.
                    List<BillContract> contracts = all.Where(c => c.Status is "ACTIVE" or "EXPIRED" or "ON_HOLD").ToList();
                    // The party filter is applied in memory because the loader is filtered only by
                    // contract and branches.
                    if (partyId != null) contracts = contracts.Where(c => c.PartyId == partyId).ToList();
                    // Money already billed — a run whose billing exists shows BILLED with the
                    // recorded amount, so the forecast and the register agree.
                    var invoiced = await db.QueryAsync<(Guid ContractId, string Kind, DateOnly PeriodFrom, decimal Amount)>(new CommandDefinition(
                        "SELECT contract_id, kind, period_from, amount FROM sc_billing WHERE company_id = @C AND NOT is_deleted",
                        new { C = companyId }, cancellationToken: ct));
                    // Recorded billings are keyed by contract, kind and period start, which is
                    // matched against each run's Key. A second billing with the same key makes
                    // ToDictionary throw.
                    var billedAt = invoiced.ToDictionary(x => (x.ContractId, x.Kind, x.PeriodFrom), x => x.Amount);
                    // Party names label the rows. A party missing from this map gives a null
                    // partyName rather than an error.
                    var parties = (await db.QueryAsync<(Guid Id, string Name)>(new CommandDefinition("SELECT id, name FROM party WHERE company_id = @C",
                        new { C = companyId }, cancellationToken: ct))).ToDictionary(x => x.Id, x => x.Name);
                    var rows = new List<Dictionary<string, object?>>();
                    foreach (var c in contracts)
                    {
                        // Services are loaded once per contract, so this issues one query per
                        // contract.
                        var services = await LoadBillServicesAsync(db, c, ct);
                        foreach (var run in RunsOf(c, services))
                        {
                            var invoiceDate = run.InvoiceDate;
                            // Runs are selected by invoice date, not by service period, and both
                            // window ends are inclusive.
                            if (invoiceDate < f || invoiceDate > t) continue;
                            // A recorded amount takes precedence, so ForecastRunAsync is awaited
                            // only for runs that have not been billed yet.
                            var amount = billedAt.TryGetValue((c.Id, run.Kind, run.Key), out var recorded) ? recorded : await ForecastRunAsync(db, c, run, services, ct);
                            rows.Add(new Dictionary<string, object?>
                            {
                                ["contractId"] = c.Id, ["contractNo"] = c.No,
                                ["partyName"] = parties.GetValueOrDefault(c.PartyId), ["month"] = invoiceDate.ToString("yyyy-MM"),
                                ["from"] = Iso(run.Period.From), ["to"] = Iso(run.Period.To), ["invoiceDate"] = Iso(invoiceDate),
                                ["amount"] = amount, ["state"] = billedAt.ContainsKey((c.Id, run.Kind, run.Key)) ? "BILLED" : invoiceDate <= today ? "DUE" : "SCHEDULED",
                                ["onHold"] = c.Status == "ON_HOLD", ["basis"] = c.Basis, ["closing"] = run.Closing
                            });
                        }
                    }
                    // Month keys are yyyy-MM text, so ordering them as strings is chronological.
                    // expected always equals billed + due + scheduled, because every row carries
                    // exactly one of those three states.
                    var byMonth = rows.GroupBy(d => (string)d["month"]!).OrderBy(g => g.Key).Select(g => new
                    {
                        month = g.Key, // BILLED shows the recorded amount; DUE/SCHEDULED the anticipation
                        billed = g.Where(d => (string)d["state"] == "BILLED").Sum(d => (decimal)d["amount"]!),
                        due = g.Where(d => (string)d["state"] == "DUE").Sum(d => (decimal)d["amount"]!),
                        scheduled = g.Where(d => (string)d["state"] == "SCHEDULED").Sum(d => (decimal)d["amount"]!),
                        expected = g.Sum(d => (decimal)d["amount"]!), contracts = g.Select(d => d["contractId"]).Distinct().Count()
                    }).ToList();
                    return Results.Ok(new
                    {
                        report = name, from = Iso(f), to = Iso(t), byMonth, rows = rows.OrderBy(d => (string)d["invoiceDate"]!).ToList(),
                        total = rows.Sum(d => (decimal)d["amount"]!),
                        note = "Amounts before VAT. Fixed-fee periods are exact; per-visit periods are estimated from the visits planned in the period."
                    });
                }

                case "visit-compliance":
                {
                    // Only these fixed SQL expressions can be spliced into the query. A missing or
                    // unknown groupBy falls back to a per-contract label.
                    var groupExpr = Blank(groupBy)?.ToLowerInvariant() switch
                    {
                        "crew" => "COALESCE(t.name, 'Unassigned')",
                        "customer" => "p.name",
                        "month" => "to_char(v.scheduled_date, 'YYYY-MM')",
                        _ => "c.contract_no || ' - ' || p.name"
                    };
                    // planned leaves out cancelled and moved visits. Open visits split into
                    // overdue or upcoming around today. skipped counts only cancellations with
                    // reason SKIPPED. Visits are picked by a scheduled date between from and to,
                    // inclusive.
                    var groups = await RowsAsync(db, $"""
                        SELECT {groupExpr} AS label,
                               count(*) FILTER (WHERE v.status NOT IN ('CANCELLED','RESCHEDULED')) AS planned,
                               count(*) FILTER (WHERE v.status = 'DONE') AS done,
                               count(*) FILTER (WHERE v.status = 'MISSED') AS missed,
                               count(*) FILTER (WHERE v.status IN ('PLANNED','IN_PROGRESS') AND v.scheduled_date < @Today::date) AS overdue,
                               count(*) FILTER (WHERE v.status IN ('PLANNED','IN_PROGRESS') AND v.scheduled_date >= @Today::date) AS upcoming,
                               count(*) FILTER (WHERE v.status = 'RESCHEDULED') AS moved,
                               count(*) FILTER (WHERE v.status = 'CANCELLED' AND v.reason_code = 'SKIPPED') AS skipped
                        FROM sc_visit v JOIN sc_contract c ON c.id = v.contract_id JOIN party p ON p.id = v.party_id LEFT JOIN sc_team t ON t.id = v.team_id
                        WHERE v.company_id = @C AND NOT v.is_deleted AND v.scheduled_date BETWEEN @F AND @T
                          AND (@P::uuid IS NULL OR v.party_id = @P) AND (@Team::uuid IS NULL OR v.team_id = @Team) AND (@K::uuid IS NULL OR v.contract_id = @K){branchIn}
                        GROUP BY 1 ORDER BY 1
                        """, args, ct);
                    // Compliance = done / (done + missed + overdue): an overdue visit is non-compliance
                    // still in progress, so it counts against the line rather than being ignored.
                    foreach (var g in groups)
                    {
                        // The count() columns arrive as bigint, hence the casts to long.
                        var done = (long)g["done"]!;
                        // Despite its name, this holds the denominator. For example, done 8,
                        // missed 1 and overdue 1 give 8 × 100 / 10 = 80.00.
                        var misses = done + (long)g["missed"]! + (long)g["overdue"]!;
                        // A group with nothing done, missed or overdue (only upcoming, moved or
                        // skipped visits) gets a null percentage instead of a division by zero.
                        g["compliancePct"] = misses == 0 ? null : MoneyMath.Round2(done * 100m / misses);
                    }
                    return Results.Ok(new { report = name, from = Iso(f), to = Iso(t), groups });
                }

                // The reason name comes from the company's MISS_REASON lookup, matched on the
                // upper-cased code, and falls back to the raw code. Rows come most frequent first,
                // and contractIn applies the branch filter because this query has no contract
                // join.
                case "missed-reasons":
                {
                    // Grouped by reason code and status, so missed and moved visits show separately.
                    var rows = await RowsAsync(db, $"""
                        SELECT v.reason_code, COALESCE(l.name, v.reason_code) AS reason_name, v.status, count(*) AS visits
                        FROM sc_visit v LEFT JOIN sc_lookup l ON l.company_id = v.company_id AND upper(l.code) = v.reason_code AND NOT l.is_deleted AND l.kind = 'MISS_REASON'
                        WHERE v.company_id = @C AND NOT v.is_deleted AND v.status IN ('MISSED','RESCHEDULED') AND v.scheduled_date BETWEEN @F AND @T
                          AND (@P::uuid IS NULL OR v.party_id = @P) AND (@Team::uuid IS NULL OR v.team_id = @Team) AND (@K::uuid IS NULL OR v.contract_id = @K){contractIn}
                        GROUP BY 1, 2, 3 ORDER BY count(*) DESC
                        """, args, ct);
                    // Each row is one reason, name and status combination, so the same reason can
                    // appear once as MISSED and once as RESCHEDULED.
                    return Results.Ok(new { report = name, from = Iso(f), to = Iso(t), rows });
                }

                case "technicians":
                {
                    // Rows are one per crew and leader. This report ignores the party and contract
                    // filters and honours only team and branch. avg_minutes counts only DONE
                    // visits whose check-out is after check-in, avg_rating counts only rated
                    // visits, and customers is the number of distinct parties.
                    var rows = await RowsAsync(db, $"""
                        SELECT COALESCE(t.name, 'Unassigned') AS crew, l.name AS leader_name,
                               count(*) FILTER (WHERE v.status = 'DONE') AS done, count(*) FILTER (WHERE v.status = 'MISSED') AS missed,
                               count(*) FILTER (WHERE v.status IN ('PLANNED','IN_PROGRESS') AND v.scheduled_date < @Today::date) AS overdue,
                               round(avg(EXTRACT(EPOCH FROM (v.check_out_at - v.check_in_at)) / 60) FILTER (WHERE v.status = 'DONE' AND v.check_out_at > v.check_in_at), 0) AS avg_minutes,
                               round(avg(v.customer_rating) FILTER (WHERE v.customer_rating IS NOT NULL), 2) AS avg_rating,
                               count(DISTINCT v.party_id) AS customers
                        FROM sc_visit v LEFT JOIN sc_team t ON t.id = v.team_id LEFT JOIN employee l ON l.id = t.leader_id
                        WHERE v.company_id = @C AND NOT v.is_deleted AND v.scheduled_date BETWEEN @F AND @T AND (@Team::uuid IS NULL OR v.team_id = @Team){contractIn}
                        GROUP BY 1, 2 ORDER BY 1
                        """, args, ct);
                    // Visits without a team are grouped under "Unassigned" with a null leader.
                    return Results.Ok(new { report = name, from = Iso(f), to = Iso(t), rows });
                }

                case "ratings":
                {
                    // Only DONE visits are rated here. HAVING drops parties with no ratings, which
                    // avoids a null average, and ordering by average puts the worst-rated parties
                    // first. low_ratings counts ratings of 2 or below.
                    var byParty = await RowsAsync(db, $"""
                        SELECT p.code AS party_code, p.name AS party_name, count(v.customer_rating) AS rated, round(avg(v.customer_rating), 2) AS avg_rating,
                               count(*) FILTER (WHERE v.customer_rating <= 2) AS low_ratings
                        FROM sc_visit v JOIN party p ON p.id = v.party_id
                        WHERE v.company_id = @C AND NOT v.is_deleted AND v.status = 'DONE' AND v.scheduled_date BETWEEN @F AND @T AND (@P::uuid IS NULL OR v.party_id = @P){contractIn}
                        GROUP BY 1, 2 HAVING count(v.customer_rating) > 0 ORDER BY avg(v.customer_rating), p.name
                        """, args, ct);
                    // The drill-down behind a low average — which visits were rated 2 or under.
                    var low = await RowsAsync(db, string.Concat("""
                        SELECT v.id, v.contract_id, c.contract_no, v.party_id, p.code AS party_code, p.name AS party_name, p.phone AS party_phone,
                               v.site_id, st.name AS site_name, st.address AS site_address, st.area AS site_area, st.contact_person AS site_contact, st.contact_phone AS site_phone, st.access_notes AS site_access,
                               v.service_id, s.description AS service_description, i.name AS item_name, v.visit_no,
                               v.scheduled_date::text AS scheduled_date, to_char(v.scheduled_time, 'HH24:MI') AS scheduled_time, v.duration_minutes,
                               v.team_id, t.name AS team_name, v.origin, v.status, v.reason_code,
                               COALESCE(rl.name, CASE v.reason_code WHEN 'SKIPPED' THEN 'Skipped' WHEN 'HOLD' THEN 'Contract on hold' ELSE v.reason_code END) AS reason_name, v.reason_note, v.rescheduled_from_id, v.rescheduled_to_id,
                               v.check_in_at, v.check_out_at, v.completed_at, v.checklist::text AS checklist, v.remarks, v.customer_signed_by, v.customer_rating, v.billing_id,
                               (v.status IN ('PLANNED','IN_PROGRESS') AND v.scheduled_date < @Today::date) AS is_overdue
                        FROM sc_visit v
                        JOIN sc_contract c ON c.id = v.contract_id
                        JOIN party p ON p.id = v.party_id
                        JOIN sc_contract_service s ON s.id = v.service_id
                        JOIN item i ON i.id = s.item_id
                        LEFT JOIN sc_site st ON st.id = v.site_id
                        LEFT JOIN sc_team t ON t.id = v.team_id
                        LEFT JOIN sc_lookup rl ON rl.company_id = v.company_id AND rl.kind = 'MISS_REASON' AND upper(rl.code) = v.reason_code AND NOT rl.is_deleted
                        WHERE v.company_id = @C AND NOT v.is_deleted AND v.status = 'DONE' AND v.customer_rating <= 2 AND v.scheduled_date BETWEEN @F AND @T AND (@P::uuid IS NULL OR v.party_id = @P)
                        """, branchIn, "\nORDER BY v.scheduled_date DESC LIMIT 200"), args, ct);
                    // low is capped at the 200 most recent visits rated 2 or below, while byParty
                    // counts all of them, so the low_ratings totals can exceed the number of
                    // drill-down rows.
                    return Results.Ok(new { report = name, from = Iso(f), to = Iso(t), byParty, low });
                }

                default:
                    // The message lists every valid report name, so a caller can correct a
                    // mistyped name.
                    return ApiErrors.NotFound($"report '{name}' does not exist. Reports: register, renewals, collections, profitability, anticipated-income, visit-compliance, missed-reasons, technicians, ratings.");
            }
        }
}
