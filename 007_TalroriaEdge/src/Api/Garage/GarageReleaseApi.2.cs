/*
 * Serves the garage vehicle-release endpoints: a read-only release check for a job card, a
 * searchable list of gate passes, one pass's detail, and that pass as a PDF. The release check
 * opens a repeatable-read transaction so that the gathered money facts, any existing release, the
 * vehicle and the check-in odometer all come from one snapshot. The detail and the PDF both go
 * through LoadGatePassAsync, so they share the same branch scoping, not-found handling and contact
 * masking. The remaining helpers normalise and hash a release request, replay a stored release,
 * and word a blocked verdict. Money fields are nulled unless GarageAccess.CanSeePrices allows
 * them, and phones are nulled unless CanSeeContacts allows them.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;
using static Talroria.Edge.Api.Garage.GarageEstimatesApi;
using static Talroria.Edge.Api.Garage.GarageCompanyTaxApi;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The vehicle release (gate pass) workspace: checks whether a job card's vehicle may leave the premises,
/// releases it, and lists, shows and prints the gate passes issued.
/// <para>
/// The release check reads the customer and insurer balances, the un-invoiced line count, the draft-invoice count
/// and the customer's credit standing, and reports what still stands in the way of a clean release.
/// </para>
/// </summary>
public static partial class GarageReleaseApi
{
    /// <summary>The unique index that admits one release per job card.</summary>
    private const string JobUniqueIndex = "ux_garage_release_job";
    /// <summary>The unique index under the idempotency key of a release request.</summary>
    private const string IdempotencyIndex = "ux_garage_release_idempotency";
    /// <summary>The company setting that names the override reason codes a deployment allows.</summary>
    private const string OverrideKey = "garage.release.override";

    /// <summary>The cap on <c>checklist</c> rows of a release request.</summary>
    internal const int MaxChecklistItems = 30;

    /// <summary>
    /// Anchored at both ends, so the whole key must be 12 to 120 characters from this set. A key
    /// with a space or a slash anywhere in it fails. Normalise applies it only when a key was sent.
    /// </summary>
    private static readonly Regex IdempotencyKeyPattern = new(@"^[A-Za-z0-9_.:-]{12,120}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Checked after PlateParser.NormalizeDigits has run, so only the normalised form has to match.
    /// "+971 50-1234" passes, while "(050) 1234" fails on the parentheses.
    /// </summary>
    private static readonly Regex PhonePattern = new(@"^[0-9 +\-]{1,30}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches only a trailing "/A" followed by digits. For example, "JC-0042/A2" becomes
    /// "JC-0042", but "JC/A2-9" is left unchanged because the suffix is not at the end.
    /// </summary>
    private static readonly Regex AmendSuffix = new(@"/A\d+$", RegexOptions.CultureInvariant);
    // Web defaults — camelCase — matching the contract records on the wire.
    private static readonly JsonSerializerOptions HashJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Registers five routes. The guid constraint on {id} means a non-guid id never matches a route
    /// and never reaches these handlers.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{id:guid}/release-check", ReleaseCheckAsync);
        api.MapPost("/garage/jobs/{id:guid}/release", ReleaseAsync);

        api.MapGet("/garage/releases", ListAsync);
        api.MapGet("/garage/releases/{id:guid}", GetAsync);
        api.MapGet("/garage/releases/{id:guid}/pdf", PdfAsync);
    }

    /// <summary>GET /garage/jobs/{id}/release-check — the gate the release form reads when it opens: would releasing
    /// this vehicle right now be clean, and what's still in the way if not.</summary>
    public static async Task<IResult> ReleaseCheckAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Returns the gate's own result before any scope lookup or database work when the garage
        // entitlement is off.
        if (GarageAccess.Gate(ent) is { } off) return off;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // Decides for the whole response whether balances, credit figures and open invoice numbers
        // are filled in or left null.
        var canSee = GarageAccess.CanSeePrices(user);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Loads the job without a lock and outside any transaction, because only its status is
        // needed before the snapshot starts. Any problem it reports is returned unchanged.
        var (job, problem) = await LoadJobAsync(conn, tx: null, companyId, id, user, forUpdate: false, ct);
        if (problem is not null) return problem;
        // Only SUBMITTED or AMENDED jobs are checked. NotOpen gives CANCELLED its own wording and
        // words every other status, such as DRAFT, as not submitted yet.
        if (job!.Status is not ("SUBMITTED" or "AMENDED")) return NotOpen(job);

        // Repeatable read keeps the balances, line states, draft count and existing release
        // consistent with one another. Nothing is written, so the commit only ends the snapshot.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // Whether the job is closed for billing is passed in so that GatherAsync can excuse its
        // unbilled lines.
        var facts = await GatherAsync(conn, tx, companyId, id, ClosedForBilling(job), ct);
        var existing = await ExistingReleaseAsync(conn, tx, companyId, id, ct);
        // The LEFT JOIN still yields a row when the job has no vehicle, just with a null plate.
        // The fuel level comes from the job's extra JSON. If no row comes back at all, the default
        // tuple supplies nulls for both fields.
        var vehicle = await conn.QuerySingleOrDefaultAsync<(string? Plate, string? FuelIn)>(
            """
            SELECT v.plate_display AS Plate, d.extra->>'fuelLevel' AS FuelIn
            FROM doc d LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id
            WHERE d.id = @JobId
            """, new { JobId = id }, transaction: tx, cancellationToken: ct);
        // Reads the odometer inside the same transaction, so it belongs to the same snapshot.
        var odometerIn = await InReadingAsync(conn, tx, id, ct);
        await tx.CommitAsync(ct);

        // clearToRelease needs both no existing release and no override. For example, a job
        // already released reports false for both clearToRelease and onAccountCandidate, whatever
        // the verdict says. blockedByCreditLimit is reported only to users who can see prices.
        // openCustomerInvoices lists only invoices with a positive balance, by base number. The
        // credit-limit and open-balance fields are filled only for on-account customers.
        // overdueInvoices is always sent, and is 0 when there is no credit standing.
        return Results.Ok(new JobReleaseCheckDto(
            jobId: job.Id,
            jobNo: BaseNo(job.DocNo),
            clearToRelease: existing is null && !facts.Verdict.NeedsOverride,
            blockedByCreditLimit: canSee && existing is null && facts.Verdict.NeedsOverride,
            outstanding: canSee ? facts.Balances.CustomerOutstanding : null,
            outstandingInsurer: canSee ? facts.Balances.InsurerOutstanding : null,
            insurerShareExempt: facts.InsurerShareExempt,
            unbilledLineCount: facts.UnbilledLineCount,
            draftInvoiceCount: facts.DraftInvoiceCount,
            blockers: GarageRelease.VisibleBlockers(facts.Verdict.Blockers, canSee),
            existingRelease: existing is null
                ? null
                : new JobReleaseSummaryDto(existing.Id, existing.GatePassNo ?? "",
                    GarageAccess.Iso(existing.ReleasedAt), existing.IsOverride),
            priceVisible: canSee,
            partyId: job.PartyId,
            partyCode: job.PartyCode,
            partyName: job.PartyName,
            plateNo: vehicle.Plate,
            odometerIn: odometerIn,
            fuelLevelIn: vehicle.FuelIn,
            openCustomerInvoices: canSee
                ? facts.OpenInvoices.Where(i => i.Outstanding > 0).Select(i => BaseNo(i.DocNo)).ToList()
                : null,
            workflowState: job.WorkflowState,
            workflowStateName: job.WorkflowStateName,
            onAccountCandidate: existing is null && facts.Verdict.OnAccount,
            creditLimitBasePost: canSee && facts.Credit is { OnAccountCustomer: true } ? facts.Credit.CreditLimit : null,
            customerOpenBalance: canSee && facts.Credit is { OnAccountCustomer: true } ? facts.Credit.OpenBalance : null,
            overdueInvoices: facts.Credit?.OverdueInvoices ?? 0));
    }

    /// <summary>GET /garage/releases — the gate passes issued (history), newest first, with the vehicle, customer
    /// and who it was released to. Scoped to the caller's branches; the search reaches the customer's phone only
    /// for users who may see contacts.</summary>
    public static async Task<IResult> ListAsync(string? q, int? limit, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Returns the gate's result before any branch or user lookup.
        if (GarageAccess.Gate(ent) is { } off) return off;
        var companyId = await scope.CompanyIdAsync(ct);
        // When allBranches is true, the branch filter in the query is bypassed entirely. Otherwise
        // only releases whose branch is in the allowed list are returned.
        var (allBranches, allowedBranchIds) = await GarageAccess.BranchScopeAsync(scope, ct);
        var user = await scope.UserAsync(ct);
        var contacts = GarageAccess.CanSeeContacts(user);
        // Backslashes are escaped first so that the escapes added for % and _ are not escaped a
        // second time. The term is then wrapped in % for a contains match. For example, " ab_1"
        // becomes "%AB\_1%", which the query's ESCAPE '\' treats as a literal underscore. A blank
        // q gives null, which switches the search off.
        string? needle = string.IsNullOrWhiteSpace(q) ? null
            : "%" + q.Trim().ToUpperInvariant()
                .Replace(@"\", @"\\", StringComparison.Ordinal)
                .Replace("%", @"\%", StringComparison.Ordinal)
                .Replace("_", @"\_", StringComparison.Ordinal) + "%";

        // No transaction is opened, because the list is a single read.
        await using var conn = await db.OpenConnectionAsync(ct);
        // concat_ws skips nulls, so a missing customer or plate does not hide the other searchable
        // fields. Phones join the search text only when Contacts is true. The limit defaults to
        // 200 and is clamped to the range 1 to 500: 0 becomes 1, and 1000 becomes 500.
        var rows = await conn.QueryAsync<GateListRow>(
            """
            SELECT r.id AS ReleaseId, r.gate_pass_no AS GatePassNo, r.released_at AS ReleasedAt, r.garage_job_id AS JobId,
                   jc.doc_no AS JobNo, v.plate_display AS Plate, v.make AS Make, v.model AS Model, p.name AS CustomerName,
                   COALESCE(NULLIF(p.mobile, ''), NULLIF(p.phone, '')) AS CustomerPhone, r.released_to_name AS ReleasedToName,
                   r.released_to_phone AS ReleasedToPhone, r.is_override AS IsOverride
            FROM garage_release r
            JOIN doc jc ON jc.id = r.garage_job_id AND jc.company_id = r.company_id
            JOIN garage_vehicle v ON v.id = r.garage_vehicle_id
            LEFT JOIN party p ON p.id = jc.party_id
            WHERE r.company_id = @CompanyId AND r.kind = 'RELEASE' AND NOT r.is_deleted
              AND (@AllBranches OR r.branch_id = ANY(@AllowedBranchIds))
              AND (@Q::text IS NULL OR upper(concat_ws(' ', r.gate_pass_no, jc.doc_no, v.plate_display, v.secondary_ref, p.name,
                                            CASE WHEN @Contacts THEN p.mobile END, CASE WHEN @Contacts THEN p.phone END)) LIKE @Q ESCAPE '\')
            ORDER BY r.released_at DESC
            LIMIT @Limit
            """, new { CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray(), Q = needle, Contacts = contacts,
                       Limit = Math.Clamp(limit ?? 200, 1, 500) }, cancellationToken: ct);
        // Both phones are always fetched from the database but are nulled here for users without
        // contact rights. A null pass number is sent as an empty string.
        return Results.Ok(rows.Select(r => new GatePassListRowDto(r.ReleaseId, r.GatePassNo ?? "",
            GarageAccess.Iso(r.ReleasedAt), r.JobId, BaseNo(r.JobNo), r.Plate, r.Make, r.Model,
            r.CustomerName, contacts ? r.CustomerPhone : null, r.ReleasedToName, r.IsOverride,
            contacts ? r.ReleasedToPhone : null)).ToList());
    }

    /// <summary>GET /garage/releases/{id} — one gate pass's full detail, the receipt the pass page prints.</summary>
    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Uses the same gate-first order as the other endpoints.
        if (GarageAccess.Gate(ent) is { } off) return off;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Exactly one of dto and problem is set, so the problem wins if there is one, and
        // otherwise the dto is non-null.
        var (dto, problem) = await LoadGatePassAsync(conn, companyId, id, user, ct);
        return problem ?? Results.Ok(dto!);
    }

    /// <summary>The gate-pass detail the route returns and the PDF prints — one seam so the two can never read the
    /// release differently. Scoped to the caller's branches; a pass outside their scope reads as forbidden.</summary>
    internal static async Task<(GatePassDto? Dto, IResult? Problem)> LoadGatePassAsync(NpgsqlConnection conn,
        Guid companyId, Guid releaseId, TalroriaUser user, CancellationToken ct)
    {
        // Party, advisor, users and the out-reading are LEFT JOINed, so a pass missing any of them
        // still loads with nulls. The job, company and vehicle are required joins. The company
        // address joins its non-blank parts with ", ", and becomes null when every part is blank.
        // The checklist is cast to text so it can be parsed below.
        var row = await conn.QuerySingleOrDefaultAsync<GateRow>(
            """
            SELECT r.id AS Id, r.garage_job_id AS JobId, r.branch_id AS BranchId, r.gate_pass_no AS GatePassNo,
                   r.released_at AS ReleasedAt, r.released_to_name AS ReleasedToName, r.released_to_phone AS ReleasedToPhone,
                   r.fuel_level AS FuelOut, r.is_override AS IsOverride, r.override_reason_code AS OverrideCode,
                   r.override_reason AS OverrideReason, ou.full_name AS OverrideByName, ru.full_name AS ReleasedByName,
                   r.checklist::text AS Checklist, r.note AS Note, rd.reading_value AS OdometerOut,
                   jc.doc_no AS JobNo, jc.doc_date AS JobDate, jc.extra->>'receivedAt' AS ReceivedAt, jc.extra->>'fuelLevel' AS FuelIn,
                   e.name AS AdvisorName,
                   v.plate_display AS Plate, v.make AS Make, v.model AS VehicleModel, v.model_year AS ModelYear,
                   v.colour AS Colour, v.secondary_ref AS Vin,
                   p.name AS CustomerName, p.name_ar AS CustomerNameAr, COALESCE(NULLIF(p.mobile, ''), NULLIF(p.phone, '')) AS CustomerPhone,
                   c.name AS CompanyName, c.name_ar AS CompanyNameAr, c.trn AS CompanyTrn,
                   NULLIF(concat_ws(', ',
                     NULLIF(c.address->>'line1',''), NULLIF(c.address->>'city',''),
                     NULLIF(c.address->>'emirate',''), NULLIF(c.address->>'country','')), '') AS CompanyAddress,
                   c.address->>'phone' AS CompanyPhone
            FROM garage_release r
            JOIN doc jc ON jc.id = r.garage_job_id AND jc.company_id = r.company_id
            JOIN company c ON c.id = r.company_id
            JOIN garage_vehicle v ON v.id = r.garage_vehicle_id
            LEFT JOIN party p ON p.id = jc.party_id
            LEFT JOIN employee e ON e.id = jc.salesman_id AND e.company_id = jc.company_id AND NOT e.is_deleted
            LEFT JOIN app_user ru ON ru.id = r.released_by
            LEFT JOIN app_user ou ON ou.id = r.override_by
            LEFT JOIN garage_vehicle_reading rd ON rd.id = r.reading_id
            WHERE r.id = @Id AND r.company_id = @CompanyId AND r.kind = 'RELEASE' AND NOT r.is_deleted
            """, new { Id = releaseId, CompanyId = companyId }, cancellationToken: ct);
        // The pass reads as not found when it is missing, deleted, belongs to another company, or
        // is not of kind RELEASE. That check comes before the branch check, so a pass outside the
        // company never reads as forbidden.
        if (row is null) return (null, ApiErrors.NotFound($"Gate pass {releaseId} not found."));
        (row.CompanyName, row.CompanyNameAr, row.CompanyTrn) = await CleanIdentityAsync(
            conn, companyId, row.CompanyName, row.CompanyNameAr, row.CompanyTrn, ct);
        // Users limited to some branches are forbidden when the release has no branch at all, or a
        // branch they cannot use. Users who effectively have all branches skip this check.
        if (user is { EffectiveAllBranches: false }
            && (row.BranchId is not { } b || !user.CanUseBranch(b)))
            return (null, ApiErrors.Forbidden("This user is not assigned to the document branch."));

        // Reads the odometer outside any transaction, unlike the release check.
        var odometerIn = await InReadingAsync(conn, null, row.JobId, ct);
        // Lists every submitted or amended sales invoice of the job, whether paid or not, ordered
        // by date and then number, and reduced to base numbers.
        var invoices = (await conn.QueryAsync<string>(
            """
            SELECT doc_no FROM doc
            WHERE company_id = @CompanyId AND garage_job_id = @JobId AND doc_type = 'SI' AND status IN ('SUBMITTED', 'AMENDED') AND NOT is_deleted
            ORDER BY doc_date, doc_no
            """, new { CompanyId = companyId, JobId = row.JobId }, cancellationToken: ct))
            .Select(BaseNo).ToList();
        // Only billable line states are kept; the rest never reach the work-done list.
        var billableLines = (await JobLineStates.LoadAsync(conn, null, companyId, row.JobId, ct))
            .Where(s => s.Billable).ToList();
        // With two or more billable lines, zero-value diagnosis placeholders are dropped. A lone
        // line is kept even if it is a placeholder. For example, a zero diagnosis plus brake pads
        // gives only brake pads, while a zero diagnosis on its own is kept.
        var workDone = billableLines
            .Where(s => billableLines.Count <= 1
                        || !GaragePlaceholder.IsZeroDiagnosis(s.ItemCode, s.LineTotal))
            .Select(s => new GatePassWorkDto(WorkText(s), GarageRelease.QtyText(s.Qty)))
            .ToList();
        // A null column parses as an empty list, and so does a JSON null literal. Malformed JSON
        // also yields an empty list, so the pass still loads.
        List<string> checklist;
        try { checklist = JsonSerializer.Deserialize<List<string>>(row.Checklist ?? "[]") ?? []; }
        catch (JsonException) { checklist = []; }

        // The phones are masked here by contact rights, the same way the list endpoint masks them.
        // A null released-by name and a null note become empty strings.
        var dto = new GatePassDto(
            releaseId: row.Id,
            gatePassNo: row.GatePassNo,
            releasedAt: GarageAccess.Iso(row.ReleasedAt),
            jobNo: BaseNo(row.JobNo),
            jobDate: row.JobDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            customerName: row.CustomerName,
            customerPhone: GarageAccess.CanSeeContacts(user) ? row.CustomerPhone : null,
            plateNo: row.Plate, make: row.Make, model: row.VehicleModel, colour: row.Colour, vin: row.Vin,
            odometerIn: odometerIn, odometerOut: row.OdometerOut, fuelLevelIn: row.FuelIn, fuelLevelOut: row.FuelOut,
            releasedToName: row.ReleasedToName,
            releasedToPhone: GarageAccess.CanSeeContacts(user) ? row.ReleasedToPhone : null,
            releasedByName: row.ReleasedByName ?? "", advisorName: row.AdvisorName,
            isOverride: row.IsOverride, overrideReasonCode: row.OverrideCode, overrideReason: row.OverrideReason,
            overrideByName: row.OverrideByName, checklist: checklist, note: row.Note ?? "",
            openInvoices: invoices, workDone: workDone, modelYear: row.ModelYear,
            receivedAt: row.ReceivedAt,
            companyName: row.CompanyName, companyNameAr: row.CompanyNameAr,
            companyAddress: row.CompanyAddress, companyPhone: row.CompanyPhone, companyTrn: row.CompanyTrn,
            customerNameAr: row.CustomerNameAr);
        // Success always returns a non-null dto and a null problem.
        return (dto, null);
    }

    /// <summary>GET /garage/releases/{id}/pdf — the printable gate pass, rendered by <see cref="GatePassPdf"/> for
    /// the chosen paper size.</summary>
    public static async Task<IResult> PdfAsync(Guid id, string? paper, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } off) return off;
        // A blank paper value defaults to A4, and any other value is trimmed and upper-cased, so "
        // a5" becomes "A5". The value is then checked against GatePassPdf.Papers.
        var size = string.IsNullOrWhiteSpace(paper) ? "A4" : paper.Trim().ToUpperInvariant();
        if (!GatePassPdf.Papers.Contains(size))
            return GarageErrors.Validation("GARAGE_PAPER_INVALID", "paper must be A4, A5 or 80.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Uses the same loader as GET, so not-found and forbidden responses match between the two.
        var (dto, problem) = await LoadGatePassAsync(conn, companyId, id, user, ct);
        if (problem is not null) return problem;
        // The name of the requesting user, printed on the pass. It is null when the user row is
        // absent.
        var requestedBy = await conn.ExecuteScalarAsync<string?>(
            "SELECT full_name FROM app_user WHERE id = @UserId", new { UserId = userId }, cancellationToken: ct);
        // The print time passed to the renderer is the current UTC time, not the release time.
        var bytes = GatePassPdf.Render(dto!, size, DateTimeOffset.UtcNow, requestedBy);
        // Each run of characters outside letters, digits, '_' and '-' becomes a single '-', and
        // any edge dashes are trimmed. For example, "GP/0007" gives "GatePass-GP-0007.pdf".
        return Results.File(bytes, "application/pdf",
            "GatePass-" + Regex.Replace(dto!.GatePassNo, @"[^A-Za-z0-9_-]+", "-").Trim('-') + ".pdf");
    }

    /// <summary>One work line of gate-pass work done, rendered once for both the JSON and the PDF: the line's
    /// description or item code, else a dash.</summary>
    private static string WorkText(JobLineState s) =>
        string.IsNullOrWhiteSpace(s.Description)
            ? (string.IsNullOrWhiteSpace(s.ItemCode) ? "—" : s.ItemCode.Trim())
            : s.Description.Trim();


    /// <summary>
    /// Whether the job is closed for billing, judged from its workflow state and whether that state is terminal.
    /// </summary>
    private static bool ClosedForBilling(JobRow job)
        => GarageLineGuard.ClosedForBilling(job.WorkflowState, job.WorkflowTerminal);

    /// <summary>The gate's facts: the money gate, the insurer-share exemption, the un-invoiced line count, the
    /// draft-invoice count, the job's invoices with their balances and the customer's credit standing.
    /// Reading only; durability is the caller's.</summary>
    private static async Task<Facts> GatherAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, bool jobClosedForBilling, CancellationToken ct)
    {
        // All reads use the caller's transaction, which may be null, so they share its snapshot
        // when there is one.
        var exempt = await GarageRelease.InsurerShareExemptAsync(conn, tx, companyId, ct);
        var invoices = await JobMoneyQueries.JobInvoiceBalancesAsync(conn, tx, companyId, jobId, ct);
        var balances = await JobMoneyQueries.JobBalancesAsync(conn, tx, companyId, jobId, ct);
        var states = await JobLineStates.LoadAsync(conn, tx, companyId, jobId, ct);
        // A warranty job, like a job closed for billing, does not count its unbilled work against the release.
        var warranty = await JobComeback.IsWarrantyAsync(conn, tx, companyId, jobId, ct);
        var unbilled = GarageRelease.UnbilledLineCount(states, jobClosedForBilling || warranty);
        // Draft invoices are only counted for reporting and do not feed into Evaluate.
        var drafts = await conn.ExecuteScalarAsync<int>(
            """
            SELECT count(*)::int FROM doc
            WHERE company_id = @CompanyId AND garage_job_id = @JobId AND doc_type = 'SI' AND status = 'DRAFT' AND NOT is_deleted
            """, new { CompanyId = companyId, JobId = jobId }, transaction: tx, cancellationToken: ct);
        // The credit standing may be null. The check endpoint then reports 0 overdue invoices and
        // no credit figures.
        var credit = await GarageRelease.CreditStandingAsync(conn, tx, companyId, jobId, ct);
        // The verdict is built from the balances, the exemption, the unbilled count and the credit
        // standing only. The draft count and the invoice list are passed through for the response.
        return new Facts(GarageRelease.Evaluate(balances, exempt, unbilled, credit), balances, exempt, unbilled, drafts, invoices, credit);
    }

    /// <summary>The job's existing release, clean or override, without taking a lock. Absent when the vehicle is
    /// still to be released.</summary>
    private static Task<ReleaseRow?> ExistingReleaseAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<ReleaseRow>(
            """
            SELECT id AS Id, gate_pass_no AS GatePassNo, released_at AS ReleasedAt, is_override AS IsOverride
            FROM garage_release
            WHERE company_id = @CompanyId AND garage_job_id = @JobId AND kind = 'RELEASE' AND NOT is_deleted
            """, new { CompanyId = companyId, JobId = jobId }, transaction: tx, cancellationToken: ct);

    /// <summary>
    /// Looks up a release by idempotency key within the company, with no kind or deleted filter, so
    /// any stored row with that key counts. The stored hash is compared against PayloadHash to tell
    /// a true replay from a reused key.
    /// </summary>
    private static Task<StoredRow?> StoredByKeyAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string key, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<StoredRow>(
            "SELECT id AS Id, payload_hash AS PayloadHash FROM garage_release WHERE company_id = @CompanyId AND idempotency_key = @Key",
            new { CompanyId = companyId, Key = key }, transaction: tx, cancellationToken: ct);

    /// <summary>The replay of a release that already happened — same ids, the fields as they stood, money gated.</summary>
    private static async Task<JobReleaseResult> ReplayAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid releaseId, bool canSee, CancellationToken ct)
    {
        // QuerySingleAsync throws when no row matches, so the release id must already exist in the
        // company. The job's workflow state is read as it is now and returned as the state before.
        var row = await conn.QuerySingleAsync<(Guid Id, string? GatePassNo, DateTime ReleasedAt, decimal OutstandingAmount, int UnbilledLineCount, bool IsOverride, string JobStateBefore)>(
            """
            SELECT r.id, r.gate_pass_no, r.released_at, r.outstanding_amount, r.unbilled_line_count, r.is_override, d.workflow_state
            FROM garage_release r JOIN doc d ON d.id = r.garage_job_id
            WHERE r.id = @Id AND r.company_id = @CompanyId
            """, new { Id = releaseId, CompanyId = companyId }, transaction: tx, cancellationToken: ct);
        // The outstanding amount is nulled for users who cannot see prices. The trailing list is
        // always empty on a replay.
        return new JobReleaseResult(row.Id, row.GatePassNo, GarageAccess.Iso(row.ReleasedAt),
            canSee ? row.OutstandingAmount : null, row.UnbilledLineCount, row.IsOverride,
            row.JobStateBefore, []);
    }

    /// <summary>The odometer magnitude on the check-in-time reading, if the advisor keyed one.</summary>
    private static Task<decimal?> InReadingAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid jobId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<decimal?>(
            $"""
            SELECT r.reading_value FROM garage_vehicle_reading r
            WHERE r.doc_id = @JobId AND r.phase = 'IN' AND r.reading_type = 'ODO_KM' AND {GarageSql.LiveReading("r")}
            ORDER BY r.read_at DESC, r.row_version DESC LIMIT 1
            """, new { JobId = jobId }, transaction: tx, cancellationToken: ct);

    /// <summary>Base currency code + its decimals for the outstanding-balance message.</summary>
    private static async Task<(string Code, int Decimals)> BaseMoneyAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // A company with no base currency gives an empty code. Money text then trims the leading
        // space, so it shows just the number.
        var code = (await conn.ExecuteScalarAsync<string?>("SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, transaction: tx, cancellationToken: ct))?.Trim() ?? "";
        // Decimals fall back to 2 when the code has no live currency row, and the result then goes
        // through MoneyMath.NormalizeDecimals.
        var decimals = MoneyMath.NormalizeDecimals(await conn.ExecuteScalarAsync<int?>("SELECT decimals FROM currency WHERE code = @Code AND NOT is_deleted", new { Code = code }, transaction: tx, cancellationToken: ct) ?? 2);
        return (code, decimals);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned. A missing body and a blank
    /// name share one error code.
    /// </summary>
    private static (JobReleaseRequest? Request, IResult? Problem) Normalise(JobReleaseRequest? req)
    {
        if (req is null) return (null, GarageErrors.Validation("GARAGE_RELEASED_TO_REQUIRED", "releasedToName is required."));
        var who = (req.ReleasedToName ?? "").Trim();
        if (who.Length == 0) return (null, GarageErrors.Validation("GARAGE_RELEASED_TO_REQUIRED", "releasedToName is required."));
        // The limit applies to the trimmed name, so surrounding spaces do not count toward the 120
        // characters.
        if (who.Length > 120) return (null, GarageErrors.Validation("GARAGE_RELEASED_TO_INVALID", "releasedToName must be 120 characters or fewer."));
        // A blank phone becomes null. Otherwise the digits are normalised before the pattern
        // check.
        string? phone = NullIfBlank(req.ReleasedToPhone) is { } p ? PlateParser.NormalizeDigits(p) : null;
        if (phone is not null && !PhonePattern.IsMatch(phone))
            return (null, GarageErrors.Validation("GARAGE_RELEASED_TO_INVALID", "releasedToPhone may hold digits, spaces, '+' and '-' only (30 characters at most)."));
        var fuel = NullIfBlank(req.FuelLevelOut);
        // The comparison is ordinal, so "half" is rejected while "HALF" passes.
        if (fuel is not null && !GarageCodes.FuelLevels.Contains(fuel, StringComparer.Ordinal))
            return (null, GarageErrors.Validation("GARAGE_FUEL_LEVEL", "fuelLevelOut must be EMPTY, QUARTER, HALF, THREE_QUARTER or FULL."));
        // Both ends of the range are inclusive: 0 and 9,999,999 are accepted, and -1 is not.
        if (req.OdometerOut is { } odo && (odo < 0 || odo > 9_999_999))
            return (null, GarageErrors.Validation("GARAGE_ODOMETER_INVALID", "odometerOut must be between 0 and 9,999,999."));
        // Null items become empty strings and blanks are dropped before counting. So 31 entries
        // where one is blank still pass the 30-item cap.
        var checklist = (req.Checklist ?? []).Select(s => (s ?? "").Trim()).Where(s => s.Length > 0).ToList();
        if (checklist.Count > MaxChecklistItems || checklist.Any(s => s.Length > 80))
            return (null, GarageErrors.Validation("GARAGE_CHECKLIST_INVALID", $"checklist may hold {MaxChecklistItems} items of 80 characters at most."));
        var note = NullIfBlank(req.Note);
        if (note is not null && note.Length > 500)
            return (null, GarageErrors.Validation("GARAGE_NOTE_INVALID", "note must be 500 characters or fewer."));
        var reason = NullIfBlank(req.OverrideReason);
        if (reason is not null && reason.Length > 300)
            return (null, GarageErrors.Validation("GARAGE_OVERRIDE_REASON", "overrideReason must be 300 characters or fewer."));
        // The key is optional. When one is sent, it must match IdempotencyKeyPattern after
        // trimming.
        var key = NullIfBlank(req.IdempotencyKey);
        if (key is not null && !IdempotencyKeyPattern.IsMatch(key))
            return (null, GarageErrors.Validation("IDEMPOTENCY_KEY_INVALID", "idempotencyKey must be 12-120 characters of letters, digits, '_', '.', ':' or '-'."));
        // The rebuilt request carries only trimmed or nulled values, with the override reason code
        // upper-cased. Two requests that differ only in whitespace therefore hash the same.
        return (new JobReleaseRequest(
            releasedToName: who, releasedToPhone: phone, odometerOut: req.OdometerOut, fuelLevelOut: fuel,
            checklist: checklist, note: note, @override: req.Override,
            overrideReasonCode: NullIfBlank(req.OverrideReasonCode)?.ToUpperInvariant(), overrideReason: reason,
            idempotencyKey: key), null);
    }

    /// <summary>
    /// Trims the value, and turns null, empty or all-whitespace input into null.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Hashes the job id together with the normalised request serialised with web defaults, and
    /// returns 64 lowercase hex characters. The same request for a different job gives a different
    /// hash.
    /// </summary>
    private static string PayloadHash(Guid jobId, JobReleaseRequest request) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"release|{jobId:D}|{JsonSerializer.Serialize(request, HashJson)}"))).ToLowerInvariant();

    /// <summary>The document reference without its amendment suffix.</summary>
    private static string BaseNo(string docNo) => AmendSuffix.Replace(docNo ?? "", "");

    /// <summary>
    /// Any status other than CANCELLED gets the not-submitted wording.
    /// </summary>
    private static IResult NotOpen(JobRow job) => ApiErrors.Conflict("JOB_NOT_OPEN",
        job.Status == "CANCELLED"
            ? "Job card " + BaseNo(job.DocNo) + " is cancelled, so its vehicle cannot be released here."
            : "Job card " + BaseNo(job.DocNo) + " is not submitted yet, so its vehicle cannot be released.");

    /// <summary>
    /// The gate-pass number is included in the message only when it is not blank.
    /// </summary>
    private static IResult AlreadyReleased(string? gatePassNo) => ApiErrors.Conflict("GARAGE_ALREADY_RELEASED",
        string.IsNullOrWhiteSpace(gatePassNo)
            ? "This vehicle was already released."
            : "This vehicle was already released (" + gatePassNo + ").");

    /// <summary>
    /// Returned when a key is reused with a payload whose hash differs from the stored one.
    /// </summary>
    private static IResult IdempotencyConflict() => ApiErrors.Conflict("IDEMPOTENCY_CONFLICT",
        "This idempotencyKey was already used for a different release request. Send a new key for a new release.");

    /// <summary>The blocked verdict, worded for the top visible blocker — a general block, the customer's balance,
    /// the insurer's balance, or the un-invoiced lines — with the figures the advisor must go and collect.</summary>
    private static IResult BlockedResult(Facts facts, bool canSee, (string Code, int Decimals) baseMoney)
    {
        // For example, code "AED" with 2 decimals turns 1234.5 into "AED 1,234.50", since the
        // invariant culture groups digits with commas.
        string Money(decimal v) => (baseMoney.Code + " " + v.ToString("N" + baseMoney.Decimals, CultureInfo.InvariantCulture)).TrimStart();
        // Only invoices that still owe money are named. When none do, the " on ..." part is left
        // out.
        var bills = string.Join(", ", facts.OpenInvoices.Where(i => i.Outstanding > 0).Select(i => BaseNo(i.DocNo)));
        var on = bills.Length == 0 ? "" : " on " + bills;
        // Expects at least one blocker visible to this user. The first one decides both the
        // message and the error code.
        var topBlocker = GarageRelease.VisibleBlockers(facts.Verdict.Blockers, canSee)[0];
        // Any blocker other than the three named codes gets the unbilled-lines wording, singular
        // for exactly one line and plural otherwise. Figures appear only when canSee is true.
        var message = topBlocker switch
        {
            "GARAGE_RELEASE_BLOCKED" => "This car can't leave yet. Ask the cashier.",
            "GARAGE_RELEASE_OUTSTANDING" => canSee
                ? "The customer still owes " + Money(facts.Balances.CustomerOutstanding) + on + ". Take the payment first, or ask a manager to release the vehicle anyway."
                : "The customer still owes a balance" + on + ". Take the payment first, or ask a manager to release the vehicle anyway.",
            "GARAGE_RELEASE_INSURER_OUTSTANDING" => canSee
                ? "The insurance company still owes " + Money(facts.Balances.InsurerOutstanding) + ". Wait for the payment, or ask a manager to release the vehicle anyway."
                : "The insurance company still owes a balance. Wait for the payment, or ask a manager to release the vehicle anyway.",
            _ => facts.UnbilledLineCount == 1
                ? "1 approved line of this job is not invoiced yet. Invoice it first, or ask a manager to release the vehicle anyway."
                : $"{facts.UnbilledLineCount} approved lines of this job are not invoiced yet. Invoice them first, or ask a manager to release the vehicle anyway."
        };
        // The chosen blocker code becomes the conflict's error code.
        return ApiErrors.Conflict(topBlocker, message);
    }

    /// <summary>
    /// Bundles the verdict with the raw figures it was built from, so responses can report both.
    /// Credit defaults to null.
    /// </summary>
    private sealed record Facts(
        GarageRelease.Verdict Verdict, (decimal CustomerOutstanding, decimal InsurerOutstanding) Balances, bool InsurerShareExempt, int UnbilledLineCount,
        int DraftInvoiceCount, IReadOnlyList<JobInvoiceBalance> OpenInvoices,
        GarageRelease.CreditStanding? Credit = null);

    /// <summary>A job's existing release: its id, gate-pass number, when it was released and whether it was an
    /// override.</summary>
    private sealed class ReleaseRow
    {
        public Guid Id { get; set; }
        public string? GatePassNo { get; set; }
        public DateTime ReleasedAt { get; set; }
        public bool IsOverride { get; set; }
    }

    /// <summary>
    /// The id and payload hash stored under an idempotency key.
    /// </summary>
    private sealed class StoredRow
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Defaults to an empty string, so a null column value never reaches the comparison as
        /// null.
        /// </summary>
        public string PayloadHash { get; set; } = "";
    }

    /// <summary>One gate pass joined to its job card, vehicle, customer, company and users.</summary>
    private sealed class GateRow
    {
        public Guid Id { get; set; }
        public string GatePassNo { get; set; } = "";
        public Guid JobId { get; set; }
        /// <summary>
        /// Nullable. A null branch makes the pass forbidden to users who are limited to some
        /// branches.
        /// </summary>
        public Guid? BranchId { get; set; }
        public DateTime ReleasedAt { get; set; }
        public string ReleasedToName { get; set; } = "";
        public string? ReleasedToPhone { get; set; }
        public string? FuelOut { get; set; }
        public bool IsOverride { get; set; }
        public string? OverrideCode { get; set; }
        public string? OverrideReason { get; set; }
        public string? OverrideByName { get; set; }
        public string? ReleasedByName { get; set; }
        /// <summary>
        /// The raw checklist JSON text, parsed in LoadGatePassAsync.
        /// </summary>
        public string? Checklist { get; set; }
        public string? Note { get; set; }
        /// <summary>
        /// Comes from the reading linked to the release. It is null when there is no such reading.
        /// </summary>
        public decimal? OdometerOut { get; set; }
        public string JobNo { get; set; } = "";
        public DateTime? JobDate { get; set; }
        /// <summary>
        /// Kept as the text stored in the job's extra JSON, without parsing.
        /// </summary>
        public string? ReceivedAt { get; set; }
        public string? FuelIn { get; set; }
        public string? AdvisorName { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? VehicleModel { get; set; }
        /// <summary>
        /// Maps the model year column into a nullable short.
        /// </summary>
        public short? ModelYear { get; set; }
        public string? Colour { get; set; }
        public string? Vin { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerNameAr { get; set; }
        public string? CustomerPhone { get; set; }
        public string? CompanyName { get; set; }
        public string? CompanyNameAr { get; set; }
        public string? CompanyAddress { get; set; }
        public string? CompanyPhone { get; set; }
        public string? CompanyTrn { get; set; }
    }

    /// <summary>One row of the gate-pass list: the pass number, when it went, the vehicle and customer,
    /// who it was released to — and whether it was an override.</summary>
    private sealed class GateListRow
    {
        public Guid ReleaseId { get; set; }
        public string? GatePassNo { get; set; }
        public DateTime ReleasedAt { get; set; }
        public Guid JobId { get; set; }
        public string JobNo { get; set; } = "";
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public string? CustomerName { get; set; }
        /// <summary>
        /// Fetched for every row, but only sent to users who can see contacts.
        /// </summary>
        public string? CustomerPhone { get; set; }
        public string? ReleasedToName { get; set; }
        /// <summary>
        /// Also nulled in the response for users without contact rights.
        /// </summary>
        public string? ReleasedToPhone { get; set; }
        public bool IsOverride { get; set; }
    }
}
