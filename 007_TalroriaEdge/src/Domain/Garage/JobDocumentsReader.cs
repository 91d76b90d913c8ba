/*
 * Gathers, for one or many garage jobs in a company, the documents that belong to each job, then
 * rolls them up into per-kind counts and money totals. LoadManyAsync runs one SQL query for all
 * requested job ids inside the caller's transaction. It maps each row to a JobDocument through
 * Row.ToRecord, groups the rows by job and passes each group to TotalsOf. LoadAsync is the
 * single-job form of the same path. KindOf and Kinds define the kind buckets, and IsSubworkItemSql
 * supplies the subwork item test that is built into the query text. A document joins a job when it
 * points at the job, has ledger entries on the job's centre, or is a PO, GRN, PI or PR with a line
 * naming the centre code.
 */
using System.Data;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The per-job document assembly, shared by the Job folder detail (the doc list and the roll-up
/// the Overview money cards read) and the Job folders list (the doc-kind totals each row shows).
/// ONE definition of "which documents belong to a job" and of the kind membership.
/// </summary>
public static class JobDocumentsReader
{
    /// <summary>
    /// Wraps the id in a one-element array and indexes the result directly; the indexer finds the
    /// key even for a job with no documents, because LoadManyAsync adds an empty entry for every
    /// requested id.
    /// </summary>
    public static async Task<JobDocuments> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId,
        bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
    {
        var byJob = await LoadManyAsync(conn, tx, companyId, new[] { jobId }, allBranches, allowedBranchIds, ct);
        return byJob[jobId];
    }

    public static async Task<IReadOnlyDictionary<Guid, JobDocuments>> LoadManyAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> jobIds,
        bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
    {
        var result = new Dictionary<Guid, JobDocuments>();
        // Duplicate ids collapse here, so the query and the fallback loop see each job once; an
        // empty input returns an empty dictionary without touching the database.
        var ids = jobIds.Distinct().ToArray();
        if (ids.Length == 0) return result;
        // The query resolves each job to its most recently updated live centre. For PI, PO, GRN
        // and PR it sums only the job's lines: a line naming a centre code counts only if that
        // code is the job's, and a line naming none counts when the document is linked to the job
        // or tagged to its centre. Header taxable, VAT and grand total replace the line sums when
        // all lines are the job's and, for PI only, also all of one kind. ADJ takes the negated
        // stock value change. EXP takes the expense-account debit minus credit on the centre, with
        // zero VAT.
        var rows = (await conn.QueryAsync<Row>(new CommandDefinition(Sql,
            new { CompanyId = companyId, JobIds = ids, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray() },
            transaction: tx, cancellationToken: ct))).AsList();
        // Rows arrive ordered by job, then date and document number descending; GroupBy keeps that
        // order inside each group, so each job's list is newest first.
        foreach (var g in rows.GroupBy(r => r.JobId))
        {
            // The query has already filtered these rows. It kept submitted and amended documents,
            // plus draft purchase invoices that are linked to the job or have a line naming its
            // centre. It also dropped documents outside the allowed branches unless allBranches is
            // set.
            var docs = g.Select(r => r.ToRecord()).ToList();
            // Totals are built from this same list, so drafts appear among the documents but are
            // left out of the totals.
            result[g.Key] = new JobDocuments(g.Key, docs, TotalsOf(docs));
        }
        // A job id with no matching rows, including one that is not a live JC document, still gets
        // an entry with no documents and a zero row for every kind.
        foreach (var id in ids) result.TryAdd(id, new JobDocuments(id, Array.Empty<JobDocument>(), TotalsOf(Array.Empty<JobDocument>())));
        return result;
    }

    /// <summary>
    /// A document's kind comes from KindOf, so PO, GRN, PR and any type not matched there land in
    /// Other.
    /// </summary>
    public const string Purchase = "PURCHASE", Subwork = "SUBWORK", Expense = "EXPENSE", Materials = "MATERIALS",
        Advance = "ADVANCE", Invoice = "INVOICE", Proforma = "PROFORMA", Additional = "ADDITIONAL", Other = "OTHER";

    /// <summary>
    /// The order of this array is the order of the rows TotalsOf returns.
    /// </summary>
    public static readonly string[] Kinds = { Purchase, Subwork, Expense, Materials, Advance, Invoice, Proforma, Additional, Other };

    /// <summary>
    /// A PI is Subwork as soon as one of the job's lines is a subwork item, even if it also has
    /// other lines; splitting its money between both buckets is left to TotalsOf.
    /// </summary>
    public static string KindOf(string docType, bool hasSubworkLine) => docType switch
    {
        "PI"  => hasSubworkLine ? Subwork : Purchase,
        "EXP" => Expense,
        "ADJ" => Materials,
        "ADR" => Advance,
        "SI"  => Invoice,
        "PFI" => Proforma,
        "AWV" => Additional,
        _ => Other,
    };

    /// <summary>
    /// Subwork of a DOCUMENT — by its lines, not by reference. An ADHOC doc that bills gas or
    /// tubes is a purchase with an item line; the subwork reference only phrases the description.
    /// The item is the <c>GAR-SUBLET</c> node or any item in the <c>GRP-GAR-SUBLET</c> group,
    /// matched by code. The callers' shared membership CTE joins <c>item i</c> and <c>item_group g</c>;
    /// one definition here keeps the lines-derived split and the job documents reader agreed.
    /// </summary>
    public static string IsSubworkItemSql(string itemAlias, string groupAlias)
        => $"(upper(btrim({itemAlias}.code)) = '{"GAR-SUBLET"}' OR upper(btrim({groupAlias}.code)) = '{"GRP-GAR-SUBLET"}')";

    // -------------------------------------------------------------- totals

    public static IReadOnlyList<JobDocumentKindTotals> TotalsOf(IReadOnlyList<JobDocument> allDocs)
    {
        var docs = allDocs.Where(d => !d.IsDraft).ToList();   // totals count posted documents only
        var result = new List<JobDocumentKindTotals>();
        // Every kind yields a row, even with no documents, so callers always get one row per entry
        // in Kinds.
        foreach (var kind in Kinds)
        {
            int n; decimal net = 0, vat = 0, total = 0;
            switch (kind)
            {
                // A PI enters Purchase and Subwork by its line flags, not by its Kind, so a mixed
                // invoice counts once in each. Example: job lines of 100 (VAT 15) on a sublet item
                // and 200 (VAT 30) on a part set both flags and leave all_same false. Subwork then
                // adds 85, 15 and 100, and Purchase adds 170, 30 and 200.
                case Purchase:
                { var part = docs.Where(d => d.DocType == "PI" && d.HasPurchaseLine);
                  n = part.Count(); foreach (var d in part) { net += d.PurchaseNet; vat += d.PurchaseVat; total += d.PurchaseTotal; }
                  break; }
                case Subwork:
                { var part = docs.Where(d => d.DocType == "PI" && d.HasSubworkLine);
                  n = part.Count(); foreach (var d in part) { net += d.SubworkNet; vat += d.SubworkVat; total += d.SubworkTotal; }
                  break; }
                // Purchase and Subwork never reach this branch, and a PI's Kind is always one of
                // those two, so a PI's whole-document Net, Vat and Total are never added here.
                default:
                { var part = docs.Where(d => d.Kind == kind);
                  n = part.Count(); foreach (var d in part) { net += d.Net; vat += d.Vat; total += d.Total; }
                  break; }
            }
            result.Add(new JobDocumentKindTotals(kind, n, net, vat, total));
        }
        return result;
    }

    /// <summary>The Job folder documents — linked by job; documents tagged to the job's centre;
    /// and purchase documents whose lines carry the centre code in the line's extra data.
    /// A DRAFT counts only for a purchase invoice linked to the job or with a line naming its centre.</summary>
    static readonly string Sql = $"""
        WITH j AS (
          SELECT jc.id AS job_id, c.id AS center_id, c.code AS center_code
          FROM doc jc
          LEFT JOIN LATERAL (SELECT id, code FROM job_center
                             WHERE company_id = @CompanyId AND garage_job_id = jc.id AND NOT is_deleted
                             ORDER BY updated_at DESC LIMIT 1) c ON TRUE
          WHERE jc.company_id = @CompanyId AND jc.id = ANY(@JobIds) AND jc.doc_type = 'JC' AND NOT jc.is_deleted
        ), members AS (
          SELECT d.id AS doc_id, j.job_id FROM j JOIN doc d ON d.garage_job_id = j.job_id AND d.company_id = @CompanyId
          UNION
          SELECT g.doc_id, j.job_id FROM j JOIN gl_entry g ON g.job_center_id = j.center_id
          WHERE j.center_id IS NOT NULL AND g.company_id = @CompanyId AND NOT g.is_deleted
          UNION
          -- purchase job per line: a purchase line bought for the job (its centre named on the line)
          SELECT l.doc_id, j.job_id FROM j
          JOIN doc_line l ON l.extra->>'jobCenterCode' = j.center_code AND NOT l.is_deleted
          JOIN doc pd ON pd.id = l.doc_id AND pd.company_id = @CompanyId AND pd.doc_type IN ('PO', 'GRN', 'PI', 'PR')
          WHERE j.center_code IS NOT NULL
        )
        SELECT m.job_id AS JobId, d.id AS DocId, d.doc_no AS DocNo, d.doc_type AS DocType, d.status AS Status,
               to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.party_id AS PartyId, p.name AS PartyName,
               CASE d.doc_type
                 WHEN 'ADJ' THEN COALESCE(st.value, 0)
                 WHEN 'EXP' THEN COALESCE(ex.net, 0)
                 WHEN 'PI'  THEN CASE WHEN pl.all_same THEN d.taxable ELSE COALESCE(pl.net, 0) END
                 WHEN 'PO'  THEN CASE WHEN pl.all_mine THEN d.taxable ELSE COALESCE(pl.net, 0) END
                 WHEN 'GRN' THEN CASE WHEN pl.all_mine THEN d.taxable ELSE COALESCE(pl.net, 0) END
                 WHEN 'PR'  THEN CASE WHEN pl.all_mine THEN d.taxable ELSE COALESCE(pl.net, 0) END
                 ELSE d.taxable END AS Net,
               CASE d.doc_type
                 WHEN 'ADJ' THEN 0 WHEN 'EXP' THEN 0
                 WHEN 'PI'  THEN CASE WHEN pl.all_same THEN d.vat_total ELSE COALESCE(pl.vat, 0) END
                 WHEN 'PO'  THEN CASE WHEN pl.all_mine THEN d.vat_total ELSE COALESCE(pl.vat, 0) END
                 WHEN 'GRN' THEN CASE WHEN pl.all_mine THEN d.vat_total ELSE COALESCE(pl.vat, 0) END
                 WHEN 'PR'  THEN CASE WHEN pl.all_mine THEN d.vat_total ELSE COALESCE(pl.vat, 0) END
                 ELSE d.vat_total END AS Vat,
               CASE d.doc_type
                 WHEN 'ADJ' THEN COALESCE(st.value, 0)
                 WHEN 'EXP' THEN COALESCE(ex.net, 0)
                 WHEN 'PI'  THEN CASE WHEN pl.all_same THEN d.grand_total ELSE COALESCE(pl.total, 0) END
                 WHEN 'PO'  THEN CASE WHEN pl.all_mine THEN d.grand_total ELSE COALESCE(pl.total, 0) END
                 WHEN 'GRN' THEN CASE WHEN pl.all_mine THEN d.grand_total ELSE COALESCE(pl.total, 0) END
                 WHEN 'PR'  THEN CASE WHEN pl.all_mine THEN d.grand_total ELSE COALESCE(pl.total, 0) END
                 ELSE d.grand_total END AS Total,
               d.status = 'DRAFT' AS IsDraft, COALESCE(d.garage_job_id = m.job_id, false) AS LinkedByJob,
               (j.center_id IS NOT NULL AND EXISTS (SELECT 1 FROM gl_entry g
                  WHERE g.doc_id = d.id AND g.job_center_id = j.center_id AND NOT g.is_deleted)) AS TaggedToCentre,
               COALESCE(pl.has_sub, false) AS HasSubworkLine, COALESCE(pl.has_other, false) AS HasPurchaseLine,
               CASE WHEN pl.all_same AND pl.has_sub THEN d.taxable ELSE COALESCE(pl.sub_net, 0) END AS SubworkNet,
               CASE WHEN pl.all_same AND pl.has_sub THEN d.vat_total ELSE COALESCE(pl.sub_vat, 0) END AS SubworkVat,
               CASE WHEN pl.all_same AND pl.has_sub THEN d.grand_total ELSE COALESCE(pl.sub_total, 0) END AS SubworkTotal,
               CASE WHEN pl.all_same AND pl.has_other THEN d.taxable ELSE COALESCE(pl.oth_net, 0) END AS PurchaseNet,
               CASE WHEN pl.all_same AND pl.has_other THEN d.vat_total ELSE COALESCE(pl.oth_vat, 0) END AS PurchaseVat,
               CASE WHEN pl.all_same AND pl.has_other THEN d.grand_total ELSE COALESCE(pl.oth_total, 0) END AS PurchaseTotal
        FROM members m
        JOIN j ON j.job_id = m.job_id
        JOIN doc d ON d.id = m.doc_id
        LEFT JOIN party p ON p.id = d.party_id
        LEFT JOIN LATERAL (
          -- purchase job per line: only the job's lines count (see the class summary); all_mine = every line is the job's
          SELECT bool_or(x.sub AND x.mine) AS has_sub, bool_or(NOT x.sub AND x.mine) AS has_other,
                 COALESCE(bool_and(x.mine), false) AS all_mine,
                 -- review (logic M2): every line one kind = the document's own figures (a header discount lives only there)
                 COALESCE(bool_and(x.mine) AND (bool_and(x.sub) OR bool_and(NOT x.sub)), false) AS all_same,
                 SUM(x.line_total - x.vat_amt) FILTER (WHERE x.mine) AS net, SUM(x.vat_amt) FILTER (WHERE x.mine) AS vat,
                 SUM(x.line_total) FILTER (WHERE x.mine) AS total,
                 COALESCE(SUM(x.line_total - x.vat_amt) FILTER (WHERE x.sub AND x.mine), 0) AS sub_net,
                 COALESCE(SUM(x.vat_amt) FILTER (WHERE x.sub AND x.mine), 0) AS sub_vat,
                 COALESCE(SUM(x.line_total) FILTER (WHERE x.sub AND x.mine), 0) AS sub_total,
                 COALESCE(SUM(x.line_total - x.vat_amt) FILTER (WHERE NOT x.sub AND x.mine), 0) AS oth_net,
                 COALESCE(SUM(x.vat_amt) FILTER (WHERE NOT x.sub AND x.mine), 0) AS oth_vat,
                 COALESCE(SUM(x.line_total) FILTER (WHERE NOT x.sub AND x.mine), 0) AS oth_total
          FROM (SELECT l.line_total, l.vat_amt, COALESCE({IsSubworkItemSql("i", "g")}, false) AS sub,
                       CASE WHEN NULLIF(l.extra->>'jobCenterCode', '') IS NOT NULL
                            THEN l.extra->>'jobCenterCode' IS NOT DISTINCT FROM j.center_code
                            ELSE COALESCE(d.garage_job_id = m.job_id, false)
                                 OR (j.center_id IS NOT NULL AND EXISTS (SELECT 1 FROM gl_entry g2
                                       WHERE g2.doc_id = d.id AND g2.job_center_id = j.center_id AND NOT g2.is_deleted)) END AS mine
                FROM doc_line l
                LEFT JOIN item i ON i.id = l.item_id
                LEFT JOIN item_group g ON g.id = i.group_id
                WHERE d.doc_type IN ('PI', 'PO', 'GRN', 'PR') AND l.doc_id = d.id AND NOT l.is_deleted) x
        ) pl ON TRUE
        LEFT JOIN LATERAL (
          SELECT -SUM(s.value_delta) AS value FROM stock_ledger s
          WHERE d.doc_type = 'ADJ' AND s.doc_id = d.id AND NOT s.is_deleted
        ) st ON TRUE
        LEFT JOIN LATERAL (
          SELECT SUM(g.debit - g.credit) AS net FROM gl_entry g JOIN account a ON a.id = g.account_id
          WHERE d.doc_type = 'EXP' AND g.doc_id = d.id AND g.job_center_id = j.center_id AND a.root = 'EXPENSE'
            AND NOT g.is_deleted
        ) ex ON TRUE
        WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type <> 'JC' AND d.id <> m.job_id
          AND (d.status IN ('SUBMITTED', 'AMENDED') OR (d.status = 'DRAFT' AND d.doc_type = 'PI'
               AND (d.garage_job_id = m.job_id
                    OR (j.center_code IS NOT NULL AND EXISTS (SELECT 1 FROM doc_line l3 WHERE l3.doc_id = d.id AND NOT l3.is_deleted
                                                                AND l3.extra->>'jobCenterCode' = j.center_code)))))
          AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
        ORDER BY m.job_id, d.doc_date DESC, d.doc_no DESC
        """;

    /// <summary>
    /// One row of the assembly, Dapper-mapped by the column aliases. The record is built from
    /// this type through <see cref="ToRecord"/>.
    /// </summary>
    sealed class Row
    {
        public Guid JobId { get; set; }
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
        /// <summary>
        /// The query formats the date as YYYY-MM-DD text, so no date conversion happens on this
        /// side.
        /// </summary>
        public string Date { get; set; } = "";
        public Guid? PartyId { get; set; }
        public string? PartyName { get; set; }
        public decimal Net { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
        public bool IsDraft { get; set; }
        /// <summary>
        /// True when the document's job reference equals this row's job; a document found only
        /// through a line's centre code can have this and TaggedToCentre both false.
        /// </summary>
        public bool LinkedByJob { get; set; }
        public bool TaggedToCentre { get; set; }
        public bool HasSubworkLine { get; set; }
        public bool HasPurchaseLine { get; set; }
        /// <summary>
        /// The subwork and purchase figures are the job's line sums for each side, or the header
        /// figures when all of the job's lines are that one side; they are zero for types other
        /// than PI, PO, GRN and PR.
        /// </summary>
        public decimal SubworkNet { get; set; }
        public decimal SubworkVat { get; set; }
        public decimal SubworkTotal { get; set; }
        public decimal PurchaseNet { get; set; }
        public decimal PurchaseVat { get; set; }
        public decimal PurchaseTotal { get; set; }

        /// <summary>
        /// Kind is worked out here from the type and the subwork flag, so the query returns no kind
        /// column and the SQL and TotalsOf share the one KindOf mapping.
        /// </summary>
        public JobDocument ToRecord() => new(JobId, DocId, DocNo, DocType, KindOf(DocType, HasSubworkLine), Status, Date,
            PartyId, PartyName, Net, Vat, Total, IsDraft, LinkedByJob, TaggedToCentre, HasSubworkLine, HasPurchaseLine,
            SubworkNet, SubworkVat, SubworkTotal, PurchaseNet, PurchaseVat, PurchaseTotal);
    }
}
