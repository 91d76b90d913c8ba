/*
 * Assembles one car's complete service file from the caller's open connection and transaction. It
 * loads the vehicle and its live job cards, then the sales invoices and credit notes reached
 * through the car or those jobs, with their settlements and any unused advances. It then gathers
 * work lines, technician time, labour and ledger costs, parts, insurance claims and odometer
 * readings, and packs everything into a single CarFileDto. Sales booked on the car outside any
 * loaded job become quick-invoice visits of their own, with their own stock cost. Every row
 * carries a visit id that the visitNo map turns into a display number. The Money and Cost helpers
 * blank out figures the caller's permissions don't allow.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The whole of one car's life: every service event on it, with every cost, invoice
/// and payment stamped under it. Five families: the car's own circumstances; its
/// visits; the money against them; the work and the labour; the insurance claims
/// and comebacks.
/// </summary>
/// <remarks>
/// Its cost-per-km is the full file's cost over the kilometres between the first
/// and last odometer reading; without two readings there is no figure.
/// </remarks>
public static class GarageVehicleFile
{
    /// <summary>
    /// Note added to the file when the whole file's labour basis is anything other than CLOCK,
    /// meaning labour cost comes from estimates rather than clocked time.
    /// </summary>
    public const string LabourEstimatedNote = "LABOUR_COST_ESTIMATED";

    /// <summary>
    /// Returns null when km is zero or negative, so a car with fewer than two readings gets no
    /// figure. Rounding is half away from zero: 125 over 1000 km at 2 decimals gives 0.125, which
    /// rounds to 0.13, not 0.12.
    /// </summary>
    public static decimal? CostPerKm(decimal totalCost, decimal km, int decimals) =>
        km > 0 ? Math.Round(totalCost / km, decimals, MidpointRounding.AwayFromZero) : null;

    /// <summary>Kilometres covered between the first and last reading, where there are any.</summary>
    public static decimal KmCovered(IReadOnlyCollection<decimal> readings) =>
        readings.Count >= 2 ? readings.Max() - readings.Min() : 0;

    /// <summary>
    /// Formats with the invariant culture, so the text is year-month-day whatever the server's
    /// culture is.
    /// </summary>
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// One row of the visits query. Date is the doc_date cast to text, and the odometer values come
    /// from the live readings linked to that job card.
    /// </summary>
    private sealed class VisitRow
    {
        public Guid Id { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        /// <summary>
        /// Workflow state code from the document; StateName next to it stays null when no active
        /// workflow definition or matching state row exists.
        /// </summary>
        public string? StateCode { get; set; }
        public string? StateName { get; set; }
        public string? Complaints { get; set; }
        public string? Advisor { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyName { get; set; }
        /// <summary>
        /// The first job_center tied to the job, with live centres ordered before deleted ones
        /// (false sorts before true) and then by code. Null when the job has no centre, which
        /// leaves the job out of centreByJob and the centre sums.
        /// </summary>
        public Guid? CentreId { get; set; }
        public string? OriginalJobNo { get; set; }
        public string? ComebackReason { get; set; }
        /// <summary>
        /// Raw text of the comeback's covered value, whatever it holds; IsComeback below is true
        /// only for WARRANTY or CUSTOMER.
        /// </summary>
        public string? Covered { get; set; }
        public bool IsComeback { get; set; }
        /// <summary>
        /// Earliest IN-phase reading. When there is none, the earliest reading whose phase is
        /// neither IN nor OUT (including a null phase) is used.
        /// </summary>
        public decimal? OdoIn { get; set; }
        /// <summary>
        /// Latest OUT-phase reading by read time, with row_version breaking ties; null when no OUT
        /// reading exists.
        /// </summary>
        public decimal? OdoOut { get; set; }
    }

    /// <summary>
    /// One sales invoice (SI) or credit note (SR) reached through the car or its jobs. Some fields
    /// are filled in code after the query.
    /// </summary>
    private sealed class InvoiceRow
    {
        public Guid DocId { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public string? Currency { get; set; }
        public decimal GrandTotal { get; set; }
        /// <summary>
        /// Taxable amount; used only to net quick credit notes out of quick-invoice income.
        /// </summary>
        public decimal Taxable { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyName { get; set; }
        /// <summary>
        /// The job the document names directly, or the job found through GarageSql.SiJobLink.
        /// </summary>
        public Guid? JobId { get; set; }
        /// <summary>
        /// A job reached through one of the document's ledger entries and its job centre, limited
        /// to this car's live jobs; LIMIT 1 picks a single one if several match.
        /// </summary>
        public Guid? ViaGlJobId { get; set; }
        /// <summary>
        /// The job of the document this one references through ref_doc_id, found the same way as
        /// JobId.
        /// </summary>
        public Guid? RefJobId { get; set; }
        public Guid? RefDocId { get; set; }
        /// <summary>
        /// True when the invoice has a positive non-CREDIT payment, or a net Receivable knock-off
        /// against it, or a net CustomerAdvance amount posted against it beyond 0.005.
        /// </summary>
        public bool HasSettlement { get; set; }

        /// <summary>
        /// Filled only for SI rows, from OutstandingBySiAsync; stays 0 for credit notes and for
        /// invoices the lookup doesn't return.
        /// </summary>
        public decimal OutstandingBase { get; set; }

        /// <summary>The visit the document answers: its job, or the quick invoice itself.</summary>
        public Guid VisitId { get; set; }
    }

    /// <summary>
    /// One settlement of an invoice, from the three-way UNION in the settlements query.
    /// </summary>
    private sealed class SettlementRow
    {
        public Guid InvoiceId { get; set; }
        public string Kind { get; set; } = "";   // TENDER | KNOCK | ADVANCE
        /// <summary>
        /// Null for tenders, which come from doc_payment rather than from a separate document;
        /// DocType, DocNo and Date are null for them as well.
        /// </summary>
        public Guid? DocId { get; set; }
        public string? DocType { get; set; }
        public string? DocNo { get; set; }
        /// <summary>
        /// Null for tenders; the receipts loop then falls back to the invoice's own date.
        /// </summary>
        public string? Date { get; set; }
        public string? Mode { get; set; }
        /// <summary>
        /// For KNOCK, the net credit less debit on Receivable accounts from one knocking document;
        /// for ADVANCE, the net debit less credit on CustomerAdvance posted by the invoice against
        /// one advance.
        /// </summary>
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// An advance receipt on the car or one of its jobs that still has an unused balance.
    /// </summary>
    private sealed class HeldRow
    {
        public Guid DocId { get; set; }
        /// <summary>
        /// Null when the advance was taken on the car itself rather than on a job; it is then filed
        /// under Guid.Empty.
        /// </summary>
        public Guid? JobId { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        /// <summary>
        /// CustomerAdvance credit less debit posted by the advance, minus debit less credit posted
        /// against it. Rows at 0.005 or below are dropped.
        /// </summary>
        public decimal Remaining { get; set; }
    }

    /// <summary>
    /// Catalogue item looked up once for every item id the file touches.
    /// </summary>
    private sealed class ItemRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string ItemType { get; set; } = "";
        /// <summary>
        /// Subwork flag from the shared JobDocumentsReader SQL expression; false when the
        /// expression yields null.
        /// </summary>
        public bool IsSubwork { get; set; }
        /// <summary>
        /// Set only when the item's garage stdHours is a JSON number; any other shape leaves it
        /// null.
        /// </summary>
        public decimal? StandardHours { get; set; }
        /// <summary>
        /// Code of the item's base unit of measure.
        /// </summary>
        public string? Uom { get; set; }
    }

    /// <summary>A line of a quick invoice, booked straight against the car outside every job card.</summary>
    private sealed class QuickLineRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public Guid? ItemId { get; set; }
        public string? ItemCode { get; set; }
        public string Description { get; set; } = "";
        /// <summary>
        /// SERVICE when the line has no catalogue item.
        /// </summary>
        public string ItemType { get; set; } = "";
        public bool IsSubwork { get; set; }
        public decimal Qty { get; set; }
        /// <summary>
        /// Never zero: a zero or null factor is read as 1, so Qty times Factor gives the quantity
        /// in base units.
        /// </summary>
        public decimal Factor { get; set; }
        public string? Uom { get; set; }
        /// <summary>
        /// Line total less VAT.
        /// </summary>
        public decimal Net { get; set; }
        public decimal? StandardHours { get; set; }
    }

    /// <summary>
    /// One insurance claim on one of the car's jobs.
    /// </summary>
    private sealed class ClaimRow
    {
        public Guid JobId { get; set; }
        public string? ClaimNo { get; set; }
        public string InsurerName { get; set; } = "";
        public string? LpoNo { get; set; }
        /// <summary>
        /// Read from the claim's excess_gross column.
        /// </summary>
        public decimal Excess { get; set; }
        public Guid? ExcessInvoiceId { get; set; }
        public Guid? InsurerInvoiceId { get; set; }
    }

    /// <summary>
    /// Returns null when the vehicle isn't found. Otherwise it runs every query in sequence on the
    /// given connection and transaction.
    /// </summary>
    public static async Task<CarFileDto?> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid vehicleId,
        GarageReportScope scope, bool allBranches, IReadOnlyCollection<Guid> allowed,
        bool canPrices, bool canCost, bool canInsurance, bool canContacts, CancellationToken ct)
    {
        // Prices are shown only to callers who may see prices.
        decimal? Money(decimal v) => canPrices ? v : null;
        // Costs and profit need both permissions; a caller with cost rights but no price rights
        // still sees null.
        decimal? Cost(decimal v) => canPrices && canCost ? v : null;

        // A missing vehicle ends the load before any other query runs.
        var vehicle = await VehicleRegister.LoadAsync(conn, tx, companyId, vehicleId, canContacts, ct);
        if (vehicle is null) return null;

        // May be null; every use below either trims it or substitutes an empty string.
        var baseCurrency = scope.Currency;
        // Decimal places of the company's base currency, defaulting to 2 when no currency row
        // matches. Used only to round cost per km.
        int decimals = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COALESCE(cur.decimals, 2)::int FROM company c LEFT JOIN currency cur ON cur.code = c.base_currency WHERE c.id = @C",
            new { C = companyId }, tx, cancellationToken: ct));

        // Allowed is passed as an array so SQL can use ANY(@Allowed); AllBranches true makes the
        // branch test pass for any branch.
        var jobFilter = new
        {
            CompanyId = companyId, V = vehicleId, AllBranches = allBranches, Allowed = allowed.ToArray()
        };
        // Warnings gathered while loading and returned with the file.
        var notes = scope.NewNotes();

        // — The visits: every live job card of the car, with its odometer in and out.
        const string jobSql = """
SELECT d.id AS Id, d.doc_type AS DocType, d.doc_no AS DocNo, d.doc_date::text AS Date, d.status AS Status,
       d.workflow_state AS StateCode, ws.name AS StateName, NULLIF(d.extra->>'complaints', '') AS Complaints,
       e.name AS Advisor, d.party_id AS PartyId, p.name AS PartyName,
       (SELECT c.id FROM job_center c WHERE c.garage_job_id = d.id AND c.company_id = d.company_id
        ORDER BY c.is_deleted, c.code LIMIT 1) AS CentreId,
       d.extra->'garageComeback'->>'originalJobNo' AS OriginalJobNo, NULLIF(btrim(d.extra->'garageComeback'->>'reason'), '') AS ComebackReason,
       d.extra->'garageComeback'->>'covered' AS Covered,
       ((d.extra->'garageComeback'->>'covered') IN ('WARRANTY', 'CUSTOMER')) AS IsComeback,
       COALESCE((array_agg(r.reading_value ORDER BY r.read_at, r.row_version) FILTER (WHERE r.phase = 'IN'))[1],
                (array_agg(r.reading_value ORDER BY r.read_at, r.row_version) FILTER (WHERE NOT COALESCE(r.phase IN ('IN','OUT'), false)))[1]) AS OdoIn,
       (array_agg(r.reading_value ORDER BY r.read_at DESC, r.row_version DESC) FILTER (WHERE r.phase = 'OUT'))[1] AS OdoOut
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
LEFT JOIN employee e ON e.id = d.salesman_id AND NOT e.is_deleted
LEFT JOIN workflow_definition wd ON wd.company_id = d.company_id AND wd.doc_type = d.doc_type AND wd.is_active AND NOT wd.is_deleted
LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = d.workflow_state AND NOT ws.is_deleted
LEFT JOIN garage_vehicle_reading r ON r.doc_id = d.id AND r.garage_vehicle_id = d.garage_vehicle_id AND r.reading_type = 'ODO_KM'
                                  AND @Live
WHERE d.company_id = @CompanyId AND d.garage_vehicle_id = @V AND d.doc_type = 'JC' AND NOT d.is_deleted
  AND d.status IN ('SUBMITTED', 'AMENDED') AND COALESCE(d.workflow_state, '') <> 'CANCELLED'
  AND (@AllBranches OR d.branch_id = ANY(@Allowed))
GROUP BY d.id, ws.name, e.name, p.name
ORDER BY d.doc_date DESC, d.doc_no DESC
""";
        // The @Live marker is replaced textually with the shared live-reading condition. Because
        // it sits in the LEFT JOIN's ON clause, dropped readings never drop the job itself. Rows
        // come newest first.
        var visitRows = Dapper.SqlMapper.AsList(await conn.QueryAsync<VisitRow>(
            new CommandDefinition(jobSql.Replace("@Live", GarageSql.LiveReading("r")),
                jobFilter, tx, cancellationToken: ct)));

        // Ids of the live job cards only, never quick invoices. They serve as @JobIds in every
        // later job query.
        var allVisitIds = visitRows.Select(j => j.Id).ToArray();
        // Only jobs that have a centre; the centre ids drive the centre-sums lookup.
        var centreByJob = visitRows.Where(j => j.CentreId is not null).ToDictionary(j => j.Id, j => j.CentreId!.Value);

        // Counts the car's job cards cancelled by status, or still submitted but cancelled in the
        // workflow. The visits query excludes these, so a count of 3 adds the note
        // CANCELLED_JOBS_LEFT_OUT:3.
        int notCost = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            """
SELECT count(*)::int FROM doc d WHERE d.company_id = @CompanyId AND d.garage_vehicle_id = @V AND d.doc_type = 'JC' AND NOT d.is_deleted
  AND (d.status = 'CANCELLED' OR (d.status IN ('SUBMITTED','AMENDED') AND d.workflow_state = 'CANCELLED'))
""", jobFilter, tx, cancellationToken: ct));
        if (notCost > 0) notes.Add($"CANCELLED_JOBS_LEFT_OUT:{notCost}");

        // Same filter as jobFilter, plus the live job ids for the money queries.
        var repFilter = new
        {
            CompanyId = companyId, V = vehicleId, JobIds = allVisitIds, AllBranches = allBranches,
            Allowed = allowed.ToArray()
        };

        // — The money: the sales invoices and credit notes reached through the car, its
        //   jobs, the jobs' cost centres, or the invoice a credit note was raised against.
        const string hasSettlementSql = """
(EXISTS (SELECT 1 FROM doc_payment pay WHERE pay.doc_id = d.id AND pay.mode <> 'CREDIT' AND pay.amount > 0 AND NOT pay.is_deleted)
 OR ABS(COALESCE((SELECT SUM(k.credit - k.debit) FROM gl_entry k JOIN account kac ON kac.id = k.account_id
                  WHERE k.against_doc_id = d.id AND kac.account_type = 'Receivable' AND NOT k.is_deleted), 0)) > 0.005
 OR ABS(COALESCE((SELECT SUM(k.debit - k.credit) FROM gl_entry k JOIN account kac ON kac.id = k.account_id
                  WHERE k.doc_id = d.id AND k.against_doc_id IS NOT NULL AND kac.account_type = 'CustomerAdvance' AND NOT k.is_deleted), 0)) > 0.005)
""";
        // A document qualifies when it names one of the jobs, names the car, carries a job through
        // ledger job centres (credit notes only), or is a credit note raised against an invoice of
        // the car or its jobs. Rows come oldest first.
        var invoiceRows = Dapper.SqlMapper.AsList(await conn.QueryAsync<InvoiceRow>(new CommandDefinition(
            $"""
SELECT d.id AS DocId, d.doc_type AS DocType, d.doc_no AS DocNo, d.doc_date::text AS Date, d.status AS Status,
       btrim(d.currency) AS Currency, d.grand_total AS GrandTotal, d.taxable AS Taxable, d.party_id AS PartyId, p.name AS PartyName,
       COALESCE(d.garage_job_id, {GarageSql.SiJobLink("d")}) AS JobId,
       (SELECT cj.garage_job_id FROM gl_entry g JOIN job_center cj ON cj.id = g.job_center_id
        WHERE g.doc_id = d.id AND NOT g.is_deleted AND cj.garage_job_id = ANY(@JobIds) LIMIT 1) AS ViaGlJobId,
       (SELECT COALESCE(r.garage_job_id, {GarageSql.SiJobLink("r")}) FROM doc r WHERE r.id = d.ref_doc_id) AS RefJobId,
       d.ref_doc_id AS RefDocId,
       {hasSettlementSql} AS HasSettlement
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type IN ('SI', 'SR')
  AND d.status IN ('SUBMITTED', 'AMENDED')
  AND (@AllBranches OR d.branch_id = ANY(@Allowed))
  AND (d.garage_job_id = ANY(@JobIds)
       OR (d.doc_type = 'SI' AND {GarageSql.SiJobLink("d")} = ANY(@JobIds))
       OR d.garage_vehicle_id = @V
       OR (d.doc_type = 'SR' AND EXISTS (SELECT 1 FROM gl_entry g JOIN job_center cj ON cj.id = g.job_center_id
                                         WHERE g.doc_id = d.id AND NOT g.is_deleted AND cj.garage_job_id = ANY(@JobIds)))
       -- a credit note raised by hand against the car's invoice carries neither the car nor the job: its source invoice does
       OR (d.doc_type = 'SR' AND EXISTS (SELECT 1 FROM doc ri WHERE ri.id = d.ref_doc_id AND NOT ri.is_deleted
                                         AND (ri.garage_job_id = ANY(@JobIds) OR ri.garage_vehicle_id = @V
                                              OR {GarageSql.SiJobLink("ri")} = ANY(@JobIds)))))
ORDER BY d.doc_date, d.row_version
""",
            repFilter, tx, cancellationToken: ct)));

        // A document tied to a job of another car is not this car's.
        var jobSet = allVisitIds.ToHashSet();
        // The first non-null of JobId, ViaGlJobId and RefJobId decides. If it names a job outside
        // this car's live jobs, the row is dropped; rows with none of the three are kept. For
        // example, an invoice linked to a cancelled job of this car is dropped, because cancelled
        // jobs are not in jobSet.
        invoiceRows = invoiceRows
            .Where(r => (r.JobId ?? r.ViaGlJobId ?? r.RefJobId) is not { } job || jobSet.Contains(job))
            .ToList();
        // The same order picks the visit. With no job at all, the document's own id becomes its
        // visit, which is what marks a quick invoice below.
        foreach (var r in invoiceRows)
            r.VisitId = r.JobId ?? r.ViaGlJobId ?? r.RefJobId ?? r.DocId;

        // Only invoices have an outstanding balance; credit notes keep 0.
        var invoiceIds = invoiceRows.Where(r => r.DocType == "SI").Select(r => r.DocId).ToArray();
        var outstanding = await JobMoneyQueries.OutstandingBySiAsync(conn, tx, companyId, invoiceIds, ct);
        // An invoice the lookup doesn't return is treated as having nothing outstanding.
        foreach (var r in invoiceRows.Where(r => r.DocType == "SI")) r.OutstandingBase = outstanding.GetValueOrDefault(r.DocId);

        // Quick invoices: sales on the car outside every job card, each its own visit.
        var quickIds = invoiceRows.Where(r => r.DocType == "SI" && !jobSet.Contains(r.VisitId)).Select(r => r.DocId).ToHashSet();
        // A quick invoice is an SI whose visit isn't one of the loaded jobs.
        var quickInvoices = invoiceRows.Where(r => quickIds.Contains(r.DocId)).ToList();
        // Credit notes with no live job of their own.
        var quickCredits = invoiceRows.Where(r => r.DocType == "SR" && !jobSet.Contains(r.VisitId)).ToList();
        foreach (var r in quickCredits)
        {
            // A credit note raised against a quick invoice is filed under that invoice's visit;
            // any other keeps its own id as its visit.
            if (r.RefDocId is { } src && quickIds.Contains(src)) r.VisitId = src;
        }

        // Case-insensitive match against the trimmed base currency; Currency was already trimmed
        // in SQL. With a null base, only documents with a null currency match.
        bool IsBase(InvoiceRow r) => string.Equals(r.Currency, baseCurrency?.Trim(), StringComparison.OrdinalIgnoreCase);

        // Counts every SI and SR outside the base currency. Those keep their rows but show no
        // amounts, so the note warns of the gap.
        int foreignCurrency = invoiceRows.Count(r => !string.Equals(r.Currency, baseCurrency?.Trim(), StringComparison.OrdinalIgnoreCase));
        // When this returns null, no note is added.
        var fcNote = GarageReportScope.ForeignCurrencyNote(foreignCurrency);
        if (fcNote is not null) notes.Add(fcNote);

        // — the settlements: tenders taken at the till, Receivable knock-offs, and
        //   customer advances netted into the invoice.
        var settlements = invoiceIds.Length == 0
            ? []
            : Dapper.SqlMapper.AsList(await conn.QueryAsync<SettlementRow>(new CommandDefinition(
                """
SELECT 'TENDER' AS Kind, pay.doc_id AS InvoiceId, NULL::uuid AS DocId, NULL::text AS DocType, NULL::text AS DocNo,
       NULL::text AS Date, pay.mode AS Mode, pay.amount AS Amount
FROM doc_payment pay
WHERE pay.doc_id = ANY(@InvIds) AND pay.mode <> 'CREDIT' AND pay.amount > 0 AND NOT pay.is_deleted
UNION ALL
SELECT 'KNOCK', g.against_doc_id, k.id, k.doc_type, k.doc_no, k.doc_date::text, NULL::text, SUM(g.credit - g.debit)
FROM gl_entry g JOIN account ac ON ac.id = g.account_id
JOIN doc k ON k.id = g.doc_id AND k.status IN ('SUBMITTED','AMENDED') AND NOT k.is_deleted
WHERE g.against_doc_id = ANY(@InvIds) AND ac.account_type = 'Receivable' AND NOT g.is_deleted
GROUP BY g.against_doc_id, k.id, k.doc_type, k.doc_no, k.doc_date
HAVING ABS(SUM(g.credit - g.debit)) > 0.005
UNION ALL
SELECT 'ADVANCE', g.doc_id, adr.id, 'ADR', adr.doc_no, adr.doc_date::text, NULL::text, SUM(g.debit - g.credit)
FROM gl_entry g JOIN account ac ON ac.id = g.account_id
JOIN doc adr ON adr.id = g.against_doc_id AND NOT adr.is_deleted
WHERE g.doc_id = ANY(@InvIds) AND ac.account_type = 'CustomerAdvance' AND NOT g.is_deleted
GROUP BY g.doc_id, adr.id, adr.doc_no, adr.doc_date
HAVING SUM(g.debit - g.credit) > 0.005
""",
                    new { InvIds = invoiceIds }, tx, cancellationToken: ct)));

        // Advances received on the car or its jobs and not yet used against an invoice.
        var held = (await conn.QueryAsync<HeldRow>(new CommandDefinition(
                """
SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_date::text AS Date, d.garage_job_id AS JobId,
       COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account ac ON ac.id = g.account_id
                 WHERE g.doc_id = d.id AND ac.account_type = 'CustomerAdvance' AND NOT g.is_deleted), 0)
     - COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account ac ON ac.id = g.account_id
                 WHERE g.against_doc_id = d.id AND ac.account_type = 'CustomerAdvance' AND NOT g.is_deleted), 0) AS Remaining
FROM doc d
WHERE d.company_id = @CompanyId AND d.doc_type = 'ADR' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
  AND (d.garage_job_id = ANY(@JobIds) OR (d.garage_vehicle_id = @V AND d.garage_job_id IS NULL))
  AND (@AllBranches OR d.branch_id = ANY(@Allowed))
""", repFilter, tx, cancellationToken: ct)))
              .Where(h => h.Remaining > 0.005m).ToList();

        // — the work.
        var estimates = await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, allVisitIds, ct);
        // For each job's estimate, keeps billable line states and takes the first state per
        // LineKey, giving (job id, state) pairs. Item1 is the job id and Item2 the state.
        var lineStates = estimates.SelectMany(kv => kv.Value
            .Where(s => s.Billable)
            .GroupBy(s => s.Line.LineKey)
            .Select(g => (kv.Key, g.First()))).ToList();
        // Item ids of the kept lines, gathered so every item is loaded in one query below.
        var itemIds = lineStates.Where(b => b.Item2.Line.ItemId is not null)
            .Select(b => b.Item2.Line.ItemId!.Value).Distinct().ToList();
        // The base currency is passed as an empty string when it is null.
        var jobPartLines = await GarageJobPnl.PartsAsync(conn, tx, companyId, allVisitIds, estimates, baseCurrency ?? "", ct);
        itemIds.AddRange(jobPartLines.Select(p => p.ItemId));

        // Loads only the lines of quick invoices in the base currency; lines of foreign-currency
        // quick invoices are left out. The subwork marker is replaced textually with the shared
        // expression. With a null base, @Base is null, the equality never holds, and no lines come
        // back.
        var quickLines = quickIds.Count == 0
            ? []
            : Dapper.SqlMapper.AsList(await conn.QueryAsync<QuickLineRow>(new CommandDefinition(
                """
SELECT l.doc_id AS DocId, d.doc_no AS DocNo, l.item_id AS ItemId, i.code AS ItemCode,
       COALESCE(NULLIF(l.description, ''), i.name, '') AS Description, COALESCE(i.item_type, 'SERVICE') AS ItemType,
       COALESCE(@SubworkExpr, false) AS IsSubwork,
       l.qty AS Qty, COALESCE(NULLIF(l.factor, 0), 1) AS Factor, u.code AS Uom, l.line_total - l.vat_amt AS Net,
       CASE WHEN jsonb_typeof(i.extra->'garage'->'stdHours') = 'number' THEN (i.extra->'garage'->>'stdHours')::numeric END AS StandardHours
FROM doc_line l JOIN doc d ON d.id = l.doc_id
LEFT JOIN item i ON i.id = l.item_id LEFT JOIN item_group g ON g.id = i.group_id LEFT JOIN uom u ON u.id = l.uom_id
WHERE l.doc_id = ANY(@Ids) AND NOT l.is_deleted AND btrim(d.currency) = @Base
ORDER BY d.doc_date, l.line_no
""".Replace("@SubworkExpr", JobDocumentsReader.IsSubworkItemSql("i", "g")),
                    new { Ids = quickIds.ToArray(), Base = baseCurrency?.Trim() }, tx, cancellationToken: ct)));

        // Adds the quick lines' items to the one item lookup.
        itemIds.AddRange(quickLines.Where(l => l.ItemId is not null).Select(l => l.ItemId!.Value));

        // One query for every distinct item id in the company, keyed by id; with no ids the query
        // is skipped.
        var items = itemIds.Count == 0
            ? new Dictionary<Guid, ItemRow>()
            : (await conn.QueryAsync<ItemRow>(new CommandDefinition(
                """
SELECT i.id AS Id, i.code AS Code, i.name AS Name, i.item_type AS ItemType,
       COALESCE(@SubworkExpr, false) AS IsSubwork,
       CASE WHEN jsonb_typeof(i.extra->'garage'->'stdHours') = 'number' THEN (i.extra->'garage'->>'stdHours')::numeric END AS StandardHours,
       u.code AS Uom
FROM item i LEFT JOIN item_group g ON g.id = i.group_id LEFT JOIN uom u ON u.id = i.base_uom
WHERE i.company_id = @CompanyId AND i.id = ANY(@Ids)
""".Replace("@SubworkExpr", JobDocumentsReader.IsSubworkItemSql("i", "g")),
                new { CompanyId = companyId, Ids = itemIds.Distinct().ToArray() }, tx, cancellationToken: ct)))
              .ToDictionary(r => r.Id);

        // Without the clock, work events, clock replays and technician names all stay empty.
        bool clockInstalled = scope.ClockInstalled;
        // Per job, the work events pass through WorkTime.Live; they are skipped when there are no
        // jobs.
        var workEvents = clockInstalled && allVisitIds.Length > 0
            ? (await GarageWorkReader.JobEventsAsync(conn, tx, companyId, allVisitIds, ct))
                .GroupBy(e => e.JobId).ToDictionary(g => g.Key, g => WorkTime.Live(g))
            : new Dictionary<Guid, List<WorkEvent>>();
        // Clock events for the jobs, replayed up to scope.AsOf; each replayed clock's Segments
        // later give the time posted per job.
        var still = clockInstalled && allVisitIds.Length > 0
            ? WorkTime.ReplayAll(
                await GarageWorkReader.ClockEventsForJobsAsync(conn, tx, companyId, allVisitIds, ct),
                scope.AsOf)
            : new Dictionary<Guid, TechnicianClock>();
        // Names of every technician; an id not found here is shown later as "?".
        Dictionary<Guid, string> techs = clockInstalled
            ? (await GarageWorkReader.TechniciansAsync(conn, tx, companyId, null, ct)).ToDictionary(t => t.Id, t => t.Name)
            : new Dictionary<Guid, string>();

        // Labour cost per job as of scope.AsOf; the clock flag is passed along.
        var labour = await GarageLabourCostReader.LoadAsync(conn, tx, companyId, allVisitIds, scope.AsOf, ct, clockInstalled);
        var jobLedger = await GarageJobLedgerCost.LoadManyAsync(conn, tx, companyId, allVisitIds, ct);

        // Ledger sums only for the centres the jobs have.
        var centreSums = await GarageJobPnl.LoadSumsAsync(conn, tx, companyId, centreByJob.Values.ToArray(), ct);
        // Stock-ledger value change per quick invoice and item, with the sign flipped so an issue
        // becomes a positive cost: a delta of -80 gives a cost of 80.
        var quickCost = quickIds.Count == 0
            ? new Dictionary<(Guid, Guid), decimal>()
            : (await conn.QueryAsync<(Guid DocId, Guid ItemId, decimal M)>(new CommandDefinition(
                """
SELECT s.doc_id, s.item_id, COALESCE(SUM(s.value_delta), 0) FROM stock_ledger s
WHERE s.doc_id = ANY(@Ids) AND NOT s.is_deleted GROUP BY s.doc_id, s.item_id
""", new { Ids = quickIds.ToArray() }, tx, cancellationToken: ct)))
              .ToDictionary(r => (r.DocId, r.ItemId), r => -r.M);

        // A line counts as stock only when its item was loaded and has type STOCK; a line whose
        // item wasn't loaded counts as not stock.
        bool IsStock(QuickLineRow l) => l.ItemId is { } i && items.GetValueOrDefault(i)?.ItemType == "STOCK";
        // Called only on stock lines, which always have an item, so ItemId is not null here. It gives
        // the item's whole cost on the invoice, so a sum takes one line per invoice and item.
        decimal QuickCost(QuickLineRow l) => quickCost.GetValueOrDefault((l.DocId, l.ItemId!.Value));

        // — the visit number each row is filed under: the job number, or the quick invoice's number.
        var visitNo = visitRows.ToDictionary(j => j.Id, j => GarageJobList.JobNoOf(j.DocNo));
        // Quick invoices are keyed by their own id and show their invoice number.
        foreach (var q in quickInvoices) visitNo[q.DocId] = q.DocNo;
        // An empty string for an unknown visit, such as Guid.Empty for an advance held on the car.
        string Vn(Guid visit) => visitNo.TryGetValue(visit, out var n) ? n : "";

        // Foreign-currency documents keep their currency code but show no amounts. Credit notes
        // show only the grand total. Payment status is given only for invoices, and only to
        // callers who may see prices.
        CarFileInvoiceDto ToInvoice(InvoiceRow r)
        {
            // Credit notes have nothing received.
            decimal received = r.DocType == "SI" ? GarageReportMath.Received(r.Status, r.GrandTotal, r.OutstandingBase) : 0;
            return new(
                r.DocId, r.DocType, r.DocNo, r.Date, r.VisitId, Vn(r.VisitId), r.PartyName,
                r.Currency ?? "",
                IsBase(r) ? Money(r.GrandTotal) : null,
                r.DocType == "SI" && IsBase(r) ? Money(received) : null,
                r.DocType == "SI" && IsBase(r) ? Money(Math.Max(r.OutstandingBase, 0)) : null,
                r.DocType == "SI" && canPrices ? JobMoneyQueries.PaymentStatus(r.Status, r.OutstandingBase, r.HasSettlement) : null);
        }

        // Dates and document numbers are ordered as text, with ordinal comparison.
        var invoices = invoiceRows
            .OrderBy(r => r.Date, StringComparer.Ordinal).ThenBy(r => r.DocNo, StringComparer.Ordinal).Select(ToInvoice).ToList();

        // Receipt rows for each base-currency invoice's settlements, then one row per advance
        // still held.
        var receipts = new List<CarFileReceiptDto>();
        // Running totals for the file: takenCash sums everything except credits, returnedCash sums
        // credits.
        decimal takenCash = 0, returnedCash = 0;
        // Foreign-currency invoices are left out, so their settlements never reach the cash
        // totals.
        foreach (var inv in invoiceRows.Where(r => r.DocType == "SI" && IsBase(r))
                     .OrderBy(r => r.Date, StringComparer.Ordinal).ThenBy(r => r.DocNo, StringComparer.Ordinal))
        {
            // Tenders and advances keep their kind. A knock-off is named by the knocking document:
            // RV becomes RECEIPT, SR or CN becomes CREDIT, anything else OTHER. A tender has no
            // date and so takes the invoice's.
            var paid = settlements
                .Where(x => x.InvoiceId == inv.DocId)
                .OrderBy(x => x.Date ?? inv.Date, StringComparer.Ordinal)
                .Select(x => (
                    T: x.Kind switch { "TENDER" => "TENDER", "ADVANCE" => "ADVANCE",
                        _ => x.DocType switch { "RV" => "RECEIPT", "SR" or "CN" => "CREDIT", _ => "OTHER" } },
                    Doc: x.DocId, x.DocType, x.DocNo, Date: x.Date ?? inv.Date, x.Mode, A: x.Amount))
                .ToList();
            // What the invoice has received beyond its recorded settlements is laid on its
            // last advance, or shown as a receipt of its own.
            decimal received = GarageReportMath.Received(inv.Status, inv.GrandTotal, inv.OutstandingBase);
            // Example: received 500, recorded settlements 450, so the gap is 50.
            decimal gap = received - paid.Sum(x => x.A);
            // A gap of half a cent or less is treated as rounding and ignored. A negative gap is
            // ignored too.
            if (gap > 0.005m)
            {
                // The gap goes on the last ADVANCE row. With none, an OTHER row for the gap, dated
                // on the invoice, is added.
                int advance = paid.FindLastIndex(x => x.T == "ADVANCE");
                if (advance >= 0)
                {
                    // The rows are value tuples, so the row is copied, changed and written back;
                    // changing a copy alone would leave the list unchanged.
                    var topUp = paid[advance];
                    topUp.A = paid[advance].A + gap;
                    paid[advance] = topUp;
                }
                else paid.Add(("OTHER", (Guid?)null, (string?)null, (string?)null, inv.Date, (string?)null, gap));
            }
            foreach (var p in paid)
            {
                // A gap row is OTHER, so it always adds to takenCash.
                if (p.T == "CREDIT") returnedCash += p.A; else takenCash += p.A;
                receipts.Add(new(p.Doc, p.DocType, p.DocNo, p.Date, p.T, inv.DocId, inv.DocNo, inv.VisitId,
                    Vn(inv.VisitId), Money(p.A), p.Mode));
            }
        }
        // Total of all unused advances, shown in the file totals.
        decimal cashHeld = 0;
        foreach (var h in held.OrderBy(h => h.Date, StringComparer.Ordinal))
        {
            cashHeld += h.Remaining;
            // An advance without a job is filed under Guid.Empty, whose visit number is an empty
            // string.
            var visit = h.JobId ?? Guid.Empty;
            receipts.Add(new(h.DocId, "ADR", h.DocNo, h.Date, "ADVANCE_HELD", null, null, visit, Vn(visit), Money(h.Remaining), null));
        }

        // Every SI, whatever its currency; VisitTotals is given the base currency to judge them
        // by.
        var visitInvoices = invoiceRows.Where(r => r.DocType == "SI")
            .Select(r => new VisitInvoice(r.Status, r.Currency ?? "", r.GrandTotal, r.OutstandingBase)).ToList();
        var totals = JobMoneyQueries.VisitTotals(visitInvoices, baseCurrency ?? "");
        // Grand totals of base-currency credit notes, job and quick alike.
        decimal returnedNet = invoiceRows.Where(r => r.DocType == "SR" && IsBase(r)).Sum(r => r.GrandTotal);

        // — the cost-centre sums, plus the wages the ledger tagged to each job's lines, plus
        //   the quick invoices' net sales and stock cost on a centre of their own.
        var ledgerSums = centreSums.ToList();
        // Wages the ledger tagged to a job's lines become an EXPENSE sum with source PI on the
        // job's centre. A positive amount goes in the first amount slot; a negative one, sign
        // flipped, goes in the second, so -40 becomes (0, 40).
        var tagged = new List<JobCentreSum>();
        foreach (var v in visitRows.Where(j => j.CentreId is not null))
        {
            decimal lineTagged = jobLedger.GetValueOrDefault(v.Id)?.LineTagged ?? 0;
            if (lineTagged != 0)
                tagged.Add(new JobCentreSum(v.CentreId!.Value, "EXPENSE", null, "PI",
                    lineTagged > 0 ? lineTagged : 0, lineTagged < 0 ? -lineTagged : 0));
        }
        // Net of every loaded quick line; foreign-currency quick invoices contribute nothing,
        // since their lines weren't loaded.
        decimal quickNet = quickLines.Sum(l => l.Net);
        // Taxable, not grand total, so VAT is kept out of the income figure.
        decimal quickReturned = quickCredits.Where(IsBase).Sum(r => r.Taxable);
        // One line per invoice and item, because QuickCost returns the item's whole cost on the
        // invoice; two lines of the same item would otherwise count it twice.
        decimal quickStock = quickLines.Where(IsStock).DistinctBy(l => (l.DocId, l.ItemId)).Sum(l => QuickCost(l));
        var quickSums = new List<JobCentreSum>();
        // The quick invoices share one centre, Guid.Empty: income net of returns, and stock cost
        // as COGS.
        if (quickIds.Count > 0)
        {
            quickSums.Add(new JobCentreSum(Guid.Empty, "INCOME", null, "SI", 0, quickNet - quickReturned));
            quickSums.Add(new JobCentreSum(Guid.Empty, "EXPENSE", "COGS", "SI", quickStock, 0));
        }
        // Centre sums, tagged wages and quick sums together feed both the file margin and each
        // job's margin.
        var allSums = ledgerSums.Concat(tagged).Concat(quickSums).ToList();

        // A job with no labour record counts as JobLabourCost.None.
        var labours = visitRows.Select(j => labour.GetValueOrDefault(j.Id) ?? JobLabourCost.None).ToList();
        // Margin for the whole file, quick invoices included; its total cost also drives cost per
        // km.
        var margin = GarageJobPnl.WithLabour(allSums, labours);
        if (margin.Basis != "CLOCK") notes.Add(LabourEstimatedNote);

        // Takes only the sums on the job's own centre. A job without a centre gets none, and its
        // margin is labour alone. Quick-invoice sums never match here, since no job centre is
        // Guid.Empty.
        JobMargin MarginOf(Guid jobId, Guid? centre)
        {
            var sums = allSums.Where(s => centre is { } c && s.CentreId == c).ToList();
            var lab = labour.GetValueOrDefault(jobId) ?? JobLabourCost.None;
            return GarageJobPnl.WithLabour(GarageJobPnl.Compose(sums), lab.Cost, lab.Basis);
        }

        var visits = new List<CarFileVisitDto>();
        foreach (var j in visitRows)
        {
            // Invoices filed under this job; credit notes are left out.
            var vi = invoiceRows.Where(r => r.DocType == "SI" && r.VisitId == j.Id)
                .Select(r => new VisitInvoice(r.Status, r.Currency ?? "", r.GrandTotal, r.OutstandingBase));
            var vt = JobMoneyQueries.VisitTotals(vi, baseCurrency ?? "");
            var mg = MarginOf(j.Id, j.CentreId);
            visits.Add(new CarFileVisitDto(
                j.Id, "JOB", GarageJobList.JobNoOf(j.DocNo), j.Date, j.Status,
                j.StateCode, j.StateName, j.Complaints, j.Advisor, j.OdoIn, j.OdoOut, j.IsComeback,
                Money(vt.Invoiced), Money(vt.Outstanding),
                Cost(mg.TotalCost), Cost(mg.Profit)));
        }
        // Each quick invoice becomes a visit of type QUICK with no workflow, complaints, advisor,
        // odometer or comeback.
        foreach (var q in quickInvoices)
        {
            var vt = JobMoneyQueries.VisitTotals(new[] { new VisitInvoice(q.Status, q.Currency ?? "", q.GrandTotal, q.OutstandingBase) },
                baseCurrency ?? "");
            // Base-currency lines only, so a foreign-currency quick invoice shows zero sales.
            decimal sales = quickLines.Where(l => l.DocId == q.DocId).Sum(l => l.Net);
            // One row per item within this invoice, since QuickCost already holds the item's whole
            // cost. Profit below is net sales minus this cost.
            decimal end = quickLines.Where(l => l.DocId == q.DocId && IsStock(l))
                .DistinctBy(l => l.ItemId).Sum(l => QuickCost(l));
            visits.Add(new CarFileVisitDto(
                q.DocId, "QUICK", q.DocNo, q.Date, q.Status, null, null, null, null, null, null, false,
                Money(vt.Invoiced), Money(vt.Outstanding), Cost(end), Cost(sales - end)));
        }
        // Newest first, by date text and then document number.
        visits = visits.OrderByDescending(v => v.Date, StringComparer.Ordinal).ThenByDescending(v => v.DocNo, StringComparer.Ordinal).ToList();

        // — the parts.
        var parts = jobPartLines.Where(p => p.QtyInvoiced != 0 || p.QtyIssued != 0 || p.Cost != 0 || p.Revenue != 0)
            .Select(p => new CarFilePartDto(
                p.JobId, Vn(p.JobId), p.ItemId,
                items.GetValueOrDefault(p.ItemId)?.Code ?? "", items.GetValueOrDefault(p.ItemId)?.Name ?? "",
                items.GetValueOrDefault(p.ItemId)?.Uom ?? "",
                p.QtyInvoiced, p.QtyIssued, Money(p.Revenue), Cost(p.Cost)))
            .ToList();
        // Quick stock lines grouped by invoice and item. The quantity is in base units (Qty times
        // Factor), nothing is recorded as issued, and the cost is the stock ledger's.
        parts.AddRange(quickLines.Where(IsStock)
            .GroupBy(l => (l.DocId, ItemId: l.ItemId!.Value))
            .Select(g =>
            {
                // IsStock already proved the item is in the dictionary, so the indexer finds it.
                var it = items[g.Key.ItemId];
                return new CarFilePartDto(
                    g.Key.DocId, Vn(g.Key.DocId), g.Key.ItemId, it.Code, it.Name, it.Uom,
                    g.Sum(x => x.Qty * x.Factor), 0, Money(g.Sum(x => x.Net)), Cost(quickCost.GetValueOrDefault(g.Key)));
            }));
        // Ordered by visit number, then item code, as text.
        parts = parts.OrderBy(p => p.VisitNo, StringComparer.Ordinal).ThenBy(p => p.ItemCode, StringComparer.Ordinal).ToList();

        // Uses the catalogue item's type and subwork flag when the item was loaded; otherwise the
        // line's own type, or SERVICE.
        bool IsLabourLine(ServiceLineState s)
        {
            var item = s.Line.ItemId is { } id ? items.GetValueOrDefault(id) : null;
            return JobCostView.CategoryOf(item?.ItemType ?? s.Line.ItemType ?? "SERVICE", item?.IsSubwork ?? false) == "LABOUR";
        }

        // — the services and the technicians' hours.
        var services = new List<CarFileServiceDto>();
        // One row per technician per job, plus one row for work sold to no technician.
        var labourDtos = new List<CarFileLabourDto>();
        // Quick invoices have no work events, estimate lines or clock segments, so they are
        // covered separately below.
        foreach (var jobId in allVisitIds)
        {
            // A job without events gets an empty list.
            var grp = workEvents.GetValueOrDefault(jobId) ?? [];
            // Current assignments keyed by (line key, technician); each value carries the
            // estimated hours.
            var currents = WorkTime.CurrentAssignments(grp);
            // Only the job's billable lines whose category is LABOUR.
            var lines = lineStates
                .Where(b => b.Item1 == jobId)
                .Select(b => b.Item2)
                .Where(IsLabourLine)
                .ToList();
            // Segments of every replayed clock that fall on this job, across all technicians.
            var posted = still.Values
                .SelectMany(c => c.Segments)
                .Where(s => s.JobId == jobId)
                .ToList();

            // Sold hours per technician, shared between the technicians assigned to each line.
            var sold = new Dictionary<Guid, decimal>();
            // Each labour line's sold hours are split among its assigned technicians and added to
            // their totals.
            foreach (var s in lines)
            {
                var key = s.Line.ItemId is { } itemId ? items.GetValueOrDefault(itemId) : null;
                // (technician, estimated hours) for each technician assigned to this line.
                var worked = currents
                    .Where(kv => kv.Key.Item1 == s.Line.LineKey)
                    .Select(kv => (kv.Key.Item2, kv.Value.EstHours))
                    .ToList();
                // Hours with no assigned technician come back under
                // GarageProductivity.NotAssigned.
                foreach (var (tech, h) in GarageProductivity.SoldByTechnician(s.Line.Qty, s.Line.UomCode, worked))
                    sold[tech] = sold.GetValueOrDefault(tech) + h;
                // Anyone assigned to the line or with clocked time on it, named once each and
                // sorted case-insensitively.
                var techNames = worked.Select(x => x.Item1)
                    .Concat(posted.Where(x => x.LineKey == s.Line.LineKey).Select(x => x.TechnicianId))
                    .Distinct()
                    .Select(t => techs.GetValueOrDefault(t) ?? "?")
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The hours the card agreed for the line, from the catalogue standard.
                decimal? agreed = JobLabourCost.LineHours(new LabourLine(
                    s.Line.LineKey, s.Line.Qty, s.Line.UomCode, key?.StandardHours, []));
                // Net is the line total less VAT. The status is INVOICED once the consumed
                // quantity reaches a positive quantity; otherwise it is the line's decision.
                services.Add(new CarFileServiceDto(
                    jobId, Vn(jobId), GarageJobList.JobNoOf(s.Line.DocNo), s.Line.ItemCode, s.Line.DisplayDescription, s.Line.Qty, s.Line.UomCode,
                    agreed is { } ah ? WorkTime.Round(ah) : null, Money(s.Line.LineTotal - s.Line.VatAmt),
                    techNames.Count == 0 ? null : string.Join(", ", techNames),
                    s.Line.ConsumedQty >= s.Line.Qty && s.Line.Qty > 0 ? "INVOICED" : s.Decision));
            }

            // Estimated hours per technician across the job's assignments, with a missing estimate
            // counting as 0.
            var estimated = currents
                .GroupBy(a => a.Key.Item2)
                .ToDictionary(g => g.Key, g => g.Sum(a => a.Value.EstHours ?? 0));
            // Clocked hours per technician on this job.
            var clocked = posted
                .GroupBy(x => x.TechnicianId)
                .ToDictionary(g => g.Key, g => g.Sum(x => WorkTime.Hours(x)));
            // Each technician who clocked, was assigned or was sold hours gets exactly one row;
            // NotAssigned is left out here.
            foreach (var t in clocked.Keys.Concat(estimated.Keys).Concat(sold.Keys.Where(k => k != GarageProductivity.NotAssigned)).Distinct())
            {
                labourDtos.Add(new CarFileLabourDto(
                    jobId, Vn(jobId), t, techs.GetValueOrDefault(t) ?? "?",
                    WorkTime.Round(clocked.GetValueOrDefault(t)),
                    WorkTime.Round(estimated.GetValueOrDefault(t)),
                    WorkTime.Round(sold.GetValueOrDefault(t))));
            }
            // Work sold against no technician is shown as a row of its own.
            if (sold.TryGetValue(GarageProductivity.NotAssigned, out var unassigned) && unassigned > 0)
                labourDtos.Add(new CarFileLabourDto(jobId, Vn(jobId), null, "",
                    0m, 0m, WorkTime.Round(unassigned)));
        }
        // The quick invoices' service lines, invoiced as they were sold.
        foreach (var q in quickLines.Where(l => (l.ItemId is null || items.GetValueOrDefault(l.ItemId.Value)?.ItemType != "STOCK") && !l.IsSubwork))
        {
            // Non-stock, non-subwork quick lines. The quick invoice number stands for both the
            // visit and the document; hours come from the catalogue standard, no technicians are
            // listed, and the status is always INVOICED.
            services.Add(new CarFileServiceDto(
                q.DocId, q.DocNo, q.DocNo, q.ItemCode, q.Description, q.Qty, q.Uom,
                JobLabourCost.LineHours(new LabourLine(Guid.Empty, q.Qty, q.Uom, q.StandardHours, [])) is { } wh
                    ? WorkTime.Round(wh) : null,
                Money(q.Net), null,
                "INVOICED"));
        }
        // Ordered by visit number, then the job or document number.
        services = services.OrderBy(s => s.VisitNo, StringComparer.Ordinal).ThenBy(s => s.DocNo, StringComparer.Ordinal).ToList();

        // — the cost of each job by stream: the ledger's figures, with what the cost centre
        //   holds beyond them added to parts and expenses, and the labour cost.
        var costDtos = new List<CarFileCostDto>();
        // Quick invoices get only their stock cost, added after this loop.
        foreach (var j in visitRows)
        {
            // A job the ledger or labour lookups don't return is treated as empty.
            var ledger = jobLedger.GetValueOrDefault(j.Id) ?? JobLedgerCost.Empty(j.Id);
            var lab = labour.GetValueOrDefault(j.Id) ?? JobLabourCost.None;
            // Composes this job's centre sums, tagged wages included; a job without a centre
            // composes nothing.
            var from = GarageJobPnl.Compose(allSums.Where(s => j.CentreId is { } c && s.CentreId == c));
            // The centre's parts and other costs beyond what the ledger already splits out. With
            // 300 of parts on the centre and 250 in the ledger, 50 is added to PARTS.
            var pct = from.PartsCost - ledger.PartsCost;
            var pdc = from.OtherCost - ledger.OtherCost;
            Add("PARTS", ledger.PartsCogs + pct);
            Add("MATERIALS", ledger.Materials);
            Add("BOUGHT", ledger.Bought);
            Add("SUBWORK", ledger.Subwork);
            Add("EXPENSES", ledger.Expenses + pdc);
            Add("LABOUR", lab.Cost, lab.RowBasis);

            // Zero amounts are skipped, except LABOUR when the job has clocked or estimated hours,
            // so hours costed at zero still show a labour row.
            void Add(string kind, decimal amount, string? basis = null)
            {
                if (amount == 0 && !(kind == "LABOUR" && lab.ClockedHours + lab.EstimatedHours > 0)) return;
                costDtos.Add(new(j.Id, GarageJobList.JobNoOf(j.DocNo), kind, Cost(amount), basis));
            }
        }
        // A quick invoice's stock cost.
        foreach (var q in quickInvoices)
        {
            // One cost per item on the invoice, for the same reason as quickStock above.
            decimal stock = quickLines.Where(l => l.DocId == q.DocId && IsStock(l)).DistinctBy(l => l.ItemId).Sum(l => QuickCost(l));
            if (stock != 0)
                costDtos.Add(new CarFileCostDto(q.DocId, q.DocNo, "PARTS", Cost(stock), null));
        }

        // — the cost documents behind the jobs, for a caller who may see both prices and costs.
        var costDocs = new List<CarFileCostDocDto>();
        // Loaded only when the caller may see both prices and costs, and only for jobs.
        if (canPrices && canCost && allVisitIds.Length > 0)
        {
            var documents = await JobDocumentsReader.LoadManyAsync(conn, tx, companyId, allVisitIds, allBranches, allowed, ct);
            foreach (var (jobId, docs) in documents)
            {
                foreach (var stream in new[] { "PURCHASE", "SUBWORK", "EXPENSE", "MATERIALS" })
                {
                    // Only the documents LiveOf returns for the stream are listed.
                    foreach (var d in docs.LiveOf(stream))
                    {
                        // PURCHASE and SUBWORK use their own net figures; EXPENSE and MATERIALS
                        // use the document's Net.
                        decimal net = stream == "PURCHASE" ? d.PurchaseNet : stream == "SUBWORK" ? d.SubworkNet : d.Net;
                        costDocs.Add(new CarFileCostDocDto(jobId, Vn(jobId), d.DocId, d.DocType, d.DocNo, d.Date, stream, d.PartyName, net));
                    }
                }
            }
            // Ordered by visit number, date and document number, as text.
            costDocs = costDocs.OrderBy(d => d.VisitNo, StringComparer.Ordinal).ThenBy(d => d.Date, StringComparer.Ordinal)
                .ThenBy(d => d.DocNo, StringComparer.Ordinal).ToList();
        }

        // Stays empty without insurance rights, without the insurance feature, or when there are
        // no jobs.
        var claims = new List<CarFileClaimDto>();
        if (canInsurance && scope.InsuranceInstalled && allVisitIds.Length > 0)
        {
            const string claimSql = """
SELECT c.garage_job_id AS JobId, c.claim_no AS ClaimNo, ip.name AS InsurerName, c.lpo_no AS LpoNo, c.excess_gross AS Excess,
       c.excess_invoice_id AS ExcessInvoiceId, c.insurer_invoice_id AS InsurerInvoiceId
FROM garage_insurance_claim c JOIN party ip ON ip.id = c.insurer_party_id
WHERE c.company_id = @CompanyId AND c.garage_job_id = ANY(@JobIds) AND NOT c.is_deleted
""";
            // Claims of deleted records are left out; each claim needs a matching insurer party.
            var rows = await conn.QueryAsync<ClaimRow>(new CommandDefinition(claimSql,
                new { CompanyId = companyId, JobIds = allVisitIds }, tx, cancellationToken: ct));
            // Only the excess is a money figure, so only it is hidden from callers who can't see
            // prices.
            claims.AddRange(rows.Select(c => new CarFileClaimDto(
                c.JobId, Vn(c.JobId), c.ClaimNo, c.InsurerName, c.LpoNo, Money(c.Excess),
                c.ExcessInvoiceId, c.InsurerInvoiceId)));
        }
        // A comeback's cost is the job's total cost from MarginOf.
        var comebacks = visitRows.Where(j => j.IsComeback).Select(j =>
        {
            var mg = MarginOf(j.Id, j.CentreId);
            return new CarFileComebackDto(
                j.Id, GarageJobList.JobNoOf(j.DocNo), j.Date, j.OriginalJobNo, j.ComebackReason, j.Covered, Cost(mg.TotalCost));
        }).ToList();

        // ODO_KM readings of the car, with an extra SQL condition passed through to the reader.
        var readings = await VehicleRegister.QueryReadingsAsync(conn, tx, companyId, vehicleId,
            "AND r.reading_type = 'ODO_KM' AND m.id IS NULL", "", null, ct);
        // Highest minus lowest reading; 0 with fewer than two readings.
        decimal moved = KmCovered(readings.Select(r => r.Value).ToList());
        // Oldest first by read time, compared as text.
        var odo = readings.OrderBy(r => r.ReadAt, StringComparer.Ordinal)
            .Select(r => new CarFileOdoDto(r.ReadAt, r.Value, r.DeltaFromPrevious, r.DocNo)).ToList();
        // The reading with the latest read time, or null when the car has none.
        decimal? latestOdo = readings.OrderByDescending(r => r.ReadAt, StringComparer.Ordinal)
            .Select(r => (decimal?)r.Value).FirstOrDefault();
        // Whole-file total cost over kilometres covered: 2,000 over 8,000 km at 2 decimals gives
        // 0.25, and 0 km gives null.
        var perKm = CostPerKm(margin.TotalCost, moved, decimals);

        // The span of the car's visits, first to last, jobs and quick invoices alike.
        var visitDates = visits.Select(v => v.Date).ToList();
        // Dates compared as text; null when the car has no visits.
        var firstVisit = visitDates.Count == 0 ? null : visitDates.Min(StringComparer.Ordinal);
        var lastVisit = visitDates.Count == 0 ? null : visitDates.Max(StringComparer.Ordinal);
        // Mobile number first, then phone; all owner fields are null when the vehicle has no
        // owner.
        var header = new CarFileHeaderDto(
            vehicleId, vehicle.PlateDisplay, vehicle.Make, vehicle.Model, vehicle.Year, vehicle.Colour, vehicle.Vin,
            vehicle.Owner?.PartyId, vehicle.Owner?.Name, vehicle.Owner?.Mobile ?? vehicle.Owner?.Phone,
            visits.Count, firstVisit, lastVisit, latestOdo);
        // Margin percent and cost per km need both permissions; kilometres covered is null unless
        // positive.
        var fileTotals = new CarFileTotalsDto(
            Money(totals.Invoiced), Money(returnedNet), Money(takenCash), Money(returnedCash),
            Money(totals.Outstanding), Money(cashHeld), Money(margin.Revenue),
            Cost(margin.PartsCost), Cost(margin.LabourCost), Cost(margin.OtherCost), Cost(margin.TotalCost),
            Cost(margin.Profit), canPrices && canCost ? margin.MarginPct : null,
            margin.Basis, canPrices && canCost ? perKm : null, moved > 0 ? moved : null);

        // Due reading minus latest reading, negative once overdue; null when either one is
        // missing.
        decimal? kmsToNext = vehicle.NextDueReading is { } due && latestOdo is { } now ? due - now : null;
        var nextService = new CarFileNextServiceDto(vehicle.NextDueDate, vehicle.NextDueReading, kmsToNext);

        // The two flags tell the caller whether prices, or costs and profit, were hidden.
        return new CarFileDto(
            header, fileTotals,
            visits, invoices, receipts, parts, services, labourDtos, costDtos, costDocs, claims, comebacks,
            nextService, odo, baseCurrency ?? "", !canPrices, !(canPrices && canCost), scope.AsAtIso, notes);
    }
}
