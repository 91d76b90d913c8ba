/*
 * Registers a POST route that turns a garage job card with an approved estimate and an insurance
 * claim into a DRAFT sales invoice (SI) or proforma (PFI) addressed to the claim's insurer. In one
 * read-committed transaction it locks the job, loads and locks the claim, and either reuses a
 * matching draft or builds one. It then writes the claim's excess as the document discount, along
 * with the LPO details, credit terms and a description, and stores recalculated totals. It refuses
 * the request if the excess no longer matches the current tax rate or a line carries another VAT
 * rate. For SI it links the invoice to the claim, and a deadlock comes back as a concurrent-update
 * error.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Infrastructure.Access;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Garage insurance claims: raising the insurer's invoice (a DRAFT SI or PFI) with its description.
/// Every route is under api/v1/garage/insurance/.
/// </summary>
public static partial class GarageInsuranceApi
{
    public static void Map(WebApplication app)
    {
        var scope = EdgeContext.Scope(app);
        ServiceCoreApi.Announce("GarageInsuranceApi");
        // Every route in this group requires an authenticated caller and the "mutate" rate-limit
        // policy.
        var g = app.MapGroup("/api/v1/garage/insurance").RequireAuthorization().RequireRateLimiting("mutate");

        // The body is optional; a null request means target SI with rebuild off.
        g.MapPost("/{jobId:guid}/convert", async (Guid jobId, GarageInsurerInvoiceRequest? req, HttpContext ctx, NpgsqlDataSource db, CancellationToken ct) =>
        {
            if (GarageAccess.Gate(ctx) is { } stop) return stop;
            // For example, " pfi " becomes "PFI"; any other value after trimming and upper-casing
            // is rejected before any database work.
            var to = (req?.To ?? "SI").Trim().ToUpperInvariant();
            if (to != "SI" && to != "PFI")
                return GarageErrors.Validation("GARAGE_CONVERT_TARGET", "to must be SI or PFI.");
            var deny = ApiErrors.FeatureGate(ctx.GetEntitlements(), Feature.Garage);
            if (deny != null) return deny;
            var companyId = await scope.CompanyIdAsync(ct);
            var userId = await scope.UserIdAsync(ct);
            var user = await scope.UserAsync(ct);
            // The permission name comes from the target type, so SI and PFI need different create
            // rights. When the user is null, this check is skipped and only the price check below
            // applies.
            var create = PermissionCatalog.DocPermission(to, "create");
            if (user is not null && !user.Has(create))
                return ApiErrors.Forbidden($"Missing permission {create}.");
            if (!GarageAccess.CanSeePrices(user))
                return ApiErrors.Forbidden(PricesRequired("raise the insurer invoice"));
            // Only an explicit true forces a rebuild; null or false reuses an existing draft.
            var rebuild = req?.Rebuild == true;

            await using var conn = await db.OpenConnectionAsync(ct);
            // Every write below commits together at the end. Each early return leaves the block
            // before the commit, so the transaction is disposed and rolled back.
            await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            try
            {
                // The job lock is taken before the claim and draft are read, so two converts of
                // the same job run one after the other.
                await GarageJobLock.LockAsync(conn, tx, jobId, ct);
                // The job must have an approved estimate.
                var (_, err) = await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, jobId, user, requireApprovedEstimate: true, ct);
                if (err != null) return err;
                // lockRow holds the claim row until the transaction ends, which keeps its excess
                // and invoice link steady while they are used.
                var claim = await LoadClaimViewAsync(conn, tx, companyId, jobId, lockRow: true, ct);
                if (claim is null) return ApiErrors.NotFound("This job card has no insurance claim.");
                var job = await GarageJobConvert.LoadJobAsync(conn, tx, companyId, jobId, forUpdate: false, ct);
                if (job is null) return ApiErrors.NotFound($"Job card {jobId} not found.");
                // Insurance jobs take line discounts only — never a document-level one.
                if (job.DocDiscount != 0)
                    return GarageErrors.Validation("INSURANCE_JOB_DOC_DISCOUNT",
                        "Insurance jobs take line discounts only. Remove the job-level discount first.");

                // One live insurer invoice per claim.
                if (to == "SI" && Live(claim.InsurerInvoiceStatus) && claim.InsurerInvoiceId is not null)
                    return Conflict("INSURER_INVOICE_EXISTS",
                        $"The insurer invoice for claim {ClaimLabel(claim)} is already on {Display(claim.InsurerInvoiceNo)}.");

                // QuerySingleAsync throws if the insurer party row is missing. The credit days
                // become both the payment terms and the due-date offset, e.g. 30 gives a due date
                // 30 days after the local today.
                var (creditDays, _) = await conn.QuerySingleAsync<(int credit_days, string name)>(
                    "SELECT credit_days::int, name FROM party WHERE id = @Id",
                    new { Id = claim.InsurerPartyId }, tx, cancellationToken: ct);

                // Finds the oldest undeleted draft of the same type for this job and insurer and
                // locks it; the result is null when there is none.
                var existing = await conn.QuerySingleOrDefaultAsync<Guid?>(
                    """
                    SELECT id FROM doc
                    WHERE company_id = @CompanyId AND doc_type = @To AND status = 'DRAFT' AND garage_job_id = @JobId
                      AND party_id = @Insurer AND NOT is_deleted
                    ORDER BY doc_date, doc_no LIMIT 1 FOR UPDATE
                    """,
                    new { CompanyId = companyId, To = to, JobId = jobId, Insurer = claim.InsurerPartyId }, tx, cancellationToken: ct);

                Guid docId;
                bool refreshed;
                string? carried = null;

                // Reusing a draft leaves its lines untouched and marks the result as refreshed.
                // Otherwise BuildDraftAsync receives the existing id, which may be null, and
                // reports whether it refreshed or created.
                if (existing is { } draftId && !rebuild)
                {
                    docId = draftId;
                    refreshed = true;
                }
                else
                {
                    var built = await GarageJobConvert.BuildDraftAsync(conn, tx, companyId, userId, jobId, to, claim.InsurerPartyId,
                        forceApprovedSe: false, existing, ct);
                    if (built.Error != null) return built.Error;
                    docId = built.Outcome!.DocId;
                    refreshed = built.Outcome.Refreshed;
                    // Skipped comes only from the build path and is passed on in the result; on
                    // reuse it stays null.
                    carried = built.Outcome.Skipped;
                }

                // The description: claim, policy and vehicle, and the excess paid by the insured.
                var excessOnDoc = claim.ExcessInvoiceId is not null && Live(claim.ExcessInvoiceStatus)
                    ? Display(claim.ExcessInvoiceNo) : null;
                var facts = await LoadJobFactsAsync(conn, tx, companyId, jobId, ct);
                // The claim part falls back to "Insurance claim" when there is no claim number,
                // and the policy and plate parts are null when blank. The excess part is always
                // present and names the excess invoice only when that invoice exists and is live.
                var notes = Join(
                    string.IsNullOrWhiteSpace(claim.ClaimNo) ? "Insurance claim" : $"Insurance claim {claim.ClaimNo}",
                    string.IsNullOrWhiteSpace(claim.PolicyNo) ? null : $"Policy {claim.PolicyNo}",
                    string.IsNullOrWhiteSpace(facts.Plate) ? null : $"Vehicle {facts.Plate}",
                    $"Less excess (paid by insured){(excessOnDoc == null ? "" : $" — {excessOnDoc}")}");

                // The net excess becomes the document discount and the price list is cleared. The
                // due date is computed in the database from talroria_local_today().
                await conn.ExecuteAsync(
                    """
                    UPDATE doc
                    SET doc_discount = @Excess, lpo_no = @LpoNo, lpo_date = @LpoDate::date, payment_terms_days = @Terms,
                        due_date = talroria_local_today() + @Terms, price_list_id = NULL, notes = @Notes, updated_by = @UserId
                    WHERE id = @DocId
                    """,
                    new
                    {
                        DocId = docId,
                        Excess = claim.ExcessNet,
                        LpoNo = claim.LpoNo,
                        LpoDate = claim.LpoDate,
                        Terms = creditDays,
                        Notes = notes,
                        UserId = userId
                    }, tx, cancellationToken: ct);

                // Recalculate and store the totals.
                var calc = await Talroria.Edge.Domain.PostingEngine.PreviewAsync(conn, tx, docId, ct);
                // Totals come from the preview taken after the discount was written, so they
                // include the excess. The DRAFT condition means a non-draft row is never
                // overwritten.
                await conn.ExecuteAsync(
                    "UPDATE doc SET subtotal = @Subtotal, taxable = @Taxable, vat_total = @VatTotal, rounding = @Rounding, grand_total = @GrandTotal\r\nWHERE id = @DocId AND status = 'DRAFT'",
                    new { DocId = docId, calc.Subtotal, calc.Taxable, calc.VatTotal, calc.Rounding, calc.GrandTotal }, tx, cancellationToken: ct);

                // The excess is refigured from the claim's frozen figures at the current tax rate;
                // a rate changed since the claim was taken is refused.
                var excessRate = await conn.ExecuteScalarAsync<decimal>(
                    "SELECT rate FROM tax_code WHERE id = @Id", new { Id = claim.ExcessTaxCodeId }, tx, cancellationToken: ct);
                // The rounding in the split uses the decimal places of the claim's currency.
                var decimals = await DecimalsAsync(conn, tx, claim.Currency, ct);
                var theSplit = InsuranceExcessMath.Split(claim.ExcessAmount, claim.ExcessVatMode, excessRate, decimals);
                // All four figures must match exactly. Any difference returns before the commit,
                // so the discount, notes and totals written above are rolled back.
                if (theSplit.Net != claim.ExcessNet || theSplit.Vat != claim.ExcessVat
                    || theSplit.Rounding != claim.ExcessRounding || theSplit.Gross != claim.ExcessGross)
                    return GarageErrors.Validation("EXCESS_RATE_CHANGED", GarageInsuranceGuard.RateChangedMessage(ClaimLabel(claim)));

                // A line on another VAT rate than the excess's means the invoice cannot carry this claim's excess.
                var other = await GarageInsuranceGuard.FirstLineWithOtherVatAsync(conn, tx, docId,
                    claim.ExcessTaxCodeId, ct);
                // The first line on another rate is reported, and the rejection also discards this
                // transaction's writes.
                if (other is { } otherRate)
                    return GarageErrors.Validation("INSURER_TAX_RATE", GarageInsuranceGuard.OtherVatMessage(otherRate));

                // Only an SI is recorded on the claim; a PFI never sets insurer_invoice_id.
                if (to == "SI")
                    await conn.ExecuteAsync(
                        "UPDATE garage_insurance_claim SET insurer_invoice_id = @DocId, updated_by = @UserId WHERE id = @ClaimId",
                        new { DocId = docId, UserId = userId, ClaimId = claim.Id }, tx, cancellationToken: ct);

                // The document number is read inside the transaction after all updates, so it
                // matches the committed draft.
                var docNo = await conn.ExecuteScalarAsync<string>(
                    "SELECT doc_no FROM doc WHERE id = @DocId", new { DocId = docId }, tx, cancellationToken: ct);
                await tx.CommitAsync(ct);

                var result = new GarageDraftResult(docId, docNo, refreshed, carried);
                // A reused or refreshed draft returns 200; a new draft returns 201 with a location
                // under the docs endpoint.
                return refreshed ? Results.Ok(result) : Results.Created($"/api/v1/docs/{docId}", result);
            }
            catch (PostgresException pg) when (pg.SqlState == "40P01") { return ConcurrentUpdate(); }
        })
        .Produces<GarageDraftResult>().Produces<GarageDraftResult>(StatusCodes.Status201Created)
        .ProducesProblem(StatusCodes.Status400BadRequest)
        .ProducesProblem(StatusCodes.Status403Forbidden)
        .ProducesProblem(StatusCodes.Status404NotFound)
        .ProducesProblem(StatusCodes.Status409Conflict);
    }
}
