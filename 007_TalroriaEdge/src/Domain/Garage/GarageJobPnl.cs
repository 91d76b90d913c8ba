using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage;

// Per-job figures, computed on demand from the ledger rather than from stored text:
// - The books: gl_entry rows attributed to the job by gl_entry.job_center_id, summed by the root the CoA
//   places each account in (migration 025). Revenue = INCOME credits − debits; parts cost = EXPENSE
//   debits − credits on COGS accounts or ADJ documents; other cost = the remaining EXPENSE debits −
//   credits. Accounts under any other root feed neither.
// - Parts: approved billable stock lines per job and item, beside the quantities and net revenue of the
//   job's submitted sales invoices (line_total less vat_amt, read from doc_line itself) and the
//   value_delta of its stock ledger rows.
// - Labour: resolved per job elsewhere and folded in by WithLabour; the basis rides along.
public static class GarageJobPnl
{
    public const string Income = "INCOME";
    public const string Expense = "EXPENSE";

    // Margins below this percentage are flagged as low.
    public const decimal LowMarginPct = 15.00m;

    // The P&L of a job from its GL balances by root. Extracted so series P&L can sum sums before
    // computing — per-rung P&Ls do not nest (ledger-hierarchy).
    public static JobPnl Compose(IEnumerable<JobCentreSum> sums)
    {
        decimal revenue = 0, partsCost = 0, otherCost = 0;
        foreach (JobCentreSum s in sums)
        {
            if (s.Root == Income)
            {
                // Income rows add credits less debits, so a credit note booked as a debit lowers
                // revenue and a job can show negative revenue.
                revenue += s.Credit - s.Debit;
            }
            else if (s.Root == Expense)
            {
                if (IsPartsCost(s))
                {
                    // Expense rows add debits less credits; a net credit, such as a return, makes
                    // this figure negative instead of being dropped.
                    partsCost += s.Debit - s.Credit;
                }
                else
                {
                    otherCost += s.Debit - s.Credit;
                }
            }
        }

        // Worked example: revenue 1000, parts 400 and other 300 give a total cost of 700, a gross
        // profit of 300 and 30.0 from Pct1.
        decimal totalCost = partsCost + otherCost, grossProfit = revenue - totalCost;
        decimal? pct = GarageReportMath.Pct1(grossProfit, revenue);
        // The flag follows the lifted comparison: a null percentage gives false, so a job with no
        // computed margin is never flagged as low.
        return new JobPnl(revenue, partsCost, otherCost, totalCost, grossProfit, pct, pct is < LowMarginPct);
    }

    // The margin once the labour cost comes on top of the GL's costs; the percentage is computed
    // over the combined cost. The basis rides along.
    public static JobMargin WithLabour(JobPnl books, decimal labourCost, string basis)
    {
        // Labour comes on top of the cost from the books, so the margin can drop below the flag
        // even when Compose reported none.
        decimal totalCost = books.TotalCost + labourCost, grossProfit = books.Revenue - totalCost;
        decimal? pct = GarageReportMath.Pct1(grossProfit, books.Revenue);
        return new JobMargin(books.Revenue, books.PartsCost, books.OtherCost, labourCost, totalCost,
            grossProfit, pct, pct is < LowMarginPct, basis);
    }

    // Worst-basis rule in one step: sums plus the labour results compose the margin in one place.
    public static JobMargin WithLabour(IEnumerable<JobCentreSum> sums, IEnumerable<JobLabourResult> labour)
    {
        JobLabourResult[] resolved = labour.ToArray();
        // The labour array is read twice, once for the cost sum and once for the basis, so it is
        // materialised to enumerate the source only once.
        return WithLabour(Compose(sums), labourCost: resolved.Sum(l => l.Cost),
            basis: JobLabourCost.Worst(resolved.Select(l => l.Basis)));
    }

    // COGS, own or purchased stock — and an ADJ document counts as stock too.
    public static bool IsPartsCost(JobCentreSum s) =>
        string.Equals(s.AccountType, "COGS", StringComparison.OrdinalIgnoreCase)
        || s.DocType == "ADJ";

    // The hide-when-empty point (F.2a): something was invoiced, yet no revenue reached the books.
    public static bool RevenueMissing(JobPnl pnl, decimal invoicedGross) =>
        invoicedGross > 0 && pnl.Revenue == 0;

    // Sums of non-deleted gl_entry rows on non-deleted docs for the given job-centre ids, INCOME and
    // EXPENSE roots only — one query whatever the page size.
    public static async Task<IReadOnlyList<JobCentreSum>> LoadSumsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> centreIds,
        CancellationToken ct)
    {
        // With no ids there is nothing to ask for, so the query is skipped and an empty list comes
        // back.
        if (centreIds.Count == 0)
        {
            return [];
        }

        const string Sql = """
            SELECT g.job_center_id AS CentreId, a.root AS Root, a.account_type AS AccountType, d.doc_type AS DocType,
                   SUM(g.debit) AS Debit, SUM(g.credit) AS Credit
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            JOIN doc d ON d.id = g.doc_id AND NOT d.is_deleted
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted
              AND g.job_center_id = ANY(@CentreIds) AND a.root IN ('INCOME', 'EXPENSE')
            GROUP BY g.job_center_id, a.root, a.account_type, d.doc_type
            """;
        // Ids are deduplicated before being bound as an array for the ANY match; grouping on root,
        // account type and doc type keeps apart the rows that Compose splits into parts and other
        // cost.
        return (await conn.QueryAsync<JobCentreSum>(new CommandDefinition(Sql,
            new { CompanyId = companyId, CentreIds = centreIds.Distinct().ToArray() },
            tx, cancellationToken: ct))).AsList();
    }

    // Loads the P&L for a set of job centre ids — one query total whatever the page size.
    public static async Task<IReadOnlyDictionary<Guid, JobPnl>> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> centreIds,
        CancellationToken ct)
    {
        IReadOnlyList<JobCentreSum> sums = await LoadSumsAsync(conn, tx, companyId, centreIds, ct);
        // Sums are grouped by centre so that each requested id is composed from its own rows only.
        Dictionary<Guid, List<JobCentreSum>> byCentre = sums.GroupBy(s => s.CentreId).ToDictionary(g => g.Key, g => g.ToList());
        // Every distinct requested id gets an entry; an id with no ledger rows composes from an
        // empty list to a zero P&L with a null percentage.
        return centreIds.Distinct().ToDictionary(id => id, id => Compose(byCentre.GetValueOrDefault(id) ?? []));
    }

    // Stock parts per job and item: the approved quantity, the invoiced quantity, the adjusted
    // quantity, the invoiced net revenue and the stock value taken out.
    public static async Task<IReadOnlyList<JobPartLine>> PartsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> jobIds,
        IReadOnlyDictionary<Guid, IReadOnlyList<ServiceLineState>> states, string baseCurrency,
        CancellationToken ct)
    {
        if (jobIds.Count == 0)
        {
            return [];
        }

        // The same argument object feeds all three queries, so Base is bound even where the SQL
        // never uses it.
        var args = new { CompanyId = companyId, JobIds = jobIds.Distinct().ToArray(), Base = baseCurrency };

        // Stock lines only — the parts table shows parts (STOCK), never subwork (SERVICE).
        HashSet<Guid> stockItems = (await conn.QueryAsync<Guid>(new CommandDefinition("""
            SELECT id FROM item WHERE company_id = @CompanyId AND item_type = 'STOCK'
              AND id IN (SELECT l.item_id FROM doc d JOIN doc_line l ON l.doc_id = d.id
                         WHERE d.company_id = @CompanyId AND (d.id = ANY(@JobIds) OR d.garage_job_id = ANY(@JobIds)))
            """, args, tx, cancellationToken: ct))).ToHashSet();

        // The invoiced map — stock on SI that name the job, base currency only (a foreign-currency
        // bill's totals are account currency, unconvertible per line), submitted or amended.
        IEnumerable<(Guid doc, Guid item, decimal qty, decimal revenue, decimal vat)> invoicedRows =
            await conn.QueryAsync<(Guid, Guid, decimal, decimal, decimal)>(new CommandDefinition("""
                SELECT d.garage_job_id, l.item_id, COALESCE(SUM(l.qty * l.factor), 0), COALESCE(SUM(l.line_total), 0), COALESCE(SUM(l.vat_amt), 0)
                FROM doc d
                JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
                JOIN item i ON i.id = l.item_id AND i.item_type = 'STOCK'
                WHERE d.company_id = @CompanyId AND d.doc_type = 'SI' AND d.garage_job_id = ANY(@JobIds)
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted AND btrim(d.currency) = @Base
                GROUP BY d.garage_job_id, l.item_id
                """, args, tx, cancellationToken: ct));
        // The SQL groups by job and item, so each key appears once and ToDictionary will not meet
        // duplicates.
        Dictionary<(Guid, Guid), (Guid Doc, Guid Item, decimal Qty, decimal Revenue, decimal Vat)> invoiced =
            invoicedRows.ToDictionary(r => (r.Item1, r.Item2));

        // The stock side: the job's non-draft SI and ADJ stock ledger rows (any item kind); the
        // quantity is out minus in on ADJ rows only, the value is the summed value_delta.
        IEnumerable<(Guid doc, Guid item, decimal qty, decimal value)> stockRows =
            await conn.QueryAsync<(Guid, Guid, decimal, decimal)>(new CommandDefinition("""
                SELECT d.garage_job_id, s.item_id,
                       COALESCE(SUM(s.qty_out - s.qty_in) FILTER (WHERE d.doc_type = 'ADJ'), 0),
                       COALESCE(SUM(s.value_delta), 0)
                FROM doc d
                JOIN stock_ledger s ON s.doc_id = d.id AND NOT s.is_deleted
                WHERE d.company_id = @CompanyId AND d.doc_type IN ('SI', 'ADJ') AND d.garage_job_id = ANY(@JobIds)
                  AND d.status <> 'DRAFT' AND NOT d.is_deleted
                GROUP BY d.garage_job_id, s.item_id
                """, args, tx, cancellationToken: ct));
        // Stock quantity counts only ADJ rows, out minus in, while value sums value_delta over SI
        // and ADJ rows alike.
        Dictionary<(Guid, Guid), (Guid Doc, Guid Item, decimal Qty, decimal Value)> stock =
            stockRows.ToDictionary(r => (r.Item1, r.Item2));

        // The approved billable stock lines, summed per job and item; every key from the three maps
        // gets a row.
        var approved = new Dictionary<(Guid, Guid), decimal>();
        foreach ((Guid job, IReadOnlyList<ServiceLineState> list) in states)
        {
            // Only billable lines whose item is in the stock set are counted, so service items and
            // lines without an item are left out.
            foreach (ServiceLineState line in list.Where(s => s.Billable && s.Line.ItemId is { } id && stockItems.Contains(id)))
            {
                (Guid, Guid) key = (job, line.Line.ItemId!.Value);
                // Quantities from several approved lines on the same job and item add up under one
                // key.
                approved[key] = approved.GetValueOrDefault(key) + line.Line.Qty;
            }
        }

        // The key union means a part that is only approved, only invoiced or only moved in stock
        // still gets a row, with zeros filled in for the missing sides.
        return approved.Keys.Concat(invoiced.Keys).Concat(stock.Keys).Distinct()
            .Select(k =>
            {
                var inv = invoiced.GetValueOrDefault(k);
                var stk = stock.GetValueOrDefault(k);
                // Net revenue is line_total less vat_amt. The stock value is negated, so an
                // outflow recorded as a negative value_delta reads as a positive cost.
                return new JobPartLine(k.Item1, k.Item2, approved.GetValueOrDefault(k), inv.Qty, stk.Qty,
                    inv.Revenue - inv.Vat, -stk.Value);
            })
            .ToList();
    }

    // Non-parts costs booked against garage jobs: non-COGS EXPENSE entries on job centres tied to a
    // job, ADJ documents excluded, netted per document, job and account. Filters by date range, job,
    // supplier (id or code), branch access and a search term.
    public static async Task<IReadOnlyList<JobSubworkLine>> SubworkAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DateOnly? from, DateOnly? to,
        Guid? jobId, string supplier, string? q, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds,
        CancellationToken ct)
    {
        // A supplier that parses as a Guid filters by party id; any other non-blank text is used
        // as a case-insensitive supplier code.
        Guid? supplierId = Guid.TryParse(supplier, out Guid sid) ? sid : null;
        // The description is the smallest non-blank narration in each group, falling back to the
        // account name when every narration is blank.
        IEnumerable<SubworkRow> rows = await conn.QueryAsync<SubworkRow>(new CommandDefinition("""
            SELECT d.id AS DocId, d.doc_type AS DocType, d.doc_no AS DocNo, d.doc_date AS DocDate, c.garage_job_id AS JobId, c.code AS JobNo,
                   v.plate_display AS Plate, sp.name AS Supplier, a.code AS AccountCode,
                   COALESCE(min(NULLIF(btrim(g.narration), '')), a.name) AS Description,
                   SUM(g.debit) AS Debit, SUM(g.credit) AS Credit
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id AND a.root = 'EXPENSE' AND a.account_type IS DISTINCT FROM 'COGS'
            JOIN doc d ON d.id = g.doc_id AND NOT d.is_deleted AND d.doc_type <> 'ADJ'
            JOIN job_center c ON c.id = g.job_center_id AND c.garage_job_id IS NOT NULL
            JOIN doc jc ON jc.id = c.garage_job_id
            LEFT JOIN garage_vehicle v ON v.id = jc.garage_vehicle_id
            LEFT JOIN party sp ON sp.id = d.party_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted
              AND (@From::date IS NULL OR d.doc_date >= @From::date)
              AND (@To::date IS NULL OR d.doc_date <= @To::date)
              AND (@JobId::uuid IS NULL OR c.garage_job_id = @JobId::uuid)
              AND (@SupplierId::uuid IS NULL OR d.party_id = @SupplierId::uuid)
              AND (@SupplierCode::text IS NULL OR upper(sp.code) = upper(@SupplierCode))
              AND (@AllBranches OR jc.branch_id = ANY(@AllowedBranchIds))
              AND (@Q::text IS NULL
                   OR upper(d.doc_no) LIKE @QUpper ESCAPE '\' OR upper(c.code) LIKE @QUpper ESCAPE '\'
                   OR lower(COALESCE(g.narration, '')) LIKE @QLower ESCAPE '\' OR lower(a.name) LIKE @QLower ESCAPE '\'
                   OR lower(COALESCE(sp.name, '')) LIKE @QLower ESCAPE '\')
            GROUP BY d.id, d.doc_type, d.doc_no, d.doc_date, c.garage_job_id, c.code, v.plate_display, sp.name, a.code, a.name
            ORDER BY d.doc_date, d.doc_no, a.code
            """, new
            {
                CompanyId = companyId,
                From = from?.ToDateTime(TimeOnly.MinValue),
                To = to?.ToDateTime(TimeOnly.MinValue),
                JobId = jobId,
                SupplierId = supplierId,
                SupplierCode = supplierId is null && !string.IsNullOrWhiteSpace(supplier) ? supplier.Trim() : null,
                AllBranches = allBranches,
                AllowedBranchIds = allowedBranchIds.ToArray(),
                Q = string.IsNullOrWhiteSpace(q) ? null : q.Trim(),
                QUpper = string.IsNullOrWhiteSpace(q) ? null : "%" + GarageAccess.LikeEscape(q.Trim().ToUpperInvariant()) + "%",
                QLower = string.IsNullOrWhiteSpace(q) ? null : "%" + GarageAccess.LikeTerm(q) + "%",
            }, tx, cancellationToken: ct));

        // The amount is debit less credit, so a credit-only entry comes through as a negative
        // cost.
        return rows.Select(r => new JobSubworkLine(r.DocId, r.DocType, r.DocNo, DateOnly.FromDateTime(r.DocDate),
            r.JobId, r.JobNo, r.Plate, r.Supplier, r.Description, r.AccountCode, r.Debit - r.Credit)).ToList();
    }

    private sealed class SubworkRow
    {
        public Guid DocId { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public DateTime DocDate { get; set; }
        public Guid JobId { get; set; }
        public string JobNo { get; set; } = "";
        public string? Plate { get; set; }
        public string? Supplier { get; set; }
        public string AccountCode { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }
}
