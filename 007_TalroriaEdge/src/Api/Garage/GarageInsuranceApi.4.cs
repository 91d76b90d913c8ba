/*
 * Maps the garage insurance endpoints onto a route group: reading and saving a job card's
 * insurance claim, listing, adding and editing the company's insurers, and raising the excess as a
 * draft sales invoice. Handlers resolve company and user through GarageScope and check the
 * job-cards feature gate before opening a connection; every handler except the insurer list also
 * requires price visibility. A claim save goes straight to SaveClaimAsync (job lock, reopen of a
 * converted card, excess recompute, row update) unless the client sends acknowledged excess
 * values, in which case it runs in a transaction that is retried once on deadlock. The invoice
 * endpoint works in one read-committed transaction under the job lock: it validates claim,
 * customer and Job Center, re-checks the stored excess split, then reuses or inserts a draft and
 * links it to the claim.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Kernel;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// The insurance-claim surface (`/api/v1/garage/job-cards/{jobId}/insurance`): load and save the
/// claim fields, keep the company's insurers, and invoice the excess to the customer who pays it.
/// The excess invoice also asks the sales-invoice create permission.
public static partial class GarageInsuranceApi
{
    /// <summary>
    /// Registers every insurance route on the group and returns that same group so further mappings
    /// can chain onto it.
    /// </summary>
    public static RouteGroupBuilder MapGarageInsuranceApi(this RouteGroupBuilder g)
    {
        // Both insurance reads and writes are prices, exactly like the parts and the labour on the
        // same card. A cost-reduced mechanic does not see the invoice or the excess, so the claim
        // form stops there too.
        g.MapGet("/job-cards/{jobId:guid}/insurance", async (Guid jobId, HttpContext ctx, GarageScope scope, IAppDb appDb, CancellationToken ct) =>
        {
            // The access gate runs before the scope is resolved; any non-null result
            // short-circuits the request, and the same variable then carries the feature gate
            // result.
            Microsoft.AspNetCore.Http.IResult? gate; if ((gate = GarageAccess.Gate(ctx)) != null) return gate;
            var companyId = await scope.CompanyIdAsync(ct); var userId = await scope.UserIdAsync(ct); var user = await scope.UserAsync(ct);
            if ((gate = ApiErrors.FeatureGate(ctx, Feature.GarageJobCards)) != null) return gate;
            // Prices are checked before a connection is opened, so a refused user never touches
            // the database.
            if (!GarageAccess.CanSeePrices(user)) return ApiErrors.Forbidden(GarageAccess.PricesRequired("open the insurance claim"));
            await using var db = await appDb.OpenConnectionAsync(ct);
            // Confirms the card exists and is visible to this user; its error result is returned
            // unchanged.
            var job = await GarageEstimatesApi.LoadJobAsync(db, null, companyId, jobId, user, false, ct);
            if (job.err != null) return job.err;
            // A null view means the card has no claim row, which is reported as 404 rather than as
            // an empty claim.
            var view = await LoadClaimViewAsync(db, null, companyId, jobId, false, ct);
            if (view == null) return ApiErrors.NotFound("This job card has no insurance claim.");
            return Results.Ok(view);
        });

        // The company's insurer list, the one place the garage keys a new one.
        g.MapGet("/insurers", async (HttpRequest req, HttpContext ctx, GarageScope scope, IAppDb appDb, CancellationToken ct) =>
        {
            // The insurer list is gated only by the feature; it has no price or permission check.
            var companyId = await scope.CompanyIdAsync(ct); var userId = await scope.UserIdAsync(ct); var user = await scope.UserAsync(ct);
            var gate = ApiErrors.FeatureGate(ctx, Feature.GarageJobCards); if (gate != null) return gate;
            await using var db = await appDb.OpenConnectionAsync(ct);
            // The loader reports a bad query as an error string, which becomes a 400; otherwise
            // the whole loaded tuple is returned.
            var loaded = await LoadInsurersAsync(db, userId, req, companyId, ct);
            if (loaded.error != null) return ApiErrors.BadRequest(loaded.error);
            return Results.Ok(loaded);
        });
        g.MapPost("/insurers", async (SaveInsurerRequest req, HttpContext ctx, GarageScope scope, IAppDb appDb, CancellationToken ct) =>
        {
            var companyId = await scope.CompanyIdAsync(ct); var userId = await scope.UserIdAsync(ct); var user = await scope.UserAsync(ct);
            var gate = ApiErrors.FeatureGate(ctx, Feature.GarageJobCards); if (gate != null) return gate;
            // A new insurer is a new debtor, so adding one asks the customer create permission.
            var permission = PermissionCatalog.DocPermission("CU", "create");
            // A null user skips the check, and a superuser passes without holding the customer
            // create permission itself.
            if (user is not null && user.Has(PermissionCatalog.SuperuserPermission) == false && user.Has(permission) == false)
                return ApiErrors.Forbidden($"Missing permission {permission}.");
            if (!GarageAccess.CanSeePrices(user)) return ApiErrors.Forbidden(GarageAccess.PricesRequired("add an insurer"));
            await using var db = await appDb.OpenConnectionAsync(ct);
            // A null party id makes SaveInsurerAsync create an insurer; its error, when set, is
            // already an HTTP result.
            var (saved, err) = await SaveInsurerAsync(db, null, companyId, userId, null, req, ct);
            if (err != null) return err;
            return Results.Ok(saved);
        });
        // Editing an existing insurer needs price visibility but not the customer create
        // permission that adding one asks.
        g.MapPut("/insurers/{partyId:guid}", async (Guid partyId, SaveInsurerRequest req, HttpContext ctx, GarageScope scope, IAppDb appDb, CancellationToken ct) =>
        {
            var companyId = await scope.CompanyIdAsync(ct); var userId = await scope.UserIdAsync(ct); var user = await scope.UserAsync(ct);
            var gate = ApiErrors.FeatureGate(ctx, Feature.GarageJobCards); if (gate != null) return gate;
            if (!GarageAccess.CanSeePrices(user)) return ApiErrors.Forbidden(GarageAccess.PricesRequired("edit an insurer"));
            await using var db = await appDb.OpenConnectionAsync(ct);
            var (saved, err) = await SaveInsurerAsync(db, null, companyId, userId, partyId, req, ct);
            if (err != null) return err;
            return Results.Ok(saved);
        });

        g.MapPost("/job-cards/{jobId:guid}/insurance", async (Guid jobId, SaveClaimRequest req, HttpContext ctx, GarageScope scope, IAppDb appDb, CancellationToken ct) =>
        {
            var companyId = await scope.CompanyIdAsync(ct); var userId = await scope.UserIdAsync(ct); var user = await scope.UserAsync(ct);
            var gate = ApiErrors.FeatureGate(ctx, Feature.GarageJobCards); if (gate != null) return gate;
            if (!GarageAccess.CanSeePrices(user)) return ApiErrors.Forbidden(GarageAccess.PricesRequired("save the insurance claim"));
            // All request validation happens before a connection is opened; ValidateVatMode
            // returns a message string, or null when the mode is acceptable.
            var vat = GarageJobConvert.ValidateVatMode(req.ExcessVatMode);
            if (vat != null) return ApiErrors.BadRequest(vat);
            // A null excess passes; only a supplied negative amount is refused.
            if (req.ExcessAmount is decimal ex && ex < 0)
                return ApiErrors.BadRequest("The excess cannot be negative.");
            // The odometers are whole distances, so a fraction or a negative reading is a keying error.
            if (GarageOdometers.OrNull(req.VehicleOdoEnteringKm) is decimal e1 && (e1 < 0 || e1 != decimal.Truncate(e1)))
                return Garage.GarageErrors.Validation("INVALID_ODOMETER", "The entering odometer must be a whole, non-negative kilometre count.");
            // For example 12345.5 fails because decimal.Truncate gives 12345, and -3 fails on the
            // sign.
            if (GarageOdometers.OrNull(req.VehicleOdoLeavingKm) is decimal l1 && (l1 < 0 || l1 != decimal.Truncate(l1)))
                return Garage.GarageErrors.Validation("INVALID_ODOMETER", "The leaving odometer must be a whole, non-negative kilometre count.");
            // The sler is a listed code or keyed nothing. One that does not resolve is refused outright,
            // so a half-filled claim is never saved.
            if (req.Sler is string sler)
            {
                // The record copy carries the normalised value; a sler that normalises to null is
                // accepted as keyed nothing and skips the list check.
                req = req with { Sler = NormaliseSler(sler) };
                if (req.Sler != null && !SlersCache.IsCode(req.Sler))
                    return ApiErrors.BadRequest($"Sler '{req.Sler}' is not one of the listed Slers.");
            }
            await using var db = await appDb.OpenConnectionAsync(ct);
            // A stale client saving on top of an excess that is already invoiced (or on top of card-only
            // field differences a colleague has just made) could leave two parallel excess invoices.
            // `excessDifference: true` means the client held acknowledged values against stored ones that
            // differ beyond the excess itself.
            if (req.AcknowledgedExcessGross is decimal
                    || req.AcknowledgedExcessNet is decimal
                    || req.AcknowledgedExcessVat is decimal
                    || req.AcknowledgedExcessRounding is decimal
                    || req.AcknowledgedExcessAmount is decimal
                    || req.AcknowledgedExcessCurrency is not null
                    || req.AcknowledgedExcessVatMode is not null
                    || req.AcknowledgedExcessTaxCodeName is not null)
            {
                // Any single acknowledged value sends the save down the transactional path; note
                // the constructor takes the VAT mode before the amount.
                var acked = new ClaimAcknowledgement(
                    req.AcknowledgedExcessGross,
                    req.AcknowledgedExcessNet,
                    req.AcknowledgedExcessVat,
                    req.AcknowledgedExcessRounding,
                    req.AcknowledgedExcessVatMode,
                    req.AcknowledgedExcessAmount,
                    req.AcknowledgedExcessCurrency,
                    req.AcknowledgedExcessTaxCodeName);
                // Only attempt 0 catches a deadlock, so the second failure propagates; leaving an
                // iteration disposes its transaction, which rolls back uncommitted work.
                for (var attempt = 0; ; attempt++)
                {
                    await using var tx = await db.BeginTransactionAsync(ct);
                    try
                    {
                        var saveResult = await MutateClaimInTransactionAsync(
                            db, tx, userId, jobId, req, acked, addNote: req.AddNote, ct);
                        // Every outcome except a save carrying a deletion plan is committed,
                        // including NotFound and Unacknowledged, and then mapped to a response; a
                        // save without a plan returns the view as 200.
                        if (saveResult.Status != SaveClaimStatus.Saved || saveResult.Deletion is not { } plan)
                        {
                            await tx.CommitAsync(ct);
                            return saveResult.Status switch
                            {
                                SaveClaimStatus.NotFound => ApiErrors.NotFound("This job card has no insurance claim."),
                                SaveClaimStatus.Unacknowledged => ExcessDifferenceConflict(saveResult.View!),
                                _ => Results.Ok(saveResult.View),
                            };
                        }
                        await tx.CommitAsync(ct);
                        // The file work runs only after the commit, so it follows state that is
                        // already durable; it is not undone if it fails.
                        await plan.FilesOnCommit(ct);
                        // Asking for a note but leaving it blank returns the saved claim without
                        // writing any note.
                        if (req.AddNote && string.IsNullOrWhiteSpace(req.Note))
                        {
                            return Results.Ok(saveResult.View);
                        }
                        // Without a requested note, the timeline records the
                        // TimelineFloat.Recomputed text instead, so a cascading save always leaves
                        // a trace on the card.
                        var floatNote = req.AddNote ? req.Note : TimelineFloat.Recomputed;
                        var res = await GarageJobNotesApi.CreateJobNoteAsync(db, companyId, userId, jobId, floatNote, ct);
                        // A note creation error is returned as is; otherwise the response flags
                        // excessDifference and carries both the claim view and the new note.
                        return res.err ?? Results.Ok(new
                        {
                            excessDifference = true,
                            claim = saveResult.View,
                            note = res.note,
                        });
                    }
                    catch (PostgresException dl) when (dl.SqlState == "40P01" && attempt == 0)
                    {
                        // Deadlock between concurrent cascades on the same card — retry once. No response
                        // leaks because no response has been produced yet on this path.
                        continue;
                    }
                }
            }
            // Without acknowledged values the save takes its own lock and runs without an explicit
            // transaction.
            var view = await SaveClaimAsync(db, companyId, userId, jobId, req, ct);
            if (view == null) return ApiErrors.NotFound("This job card has no insurance claim.");
            return Results.Ok(view);
        });

        // The body is optional; without it the invoice party falls back to the existing draft's
        // party, then to the job card's.
        g.MapPost("/job-cards/{jobId:guid}/insurance/invoice", async (Guid jobId, InvoiceExcessRequest? req, HttpContext ctx, GarageScope scope, IAppDb appDb, CancellationToken ct) =>
        {
            var gate = GarageAccess.Gate(ctx); if (gate != null) return gate;
            var companyId = await scope.CompanyIdAsync(ct); var userId = await scope.UserIdAsync(ct); var user = await scope.UserAsync(ct);
            gate = ApiErrors.FeatureGate(ctx, Feature.GarageJobCards); if (gate != null) return gate;
            var permission = PermissionCatalog.DocPermission("SI", "create");
            // Unlike the insurer POST, there is no superuser bypass here; only a null user skips
            // the check.
            if (user is not null && user.Has(permission) == false) return ApiErrors.Forbidden($"Missing permission {permission}.");
            if (!GarageAccess.CanSeePrices(user)) return ApiErrors.Forbidden(PricesRequired("raise the excess invoice"));
            await using var db = await appDb.OpenConnectionAsync(ct);

            try
            {
                // Everything from the lock to the final commit shares this transaction, so a
                // validation return simply abandons it and nothing is written.
                await using var tx = await db.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
                // The lock is taken before any read so a concurrent claim save or re-invoice waits
                // rather than working on a claim this request is about to invoice.
                await GarageJobLock.LockAsync(db, tx, jobId, ct);
                var job = await GarageEstimatesApi.LoadJobAsync(db, tx, companyId, jobId, user, true, ct);
                if (job.err != null) return job.err;
                // The claim is read under the same lock `SaveClaimAsync` takes, so a concurrent save
                // cannot leave this draft split on the old excess.
                var claim = await LoadClaimViewAsync(db, tx, companyId, jobId, true, ct);
                if (claim == null) return ApiErrors.NotFound("This job card has no insurance claim.");
                // A zero excess is refused here; SaveClaimAsync stores a blank-policy excess as
                // null.
                if (claim.ExcessAmount <= 0)
                    return Garage.GarageErrors.Validation("EXCESS_ZERO", "This claim has no excess to invoice. Type the excess on the claim first.");
                var facts = await LoadJobFactsAsync(db, tx, companyId, jobId, ct);

                // A second load checks whether the card may be billed at all; a null card skips
                // that check.
                var job2 = await GarageJobConvert.LoadJobAsync(db, tx, companyId, jobId, false, ct);
                if (job2 != null)
                {
                    var t = GarageJobConvert.NotBillable(job2);
                    if (t is not null) return t.ToResult();
                }

                // Re-invoicing replaces the excess draft; a submitted or amended one is refused below.
                var supersedable = await ExistingDraftAsync(db, tx, companyId, claim, ct);
                // Precedence example: no body, an existing draft for customer A and a card for
                // customer B gives A; a body naming C gives C.
                var party = req?.PartyId ?? supersedable?.PartyId ?? facts.PartyId;
                if (party is null) return Garage.GarageErrors.Validation("EXCESS_PARTY", "The excess invoice needs a customer.");
                // The party must belong to this company, be undeleted and be of kind CUSTOMER or
                // BOTH; any other id yields null and the validation error below.
                var pay = await db.QuerySingleOrDefaultAsync<(bool GarageIsInsurer, int CreditDays)?>(new CommandDefinition("""
                    SELECT garage_is_insurer, credit_days::int FROM party
                    WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND kind IN ('CUSTOMER', 'BOTH')
                    """, new { Id = party, CompanyId = companyId }, tx, cancellationToken: ct));
                if (pay is null) return Garage.GarageErrors.Validation("EXCESS_PARTY", "Choose a customer for the excess invoice.");
                // The excess is for the customer who pays it, never the insurer.
                if (pay.Value.GarageIsInsurer || party == claim.InsurerPartyId)
                    return Garage.GarageErrors.Validation("EXCESS_PARTY",
                        "The excess invoice is for the customer who pays the excess, not for the insurance company.");

                // The Job Center code is required and is written into the draft's extra JSON as
                // jobCenterCode.
                var skeleton = await ServiceOrders.JobCenterCodeAsync(db, tx, companyId, jobId, ct);
                if (skeleton is null)
                    return ApiErrors.Conflict("GARAGE_JOB_CENTER_MISSING",
                        $"Job card {Display(facts.DocNo)} has no Job Center. Ask your manager to amend the job card, then try again.");
                // A submitted or amended excess invoice is never replaced; this check runs only
                // after the customer and Job Center checks have passed.
                if (supersedable is { Status: "SUBMITTED" or "AMENDED" } saved)
                {
                    const string agree = "EXCESS_DUPLICATE";
                    return Conflict(agree, $"Excess for claim {ClaimLabel(claim)} is already invoiced on {Display(saved.DocNo)}.");
                }
                var taxRate = await db.ExecuteScalarAsync<decimal>(new CommandDefinition(
                    "SELECT rate FROM tax_code WHERE id = @Id", new { Id = claim.ExcessTaxCodeId }, tx, cancellationToken: ct));
                var decimals = await DecimalsAsync(db, tx, claim.Currency, ct);
                // The split is recomputed with the tax code's current rate and the currency's
                // decimals and compared field by field with the stored values; any mismatch
                // refuses the invoice, so the draft always carries exactly the amounts the claim
                // shows.
                var split = InsuranceExcessMath.Split(claim.ExcessAmount, claim.ExcessVatMode, taxRate, decimals);
                if (split.Net != claim.ExcessNet || split.Vat != claim.ExcessVat
                    || split.Rounding != claim.ExcessRounding || split.Gross != claim.ExcessGross)
                    return Garage.GarageErrors.Validation("EXCESS_RATE_CHANGED", GarageInsuranceGuard.RateChangedMessage(ClaimLabel(claim)));

                // For example, claim number C-17 gives the label "Insurance excess — Claim C-17";
                // a blank claim number gives just "Insurance excess".
                var label = string.IsNullOrWhiteSpace(claim.ClaimNo) ? "Insurance excess" : $"Insurance excess — Claim {claim.ClaimNo}";
                // The notes combine the label, insurer name, job number and plate as Join formats
                // them.
                var notes = Join(new[] { label, claim.InsurerName, $"Job {Display(facts.DocNo)}", facts.Plate });
                var extra = new JsonObject { ["jobCenterCode"] = skeleton }.ToJsonString();

                Guid docId;
                bool reused;
                // A draft keeps its id and number; its header is rewritten from the current claim,
                // with exchange rate 1, no document discount, no reference document, and a due
                // date of today plus the customer's credit days.
                if (supersedable is { Status: "DRAFT" } draft)
                {
                    docId = draft.Id;
                    reused = true;
                    // The extra update drops any advanceApplications entry and merges in the new
                    // jobCenterCode, keeping every other key.
                    await db.ExecuteAsync(new CommandDefinition("""
                        UPDATE doc
                        SET party_id = @PartyId, currency = @Currency, fx_rate = 1, doc_discount = 0, subtotal = @Net, taxable = @Net,
                            vat_total = @Vat, rounding = @Rounding, grand_total = @Gross, notes = @Notes, ref_doc_id = NULL,
                            payment_terms_days = @Terms, due_date = talroria_local_today() + @Terms,
                            garage_job_id = @JobId, garage_vehicle_id = @VehicleId,
                            extra = (COALESCE(extra, '{}'::jsonb) - 'advanceApplications') || @Extra::jsonb, updated_by = @UserId
                        WHERE id = @DocId
                        """, new
                    {
                        DocId = docId, PartyId = party, claim.Currency, Net = claim.ExcessNet, Vat = claim.ExcessVat,
                        Rounding = claim.ExcessRounding, Gross = claim.ExcessGross, Notes = notes,
                        Terms = pay.Value.CreditDays, JobId = jobId, facts.VehicleId, Extra = extra, UserId = userId,
                    }, tx, cancellationToken: ct));
                    // The old lines are parked behind negative numbers rather than deleted. `LEAST(min, 0)`
                    // starts below any line already parked, so two parked rows of one doc never share a
                    // position.
                    await db.ExecuteAsync(new CommandDefinition("""
                        WITH moved AS (
                            SELECT id, row_number() OVER (ORDER BY line_no, id) AS rn,
                                   COALESCE((SELECT min(line_no) FROM doc_line WHERE doc_id = @DocId), 0) AS min_line_no
                            FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted
                        )
                        UPDATE doc_line l
                        SET line_no = LEAST(m.min_line_no, 0)::int - m.rn::int, is_deleted = true, updated_by = @UserId
                        FROM moved m WHERE l.id = m.id
                        """, new { DocId = docId, UserId = userId }, tx, cancellationToken: ct));
                }
                else
                {
                    // A new draft gets a unique placeholder number of DRAFT- followed by the 32
                    // hex digits of a fresh Guid, today's date, and the job card's manual
                    // reference.
                    reused = false;
                    const string insert = """
                        INSERT INTO doc
                          (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id, currency, fx_rate,
                           price_list_id, salesman_id, payment_terms_days, due_date, subtotal, doc_discount, taxable, vat_total,
                           rounding, grand_total, notes, ref_doc_id, manual_ref, garage_job_id, garage_vehicle_id, extra, updated_by)
                        VALUES (@CompanyId, @BranchId, 'SI', @DocNo, talroria_local_today(), 'DRAFT', @PartyId, @WarehouseId, @Currency, 1,
                                NULL, @SalesmanId, @Terms, talroria_local_today() + @Terms, @Net, 0, @Net, @Vat,
                                @Rounding, @Gross, @Notes, NULL, (SELECT j.manual_ref FROM doc j WHERE j.id = @JobId), @JobId, @VehicleId, @Extra::jsonb, @UserId)
                        RETURNING id
                        """;
                    docId = await db.ExecuteScalarAsync<Guid>(new CommandDefinition(insert, new
                    {
                        CompanyId = companyId, BranchId = facts.BranchId, DocNo = $"DRAFT-{Guid.NewGuid():N}",
                        PartyId = party, facts.WarehouseId, Currency = claim.Currency, SalesmanId = facts.SalesmanId,
                        Terms = pay.Value.CreditDays, Net = claim.ExcessNet, Vat = claim.ExcessVat,
                        Rounding = claim.ExcessRounding, Gross = claim.ExcessGross, Notes = notes,
                        JobId = jobId, facts.VehicleId, Extra = extra, UserId = userId,
                    }, tx, cancellationToken: ct));
                }

                // Line number 1 is free on a reused draft because every live line was moved to a
                // negative number above; the single line has quantity 1, rate equal to the net,
                // and the item's base unit.
                var line = """
                    INSERT INTO doc_line
                      (doc_id, line_no, item_id, description, qty, uom_id, factor, rate, disc_pct, disc_amt, tax_code_id, vat_amt,
                       line_total, warehouse_id, ref_line_id, extra, updated_by)
                    VALUES (@DocId, 1, @ItemId, @Description, 1, (SELECT base_uom FROM item WHERE id = @ItemId), 1, @Net, 0, 0,
                            @TaxCodeId, @Vat, @LineTotal, @WarehouseId, NULL, '{}'::jsonb, @UserId)
                    """;
                // The line total comes from the freshly computed split, which the check above has
                // already matched against the stored claim amounts.
                await db.ExecuteAsync(new CommandDefinition(line, new
                {
                    DocId = docId, ItemId = claim.ExcessItemId, Description = label, Net = claim.ExcessNet,
                    TaxCodeId = claim.ExcessTaxCodeId, Vat = claim.ExcessVat, split.LineTotal, facts.WarehouseId, UserId = userId,
                }, tx, cancellationToken: ct));

                // The claim points at this document whether it was reused or newly inserted.
                await db.ExecuteAsync(new CommandDefinition("UPDATE garage_insurance_claim SET excess_invoice_id = @DocId, updated_by = @UserId WHERE id = @ClaimId",
                    new { DocId = docId, UserId = userId, ClaimId = claim.Id }, tx, cancellationToken: ct));
                await GarageDriver.CopyJobDriverToDocAsync(db, tx, companyId, docId, ct);

                // The number is read back inside the transaction, so the response carries the
                // placeholder of a new draft or the existing number of a reused one.
                var docNo = await db.ExecuteScalarAsync<string>(new CommandDefinition("SELECT doc_no FROM doc WHERE id = @DocId",
                    new { DocId = docId }, tx, cancellationToken: ct));
                await tx.CommitAsync(ct);
                // 201 for a new draft, 200 for a replaced one — distinguishable by the client without
                // parsing any copy.
                var result = new GarageDraftResult(docId, docNo, reused, null);
                // The created response also sets the Location header to the document's URL.
                return reused ? Results.Ok(result) : Results.Created($"/api/v1/docs/{docId}", result);
            }
            catch (PostgresException dl) when (dl.SqlState == "40P01")
            {
                // Unlike the claim save, a deadlock here is not retried; the uncommitted
                // transaction is rolled back on disposal and the client gets the concurrent-update
                // response.
                return ConcurrentUpdate();
            }
        });

        // Returning the group lets the caller keep chaining registrations.
        return g;
    }

    /// The picker source, as a hook the customer list extends rather than a second list.
    /// Omitting `insurer` leaves the customer meaning untouched.
    public static void MapPartyInsurerFilter(ICollection<string> conditions, DynamicParameters p,
        Talroria.Edge.Api.Endpoints.PartyQueryFilters q) =>
        Talroria.Edge.Api.Garage.PartyInsurerFilter.Apply(conditions, p, q);


    /// Save the claim fields and recompute the excess table. Null in the response: no claim exists.
    /// Re-opens the card for editing when it is `converted`, so a reopened card can settle a claim on
    /// what it actually ended up billing.
    public static async Task<ClaimView?> SaveClaimAsync(NpgsqlConnection db, Guid companyId, Guid? userId, Guid jobId, SaveClaimRequest req, CancellationToken ct)
    {
        // A missing claim and a card that is gone or outside the caller's branch visibility both
        // come back as null, which callers report as 404.
        var existing = await FetchExistingAsync(db, null, jobId, true, ct);
        if (existing is null) return null;
        var job = await FetchJobAsync(db, null, companyId, userId, jobId, ct);
        if (job is null) return null;

        // A missing plate leaves the value alone; a supplied one replaces it. Insurance is keyed
        // against a moving card, and silently wiping the plate would send a claim to the wrong van.
        var plate = req.VehiclePlateCanonical is null ? job.VehiclePlateCanonical : req.VehiclePlateCanonical.Trim();
        // Likewise the two odometers; the number stays a whole distance.
        var entering = GarageOdometers.OrNull(req.VehicleOdoEnteringKm);
        var leaving = GarageOdometers.OrNull(req.VehicleOdoLeavingKm);

        // A reopen and a save serialise under the same lock rather than deadlock: whichever takes the
        // lock second sees the other's committed state.
        await GarageJobLock.LockAsync(db, null, jobId, ct);
        // The reopen runs only after the lock; its result is handed to the view as
        // reopenedFromJobNo.
        var reopened = await Garage.GarageJobReopener.IfConvertedAsync(db, null, companyId, jobId, userId, ct);

        // A blank policy number means no excess: the amount becomes 0 and the five excess value
        // columns are written as null, while the VAT mode and tax code are still stored.
        var withPolicy = !string.IsNullOrWhiteSpace(req.PolicyNo);
        // The excess is rounded with Moneys.Round2 before the split, so the stored amount and the
        // split input are the same value.
        var excessAmount = withPolicy ? Moneys.Round2(req.ExcessAmount ?? 0m) : 0m;
        var excessVatMode = GarageJobConvert.NormaliseVatMode(req.ExcessVatMode);
        // Required whenever there is an excess; a request without one keeps the existing code, else
        // the standard code.
        var excessTaxId = req.ExcessTaxCodeId ?? existing.ExcessTaxCodeId
            ?? await ResolveStandardExcessTaxAsync(db, null, companyId, ct);
        // Here tx is the tax code id, not a transaction; with no tax code at all the rate is 0,
        // and the query runs with no transaction.
        var taxRate = excessTaxId is Guid tx
            ? await db.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT rate FROM tax_code WHERE id = @Id", new { Id = tx }, null, cancellationToken: ct))
            : 0m;
        // The decimals come from the job card's currency, which the split uses to size net, VAT
        // and rounding.
        var decimals = await DecimalsAsync(db, null, job.Currency, ct);
        var split = InsuranceExcessMath.Split(excessAmount, excessVatMode, taxRate, decimals);

        // Insurer, policy, claim number and sler are overwritten from the request, so omitting one
        // clears it; the plate was resolved above, and COALESCE keeps a stored odometer when none
        // is sent.
        await db.ExecuteAsync(new CommandDefinition("""
            UPDATE garage_insurance_claim
            SET insurer_party_id       = @InsurerPartyId,
                insurer_name           = @InsurerName,
                policy_no              = @PolicyNo,
                responsibility         = @Responsibility,
                claim_no               = @ClaimNo,
                garage_job_no          = @GarageJobNo,
                sler                   = @Sler,
                vehicle_plate_canonical = @Plate,
                vehicle_odo_entering_km = COALESCE(@OdoEnteringKm, vehicle_odo_entering_km),
                vehicle_odo_leaving_km  = COALESCE(@OdoLeavingKm, vehicle_odo_leaving_km),
                excess_amount          = @ExcessAmount,
                excess_vat_mode        = @ExcessVatMode,
                excess_tax_code_id     = @ExcessTaxCodeId,
                excess_net             = @ExcessNet,
                excess_vat             = @ExcessVat,
                excess_rounding        = @ExcessRounding,
                excess_gross           = @ExcessGross,
                updated_by             = @UserId
            WHERE id = @ClaimId
            """, new
        {
            ClaimId = existing.Id, UserId = userId,
            InsurerPartyId = req.InsurerPartyId, InsurerName = NullIfEmpty(req.InsurerName),
            PolicyNo = NullIfEmpty(req.PolicyNo), Responsibility = req.Responsibility,
            ClaimNo = NullIfEmpty(req.ClaimNo), GarageJobNo = NullIfEmpty(req.GarageJobNo), Sler = NullIfEmpty(req.Sler),
            Plate = plate, OdoEnteringKm = entering, OdoLeavingKm = leaving,
            ExcessAmount = withPolicy ? excessAmount : (decimal?)null, ExcessVatMode = excessVatMode, ExcessTaxCodeId = excessTaxId,
            ExcessNet = withPolicy ? split.Net : (decimal?)null, ExcessVat = withPolicy ? split.Vat : (decimal?)null,
            ExcessRounding = withPolicy ? split.Rounding : (decimal?)null, ExcessGross = withPolicy ? split.Gross : (decimal?)null,
        }, null, cancellationToken: ct));

        // The view is reloaded after the update so the response reflects the stored row and the
        // reopen result.
        return await LoadClaimViewAsync(db, null, companyId, jobId, false, ct, reopenedFromJobNo: reopened);
    }

    /// Load the job card header fields needed for vehicle defaults and prices gating. Null if the
    /// card is gone, deleted, or outside the caller's visibility.
    private static async Task<ClaimJob?> FetchJobAsync(NpgsqlConnection db, NpgsqlTransaction? tx, Guid companyId, Guid? userId, Guid jobId, CancellationToken ct)
    {
        // The branch fragment is appended after the WHERE conditions, so a card outside the
        // caller's visible branches returns no row; it reads the UserId parameter passed below.
        var branchScope = GarageBranchScope.CompaniesSqlFragment("j", userId, "@CompanyId");
        var sql = """
            SELECT j.branch_id, j.warehouse_id, j.currency, j.salesman_id,
                   j.garage_vehicle_id AS vehicle_id,
                   j.garage_vehicle_plate_canonical AS vehicle_plate_canonical,
                   j.party_id IS NOT NULL AS has_party
            FROM doc j
            WHERE j.id = @JobId AND j.company_id = @CompanyId AND NOT j.is_deleted
            
            """ + branchScope;
        // No matching row yields null rather than an exception.
        return await db.QuerySingleOrDefaultAsync<ClaimJob>(new CommandDefinition(sql, new { CompanyId = companyId, JobId = jobId, UserId = userId }, tx, cancellationToken: ct));
    }

    /// The job card header fields the claim save reads.
    private sealed record ClaimJob(
        Guid BranchId, Guid? WarehouseId, string Currency, Guid? SalesmanId,
        Guid VehicleId, string? VehiclePlateCanonical, bool HasParty);

    /// The one filter the company's insurers share, and the one the embedded picker runs. Absent,
    /// the whole list means exactly what it meant before it was filtered.
    internal static void ApplyInsurerFilter(ICollection<string> conditions, DynamicParameters p, bool? enabled)
    {
        // A null filter adds nothing; otherwise the flag is compared as text, with a missing
        // fg.value counting as 'false', so the query must expose an fg.value column.
        if (enabled is { } want) { conditions.Add("COALESCE(fg.value, 'false') = @InsurerEnabled"); p.Add("InsurerEnabled", want ? "true" : "false"); }
    }

    /// The company's insurers, as the reference list reads them: active or used insurer parties that are not
    /// parked on a single job card, with the letter-of-guarantee owners joined into one value.
    internal static Task<(object rows, int total, string? error)> LoadInsurersAsync(
        NpgsqlConnection db, Guid? userId, HttpRequest req, Guid companyId, CancellationToken ct) =>
        Talroria.Edge.Api.Endpoints.ReferenceList.LoadAsync(
            db, userId, req, "STINSLOG", companyId, ct,
            fromWhere: """
                FROM party c
                LEFT JOIN company_feature_override fo
                       ON fo.company_id = @CompanyId AND fo.feature_key = 'garage.party.insurer' AND fo.value::text = 'true'
                LEFT JOIN LATERAL (
                    SELECT string_agg(NULLIF(d #>> '{}', ''), E'\n' ORDER BY d #>> '{}') AS owners
                    FROM jsonb_array_elements(c.extra -> 'letterOfGuarantee') AS d
                ) los ON true
                WHERE c.company_id = @CompanyId AND NOT c.is_deleted
                  AND c.parked_insurer_job_card_id IS NULL AND fo.feature_key IS NOT NULL
                  AND c.garage_is_insurer AND (c.is_active OR c.is_used)
                <SEARCH>
                """,
            partyColumns: true);
}
