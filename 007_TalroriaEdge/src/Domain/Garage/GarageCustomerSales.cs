/*
 * Builds a per-customer sales report for one company over a date range, filtered to the branches
 * the caller may see. LoadAsync joins the scope fragment from GarageUsage.ScopeSql with its own
 * job-card and receivable queries, then trims the result to the row cap. Total and DaysSince work
 * on the returned rows afterwards, for a summary line and an age column.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Customer sales — who brings in the work, who still owes.
/// Cancelled job cards are left out of the job counts and last visits.
/// </summary>
public sealed record CustomerSalesRow(
    Guid PartyId, string Name, string? Phone,
    int Jobs, int Invoices, decimal Sales, decimal Owes, DateOnly? LastVisit);

public static class GarageCustomerSales
{
    public const string All = "all", Repeat = "repeat", Lapsed = "lapsed";
    public static readonly string[] Views = [All, Repeat, Lapsed];

    public static async Task<(IReadOnlyList<CustomerSalesRow> Rows, bool Truncated)> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        DateOnly from, DateOnly to, DateOnly today, string view,
        bool allBranches, IReadOnlyCollection<Guid> allowed, int maxRows, CancellationToken ct)
    {
        // The lapsed view keeps active customers whose latest visit falls strictly before this
        // point, 183 days back from today.
        var activeCutoff = today.AddDays(-183);
        // The s branch reads m, which the spliced scope fragment must define. It sums sales and
        // counts distinct 'SI' documents. v counts jobs only inside the range but takes last_visit
        // from all dates. o sums the receivable balance over all time, ignoring the range. A party
        // appears only if it has sales or any job card. In the lapsed view the first sort key is
        // constant, so the oldest last visit comes first.
        var sql = "WITH " + GarageUsage.ScopeSql("AND d.doc_date BETWEEN @From::date AND @To::date") + ",\r\n" +
            """
            s AS (
              SELECT m.party_id, COALESCE(SUM(m.sales), 0) AS sales, count(DISTINCT m.doc_id) FILTER (WHERE m.doc_type = 'SI')::int AS invoices
              FROM m WHERE m.party_id IS NOT NULL GROUP BY m.party_id),
            v AS (
              SELECT j.party_id, (count(*) FILTER (WHERE j.doc_date BETWEEN @From::date AND @To::date))::int AS jobs, max(j.doc_date) AS last_visit
              FROM doc j
              WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED', 'AMENDED')
                AND COALESCE(j.workflow_state, '') <> 'CANCELLED' AND (@AllBranches OR j.branch_id = ANY(@Allowed))
              GROUP BY j.party_id),
            o AS (
              SELECT g.party_id, SUM(g.debit - g.credit) AS owes
              FROM gl_entry g
              JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
              JOIN doc gd ON gd.id = g.doc_id AND (@AllBranches OR gd.branch_id = ANY(@Allowed))
              WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND g.party_id IS NOT NULL
              GROUP BY g.party_id)
            SELECT p.id AS PartyId, p.name AS Name, COALESCE(NULLIF(btrim(p.mobile), ''), NULLIF(btrim(p.phone), '')) AS Phone,
                   COALESCE(v.jobs, 0) AS Jobs, COALESCE(s.invoices, 0) AS Invoices, COALESCE(s.sales, 0) AS Sales,
                   COALESCE(o.owes, 0) AS Owes, v.last_visit AS LastVisit
            FROM party p
            LEFT JOIN s ON s.party_id = p.id
            LEFT JOIN v ON v.party_id = p.id
            LEFT JOIN o ON o.party_id = p.id
            WHERE p.company_id = @CompanyId AND NOT p.is_deleted
              AND (s.party_id IS NOT NULL OR v.last_visit IS NOT NULL)
              AND (@View = 'all'
                   OR (@View = 'repeat' AND COALESCE(v.jobs, 0) >= 2)
                   OR (@View = 'lapsed' AND p.is_active AND v.last_visit IS NOT NULL AND v.last_visit < @Cutoff::date))
            ORDER BY CASE WHEN @View = 'lapsed' THEN 0 ELSE COALESCE(s.sales, 0) END DESC, v.last_visit ASC NULLS LAST, p.name
            LIMIT @Limit
            """;
        // Make, PartyId, JobFilter and JobIds are not referenced in this query's own text;
        // they are passed because the GarageUsage.ScopeSql fragment is spliced in ahead of it.
        var rows = (await conn.QueryAsync<Row>(new CommandDefinition(sql, new
        {
            CompanyId = companyId, From = from.ToDateTime(TimeOnly.MinValue), To = to.ToDateTime(TimeOnly.MinValue),
            View = view, Cutoff = activeCutoff.ToDateTime(TimeOnly.MinValue),
            Make = (string?)null, PartyId = (Guid?)null, JobFilter = false, JobIds = Array.Empty<Guid>(),
            AllBranches = allBranches,
            Allowed = allowed.ToArray(), Limit = maxRows + 1
        }, transaction: tx, cancellationToken: ct))).AsList();
        // The query asks for maxRows + 1 rows, so one extra row proves more exist. For example,
        // maxRows 500 fetches up to 501; if 501 arrive, the flag is set and the last row is
        // dropped.
        var truncated = rows.Count > maxRows;
        if (truncated)
            rows.RemoveRange(maxRows, rows.Count - maxRows);
        return (rows.Select(r => new CustomerSalesRow(r.PartyId, r.Name, r.Phone, r.Jobs, r.Invoices, r.Sales, r.Owes,
            r.LastVisit is { } v ? DateOnly.FromDateTime(v) : null)).ToList(), truncated);
    }

    /// <summary>
    /// Sums each numeric column across the rows. It uses Guid.Empty and a null last visit, since
    /// neither has a meaningful total. An empty list gives zeros.
    /// </summary>
    public static CustomerSalesRow Total(IReadOnlyList<CustomerSalesRow> rows) => new(Guid.Empty, "Total", null,
        rows.Sum(r => r.Jobs), rows.Sum(r => r.Invoices), rows.Sum(r => r.Sales), rows.Sum(r => r.Owes), null);

    /// <summary>Days since the last visit (null when there is none), counted in whole days.</summary>
    public static int? DaysSince(DateOnly? lastVisit, DateOnly today) => lastVisit is { } d ? today.DayNumber - d.DayNumber : null;

    #pragma warning disable CS8618
    /// <summary>
    /// Dapper fills this by column alias. LastVisit is read as DateTime and converted to DateOnly
    /// in LoadAsync.
    /// </summary>
    private sealed class Row
    {
        public Guid PartyId { get; set; }
        public string Name { get; set; } = "";
        public string? Phone { get; set; }
        public int Jobs { get; set; }
        public int Invoices { get; set; }
        public decimal Sales { get; set; }
        public decimal Owes { get; set; }
        public DateTime? LastVisit { get; set; }
    }
    #pragma warning restore CS8618
}
