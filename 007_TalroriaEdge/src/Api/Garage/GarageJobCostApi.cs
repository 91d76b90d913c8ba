using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// 9044 - Cost on the job: the job's cost and profit, for the Cost tab. Read-only: sold lines, hours, parts, material,
/// and the shop's cost of it all, plus the counts of technicians without a rate and labour lines without cost.
/// Prices need GarageAccess.CanSeePrices(user); cost, margin and markup are removed server-side unless the user
/// also passes GarageAccess.CanSeeCost(user).
/// </summary>
public static class GarageJobCostApi
{
    /// <summary>Maps GET /garage/jobs/{jobId}/cost.</summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{jobId:guid}/cost", CostAsync);
    }

    /// <summary>GET /garage/jobs/{jobId}/cost - the job's cost view, live (empty as-of).</summary>
    public static Task<IResult> CostAsync(Guid jobId, Talroria.Contracts.IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => CostCoreAsync(jobId, ent, db, scope, null, ct);

    /// <summary>CostCoreAsync.</summary>
    internal static async Task<IResult> CostCoreAsync(Guid jobId, Talroria.Contracts.IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, DateTimeOffset? asOf, CancellationToken ct)
    {
        // Entitlement gate. Runs before any database work.
        var denied = GarageAccess.Gate(ent);
        if (denied is not null) return denied;

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Loads the job under the user's access rules. Any non-null guard result is returned
        // unchanged.
        var (job, jobGuard) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (jobGuard is not null) return jobGuard;
        // Checked after loading the job, so the job guard's answer comes before the prices
        // permission.
        if (!GarageAccess.CanSeePrices(user)) return ApiErrors.Forbidden("Missing permission garage.prices.view.");

        // A null asOf means live data read at the current UTC time.
        var now = asOf ?? DateTimeOffset.UtcNow;

        // 9044 Part 8 - the shop's eyes only: prices/cost need garage.prices.view AND garage.cost.view
        var showCost = GarageAccess.CanSeePrices(user) && GarageAccess.CanSeeCost(user);

        // same snapshot for the line reads and the job's ledger
        await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);

        // Reads inside the transaction, so the currency and its decimals come from the same
        // snapshot as the ledger. A currency missing from the table rounds to 2 decimals.
        var (baseCurrency, baseDecimals) = await conn.QuerySingleAsync<(string BaseCurrency, int Decimals)>(
            @"SELECT c.base_currency, COALESCE(cur.decimals, 2)::int
FROM company c LEFT JOIN currency cur ON cur.code = c.base_currency
WHERE c.id = @CompanyId", new { CompanyId = companyId }, tx, cancellationToken: ct);

        // whether the job is fully billed
        var invoiced = await conn.ExecuteScalarAsync<bool>(
            "SELECT " + ServiceApprovalReader.BilledPredicate("@JobId"),
            new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct);
        // The indexer throws if the reader returns no entry for this job.
        var facts = (await new GarageWorkReader().LoadAsync(conn, tx, companyId, new[] { jobId }, ct))[jobId];
        var number = GarageWorkReader.BaseNo(job.DocNo);
        var asAt = now.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

        // a job in a foreign currency gets no cost breakdown here: only the workshop hours are returned.
        if (!string.Equals(job.Currency?.Trim(), baseCurrency?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Commits even on this early return. Nothing was written, so this only ends the
            // snapshot, and the response carries hours only, with cost hidden.
            await tx.CommitAsync(ct);
            return Results.Ok(new JobCostDto(jobId, number, job.Currency ?? "", false, invoiced, null, null, null, null, new List<JobCostRowDto>(), new List<JobSubworkCostDto>(),
                facts.ClockedHours, facts.SoldHours, true, 0,
                true, asAt, "CLOCK", 0, null, null, null, 0));
        }

        // the current estimate's lines with their approval state; only billable lines count.
        var states = await ServiceApprovalReader.LoadAsync(conn, tx, companyId, jobId, ct);
        // Non-billable lines are dropped before any cost or sold figure is computed.
        var active = states.Where(s => s.Billable).ToList();

        var lineKeys = active.Select(s => s.Line.DocLineId).ToArray();
        // An empty key array skips the query and leaves info empty.
        var info = lineKeys.Length == 0
            ? new Dictionary<Guid, LineInfo>()
            : (await conn.QueryAsync<LineInfo>(@"SELECT l.id AS LineId, COALESCE(i.item_type, 'SERVICE') AS ItemType,
       COALESCE(" + JobDocumentsReader.IsSubworkItemSql("i", "g") + @", false) AS IsSubwork,
       COALESCE(NULLIF(l.factor, 0), 1) AS Factor, l.item_id AS ItemId,
       COALESCE(NULLIF(m.mavg_after, 0), i.standard_cost, 0) AS UnitCost,
       l.manual_cost AS ManualCost   -- 9044: the shop's internal manual cost of the line (memo only)
FROM doc_line l
LEFT JOIN item i ON i.id = l.item_id
LEFT JOIN item_group g ON g.id = i.group_id
LEFT JOIN LATERAL (SELECT s.mavg_after FROM stock_ledger s
                   WHERE s.company_id = @CompanyId AND s.item_id = l.item_id AND NOT s.is_deleted
                   ORDER BY s.posted_at DESC, s.row_version DESC LIMIT 1) m ON TRUE
WHERE l.id = ANY(@Ids)",
                new { CompanyId = companyId, Ids = lineKeys }, tx, cancellationToken: ct)).ToDictionary(r => r.LineId);

        // A line missing from info falls back to SERVICE, not subwork, factor 1 and unit cost 0.
        // Its sold amount is net of VAT. Its open quantity is ordered minus consumed, for example
        // 5 - 3 = 2.
        var soldLines = active.Select(s =>
        {
            var i = info.GetValueOrDefault(s.Line.DocLineId);
            return new JobCostSoldLine(s.Line.LineKey, JobCostView.CategoryOf(i?.ItemType ?? "SERVICE", i?.IsSubwork ?? false),
                s.Line.LineTotal - s.Line.VatAmt, s.Line.Qty - s.Line.ConsumedQty, i?.Factor ?? 1m, MoneyMath.Round4(i?.UnitCost ?? 0m));
        }).ToList();

        // the shop's own counter sales added at billing belong to the job's cost.
        var counter = (await conn.QueryAsync<CounterRow>(@"SELECT COALESCE(l.garage_line_key, l.id) AS LineKey, i.code AS ItemCode, COALESCE(i.item_type, 'SERVICE') AS ItemType,
       COALESCE(" + JobDocumentsReader.IsSubworkItemSql("i", "g") + @", false) AS IsSubwork, l.line_total - l.vat_amt AS Net
FROM doc d
JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted AND COALESCE((l.extra->>'addedAtBilling')::boolean, false)
LEFT JOIN item i ON i.id = l.item_id
LEFT JOIN item_group g ON g.id = i.group_id
WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type = 'SI' AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted",
            new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct)).Select(c => new JobCostSoldLine(c.LineKey,
                string.Equals(c.ItemCode, "GAR-SHOP-SUPPLIES", StringComparison.OrdinalIgnoreCase) ? "SHOP_SUPPLIES"
                    : JobCostView.CategoryOf(c.ItemType, c.IsSubwork), c.Net, 0m, 1m, 0m)).ToList();
        // Counter sales carry no open quantity and no unit cost, because their cost comes through
        // the ledger. GAR-SHOP-SUPPLIES is forced into SHOP_SUPPLIES whatever its item type.
        soldLines.AddRange(counter);

        // 9068 rev.4: a warranty job sells nothing to the customer, so the sold amounts and open quantities drop to zero.
        if (await JobComeback.IsWarrantyAsync(conn, tx, companyId, jobId, ct))
            soldLines = soldLines.Select(l => l with { Net = 0m, OpenQty = 0m }).ToList();

        // Expense-ledger rows booked to the job's cost centres (r), plus purchase-invoice lines
        // that carry a jobCenterCode in their extra data (lx). An untagged invoice counts its
        // lines that name one of this job's centres. An invoice already booked to the job
        // subtracts its lines that name some other centre, so cost moved elsewhere is not counted
        // twice. Stock items are left out of lx, and only invoices in the company's base currency
        // are read.
        var ledgerSql = $@"WITH c AS (SELECT id, code FROM job_center WHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted),
r AS (
  SELECT g.doc_id, d.doc_type, a.account_type, g.debit - g.credit AS amt, p.name AS vendor, d.doc_no,
         COALESCE(d.extra->>'garageKind', '') = 'CONSUMABLE' AS is_cons
  FROM gl_entry g
  JOIN account a ON a.id = g.account_id AND a.root = 'EXPENSE'
  JOIN doc d ON d.id = g.doc_id
  LEFT JOIN party p ON p.id = d.party_id
  WHERE g.company_id = @CompanyId AND g.job_center_id IN (SELECT id FROM c) AND NOT g.is_deleted),
sub AS (
  SELECT DISTINCT l.doc_id FROM doc_line l
  JOIN item i ON i.id = l.item_id LEFT JOIN item_group g ON g.id = i.group_id
  WHERE l.doc_id IN (SELECT doc_id FROM r WHERE doc_type = 'PI') AND NOT l.is_deleted
    AND {JobDocumentsReader.IsSubworkItemSql("i", "g")}),
lx AS (
  SELECT d.id AS doc_id, d.doc_no, p.name AS vendor,
         CASE WHEN tagged.yes THEN -(l.line_total - l.vat_amt) ELSE l.line_total - l.vat_amt END AS amt,
         CASE WHEN tagged.yes THEN d.id IN (SELECT doc_id FROM sub)
              ELSE COALESCE({JobDocumentsReader.IsSubworkItemSql("i", "g")}, false) END AS is_sub
  FROM doc_line l
  JOIN doc d ON d.id = l.doc_id AND d.company_id = @CompanyId AND d.doc_type = 'PI'
            AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
  JOIN company co ON co.id = d.company_id AND d.currency = co.base_currency
  LEFT JOIN party p ON p.id = d.party_id
  LEFT JOIN item i ON i.id = l.item_id LEFT JOIN item_group g ON g.id = i.group_id
  CROSS JOIN LATERAL (SELECT d.id IN (SELECT doc_id FROM r) AS yes) tagged
  WHERE NOT l.is_deleted AND COALESCE(i.item_type, 'SERVICE') <> 'STOCK'
    AND NULLIF(l.extra->>'jobCenterCode', '') IS NOT NULL
    AND ((NOT tagged.yes AND l.extra->>'jobCenterCode' IN (SELECT code FROM c))
      OR (tagged.yes AND l.extra->>'jobCenterCode' NOT IN (SELECT code FROM c))))";

        // Splits the job's expense into buckets. COGS goes to parts. Adjustments go to materials
        // or consumables depending on garageKind. Purchase invoices holding any subwork item go to
        // subwork, with all of that invoice's non-COGS amounts. Everything else goes to expenses,
        // except sales invoices. Amounts are debit minus credit, so a credit note lowers a bucket
        // and can take it below zero.
        var ledger = await conn.QuerySingleAsync<LedgerRow>(ledgerSql + @"SELECT COALESCE(SUM(amt) FILTER (WHERE account_type = 'COGS'), 0) AS PartsCogs,
       COALESCE(SUM(amt) FILTER (WHERE account_type IS DISTINCT FROM 'COGS' AND doc_type = 'ADJ' AND NOT is_cons), 0) AS Materials,
       COALESCE(SUM(amt) FILTER (WHERE account_type IS DISTINCT FROM 'COGS' AND doc_type = 'ADJ' AND is_cons), 0) AS Consumables,
       COALESCE(SUM(amt) FILTER (WHERE account_type IS DISTINCT FROM 'COGS' AND doc_type = 'PI'
                                   AND doc_id IN (SELECT doc_id FROM sub)), 0)
         + COALESCE((SELECT SUM(amt) FROM lx WHERE is_sub), 0) AS Subwork,
       COALESCE(SUM(amt) FILTER (WHERE account_type IS DISTINCT FROM 'COGS' AND doc_type NOT IN ('SI', 'ADJ')
                                   AND NOT (doc_type = 'PI' AND doc_id IN (SELECT doc_id FROM sub))), 0)
         + COALESCE((SELECT SUM(amt) FROM lx WHERE NOT is_sub), 0) AS Expenses
FROM r", new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct);

        // One row per subwork purchase invoice, from the same r and lx sets as the Subwork bucket
        // above. The per-document amounts therefore add up to that bucket, which keeps the subwork
        // list and the subwork total in agreement.
        var subDocs = (await conn.QueryAsync<SubworkRow>(ledgerSql + @"SELECT doc_id AS DocId, doc_no AS DocNo, vendor AS Vendor, SUM(amt) AS CostNet
FROM (SELECT doc_id, doc_no, vendor, amt FROM r WHERE account_type IS DISTINCT FROM 'COGS' AND doc_id IN (SELECT doc_id FROM sub)
      UNION ALL SELECT doc_id, doc_no, vendor, amt FROM lx WHERE is_sub) s
GROUP BY doc_id, doc_no, vendor
ORDER BY doc_no", new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct)).AsList();

        // 9076: each subwork document is tied to the job line its live work events last point at, with that line's label and sold amount.
        var events = await GarageWorkReader.JobEventsAsync(conn, tx, companyId, new[] { jobId }, ct);
        // Only live events that point at a document are used. When a document has several events,
        // the last one in sequence wins. LineKey is taken as always set on such events, and a null
        // there throws.
        var marks = WorkTime.Live(events).Where(e => e.RefDocId is not null)
            .GroupBy(e => e.RefDocId!.Value).ToDictionary(g => g.Key, g => g.Last().LineKey!.Value);
        var labels = await GarageWorkReader.LineLabelsAsync(conn, tx, companyId, new[] { jobId }, ct);
        var subwork = subDocs.Select(d =>
        {
            // A document no live event points at keeps a null line key, label and sold amount
            // rather than being dropped.
            Guid? lk = marks.TryGetValue(d.DocId, out var m) ? m : null;
            var l = lk is { } k ? soldLines.FirstOrDefault(x => x.LineKey == k) : null;
            return new JobCostSubworkDoc(d.DocId, d.DocNo, d.Vendor, d.CostNet, lk,
                lk is { } lck ? labels.GetValueOrDefault((jobId, lck)) : null, l?.Net);
        }).ToList();

        // still in-transaction: the labour read uses this connection
        var labour = (await GarageLabourCostReader.LoadAsync(conn, tx, companyId, new[] { jobId }, now, ct))[jobId];
        // The labour read has to finish on this connection before the commit, so that hours and
        // rates come from the same snapshot as the lines and the ledger.
        await tx.CommitAsync(ct);
        var day = JobCostView.Build(new JobCostInput(soldLines, new JobCostLedger(ledger.PartsCogs, ledger.Materials,
            ledger.Subwork, ledger.Expenses, ledger.Consumables), labour, subwork, baseDecimals));

        // 9044 manual costs per category, shown next to the computed cost as a memo.
        var manualByCategory = active.Select(s => (Info: info.GetValueOrDefault(s.Line.DocLineId), s.Line.DocLineId))
            .Where(x => x.Info?.ManualCost is not null && x.Info.ItemType == "SERVICE")
            .GroupBy(x => JobCostView.CategoryOf(x.Info!.ItemType, x.Info.IsSubwork))
            .ToDictionary(gr => gr.Key, gr => MoneyMath.Round(gr.Sum(x => x.Info!.ManualCost!.Value), baseDecimals));
        // Only SERVICE lines that have a manual cost count here. The memo total is null unless the
        // user may see cost and at least one such line exists.
        var manualCostTotal = showCost && manualByCategory.Count > 0
            ? (decimal?)MoneyMath.Round(manualByCategory.Values.Sum(), baseDecimals) : null;
        // Computed cost summed over just the categories that have a manual memo, so the two totals
        // compare like with like. Example: computed 120.00 against manual 100.00 gives a
        // difference of 20.00.
        var costToDateTotal = manualCostTotal is not null
            ? (decimal?)MoneyMath.Round(day.Rows.Where(r => manualByCategory.ContainsKey(r.Category)).Sum(r => r.CostNet), baseDecimals) : null;
        return Results.Ok(new JobCostDto(jobId, number, job.Currency ?? baseCurrency ?? "", true, invoiced,
            day.SoldNet, showCost ? day.CostToDate : null, showCost ? day.Margin : null, showCost ? day.MarginPct : null,
            day.Rows.Select(r => new JobCostRowDto(r.Category, r.SoldNet, showCost ? r.CostNet : null, showCost ? r.Margin : null,
                    r.CostBasis, r.Hours is { } h ? WorkTime.Round(h) : null,
                    showCost && manualByCategory.TryGetValue(r.Category, out var mv) ? mv : null)).ToList(),
            day.Subwork.Select(s => new JobSubworkCostDto(s.DocId, s.DocNo, s.Vendor,
                showCost ? s.CostNet : null, s.LineKey, s.LineLabel, s.SoldNet,
                showCost ? s.Markup : null, showCost ? s.MarkupPct : null)).ToList(),
            facts.ClockedHours, facts.SoldHours, true, day.TechniciansWithoutRate,
            !showCost, asAt, day.MarginBasis, day.LabourLinesWithoutCost, manualCostTotal, costToDateTotal,
            manualCostTotal is not null ? (decimal?)MoneyMath.Round(costToDateTotal!.Value - manualCostTotal.Value, baseDecimals) : null,
            showCost ? info.Values.Count(v => v.ManualCost is not null && v.ItemType == "SERVICE") : 0));
    }

    private sealed class LineInfo
    {
        /// <summary>Gets or sets the LineId value.</summary>
        public Guid LineId { get; set; }
        /// <summary>Gets or sets the ItemType value.</summary>
        public string ItemType { get; set; } = "";
        /// <summary>Gets or sets the IsSubwork value.</summary>
        public bool IsSubwork { get; set; }
        /// <summary>Gets or sets the Factor value.</summary>
        public decimal Factor { get; set; }
        /// <summary>Gets or sets the ItemId value.</summary>
        public Guid? ItemId { get; set; }
        /// <summary>Gets or sets the UnitCost value.</summary>
        public decimal UnitCost { get; set; }
        /// <summary>Gets or sets the manually entered cost - the shop's memo next to the computed one.</summary>
        public decimal? ManualCost { get; set; }
    }

    private sealed class CounterRow
    {
        /// <summary>Gets or sets the LineKey value.</summary>
        public Guid LineKey { get; set; }
        /// <summary>Gets or sets the ItemCode value.</summary>
        public string ItemCode { get; set; } = "";
        /// <summary>Gets or sets the ItemType value.</summary>
        public string ItemType { get; set; } = "";
        /// <summary>Gets or sets the IsSubwork value.</summary>
        public bool IsSubwork { get; set; }
        /// <summary>Gets or sets the Net value.</summary>
        public decimal Net { get; set; }
    }

    private sealed class LedgerRow
    {
        /// <summary>Gets or sets the PartsCogs value.</summary>
        public decimal PartsCogs { get; set; }
        /// <summary>Gets or sets the Materials value.</summary>
        public decimal Materials { get; set; }
        /// <summary>Gets or sets the Consumables value.</summary>
        public decimal Consumables { get; set; }
        /// <summary>Gets or sets the Subwork value.</summary>
        public decimal Subwork { get; set; }
        /// <summary>Gets or sets the Expenses value.</summary>
        public decimal Expenses { get; set; }
    }

    private sealed class SubworkRow
    {
        /// <summary>Gets or sets the DocId value.</summary>
        public Guid DocId { get; set; }
        /// <summary>Gets or sets the DocNo value.</summary>
        public string DocNo { get; set; } = "";
        /// <summary>Gets or sets the Vendor value.</summary>
        public string? Vendor { get; set; }
        /// <summary>Gets or sets the CostNet value.</summary>
        public decimal CostNet { get; set; }
    }
}
