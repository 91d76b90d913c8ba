/*
 * Serves the HTTP endpoints for a job card's insurance claim: reading and saving the single claim
 * row a job can have, previewing how an excess amount splits into net, VAT and rounding, and
 * raising the two sales-invoice drafts the claim drives. Each handler here first passes
 * GarageAccess.Gate and then resolves the company and user from the RequestScope, and money
 * figures depend on GarageAccess.CanSeePrices. Writes run in one transaction that locks the job
 * card before anything else and map deadlock or serialization failures to a CONCURRENT_UPDATE
 * conflict. The claim row holds the stored excess split and two pointers, excess_invoice_id and
 * insurer_invoice_id, which the invoice handlers set to the drafts they create and ToDtoAsync
 * reads back with their statuses and outstanding amounts.
 */
using System.Data.Common;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;
using static Microsoft.AspNetCore.Http.Results;

namespace Talroria.Edge.Api.Garage;

/// <summary>The job card's insurance claim and its two invoices: the excess to the customer,
/// then the balance to the insurer.</summary>
public static partial class GarageInsuranceApi
{
    /// <summary>
    /// Upper bound, in characters after trimming, for each of the policy, claim, LPO and
    /// police-report numbers checked in PutClaimAsync.
    /// </summary>
    private const int TextMax = 60;
    /// <summary>
    /// Upper bound, in characters after trimming, for the claim's notes.
    /// </summary>
    private const int NotesMax = 500;

    /// <summary>
    /// Shared projection for LoadClaimViewAsync, which appends the WHERE clause and optional lock.
    /// The inner joins to the job, insurer, item and tax code mean a claim whose referenced row is
    /// missing returns nothing and so reads as no claim. The two invoice joins are LEFT and skip
    /// deleted docs, so a pointer at a deleted invoice keeps its id but yields a null number and
    /// status.
    /// </summary>
    private const string ClaimViewSelect = """
        SELECT c.id AS Id, c.garage_job_id AS JobId, j.doc_no AS JobNo, c.insurer_party_id AS InsurerPartyId,
               ip.code AS InsurerCode, ip.name AS InsurerName, ip.trn AS InsurerTrn,
               c.policy_no AS PolicyNo, c.claim_no AS ClaimNo, c.lpo_no AS LpoNo, c.lpo_date::text AS LpoDate,
               c.police_report_no AS PoliceReportNo, c.accident_date::text AS AccidentDate, btrim(c.currency) AS Currency,
               c.excess_amount AS ExcessAmount, c.excess_vat_mode AS ExcessVatMode,
               c.excess_item_id AS ExcessItemId, it.code AS ExcessItemCode,
               c.excess_tax_code_id AS ExcessTaxCodeId, tc.code AS ExcessTaxCode,
               c.excess_net AS ExcessNet, c.excess_vat AS ExcessVat, c.excess_rounding AS ExcessRounding,
               c.excess_gross AS ExcessGross,
               c.excess_invoice_id AS ExcessInvoiceId, ei.doc_no AS ExcessInvoiceNo, ei.status AS ExcessInvoiceStatus,
               c.insurer_invoice_id AS InsurerInvoiceId, ii.doc_no AS InsurerInvoiceNo, ii.status AS InsurerInvoiceStatus,
               c.notes AS Notes, c.row_version AS RowVersion
        FROM garage_insurance_claim c
        JOIN doc j ON j.id = c.garage_job_id
        JOIN party ip ON ip.id = c.insurer_party_id
        JOIN item it ON it.id = c.excess_item_id
        JOIN tax_code tc ON tc.id = c.excess_tax_code_id
        LEFT JOIN doc ei ON ei.id = c.excess_invoice_id AND NOT ei.is_deleted
        LEFT JOIN doc ii ON ii.id = c.insurer_invoice_id AND NOT ii.is_deleted
        """;

    /// <summary>
    /// Registers the routes on the given builder; the guid constraints mean a segment that isn't a
    /// GUID doesn't match these routes at all.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{jobId:guid}/insurance", GetClaimAsync);
        api.MapPut("/garage/jobs/{jobId:guid}/insurance", PutClaimAsync);
        api.MapDelete("/garage/jobs/{jobId:guid}/insurance", DeleteClaimAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/insurance/excess-invoice", ExcessInvoiceAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/insurance/insurer-invoice", InsurerInvoiceAsync);
        api.MapGet("/garage/insurance/excess-split", ExcessSplitAsync);
        api.MapGet("/garage/insurance/settings", GetSettingsAsync);
        api.MapPut("/garage/insurance/settings", SaveSettingsAsync);
        api.MapGet("/garage/insurers/{partyId:guid}/open-claims", OpenClaimsAsync);
    }

    /// <summary>A job number for display, without its amend suffix.</summary>
    private static string Display(string docNo) => AmendSuffix.Replace(docNo ?? "", "");

    /// <summary>
    /// Builds the 403 text, with act completing the sentence: PricesRequired("set the excess") ends
    /// in "to set the excess: the figures on it are prices."
    /// </summary>
    private static string PricesRequired(string act) => $"You need permission to see prices (garage.prices.view) to {act}: the figures on it are prices.";

    private static IResult ConcurrentUpdate() => ApiErrors.Conflict("CONCURRENT_UPDATE", "This job is being updated by someone else. Try again in a moment.");

    // --- load ---------------------------------------------------------------

    /// <summary>One claim by the job it is filed under, or <c>null</c> when there is none.</summary>
    private static Task<ClaimView?> LoadClaimViewAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid jobId, bool forUpdate, CancellationToken ct) => conn.QuerySingleOrDefaultAsync<ClaimView>(new CommandDefinition(
        $"""
        {ClaimViewSelect}
        WHERE c.company_id = @CompanyId AND c.garage_job_id = @JobId AND NOT c.is_deleted
        {(forUpdate ? "FOR UPDATE OF c" : "")}
        """,
        new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));

    /// <summary>The locked-by sentence — <c>null</c> when nothing live stops the change.</summary>
    private static string? LockedMessage(IReadOnlyList<string> docNos)
    {
        // An empty list of locking numbers leaves the DTO without a message.
        if (docNos.Count == 0)
        {
            return null;
        }

        // Each number passes through Display first; two numbers read "Locked by A, B. Cancel them
        // to change the claim.", while a single one takes "it".
        var names = string.Join(", ", docNos.Select(Display));
        return $"Locked by {names}. Cancel {(docNos.Count == 1 ? "it" : "them")} to change the claim.";
    }

    /// <summary>
    /// Only SUBMITTED and AMENDED count as live; DRAFT, any other status, and the null status of a
    /// deleted invoice do not.
    /// </summary>
    private static bool Live(string? status) => status is "SUBMITTED" or "AMENDED";

    /// <summary>
    /// Turns a loaded claim into the response DTO. The lock list comes from LockingDocNosAsync, and
    /// outstanding amounts are fetched in one call for whichever of the two invoices is live. Every
    /// money field passes through FigureOrNull or OutstandingOrNull with canSee, and the final
    /// argument is true when the user can't see prices.
    /// </summary>
    private static async Task<ServiceInsuranceClaimDto> ToDtoAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, ClaimView c, bool canSee, CancellationToken ct)
    {
        var lockNos = await GarageInsuranceClaims.LockingDocNosAsync(conn, tx, c.Id, ct);

        // One query returns both pointers' outstanding.
        var lives = new List<Guid>();
        // An invoice joins the lookup only with an id and a live status; with the excess invoice
        // SUBMITTED and the insurer invoice still DRAFT, the list has one element and only the
        // excess side is looked up.
        if (c.ExcessInvoiceId is { } e && Live(c.ExcessInvoiceStatus))
        {
            lives.Add(e);
        }

        if (c.InsurerInvoiceId is { } i && Live(c.InsurerInvoiceStatus))
        {
            lives.Add(i);
        }

        var outstanding = await JobMoneyQueries.OutstandingBySiAsync(conn, tx, companyId, lives, ct);

        // The job number goes through Display, so its amend suffix never reaches the client; the
        // lock flag is true whenever at least one locking number came back.
        return new ServiceInsuranceClaimDto(
            c.Id, c.JobId, Display(c.JobNo), c.InsurerPartyId, c.InsurerCode, c.InsurerName, c.InsurerTrn,
            c.PolicyNo, c.ClaimNo, c.LpoNo, c.LpoDate, c.PoliceReportNo, c.AccidentDate, c.Currency,
            FigureOrNull(c.ExcessAmount, canSee), c.ExcessVatMode, c.ExcessItemCode, c.ExcessTaxCode,
            FigureOrNull(c.ExcessNet, canSee), FigureOrNull(c.ExcessVat, canSee),
            FigureOrNull(c.ExcessRounding, canSee), FigureOrNull(c.ExcessGross, canSee),
            c.ExcessInvoiceId, c.ExcessInvoiceNo, c.ExcessInvoiceStatus,
            OutstandingOrNull(c.ExcessInvoiceId, c.ExcessInvoiceStatus, canSee, outstanding),
            c.InsurerInvoiceId, c.InsurerInvoiceNo, c.InsurerInvoiceStatus,
            OutstandingOrNull(c.InsurerInvoiceId, c.InsurerInvoiceStatus, canSee, outstanding),
            lockNos.Count > 0, LockedMessage(lockNos), c.Notes, c.RowVersion,
            !canSee);
    }

    // --- the claim ------------------------------------------------------------

    public static async Task<IResult> GetClaimAsync(Guid jobId, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The gate's refusal result is returned unchanged.
        if (GarageAccess.Gate(ent) is { } denied)
        {
            return denied;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // LoadJobAsync checks the job against this user and hands back a ready refusal when it
        // fails; the claim is only read after that, so a job the user can't open doesn't reveal
        // whether it has a claim.
        if ((await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct)).Refusal
            is { } jobError)
        {
            return jobError;
        }

        // A plain read: no transaction and no row lock.
        var claim = await LoadClaimViewAsync(conn, null, companyId, jobId, false, ct);
        if (claim is null)
        {
            return ApiErrors.NotFound("This job card has no insurance claim.");
        }

        // Whether figures appear is decided per user by CanSeePrices, separately from the
        // entitlement gate.
        return Ok(await ToDtoAsync(conn, null, companyId, claim, GarageAccess.CanSeePrices(user), ct));
    }

    /// <summary>Trimmed text, or null when blank.</summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Optional date text: empty is empty; anything else must be a real <c>yyyy-MM-dd</c>.</summary>
    private static bool TryDate(string? text, out string? iso)
    {
        iso = null;
        // Blank text counts as success with iso left null, so an omitted date is stored as NULL
        // rather than rejected.
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // Exact format with the invariant culture: a day-first or unpadded form fails, and so does
        // anything that isn't a real calendar day.
        if (!DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date))
        {
            return false;
        }

        // Re-formatted from the parsed value, so surrounding spaces are gone and the string later
        // cast with ::date is canonical.
        iso = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Creates or updates the job's claim. Request fields are validated before the connection
    /// opens; the currency, item and tax checks then need the database, and the write runs in a
    /// transaction that locks the job card row and then the claim row, in that order, before
    /// inserting or updating and, when no gross was sent, rewriting the stored split.
    /// </summary>
    public static async Task<IResult> PutClaimAsync(Guid jobId, UpsertServiceInsuranceClaimRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Prices are asked for only when the excess amount is sent.
        if (GarageAccess.Gate(ent) is { } denied)
        {
            return denied;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // A user without price rights can still save the claim's other fields by sending no
        // ExcessAmount.
        if (req.ExcessAmount is not null && !GarageAccess.CanSeePrices(user))
        {
            return ApiErrors.Forbidden(PricesRequired("set the excess"));
        }

        // The pattern binds the insurer id; a null id stops here before any other field is read.
        if (req.InsurerPartyId is not { } insurer)
        {
            return GarageErrors.Validation("INSURER_REQUIRED", "Pick the insurer the claim is filed with.");
        }

        // Each text field is trimmed and a blank one becomes null, so the length checks below
        // measure trimmed text.
        var policyNo = Clean(req.PolicyNo);
        var claimNo = Clean(req.ClaimNo);
        var lpoNo = Clean(req.LpoNo);
        var policeReportNo = Clean(req.PoliceReportNo);
        var notes = Clean(req.Notes);
        if (policyNo is null)
        {
            return GarageErrors.Validation("POLICY_REQUIRED", "Type the policy number — the insurer's portal never runs without it.");
        }

        // An absent optional number counts as length 0; only the policy number is required.
        if (policyNo.Length > TextMax || (claimNo?.Length ?? 0) > TextMax || (lpoNo?.Length ?? 0) > TextMax
            || (policeReportNo?.Length ?? 0) > TextMax)
        {
            return GarageErrors.Validation("INSURANCE_TEXT", $"The policy/claim/LPO/police-report numbers can have at most {TextMax} characters.");
        }

        // With no notes, notes?.Length is null and the comparison is false, so missing notes pass.
        if (notes?.Length > NotesMax)
        {
            return GarageErrors.Validation("NOTES_TOO_LONG", $"Notes can have at most {NotesMax} characters.");
        }

        // Both dates share one error; when the LPO date fails, the accident date isn't parsed, but
        // neither value is used unless both succeed.
        if (!TryDate(req.LpoDate, out var lpoDate) || !TryDate(req.AccidentDate, out var accidentDate))
        {
            return GarageErrors.Validation("INSURANCE_DATE", "Use the date picker for the dates.");
        }

        await using var conn = await db.OpenConnectionAsync(ct);

        // The currency: the company's base one when none is sent.
        string currency;
        int decimals;
        // Falls back to the company's base currency, trimmed, and to AED when that lookup yields
        // null.
        if (string.IsNullOrWhiteSpace(req.Currency))
        {
            var baseCurrency = await conn.ExecuteScalarAsync<string>(
                "SELECT btrim(base_currency) FROM company WHERE id = @CompanyId",
                new { CompanyId = companyId });
            currency = baseCurrency?.Trim() ?? "AED";
        }
        else
        {
            // A sent code is upper-cased and must exist, not deleted, in the currency table.
            currency = req.Currency.Trim().ToUpperInvariant();
            if (!await conn.ExecuteScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM currency WHERE code = @Code AND NOT is_deleted)",
                    new { Code = currency }))
            {
                return GarageErrors.Validation("INSURANCE_CURRENCY", $"Currency {currency} is not in the currency list.");
            }
        }

        // The excess split is computed here; fragments sent by the screen must agree with it
        // to the cent.
        var setting = await GarageInsuranceClaims.LoadSettingAsync(conn, null, companyId, ct);

        // A picked item must belong to this company and be live; the query asks NOT EXISTS, so
        // true means reject.
        if (req.ExcessItemId is { } pickedItem
            && await conn.ExecuteScalarAsync<bool>(
                "SELECT NOT EXISTS (SELECT 1 FROM item WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
                new { Id = pickedItem, CompanyId = companyId }))
        {
            return GarageErrors.Validation("ITEM_INVALID", "The excess item is not in Inventory ▸ Items.");
        }

        // Item precedence: the request's pick, then the company's configured excess item, then the
        // first live item coded GAR-EXCESS; the result can still be null here.
        var excessItemId = req.ExcessItemId ?? setting.ExcessItemId
            ?? await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM item WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted LIMIT 1",
                new { CompanyId = companyId, Code = "GAR-EXCESS" }, cancellationToken: ct));

        // The excess item's tax code and rate.
        var tax = await conn.QuerySingleOrDefaultAsync<(string? Code, decimal Rate)?>(new CommandDefinition(
            """
            SELECT t.code, t.rate
            FROM item i JOIN tax_code t ON t.id = i.vat_code_id AND NOT t.is_deleted
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted
              AND (i.id = @ItemId OR (@ItemId IS NULL AND i.code = @Code))
            ORDER BY (i.id = @ItemId) DESC LIMIT 1
            """,
            new { CompanyId = companyId, ItemId = (Guid?)excessItemId, Code = "GAR-EXCESS" }, cancellationToken: ct));
        // Null when no candidate item has a live tax code. The query matches the resolved item id,
        // or, only when that id is null, the GAR-EXCESS code; the ORDER BY puts an exact id match
        // first.
        if (tax is null)
        {
            return GarageErrors.Validation("EXCESS_ITEM_MISSING", "Restore the GAR-EXCESS item in Inventory ▸ Items, or pick an excess item in Settings ▸ Garage ▸ Insurance.");
        }

        // Decimal places for the chosen currency, used by every split below.
        decimals = await DecimalsAsync(conn, null, currency, ct);
        ExcessSplit expected;
        try
        {
            // The expected split is computed even when no amount is sent, treating it as 0, so the
            // fragment check below always has figures to compare; an ArgumentOutOfRangeException
            // from Split is reported as too many decimals for the currency.
            expected = InsuranceExcessMath.Split(req.ExcessAmount ?? 0, req.ExcessVatMode ?? setting.DefaultExcessVatMode,
                tax.Value.Rate, decimals);
        }
        catch (ArgumentOutOfRangeException)
        {
            return GarageErrors.Validation("EXCESS_AMOUNT_INVALID", $"The excess can have at most {decimals} decimals in {currency}.");
        }

        // The pattern is false for a null amount, so only a sent negative amount is refused.
        if (req.ExcessAmount is < 0)
        {
            return GarageErrors.Validation("EXCESS_AMOUNT_INVALID", "Type the excess as a number, 0 or more.");
        }

        // The tolerance is a fixed 0.01 whatever the currency's decimals. The check runs only when
        // a net was sent; VAT and rounding are each compared only if sent, and gross is not
        // compared. With an expected net of 95.24, a sent 95.25 passes because the difference is
        // not more than a cent, while 95.26 conflicts.
        const decimal cent = 0.01m;
        if (req.ExcessNet is not null
            && (Math.Abs(req.ExcessNet.Value - expected.Net) > cent
                || (req.ExcessVat is not null && Math.Abs(req.ExcessVat.Value - expected.Vat) > cent)
                || (req.ExcessRounding is not null && Math.Abs(req.ExcessRounding.Value - expected.Rounding) > cent)))
        {
            return Conflict("EXCESS_ROUNDING_DISPUTE", "The excess fragments don't total the excess — refresh the claim.");
        }

        // Everything from the job lock to the claim write happens in this one transaction.
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // The job, locked: in this company, not deleted, within the user's branch scope.
            var (allBranches, allowedBranchIds) = await GarageAccess.BranchScopeAsync(scope, ct);
            // Locks the job row FOR UPDATE, so saves for the same job queue here; a job with no
            // branch passes the branch filter for every user.
            var job = await conn.QuerySingleOrDefaultAsync<(long? Version, Guid? PartyId)>(new CommandDefinition(
                """
                SELECT row_version, party_id FROM doc
                WHERE id = @JobId AND company_id = @CompanyId AND doc_type = 'JC' AND NOT is_deleted
                  AND (@AllBranches OR branch_id IS NULL OR branch_id = ANY(@AllowedBranchIds))
                FOR UPDATE
                """,
                new { JobId = jobId, CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds }, tx, cancellationToken: ct));
            // QuerySingleOrDefault into a value tuple gives default values when no row matches, so
            // a null version means the job is missing, deleted, not a JC, or outside the user's
            // branches.
            if (job.Version is null)
            {
                return Conflict("JOB_GONE", "This job card is gone — go back to the jobs.");
            }

            // Reads the claim row even when soft-deleted, locked, so its version can't move
            // between this check and the write below.
            var existing = await conn.QuerySingleOrDefaultAsync<(Guid Id, long Version, bool IsDeleted)?>(new CommandDefinition(
                "SELECT id AS Id, row_version AS Version, is_deleted AS IsDeleted FROM garage_insurance_claim WHERE company_id = @CompanyId AND garage_job_id = @JobId FOR UPDATE",
                new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
            // A row version was sent but no row exists at all: the client was editing a claim that
            // is no longer there.
            if (existing is null && req.RowVersion is not null)
            {
                return Conflict("CONCURRENT_UPDATE", "This claim was removed while you were editing it — reopen it.");
            }

            // The version check applies only to a live row; a soft-deleted row is revived whatever
            // version is sent, and omitting RowVersion skips the check.
            if (existing is { IsDeleted: false } live && req.RowVersion is { } sent && sent != live.Version)
            {
                return Conflict("CONCURRENT_UPDATE", "The claim changed while you were editing it — reopen it.");
            }

            // One row per job: a live one is updated (its version moves on), a deleted one is revived.
            var claimExists = existing is { IsDeleted: false };
            // Insert when no row exists, else update and revive; the tax code is taken from the
            // item's VAT code inside the statement. Net falls back to the computed value, while
            // VAT, rounding and gross are bound as sent and may be null; the recompute below
            // replaces all four when no gross was sent but an amount was.
            await conn.ExecuteAsync(new CommandDefinition(existing is null
                ? """
                  INSERT INTO garage_insurance_claim
                    (company_id, garage_job_id, insurer_party_id, policy_no, claim_no, lpo_no, lpo_date, police_report_no,
                     accident_date, currency, excess_item_id, excess_tax_code_id, excess_amount, excess_vat_mode, excess_net,
                     excess_vat, excess_rounding, excess_gross, notes, updated_by)
                  VALUES (@CompanyId, @JobId, @Insurer, @PolicyNo, @ClaimNo, @LpoNo, @LpoDate::date, @PoliceNo,
                          @AccidentDate::date, @Currency, @ItemId, (SELECT vat_code_id FROM item WHERE id = @ItemId), @Amount, @Mode, @Net,
                          @Vat, @Rounding, @Gross, @Notes, @UserId)
                  """
                : """
                  UPDATE garage_insurance_claim
                  SET insurer_party_id = @Insurer, policy_no = @PolicyNo, claim_no = @ClaimNo, lpo_no = @LpoNo,
                      lpo_date = @LpoDate::date, police_report_no = @PoliceNo, accident_date = @AccidentDate::date,
                      currency = @Currency, excess_item_id = @ItemId, excess_tax_code_id = (SELECT vat_code_id FROM item WHERE id = @ItemId),
                      excess_amount = @Amount, excess_vat_mode = @Mode, excess_net = @Net, excess_vat = @Vat,
                      excess_rounding = @Rounding, excess_gross = @Gross, notes = @Notes, updated_by = @UserId,
                      is_deleted = false, row_version = row_version + 1
                  WHERE id = @Id
                  """,
                new
                {
                    Id = existing?.Id, CompanyId = companyId, JobId = jobId, Insurer = insurer, PolicyNo = policyNo, ClaimNo = claimNo,
                    LpoNo = lpoNo, LpoDate = lpoDate, PoliceNo = policeReportNo, AccidentDate = accidentDate, Currency = currency,
                    ItemId = excessItemId, Amount = req.ExcessAmount, Mode = req.ExcessVatMode ?? setting.DefaultExcessVatMode,
                    Net = req.ExcessNet ?? expected.Net, Vat = req.ExcessVat, Rounding = req.ExcessRounding, Gross = req.ExcessGross,
                    Notes = notes, UserId = await scope.UserIdAsync(ct),
                }, tx, cancellationToken: ct));

            // Without a gross from the screen, the stored split is recomputed.
            if (req.ExcessGross is null && req.ExcessAmount is not null)
            {
                // Runs after either the insert or the update, keyed by company and job, and
                // rewrites all four fragments from the server's own split.
                try
                {
                    // Same inputs as the expected split computed before the transaction, so the
                    // exception, if raised, maps to the same message.
                    var recomputed = InsuranceExcessMath.Split(req.ExcessAmount.Value, req.ExcessVatMode ?? setting.DefaultExcessVatMode,
                        tax.Value.Rate, decimals);
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE garage_insurance_claim SET excess_net = @Net, excess_vat = @Vat, excess_rounding = @Rounding,
                               excess_gross = @Gross
                        WHERE company_id = @CompanyId AND garage_job_id = @JobId
                        """,
                        new { CompanyId = companyId, JobId = jobId, recomputed.Net, recomputed.Vat, recomputed.Rounding, recomputed.Gross }, tx, cancellationToken: ct));
                }
                catch (ArgumentOutOfRangeException)
                {
                    return GarageErrors.Validation("EXCESS_AMOUNT_INVALID", $"The excess can have at most {decimals} decimals in {currency}.");
                }
            }

            // Commit before responding: RespondAsync reads on the connection outside any
            // transaction.
            await tx.CommitAsync(ct);
            // A revived soft-deleted row reports 201, the same as a fresh insert; only a row that
            // was already live gives 200.
            return await RespondAsync(conn, companyId, jobId, user, claimExists ? 200 : 201, ct);
        }
        catch (PostgresException e) when (e.SqlState is PostgresErrorCodes.DeadlockDetected or PostgresErrorCodes.SerializationFailure)
        {
            // A deadlock or serialization failure reads to the user as someone else changing the
            // claim.
            return Conflict("CONCURRENT_UPDATE", "The claim changed while you were editing it — reopen it.");
        }
    }

    /// <summary>The saved claim as it now reads: 201 for a new claim, else 200.</summary>
    private static async Task<IResult> RespondAsync(NpgsqlConnection conn, Guid companyId, Guid jobId,
        TalroriaUser user, int status, CancellationToken ct)
    {
        // The caller has just committed the row, so this load is expected to find it.
        var claim = (await LoadClaimViewAsync(conn, null, companyId, jobId, false, ct))!;
        var dto = await ToDtoAsync(conn, null, companyId, claim, GarageAccess.CanSeePrices(user), ct);
        // Created carries the claim's own route as its location.
        return status == 201
            ? Created($"/api/v1/garage/jobs/{jobId}/insurance", dto)
            : Ok(dto);
    }

    /// <summary>A currency's decimal places, 2 when the currency doesn't say.</summary>
    private static async Task<int> DecimalsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, string currency, CancellationToken ct)
    {
        // A missing or deleted currency yields null and so 2 decimals; the value then passes
        // through MoneyMath.NormalizeDecimals before use.
        var stored = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals::int FROM currency WHERE code = @Code AND NOT is_deleted",
            new { Code = currency }, tx, cancellationToken: ct));
        return MoneyMath.NormalizeDecimals(stored ?? 2);
    }

    // --- calculators ---------------------------------------------------------

    public static async Task<IResult> ExcessSplitAsync(string? amount, string? mode, string? currency,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied)
        {
            return denied;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // Unlike PutClaimAsync, this calculator always needs price rights, since its whole answer
        // is figures.
        if (!GarageAccess.CanSeePrices(user))
        {
            return ApiErrors.Forbidden(PricesRequired("see what the excess comes to"));
        }

        // Number style with the invariant culture, so grouping commas and a point for decimals are
        // accepted; blank, unparseable or negative input is refused.
        if (!decimal.TryParse(amount?.Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 0)
        {
            return GarageErrors.Validation("EXCESS_AMOUNT_INVALID", "Type the excess as a number, 0 or more.");
        }

        // A blank mode becomes null and so means the company's default mode; a sent one is
        // upper-cased and must be one Split accepts.
        var wanted = Clean(mode)?.ToUpperInvariant();
        if (wanted is not null && !InsuranceExcessMath.IsMode(wanted))
        {
            return GarageErrors.Validation("EXCESS_VAT_MODE_INVALID", "Excess VAT must be Excess + VAT (EXCLUSIVE) or Excess incl. VAT (INCLUSIVE).");
        }

        await using var conn = await db.OpenConnectionAsync(ct);
        // Same fallback chain as PutClaimAsync: the sent code, then the company's base currency,
        // then AED; here every result, including the fallbacks, must exist in the currency table.
        var code = Clean(currency)?.ToUpperInvariant()
            ?? (await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                    "SELECT btrim(base_currency) FROM company WHERE id = @CompanyId",
                    new { CompanyId = companyId }, cancellationToken: ct)))?.Trim()
            ?? "AED";

        if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM currency WHERE code = @Code AND NOT is_deleted)",
                new { Code = code }, cancellationToken: ct)))
        {
            return GarageErrors.Validation("INSURANCE_CURRENCY", $"Currency {code} is not in the currency list.");
        }

        var setting = await GarageInsuranceClaims.LoadSettingAsync(conn, null, companyId, ct);
        // Only the configured excess item or the GAR-EXCESS item supplies the rate; the calculator
        // takes no item from the caller.
        var tax = await conn.QuerySingleOrDefaultAsync<(string? Code, decimal Rate)?>(new CommandDefinition(
            """
            SELECT t.code, t.rate
            FROM item i JOIN tax_code t ON t.id = i.vat_code_id AND NOT t.is_deleted
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted
              AND (i.id = @ItemId OR (@ItemId IS NULL AND i.code = @Code))
            ORDER BY (i.id = @ItemId) DESC LIMIT 1
            """,
            new { CompanyId = companyId, ItemId = setting.ExcessItemId, Code = "GAR-EXCESS" }, cancellationToken: ct));
        if (tax is null)
        {
            return GarageErrors.Validation("EXCESS_ITEM_MISSING", "Restore the GAR-EXCESS item in Inventory ▸ Items, or pick an excess item in Settings ▸ Garage ▸ Insurance.");
        }

        // Decimals come from the resolved currency code, so the same amount can be valid in one
        // currency and refused in another.
        var decimals = await DecimalsAsync(conn, null, code, ct);
        var vatMode = wanted ?? setting.DefaultExcessVatMode;
        try
        {
            // The response echoes amount, mode, tax code and rate alongside the split, so the
            // screen shows what the figures were computed from.
            var split = InsuranceExcessMath.Split(value, vatMode, tax.Value.Rate, decimals);
            return Ok(new ExcessSplitDto(value, vatMode, tax.Value.Code, tax.Value.Rate,
                split.Net, split.Vat, split.Rounding, split.Gross));
        }
        catch (ArgumentOutOfRangeException)
        {
            return GarageErrors.Validation("EXCESS_AMOUNT_INVALID", $"The excess can have at most {decimals} decimals in {code}.");
        }
    }

    // --- the two invoices ----------------------------------------------------

    /// <summary>The job card's facts an invoice is built from.</summary>
    private sealed class JobFacts
    {
        public string DocNo { get; set; } = null!;
        public Guid? BranchId { get; set; }
        public Guid? WarehouseId { get; set; }
        public Guid? SalesmanId { get; set; }
        public Guid? VehicleId { get; set; }
        public Guid PartyId { get; set; }
        public string? Plate { get; set; }
    }

    /// <summary>
    /// Only a live JC doc of this company loads; the vehicle join is LEFT, so a job without a
    /// vehicle still loads with Plate null.
    /// </summary>
    private static Task<JobFacts?> LoadJobFactsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid jobId, CancellationToken ct) => conn.QuerySingleOrDefaultAsync<JobFacts>(
        new CommandDefinition("""
            SELECT d.doc_no AS DocNo, d.branch_id AS BranchId, d.warehouse_id AS WarehouseId, d.salesman_id AS SalesmanId,
                   d.garage_vehicle_id AS VehicleId, d.party_id AS PartyId, v.plate_display AS Plate
            FROM doc d LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id
            WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted
            """,
            new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));

    /// <summary>
    /// Blank parts drop out, so Join("Against job card X", null) is just "Against job card X".
    /// </summary>
    private static string Join(params string?[] parts) => string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// Raises the customer's excess invoice as a one-line sales-invoice draft. In one transaction
    /// it locks the job, checks the user may open it, loads the job facts and the claim, refuses
    /// when a live excess invoice exists, re-checks the stored split against the tax code's current
    /// rate, inserts header and line, copies the driver, repoints the claim and soft-deletes a
    /// draft it replaces.
    /// </summary>
    public static async Task<IResult> ExcessInvoiceAsync(Guid jobId, GarageExcessInvoiceRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied)
        {
            return denied;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        if (!GarageAccess.CanSeePrices(user))
        {
            return ApiErrors.Forbidden(PricesRequired("raise an insurance invoice"));
        }

        await using var conn = await db.OpenConnectionAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // The job lock is taken inside the transaction before any read.
            await GarageJobLock.LockAsync(conn, tx, jobId, ct);
            if ((await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, jobId, user, false, ct)).Refusal
                is { } jobError)
            {
                return jobError;
            }

            var job = await LoadJobFactsAsync(conn, tx, companyId, jobId, ct);
            if (job is null)
            {
                return ApiErrors.NotFound("This job card is gone.");
            }

            // The claim is read without FOR UPDATE here; the invoice its pointer names is locked
            // in ExistingDraftAsync.
            var claim = await LoadClaimViewAsync(conn, tx, companyId, jobId, false, ct);
            if (claim is null)
            {
                return GarageErrors.Validation("NO_CLAIM", "This job has no insurance claim to invoice.");
            }

            // A second draft would strand the first as one the user can't see (the pointer moves).
            var existing = await ExistingDraftAsync(conn, tx, companyId, claim, ct);

            // A DRAFT doesn't block and is replaced further down; only a live invoice refuses.
            if (existing is { Status: "SUBMITTED" or "AMENDED" })
            {
                return Conflict("EXCESS_DUPLICATE", $"Excess for claim {ClaimLabel(claim)} is already invoiced on {Display(existing.DocNo)}.");
            }

            // Only a null Remarks takes the default, which reads "Against job card X · Plate: Y",
            // the plate part dropping out when the job has no vehicle.
            var remarks = req.Remarks ?? Join($"Against job card {Display(job.DocNo)}", job.Plate is not null ? $"Plate: {job.Plate}" : null);
            // The job center code is required and is stored in the invoice's extra JSON as
            // jobCenterCode.
            var centre = await ServiceOrders.JobCenterCodeAsync(conn, tx, companyId, jobId, ct);
            if (centre is null)
            {
                return ApiErrors.Conflict("GARAGE_JOB_CENTER_MISSING", $"Job card {Display(job.DocNo)} has no Job Center. Ask your manager to amend the job card, then try again.");
            }

            // The invoice's figures must agree with the claim's: the split again at the tax code's rate today.
            var rate = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT rate FROM tax_code WHERE id = @Id", new { Id = claim.ExcessTaxCodeId }, tx, cancellationToken: ct));
            // The split again, at the tax code's current rate and the claim currency's decimals,
            // used both for the check below and for the line total.
            var split = InsuranceExcessMath.Split(claim.ExcessAmount, claim.ExcessVatMode, rate, await DecimalsAsync(conn, tx, claim.Currency, ct));
            // Only rounding and gross are compared, within MoneyMath.Tol; a rate change since the
            // claim was saved makes the gross differ and stops the invoice until the claim is
            // saved again.
            if (Math.Abs(split.Rounding - claim.ExcessRounding) > MoneyMath.Tol || Math.Abs(split.Gross - claim.ExcessGross) > MoneyMath.Tol)
            {
                return GarageErrors.Validation("EXCESS_GROSS_MISMATCH", "The excess changed — refresh the claim before invoicing the excess again.");
            }

            // One line — the excess item × 1 at the claim's net and VAT code — billed to the job's own customer.
            var userId = await scope.UserIdAsync(ct);
            // The doc date is the requested one or the company's local today, and the due date
            // adds the party's credit days, 0 when the party has none. Totals come straight from
            // the stored claim, with taxable equal to net, no discount and an fx rate of 1. doc_no
            // starts as a unique DRAFT- placeholder and is read back from the row after the
            // inserts.
            var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id, currency, fx_rate,
                   salesman_id, payment_terms_days, due_date, subtotal, doc_discount, taxable, vat_total, rounding, grand_total,
                   notes, manual_ref, garage_job_id, garage_vehicle_id, extra, updated_by)
                SELECT @CompanyId, @BranchId, 'SI', @DocNo, d.day, 'DRAFT', @PartyId, @WarehouseId, @Currency, 1,
                       @SalesmanId, p.days, d.day + p.days, @Net, 0, @Net, @Vat, @Rounding, @Gross,
                       @Notes, (SELECT j.manual_ref FROM doc j WHERE j.id = @JobId), @JobId, @VehicleId, @Extra::jsonb, @UserId
                FROM (SELECT COALESCE(@DocDate::date, talroria_local_today(@CompanyId)) AS day) d
                CROSS JOIN (SELECT COALESCE((SELECT credit_days::int FROM party WHERE id = @PartyId), 0) AS days) p
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId, job.BranchId, DocNo = $"DRAFT-{Guid.NewGuid():N}", job.PartyId, job.WarehouseId,
                    claim.Currency, job.SalesmanId, Net = claim.ExcessNet, Vat = claim.ExcessVat, Rounding = claim.ExcessRounding,
                    Gross = claim.ExcessGross, Notes = remarks, JobId = jobId, job.VehicleId, req.DocDate,
                    Extra = new System.Text.Json.Nodes.JsonObject { ["jobCenterCode"] = centre }.ToJsonString(), UserId = userId,
                }, tx, cancellationToken: ct));
            // Quantity 1 in the item's base unit, priced at the claim's net with the claim's tax
            // code and VAT, while line_total comes from the fresh split; the description adds the
            // claim number when there is one.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO doc_line
                  (doc_id, line_no, item_id, description, qty, uom_id, factor, rate, disc_pct, disc_amt, tax_code_id, vat_amt,
                   line_total, warehouse_id, ref_line_id, extra, updated_by)
                VALUES (@DocId, 1, @ItemId, @Description, 1, (SELECT base_uom FROM item WHERE id = @ItemId), 1, @Net, 0, 0,
                        @TaxCodeId, @Vat, @LineTotal, @WarehouseId, NULL, '{}'::jsonb, @UserId)
                """,
                new
                {
                    DocId = docId, ItemId = claim.ExcessItemId, Description = string.IsNullOrWhiteSpace(claim.ClaimNo) ? "Insurance excess" : $"Insurance excess — Claim {claim.ClaimNo}",
                    Net = claim.ExcessNet, TaxCodeId = claim.ExcessTaxCodeId, Vat = claim.ExcessVat, split.LineTotal, job.WarehouseId, UserId = userId,
                }, tx, cancellationToken: ct));
            // Copies the job's driver onto the new doc, before the claim is repointed.
            await GarageDriver.CopyJobDriverToDocAsync(conn, tx, companyId, docId, ct);

            // The claim points at the new draft; the replaced predecessor is deleted in the same transaction.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE garage_insurance_claim SET excess_invoice_id = @DocId, updated_by = @UserId WHERE id = @ClaimId",
                new { DocId = docId, UserId = userId, ClaimId = claim.Id }, tx, cancellationToken: ct));
            // The predecessor is soft-deleted only while still DRAFT; a live one already ended the
            // request above.
            if (existing is not null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE doc SET is_deleted = true, updated_by = @UserId WHERE id = @Id AND status = 'DRAFT'",
                    new { Id = existing.Id, UserId = userId }, tx, cancellationToken: ct));
            }

            // The number is read from the row, so the response carries whatever doc_no the row
            // holds after the inserts.
            var docNo = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT doc_no FROM doc WHERE id = @DocId", new { DocId = docId }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            // The last flag tells the client an earlier draft was replaced.
            return Created($"/api/v1/docs/{docId}", new GarageDraftResult(docId, docNo!, existing is not null));
        }
        catch (PostgresException e) when (e.SqlState is PostgresErrorCodes.DeadlockDetected or PostgresErrorCodes.SerializationFailure)
        {
            // A deadlock or serialization failure rolls everything back, including the draft and
            // the pointer change.
            return Conflict("CONCURRENT_UPDATE", "This document was changed by someone else — reopen it.");
        }
    }

    /// <summary>The live invoice the claim's excess pointer names, locked; <c>null</c> when there is none.</summary>
    private static Task<PointerDoc?> ExistingDraftAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, ClaimView claim, CancellationToken ct)
    {
        // No pointer means nothing to lock; a pointer at a deleted doc, or one in any status
        // outside the three listed, also yields null, so the caller treats it as having no
        // predecessor.
        if (claim.ExcessInvoiceId is { } id)
        {
            return conn.QuerySingleOrDefaultAsync<PointerDoc>(new CommandDefinition(
                """
                SELECT id AS Id, doc_no AS DocNo, status AS Status, party_id AS PartyId FROM doc
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND status IN ('DRAFT', 'SUBMITTED', 'AMENDED')
                FOR UPDATE
                """,
                new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        }

        return Task.FromResult<PointerDoc?>(null);
    }

    /// <summary>The claim as a source label: its claim number, else the job's number.</summary>
    private static string ClaimLabel(ClaimView claim) =>
        !string.IsNullOrWhiteSpace(claim.ClaimNo) ? claim.ClaimNo : Display(claim.JobNo);

    /// <summary>
    /// Raises or refreshes the insurer's invoice for the job. A claim isn't required: with none,
    /// null is passed as the party and no pointer is written. The job's open lines come from
    /// GarageJobConvert.BuildDraftAsync, which refreshes the pointed-at draft when there is one;
    /// the excess is then applied as a header deduction and totals are recomputed with the posting
    /// engine's preview.
    /// </summary>
    public static async Task<IResult> InsurerInvoiceAsync(Guid jobId, GarageInsurerInvoiceRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied)
        {
            return denied;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        if (!GarageAccess.CanSeePrices(user))
        {
            return ApiErrors.Forbidden(PricesRequired("raise an insurance invoice"));
        }

        await using var conn = await db.OpenConnectionAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            await GarageJobLock.LockAsync(conn, tx, jobId, ct);
            if ((await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, jobId, user, false, ct)).Refusal
                is { } jobError)
            {
                return jobError;
            }

            var job = await LoadJobFactsAsync(conn, tx, companyId, jobId, ct);
            if (job is null)
            {
                return ApiErrors.NotFound("This job card is gone.");
            }

            // Unlike the excess handler, the claim row is locked here, before its pointer is
            // rewritten below.
            var claim = await LoadClaimViewAsync(conn, tx, companyId, jobId, true, ct);

            // The claim's insurer invoice: its draft is refreshed; once it is live, the next draft takes the
            // job's still-open lines. The user finishes the draft from there.
            var existingId = claim?.InsurerInvoiceId;
            // Only a DRAFT, SUBMITTED or AMENDED doc counts. A live one isn't refused as in the
            // excess path: BuildDraftAsync then gets no doc to refresh and makes a new draft from
            // the lines still open.
            var existing = existingId is null ? null : await conn.QuerySingleOrDefaultAsync<PointerDoc>(new CommandDefinition(
                "SELECT id AS Id, doc_no AS DocNo, status AS Status, party_id AS PartyId FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND status IN ('DRAFT', 'SUBMITTED', 'AMENDED') FOR UPDATE",
                new { Id = existingId, CompanyId = companyId }, tx, cancellationToken: ct));
            var userId = await scope.UserIdAsync(ct);

            // The job's lines still open for the claim's insurer: its own draft refreshed, else a new one
            // (the customer's advances stay on the customer's invoices).
            var (outcome, error) = await GarageJobConvert.BuildDraftAsync(conn, tx, companyId, userId, jobId, "SI",
                claim?.InsurerPartyId, false, existing is { Status: "DRAFT" } ? existing.Id : null, ct);
            // Errors from BuildDraftAsync are returned as they come, before anything else is
            // written.
            if (error is not null)
            {
                return error;
            }

            // outcome is set whenever error is null.
            var docId = outcome!.DocId;

            // The insurer's share: the job's lines less the claim's excess, as the header deduction, then totals as posting has them.
            await GarageInsuranceClaims.NormalizeInsurerDeductionAsync(conn, tx, companyId, docId, ct);
            // The preview must come after NormalizeInsurerDeductionAsync, so the totals include
            // the excess deduction the way posting will.
            var calc = await Talroria.Edge.Domain.PostingEngine.PreviewAsync(conn, tx, docId, ct);
            // With a positive excess gross the note names the remainder and the excess, always
            // with two decimals in invariant form whatever the currency's places, as in "REMAINDER
            // OF X AFTER 500.00 EXCESS"; with no claim or a zero excess it uses the
            // accident-damage wording, where a missing plate leaves the end of the sentence empty.
            var remark = claim is { ExcessGross: > 0 }
                ? $"REMAINDER OF {Display(job.DocNo)} AFTER {claim.ExcessGross.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} EXCESS"
                : $"ALL COST AND SPARE PARTS FOR CAR ACCIDENT DAMAGE ON {job.Plate}";
            // Applies only while the doc is still DRAFT; the doc date and LPO number keep their
            // current values when none is given.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc SET subtotal = @Subtotal, taxable = @Taxable, vat_total = @VatTotal, rounding = @Rounding,
                       grand_total = @GrandTotal, notes = @Notes, doc_date = COALESCE(@DocDate::date, doc_date),
                       lpo_no = COALESCE(@LpoNo, lpo_no), updated_by = @UserId
                WHERE id = @DocId AND status = 'DRAFT'
                """,
                new
                {
                    DocId = docId, calc.Subtotal, calc.Taxable, calc.VatTotal, calc.Rounding, calc.GrandTotal, Notes = remark,
                    req.DocDate, LpoNo = claim?.LpoNo, UserId = userId,
                }, tx, cancellationToken: ct));
            // With no claim there is no pointer to write, so the draft stands on its own.
            if (claim is not null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE garage_insurance_claim SET insurer_invoice_id = @DocId, updated_by = @UserId WHERE id = @ClaimId",
                    new { DocId = docId, UserId = userId, ClaimId = claim.Id }, tx, cancellationToken: ct));
            }

            // Read back from the row so the response carries its current number.
            var docNo = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT doc_no FROM doc WHERE id = @DocId", new { DocId = docId }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            var result = new GarageDraftResult(docId, docNo!, outcome.Refreshed, outcome.Skipped);
            // 200 when an existing draft was refreshed, 201 with the doc's location for a new one;
            // Skipped from the outcome is passed through to the client.
            return outcome.Refreshed ? Ok(result) : Created($"/api/v1/docs/{docId}", result);
        }
        catch (PostgresException e) when (e.SqlState is PostgresErrorCodes.DeadlockDetected or PostgresErrorCodes.SerializationFailure)
        {
            // A deadlock or serialization failure rolls back the draft, its totals and the claim
            // pointer together.
            return Conflict("CONCURRENT_UPDATE", "This document was changed by someone else — reopen it.");
        }
    }
}
