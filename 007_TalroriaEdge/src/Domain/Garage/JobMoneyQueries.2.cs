namespace Talroria.Edge.Domain.Garage;

using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;

/// <summary>
/// The job's money, from live SI gl_entry rows only (doc_type = 'SI' AND status IN SUBMITTED/AMENDED AND NOT is_deleted) --
/// never doc.paid_amount.
/// Split by the recipient of each invoice's outstanding, read off the header party: a locked claim's insurer-invoice counts as
/// insurerReceivables, the customer-invoice as customerReceivables; job still in estimate (no claim row yet) files everything
/// customer-side.
/// </summary>
public static class JobMoneyQueries
{
    /// <summary>Per-job money facts for a batch of jobs: one query for the invoices of all requested jobs, one batched outstanding
    /// and one claim read -- no N+1.</summary>
    public static async Task<IReadOnlyDictionary<Guid, JobMoneyFacts>> JobMoneyFactsManyAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> jobIds, CancellationToken ct,
        bool allBranches = true, IReadOnlyCollection<Guid>? allowedBranchIds = null)
    {
        var result = new Dictionary<Guid, JobMoneyFacts>();
        // An empty request skips all queries, including the claim-table probe.
        if (jobIds.Count == 0) return result;
        // Duplicates are dropped so each job gets one entry and the ANY() arrays stay minimal.
        var ids = jobIds.Distinct().ToArray();

        // One row per live invoice across every requested job. The branch predicate is inside the query, not applied after it.
        var invoices = (await conn.QueryAsync<InvoiceFactRow>(new CommandDefinition(
            $"""
            SELECT d.garage_job_id AS JobId, d.id AS DocId, d.doc_no AS DocNo, d.party_id AS PartyId,
                   to_char(d.doc_date, 'YYYY-MM-DD') AS Date, btrim(d.currency) AS Currency,
                   d.grand_total AS GrandTotal, d.taxable AS Taxable, d.vat_total AS Vat,
                   {HasSettlementSql} AS HasSettlement
            FROM doc d
            WHERE d.company_id = @CompanyId AND d.garage_job_id = ANY(@JobIds) AND d.doc_type = 'SI'
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
            ORDER BY d.doc_date, d.doc_no
            """,
            new { CompanyId = companyId, JobIds = ids, AllBranches = allBranches,
                  AllowedBranchIds = (allowedBranchIds ?? Array.Empty<Guid>()).ToArray() }, tx, cancellationToken: ct))).AsList();

        // One batched outstanding over the union of invoices.
        var outstanding = await OutstandingBySiAsync(conn, tx, companyId,
            invoices.Select(i => i.DocId).ToArray(), ct);

        // The job's locked insurer, if any - one read for the whole batch.
        var insurers = new Dictionary<Guid, Guid>();
        // Guarded: an absent claim table just means "no locked insurer" here.
        if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition("SELECT to_regclass('garage_insurance_claim') IS NOT NULL",
                transaction: tx, cancellationToken: ct)))
        {
            // Rows come back ordered by row_version, and the loop below overwrites per job, so
            // when a job has several live claims the insurer of the highest row_version wins.
            var claimRows = await conn.QueryAsync<(Guid JobId, Guid InsurerPartyId)>(new CommandDefinition(
                """
                SELECT garage_job_id, insurer_party_id FROM garage_insurance_claim
                WHERE company_id = @CompanyId AND garage_job_id = ANY(@JobIds) AND NOT is_deleted
                ORDER BY row_version
                """,
                new { CompanyId = companyId, JobIds = ids }, tx, cancellationToken: ct));
            // The indexer assignment, not Add, is what lets a later claim row replace an earlier
            // one for the same job without throwing.
            foreach (var (jobId, insurerPartyId) in claimRows) insurers[jobId] = insurerPartyId;
        }

        // Grouping keeps the query's date and number order inside each job's list.
        var byJob = invoices.GroupBy(i => i.JobId).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var jobId in ids)
        {
            // A requested job with no live invoices still gets an entry, with no facts and zero on
            // both sides. The map has every distinct requested id.
            var rows = byJob.GetValueOrDefault(jobId) ?? new List<InvoiceFactRow>();
            var facts = rows.Select(i => new JobInvoiceFact(jobId, i.DocId, i.DocNo, i.PartyId, i.Date,
                (i.Currency ?? ""), i.GrandTotal, i.Taxable, i.Vat, outstanding.GetValueOrDefault(i.DocId), i.HasSettlement)).ToList();
            // A job with no claim row passes a null insurer, so Split files every invoice
            // customer-side. This holds even when an invoice's party is the insurer on another
            // job.
            var (cust, ins) = Split(facts.Select(f => (f.PartyId, f.Outstanding)), insurers.TryGetValue(jobId, out var ip) ? ip : null);
            result[jobId] = new JobMoneyFacts(facts, cust, ins);
        }
        return result;
    }

    /// <summary>The job's live invoices read off doc's garage_job_id header. ONE query.</summary>
    private static async Task<IReadOnlyList<(Guid SiId, Guid? PartyId, string DocNo)>> LiveInvoicesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct) =>
        (await conn.QueryAsync<(Guid SiId, Guid? PartyId, string DocNo)>(new CommandDefinition(
            """
            SELECT d.id, d.party_id, d.doc_no FROM doc d
            WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type = 'SI'
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
            ORDER BY d.doc_date, d.doc_no
            """,
            new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct))).AsList();

    /// <summary>The job's live SIs, each with what it still has not collected on the receivable account, by document number and party.</summary>
    public static async Task<IReadOnlyList<JobInvoiceBalance>> JobInvoiceBalancesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        var invoices = await LiveInvoicesAsync(conn, tx, companyId, jobId, ct);
        var outstanding = await OutstandingBySiAsync(conn, tx, companyId, invoices.Select(i => i.SiId).ToArray(), ct);
        // A live invoice with no receivable movement shows zero because OutstandingBySiAsync
        // pre-fills every id.
        return invoices.Select(i => new JobInvoiceBalance(i.SiId, i.DocNo, i.PartyId, outstanding.GetValueOrDefault(i.SiId))).ToList();
    }

    /// <summary>Sum of the non-negative balances on the job's live SIs.</summary>
    public static async Task<decimal> JobOutstandingAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        // A job with no live invoices returns zero.
        decimal total = 0;
        foreach (var balance in await JobInvoiceBalancesAsync(conn, tx, companyId, jobId, ct))
            total += Math.Max(balance.Outstanding, 0m);
        return total;
    }

    /// <summary>The job's balance split by recipient: the customer's share and the locked insurer's share.</summary>
    public static async Task<(decimal Customer, decimal Insurer)> JobBalancesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        // The job's locked insurer (if any) decides the split.
        var insurerId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT insurer_party_id FROM garage_insurance_claim\r\nWHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted\r\nORDER BY row_version DESC LIMIT 1",
            new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
        // This path reads the claim table directly without the to_regclass guard used in the
        // batched variant, so it expects garage_insurance_claim to exist.
        var invoices = await JobInvoiceBalancesAsync(conn, tx, companyId, jobId, ct);
        return Split(invoices.Select(i => (i.PartyId, i.Outstanding)), insurerId);
    }

    /// <summary>The figure that blocks a release: the customer share alone when the insurer share is exempt, otherwise the total.</summary>
    public static decimal ReleaseBlockingBalance((decimal Customer, decimal Insurer) balances, bool insurerShareExempt) =>
        insurerShareExempt ? balances.Customer : balances.Customer + balances.Insurer;

    /// <summary>The `PAID`/`PART_PAID`/`UNPAID` band, computed from the outstanding: within tolerance is paid, outstanding with NO
    /// settlement at all is UNPAID, everything in between PART_PAID. A cancelled document reads CANCELLED.</summary>
    public static string PaymentStatus(string status, decimal outstanding, bool hasSettlement) =>
        string.Equals(status, "CANCELLED", StringComparison.OrdinalIgnoreCase) ? "CANCELLED"
        : outstanding <= PaidTolerance ? "PAID"
        : (hasSettlement ? "PART_PAID" : "UNPAID");

    /// <summary>
    /// Half a cent. An outstanding at or below this reads PAID, which absorbs rounding left from
    /// two-decimal postings. The same threshold appears as a literal 0.005 in HasSettlementSql.
    /// </summary>
    public const decimal PaidTolerance = 0.005m;

    /// <summary>The company receivable account, or null before its chart exists (a brand-new tenant owes nothing anywhere).</summary>
    private static Task<Guid?> ReceivableAccountAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM account
            WHERE company_id = @CompanyId AND account_type = 'Receivable' AND NOT is_group AND NOT is_deleted
            ORDER BY code LIMIT 1
            """, new { CompanyId = companyId }, tx, cancellationToken: ct));

    /// <summary>One receivable balance (debit - credit) per requested SI id in ONE set operation (no N+1). ALL requested ids are
    /// present in the result (0 when settled/unposted or when the company has no receivable account).</summary>
    public static async Task<IReadOnlyDictionary<Guid, decimal>> OutstandingBySiAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> siIds, CancellationToken ct)
    {
        var result = new Dictionary<Guid, decimal>();
        // An empty request returns an empty map without touching the database; this is the one
        // case where the result has no entries.
        if (siIds.Count == 0) return result;
        var receivable = await ReceivableAccountAsync(conn, tx, companyId, ct);
        // Every requested id is seeded with zero before the receivable check, so callers can index
        // the result for any id they passed. This holds even when the query returns no row for it,
        // which happens for a deleted or another company's doc.
        foreach (var id in siIds) result[id] = 0m;
        // Without a receivable account there is nothing to sum against @AccountId, so the
        // zero-filled map is the answer.
        if (receivable is null) return result;
        foreach (var (id, outstanding) in await conn.QueryAsync<(Guid Id, decimal Outstanding)>(new CommandDefinition(
            $"""
            SELECT d.id AS Id, {OutstandingExpr} AS Outstanding
            FROM doc d
            WHERE d.company_id = @CompanyId AND d.id = ANY(@Ids) AND NOT d.is_deleted
            """,
            new { CompanyId = companyId, AccountId = receivable, Ids = siIds.ToArray() }, tx, cancellationToken: ct)))
            result[id] = outstanding;
        return result;
    }

    /// <summary>Totals over live invoices: what was invoiced, what is still outstanding and what was received.</summary>
    public static (decimal Invoiced, decimal Outstanding, decimal Received) InvoicedReceived(
        IEnumerable<(decimal Invoiced, decimal Received)> liveInvoices)
    {
        decimal invoiced = 0, received = 0;
        foreach (var (amount, paid) in liveInvoices)
        {
            invoiced += amount;
            received += paid;
        }
        // Outstanding here is plain invoiced less received, with no clamping. Example: invoiced
        // 300 and received 320 give -20.
        return (invoiced, invoiced - received, received);
    }

    /// <summary>The gross of an SI line weighted by the executed qty: a zero-qty line bills nothing.</summary>
    private const string OpenGrossExpr =
        "CASE WHEN s.qty = 0 THEN 0 ELSE round(s.line_total * x.qty / s.qty, 2) END";

    /// <summary><b>Open</b> live garage invoices: every live SUBMITTED/AMENDED SI linked to a garage job that still carries a
    /// receivable balance above the paid tolerance, with that balance (debit - credit on the company receivable account).
    /// Returns an empty list when the company has no receivable account yet. Branch-scoped when scoping is on; ordered by
    /// document date and number.</summary>
    public static async Task<IReadOnlyList<(Guid SiId, decimal Outstanding)>> OpenGarageInvoicesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, bool allBranches,
        IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
    {
        // A company without a receivable account has no ledger balance to report, so the list is
        // empty rather than every invoice at full value.
        var receivable = await ReceivableAccountAsync(conn, tx, companyId, ct);
        if (receivable is null) return Array.Empty<(Guid SiId, decimal Outstanding)>();
        return (await conn.QueryAsync<(Guid SiId, decimal Outstanding)>(new CommandDefinition(
            $"""
            SELECT x.id AS SiId, x.outstanding AS Outstanding
            FROM (SELECT d.id, d.doc_date, d.doc_no, {OutstandingExpr} AS outstanding
                  FROM doc d
                  WHERE d.company_id = @CompanyId AND d.doc_type = 'SI' AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
                    AND {GarageSql.ReportedSiLink("d")}
                    AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))) x
            WHERE x.outstanding > @Tolerance
            ORDER BY x.doc_date, x.doc_no
            """,
            new { CompanyId = companyId, AccountId = receivable, AllBranches = allBranches,
                  AllowedBranchIds = allowedBranchIds.ToArray(), Tolerance = PaidTolerance }, tx, cancellationToken: ct))).AsList();
    }

    /// <summary>A job's invoices split by the rail their outstanding sits on, keyed off the invoice's own header party id compared
    /// to the job's locked insurer. Negative balances count as zero. No locked insurer (still in estimate) files everything
    /// customer-side.</summary>
    private static (decimal Customer, decimal Insurer) Split(
        IEnumerable<(Guid? PartyId, decimal Outstanding)> invoices, Guid? insurerId)
    {
        decimal customer = 0, insurer = 0;
        foreach (var (partyId, outstanding) in invoices)
        {
            // Negative balances, such as an overpaid or credited invoice, are clamped to zero.
            // This stops a credit on one invoice from reducing what another invoice still owes.
            // Example: balances 100 and -30 split as 100, not 70.
            var owed = Math.Max(outstanding, 0m);
            // Only an exact party match to the locked insurer goes insurer-side; a null party id
            // never matches, so it lands customer-side.
            if (insurerId is Guid ins && partyId == ins) insurer += owed; else customer += owed;
        }
        return (customer, insurer);
    }

    /// <summary>What is left of an advance: posted less applied.</summary>
    public static decimal AdvanceLeft(JobAdvanceCandidate advance) =>
        advance.NetPosted - advance.NetApplied;

    /// <summary>
    /// Zero or below counts as spent, so an over-applied advance, where applied exceeds posted, is
    /// also treated as used up.
    /// </summary>
    public static bool AdvanceSpent(JobAdvanceCandidate advance) => AdvanceLeft(advance) <= 0m;

    /// <summary>Room on an invoice above the advances already tendered on it: promote only what the invoice still lacks.</summary>
    public static decimal AdvanceRoom(decimal invoiceGross, decimal tendered) => Math.Max(invoiceGross - Math.Max(tendered, 0m), 0m);

    /// <summary>Advances are applied automatically only when the invoice carries no header discount.</summary>
    public static bool AutoAdvanceAllowed(decimal headerDiscount) => headerDiscount == 0m;

    /// <summary>The ONE outstanding column SQL: the receivable-account gl_entry balance (debit - credit) posted on the invoice,
    /// less what was posted against it, for the account passed in @AccountId. Expects the invoice aliased d.</summary>
    private const string OutstandingExpr =
        "(COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g\r\n           WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)\r\n - COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g\r\n             WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0))";

    /// <summary>The settlement band: a live non-credit payment with a positive amount, a receivable allocation against the invoice,
    /// or a customer-advance allocation from it. ONE SQL expression spliced in verbatim wherever the band is computed; expects the
    /// invoice aliased d.</summary>
    internal const string HasSettlementSql =
        "(EXISTS (SELECT 1 FROM doc_payment pay WHERE pay.doc_id = d.id AND pay.mode <> 'CREDIT' AND pay.amount > 0 AND NOT pay.is_deleted)\r\n OR ABS(COALESCE((SELECT SUM(k.credit - k.debit) FROM gl_entry k JOIN account kac ON kac.id = k.account_id\r\n                  WHERE k.against_doc_id = d.id AND kac.account_type = 'Receivable' AND NOT k.is_deleted), 0)) > 0.005\r\n OR ABS(COALESCE((SELECT SUM(k.debit - k.credit) FROM gl_entry k JOIN account kac ON kac.id = k.account_id\r\n                  WHERE k.doc_id = d.id AND k.against_doc_id IS NOT NULL AND kac.account_type = 'CustomerAdvance' AND NOT k.is_deleted), 0)) > 0.005)";

    /// <summary>The gross billable value of the given lines at their executed qty, in ONE query over doc_line.</summary>
    public static async Task<decimal> BillableGrossAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        IReadOnlyCollection<(Guid LineId, decimal Qty)> lines, CancellationToken ct)
    {
        if (lines.Count == 0) return 0m;
        return await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            $"SELECT COALESCE(SUM({OpenGrossExpr}), 0)\r\nFROM unnest(@Ids::uuid[], @Qtys::numeric[]) AS x(id, qty)\r\nJOIN doc_line s ON s.id = x.id",
            new { Ids = lines.Select(l => l.LineId).ToArray(), Qtys = lines.Select(l => l.Qty).ToArray() }, tx, cancellationToken: ct));
    }

    /// <summary>The gross billable value per job for a batch of lines, in ONE grouped query; every job in the batch is present (0 when
    /// none of its lines bill anything).</summary>
    public static async Task<IReadOnlyDictionary<Guid, decimal>> BillableGrossByJobAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        IReadOnlyCollection<(Guid JobId, Guid LineId, decimal Qty)> lines, CancellationToken ct)
    {
        // Every job id is seeded with zero first, so a job whose lines all miss doc_line or bill
        // nothing still appears. For an empty batch the map is empty.
        var result = lines.Select(l => l.JobId).Distinct().ToDictionary(id => id, _ => 0m);
        if (lines.Count == 0) return result;
        foreach (var (jobId, gross) in await conn.QueryAsync<(Guid JobId, decimal Gross)>(new CommandDefinition(
            $"""
            SELECT x.job AS JobId, COALESCE(SUM({OpenGrossExpr}), 0) AS Gross
            FROM unnest(@Jobs::uuid[], @Ids::uuid[], @Qtys::numeric[]) AS x(job, id, qty)
            JOIN doc_line s ON s.id = x.id
            GROUP BY x.job
            """,
            new { Jobs = lines.Select(l => l.JobId).ToArray(), Ids = lines.Select(l => l.LineId).ToArray(),
                  Qtys = lines.Select(l => l.Qty).ToArray() }, tx, cancellationToken: ct)))
            result[jobId] = gross;
        return result;
    }

    /// <summary>The visit totals over its non-cancelled SIs: INVOICE sums the grand totals in the base currency, DUE is each SI's own
    /// non-negative outstanding exactly once. Differing currencies are not summable, so an SI in another currency (compared trimmed
    /// and case-insensitive) flags the set as mixed instead of being added.</summary>
    public static VisitTotalsResult VisitTotals(IEnumerable<VisitInvoice> invoices, string baseCurrency)
    {
        decimal invoiceTotal = 0, invoicesToFollow = 0;
        bool mixed = false;
        foreach (var invoice in invoices)
            if (!string.Equals(invoice.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase))
            {
                // DUE adds every non-cancelled invoice regardless of currency. Only INVOICE is
                // restricted to the base currency.
                invoicesToFollow += Math.Max(invoice.Outstanding, 0m);
                // Trim and a case-insensitive compare make ' usd' and 'USD' equal. A null currency
                // matches only a null base currency, since both trim to null.
                if (string.Equals(invoice.Currency?.Trim(), baseCurrency?.Trim(), StringComparison.OrdinalIgnoreCase)) invoiceTotal += invoice.GrandTotal;
                else mixed = true;
            }
        // When mixed is true, INVOICE covers only the base-currency invoices and is not the full
        // visit total.
        return new(invoiceTotal, invoicesToFollow, mixed);
    }

    private sealed class InvoiceFactRow
    {
        public Guid JobId { get; set; }
        public Guid DocId { get; set; }
        public Guid? PartyId { get; set; }
        public string? Currency { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
        public bool HasSettlement { get; set; }
        /// <summary>
        /// Initialised to empty so the non-nullable string holds a value when a column comes back
        /// null.
        /// </summary>
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
    }
}
