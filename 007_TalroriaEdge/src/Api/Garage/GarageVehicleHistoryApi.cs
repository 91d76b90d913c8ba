/*
 * Gathers a vehicle's whole visit history into one response. After the access and paging checks it
 * opens a repeatable-read transaction, so that visits, invoices, outstanding amounts and advances
 * all come from one snapshot. It then loads the page's lines and documents and commits before
 * building anything. The rows are built in memory for the requested page only. The summary,
 * per-payer totals, owner debt and recommendations are computed over every visit. Money passes
 * through the price right and becomes null, not zero, when it is missing, so a client can tell
 * hidden from nothing.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// GET /garage/vehicles/{id}/history — one vehicle's visits, a page at a time, newest first: each job card or counter
/// invoice with its lines, documents, invoices (with what is still owed) and advances; the summary over every visit
/// (counts, dates, invoiced and owed by payer, in the company's currency); the odometer readings; and the work the
/// customer declined (recommendations). Money is masked without the prices right; contact details without the
/// customers right (written from GarageApi's map call and VehicleHistoryDto; the visit set is GarageSql.VisitDoc,
/// the money JobMoneyQueries, the lines ServiceApprovalReader, the documents JobDocumentsReader).
/// </summary>
public static class GarageVehicleHistoryApi
{
    /// <summary>
    /// DefaultSize and MaxSize go to the paging check. MaxLines caps the lines shown per visit, and
    /// each visit carries a flag that tells the client when lines were cut.
    /// </summary>
    private const int DefaultSize = 20, MaxSize = 100, MaxLines = 200;

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/vehicles/{id:guid}/history", HistoryAsync);
    }

    /// <summary>
    /// One row per visit from the visit query. DocType "JC" is a job card and anything else is
    /// shown as a quick visit. The odometer fields stay null when no live reading of that phase
    /// exists.
    /// </summary>
    private sealed class VisitRow
    {
        public Guid DocId { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public DateTime DocDate { get; set; }
        public string Status { get; set; } = "";
        public string? WorkflowState { get; set; }
        public string? WorkflowStateName { get; set; }
        public string? WorkflowTone { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyName { get; set; }
        public string? AdvisorName { get; set; }
        public Guid? JobCenterId { get; set; }
        public string? JobCenterCode { get; set; }
        public decimal? OdometerIn { get; set; }
        public decimal? OdometerOut { get; set; }
        public string? Complaints { get; set; }
        public int AttachmentCount { get; set; }
    }

    /// <summary>
    /// VisitId is the job link or, for a counter invoice, the document's own id, so every invoice
    /// matches its visit by one key. DocType "SR" is a credit note, whose total is negated and
    /// never owed.
    /// </summary>
    private sealed class InvoiceRow
    {
        public Guid DocId { get; set; }
        public Guid VisitId { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public DateTime DocDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string Status { get; set; } = "";
        public Guid? PartyId { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public string Currency { get; set; } = "";
        public decimal GrandTotal { get; set; }
    }

    /// <summary>
    /// Applied is the net debit of customer-advance ledger entries made by other documents against
    /// this advance. The advance counts as used up once Applied reaches GrandTotal.
    /// </summary>
    private sealed class AdvanceRow
    {
        public Guid DocId { get; set; }
        public Guid JobId { get; set; }
        public string? DocNo { get; set; }
        public DateTime DocDate { get; set; }
        public string? Currency { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Applied { get; set; }
    }

    /// <summary>
    /// Every early return (access denied, bad paging, vehicle not found) happens before any visit
    /// is read. The page number is treated as 1-based by the Skip further down.
    /// </summary>
    public static async Task<IResult> HistoryAsync(Guid id, int? page, int? size, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var (p, s, paging) = GarageAccess.Paging(page, size, DefaultSize, MaxSize);
        if (paging is not null) return paging;
        // The user's rights are read once: canSee masks every money field, and contacts is handed
        // to the vehicle load.
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        var canSee = GarageAccess.CanSeePrices(user);
        var contacts = GarageAccess.CanSeeContacts(user);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // RepeatableRead keeps the several queries consistent with each other even if documents
        // are posted while this request runs.
        await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        var vehicle = await VehicleRegister.LoadAsync(conn, tx, companyId, id, contacts, ct);
        if (vehicle is null) return ApiErrors.NotFound($"Vehicle {id} not found.");
        // The currency is trimmed in SQL and again here. A missing company row or a null currency
        // yields "", which is then used as the reporting currency.
        var currency = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT btrim(base_currency) FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, tx, cancellationToken: ct)))?.Trim() ?? "";
        var args = new { CompanyId = companyId, AssetId = id, AllBranches = allBranches, AllowedBranchIds = allowed };

        // Every visit of the car (job cards, and counter invoices of no job), newest first.
        var visits = (await conn.QueryAsync<VisitRow>(new CommandDefinition($"""
            SELECT d.id AS DocId, d.doc_type AS DocType, d.doc_no AS DocNo, d.doc_date AS DocDate, d.status AS Status,
                   d.workflow_state AS WorkflowState, ws.name AS WorkflowStateName, ws.tone AS WorkflowTone,
                   d.party_id AS PartyId, p.name AS PartyName, e.name AS AdvisorName, cc.id AS JobCenterId, cc.code AS JobCenterCode,
                   (SELECT r.reading_value FROM garage_vehicle_reading r WHERE r.doc_id = d.id AND r.reading_type = 'ODO_KM'
                      AND r.phase = 'IN' AND {GarageSql.LiveReading("r")} ORDER BY r.read_at LIMIT 1) AS OdometerIn,
                   (SELECT r.reading_value FROM garage_vehicle_reading r WHERE r.doc_id = d.id AND r.reading_type = 'ODO_KM'
                      AND r.phase = 'OUT' AND {GarageSql.LiveReading("r")} ORDER BY r.read_at DESC LIMIT 1) AS OdometerOut,
                   NULLIF(d.extra->>'complaints', '') AS Complaints,
                   (SELECT count(*)::int FROM doc_attachment a WHERE a.doc_id = d.id AND NOT a.is_deleted) AS AttachmentCount
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN employee e ON e.id = d.salesman_id AND NOT e.is_deleted
            LEFT JOIN LATERAL (SELECT c.id, c.code FROM job_center c WHERE c.garage_job_id = d.id ORDER BY c.is_deleted, c.code LIMIT 1) cc ON true
            LEFT JOIN workflow_definition wd ON wd.company_id = d.company_id AND wd.doc_type = d.doc_type AND wd.is_active AND NOT wd.is_deleted
            LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = d.workflow_state AND NOT ws.is_deleted
            WHERE d.company_id = @CompanyId AND d.garage_vehicle_id = @AssetId AND {GarageSql.VisitDoc}
            ORDER BY d.doc_date DESC, d.doc_no DESC
            """, args, tx, cancellationToken: ct))).AsList();
        // jobIds holds only job cards, because advances and approval states hang off jobs.
        // visitIds also includes counter invoices, since each of those is its own visit.
        var jobIds = visits.Where(v => v.DocType == "JC").Select(v => v.DocId).ToArray();
        var visitIds = visits.Select(v => v.DocId).ToArray();

        // The visits' live invoices and credit notes: a job's by its link, a counter invoice is its own visit.
        var invoices = (await conn.QueryAsync<InvoiceRow>(new CommandDefinition(
            """
            SELECT d.id AS DocId, COALESCE(d.garage_job_id, d.id) AS VisitId, d.doc_type AS DocType, d.doc_no AS DocNo,
                   d.doc_date AS DocDate, d.due_date AS DueDate, d.status AS Status, d.party_id AS PartyId, p.code AS PartyCode,
                   p.name AS PartyName, btrim(d.currency) AS Currency, d.grand_total AS GrandTotal
            FROM doc d LEFT JOIN party p ON p.id = d.party_id
            WHERE d.company_id = @CompanyId AND d.doc_type IN ('SI', 'SR') AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND (d.id = ANY(@VisitIds) OR d.garage_job_id = ANY(@VisitIds))
            ORDER BY d.doc_date, d.doc_no
            """, new { CompanyId = companyId, VisitIds = visitIds }, tx, cancellationToken: ct))).AsList();
        // Only SI ids are sent, so credit notes never get an outstanding amount.
        var owed = await JobMoneyQueries.OutstandingBySiAsync(conn, tx, companyId,
            invoices.Where(i => i.DocType == "SI").Select(i => i.DocId).ToArray(), ct);
        var advances = (await conn.QueryAsync<AdvanceRow>(new CommandDefinition(
            """
            SELECT d.id AS DocId, d.garage_job_id AS JobId, d.doc_no AS DocNo, d.doc_date AS DocDate, btrim(d.currency) AS Currency,
                   d.grand_total AS GrandTotal,
                   COALESCE((SELECT SUM(k.debit - k.credit) FROM gl_entry k JOIN account kac ON kac.id = k.account_id
                             WHERE k.against_doc_id = d.id AND k.doc_id <> d.id AND kac.account_type = 'CustomerAdvance'
                               AND NOT k.is_deleted), 0) AS Applied
            FROM doc d
            WHERE d.company_id = @CompanyId AND d.doc_type = 'ADR' AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND d.garage_job_id = ANY(@JobIds)
            ORDER BY d.doc_date, d.doc_no
            """, new { CompanyId = companyId, JobIds = jobIds }, tx, cancellationToken: ct))).AsList();

        // Paging is done in memory after every visit is loaded, because the summary needs them
        // all. Example: p=3 and s=20 skip 40 and take visits 41–60. A page past the end gives
        // empty rows while the total still reports every visit.
        var pageVisits = visits.Skip((p - 1) * s).Take(s).ToList();
        var pageJobs = pageVisits.Where(v => v.DocType == "JC").Select(v => v.DocId).ToArray();
        // States are loaded for every job, not just the page, because recommendations cover all
        // jobs. Documents are needed only for the page's jobs.
        var states = await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, jobIds, ct);
        var docs = await JobDocumentsReader.LoadManyAsync(conn, tx, companyId, pageJobs, allBranches, allowed, ct);
        // Readings are capped at 50 rows, independently of the page.
        var readings = await VehicleRegister.QueryReadingsAsync(conn, tx, companyId, id, "", "LIMIT 50", null, ct);
        // The commit comes before shaping, and everything below works only on the lists already
        // read.
        await tx.CommitAsync(ct);

        // Hidden prices become null rather than zero.
        decimal? Money(decimal v) => canSee ? v : null;
        // A credit note counts negative with nothing owed. An invoice takes its owed amount from
        // the lookup, defaulting to 0 when absent. Example: an SR of 150 gives -150 invoiced and 0
        // owed.
        VisitInvoice Visit(InvoiceRow i) => new(i.Status, i.Currency,
            i.DocType == "SR" ? -i.GrandTotal : i.GrandTotal, i.DocType == "SR" ? 0m : owed.GetValueOrDefault(i.DocId));

        var rows = pageVisits.Select(v =>
        {
            // Matching on VisitId puts a job's linked invoices and a counter invoice under the
            // same visit.
            var mine = invoices.Where(i => i.VisitId == v.DocId).ToList();
            var money = JobMoneyQueries.VisitTotals(mine.Select(Visit), currency);
            // A visit with no approval state, such as a counter invoice, gets no lines.
            var lines = (states.GetValueOrDefault(v.DocId) ?? []).ToList();
            // SI and SR are dropped from the document list because they are listed as invoices.
            // Invoice status is "credit" for SR, "paid" when owed is 0 or less, "partial" when
            // owed is below the total, and "outstanding" otherwise. Example: a total of 1000 with
            // 400 owed is partial, and with 1000 owed is outstanding. An SI missing from the
            // lookup reads as paid.
            return new VehicleVisitDto(v.DocType == "JC" ? "JOB" : "QUICK", v.DocId, v.DocType, v.DocNo,
                GarageReportScope.Day(DateOnly.FromDateTime(v.DocDate)), v.Status, v.WorkflowState ?? "",
                v.WorkflowStateName ?? v.WorkflowState ?? "", v.WorkflowTone ?? "", v.PartyId, v.PartyName ?? "", v.AdvisorName ?? "",
                v.JobCenterId, v.JobCenterCode ?? "", v.OdometerIn, v.OdometerOut, v.Complaints ?? "", v.AttachmentCount,
                lines.Take(MaxLines).Select(l => new VehicleVisitLineDto(l.Line.DocId, l.Line.DocType, l.Line.DocNo, l.Line.LineNo,
                    l.Line.ItemCode ?? "", l.Line.DisplayDescription, l.Line.ItemType ?? "", l.Line.Qty, l.Line.UomCode ?? "",
                    canSee ? l.Line.Rate : null, canSee ? l.Line.VatAmt : null, canSee ? l.Line.LineTotal : null, l.RevisionNo,
                    l.Origin ?? "", l.Line.LineKey, l.Decision ?? "")).ToList(),
                lines.Count > MaxLines,
                (docs.GetValueOrDefault(v.DocId)?.Documents ?? []).Where(d => d.DocType is not ("SI" or "SR"))
                    .Select(d => new VehicleVisitDocDto(d.DocId, d.DocType, d.DocNo, d.Date, d.Status, currency, Money(d.Total))).ToList(),
                mine.Select(i => new VehicleVisitInvoiceDto(i.DocId, i.DocType, i.DocNo, GarageReportScope.Day(DateOnly.FromDateTime(i.DocDate)),
                    i.DueDate is { } due ? GarageReportScope.Day(DateOnly.FromDateTime(due)) : "", i.PartyId, i.PartyName ?? "", i.Currency,
                    Money(i.GrandTotal), i.DocType == "SI" ? Money(owed.GetValueOrDefault(i.DocId)) : null,
                    i.DocType == "SR" ? "credit" : owed.GetValueOrDefault(i.DocId) <= 0m ? "paid"
                        : owed.GetValueOrDefault(i.DocId) < i.GrandTotal ? "partial" : "outstanding",
                    new List<VehicleVisitSettlementDto>())).ToList(),
                advances.Where(a => a.JobId == v.DocId).Select(a => new VehicleVisitAdvanceDto(a.DocId, a.DocNo,
                    GarageReportScope.Day(DateOnly.FromDateTime(a.DocDate)), a.Currency, Money(a.GrandTotal), a.Applied >= a.GrandTotal)).ToList(),
                canSee ? money.Invoiced : null, canSee ? money.Outstanding : null);
        }).ToList();

        // The summary reads every visit, not just the page.
        var all = JobMoneyQueries.VisitTotals(invoices.Select(Visit), currency);
        // Invoices with no party are left out of the per-payer list. Each payer's code and name
        // come from its first invoice.
        var byPayer = invoices.Where(i => i.PartyId is not null).GroupBy(i => i.PartyId!.Value).Select(g =>
        {
            var t = JobMoneyQueries.VisitTotals(g.Select(Visit), currency);
            return new VehiclePayerTotalDto(g.Key, g.First().PartyCode, g.First().PartyName, canSee ? t.Invoiced : null,
                canSee ? t.Outstanding : null);
        }).ToList();
        // Only SI documents addressed to the current owner count, so credit notes do not reduce
        // this figure. A vehicle with no owner gives 0.
        var ownerOwes = vehicle.Owner?.PartyId is { } owner
            ? invoices.Where(i => i.PartyId == owner && i.DocType == "SI").Sum(i => owed.GetValueOrDefault(i.DocId)) : 0m;
        // With no visits, the first and last dates are null, so Min and Max never run on an empty
        // list.
        var dates = visits.Select(v => DateOnly.FromDateTime(v.DocDate)).ToList();
        // The quick-visit count is every visit minus the job cards.
        var summary = new VehicleHistorySummaryDto(visits.Count, jobIds.Length, visits.Count - jobIds.Length,
            dates.Count == 0 ? null : GarageReportScope.Day(dates.Min()), dates.Count == 0 ? null : GarageReportScope.Day(dates.Max()),
            currency, canSee ? all.Invoiced : null, canSee ? all.Outstanding : null, canSee ? ownerOwes : null,
            all.HasForeignCurrency, byPayer);

        // Work the customer declined, latest job first: what the garage can recommend next time.
        var byJob = visits.ToDictionary(v => v.DocId);
        // The byJob lookup holds for each key because states were loaded only for jobIds, which
        // come from visits. Declined lines from all jobs are merged and sorted by their job's
        // date, newest first.
        var recommendations = states.SelectMany(kv => kv.Value.Where(l => l.Decision == ServiceLineStateResolver.Declined)
                .Select(l => (Job: byJob[kv.Key], Line: l)))
            .OrderByDescending(x => x.Job.DocDate)
            .Select(x => new RecommendedWorkRowDto(x.Job.DocId, x.Job.DocNo, GarageReportScope.Day(DateOnly.FromDateTime(x.Job.DocDate)),
                x.Job.Status, x.Job.WorkflowState ?? "", id, vehicle.PlateDisplay, x.Job.PartyId, null, x.Job.PartyName, null,
                x.Line.Line.DocId, x.Line.Line.DocType, x.Line.Line.LineKey, x.Line.Line.ItemCode, x.Line.Line.DisplayDescription,
                x.Line.Line.Qty, canSee ? x.Line.Line.LineTotal : null, x.Line.RevisionNo, x.Line.Decision,
                x.Line.Latest is { } d ? GarageAccess.Iso(d.DecidedAt.UtcDateTime) : null, x.Line.Latest?.ApproverName,
                x.Line.Latest?.Channel, x.Line.Latest?.Note))
            .ToList();

        // The !canSee flag tells the client that prices were masked, and the timestamp records
        // when the response was generated, in UTC.
        return Results.Ok(new VehicleHistoryDto(vehicle, summary, new PagedResult<VehicleVisitDto>(rows, visits.Count, p, s),
            readings, recommendations, !canSee, GarageAccess.Iso(DateTime.UtcNow)));
    }
}
