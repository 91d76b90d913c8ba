using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

// The billing core of service contracts, written from its callers (ServiceContractsApi.cs, .2, .12, .31,
// .33 and ServiceContractsAutoService): the contracts and lines to bill, the runs of the schedule, the
// lines of one run, the late run of visits recorded after their period was billed, the forecast, and the
// generation of the invoices (doc + doc_line, sc_billing, sc_visit.billing_id) through the posting engine.
public static partial class ServiceContractsApi
{
    /// <summary>POST billing/generate. Every field is optional: no contract = every billable contract in reach; From/Kind pick
    /// one run (its period start, yyyy-MM-dd, and PERIOD/CLOSING/LATE); AsOf (yyyy-MM-dd, today when blank) is the cut-off
    /// invoice date; Source names who asked (AUTO for the daily run).</summary>
    public sealed record ScBillingGenerateRequest(string? AsOf, Guid? ContractId, string? From, string? Source, string? Kind,
        List<Guid>? ContractIds);

    /// <summary>Service line (s) of contract (c) billed as a fixed fee and in force today.</summary>
    private static readonly string FixedInForceSql =
        "NOT s.is_deleted AND s.is_active AND " + ServiceContractSchedule.LineBasisSql("s.bill_basis", "c.billing_basis") + " = 'FIXED'"
        + " AND (s.effective_from IS NULL OR s.effective_from <= @Today::date) AND (s.effective_to IS NULL OR s.effective_to >= @Today::date)";

    /// <summary>Where a contract (c) stands: DRAFT, CANCELLED, ON_HOLD, RENEWED, EXPIRED, EXPIRING (inside its renewal notice) or ACTIVE.</summary>
    private const string LifecycleSql =
        "CASE WHEN c.status IN ('DRAFT','CANCELLED','ON_HOLD') THEN c.status WHEN c.renewed_to_id IS NOT NULL THEN 'RENEWED'"
        + " WHEN c.status = 'EXPIRED' OR c.end_date < @Today::date THEN 'EXPIRED'"
        + " WHEN c.end_date <= @Today::date + c.renewal_notice_days THEN 'EXPIRING' ELSE 'ACTIVE' END";

    /// <summary>The money of each contract (c) of company @C: billed on live invoices, still outstanding on them (the receivable
    /// balance), draft invoices, and the income and expense booked on its job center. Ends in its WHERE so a branch filter can follow.</summary>
    private const string MoneySql = """
        SELECT c.id AS contract_id,
               COALESCE((SELECT sum(b.amount) FROM sc_billing b JOIN doc d ON d.id = b.doc_id
                         WHERE b.contract_id = c.id AND NOT b.is_deleted AND NOT d.is_deleted AND d.status NOT IN ('DRAFT','CANCELLED')), 0) AS billed,
               COALESCE((SELECT sum(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                         WHERE a.account_type = 'Receivable' AND NOT g.is_deleted
                           AND (g.doc_id IN (SELECT b.doc_id FROM sc_billing b WHERE b.contract_id = c.id AND NOT b.is_deleted)
                             OR g.against_doc_id IN (SELECT b.doc_id FROM sc_billing b WHERE b.contract_id = c.id AND NOT b.is_deleted))), 0) AS outstanding,
               (SELECT count(*) FROM sc_billing b JOIN doc d ON d.id = b.doc_id
                WHERE b.contract_id = c.id AND NOT b.is_deleted AND NOT d.is_deleted AND d.status = 'DRAFT') AS draft_invoices,
               COALESCE((SELECT sum(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                         WHERE g.job_center_id = c.job_center_id AND NOT g.is_deleted AND a.root = 'INCOME'), 0) AS income,
               COALESCE((SELECT sum(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                         WHERE g.job_center_id = c.job_center_id AND NOT g.is_deleted AND a.root = 'EXPENSE'), 0) AS expense
        FROM sc_contract c
        WHERE c.company_id = @C AND NOT c.is_deleted
        """;

    private static DateOnly AsDate(object? v) => v switch
    {
        DateOnly d => d,
        DateTime dt => DateOnly.FromDateTime(dt),
        _ => DateOnly.Parse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!, System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>The contracts of the company (one, when <paramref name="contractId"/> is given) with their billing terms.</summary>
    private static async Task<List<BillContract>> LoadBillContractsAsync(NpgsqlConnection conn, Guid companyId, Guid? contractId,
        CancellationToken ct, NpgsqlTransaction? tx = null, Guid[]? branches = null)
    {
        var rows = await RowsAsync(conn, """
            SELECT c.id, c.contract_no, c.party_id, p.code AS party_code, c.status, c.start_date, c.end_date, c.billing_frequency, c.billing_timing,
                   c.billing_day, c.billing_basis, c.prorate, c.invoice_mode, COALESCE(pt.name, '') AS payment_term_code, c.salesman_id,
                   COALESCE(sm.code, '') AS salesman_code, COALESCE(jc.code, '') AS job_center_code, (c.activated_at IS NOT NULL) AS activated,
                   COALESCE(c.period_anchor, 'START') AS period_anchor,
                   COALESCE((SELECT cu.decimals FROM company co JOIN currency cu ON cu.code = co.base_currency AND NOT cu.is_deleted WHERE co.id = c.company_id), 2) AS decimals,
                   b.code AS branch_code, c.branch_id, b.name AS branch_name, COALESCE(b.is_active AND NOT b.is_deleted, true) AS branch_active
            FROM sc_contract c JOIN party p ON p.id = c.party_id
            LEFT JOIN payment_term pt ON pt.id = c.payment_term_id LEFT JOIN employee sm ON sm.id = c.salesman_id
            LEFT JOIN job_center jc ON jc.id = c.job_center_id LEFT JOIN branch b ON b.id = c.branch_id
            WHERE c.company_id = @C AND NOT c.is_deleted AND (@K::uuid IS NULL OR c.id = @K)
            """ + BranchIn(branches, "c.branch_id") + " ORDER BY c.contract_no", new { C = companyId, K = contractId }, ct, tx);
        return rows.Select(r => new BillContract((Guid)r["id"]!, (string)r["contractNo"]!, (Guid)r["partyId"]!, (string?)r["partyCode"] ?? "",
            (string)r["status"]!, AsDate(r["startDate"]), AsDate(r["endDate"]), (string?)r["billingFrequency"] ?? "MONTHLY",
            (string?)r["billingTiming"] ?? "ARREARS", r["billingDay"] is null ? null : Convert.ToInt32(r["billingDay"]),
            (string?)r["billingBasis"] ?? "FIXED", r["prorate"] as bool? ?? true, (string?)r["invoiceMode"] ?? "DRAFT",
            (string)r["paymentTermCode"]!, r["salesmanId"] as Guid?, (string)r["salesmanCode"]!, (string)r["jobCenterCode"]!,
            (bool)r["activated"]!, (string)r["periodAnchor"]!, Convert.ToInt32(r["decimals"]),
            (string?)r["branchCode"], r["branchId"] as Guid?, (string?)r["branchName"], (bool)r["branchActive"]!)).ToList();
    }

    /// <summary>The contract's active service lines, each with the basis it bills on.</summary>
    private static async Task<List<BillService>> LoadBillServicesAsync(NpgsqlConnection conn, BillContract c, CancellationToken ct,
        NpgsqlTransaction? tx = null)
    {
        var rows = await RowsAsync(conn, """
            SELECT s.id, i.code AS item_code, COALESCE(NULLIF(s.description, ''), i.name) AS description, COALESCE(st.name, '') AS site_name,
                   s.monthly_fee, s.visit_rate, s.bill_basis, s.effective_from, s.effective_to
            FROM sc_contract_service s JOIN item i ON i.id = s.item_id LEFT JOIN sc_site st ON st.id = s.site_id
            WHERE s.contract_id = @K AND NOT s.is_deleted AND s.is_active
            ORDER BY s.line_no, s.effective_from NULLS FIRST
            """, new { K = c.Id }, ct, tx);
        return rows.Select(r => new BillService((Guid)r["id"]!, (string?)r["itemCode"] ?? "", (string?)r["description"] ?? "", (string)r["siteName"]!,
            Convert.ToDecimal(r["monthlyFee"] ?? 0m), Convert.ToDecimal(r["visitRate"] ?? 0m),
            ServiceContractSchedule.LineBasis((string?)r["billBasis"], c.Basis),
            r["effectiveFrom"] is null ? null : AsDate(r["effectiveFrom"]), r["effectiveTo"] is null ? null : AsDate(r["effectiveTo"]))).ToList();
    }

    /// <summary>The runs of the whole term. In arrears each period bills its own fees and visits after it. In advance each
    /// period bills its fees at its start with the visits of the period before; when some line bills per visit, a CLOSING
    /// run at the end bills the last period's visits.</summary>
    private static List<BillRun> RunsOf(BillContract c, List<BillService> services)
    {
        var periods = c.Periods();
        var runs = new List<BillRun>();
        var advance = c.Timing == "ADVANCE";
        for (var i = 0; i < periods.Count; i++)
        {
            var p = periods[i];
            var (vf, vt) = !advance ? (p.From, p.To) : i == 0 ? (p.From, p.From.AddDays(-1)) : (periods[i - 1].From, periods[i - 1].To);
            runs.Add(new BillRun(p, false, ServiceContractSchedule.InvoiceDate(p, c.Timing, c.Day), vf, vt));
        }
        if (advance && periods.Count > 0 && services.Any(s => s.Basis == "PER_VISIT" && s.VisitRate > 0))
        {
            var last = periods[^1];
            runs.Add(new BillRun(last, true, last.To, last.From, last.To));
        }
        return runs;
    }

    /// <summary>The invoice lines of one run: the fixed fees of its period (not on a closing or late run) and, when
    /// <paramref name="take"/>, the done visits not yet billed in its visit window (or the late run's own visits) at the
    /// line's visit rate. Visits in <paramref name="claimed"/> are left out and the ones taken are added to it.</summary>
    private static async Task<List<BillLine>> BuildRunLinesAsync(NpgsqlConnection conn, BillContract c, BillRun run, List<BillService> services,
        CancellationToken ct, bool take = true, NpgsqlTransaction? tx = null, bool forUpdate = false, HashSet<Guid>? claimed = null)
    {
        var lines = new List<BillLine>();
        var p = run.Period;
        if (!run.Late && !run.Closing)
        {
            var months = ServiceContractSchedule.MonthsOf(c.Frequency);
            var nominalDays = (decimal)(p.NominalTo.DayNumber - p.NominalFrom.DayNumber + 1);
            var termDays = (decimal)(p.To.DayNumber - p.From.DayNumber + 1);
            foreach (var s in services.Where(s => s.Basis == "FIXED" && s.MonthlyFee > 0))
            {
                var from = s.From is { } sf && sf > p.From ? sf : p.From;
                var to = s.To is { } st && st < p.To ? st : p.To;
                if (to < from) continue;
                var days = to.DayNumber - from.DayNumber + 1;
                // A part period is charged by days when the contract prorates, else in full; a line running only part of the
                // period is always charged for its own days.
                var qty = Math.Round(months * days / (c.Prorate ? nominalDays : termDays), 4);
                lines.Add(new BillLine(s.Id, s.ItemCode, $"{s.Description} ({Dmy(from)} - {Dmy(to)})", qty, s.MonthlyFee, []));
            }
        }
        var perVisit = services.Where(s => s.Basis == "PER_VISIT" && s.VisitRate > 0).ToList();
        if (!take || perVisit.Count == 0 || run.VisitTo < run.VisitFrom) return lines;
        var visits = await conn.QueryAsync<(Guid Id, Guid ServiceId, DateTime Date)>(new CommandDefinition(
            "SELECT id, service_id, scheduled_date FROM sc_visit WHERE service_id = ANY(@S) AND NOT is_deleted AND status = 'DONE' AND billing_id IS NULL\n"
            + "  AND scheduled_date BETWEEN @F AND @T AND (@Only::uuid[] IS NULL OR id = ANY(@Only)) ORDER BY scheduled_date"
            + (forUpdate ? " FOR UPDATE" : ""),
            new { S = perVisit.Select(s => s.Id).ToArray(), F = run.VisitFrom, T = run.VisitTo, Only = run.Only }, tx, cancellationToken: ct));
        foreach (var s in perVisit)
        {
            var mine = visits.Where(v => v.ServiceId == s.Id && (claimed is null || !claimed.Contains(v.Id))).ToList();
            if (mine.Count == 0) continue;
            claimed?.UnionWith(mine.Select(v => v.Id));
            var first = DateOnly.FromDateTime(mine.Min(v => v.Date));
            var last = DateOnly.FromDateTime(mine.Max(v => v.Date));
            lines.Add(new BillLine(s.Id, s.ItemCode, $"{s.Description}: {mine.Count} visit(s) {Dmy(first)} - {Dmy(last)}", mine.Count, s.VisitRate,
                mine.Select(v => v.Id).ToArray()));
        }
        return lines;
    }

    /// <summary>Done visits not yet billed whose run was already billed (recorded after the invoice): they make one LATE run,
    /// keyed on the first of them and invoiced on <paramref name="asOf"/>. Null when there are none.</summary>
    private static async Task<BillRun?> LateRunAsync(NpgsqlConnection conn, BillContract c, List<BillService> services, List<BillRun> runs,
        HashSet<(string Kind, DateOnly PeriodFrom)> billedKeys, DateOnly asOf, CancellationToken ct, NpgsqlTransaction? tx = null)
    {
        var ids = services.Where(s => s.Basis == "PER_VISIT" && s.VisitRate > 0).Select(s => s.Id).ToArray();
        if (ids.Length == 0) return null;
        var visits = await conn.QueryAsync<(Guid Id, DateTime Date)>(new CommandDefinition(
            "SELECT id, scheduled_date FROM sc_visit WHERE service_id = ANY(@S) AND NOT is_deleted AND status = 'DONE' AND billing_id IS NULL AND scheduled_date <= @AsOf ORDER BY scheduled_date",
            new { S = ids, AsOf = asOf }, tx, cancellationToken: ct));
        var late = visits.Select(v => (v.Id, Date: DateOnly.FromDateTime(v.Date)))
            .Where(v => runs.FirstOrDefault(r => !r.Late && r.VisitFrom <= v.Date && v.Date <= r.VisitTo) is { } r && billedKeys.Contains((r.Kind, r.Key)))
            .ToList();
        if (late.Count == 0) return null;
        var from = late.Min(v => v.Date);
        var to = late.Max(v => v.Date);
        return new BillRun(new ServiceContractSchedule.BillPeriod(-1, from, to, from, to), false, asOf, from, to,
            late.Select(v => v.Id).ToArray(), late.Select(v => v.Date).Distinct().ToArray());
    }

    /// <summary>The visit dates a late run bills, as yyyy-MM-dd.</summary>
    private static List<string> LateDates(BillRun late) => (late.OnlyDates ?? []).Select(Iso).ToList();

    /// <summary>What a run is expected to bill: its fixed fees, plus each per-visit line's visits planned or done (not yet
    /// billed) in the run's visit window at the line's rate.</summary>
    private static async Task<decimal> ForecastRunAsync(NpgsqlConnection conn, BillContract c, BillRun run, List<BillService> services, CancellationToken ct)
    {
        var amount = LinesTotal(await BuildRunLinesAsync(conn, c, run, services, ct, take: false));
        var perVisit = services.Where(s => s.Basis == "PER_VISIT" && s.VisitRate > 0).ToList();
        if (perVisit.Count == 0 || run.VisitTo < run.VisitFrom) return amount;
        var counts = (await conn.QueryAsync<(Guid ServiceId, long Visits)>(new CommandDefinition(
            "SELECT service_id, count(*) FROM sc_visit WHERE service_id = ANY(@S) AND NOT is_deleted AND billing_id IS NULL\n"
            + "  AND status IN ('PLANNED','IN_PROGRESS','DONE') AND scheduled_date BETWEEN @F AND @T GROUP BY service_id",
            new { S = perVisit.Select(s => s.Id).ToArray(), F = run.VisitFrom, T = run.VisitTo }, cancellationToken: ct))).ToDictionary(x => x.ServiceId, x => x.Visits);
        return amount + ServiceContractSchedule.LinesTotal(perVisit.Select(s => ((decimal)counts.GetValueOrDefault(s.Id), s.VisitRate)));
    }

    /// <summary>Raises the invoices of the due runs: per run, in its own transaction under the contract's billing lock, a
    /// draft of the company's contract invoice type (SI or PFI) with the run's lines at the items' VAT codes, the sc_billing
    /// row, and the visits linked to it; a contract that posts automatically has its invoice submitted. A run with no lines
    /// is recorded with no invoice. A run that fails is rolled back and reported in <paramref name="failures"/>.</summary>
    internal static async Task<IResult> BillingGenerateCoreAsync(ScBillingGenerateRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor? users, IPostingEngine posting, CancellationToken ct, List<ScBillingFailure>? failures)
    {
        if (Gate(ent) is { } bad) return bad;
        if (users is not null && await users.GetAsync(ct) is { } u && !u.IsAdmin && !u.Has("svc.bill"))
            return ApiErrors.Forbidden("Raising contract invoices needs the billing right (svc.bill).");
        var asOf = Today();
        if (Blank(req.AsOf) is { } a && !TryDate(a, out asOf)) return ApiErrors.Validation("asOf must be yyyy-MM-dd.");
        DateOnly? onlyFrom = null;
        if (Blank(req.From) is { } f)
        {
            if (!TryDate(f, out var parsed)) return ApiErrors.Validation("from must be yyyy-MM-dd.");
            onlyFrom = parsed;
        }
        var onlyKind = Blank(req.Kind)?.ToUpperInvariant();
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var reach = await WriteBranchesAsync(scope, ct);
        failures ??= new List<ScBillingFailure>();
        await using var conn = await db.OpenConnectionAsync(ct);
        var settings = await LoadSettingsAsync(conn, companyId, ct);
        var docType = settings.InvoiceDocType == "PFI" ? "PFI" : "SI";
        var contracts = (await LoadBillContractsAsync(conn, companyId, req.ContractId, ct, branches: reach))
            .Where(c => c.Billable && (req.ContractIds is not { Count: > 0 } ids || ids.Contains(c.Id))).ToList();
        var created = new List<object>();
        int recordedEmpty = 0;
        foreach (var c in contracts)
        {
            if (!c.BranchActive)
            {
                failures.Add(new ScBillingFailure(c.Id, c.BranchId, c.No, Iso(asOf), $"The branch {c.BranchName} is not active."));
                continue;
            }
            var services = await LoadBillServicesAsync(conn, c, ct);
            var runs = RunsOf(c, services);
            var claimed = new HashSet<Guid>();
            var candidates = runs.Where(r => r.InvoiceDate <= asOf).Select(r => (BillRun?)r).ToList();
            candidates.Add(null); // the late run, looked up under the lock
            foreach (var candidate in candidates)
            {
                if (candidate is { } cr && ((onlyFrom is { } of && cr.Key != of) || (onlyKind is not null && cr.Kind != onlyKind))) continue;
                if (candidate is null && onlyKind is not (null or "LATE")) continue;
                await using var tx = await conn.BeginTransactionAsync(ct);
                try
                {
                    await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_xact_lock(hashtext('sc_billing:' || @K::text))",
                        new { K = c.Id }, tx, cancellationToken: ct));
                    var billed = (await conn.QueryAsync<(string Kind, DateTime PeriodFrom)>(new CommandDefinition(
                        "SELECT kind, period_from FROM sc_billing WHERE contract_id = @K AND NOT is_deleted", new { K = c.Id }, tx, cancellationToken: ct)))
                        .Select(b => (b.Kind, DateOnly.FromDateTime(b.PeriodFrom))).ToHashSet();
                    var run = candidate ?? await LateRunAsync(conn, c, services, runs, billed, asOf, ct, tx);
                    if (run is null || (!run.Late && billed.Contains((run.Kind, run.Key)))) { await tx.RollbackAsync(ct); continue; }
                    if (run.Late && onlyFrom is { } lf && run.Key != lf) { await tx.RollbackAsync(ct); continue; }
                    var lines = await BuildRunLinesAsync(conn, c, run, services, ct, true, tx, true, claimed);
                    Guid? docId = null;
                    string? docNo = null;
                    var amount = LinesTotal(lines);
                    if (lines.Count > 0)
                        (docId, docNo) = await InsertInvoiceAsync(conn, tx, companyId, userId, docType, c, run, lines, req.Source, posting, ct);
                    var billingId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                        INSERT INTO sc_billing (company_id, contract_id, kind, period_from, period_to, invoice_date, visits_done, amount, doc_id, created_by, updated_by)
                        VALUES (@C, @K, @Kind, @From, @To, @Date, @Visits, @Amount, @Doc, @U, @U) RETURNING id
                        """, new { C = companyId, K = c.Id, Kind = run.Kind, From = run.Key, To = run.Period.To, Date = run.Late ? asOf : run.InvoiceDate,
                        Visits = lines.Sum(l => l.VisitIds.Length), Amount = amount, Doc = docId, U = userId }, tx, cancellationToken: ct));
                    var visitIds = lines.SelectMany(l => l.VisitIds).ToArray();
                    if (visitIds.Length > 0)
                        await conn.ExecuteAsync(new CommandDefinition("UPDATE sc_visit SET billing_id = @B, updated_by = @U WHERE id = ANY(@Ids)",
                            new { B = billingId, U = userId, Ids = visitIds }, tx, cancellationToken: ct));
                    await tx.CommitAsync(ct);
                    if (docId is null) recordedEmpty++;
                    else created.Add(new { contractId = c.Id, contractNo = c.No, from = Iso(run.Key), kind = run.Kind, billingId, docId, docNo, amount });
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    await tx.RollbackAsync(CancellationToken.None);
                    failures.Add(new ScBillingFailure(c.Id, c.BranchId, c.No, candidate is { } fr ? Iso(fr.Key) : Iso(asOf), ex.Message));
                    break; // later runs of this contract would bill past the one that failed
                }
            }
        }
        return Results.Ok(new { asOf = Iso(asOf), created = created.Count, invoices = created, recordedWithoutInvoice = recordedEmpty, failures });
    }

    /// <summary>Writes the invoice of one run (header, lines at the items' VAT codes, totals) and submits it when the contract
    /// posts automatically. Returns the document id and number.</summary>
    private static async Task<(Guid? DocId, string? DocNo)> InsertInvoiceAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        string docType, BillContract c, BillRun run, List<BillLine> lines, string? source, IPostingEngine posting, CancellationToken ct)
    {
        var extra = JsonSerializer.Serialize(new
        {
            source = "SERVICE_CONTRACT", requestedBy = source ?? "MANUAL", contractId = c.Id, contractNo = c.No, runKind = run.Kind,
            periodFrom = Iso(run.Key), periodTo = Iso(run.Period.To), jobCenterCode = c.JobCenterCode == "" ? null : c.JobCenterCode,
        }, Json);
        var date = run.InvoiceDate;
        var docNo = $"DRAFT-{Guid.NewGuid():N}";
        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO doc (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, currency, fx_rate, salesman_id,
                             payment_terms_days, due_date, doc_discount, rounding, notes, extra, updated_by)
            SELECT c.company_id, c.branch_id, @Type, @No, @Date, 'DRAFT', c.party_id, co.base_currency, 1, c.salesman_id,
                   COALESCE(pt.days, 0), @Date::date + COALESCE(pt.days, 0), 0, 0, @Notes, @Extra::jsonb, @U
            FROM sc_contract c JOIN company co ON co.id = c.company_id LEFT JOIN payment_term pt ON pt.id = c.payment_term_id
            WHERE c.id = @K
            RETURNING id
            """, new { Type = docType, No = docNo, Date = date, Notes = $"Service contract {c.No}: {Dmy(run.Period.From)} to {Dmy(run.Period.To)}",
                Extra = extra, U = userId, K = c.Id }, tx, cancellationToken: ct));
        decimal net = 0, vat = 0;
        var no = 0;
        foreach (var l in lines)
        {
            var tax = await conn.QuerySingleOrDefaultAsync<(Guid? ItemId, Guid? TaxCodeId, decimal? Rate)>(new CommandDefinition("""
                SELECT s.item_id, i.vat_code_id, t.rate FROM sc_contract_service s JOIN item i ON i.id = s.item_id
                LEFT JOIN tax_code t ON t.id = i.vat_code_id AND NOT t.is_deleted WHERE s.id = @S
                """, new { S = l.ServiceId }, tx, cancellationToken: ct));
            var lineNet = Math.Round(l.Qty * l.Rate, c.Decimals, MidpointRounding.AwayFromZero);
            var lineVat = Math.Round(lineNet * (tax.Rate ?? 0m) / 100m, c.Decimals, MidpointRounding.AwayFromZero);
            net += lineNet; vat += lineVat;
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO doc_line (doc_id, line_no, item_id, description, qty, rate, disc_pct, disc_amt, tax_code_id, vat_amt, line_total, extra, updated_by)
                VALUES (@D, @No, @Item, @Desc, @Qty, @Rate, 0, 0, @Tax, @Vat, @Total, @Extra::jsonb, @U)
                """, new { D = docId, No = ++no, Item = tax.ItemId, Desc = l.Description, l.Qty, l.Rate, Tax = tax.TaxCodeId, Vat = lineVat,
                    Total = lineNet + lineVat, Extra = JsonSerializer.Serialize(new { scServiceId = l.ServiceId, visitIds = l.VisitIds }, Json), U = userId },
                tx, cancellationToken: ct));
        }
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE doc SET subtotal = @Net, taxable = @Net, vat_total = @Vat, grand_total = @Gross WHERE id = @D",
            new { D = docId, Net = net, Vat = vat, Gross = net + vat }, tx, cancellationToken: ct));
        if (c.Mode != "AUTO") return (docId, null);
        var posted = await posting.SubmitAsync(conn, tx, docId, userId, ct);
        return (posted.DocId, posted.DocNo);
    }
}
