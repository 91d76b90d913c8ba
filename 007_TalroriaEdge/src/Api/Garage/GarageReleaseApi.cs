/*
 * Answers whether a job's vehicle may leave the site, and reads, lists and prints the gate passes
 * that record each release. The release check loads the job, then reads balances, unbilled lines,
 * draft invoices, credit standing and any existing release inside one repeatable-read transaction,
 * so the verdict is built from a single consistent snapshot. A draft job whose estimate was
 * declined skips the money checks and is answered with zero figures. Release requests are trimmed
 * and validated by Normalise, fingerprinted by PayloadHash to compare idempotency keys, and a
 * declined-estimate release writes an odometer reading and a garage_release row before it commits.
 * GetAsync and PdfAsync both read through LoadGatePassAsync, which enforces branch access and
 * hides phone numbers from users without contact rights, while money fields are nulled wherever
 * the user may not see prices.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;
using Results = Microsoft.AspNetCore.Http.Results;

namespace Talroria.Edge.Api.Garage;

/// <summary>The front door. Releasing a job card records the date, odometer, fuel and belongings, and allows the vehicle to leave;
/// the release check counts the money still open on the job so the gate is stopped if a balance is outstanding.</summary>
public static partial class GarageReleaseApi
{
    /// <summary>
    /// Anchored at both ends, so the whole key must be 12 to 120 allowed characters: "abc" fails on
    /// length, and a key containing a space fails on character.
    /// </summary>
    static readonly Regex IdempotencyKeyPattern = new("^[A-Za-z0-9_.:-]{12,120}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Applied only after blanks have become null and digits have been normalised, so the
    /// one-character minimum matters only for a value such as "+".
    /// </summary>
    static readonly Regex PhonePattern = new("^[0-9 +\\-]{1,30}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Strips only a trailing "/A" plus digits, so "JC-12/A3" becomes "JC-12" while "JC-12/A3X" is
    /// left as it is.
    /// </summary>
    static readonly Regex AmendSuffix = new(@"/A\d+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Web defaults write camelCase names in declaration order, so renaming or reordering a
    /// JobReleaseRequest property changes every PayloadHash. A repeated key sent before such a
    /// change would then compare as a different request.
    /// </summary>
    static readonly JsonSerializerOptions HashJson = new(JsonSerializerDefaults.Web);
    const string JobUniqueIndex = "ux_garage_release_job";
    const string IdempotencyIndex = "ux_garage_release_idempotency";
    const string OverrideKey = "garage.release.override";
    /// <summary>
    /// Shared by the count check in Normalise and by the text of its error message, so the limit
    /// and the wording stay in step.
    /// </summary>
    internal const int MaxChecklistItems = 30;

    /// <summary>
    /// The {id:guid} constraint means a non-GUID id does not match any of these routes, so routing
    /// answers 404 before any handler runs.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{id:guid}/release-check", ReleaseCheckAsync);
        api.MapPost("/garage/jobs/{id:guid}/release", ReleaseAsync);
        api.MapGet("/garage/releases", ListAsync);
        api.MapGet("/garage/releases/{id:guid}", GetAsync);
        api.MapGet("/garage/releases/{id:guid}/pdf", PdfAsync);
    }

    // ---------- release check ----------

    /// <summary>Reports whether releasing is allowed, and every open balance. A second release is not an error: the answer is
    /// canRelease false with the existing gate pass.</summary>
    public static async Task<IResult> ReleaseCheckAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Every endpoint in this class starts with this check, so a caller without garage
        // entitlement is stopped before scope is read or a connection is opened.
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser? user = await scope.UserAsync(ct);
        // Decided once here; every money figure below is either shown or nulled from this one
        // flag.
        bool canSee = GarageAccess.CanSeePrices(user);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        (GarageEstimatesApi.JobRow? job, IResult? error) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct);
        // LoadJobAsync supplies its own failure result, which is returned unchanged; when there is
        // no error the job is taken as non-null.
        if (error is not null) return error;

        // Only SUBMITTED and AMENDED jobs get the money check; any other status is either a
        // declined-estimate draft or is refused.
        if (job!.Status is not ("SUBMITTED" or "AMENDED"))
        {
            // True only for a DRAFT job whose estimate is DECLINED, so an ordinary unsubmitted
            // draft falls through to NotOpen.
            if (await DeclinedEstimateAsync(conn, null, job, ct))
            {
                // No transaction is used on this path, because the figures it reports are fixed at
                // zero rather than read from money tables.
                ReleaseRow? gone = await ExistingReleaseAsync(conn, null, companyId, id, ct);
                (string Plate, string? FuelIn) car = await conn.QuerySingleOrDefaultAsync<(string Plate, string? FuelIn)>(
                    new CommandDefinition(
                        "SELECT v.plate_display AS Plate, d.extra->>'fuelLevel' AS FuelIn\r\n" +
                        "FROM doc d LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id WHERE d.id = @JobId",
                        new { JobId = id }, cancellationToken: ct));
                // The job number prefers the estimate number, which is not passed through BaseNo.
                // canRelease is true only while no release exists, an override is never needed,
                // both balances are 0 for price-seeing users and null otherwise, and the exemption
                // flag is true with no unbilled lines, drafts or blockers.
                return Results.Ok(new JobReleaseCheckDto(
                    job.Id, job.EstNo ?? BaseNo(job.DocNo), gone is null, false,
                    canSee ? 0m : null, canSee ? 0m : null, true,
                    0, 0, [],
                    gone is null ? null : new JobReleaseSummaryDto(gone.Id, gone.GatePassNo ?? "", GarageAccess.Iso(gone.ReleasedAt), gone.IsOverride),
                    !canSee,
                    job.PartyId, job.PartyCode, job.PartyName, car.Plate,
                    await InReadingAsync(conn, null, id, ct), car.FuelIn));
            }

            // Cancelled jobs get their own wording; every other status, including a draft that was
            // not declined, is reported as not yet submitted.
            return NotOpen(job);
        }

        // Under PostgreSQL repeatable read every query below sees the same snapshot. A payment
        // posted while the check is running therefore cannot make the balances, the unbilled count
        // and the existing release disagree.
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // Whether the workflow closes the job for billing is passed in, so GatherAsync counts
        // unbilled lines against the same rule GarageLineGuard applies.
        Facts facts = await GatherAsync(conn, tx, companyId, id, ClosedForBilling(job), ct);
        ReleaseRow? existing = await ExistingReleaseAsync(conn, tx, companyId, id, ct);
        (string Plate, string FuelIn) vehicle = await conn.QuerySingleOrDefaultAsync<(string Plate, string FuelIn)>(
            new CommandDefinition(
                "SELECT v.plate_display AS Plate, d.extra->>'fuelLevel' AS FuelIn\r\n" +
                "FROM doc d LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id\r\n" +
                "WHERE d.id = @JobId",
                new { JobId = id }, tx, cancellationToken: ct));
        // Read inside the snapshot with the rest, so the odometer-in matches the job state that
        // was checked.
        decimal? odometerIn = await InReadingAsync(conn, tx, id, ct);
        // Nothing is written; the commit only ends the snapshot, and the response below is built
        // entirely from values already read.
        await tx.CommitAsync(ct);
        // Once a release exists, canRelease, needsOverride and onAccount are all reported false
        // whatever the money says, and the existing pass is returned instead.
        bool released = existing is not null;
        // The job's invoices that still owe money, by their base number.
        List<string> openInvoiceRefs = facts.OpenInvoices.Where((JobInvoiceBalance i) => i.Outstanding > 0m).Select((JobInvoiceBalance i) => BaseNo(i.DocNo)).ToList();
        (string Plate, string FuelIn) car2 = vehicle;
        (Guid? PartyId, string? PartyCode, string? PartyName) = (job!.PartyId, job!.PartyCode, job!.PartyName);
        // The credit limit and open balance are shown only to price-seeing users and only for
        // on-account customers. The overdue invoice count is shown to everyone and defaults to 0
        // when there is no credit standing.
        GarageRelease.CreditStanding? credit = facts.Credit;
        // needsOverride also requires canSee, so a user who cannot see prices is told neither that
        // release is allowed nor that an override would do. Blockers are filtered through
        // VisibleBlockers, and open invoice references are null for that user.
        return Results.Ok(new JobReleaseCheckDto(
            job.Id, BaseNo(job.DocNo), !released && !facts.Verdict.NeedsOverride, canSee && !released && facts.Verdict.NeedsOverride,
            canSee ? facts.Balances.Total : (decimal?)null,
            canSee ? facts.Balances.InsurerShare : (decimal?)null,
            facts.InsurerShareExempt, facts.UnbilledLineCount, facts.DraftInvoiceCount,
            GarageRelease.VisibleBlockers(facts.Verdict.Blockers, canSee),
            existing is null ? null : new JobReleaseSummaryDto(existing.Id, existing.GatePassNo ?? "", GarageAccess.Iso(existing.ReleasedAt), existing.IsOverride),
            !canSee, PartyId, PartyCode, PartyName,
            car2.Plate, odometerIn, car2.FuelIn,
            canSee ? openInvoiceRefs : null,
            job.WorkflowState, job.WorkflowStateName,
            !released ? facts.Verdict.OnAccount : false,
            !canSee || credit is not { OnAccountCustomer: true } ? null : credit.CreditLimit,
            !canSee || credit is not { OnAccountCustomer: true } ? null : credit.OpenBalance,
            facts.Credit?.OverdueInvoices ?? 0));
    }

    /// <summary>Whether the job's workflow position closes it for further billing.</summary>
    static bool ClosedForBilling(GarageEstimatesApi.JobRow job) =>
        GarageLineGuard.ClosedForBilling(job.WorkflowState, job.WorkflowTerminal);

    /// <summary>Every figure the gate verdict reads, gathered from current money: the balances, the insurer-share exemption,
    /// the lines left to invoice, and whether any invoice for the job is a draft.</summary>
    async static Task<Facts> GatherAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, bool jobClosedForBilling, CancellationToken ct)
    {
        // A company-wide setting, read with the company id only.
        bool exempt = await GarageRelease.InsurerShareExemptAsync(conn, tx, companyId, ct);
        // Per-invoice balances for this job; callers later keep only those with a positive
        // outstanding amount.
        IReadOnlyList<JobInvoiceBalance> invoices = await JobMoneyQueries.JobInvoiceBalancesAsync(conn, tx, companyId, jobId, ct);
        (decimal, decimal) balances = await JobMoneyQueries.JobBalancesAsync(conn, tx, companyId, jobId, ct);
        // The line states feed only the unbilled-line count below.
        IReadOnlyList<JobLineState> states = await JobLineStates.LoadAsync(conn, tx, companyId, jobId, ct);
        // A warranty comeback job counts as closed for billing when unbilled lines are counted.
        // The non-short-circuit | means the warranty query runs even when the job is already
        // closed.
        bool jobClosed = jobClosedForBilling | await JobComeback.IsWarrantyAsync(conn, tx, companyId, jobId, ct);
        // For example, a closed or warranty job can report zero unbilled lines even though
        // approved lines carry no invoice.
        int unbilled = GarageRelease.UnbilledLineCount(states, jobClosed);
        // Counts this job's live sales invoices still in DRAFT; the number is only reported and is
        // not an input to Evaluate.
        int drafts = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM doc\r\n" +
            "WHERE company_id = @CompanyId AND garage_job_id = @JobId AND doc_type = 'SI' AND status = 'DRAFT' AND NOT is_deleted",
            new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
        // The credit standing and the pay-before-gate setting.
        GarageRelease.CreditStanding? credit = await GarageRelease.CreditStandingAsync(conn, tx, companyId, jobId, ct);
        // A company-wide setting that Evaluate reads together with the balances.
        bool payBeforeGate = await GarageRelease.PaymentRequiredAsync(conn, tx, companyId, ct);
        // Facts keeps the verdict's inputs as well, so responses and refusal messages can show the
        // figures behind it.
        GarageRelease.Verdict verdict = GarageRelease.Evaluate(balances, exempt, unbilled, credit, payBeforeGate);
        return new Facts(verdict, balances, exempt, unbilled, drafts, invoices, credit);
    }

    /// <summary>
    /// Only live RELEASE rows count. At most one is expected per job, because Dapper's
    /// QuerySingleOrDefault throws when a query returns more than one row.
    /// </summary>
    static Task<ReleaseRow?> ExistingReleaseAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<ReleaseRow?>(new CommandDefinition(
            "SELECT id AS Id, gate_pass_no AS GatePassNo, released_at AS ReleasedAt, is_override AS IsOverride\r\n" +
            "FROM garage_release\r\n" +
            "WHERE company_id = @CompanyId AND garage_job_id = @JobId AND kind = 'RELEASE' AND NOT is_deleted",
            new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));

    /// <summary>
    /// Matches on company and key with no kind or is_deleted filter, so a deleted release still
    /// holds its key. The stored hash is compared with PayloadHash to tell a repeat from a
    /// different request.
    /// </summary>
    static Task<StoredRow?> StoredByKeyAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string key, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<StoredRow?>(new CommandDefinition(
            "SELECT id AS Id, payload_hash AS PayloadHash FROM garage_release\r\n" +
            "WHERE company_id = @CompanyId AND idempotency_key = @Key",
            new { CompanyId = companyId, Key = key }, tx, cancellationToken: ct));

    /// <summary>The answer an earlier release gave, rebuilt from its stored row for a repeated request.</summary>
    static async Task<JobReleaseResult> ReplayAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid releaseId, bool canSee, CancellationToken ct)
    {
        (Guid Id, string GatePassNo, DateTime ReleasedAt, decimal Outstanding, int UnbilledLines, bool IsOverride, string? WorkflowState) row =
            await conn.QuerySingleAsync<(Guid, string, DateTime, decimal, int, bool, string?)>(new CommandDefinition(
                "SELECT r.id, r.gate_pass_no, r.released_at, r.outstanding_amount, r.unbilled_line_count, r.is_override, d.workflow_state\r\n" +
                "FROM garage_release r JOIN doc d ON d.id = r.garage_job_id\r\n" +
                "WHERE r.id = @Id AND r.company_id = @CompanyId",
                new { Id = releaseId, CompanyId = companyId }, tx, cancellationToken: ct));
        // Outstanding is nulled for users who cannot see prices, and the warning list is always
        // empty because the insert stores no warnings. QuerySingleAsync throws if the release id
        // is not found in this company.
        return new JobReleaseResult(
            row.Id, row.GatePassNo, GarageAccess.Iso(row.ReleasedAt), canSee ? row.Outstanding : null,
            row.UnbilledLines, row.IsOverride, row.WorkflowState, new List<string>());
    }

    /// <summary>The odometer reading taken when the vehicle came in.</summary>
    static async Task<decimal?> InReadingAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid jobId, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "SELECT r.reading_value FROM garage_vehicle_reading r\r\n" +
            "WHERE r.doc_id = @JobId AND r.phase = 'IN' AND r.reading_type = 'ODO_KM' AND " + GarageSql.LiveReading("r") + "\r\n" +
            "ORDER BY r.read_at DESC, r.row_version DESC LIMIT 1",
            new { JobId = jobId }, tx, cancellationToken: ct));

    /// <summary>The company's base currency code and the decimals it is shown with.</summary>
    static async Task<(string Code, int Decimals)> BaseMoneyAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // A company with no base currency yields null here, which becomes an empty code below.
        string? currency = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        // Trimmed so that padding in the stored code does not break the currency lookup or the
        // formatted money text.
        string code = currency?.Trim() ?? "";
        // A missing or deleted currency row gives null, and 2 decimals are then assumed.
        int? decimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE code = @Code AND NOT is_deleted",
            new { Code = code }, tx, cancellationToken: ct));
        return (code, MoneyMath.NormalizeDecimals(decimals ?? 2));
    }

    // ---------- release ----------

    /// <summary>Checks and trims a release request; the first problem found is returned as a validation error.</summary>
    static (JobReleaseRequest? Request, IResult? Error) Normalise(JobReleaseRequest? req)
    {
        // A missing body gets the same error as a missing name, because the name is the first
        // thing required.
        if (req is null) return (null, GarageErrors.Validation("GARAGE_RELEASED_TO_REQUIRED", "releasedToName is required."));
        string name = (req.ReleasedToName ?? "").Trim();
        if (name.Length == 0) return (null, GarageErrors.Validation("GARAGE_RELEASED_TO_REQUIRED", "releasedToName is required."));
        // Measured after trimming, so surrounding spaces do not count toward the 120-character
        // limit.
        if (name.Length > 120)
            return (null, GarageErrors.Validation("GARAGE_RELEASED_TO_INVALID", "releasedToName must be 120 characters or fewer."));
        // A blank phone becomes null; any other value has its digits normalised by PlateParser
        // before the pattern check.
        string? phone = NullIfBlank(req.ReleasedToPhone) is { } rawPhone ? PlateParser.NormalizeDigits(rawPhone) : null;
        if (phone is not null && !PhonePattern.IsMatch(phone))
            return (null, GarageErrors.Validation("GARAGE_RELEASED_TO_INVALID",
                "releasedToPhone may hold digits, spaces, '+' and '-' only (30 characters at most)."));
        // The comparison is ordinal and case-sensitive, so "half" is rejected while "HALF" is
        // accepted.
        string? fuel = NullIfBlank(req.FuelLevelOut);
        if (fuel is not null && !GarageCodes.FuelLevels.Contains(fuel, StringComparer.Ordinal))
            return (null, GarageErrors.Validation("GARAGE_FUEL_LEVEL", "fuelLevelOut must be EMPTY, QUARTER, HALF, THREE_QUARTER or FULL."));
        // Both bounds are inclusive and a null odometer skips the check, so 0 and 9,999,999 pass
        // while -1 fails.
        if (req.OdometerOut is { } odometer && (odometer < 0m || odometer > 9999999m))
            return (null, GarageErrors.Validation("GARAGE_ODOMETER_INVALID", "odometerOut must be between 0 and 9,999,999."));
        // Null and blank entries are dropped before counting, so 31 entries with one blank among
        // them still pass the 30-item limit.
        List<string> checklist = (req.Checklist ?? new List<string>())
            .Select((string s) => (s ?? "").Trim())
            .Where((string s) => s.Length > 0)
            .ToList();
        // Each item is measured after trimming; one item of 81 characters rejects the whole list.
        if (checklist.Count > MaxChecklistItems || checklist.Any((string s) => s.Length > 80))
            return (null, GarageErrors.Validation("GARAGE_CHECKLIST_INVALID",
                $"checklist may hold {MaxChecklistItems} items of 80 characters at most."));
        string? note = NullIfBlank(req.Note);
        if (note is not null && note.Length > 500)
            return (null, GarageErrors.Validation("GARAGE_NOTE_INVALID", "note must be 500 characters or fewer."));
        string? overrideReason = NullIfBlank(req.OverrideReason);
        if (overrideReason is not null && overrideReason.Length > 300)
            return (null, GarageErrors.Validation("GARAGE_OVERRIDE_REASON", "overrideReason must be 300 characters or fewer."));
        // A blank key becomes null, which means no idempotency key rather than an invalid one.
        string? key = NullIfBlank(req.IdempotencyKey);
        if (key is not null && !IdempotencyKeyPattern.IsMatch(key))
            return (null, GarageErrors.Validation("IDEMPOTENCY_KEY_INVALID",
                "idempotencyKey must be 12-120 characters of letters, digits, '_', '.', ':' or '-'."));
        // The rebuilt request carries the trimmed values and an upper-cased reason code, and
        // PayloadHash hashes this form. Two requests that differ only in whitespace or reason-code
        // case therefore produce the same fingerprint.
        return (new JobReleaseRequest(
            name, phone, req.OdometerOut, fuel, checklist, note, req.Override,
            NullIfBlank(req.OverrideReasonCode)?.ToUpperInvariant(), overrideReason, key), null);
    }

    /// <summary>
    /// Whitespace-only input becomes null, and any other value is returned trimmed.
    /// </summary>
    static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>A fingerprint of the request, so a repeated idempotency key can be told apart from a different release.</summary>
    static string PayloadHash(Guid jobId, JobReleaseRequest request) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"release|{jobId:D}|{JsonSerializer.Serialize(request, HashJson)}"))).ToLowerInvariant();

    /// <summary>
    /// A null number becomes "", and any trailing "/A" plus digits is removed, so all amendments of
    /// a document share one base number.
    /// </summary>
    static string BaseNo(string? docNo) => AmendSuffix.Replace(docNo ?? "", "");

    /// <summary>A draft job whose estimate the customer declined: the vehicle goes back without any work billed.</summary>
    static async Task<bool> DeclinedEstimateAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, GarageEstimatesApi.JobRow job, CancellationToken ct) =>
        job.Status == "DRAFT" && (await GarageEstimateFirst.ForJobAsync(conn, tx, job.Id, ct, false))?.Status == "DECLINED";

    /// <summary>Releases the vehicle of a declined estimate: a gate pass with the odometer out, and no money owed.</summary>
    static async Task<IResult> ReleaseDeclinedAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, GarageEstimatesApi.JobRow job, Guid vehicleId,
        JobReleaseRequest request, string payloadHash, DocNumbering numbering, CancellationToken ct)
    {
        var (readingError, gatePassNo, readingId, warnings) =
            await GatePassAndOdometerOutAsync(conn, tx, companyId, userId, job, vehicleId, request, numbering, ct);
        if (readingError is not null) return readingError;

        // The money and unbilled figures are fixed at 0 and no override fields are set. The
        // checklist is stored as a JSON array, a null note becomes "", and released_at is left for
        // the database to fill.
        Guid releaseId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            "INSERT INTO garage_release\r\n" +
            "  (company_id, branch_id, garage_job_id, garage_vehicle_id, kind, gate_pass_no, released_to_name, released_to_phone,\r\n" +
            "   reading_id, fuel_level, outstanding_amount, unbilled_line_count, is_override, override_by, override_reason_code,\r\n" +
            "   override_reason, checklist, released_by, note, idempotency_key, payload_hash, updated_by)\r\n" +
            "VALUES\r\n" +
            "  (@CompanyId, @BranchId, @JobId, @VehicleId, 'RELEASE', @GatePassNo, @ReleasedToName, @ReleasedToPhone,\r\n" +
            "   @ReadingId, @FuelLevel, 0, 0, false, NULL, NULL, NULL, @Checklist::jsonb, @UserId, @Note, @IdempotencyKey, @PayloadHash, @UserId)\r\n" +
            "RETURNING id",
            new
            {
                CompanyId = companyId, BranchId = job.BranchId, JobId = job.Id, VehicleId = vehicleId, GatePassNo = gatePassNo,
                ReleasedToName = request.ReleasedToName, ReleasedToPhone = request.ReleasedToPhone, ReadingId = readingId,
                FuelLevel = request.FuelLevelOut, Checklist = JsonSerializer.Serialize(request.Checklist ?? new List<string>()),
                UserId = userId, Note = request.Note ?? "", IdempotencyKey = request.IdempotencyKey, PayloadHash = payloadHash,
            }, tx, cancellationToken: ct));
        // Read back so the response carries the database's own timestamp rather than the server
        // clock.
        DateTime releasedAt = await conn.ExecuteScalarAsync<DateTime>(new CommandDefinition(
            "SELECT released_at FROM garage_release WHERE id = @Id", new { Id = releaseId }, tx, cancellationToken: ct));
        // On success this method commits the caller's transaction itself; the error returns above
        // leave it uncommitted.
        await tx.CommitAsync(ct);
        // Answers 201 Created with a location under /api/v1/garage/releases and the new pass.
        return Results.Created($"/api/v1/garage/releases/{releaseId}",
            new JobReleaseResult(releaseId, gatePassNo, GarageAccess.Iso(releasedAt), 0m, 0, false, null, warnings));
    }

    /// <summary>
    /// The message uses the base job number, so an amended job card is named without its "/A"
    /// suffix.
    /// </summary>
    static IResult NotOpen(GarageEstimatesApi.JobRow job) =>
        ApiErrors.Conflict("JOB_NOT_OPEN", job.Status == "CANCELLED"
            ? "Job card " + BaseNo(job.DocNo) + " is cancelled, so its vehicle cannot be released here."
            : "Job card " + BaseNo(job.DocNo) + " is not submitted yet, so its vehicle cannot be released.");

    /// <summary>
    /// When the gate pass number is blank, the message leaves out the bracketed number.
    /// </summary>
    static IResult AlreadyReleased(string? gatePassNo) =>
        ApiErrors.Conflict("GARAGE_ALREADY_RELEASED", string.IsNullOrWhiteSpace(gatePassNo)
            ? "This vehicle was already released."
            : "This vehicle was already released (" + gatePassNo + ").");

    /// <summary>
    /// Returned when the same key arrives with a different fingerprint, so one key can never
    /// produce two different releases.
    /// </summary>
    static IResult IdempotencyConflict() =>
        ApiErrors.Conflict("IDEMPOTENCY_CONFLICT",
            "This idempotencyKey was already used for a different release request. Send a new key for a new release.");

    /// <summary>The refusal for a release the gate stops, worded for the first blocker the caller may see.</summary>
    static IResult BlockedResult(Facts facts, bool canSee, (string Code, int Decimals) baseMoney)
    {
        // Formats with group separators and the currency's decimals, culture invariant: 1234.5
        // with code "USD" and 2 decimals gives "USD 1,234.50". With an empty code, TrimStart
        // leaves "1,234.50".
        string Money(decimal v) =>
            (baseMoney.Code + " " + v.ToString("N" + baseMoney.Decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)).TrimStart();

        // Only invoices that still owe money are named, each by its base number.
        string refs = string.Join(", ", facts.OpenInvoices
            .Where((JobInvoiceBalance i) => i.Outstanding > 0m)
            .Select((JobInvoiceBalance i) => BaseNo(i.DocNo)));
        // When no invoice owes money, the " on ..." part is left out of the message.
        string onRefs = refs.Length == 0 ? "" : " on " + refs;
        // The caller must pass a verdict with at least one blocker visible to this user, otherwise
        // indexing the empty list throws.
        string code = GarageRelease.VisibleBlockers(facts.Verdict.Blockers, canSee)[0];
        // Amounts appear only for price-seeing users. Any code other than the three named ones
        // gets the unbilled-lines text: 1 line gives "1 approved line ... it", and 3 lines give "3
        // approved lines ... them".
        string message = code switch
        {
            "GARAGE_RELEASE_BLOCKED" => "This car can't leave yet. Ask the cashier.",
            "GARAGE_RELEASE_OUTSTANDING" => canSee
                ? "The customer still owes " + Money(facts.Balances.Total) + onRefs + ". Take the payment first, or ask a manager to release the vehicle anyway."
                : "The customer still owes a balance" + onRefs + ". Take the payment first, or ask a manager to release the vehicle anyway.",
            "GARAGE_RELEASE_INSURER_OUTSTANDING" => canSee
                ? "The insurance company still owes " + Money(facts.Balances.InsurerShare) + ". Wait for the payment, or ask a manager to release the vehicle anyway."
                : "The insurance company still owes a balance. Wait for the payment, or ask a manager to release the vehicle anyway.",
            _ => facts.UnbilledLineCount == 1
                ? "1 approved line of this job is not invoiced yet. Invoice it first, or ask a manager to release the vehicle anyway."
                : $"{facts.UnbilledLineCount} approved lines of this job are not invoiced yet. Invoice them first, or ask a manager to release the vehicle anyway.",
        };
        // The blocker code itself becomes the conflict code, so clients can tell the reasons apart
        // without parsing text.
        return ApiErrors.Conflict(code, message);
    }

    // ---------- lists ----------

    /// <summary>The site gate board: every release record, with a filter for vehicles still on site or already out.</summary>
    public static async Task<IResult> ListAsync(
        string? q, int? limit, string? state, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        Guid companyId = await scope.CompanyIdAsync(ct);
        (bool allBranches, Guid[] allowedBranchIds) = await GarageAccess.BranchScopeAsync(scope, ct);
        TalroriaUser? user = await scope.UserAsync(ct);
        // Decides both whether phone numbers are searched and whether they are returned.
        bool contacts = GarageAccess.CanSeeContacts(user);
        // Backslash is escaped first so the escapes added for '%' and '_' are not doubled. "50%_"
        // becomes "%50\%\_%", and upper-casing matches the upper() used in the query.
        string? needle = string.IsNullOrWhiteSpace(q) ? null : "%" + q.Trim().ToUpperInvariant().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // Any state other than OPEN or OUT, including none, lists every release.
        string status = (state ?? "").Trim().ToUpperInvariant();
        // A draft job shows its estimate number, and the exit time and user come from the earliest
        // live garage.gate.exit audit entry. OPEN means no exit yet and OUT means exited; phones
        // are searched only for contact-seeing users. The limit defaults to 200 and is clamped to
        // 1–500.
        IEnumerable<GateListRow> rows = await conn.QueryAsync<GateListRow>(new CommandDefinition(
            "SELECT r.id AS ReleaseId, r.gate_pass_no AS GatePassNo, r.released_at AS ReleasedAt, r.garage_job_id AS JobId,\r\n" +
            "       CASE WHEN jc.status = 'DRAFT' THEN COALESCE((SELECT est.est_no FROM garage_job_estimate est WHERE est.garage_job_id = jc.id AND NOT est.is_deleted LIMIT 1), jc.doc_no) ELSE jc.doc_no END AS JobNo, v.plate_display AS Plate, v.make AS Make, v.model AS Model, p.name AS CustomerName,\r\n" +
            "       COALESCE(NULLIF(p.mobile, ''), NULLIF(p.phone, '')) AS CustomerPhone, r.released_to_name AS ReleasedToName,\r\n" +
            "       r.released_to_phone AS ReleasedToPhone, r.is_override AS IsOverride,\r\n" +
            "       e.at AS ExitedAt, COALESCE(NULLIF(btrim(u.full_name), ''), u.username) AS ExitedBy\r\n" +
            "FROM garage_release r\r\n" +
            "JOIN doc jc ON jc.id = r.garage_job_id AND jc.company_id = r.company_id\r\n" +
            "JOIN garage_vehicle v ON v.id = r.garage_vehicle_id\r\n" +
            "LEFT JOIN party p ON p.id = jc.party_id\r\n" +
            "LEFT JOIN LATERAL (SELECT a.at, a.user_id FROM audit_log a\r\n" +
            "                   WHERE a.company_id = r.company_id AND a.event = 'garage.gate.exit' AND a.entity = 'garage_release'\r\n" +
            "                     AND a.entity_id = r.id AND NOT a.is_deleted\r\n" +
            "                   ORDER BY a.at LIMIT 1) e ON TRUE\r\n" +
            "LEFT JOIN app_user u ON u.id = e.user_id\r\n" +
            "WHERE r.company_id = @CompanyId AND r.kind = 'RELEASE' AND NOT r.is_deleted\r\n" +
            "  AND (@AllBranches OR r.branch_id = ANY(@AllowedBranchIds))\r\n" +
            "  AND (@State = '' OR (@State = 'OPEN' AND e.at IS NULL) OR (@State = 'OUT' AND e.at IS NOT NULL))\r\n" +
            "  AND (@Q::text IS NULL OR upper(concat_ws(' ', r.gate_pass_no, jc.doc_no, v.plate_display, v.secondary_ref, p.name,\r\n" +
            "                                            CASE WHEN @Contacts THEN p.mobile END, CASE WHEN @Contacts THEN p.phone END)) LIKE @Q ESCAPE '\\')\r\n" +
            "ORDER BY r.released_at DESC\r\nLIMIT @Limit",
            new
            {
                CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray(), Q = needle,
                Contacts = contacts,
                State = status is "OPEN" or "OUT" ? status : "",
                Limit = Math.Clamp(limit ?? 200, 1, 500),
            }, cancellationToken: ct));
        // Phones are selected for every row but nulled here for users without contact rights, and
        // the job number is shown by its base number.
        return Results.Ok(rows.Select(r => new GatePassListRowDto(
            r.ReleaseId, r.GatePassNo ?? "", GarageAccess.Iso(r.ReleasedAt), r.JobId, BaseNo(r.JobNo), r.Plate, r.Make, r.Model,
            r.CustomerName, contacts ? r.CustomerPhone : null, r.ReleasedToName, r.IsOverride, contacts ? r.ReleasedToPhone : null,
            r.ExitedAt is { } e ? GarageAccess.Iso(e) : null, r.ExitedBy)).ToList());
    }

    /// <summary>One gate pass: vehicle, owner, work done, items handed over, fuel and mileage out, released by.</summary>
    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser? user = await scope.UserAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        (GatePassDto dto, IResult? error) = await LoadGatePassAsync(conn, companyId, id, user, ct);
        // Any access or lookup failure from the loader replaces the normal 200 answer.
        return error ?? Results.Ok(dto);
    }

    /// <summary>Reads a gate pass with its work and the company that issued it. A branch-limited user may only read the
    /// gate passes of the branches assigned to them.</summary>
    internal static async Task<(GatePassDto? Dto, IResult? Error)> LoadGatePassAsync(
        NpgsqlConnection conn, Guid companyId, Guid releaseId, TalroriaUser? user, CancellationToken ct)
    {
        // Joins the release to its job, company, vehicle, customer, advisor, the releasing and
        // overriding users, and the OUT reading. A draft job's number is replaced by its estimate
        // number when one exists.
        GateRow? row = await conn.QuerySingleOrDefaultAsync<GateRow>(new CommandDefinition(
            "SELECT r.id AS Id, r.garage_job_id AS JobId, r.branch_id AS BranchId, r.gate_pass_no AS GatePassNo,\r\n" +
            "       r.released_at AS ReleasedAt, r.released_to_name AS ReleasedToName, r.released_to_phone AS ReleasedToPhone,\r\n" +
            "       r.fuel_level AS FuelOut, r.is_override AS IsOverride, r.override_reason_code AS OverrideCode,\r\n" +
            "       r.override_reason AS OverrideReason, ou.full_name AS OverrideByName, ru.full_name AS ReleasedByName,\r\n" +
            "       r.checklist::text AS Checklist, r.note AS Note, rd.reading_value AS OdometerOut,\r\n" +
            "       CASE WHEN jc.status = 'DRAFT' THEN COALESCE((SELECT est.est_no FROM garage_job_estimate est WHERE est.garage_job_id = jc.id AND NOT est.is_deleted LIMIT 1), jc.doc_no) ELSE jc.doc_no END AS JobNo, jc.doc_date AS JobDate, jc.extra->>'receivedAt' AS ReceivedAt, jc.extra->>'fuelLevel' AS FuelIn,\r\n" +
            "       e.name AS AdvisorName,\r\n" +
            "       v.plate_display AS Plate, v.make AS Make, v.model AS VehicleModel, v.model_year AS ModelYear,\r\n" +
            "       v.colour AS Colour, v.secondary_ref AS Vin,\r\n" +
            "       p.name AS CustomerName, p.name_ar AS CustomerNameAr, COALESCE(NULLIF(p.mobile, ''), NULLIF(p.phone, '')) AS CustomerPhone,\r\n" +
            "       c.name AS CompanyName, c.name_ar AS CompanyNameAr, c.trn AS CompanyTrn,\r\n" +
            "       NULLIF(concat_ws(', ',\r\n" +
            "         NULLIF(c.address->>'line1',''), NULLIF(c.address->>'city',''),\r\n" +
            "         NULLIF(c.address->>'emirate',''), NULLIF(c.address->>'country','')), '') AS CompanyAddress,\r\n" +
            "       c.address->>'phone' AS CompanyPhone\r\n" +
            "FROM garage_release r\r\n" +
            "JOIN doc jc ON jc.id = r.garage_job_id AND jc.company_id = r.company_id\r\n" +
            "JOIN company c ON c.id = r.company_id\r\n" +
            "JOIN garage_vehicle v ON v.id = r.garage_vehicle_id\r\n" +
            "LEFT JOIN party p ON p.id = jc.party_id\r\n" +
            "LEFT JOIN employee e ON e.id = jc.salesman_id AND e.company_id = jc.company_id AND NOT e.is_deleted\r\n" +
            "LEFT JOIN app_user ru ON ru.id = r.released_by\r\n" +
            "LEFT JOIN app_user ou ON ou.id = r.override_by\r\n" +
            "LEFT JOIN garage_vehicle_reading rd ON rd.id = r.reading_id\r\n" +
            "WHERE r.id = @Id AND r.company_id = @CompanyId AND r.kind = 'RELEASE' AND NOT r.is_deleted",
            new { Id = releaseId, CompanyId = companyId }, cancellationToken: ct));
        // A release from another company, of another kind, or deleted all give the same not-found.
        // After the identity cleanup, a branch-limited user is refused when the release has no
        // branch or one they may not use, while a null user skips that check.
        if (row is null) return (null, ApiErrors.NotFound($"Gate pass {releaseId} not found."));
        // The company's name, Arabic name and tax number, cleaned as for its other documents.
        (row.CompanyName, row.CompanyNameAr, row.CompanyTrn) = await GarageCompanyTaxApi.CleanIdentityAsync(
            conn, companyId, row.CompanyName, row.CompanyNameAr, row.CompanyTrn, ct);
        // A branch-limited role may not read another branch's gate pass.
        if (user is not null && !user.EffectiveAllBranches && (row.BranchId is not { } b || !user.CanUseBranch(b)))
            return (null, ApiErrors.Forbidden("This user is not assigned to the document branch."));
        // The odometer-in is read from the job's latest live IN reading, the same way the release
        // check reads it.
        decimal? odometerIn = await InReadingAsync(conn, null, row.JobId, ct);
        // The job's submitted invoices, by their base number.
        IEnumerable<string> openInvoices = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT doc_no FROM doc\r\n" +
            "WHERE company_id = @CompanyId AND garage_job_id = @JobId AND doc_type = 'SI' AND status IN ('SUBMITTED', 'AMENDED') AND NOT is_deleted\r\n" +
            "ORDER BY doc_date, doc_no", new { CompanyId = companyId, JobId = row.JobId }, cancellationToken: ct));
        // Lists every submitted or amended sales invoice of the job, whether or not it still owes
        // money, by base number in date order.
        List<string> onInvoiceNos = openInvoices.Select(BaseNo).ToList();
        List<JobLineState> lines = (await JobLineStates.LoadAsync(conn, null, companyId, row.JobId, ct)).ToList();
        // The zero-value diagnosis placeholder is dropped only when other billable lines exist:
        // for [diagnosis 0, brakes 300] only brakes is listed, while a job whose only line is the
        // zero diagnosis keeps it.
        List<JobLineState> billableLines = lines.Where((JobLineState s) => s.Billable).ToList();
        // A zero-value diagnosis line is a placeholder: it is left off when the job has other billable work.
        List<GatePassWorkDto> work = billableLines
            .Where((JobLineState s) => billableLines.Count <= 1 || !GaragePlaceholder.IsZeroDiagnosis(s.ItemCode, s.LineTotal))
            .Select((JobLineState s) => new GatePassWorkDto(WorkText(s), GarageRelease.QtyText(s.Qty)))
            .ToList();
        List<string> checklist;
        // Stored checklist JSON that is malformed gives an empty list, so a damaged row still
        // reads and prints.
        try { checklist = JsonSerializer.Deserialize<List<string>>(row.Checklist ?? "[]") ?? []; }
        catch (JsonException) { checklist = []; }
        // Phones are gated by contact rights, the job date is formatted yyyy-MM-dd in invariant
        // culture, and the short model year is widened to int.
        return (new GatePassDto(
            row.Id, row.GatePassNo, GarageAccess.Iso(row.ReleasedAt), BaseNo(row.JobNo),
            row.JobDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), row.CustomerName,
            GarageAccess.CanSeeContacts(user) ? row.CustomerPhone : null,
            row.Plate, row.Make, row.VehicleModel, row.Colour, row.Vin,
            odometerIn, row.OdometerOut, row.FuelIn, row.FuelOut,
            row.ReleasedToName, GarageAccess.CanSeeContacts(user) ? row.ReleasedToPhone : null,
            row.ReleasedByName ?? "", row.AdvisorName, row.IsOverride, row.OverrideCode, row.OverrideReason, row.OverrideByName,
            checklist, row.Note ?? "", onInvoiceNos,
            row.ModelYear is { } worked ? (int)worked : null, row.ReceivedAt,
            work,
            row.CompanyName, row.CompanyNameAr, row.CompanyAddress, row.CompanyPhone, row.CompanyTrn,
            row.CustomerNameAr), null);
    }

    /// <summary>
    /// A trimmed description is used first, then the trimmed item code, and "—" when both are
    /// blank.
    /// </summary>
    static string WorkText(JobLineState s) =>
        !string.IsNullOrWhiteSpace(s.Description) ? s.Description.Trim() : string.IsNullOrWhiteSpace(s.ItemCode) ? "—" : s.ItemCode.Trim();

    // ---------- PDF ----------

    /// <summary>The gate pass on a printer: the vehicle, its owner, the work done, the items handed over, fuel and mileage out,
    /// and who released it. Paper is A4, A5 or 80.</summary>
    public static async Task<IResult> PdfAsync(
        Guid id, string? paper, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        string? design = null)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        // A missing paper size means A4, and the value is upper-cased so "a5" is accepted.
        string size = string.IsNullOrWhiteSpace(paper) ? "A4" : paper.Trim().ToUpperInvariant();
        // The size is checked against the renderer's own list before any database work is done.
        if (!GatePassPdf.Papers.Contains(size)) return GarageErrors.Validation("GARAGE_PAPER_INVALID", "paper must be A4, A5 or 80.");
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        // The user is passed on so LoadGatePassAsync applies the same branch and contact rules as
        // GetAsync.
        TalroriaUser? user = await scope.UserAsync(ct); // the gate pass shows phone numbers only to someone who may see them
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        (GatePassDto? dto, IResult? error) = await LoadGatePassAsync(conn, companyId, id, user, ct);
        // Any refusal from the loader, such as not found or a branch refusal, is returned before
        // rendering.
        if (error is not null) return error;
        // Null when the user row has no full name; the renderer receives it as null.
        string? printedBy = await conn.ExecuteScalarAsync<string>(new CommandDefinition("SELECT full_name FROM app_user WHERE id = @UserId", new { UserId = userId }, cancellationToken: ct));
        // The design the gate pass prints with: the one in the print bar, else the company's saved choice, else the default.
        GaragePrintSettings.Choice choice = GaragePrintSettings.Effective(
            await GaragePrintSettings.ReadAsync(conn, null, companyId, ct), "jobCard", null, null, false, null, design);
        // Printed with the current UTC time and the design resolved just above.
        byte[] bytes = GatePassPdf.Render(dto!, size, DateTimeOffset.UtcNow, printedBy, choice.Design);
        // Runs of characters outside letters, digits, '_' and '-' become one '-', with leading and
        // trailing dashes trimmed, so "P 15/2" gives "GatePass-P-15-2.pdf".
        return Results.File(bytes, "application/pdf",
            "GatePass-" + Regex.Replace(dto!.GatePassNo, "[^A-Za-z0-9_-]+", "-").Trim('-') + ".pdf");
    }

    // ---------- shared ----------

    /// <summary>The money one release decision is made from, sampled inside the transaction.</summary>
    sealed record Facts(
        GarageRelease.Verdict Verdict, (decimal Total, decimal InsurerShare) Balances, bool InsurerShareExempt,
        int UnbilledLineCount, int DraftInvoiceCount, IReadOnlyList<JobInvoiceBalance> OpenInvoices,
        // The full picture the OnAccount blocker reads: balance, limit, and who pays.
        GarageRelease.CreditStanding? Credit = null);

    /// <summary>
    /// Dapper fills this from the column aliases; a null result from the query means the job has no
    /// live release.
    /// </summary>
    sealed class ReleaseRow
    {
        public Guid Id { get; set; }
        public string? GatePassNo { get; set; }
        public DateTime ReleasedAt { get; set; }
        public bool IsOverride { get; set; }
    }
    /// <summary>
    /// PayloadHash defaults to "" so the stored fingerprint is never null when it is compared.
    /// </summary>
    sealed class StoredRow { public Guid Id { get; set; } public string PayloadHash { get; set; } = ""; }

    /// <summary>One release with its job, vehicle, customer and issuing company, for the gate pass reader.</summary>
    sealed class GateRow
    {
        public Guid Id { get; set; }
        public Guid JobId { get; set; }
        /// <summary>
        /// Nullable; a release without a branch is refused to any branch-limited user.
        /// </summary>
        public Guid? BranchId { get; set; }
        public string GatePassNo { get; set; } = "";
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
        /// The stored JSON array read as text through the ::text cast and parsed after loading.
        /// </summary>
        public string? Checklist { get; set; }
        public string? Note { get; set; }
        /// <summary>
        /// Null when the release has no linked reading, which happens when no odometer was given.
        /// </summary>
        public decimal? OdometerOut { get; set; }
        /// <summary>
        /// For a draft job this holds the estimate number when one exists.
        /// </summary>
        public string JobNo { get; set; } = "";
        public DateTime? JobDate { get; set; }
        /// <summary>
        /// Read as text from the job's JSON extra and passed through unparsed.
        /// </summary>
        public string? ReceivedAt { get; set; }
        public string? FuelIn { get; set; }
        public string? AdvisorName { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? VehicleModel { get; set; }
        /// <summary>
        /// Widened to int when the gate pass is built.
        /// </summary>
        public short? ModelYear { get; set; }
        public string? Colour { get; set; }
        public string? Vin { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerNameAr { get; set; }
        public string? CustomerPhone { get; set; }
        public string? CompanyName { get; set; }
        public string? CompanyNameAr { get; set; }
        /// <summary>
        /// Null when line, city, emirate and country are all empty, because of the NULLIF around
        /// concat_ws.
        /// </summary>
        public string? CompanyAddress { get; set; }
        public string? CompanyPhone { get; set; }
        public string? CompanyTrn { get; set; }
    }

    /// <summary>One row of the gate board: the pass, the vehicle and the owner, and whether the vehicle has left the site.</summary>
    sealed class GateListRow
    {
        public Guid ReleaseId { get; set; }
        public string? GatePassNo { get; set; }
        public DateTime ReleasedAt { get; set; }
        public Guid JobId { get; set; }
        public string? JobNo { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        public string? ReleasedToName { get; set; }
        public string? ReleasedToPhone { get; set; }
        public bool IsOverride { get; set; }
        /// <summary>
        /// Null means the vehicle has not yet left the site, which is what the OPEN filter selects.
        /// </summary>
        public DateTime? ExitedAt { get; set; }
        /// <summary>
        /// The trimmed full name, falling back to the username when the full name is blank.
        /// </summary>
        public string? ExitedBy { get; set; }
    }
}
