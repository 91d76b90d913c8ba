using System.Data.Common;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Audit;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Documents;
using Talroria.Edge.Numbering;
using Talroria.Edge.Security;
using static Microsoft.AspNetCore.Http.Results;

namespace Talroria.Edge.Api.Garage;

/// <summary>The job card's insurance claim and its two invoices: the excess to the customer,
/// then the balance to the insurer.</summary>
public static partial class GarageInsuranceApi
{
    private const int TextMax = 60;
    private const int NotesMax = 500;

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
        if (docNos.Count == 0)
        {
            return null;
        }

        var names = string.Join(", ", docNos.Select(Display));
        return $"Locked by {names}. Cancel {(docNos.Count == 1 ? "it" : "them")} to change the claim.";
    }

    private static bool Live(string? status) => status is "SUBMITTED" or "AMENDED";

    private static async Task<ServiceInsuranceClaimDto> ToDtoAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, ClaimView c, bool canSee, CancellationToken ct)
    {
        var lockNos = await GarageInsuranceClaims.LockingDocNosAsync(conn, tx, c.Id, ct);

        // One query returns both pointers' outstanding.
        var lives = new List<Guid>();
        if (c.ExcessInvoiceId is { } e && Live(c.ExcessInvoiceStatus))
        {
            lives.Add(e);
        }

        if (c.InsurerInvoiceId is { } i && Live(c.InsurerInvoiceStatus))
        {
            lives.Add(i);
        }

        var outstanding = await JobMoneyQueries.OutstandingBySiAsync(conn, tx, companyId, lives, ct);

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
        if (GarageAccess.Gate(ent) is { } denied)
        {
            return denied;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        if ((await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct)).Refusal
            is { } jobError)
        {
            return jobError;
        }

        var claim = await LoadClaimViewAsync(conn, null, companyId, jobId, false, ct);
        if (claim is null)
        {
            return ApiErrors.NotFound("This job card has no insurance claim.");
        }

        return Ok(await ToDtoAsync(conn, null, companyId, claim, GarageAccess.CanSeePrices(user), ct));
    }

    /// <summary>Trimmed text, or null when blank.</summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Optional date text: empty is empty; anything else must be a real <c>yyyy-MM-dd</c>.</summary>
    private static bool TryDate(string? text, out string? iso)
    {
        iso = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        if (!DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date))
        {
            return false;
        }

        iso = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    public static async Task<IResult> PutClaimAsync(Guid jobId, UpsertServiceInsuranceClaimRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Prices are asked for only when the excess amount is sent.
        if (req.ExcessAmount is not null && GarageAccess.Gate(ent, GarageRightCatalog.PricesView) is { } denied)
        {
            return denied;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);

        if (req.InsurerPartyId is not { } insurer)
        {
            return GarageErrors.Validation("INSURER_REQUIRED", "Pick the insurer the claim is filed with.");
        }

        var policyNo = Clean(req.PolicyNo);
        var claimNo = Clean(req.ClaimNo);
        var lpoNo = Clean(req.LpoNo);
        var policeReportNo = Clean(req.PoliceReportNo);
        var notes = Clean(req.Notes);
        if (policyNo is null)
        {
            return GarageErrors.Validation("POLICY_REQUIRED", "Type the policy number — the insurer's portal never runs without it.");
        }

        if (policyNo.Length > TextMax || (claimNo?.Length ?? 0) > TextMax || (lpoNo?.Length ?? 0) > TextMax
            || (policeReportNo?.Length ?? 0) > TextMax)
        {
            return GarageErrors.Validation("INSURANCE_TEXT", $"The policy/claim/LPO/police-report numbers can have at most {TextMax} characters.");
        }

        if (notes?.Length > NotesMax)
        {
            return GarageErrors.Validation("NOTES_TOO_LONG", $"Notes can have at most {NotesMax} characters.");
        }

        if (!TryDate(req.LpoDate, out var lpoDate) || !TryDate(req.AccidentDate, out var accidentDate))
        {
            return GarageErrors.Validation("INSURANCE_DATE", "Use the date picker for the dates.");
        }

        await using var conn = await db.OpenConnectionAsync(ct);

        // The currency: the company's base one when none is sent.
        string currency;
        int decimals;
        if (string.IsNullOrWhiteSpace(req.Currency))
        {
            var baseCurrency = await conn.ExecuteScalarAsync<string>(
                "SELECT btrim(base_currency) FROM company WHERE id = @CompanyId",
                new { CompanyId = companyId });
            currency = baseCurrency?.Trim() ?? "AED";
        }
        else
        {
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

        if (req.ExcessItemId is { } pickedItem
            && await conn.ExecuteScalarAsync<bool>(
                "SELECT NOT EXISTS (SELECT 1 FROM item WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
                new { Id = pickedItem, CompanyId = companyId }))
        {
            return GarageErrors.Validation("ITEM_INVALID", "The excess item is not in Inventory ▸ Items.");
        }

        var excessItemId = req.ExcessItemId ?? setting.ExcessItemId;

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
        if (tax is null)
        {
            return GarageErrors.Validation("EXCESS_ITEM_MISSING", "Restore the GAR-EXCESS item in Inventory ▸ Items, or pick an excess item in Settings ▸ Garage ▸ Insurance.");
        }

        decimals = await DecimalsAsync(conn, null, currency, ct);
        ExcessSplit expected;
        try
        {
            expected = InsuranceExcessMath.Split(req.ExcessAmount ?? 0, req.ExcessVatMode ?? setting.DefaultExcessVatMode,
                tax.Value.Rate, decimals);
        }
        catch (ArgumentOutOfRangeException)
        {
            return GarageErrors.Validation("EXCESS_AMOUNT_INVALID", $"The excess can have at most {decimals} decimals in {currency}.");
        }

        if (req.ExcessAmount is < 0)
        {
            return GarageErrors.Validation("EXCESS_AMOUNT_INVALID", "Type the excess as a number, 0 or more.");
        }

        const decimal cent = 0.01m;
        if (req.ExcessNet is not null
            && (Math.Abs(req.ExcessNet.Value - expected.Net) > cent
                || (req.ExcessVat is not null && Math.Abs(req.ExcessVat.Value - expected.Vat) > cent)
                || (req.ExcessRounding is not null && Math.Abs(req.ExcessRounding.Value - expected.Rounding) > cent)))
        {
            return Conflict("EXCESS_ROUNDING_DISPUTE", "The excess fragments don't total the excess — refresh the claim.");
        }

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // The job, locked: in this company, not deleted, within the user's branch scope.
            var job = await conn.QuerySingleOrDefaultAsync<(byte[]? Version, Guid? PartyId)>(new CommandDefinition(
                """
                SELECT row_version, party_id FROM doc
                WHERE id = @JobId AND company_id = @CompanyId AND doc_type = 'JC' AND NOT is_deleted
                  AND (@BranchId IS NULL OR branch_id IS NULL OR branch_id = @BranchId)
                FOR UPDATE
                """,
                new { JobId = jobId, CompanyId = companyId, BranchId = user.BranchId }, tx, cancellationToken: ct));
            if (job.Version is null)
            {
                return Conflict("JOB_GONE", "This job card is gone — go back to the jobs.");
            }

            var existing = await conn.QuerySingleOrDefaultAsync<(Guid Id, byte[]? Version, bool IsDeleted)?>(new CommandDefinition(
                "SELECT id AS Id, row_version AS Version, is_deleted AS IsDeleted FROM garage_insurance_claim WHERE company_id = @CompanyId AND garage_job_id = @JobId FOR UPDATE",
                new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
            if (existing is null && req.RowVersion is not null)
            {
                return Conflict("CONCURRENT_UPDATE", "This claim was removed while you were editing it — reopen it.");
            }

            var claims = new GarageInsuranceClaims(conn, companyId, user.BranchId);
            bool claimExists;
            var saved = new GarageInsuranceClaim(existing?.Id ?? Guid.Empty, companyId, jobId, insurer,
                policyNo, claimNo, lpoNo, lpoDate, policeReportNo, accidentDate, currency, req.ExcessAmount,
                req.ExcessVatMode, excessItemId, tax.Value.Code, req.ExcessNet, req.ExcessVat,
                req.ExcessRounding, req.ExcessGross, notes, existing?.Version ?? Array.Empty<byte>());
            if (existing is { IsDeleted: false })
            {
                await claims.UpdateAsync(tx, saved, ct);
                claimExists = true;
            }
            else
            {
                await claims.InsertAsync(tx, existing is { IsDeleted: true } ? saved with { Id = existing.Value.Id } : saved, ct);
                claimExists = false;
            }

            // Without a gross from the screen, the stored split is recomputed.
            if (req.ExcessGross is null && req.ExcessAmount is not null)
            {
                try
                {
                    var recomputed = InsuranceExcessMath.Split(req.ExcessAmount.Value, req.ExcessVatMode ?? setting.DefaultExcessVatMode,
                        tax.Value.Rate, decimals);
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE garage_insurance_claim SET excess_vat = @Vat, excess_rounding = @Rounding,
                               excess_gross = @Gross
                        WHERE company_id = @CompanyId AND garage_job_id = @JobId
                        """,
                        new { CompanyId = companyId, JobId = jobId, recomputed.Vat, recomputed.Rounding, recomputed.Gross }, tx, cancellationToken: ct));
                }
                catch (ArgumentOutOfRangeException)
                {
                    return GarageErrors.Validation("EXCESS_AMOUNT_INVALID", $"The excess can have at most {decimals} decimals in {currency}.");
                }
            }

            // Stamp the job read-version and clear any prepare marker (prepared against the old
            // totals), then set the next date from the settings interval.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE garage_job_insurance SET job_row_version = gen_random_bytes(8), prepared_at = NULL WHERE garage_job_id = @JobId AND company_id = @CompanyId",
                new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE garage_job_insurance SET next_insurance_date = @Next WHERE garage_job_id = @JobId AND company_id = @CompanyId",
                new
                {
                    CompanyId = companyId, JobId = jobId,
                    Next = JobMilestones.NextHealthCheck(accidentDate, setting.DaysBetweenHealthChecks),
                },
                tx, cancellationToken: ct));

            await tx.CommitAsync(ct);
            return await RespondAsync(conn, companyId, jobId, user, claimExists ? 200 : 201, ct);
        }
        catch (PostgresException e) when (e.SqlState == ErrorCodes.OptimisticConcurrency)
        {
            return Conflict("CONCURRENT_UPDATE", "The claim changed while you were editing it — reopen it.");
        }
    }

    /// <summary>The saved claim as it now reads: 201 for a new claim, else 200.</summary>
    private static async Task<IResult> RespondAsync(NpgsqlConnection conn, Guid companyId, Guid jobId,
        TalroriaUser user, int status, CancellationToken ct)
    {
        var claim = (await LoadClaimViewAsync(conn, null, companyId, jobId, false, ct))!;
        var dto = await ToDtoAsync(conn, null, companyId, claim, GarageAccess.CanSeePrices(user), ct);
        return status == 201
            ? Created($"/api/v1/garage/jobs/{jobId}/insurance", dto)
            : Ok(dto);
    }

    /// <summary>A currency's decimal places, 2 when the currency doesn't say.</summary>
    private static async Task<int> DecimalsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, string currency, CancellationToken ct)
    {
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
        if (!GarageAccess.CanSeePrices(user))
        {
            return ApiErrors.Forbidden(PricesRequired("see what the excess comes to"));
        }

        if (!decimal.TryParse(amount?.Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 0)
        {
            return GarageErrors.Validation("EXCESS_AMOUNT_INVALID", "Type the excess as a number, 0 or more.");
        }

        var wanted = Clean(mode)?.ToUpperInvariant();
        if (wanted is not null && !InsuranceExcessMath.IsMode(wanted))
        {
            return GarageErrors.Validation("EXCESS_VAT_MODE_INVALID", "Excess VAT must be Excess + VAT (EXCLUSIVE) or Excess incl. VAT (INCLUSIVE).");
        }

        await using var conn = await db.OpenConnectionAsync(ct);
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

        var decimals = await DecimalsAsync(conn, null, code, ct);
        var mode2 = wanted ?? setting.DefaultExcessVatMode;
        try
        {
            var split = InsuranceExcessMath.Split(value, mode2, tax.Value.Rate, decimals);
            return Ok(new ExcessSplitDto(value, mode2, tax.Value.Code, tax.Value.Rate,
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

    private static Task<JobFacts?> LoadJobFactsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid jobId, CancellationToken ct) => conn.QuerySingleOrDefaultAsync<JobFacts>(
        new CommandDefinition("""
            SELECT d.doc_no AS DocNo, d.branch_id AS BranchId, d.warehouse_id AS WarehouseId, d.salesman_id AS SalesmanId,
                   d.garage_vehicle_id AS VehicleId, d.party_id AS PartyId, v.plate_display AS Plate
            FROM doc d LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id
            WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted
            """,
            new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));

    private static string Join(params string?[] parts) => string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    public static async Task<IResult> ExcessInvoiceAsync(Guid jobId, GarageExcessInvoiceRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            var job = await LoadJobFactsAsync(conn, tx, companyId, jobId, ct);
            if (job is null)
            {
                return ApiErrors.NotFound("This job card is gone.");
            }

            var claim = await LoadClaimViewAsync(conn, tx, companyId, jobId, false, ct);
            if (claim is null)
            {
                return GarageErrors.Validation("NO_CLAIM", "This job has no insurance claim to invoice.");
            }

            // A second draft would strand the first as one the user can't see (the pointer moves).
            var existing = await ExistingDraftAsync(conn, tx, companyId, claim, ct);

            var number = await NumberService.AllocateAsync(conn, tx, companyId, job.BranchId,
                NumberingConfig.SalesInvoice, user, ct);
            var register = await SalesInvoices.GetOrCreateRegisterAsync(conn, tx, companyId, job.BranchId, ct);

            var remarks = req.Remarks ?? "";
            if (req.Remarks is null)
            {
                var recipe = job.VehicleId is null ? null : (await ClaimantRecipes.ForVehicleAsync(conn, tx, companyId, job.VehicleId.Value, ct))
                    .FirstOrDefault(r => r.Kind == RecipeKind.License);
                remarks = recipe is not null
                    ? Join(recipe.Remarks, job.Plate is not null ? $"Plate: {job.Plate}" : null)
                    : $"Against job card {Display(job.DocNo)}";
            }

            try
            {
                var model = await SalesInvoices.BuildFromJobAsync(conn, tx, user, companyId, register.Id, number,
                    jobId, claim.ExcessItemId, claim.ExcessTaxCode, claim.ExcessGross ?? 0, req.DocDate,
                    remarks, CloneOptions.File, output: true, ct);

                // The invoice's figures must agree with the claim's.
                var lines = (await SalesInvoices.LineDtosAsync(conn, tx, model.Id, ct)).ToList();
                var line = lines.Single();
                lines[0] = line with { UnitPrice = claim.ExcessNet ?? 0 };
                var taxre = BillOps.RecalcTotals(lines, model.Taxes, model.Rounding, model.RateType, register.DecimalPoints);
                if (Math.Abs(taxre.Rounding - (claim.ExcessRounding ?? 0)) > MoneyMath.Tol
                    || Math.Abs(taxre.Total - (claim.ExcessGross ?? 0)) > MoneyMath.Tol)
                {
                    return GarageErrors.Validation("EXCESS_GROSS_MISMATCH", "The excess changed — refresh the claim before invoicing the excess again.");
                }

                var draft = await Invoices.ReplaceAsync(conn, tx, user, companyId, model.Id, model with
                {
                    PartyId = job.PartyId,                       // the job's own customer
                    Terms = PartyCloning.TermsSnapshot(await PartyCloning.ReadAtAsync(conn, tx, companyId, job.PartyId, out _, ct)),
                    InsuranceClaimId = claim.Id,
                    Lines = lines,
                    Totals = taxre.Totals,
                    Rounding = taxre.Rounding,
                    Total = taxre.Total,
                }, ct);

                await GarageInsuranceClaims.VerifyBillIntegrityAsync(conn, tx, claim.Id, ct);
                await GarageInsuranceClaims.PointAsync(conn, tx, companyId, claim.Id, excessInvoiceId: model.Id, ct: ct);

                // The replaced predecessor is deleted in the same transaction.
                if (existing is not null && existing.Id != model.Id)
                {
                    long? oldVersion = SqlHelpers.RowVersionToLong(existing.Version);
                    if (await Invoices.GetAsync(conn, tx, companyId, existing.Id, ct) is not null && oldVersion is not null)
                    {
                        await Invoices.DeleteAsync(conn, tx, user,
                            new DeleteDocumentRequest(existing.Id, oldVersion.Value),
                            DocumentKind.SalesInvoice, "sales_invoice", s => new { s.DocNo, s.PartyCode },
                            (t, id, c) => SalesInvoices.DeleteIfUnusedAsync(conn, t, id, c),
                            out _, ct);
                    }
                }

                await tx.CommitAsync(ct);
                return Created($"/api/v1/sales/invoices/{draft.Id}",
                    new DocumentCreatedDto(draft.Id, draft.DocNo, DocumentKind.SalesInvoice, draft.Status, Warnings: draft.Warnings));
            }
            catch (DocumentValidationException dx)
            {
                await tx.RollbackAsync(ct);
                return GarageErrors.Validation(dx.Code, dx.UserMessage);
            }
        }
        catch (PostgresException e) when (e.SqlState == ErrorCodes.OptimisticConcurrency)
        {
            return Conflict("CONCURRENT_UPDATE", "This document was changed by someone else — reopen it.");
        }
    }

    /// <summary>The live invoice the claim's excess pointer names, locked; <c>null</c> when there is none.</summary>
    private static Task<PointerDoc?> ExistingDraftAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, ClaimView claim, CancellationToken ct)
    {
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

    public static async Task<IResult> InsurerInvoiceAsync(Guid jobId, GarageInsurerInvoiceRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            var job = await LoadJobFactsAsync(conn, tx, companyId, jobId, ct);
            if (job is null)
            {
                return ApiErrors.NotFound("This job card is gone.");
            }

            var claim = await LoadClaimViewAsync(conn, tx, companyId, jobId, true, ct);

            // A duplicate of the live insurer invoice, or a new draft for the claim's insurer
            // the user finishes from there.
            long? originalVersion = null;
            var existingId = claim?.InsurerInvoiceId;
            var existing = existingId is null ? null : await conn.QuerySingleOrDefaultAsync<PointerDoc>(new CommandDefinition(
                "SELECT id AS Id, doc_no AS DocNo, status AS Status, party_id AS PartyId FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND status IN ('DRAFT', 'SUBMITTED', 'AMENDED') FOR UPDATE",
                new { Id = existingId, CompanyId = companyId }, tx, cancellationToken: ct));
            SalesInvoiceDetail? seed = null;
            if (existing is not null)
            {
                seed = (await SalesInvoices.GetAsync(conn, tx, companyId, existing.Id, ct))!;
                originalVersion = BillOps.LoadVersion(seed.RowVersion);
            }

            var number = await NumberService.AllocateAsync(conn, tx, companyId, job.BranchId,
                NumberingConfig.SalesInvoice, user, ct);
            var register = await SalesInvoices.GetOrCreateRegisterAsync(conn, tx, companyId, job.BranchId, ct);
            var fail = await SalesInvoices.ValidateRegister(conn, tx, user, companyId, register, ct);
            if (fail is not null)
            {
                return fail;
            }

            var branch = await Settlements.CoreBranchAsync(conn, tx, companyId, job.BranchId, user.BranchId, ct);

            if (seed is null)
            {
                // A new draft needs the job's lines ready, by the same check the screen uses.
                var ready = await SaleLinesReadyAsync(conn, tx, companyId, job.BranchId, jobId, ct);
                if (ready is not null)
                {
                    var q = Truncate(ready.Q, 1000);
                    switch (ready.Outcome)
                    {
                        case GarageLinesViewApi.SaleLinesReady.Failure.JobRowVersionStale:
                            return ApiErrors.Conflict("JOB_ROW_VERSION_STALE",
                                "The job card was re-read while you watched — reload the job card and press Prepare again.", q);
                        case GarageLinesViewApi.SaleLinesReady.Failure.ItemGone:
                            var item = await conn.QuerySingleOrDefaultAsync<(string ItemCode, string Description)?>(new CommandDefinition(
                                "SELECT i.code AS ItemCode, l.description AS Description FROM body_template_line l JOIN item i ON i.id = l.item_id WHERE l.body_template_id = @Id AND l.item_id IS NOT NULL AND NOT i.is_deleted ORDER BY l.display_order, l.id LIMIT 1",
                                new { Id = ready.BodyTemplateId }, tx, cancellationToken: ct));
                            return ApiErrors.Conflict("JOB_LINE_ITEM_GONE",
                                item is not null
                                    ? $"{item.Value.ItemCode} ({item.Value.Description}) is no longer in Inventory ▸ Items — put it back, then Prepare again."
                                    : "One of the template lines' item is no longer in Inventory ▸ Items — edit the template, then Prepare again.", q);
                        case GarageLinesViewApi.SaleLinesReady.Failure.LinesStale:
                            var item2 = await conn.QuerySingleOrDefaultAsync<(string ItemCode, string Description)?>(new CommandDefinition(
                                "SELECT i.code AS ItemCode, l.description AS Description FROM body_template_line l JOIN item i ON i.id = l.item_id WHERE l.body_template_id = @Id AND l.item_id IS NOT NULL AND NOT i.is_deleted ORDER BY l.display_order, l.id LIMIT 1",
                                new { Id = ready.BodyTemplateId }, tx, cancellationToken: ct));
                            return ApiErrors.Conflict("JOB_LINES_STALE",
                                item2 is not null
                                    ? $"The template's {item2.Value.ItemCode} ({item2.Value.Description}) line stopped being a sale — remove it, then Prepare again."
                                    : "A template line stopped being a sale — edit the template, then Prepare again.", q);
                        default:
                            var head = await conn.QuerySingleOrDefaultAsync<(InsuranceInvoice.HeadStatus Status, string Mismatch)>(new CommandDefinition(
                                """
                                SELECT h.status, CASE WHEN c.rate_sum = h.tax_rate THEN '' ELSE 'COMPONENTS_BUT_NO_HEADER' END AS mismatch
                                FROM body_template_line l JOIN item i ON i.id = l.item_id
                                  JOIN tax_code h ON h.id = i.vat_code_id
                                  LEFT JOIN LATERAL (SELECT SUM(rate) AS rate_sum FROM item_tax_component WHERE item_id = i.id) c ON TRUE
                                WHERE l.body_template_id = @Id AND l.item_id IS NOT NULL
                                  AND l.line_total - l.discount_amount <> 0 AND NOT i.is_deleted
                                  AND COALESCE(l.created_from, '') IS DISTINCT FROM 'vhse'
                                ORDER BY l.display_order, l.id LIMIT 1
                                """,
                                new { Id = ready.BodyTemplateId }, tx, cancellationToken: ct));
                            return ApiErrors.Conflict(head.Status switch
                            {
                                InsuranceInvoice.HeadStatus.Missing => "JOB_LINE_TAX_GONE",
                                InsuranceInvoice.HeadStatus.Inactive => "JOB_LINE_TAX_INACTIVE",
                                _ => head.Mismatch == "COMPONENTS_BUT_NO_HEADER" ? "JOB_LINE_TAX_COMPONENTS" : "JOB_LINE_TAX_RATE_CHANGED",
                            }, Truncate(claim?.InsurerInvoiceNo, 1000));
                    }
                }
            }

            var model = seed is null
                ? FromNothing(job, claim, number, register, branch?.CounterId, req.DocDate)
                : Duplicated(seed, number, req.DocDate);
            try
            {
                if (seed is null)
                {
                    // The job's lines, with the first sale line carrying the insurer's share.
                    var body = Invoices.DefaultBody(conn, tx, companyId, user.BranchId);
                    model = (await Invoices.ApplyAsync(conn, tx, model with { VatOverride = body?.VatOverride }, body, ct)).Model;
                    var lines = (await SalesInvoices.LineDtosAsync(conn, tx, model.Id, ct)).ToList();
                    var first = model.VatOverride is null
                        ? lines.First(l => l.Total - l.DiscountAmount != 0)
                        : lines.First();
                    var gross = first.LineType switch
                    {
                        LineType.GarageCover when claim!.ExcessGross is not null => first.Total - first.DiscountAmount - claim.ExcessGross.Value,
                        _ => first.Total - first.DiscountAmount,
                    };
                    var remark = first.LineType switch
                    {
                        LineType.GarageCover => $"REMAINDER OF {first.RefDocNo} AFTER {claim!.ExcessGross!.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} EXCESS",
                        _ => $"ALL COST AND SPARE PARTS FOR CAR ACCIDENT DAMAGE ON {job.Plate}",
                    };
                    lines[0] = lines[0] with { UnitPrice = gross / System.Math.Max(first.Quantity, 1), Remarks = remark };
                    decimal[] taxes;
                    decimal rounding;
                    decimal total;
                    if (model.VatOverride is { } override2)
                    {
                        var localized = InsuranceInvoice.ReMoneyOverride(lines, model.Taxes, override2, register.DecimalPoints);
                        taxes = localized.Taxes;
                        rounding = localized.Rounding;
                        total = localized.Total;
                    }
                    else
                    {
                        var re = BillOps.RecalcTotals(lines, model.Taxes, model.Rounding, model.RateType, register.DecimalPoints);
                        taxes = re.Totals;
                        rounding = re.Rounding;
                        total = re.Total;
                    }
                    model = model with { Lines = lines, Totals = taxes, Rounding = rounding, Total = total };
                }

                var draft = await Invoices.ReplaceAsync(conn, tx, user, companyId, model.Id,
                    seed is null ? model : model with { InsuranceClaimId = claim!.Id },
                    ct, originalVersion);
                var newVersion = await SalesInvoices.LoadVersionAsync(conn, tx, companyId, draft.Id, ct);
                if (claim is not null)
                {
                    await GarageInsuranceClaims.VerifyBillIntegrityAsync(conn, tx, claim.Id, ct);
                    await GarageInsuranceClaims.PointAsync(conn, tx, companyId, claim.Id, insurerInvoiceId: draft.Id, ct: ct);
                }

                if (seed is not null && newVersion is not null && originalVersion is not null)
                {
                    await Sources.ConnectAsync(conn, tx,
                        new SourceConnect("sales_invoice", draft.Id, newVersion,
                            "sales_invoice", seed.Id, originalVersion.Value, SourceRelation.Duplicate),
                        ct);
                }

                await tx.CommitAsync(ct);
                return Created($"/api/v1/sales/invoices/{draft.Id}",
                    new DocumentCreatedDto(draft.Id, draft.DocNo, DocumentKind.SalesInvoice, draft.Status,
                        SourceDocNo: claim is null ? null : ClaimLabel(claim),
                        SourceDocType: seed is null ? null : DocumentKind.SalesInvoice,
                        SourceDocId: seed?.Id ?? claim?.Id,
                        Warnings: SourceGuards.Combine(null, draft.Warnings)));
            }
            catch (DocumentValidationException dx)
            {
                await tx.RollbackAsync(ct);
                return GarageErrors.Validation(dx.Code, dx.UserMessage);
            }
        }
        catch (PostgresException e) when (e.SqlState == ErrorCodes.OptimisticConcurrency)
        {
            return Conflict("CONCURRENT_UPDATE", "This document was changed by someone else — reopen it.");
        }
    }
}
