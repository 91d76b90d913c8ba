using System.Data;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// One candidate advance's outcome against an invoice: the net amount applied, or the reason it was skipped.
public sealed record JobAdvancePick(
    Guid DocId, string DocNo, string Date, decimal Gross, decimal Amount, string? Reason);

/// Candidate loading + the FIFO applicator.
public static class JobAdvancePicker
{
    public const string Fcy = "FCY";
    public const string PartlyApplied = "PARTLY_APPLIED";
    public const string NoneLeft = "NONE_LEFT";
    public const string ExceedsInvoice = "EXCEEDS_INVOICE";

    public static decimal TotalGross(IEnumerable<JobAdvanceCandidate> advances) => advances.Sum(a => a.Gross);

    /// Advances for one job and party, oldest first; empty when the company's CustomerAdvance account isn't seeded.
    public static async Task<IReadOnlyList<JobAdvanceCandidate>> LoadCandidatesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, Guid partyId,
        CancellationToken ct)
    {
        // The lowest-coded active, non-group CustomerAdvance account is the one used. Ledger sums
        // below count only entries on that account.
        var accountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM account
            WHERE company_id = @CompanyId AND account_type = 'CustomerAdvance'
              AND NOT is_group AND is_active AND NOT is_deleted
            ORDER BY code LIMIT 1
            """, new { CompanyId = companyId }, tx, cancellationToken: ct));
        if (accountId is null) return Array.Empty<JobAdvanceCandidate>();

        var rows = await conn.QueryAsync<JobAdvanceCandidate>(new CommandDefinition("""
            SELECT d.id AS DocId, d.doc_no AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
                   btrim(d.currency) AS Currency, d.fx_rate AS FxRate, d.grand_total AS Gross,
                   COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g
                             WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0) AS NetPosted,
                   COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
                             WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0) AS NetApplied
            FROM doc d
            WHERE d.company_id = @CompanyId AND d.doc_type = 'ADR' AND d.garage_job_id = @JobId AND d.party_id = @PartyId
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
            ORDER BY d.doc_date, d.posted_at, d.doc_no
            """, new { CompanyId = companyId, JobId = jobId, PartyId = partyId, AccountId = accountId }, tx, cancellationToken: ct));
        return rows.AsList();
    }

    /// Same candidate set for a batch of jobs in ONE round trip — the ledger + invoice-list
    /// pickups. Every requested job gets an entry (empty list when it has no valid advances).
    public static async Task<IReadOnlyDictionary<Guid, IReadOnlyList<JobAdvanceCandidate>>> LoadCandidatesManyAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        IReadOnlyCollection<Guid> jobIds, CancellationToken ct)
    {
        // Duplicate ids are collapsed up front, so every distinct requested job has an entry even
        // when no rows come back for it.
        var result = jobIds.Distinct().ToDictionary(id => id, _ => (IReadOnlyList<JobAdvanceCandidate>)new List<JobAdvanceCandidate>());
        if (result.Count == 0) return result;

        var accountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM account
            WHERE company_id = @CompanyId AND account_type = 'CustomerAdvance'
              AND NOT is_group AND is_active AND NOT is_deleted
            ORDER BY code LIMIT 1
            """, new { CompanyId = companyId }, tx, cancellationToken: ct));
        if (accountId is null) return result;

        var rows = await conn.QueryAsync<ManyRow>(new CommandDefinition("""
            SELECT d.garage_job_id AS JobId, d.id AS DocId, d.doc_no AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
                   btrim(d.currency) AS Currency, d.fx_rate AS FxRate, d.grand_total AS Gross,
                   COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g
                             WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0) AS NetPosted,
                   COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
                             WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0) AS NetApplied
            FROM doc d
            JOIN doc j ON j.id = d.garage_job_id AND j.party_id = d.party_id
            WHERE d.company_id = @CompanyId AND d.doc_type = 'ADR' AND d.garage_job_id = ANY(@JobIds)
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
            ORDER BY d.doc_date, d.posted_at, d.doc_no
            """, new
        {
            CompanyId = companyId,
            JobIds = result.Keys.ToArray(),
            AccountId = accountId
        }, tx, cancellationToken: ct));
        // Row order from the ORDER BY is preserved within each group, so every list stays oldest
        // first.
        foreach (var g in rows.GroupBy(r => r.JobId))
            result[g.Key] = g.Select(r => new JobAdvanceCandidate(
                r.DocId, r.DocNo, r.Date, r.Currency, r.FxRate, r.Gross, r.NetPosted, r.NetApplied)).ToList();
        return result;
    }

    private sealed class ManyRow
    {
        public Guid JobId { get; set; }
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Currency { get; set; } = "";
        public decimal FxRate { get; set; }
        public decimal Gross { get; set; }
        public decimal NetPosted { get; set; }
        public decimal NetApplied { get; set; }
    }

    /// FIFO applicator. Each advance's knock is its net application plus the rounded change in its
    /// VAT slice; when that overfills the invoice remainder the net is cut back on the rounding grid,
    /// and an advance that no longer fits at all is skipped.
    public static (IReadOnlyList<JobAdvancePick> Picked, IReadOnlyList<JobAdvancePick> Skipped) Pick(
        IReadOnlyList<JobAdvanceCandidate> candidates, string invoiceCurrency, string baseCurrency,
        decimal invoiceGross, int dp = 2)
    {
        var picked = new List<JobAdvancePick>();
        var skipped = new List<JobAdvancePick>();
        decimal applied = 0;
        // One over ten to the dp: dp = 2 gives a step of 0.01; dp must be non-negative and small
        // enough for the power of ten to convert to decimal.
        decimal gridStep = decimal.One / (decimal)Math.Pow(10, dp); // the rounding grid

        foreach (var c in candidates)
        {
            // Net still unused on this advance. It is zero or negative when the advance has been
            // fully applied or over-applied.
            var remaining = c.NetPosted - c.NetApplied;
            string? reason = null;
            // An advance is taken only when it, the invoice and the base currency all match and
            // its rate is exactly 1. Any foreign-currency involvement skips it.
            if (!Same(c.Currency, invoiceCurrency) || !Same(invoiceCurrency, baseCurrency) || c.FxRate != 1m)
                reason = Fcy;
            else if (c.NetPosted <= 0 || remaining <= 0) reason = NoneLeft;
            else if (invoiceGross - applied <= 0) reason = ExceedsInvoice;

            if (reason is not null) { skipped.Add(new JobAdvancePick(c.DocId, c.DocNo, c.Date, c.Gross, 0, reason)); continue; }

            var vat = c.Gross - c.NetPosted;
            // Proportional VAT share for a net amount. Example: gross 120, net posted 100, so vat
            // 20, and net 50 gives 10. NetPosted is greater than zero here because of the NoneLeft
            // check.
            decimal Slice(decimal net) => MoneyMath.Round(vat * net / c.NetPosted, dp);
            // Applying NET on top of what this advance already settled posts the net plus the rounded VAT delta.
            decimal Knock(decimal net) => net + Slice(c.NetApplied + net) - Slice(c.NetApplied);
            // Net application, capped so the whole knock (net + its VAT slice) fits.
            decimal Cap(decimal net)
            {
                var room = invoiceGross - applied;
                if (Knock(net) <= room) return net;
                // Starts from the net share of the remaining room, floored to the grid. The two
                // loops then correct for rounding of the VAT slice, so the result is the largest
                // grid step whose knock still fits.
                var n = Math.Min(net, Math.Floor(room * c.NetPosted / c.Gross / gridStep) * gridStep);
                while (n > 0 && Knock(n) > room) n -= gridStep;
                while (n + gridStep <= net && Knock(n + gridStep) <= room) n += gridStep;
                return n;
            }
            var apply = Cap(remaining);
            // No grid step fits even though room is left, for example when the remaining room is
            // smaller than one step's knock.
            if (apply <= 0)
            {
                skipped.Add(new JobAdvancePick(c.DocId, c.DocNo, c.Date, c.Gross, 0, ExceedsInvoice));
                continue;
            }
            // The knock includes its VAT delta, so applied tracks the gross consumed and is
            // compared against the gross of the invoice.
            applied += Knock(apply);
            picked.Add(new JobAdvancePick(c.DocId, c.DocNo, c.Date, c.Gross, apply, null));
        }
        return (picked, skipped);
    }

    /// What applying <paramref name="net"/> of an advance knocks off the invoice: the net plus the rounded
    /// change in the advance's VAT slice, the same rule <see cref="Pick"/> applies.
    public static decimal KnockOff(JobAdvanceCandidate c, decimal net, int dp = 2)
    {
        if (c.NetPosted <= 0) return net;
        var vat = c.Gross - c.NetPosted;
        decimal Slice(decimal n) => MoneyMath.Round(vat * n / c.NetPosted, dp);
        return net + Slice(c.NetApplied + net) - Slice(c.NetApplied);
    }

    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
}
