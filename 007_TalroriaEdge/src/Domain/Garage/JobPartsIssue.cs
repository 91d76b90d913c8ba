using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Parts billed to a garage job. The source is the stock movements of submitted sales invoices (SI) that belong
/// to the job or link to it, net of the movements of the sales returns (SR) against those invoices.
/// Invoices that settle an insurance claim's excess are left out, and so are lines added at billing.
///
/// The net quantity of each item is then shared out over the job's billable approval lines for that item,
/// in list order: earlier lines are filled first and the last line takes only what is left.
/// </summary>
public static class JobPartsIssue
{
    private sealed class MovedRow
    {
        public Guid JobId { get; set; }
        public Guid ItemId { get; set; }
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string DocDate { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal Value { get; set; }
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string? Uom { get; set; }
    }

    private sealed class FactorRow
    {
        public Guid Id { get; set; }
        public decimal Factor { get; set; }
    }

    /// <summary>
    /// Walk the lines in allocation order, handing each its share of a base-UOM total, returned in the line's
    /// own qty UOM (qty × factor = base). Earlier lines get first call on the quantity: the last line takes only what is left.
    /// The caller must pass the lines already sorted by its chosen rule. A non-positive factor is read as 1.
    /// </summary>
    public static IReadOnlyDictionary<Guid, decimal> Allocate(IReadOnlyList<PartLine> lines, decimal netBaseQty)
    {
        Dictionary<Guid, decimal> result = [];
        // A negative net (returns exceeding issues) allocates nothing rather than pulling quantity
        // back from lines.
        decimal remaining = Math.Max(0, netBaseQty);
        foreach (PartLine l in lines)
        {
            // Guard the divide: a line with factor <= 0 contributes its own qty unconverted rather than dividing by zero.
            decimal factor = l.Factor > 0 ? l.Factor : 1;
            // Convert the line's qty to base before comparing with what remains, e.g. qty 2 at
            // factor 6 can take up to 12 base; with 8 remaining it takes 8 and is handed back 8 /
            // 6.
            decimal take = Math.Min(remaining, Math.Max(0, l.Qty) * factor);
            // Every line gets an entry, including zero once the total is used up; any base
            // quantity beyond the lines' combined capacity is left unassigned.
            result[l.LineKey] = take / factor;
            remaining -= take;
        }
        return result;
    }

    /// <summary>
    /// Load the parts billed per job, keyed by job id. Jobs with nothing billed are left out of the map.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, JobBilledParts>> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> jobIds, CancellationToken ct)
    {
        Dictionary<Guid, JobBilledParts> result = [];
        // Duplicate job ids would otherwise be sent twice to the query and repeat no rows, but are
        // removed to keep the array minimal.
        Guid[] ids = jobIds.Distinct().ToArray();
        if (ids.Length == 0)
            return result;

        const string sql = """
            WITH inv AS (
              SELECT bc.id AS doc_id, bc.doc_no, bc.doc_date, j.job_id
              FROM doc bc
              CROSS JOIN LATERAL (
                SELECT bc.garage_job_id AS job_id WHERE bc.garage_job_id = ANY(@JobIds)
                UNION
                SELECT bl.source_doc_id FROM doc_source_link bl
                WHERE bl.doc_id = bc.id AND bl.source_doc_id = ANY(@JobIds) AND NOT bl.is_deleted
              ) j
              WHERE bc.company_id = @CompanyId AND bc.doc_type = 'SI' AND bc.status IN ('SUBMITTED','AMENDED') AND NOT bc.is_deleted
                AND NOT EXISTS (SELECT 1 FROM garage_insurance_claim xc WHERE xc.excess_invoice_id = bc.id AND NOT xc.is_deleted)),
            m AS (
              SELECT inv.job_id, inv.doc_id, inv.doc_no, inv.doc_date, s.item_id, s.qty_out - s.qty_in AS qty, -s.value_delta AS val
              FROM inv
              JOIN stock_ledger s ON s.doc_id = inv.doc_id AND NOT s.is_deleted
              LEFT JOIN doc_line l ON l.id = s.doc_line_id
              WHERE NOT COALESCE((l.extra->>'addedAtBilling')::boolean, false)
              UNION ALL
              SELECT inv.job_id, inv.doc_id, inv.doc_no, inv.doc_date, s.item_id, s.qty_out - s.qty_in, -s.value_delta
              FROM inv
              JOIN doc r ON r.ref_doc_id = inv.doc_id AND r.doc_type = 'SR' AND r.status IN ('SUBMITTED','AMENDED') AND NOT r.is_deleted
              JOIN stock_ledger s ON s.doc_id = r.id AND NOT s.is_deleted
              LEFT JOIN doc_line l ON l.id = s.doc_line_id
              LEFT JOIN doc_line sil ON sil.id = l.ref_line_id
              WHERE NOT COALESCE((sil.extra->>'addedAtBilling')::boolean, false))
            SELECT m.job_id AS JobId, m.item_id AS ItemId, m.doc_id AS DocId, m.doc_no AS DocNo, to_char(m.doc_date, 'YYYY-MM-DD') AS DocDate,
                   SUM(m.qty) AS Qty, SUM(m.val) AS Value, i.code AS ItemCode, i.name AS ItemName, u.code AS Uom
            FROM m
            JOIN item i ON i.id = m.item_id
            LEFT JOIN uom u ON u.id = i.base_uom
            GROUP BY m.job_id, m.item_id, m.doc_id, m.doc_no, m.doc_date, i.code, i.name, u.code
            HAVING SUM(m.qty) <> 0 OR SUM(m.val) <> 0
            ORDER BY m.job_id, m.doc_date, m.doc_no
            """;

        IEnumerable<MovedRow> moved = await conn.QueryAsync<MovedRow>(new CommandDefinition(sql, new { CompanyId = companyId, JobIds = ids }, tx, cancellationToken: ct));
        List<MovedRow> movedList = moved.AsList();
        if (movedList.Count == 0)
            return result;

        // Authority: the system's own approval lines. Only billable lines draw on the billed quantity.
        Guid[] jobsWithRows = movedList.Select(r => r.JobId).Distinct().ToArray();
        IReadOnlyDictionary<Guid, IReadOnlyList<ServiceLineState>> states = await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, jobsWithRows, ct);
        Guid[] partDocLineIds = states.Values.SelectMany(v => v).Where(s => s.Billable).Select(s => s.Line.DocLineId).ToArray();
        // A zero or null factor comes back as 1, the same fallback Allocate applies, so the
        // conversion never divides by zero.
        Dictionary<Guid, decimal> factors = partDocLineIds.Length == 0
            ? []
            : (await conn.QueryAsync<FactorRow>(new CommandDefinition("SELECT id AS Id, COALESCE(NULLIF(factor, 0), 1) AS Factor FROM doc_line WHERE id = ANY(@Ids)", new { Ids = partDocLineIds }, tx, cancellationToken: ct))).ToDictionary(f => f.Id, f => f.Factor);

        foreach (var jobId in jobsWithRows)
        {
            List<MovedRow> jobRows = movedList.Where(r => r.JobId == jobId).ToList();
            // A line key can appear more than once in the states; only its first occurrence is
            // kept so a line is not allocated twice.
            List<ServiceLineState> lines = (states.GetValueOrDefault(jobId) ?? []).Where(s => s.Billable).GroupBy(s => s.Line.LineKey).Select(g => g.First()).ToList();
            Dictionary<Guid, BilledPartLine> perLine = [];
            List<BilledPartItem> perItemRows = [];

            foreach (var perItem in jobRows.GroupBy(r => r.ItemId))
            {
                // Return movements carry qty_out - qty_in, so they arrive negative and the plain
                // sum is already issued less returned.
                decimal netQty = perItem.Sum(r => r.Qty); // detail rows: issued + signed returns
                decimal netValue = perItem.Sum(r => r.Value);
                // Only documents with a positive net issue for this item count as sources; a
                // document whose movements were fully returned drops out of the source list and
                // the first-document fields.
                var byDoc = perItem.GroupBy(r => (DocId: r.DocId, DocNo: r.DocNo, DocDate: r.DocDate)).Where(g => g.Sum(r => r.Qty) > 0).OrderBy(g => g.Key.DocDate).ThenBy(g => g.Key.DocNo).ToList();
                string src = string.Join(", ", byDoc.Select(g => g.Key.DocNo));

                // An item that nets to zero or below still runs through allocation, but gets no
                // per-item row.
                if (netQty > 0 && byDoc.Count > 0)
                {
                    var first = perItem.First();
                    // Code, name and UOM come from the item and are the same on every row of the
                    // group, so the first row serves.
                    perItemRows.Add(new BilledPartItem(perItem.Key, first.ItemCode, first.ItemName, first.Uom, netQty, netValue, src, byDoc[0].Key.DocId, byDoc[0].Key.DocDate));
                }

                // Matched by item; a line without an item never matches.
                List<PartLine> itemLines = lines.Where(s => s.Line.ItemId == perItem.Key).Select(s => new PartLine(s.Line.LineKey, perItem.Key, s.Line.Qty, factors.GetValueOrDefault(s.Line.DocLineId, 1m))).ToList();
                foreach (var (key, qty) in Allocate(itemLines, netQty))
                {
                    // Zero allocations are dropped so lines that received nothing stay out of the
                    // per-line map.
                    if (qty <= 0)
                        continue;
                    // The line's own qty is the ordered amount in its UOM; the allocated qty is in
                    // the same UOM, so the two compare directly.
                    perLine[key] = new BilledPartLine(key, perItem.Key, itemLines.First(l => l.LineKey == key).Qty, qty, src);
                }
            }

            // A job whose movements net out on every item is left out of the map, as the summary
            // promises.
            if (perLine.Count > 0 || perItemRows.Count > 0)
                result[jobId] = new JobBilledParts(perLine, perItemRows);
        }

        return result;
    }

    /// <summary>A service-part line as the allocator sees it: the line's own qty UOM and its factor to base.</summary>
    public readonly record struct PartLine(Guid LineKey, Guid ItemId, decimal Qty, decimal Factor);
}
