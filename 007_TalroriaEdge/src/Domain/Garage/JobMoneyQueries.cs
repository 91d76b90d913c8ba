/*
 * Reads receivable-ledger balances, invoice rows, insurance claims and doc lines from PostgreSQL
 * with Dapper and turns them into per-invoice and per-job money figures. Every async reader runs
 * on the caller's connection and transaction. The job-level readers first load the live invoices,
 * then pass their ids to OutstandingBySiAsync, and Split divides the resulting balances between
 * customer and insurer. The remaining helpers (InvoicedReceived, PaymentStatus, VisitTotals and
 * the advance helpers) work only on values already loaded and never query. PaidTolerance is the
 * shared half-cent line at or below which an invoice counts as settled.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Set-based money figures for garage jobs - outstanding per sales invoice, invoiced and
/// received totals, the customer/insurer split, payment status and billable line gross.
/// The outstanding expression is the net GL balance of the company's Receivable account
/// split by the positional match (doc_id = debit, against_doc_id = credit); an invoice
/// with no GL row reads 0.
/// </summary>
public static class JobMoneyQueries {
    private const string OutstandingExpr = """
(COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
           WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
 - COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g
             WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0))
""";

    /// <summary>True when the invoice carries a real settlement: a live non-credit payment row, a Receivable credit against it, or an applied CustomerAdvance.</summary>
    internal const string HasSettlementSql = """
(EXISTS (SELECT 1 FROM doc_payment pay WHERE pay.doc_id = d.id AND pay.mode <> 'CREDIT' AND pay.amount > 0 AND NOT pay.is_deleted)
 OR ABS(COALESCE((SELECT SUM(k.credit - k.debit) FROM gl_entry k JOIN account kac ON kac.id = k.account_id
                  WHERE k.against_doc_id = d.id AND kac.account_type = 'Receivable' AND NOT k.is_deleted), 0)) > 0.005
 OR ABS(COALESCE((SELECT SUM(k.debit - k.credit) FROM gl_entry k JOIN account kac ON kac.id = k.account_id
                  WHERE k.doc_id = d.id AND k.against_doc_id IS NOT NULL AND kac.account_type = 'CustomerAdvance' AND NOT k.is_deleted), 0)) > 0.005)
""";

    /// <summary>
    /// Prices the requested quantity x.qty pro rata from the doc line's total, rounded to cents.
    /// Example: line_total 300 over s.qty 3, with 2 requested, gives round(300 * 2 / 3, 2) =
    /// 200.00. A zero line quantity yields 0 instead of a division by zero.
    /// </summary>
    private const string OpenGrossExpr = "CASE WHEN s.qty = 0 THEN 0 ELSE round(s.line_total * x.qty / s.qty, 2) END";

    /// <summary>
    /// PaymentStatus uses it with &lt;=, so 0.005 counts as paid. OpenGarageInvoicesAsync uses it
    /// with &gt;, so the two never disagree on the boundary.
    /// </summary>
    public const decimal PaidTolerance = 0.005m;

    /// <summary>
    /// Keeps only non-stage (SI) invoices; stage invoices have Stage set to true.
    /// </summary>
    public static IEnumerable<JobInvoiceFact> Billed(IEnumerable<JobInvoiceFact> invoices)
        => invoices.Where(i => !i.Stage);

    /// <summary>
    /// The company's receivable-account balance per invoice id. Every requested id is in the
    /// result; an id with no doc row, or a company without a Receivable account, reads 0.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, decimal>>
    OutstandingBySiAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> siIds, CancellationToken ct) {
        // Every requested id is seeded with 0 before the account lookup. Callers can therefore
        // index any id they passed, even ones that are deleted or belong to another company, which
        // the query below never returns.
        var result = new Dictionary<Guid, decimal>();
        if (siIds.Count == 0) return result;
        var receivable = await ReceivableAccountAsync(conn, tx, companyId, ct);
        foreach (var id in siIds) result[id] = 0m;                // no SI doc / no receivable account: 0
        // With no Receivable account there is nothing to sum, so every id keeps its 0.
        if (receivable is null) return result;
        var rows = await conn.QueryAsync<(Guid Id, decimal Outstanding)>(new CommandDefinition("""
SELECT d.id AS Id, (COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
           WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
 - COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g
             WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)) AS Outstanding
FROM doc d
WHERE d.company_id = @CompanyId AND d.id = ANY(@Ids) AND NOT d.is_deleted
""", new { CompanyId = companyId, AccountId = receivable, Ids = siIds.ToArray() }, tx, cancellationToken: ct));
        // Only rows returned by the query overwrite their seed. Duplicate ids in the input simply
        // collapse into one key.
        foreach (var row in rows) result[row.Id] = row.Outstanding;
        return result;
    }

    /// <summary>Sums gross and outstanding over live invoices; received is gross less outstanding.</summary>
    public static (decimal Invoiced, decimal Received, decimal Outstanding) InvoicedReceived(IEnumerable<(decimal Gross, decimal Outstanding)> liveInvoices) {
        // Received is derived rather than summed. Example: gross 1000 and 250 outstanding give
        // invoiced 1000, received 750, outstanding 250. Negative outstanding is not clamped here,
        // so an overpaid invoice pushes received above invoiced.
        decimal invoiced = 0, outstanding = 0;
        foreach (var (gross, r) in liveInvoices) { invoiced += gross; outstanding += r; }
        return (invoiced, invoiced - outstanding, outstanding);
    }

    /// <summary>The company's Receivable-account id. Skips group and deleted accounts; code is a deterministic tiebreaker.</summary>
    private static Task<Guid?> ReceivableAccountAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
        => conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
SELECT id FROM account
WHERE company_id = @CompanyId AND account_type = 'Receivable' AND NOT is_group AND NOT is_deleted
ORDER BY code LIMIT 1
""", new { CompanyId = companyId }, tx, cancellationToken: ct));

    /// <summary>
    /// Loads the live (submitted or amended, not deleted) SI/STI invoices of the requested jobs
    /// with their receivable outstanding, settlement flag and the customer/insurer split.
    /// JobIds may contain a job more than once; the result is keyed by distinct job. Branch
    /// scoping: AllBranches, or else the invoice's branch must be in AllowedBranchIds
    /// (an absent set means nothing visible).
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, JobMoneyFacts>>
    JobMoneyFactsManyAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> jobIds, CancellationToken ct, bool allBranches = true, IReadOnlyCollection<Guid>? allowedBranchIds = null) {
        // An empty job list returns an empty map without touching the database.
        var result = new Dictionary<Guid, JobMoneyFacts>();
        if (jobIds.Count == 0) return result;
        // Duplicates are removed so each job gets exactly one entry. The same array also feeds
        // both SQL queries.
        var ids = jobIds.Distinct().ToArray();
        // HasSettlementSql is spliced in as text and relies on the alias d. With allBranches false
        // and no allowed set, an empty array is passed, ANY matches nothing, and no invoice is
        // visible. Rows come oldest first, so each job's fact list keeps date order.
        var invoices = (await conn.QueryAsync<InvoiceFactRow>(new CommandDefinition($"""
SELECT d.garage_job_id AS JobId, d.id AS DocId, d.doc_no AS DocNo, d.party_id AS PartyId,
       to_char(d.doc_date, 'YYYY-MM-DD') AS Date, btrim(d.currency) AS Currency,
       d.grand_total AS GrandTotal, d.taxable AS Taxable, d.vat_total AS Vat,
       {HasSettlementSql} AS HasSettlement, d.doc_type = 'STI' AS Stage
FROM doc d
-- STI: a Talroria Garage stage invoice (9057) - the per-job reader's set (LiveInvoicesAsync), review 2026-11-18 #5
WHERE d.company_id = @CompanyId AND d.garage_job_id = ANY(@JobIds) AND d.doc_type IN ('SI', 'STI')
  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
  AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
ORDER BY d.doc_date, d.doc_no
""", new { CompanyId = companyId, JobIds = ids, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds?.ToArray() ?? Array.Empty<Guid>() }, tx, cancellationToken: ct))).AsList();
        // One batched ledger query covers every loaded invoice. An invoice missing from the result
        // reads 0 through GetValueOrDefault below.
        var outstanding = await OutstandingBySiAsync(conn, tx, companyId, invoices.Select(i => i.DocId).ToArray(), ct);

        var insurers = new Dictionary<Guid, Guid>();
        // to_regclass returns NULL for a missing table, so claims are read only when the table
        // exists. Otherwise every job is split with no insurer.
        var claimsTableExists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT to_regclass('garage_insurance_claim') IS NOT NULL", null, tx, cancellationToken: ct));
        if (claimsTableExists) {
            var rows = await conn.QueryAsync<(Guid JobId, Guid InsurerPartyId)>(new CommandDefinition("""
SELECT garage_job_id, insurer_party_id FROM garage_insurance_claim
WHERE company_id = @CompanyId AND garage_job_id = ANY(@JobIds) AND NOT is_deleted
ORDER BY row_version
""", new { CompanyId = companyId, JobIds = ids }, tx, cancellationToken: ct));
            // Rows are ordered by row_version and later rows overwrite earlier ones. With several
            // claims on a job, the insurer of the highest row_version wins.
            foreach (var (jobId, insurerPartyId) in rows) insurers[jobId] = insurerPartyId;
        }

        var byJob = invoices.GroupBy(i => i.JobId).ToDictionary(g => g.Key, g => g.ToList());
        // Iterating the requested ids rather than the grouped invoices gives jobs without visible
        // invoices an entry too, with an empty list and a zero split.
        foreach (var jobId in ids) {
            var facts = (byJob.GetValueOrDefault(jobId) ?? []).Select(i => new JobInvoiceFact(
                jobId, i.DocId, i.DocNo, i.PartyId, i.Date, i.Currency ?? "", i.GrandTotal, i.Taxable, i.Vat,
                outstanding.GetValueOrDefault(i.DocId), i.HasSettlement, i.Stage)).ToList();
            // A job without a claim passes a null insurer, so its whole positive outstanding goes
            // to the customer.
            var (cost, ins) = Split(facts.Select(f => (f.PartyId, f.Outstanding)), insurers.TryGetValue(jobId, out var ip) ? ip : null);
            result[jobId] = new JobMoneyFacts(facts, cost, ins);
        }
        return result;
    }

    /// <summary>Billable gross of realized lines (job, line id, qty), summed per job; a job whose lines match no doc line reads 0.</summary>
    public static async Task<IReadOnlyDictionary<Guid, decimal>>
    BillableGrossByJobAsync(NpgsqlConnection conn, NpgsqlTransaction tx, IReadOnlyCollection<(Guid JobId, Guid LineId, decimal Qty)> lines, CancellationToken ct) {
        // Each job is seeded with 0, so jobs whose lines match no doc line still appear.
        var result = lines.Select(l => l.JobId).Distinct().ToDictionary(id => id, _ => 0m);
        if (lines.Count == 0) return result;
        // The three arrays are built from the same list in the same order, so unnest pairs each
        // job, line and quantity by position. A line id given twice contributes twice, and ids
        // without a doc_line row are dropped by the inner join.
        var rows = await conn.QueryAsync<(Guid JobId, decimal Gross)>(new CommandDefinition($"""
SELECT x.job AS JobId, COALESCE(SUM({OpenGrossExpr}), 0) AS Gross
FROM unnest(@Jobs::uuid[], @Ids::uuid[], @Qtys::numeric[]) AS x(job, id, qty)
JOIN doc_line s ON s.id = x.id
GROUP BY x.job
""", new {
            Jobs = lines.Select(l => l.JobId).ToArray(),
            Ids = lines.Select(l => l.LineId).ToArray(),
            Qtys = lines.Select(l => l.Qty).ToArray()
        }, tx, cancellationToken: ct));
        foreach (var (jobId, gross) in rows) result[jobId] = gross;
        return result;
    }

    /// <summary>Live job invoices (reported SIs and job-linked STIs) whose receivable outstanding exceeds the paid tolerance, oldest first.</summary>
    public static async Task<IReadOnlyList<(Guid DocId, decimal Outstanding)>>
    OpenGarageInvoicesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct) {
        // A company without a Receivable account has no ledger balance to read, so it has no open
        // invoices.
        var receivable = await ReceivableAccountAsync(conn, tx, companyId, ct);
        if (receivable is null) return Array.Empty<(Guid, decimal)>();
        // Outstanding is computed inside the derived table x so that the outer WHERE can filter on
        // the alias. Only balances above the half-cent tolerance are kept, which leaves out zero
        // and overpaid invoices. SI rows must also meet the ReportedSiLink condition, while stage
        // invoices need only a job.
        var rows = await conn.QueryAsync<(Guid SiId, decimal Outstanding)>(new CommandDefinition($"""
SELECT x.id AS SiId, x.outstanding AS Outstanding
FROM (SELECT d.id, d.doc_date, d.doc_no, {OutstandingExpr} AS outstanding
      FROM doc d
      WHERE d.company_id = @CompanyId AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
        -- an unpaid Talroria Garage stage invoice of a job (9057) is owed like the job's invoice (review 2026-11-18 #5)
        AND ((d.doc_type = 'SI' AND {Talroria.Edge.Api.Garage.GarageSql.ReportedSiLink("d")})
             OR (d.doc_type = 'STI' AND d.garage_job_id IS NOT NULL))
        AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))) x
WHERE x.outstanding > @Tolerance
ORDER BY x.doc_date, x.doc_no
""", new { CompanyId = companyId, AccountId = receivable, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray(), Tolerance = PaidTolerance }, tx, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>Splits the positive outstanding of invoices into the customer's and the insurer's share by the invoice party.</summary>
    private static (decimal Customer, decimal Insurer) Split(IEnumerable<(Guid? PartyId, decimal Outstanding)> invoices, Guid? insurerId) {
        decimal customer = 0, insurer = 0;
        foreach (var (partyId, outstanding) in invoices) {
            // Negative balances are clamped to 0 so that an overpaid invoice cannot offset
            // another. Example: -20 and 50 billed to the customer give a customer share of 50, not
            // 30.
            var owed = Math.Max(outstanding, 0m);
            // Only an exact party match goes to the insurer. Invoices with a null party, or any
            // invoice when there is no insurer, count toward the customer.
            if (insurerId is Guid insurerParty && partyId == insurerParty) {
                insurer += owed;
                continue;
            }
            customer += owed;
        }
        return (customer, insurer);
    }

    /// <summary>
    /// Positive while some of the posted advance is still unapplied. Zero or below means it is used
    /// up, which is what AdvanceSpent tests.
    /// </summary>
    public static decimal AdvanceLeft(JobAdvanceCandidate advance)
        => advance.NetPosted - advance.NetApplied;

    public static bool AdvanceSpent(JobAdvanceCandidate advance)
        => AdvanceLeft(advance) <= 0m;

    /// <summary>
    /// The headroom an advance may still fill on an invoice. A negative tender counts as 0 and the
    /// result never goes below 0. Example: gross 500 with 200 tendered gives 300, and with 600
    /// tendered gives 0.
    /// </summary>
    public static decimal AdvanceRoom(decimal invoiceGross, decimal tendered)
        => Math.Max(invoiceGross - Math.Max(tendered, 0m), 0m);

    /// <summary>
    /// Only an exactly zero header discount allows it; any discount, even negative, blocks it.
    /// </summary>
    public static bool AutoAdvanceAllowed(decimal headerDiscount)
        => headerDiscount == 0m;

    /// <summary>Billable gross of a set of realized lines (id, qty); lines not found on any doc line add nothing.</summary>
    public static async Task<decimal> BillableGrossAsync(NpgsqlConnection conn, NpgsqlTransaction tx, IReadOnlyCollection<(Guid LineId, decimal Qty)> lines, CancellationToken ct) {
        // An empty set returns 0 without querying.
        if (lines.Count == 0) return 0m;
        return await conn.ExecuteScalarAsync<decimal>(new CommandDefinition($"""
SELECT COALESCE(SUM({OpenGrossExpr}), 0)
FROM unnest(@Ids::uuid[], @Qtys::numeric[]) AS x(id, qty)
JOIN doc_line s ON s.id = x.id
""", new { Ids = lines.Select(l => l.LineId).ToArray(), Qtys = lines.Select(l => l.Qty).ToArray() }, tx, cancellationToken: ct));
    }

    /// <summary>The job's live (submitted or amended, not deleted) SI/STI invoices, oldest first.</summary>
    private static async Task<IReadOnlyList<(Guid Id, Guid? PartyId, string DocNo)>> LiveInvoicesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct) {
        // Uses the same live filter as the batched facts query but without branch scoping, oldest
        // first.
        var rows = await conn.QueryAsync<(Guid Id, Guid? PartyId, string DocNo)>(new CommandDefinition("""
SELECT d.id, d.party_id, d.doc_no FROM doc d
WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type IN ('SI', 'STI')
  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
ORDER BY d.doc_date, d.doc_no
""", new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
        return rows.AsList();
    }

    public static async Task<IReadOnlyList<JobInvoiceBalance>> JobInvoiceBalancesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct) {
        var invoices = await LiveInvoicesAsync(conn, tx, companyId, jobId, ct);
        // An invoice with no ledger row gets a balance of 0 through the pre-seeded map.
        var outstanding = await OutstandingBySiAsync(conn, tx, companyId, invoices.Select(i => i.Id).ToArray(), ct);
        return invoices.Select(i => new JobInvoiceBalance(i.Id, i.DocNo, i.PartyId, outstanding.GetValueOrDefault(i.Id))).ToList();
    }

    /// <summary>
    /// Sums only positive balances, so an overpaid invoice does not lower what the job still owes.
    /// </summary>
    public static async Task<decimal> JobOutstandingAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct) {
        decimal total = 0;
        foreach (var invoice in await JobInvoiceBalancesAsync(conn, tx, companyId, jobId, ct))
            total += Math.Max(invoice.Outstanding, 0m);
        return total;
    }

    /// <summary>The job's customer and insurer outstanding; invoices billed to a line payer are left out.</summary>
    public static async Task<(decimal Customer, decimal Insurer)> JobBalancesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct) {
        // ExecuteScalar takes the first row's insurer, or null when the job has no claim.
        var insurerId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
SELECT insurer_party_id FROM garage_insurance_claim
WHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted
ORDER BY row_version DESC LIMIT 1
""", new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
        var invoices = await JobInvoiceBalancesAsync(conn, tx, companyId, jobId, ct);
        // Invoices whose party is one of the job's line payers are excluded from the split.
        // Invoices with a null party always stay in.
        var others = await GarageLinePayer.PayerPartiesAsync(conn, tx, companyId, jobId, ct);
        return Split(invoices
            .Where(i => i.PartyId is not Guid partyId || !others.Contains(partyId))
            .Select(i => (i.PartyId, i.Outstanding)), insurerId);
    }

    /// <summary>
    /// With the exemption only the customer share blocks release. Example: customer 100 and insurer
    /// 400 give 100 when exempt and 500 otherwise.
    /// </summary>
    public static decimal ReleaseBlockingBalance((decimal Customer, decimal Insurer) balances, bool insurerShareExempt)
        => insurerShareExempt ? balances.Customer : balances.Customer + balances.Insurer;

    /// <summary>Payment state of one job invoice: cancelled, paid within tolerance, part paid when settled in part, else unpaid.</summary>
    public static string PaymentStatus(string status, decimal outstanding, bool hasSettlement) {
        // Cancellation is checked first, so a cancelled invoice reports CANCELLED whatever its
        // balance.
        if (string.Equals(status, "CANCELLED", StringComparison.OrdinalIgnoreCase)) return "CANCELLED";
        // Zero and negative balances also fall here, so an overpaid invoice reads PAID. Example:
        // 0.004 gives PAID, while 10 gives PART_PAID with a settlement and UNPAID without one.
        if (outstanding <= PaidTolerance) return "PAID";
        return hasSettlement ? "PART_PAID" : "UNPAID";
    }

    /// <summary>
    /// Visit-level money roll-up over the non-cancelled invoices of a visit; an invoice in
    /// another currency than the base one does not add to the grand total and marks the result mixed.
    /// </summary>
    public static VisitTotalsResult VisitTotals(IEnumerable<VisitInvoice> invoices, string baseCurrency) {
        decimal grand = 0, outstanding = 0;
        var mixed = false;
        foreach (var invoice in invoices) {
            // Cancelled invoices add nothing to either total.
            if (string.Equals(invoice.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase)) continue;
            // The clamped outstanding is added for every live invoice, whatever its currency. Only
            // the grand total is limited to the base currency.
            outstanding += Math.Max(invoice.Outstanding, 0);
            // Currencies are compared trimmed and case-insensitively, so a padded or lower-case
            // code still matches the base currency.
            if (string.Equals(invoice.Currency?.Trim(), baseCurrency?.Trim(), StringComparison.OrdinalIgnoreCase)) grand += invoice.GrandTotal;
            else mixed = true;
        }
        return new VisitTotalsResult(grand, outstanding, mixed);
    }

    /// <summary>
    /// Dapper fills this row by matching the SQL column aliases to the property names. Date arrives
    /// as text already formatted by to_char.
    /// </summary>
    private sealed class InvoiceFactRow {
        public Guid JobId { get; set; }
        public Guid DocId { get; set; }
        public Guid? PartyId { get; set; }
        public string? Currency { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
        public bool HasSettlement { get; set; }
        public bool Stage { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
    }
}
