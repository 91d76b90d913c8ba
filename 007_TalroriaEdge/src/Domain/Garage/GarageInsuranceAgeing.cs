/*
 * Loads insurance claims on live garage jobs and measures how long insurers take to pay them.
 * LoadClaimsAsync reads claims for one company, filtered by branch, job date, insurer and a
 * free-text search, and maps each row to a ClaimFact. Status matches one claim against its job's
 * money facts to find the excess invoice, the insurer invoices, a billing status and one flag.
 * Items turns those statuses into one ageing row per insurer invoice still owed. Summarise groups
 * those rows per insurer and appends a grand total, so each step takes the previous step's output.
 */
namespace Talroria.Edge.Domain.Garage;

using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;

public static class GarageInsuranceAgeing
{
    public const string NoInsurerInvoice = "NO_INSURER_INVOICE";

    public const string FlagExcessNotInvoiced = "EXCESS_NOT_INVOICED";
    /// <summary>
    /// Has the same value as NoInsurerInvoice, so Status can use it both as a billing status and as
    /// a flag.
    /// </summary>
    public const string FlagNoInsurerInvoice = NoInsurerInvoice;
    public const string FlagCustomerOwes = "CUSTOMER_OWES";
    public const string FlagOk = "OK";

    public static async Task<IReadOnlyList<ClaimFact>> LoadClaimsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DateOnly? from, DateOnly? to, string? insurer, string? q, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
    {
        // The insurer argument is read as an id when it parses as a Guid; otherwise a non-blank
        // value becomes InsurerCode, matched case-insensitively, so at most one of the two filters
        // is set.
        var insurerId = Guid.TryParse(insurer, out var id) ? (Guid?)id : null;
        // A blank search becomes null, which makes the @Q IS NULL branch switch text search off.
        var needle = string.IsNullOrWhiteSpace(q) ? null : q.Trim();
        // Only jobs that are not deleted and are SUBMITTED or AMENDED count. An invoice id comes
        // back only if that document is live and submitted or amended, so draft or deleted
        // invoices read as absent. The lateral join picks one centre code: non-deleted rows first
        // (false sorts first), then the lowest code. Both date bounds are inclusive. Claim,
        // policy, LPO, doc and plate numbers are compared in upper case, and the party name in
        // lower case.
        var rows = await conn.QueryAsync<ClaimRow>(new CommandDefinition(
            """
            SELECT c.id AS ClaimId, c.garage_job_id AS JobId, j.doc_no AS JobDocNo, cc.code AS CentreCode, j.doc_date AS JobDate,
                   j.branch_id AS BranchId, c.claim_no AS ClaimNo, c.policy_no AS PolicyNo, c.lpo_no AS LpoNo,
                   c.insurer_party_id AS InsurerId, ip.name AS InsurerName, p.name AS PartyName,
                   v.plate_display AS Plate, v.make AS Make, v.model AS Model, v.model_year::int AS Year,
                   c.accident_date AS AccidentDate, c.excess_vat_mode AS ExcessMode, c.excess_amount AS ExcessAmount,
                   c.excess_net AS ExcessNet, c.excess_vat AS ExcessVat, c.excess_gross AS ExcessGross,
                   CASE WHEN xi.status IN ('SUBMITTED', 'AMENDED') THEN xi.id END AS ExcessInvoiceId,
                   CASE WHEN ii.status IN ('SUBMITTED', 'AMENDED') THEN ii.id END AS InsurerInvoiceId
            FROM garage_insurance_claim c
            JOIN doc j ON j.id = c.garage_job_id AND j.company_id = c.company_id AND NOT j.is_deleted AND j.status IN ('SUBMITTED', 'AMENDED')
            JOIN party ip ON ip.id = c.insurer_party_id
            LEFT JOIN party p ON p.id = j.party_id
            LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id
            LEFT JOIN LATERAL (SELECT jc.code FROM job_center jc WHERE jc.garage_job_id = j.id ORDER BY jc.is_deleted, jc.code LIMIT 1) cc ON true
            LEFT JOIN doc xi ON xi.id = c.excess_invoice_id AND NOT xi.is_deleted
            LEFT JOIN doc ii ON ii.id = c.insurer_invoice_id AND NOT ii.is_deleted
            WHERE c.company_id = @CompanyId AND NOT c.is_deleted
              AND (@AllBranches OR j.branch_id = ANY(@AllowedBranchIds))
              AND (@From::date IS NULL OR j.doc_date >= @From::date)
              AND (@To::date IS NULL OR j.doc_date <= @To::date)
              AND (@InsurerId::uuid IS NULL OR c.insurer_party_id = @InsurerId::uuid)
              AND (@InsurerCode::text IS NULL OR upper(ip.code) = upper(@InsurerCode))
              AND (@Q::text IS NULL
                   OR upper(COALESCE(c.claim_no, '')) LIKE @QUpper ESCAPE '\' OR upper(COALESCE(c.policy_no, '')) LIKE @QUpper ESCAPE '\'
                   OR upper(COALESCE(c.lpo_no, '')) LIKE @QUpper ESCAPE '\' OR upper(j.doc_no) LIKE @QUpper ESCAPE '\'
                   OR upper(COALESCE(v.plate_display, '')) LIKE @QUpper ESCAPE '\' OR lower(COALESCE(p.name, '')) LIKE @QLower ESCAPE '\')
            ORDER BY j.doc_date, j.doc_no
            """,
            new
            {
                CompanyId = companyId,
                AllBranches = allBranches,
            AllowedBranchIds = allowedBranchIds.ToArray(),
            From = from?.ToDateTime(TimeOnly.MinValue),
            To = to?.ToDateTime(TimeOnly.MinValue),
            InsurerId = insurerId,
            InsurerCode = insurerId is null && !string.IsNullOrWhiteSpace(insurer) ? insurer.Trim() : null,
            Q = needle,
            QUpper = needle is null ? null : "%" + GarageAccess.LikeEscape(needle.ToUpperInvariant()) + "%",
            QLower = needle is null ? null : "%" + GarageAccess.LikeTerm(needle) + "%",
        }, tx, cancellationToken: ct));
        // If no job_center row exists, the centre code is taken from the job's document number
        // instead.
        return rows.Select(r => new ClaimFact(
            r.ClaimId,
            r.JobId,
            string.IsNullOrWhiteSpace(r.CentreCode) ? ServiceOrders.JobCenterCodeFor(r.JobDocNo) : r.CentreCode!,
            DateOnly.FromDateTime(r.JobDate),
            r.BranchId,
            r.ClaimNo,
            r.PolicyNo,
            r.LpoNo,
            r.InsurerId,
            r.InsurerName,
            r.PartyName,
            r.Plate,
            r.Make,
            r.Model,
            r.Year,
            r.AccidentDate.HasValue ? DateOnly.FromDateTime(r.AccidentDate.Value) : null,
            r.ExcessMode,
            r.ExcessAmount,
            r.ExcessNet,
            r.ExcessVat,
            r.ExcessGross,
            r.ExcessInvoiceId,
            r.InsurerInvoiceId)).ToList();
    }

    /// <summary>
    /// The excess invoice is taken from facts.Invoices by id. Insurer invoices are every invoice to
    /// the insurer party except the excess invoice.
    /// </summary>
    public static ClaimStatus Status(ClaimFact claim, JobMoneyFacts facts)
    {
        var excess = claim.ExcessInvoiceId.HasValue
            ? facts.Invoices.FirstOrDefault(i => i.DocId == claim.ExcessInvoiceId.Value)
            : null;
        var insurerInvoices = facts.Invoices
            .Where(i => i.PartyId == claim.InsurerId && i.DocId != claim.ExcessInvoiceId)
            .ToList();
        var current = claim.InsurerInvoiceId.HasValue
            ? insurerInvoices.FirstOrDefault(i => i.DocId == claim.InsurerInvoiceId.Value)
            : null;
        // Falls back to the first insurer invoice when the claim records none, or records one that
        // is not among facts.Invoices.
        current ??= insurerInvoices.FirstOrDefault();
        // Sums every insurer invoice, not only the current one, while outstanding comes as a
        // single figure from facts.InsurerOutstanding.
        var invoiced = insurerInvoices.Sum(i => i.GrandTotal);
        var outstanding = facts.InsurerOutstanding;
        var billingStatus = current is null
            ? FlagNoInsurerInvoice
            : JobMoneyQueries.PaymentStatus("SUBMITTED", outstanding, insurerInvoices.Any(i => i.HasSettlement));
        // Checks run in order, so the first match wins. With ExcessGross 50 and no excess invoice
        // the flag is EXCESS_NOT_INVOICED, even when there is no insurer invoice. An excess
        // invoice but no insurer invoice gives NO_INSURER_INVOICE. An excess invoice still owed
        // gives CUSTOMER_OWES. With ExcessGross 0, no excess invoice and no insurer invoice, the
        // flag is OK and only billingStatus shows NO_INSURER_INVOICE.
        var flag = claim.ExcessGross > 0m && excess is null
            ? FlagExcessNotInvoiced
            : excess is not null && current is null
                ? FlagNoInsurerInvoice
                : excess is not null && GarageAgeing.IsOwed(excess.Outstanding)
                    ? FlagCustomerOwes
                    : FlagOk;
        return new ClaimStatus(claim, excess, insurerInvoices, current, invoiced, outstanding, billingStatus, flag);
    }

    public static IReadOnlyList<InsurerAgeingItem> Items(IEnumerable<ClaimStatus> claims, DateOnly today)
    {
        return claims
            .SelectMany(c => c.InsurerInvoices.Where(i => GarageAgeing.IsOwed(i.Outstanding)).Select(i =>
            {
                // Invoice dates must be exactly yyyy-MM-dd; any other text throws FormatException
                // and stops the whole report.
                var issued = DateOnly.ParseExact(i.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                var days = GarageReportMath.DaysBetween(issued, today);
                // Adds one row per owed insurer invoice, sorted by insurer name (ordinal), then by
                // issue date, then by document number.
                return new InsurerAgeingItem(i.DocId, i.DocNo, issued, c.Claim.InsurerId, c.Claim.InsurerName, c.Claim, days, GarageReportMath.InsurerBucket(days), i.GrandTotal, i.Outstanding);
            }))
            .OrderBy(i => i.InsurerName, StringComparer.Ordinal)
            .ThenBy(i => i.Date)
            .ThenBy(i => i.DocNo, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Groups by both insurer id and name and orders the groups by name. The grand total is
    /// appended last with a null id and name, so the result has that row even when items is empty.
    /// </summary>
    public static IReadOnlyList<InsurerAgeingSummary> Summarise(IReadOnlyCollection<InsurerAgeingItem> items)
    {
        var rows = items.GroupBy(i => (i.InsurerId, i.InsurerName))
            .OrderBy(g => g.Key.Item2, StringComparer.Ordinal)
            .Select(g => Total(g.Key.Item1, g.Key.Item2, g))
            .ToList();
        rows.Add(Total(null, null, items));
        return rows;
    }

    internal static InsurerAgeingSummary Total(Guid? id, string? name, IEnumerable<InsurerAgeingItem> of)
    {
        // Spreads outstanding amounts across the insurer ageing buckets by days since invoice, and
        // the summary total is the sum of those buckets.
        var buckets = GarageReportMath.ByBucket(of.Select(i => (i.DaysSinceInvoice, i.Outstanding)), GarageReportMath.InsurerBuckets, GarageReportMath.InsurerBucket);
        return new InsurerAgeingSummary(id, name, buckets, GarageReportMath.Total(buckets));
    }

    /// <summary>
    /// Dapper fills these properties by the AS aliases in LoadClaimsAsync, so a renamed property or
    /// alias leaves the value at its default.
    /// </summary>
    private sealed class ClaimRow
    {
        public Guid ClaimId { get; set; }
        public Guid JobId { get; set; }
        public string JobDocNo { get; set; } = "";
        public string? CentreCode { get; set; }
        public DateTime JobDate { get; set; }
        public Guid? BranchId { get; set; }
        public string? ClaimNo { get; set; }
        public string? PolicyNo { get; set; }
        public string? LpoNo { get; set; }
        public Guid InsurerId { get; set; }
        public string InsurerName { get; set; } = "";
        public string? PartyName { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public DateTime? AccidentDate { get; set; }
        public string ExcessMode { get; set; } = "";
        public decimal ExcessAmount { get; set; }
        public decimal ExcessNet { get; set; }
        public decimal ExcessVat { get; set; }
        public decimal ExcessGross { get; set; }
        public Guid? ExcessInvoiceId { get; set; }
        public Guid? InsurerInvoiceId { get; set; }
    }
}
