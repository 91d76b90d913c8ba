/*
 * Validates and stores the insurance claim on one job card inside a single database transaction,
 * then answers with the claim as reloaded by RespondAsync. The request text, dates, VAT mode and
 * excess sign are checked before any connection opens. The job and its claim row are then read and
 * locked, and the request's row version must match the stored one. Users without price rights can
 * change only the numbers and notes. A claim that a document already locks can change only its
 * notes. Otherwise the insurer, excess precision and duplicate claim number are checked, the
 * excess is split into net, VAT and rounding, and the row is inserted or updated.
 */
using Dapper;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;
using Microsoft.AspNetCore.Http;
using Npgsql;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// <b>Insurance-claim capture</b>: the claim — the policy/claim/LPO/police-report numbers from the insurer's
/// paperwork plus the <see cref="ExcessSplit">excess</see> the customer owes the garage — on one job card.
///
/// One claim per job card, while the claim number is checked for duplicates per insurance company.
///
/// The numbers (policy / claim / LPO / police report) are kept as text, never reformatted.
///
/// Permissions: setting the insurer and the excess needs price rights; without them only the numbers and notes of
/// an existing claim can change. Once a document locks the claim, only its notes can change.
/// </summary>
public static partial class GarageInsuranceApi
{
    /// <summary>One insurer's claim number sits on one job card unless the request allows a duplicate; a different
    /// company's paperwork can legitimately share the number, and the check is per insurer.</summary>
    public static async Task<IResult> SaveAsync(
        Guid jobId, InsuranceClaimSaveRequest req, NpgsqlDataSource db, ITalroriaScope scope, CancellationToken ct)
    {
        // A non-null result from the gate is an error response and is returned as is, before any
        // input is read.
        var gate = GarageAccess.Gate(scope);
        if (gate is not null) return gate;
        var company = await scope.CompanyIdAsync(ct);
        var user = await scope.UserIdAsync(ct);
        var me = await scope.UserAsync(ct);
        // Price rights decide the branch taken after the claim row is loaded: only users with them
        // may open a claim or change its insurer, excess or VAT mode.
        var canSeePrices = GarageAccess.CanSeePrices(me);

        // Each field goes through Clean, and a null result counts as "not given" in the checks
        // below and in the stored row.
        var policyNo = Clean(req.PolicyNo);
        var claimNo = Clean(req.ClaimNo);
        var lpoNo = Clean(req.LpoNo);
        var policeNo = Clean(req.PoliceReportNo);
        var notes = Clean(req.Notes);
        // The four numbers share one limit, TextMax, and the label only names the field in the
        // error text, so the first field that is too long is the one reported.
        foreach (var (label, value) in new[]
                 {
                     ("Policy No.", policyNo), ("Claim No.", claimNo), ("LPO No.", lpoNo),
                     ("Police report No.", policeNo)
                 })
        {
            if (value is not null && value.Length > TextMax)
                return GarageErrors.Validation("CLAIM_TEXT_TOO_LONG", $"{label} can be at most {TextMax} characters.");
        }
        if (notes is not null && notes.Length > NotesMax)
            return GarageErrors.Validation("CLAIM_TEXT_TOO_LONG", $"Notes can be at most {NotesMax} characters.");
        // A date that TryDate rejects stops the request. The parsed text is later cast to a date
        // in SQL and compared as text with the stored value.
        if (!TryDate(req.LpoDate, out var lpoDate))
            return GarageErrors.Validation("CLAIM_DATE_INVALID", "LPO date must be a date (yyyy-MM-dd).");
        if (!TryDate(req.AccidentDate, out var accidentDate))
            return GarageErrors.Validation("CLAIM_DATE_INVALID", "Accident date must be a date (yyyy-MM-dd).");
        // The mode is upper-cased before the check, so "exclusive" and "EXCLUSIVE" are the same
        // request. A null mode means no mode was asked for, and a later step fills it in.
        var requestedMode = Clean(req.ExcessVatMode)?.ToUpperInvariant();
        if (requestedMode is not null && !InsuranceExcessMath.IsMode(requestedMode))
            return GarageErrors.Validation("EXCESS_VAT_MODE_INVALID",
                "Excess VAT must be Excess + VAT (EXCLUSIVE) or Excess incl. VAT (INCLUSIVE).");
        // Only a negative excess is refused here. A null excess passes this check, and the
        // branches below decide whether null is allowed.
        if (req.ExcessAmount is < 0m)
            return GarageErrors.Validation("EXCESS_AMOUNT_INVALID", "The excess cannot be negative.");

        // Every early return inside the try disposes the transaction without a commit, so nothing
        // written before it is kept. A PostgreSQL deadlock (SQLSTATE 40P01) anywhere in the block
        // becomes the ConcurrentUpdate response instead of an exception.
        await using var conn = await db.OpenConnectionAsync(ct);
        try
        {
            await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            // Called inside the transaction before the job or its claim is read.
            await GarageJobLock.LockAsync(conn, tx, jobId, ct);
            // allowClosed is true, so LoadJobAsync can return a closed card. The status and
            // workflow checks that follow decide whether a claim may be saved.
            var loaded = await GarageEstimatesApi.LoadJobAsync(conn, tx, company, jobId, me, allowClosed: true, ct);
            if (loaded.Error is not null) return loaded.Error;
            var job = loaded.Job!;
            if (job.Status is not ("SUBMITTED" or "AMENDED"))
                return Conflict("JOB_NOT_OPEN", $"Job card {Display(job.DocNo)} is {job.Status.ToLowerInvariant()}; an insurance claim needs a submitted job card.");
            // A card closed for billing can no longer have its claim changed.
            if (GarageLineGuard.ClosedForBilling(job.WorkflowState, job.WorkflowTerminal))
                return Conflict("JOB_CLOSED",
                    $"Job {Display(job.DocNo)} is {job.WorkflowStateName ?? job.WorkflowState}; its claim can no longer be changed.");

            // Same-currency rule: an insurance job is in the company's base currency.
            var baseCurrency = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT btrim(base_currency) FROM company WHERE id = @CompanyId", new { CompanyId = company }, transaction: tx, cancellationToken: ct)))?.Trim() ?? "AED";
            // Job and base currency are both trimmed and compared without regard to case, so "aed
            // " matches "AED". If the company's base currency reads as null, the comparison uses
            // "AED".
            var currency = job.Currency.Trim();
            if (!string.Equals(currency, baseCurrency, StringComparison.OrdinalIgnoreCase))
                return GarageErrors.Validation("INSURANCE_CURRENCY",
                    $"Insurance jobs are in {baseCurrency} only; this job card is in {currency}.");

            // FOR UPDATE holds the claim row until commit, so the version check and the later
            // UPDATE see the same row. The dates are read back as text so they can be compared
            // directly with the request's dates.
            var existing = await conn.QuerySingleOrDefaultAsync<StoredClaim?>(new CommandDefinition(
                """
                SELECT id AS Id, insurer_party_id AS InsurerPartyId, policy_no AS PolicyNo, claim_no AS ClaimNo, lpo_no AS LpoNo,
                       lpo_date::text AS LpoDate, police_report_no AS PoliceReportNo, accident_date::text AS AccidentDate,
                       excess_amount AS ExcessAmount, excess_vat_mode AS ExcessVatMode, excess_item_id AS ExcessItemId,
                       excess_tax_code_id AS ExcessTaxCodeId, row_version AS RowVersion
                FROM garage_insurance_claim
                WHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted
                FOR UPDATE
                """, new { CompanyId = company, JobId = jobId }, transaction: tx, cancellationToken: ct));
            // A new claim must be sent with no row version. Sending one when no claim row exists
            // means the claim the client last saw has since been removed.
            if (existing is null && req.RowVersion is not null)
                return Conflict("ROW_VERSION_CONFLICT", "This claim was removed by someone else. Reload the job and try again.");
            // An amend must send back the stored version exactly. For example, a stored 7 with a
            // request carrying 6, or carrying no version at all, is refused.
            if (existing is not null && req.RowVersion != existing.RowVersion)
                return Conflict("ROW_VERSION_CONFLICT", "This claim was changed by someone else. Reload it and try again.");

            // Without price rights the amounts stay as stored: a payload that leaves them out or echoes the stored
            // values back is accepted, a different value is refused.
            Guid insurerId;
            decimal excessAmount;
            if (!canSeePrices)
            {
                if (existing is null)
                    return ApiErrors.Forbidden(PricesRequired("open an insurance claim"));
                // Each clause fires only when a value is given and differs from the stored one, so
                // a null insurer, excess or mode passes. && binds tighter than ||, so each pair is
                // tested on its own.
                if (req.InsurerPartyId is { } askedInsurer && askedInsurer != existing.InsurerPartyId
                    || req.ExcessAmount is { } askedExcess && askedExcess != existing.ExcessAmount
                    || (requestedMode is not null && requestedMode != existing.ExcessVatMode))
                    return ApiErrors.Forbidden("You can't change amounts on this account.");
                // From here on the stored mode stands in for the requested one. The lock
                // comparison and the split below then see no change to the VAT mode.
                requestedMode = existing.ExcessVatMode;          // keep the stored split
                (insurerId, excessAmount) = (existing.InsurerPartyId, existing.ExcessAmount);
            }
            else if (req.InsurerPartyId is not { } typedInsurer)
                return GarageErrors.Validation("INSURER_INVALID", "Choose an insurance company.");
            else if (req.ExcessAmount is not { } typedExcess)
                return GarageErrors.Validation("EXCESS_AMOUNT_INVALID", "Type the excess (0 if there is none).");
            else (insurerId, excessAmount) = (typedInsurer, typedExcess);

            // A job already invoiced to the customer can't take a new claim.
            var billed = existing is null && await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                """
                SELECT EXISTS (SELECT 1 FROM doc d
                               JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
                               JOIN doc_line sl ON sl.id = l.ref_line_id
                               JOIN doc sd ON sd.id = sl.doc_id AND sd.doc_type = 'JC'
                               WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type IN ('SI', 'PFI')
                                 AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted)
                """, new { CompanyId = company, JobId = jobId }, transaction: tx, cancellationToken: ct));
            // The query runs only for a new claim, because && short-circuits when a claim row
            // exists. It looks for a submitted or amended SI or PFI on this job with a live line
            // that refers to a JC line.
            if (billed) return Conflict("JOB_BILLED", "This job was already invoiced to the customer. Credit it first or ask your manager.");

            // Once a document locks the claim its numbers and amounts are fixed; only the notes stay editable.
            if (existing is not null)
            {
                // Any locking document puts the claim on the notes-only path below. Its document
                // numbers go into the refusal message.
                var locking = await GarageInsuranceClaims.LockingDocNosAsync(conn, tx, existing.Id, ct);
                if (locking.Count > 0)
                {
                    // Numbers are compared after Clean on both sides, so a stored value and a
                    // re-sent value that clean to the same text count as unchanged. A null
                    // requested mode also counts as unchanged.
                    var unchanged = insurerId == existing.InsurerPartyId
                                    && excessAmount == existing.ExcessAmount
                                    && (requestedMode is null || requestedMode == existing.ExcessVatMode)
                                    && policyNo == Clean(existing.PolicyNo) && claimNo == Clean(existing.ClaimNo)
                                    && lpoNo == Clean(existing.LpoNo) && policeNo == Clean(existing.PoliceReportNo)
                                    && lpoDate == existing.LpoDate && accidentDate == existing.AccidentDate;
                    if (!unchanged)
                        return Conflict("CLAIM_LOCKED", LockedMessage(locking));
                    // Only the notes and updated_by are written. Insurer, excess and split values
                    // stay as stored.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE garage_insurance_claim SET notes = @Notes, updated_by = @UserId WHERE id = @Id",
                        new { Notes = notes, UserId = user, Id = existing.Id }, transaction: tx, cancellationToken: ct));
                    // Commits and returns 200 without running the insurer, precision or duplicate
                    // checks, because nothing they guard has changed.
                    await tx.CommitAsync(ct);
                    return await RespondAsync(conn, company, jobId, me, StatusCodes.Status200OK, ct);
                }
            }

            // ── new claim, or an amend no document locks ──
            var insurer = await conn.QuerySingleOrDefaultAsync<(string Kind, bool GarageIsInsurer, bool IsActive)?>(new CommandDefinition(
                """
                SELECT kind, garage_is_insurer, is_active
                FROM party WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """, new { Id = insurerId, CompanyId = company }, transaction: tx, cancellationToken: ct));
            // An inactive insurer is accepted only when it is the one already stored on this
            // claim, so a deactivated insurer does not block amending its existing claims.
            var kept = existing is not null && existing.InsurerPartyId == insurerId;
            // The insurer row must exist in this company and not be deleted. It must be flagged as
            // insurer, be of kind CUSTOMER or BOTH, and not be the job's own customer. A failure
            // on any of these gives the same INSURER_INVALID message.
            if (insurer is not { GarageIsInsurer: true } || (!insurer.Value.IsActive && !kept)
                || insurer.Value.Kind is not ("CUSTOMER" or "BOTH")
                || job.PartyId is { } owner && insurerId == owner)
                return GarageErrors.Validation("INSURER_INVALID",
                    "Choose an insurance company: a customer marked as Insurer in the party master, and not the car's own customer.");

            // The excess is in the job's currency and carries that currency's precision.
            var decimals = await DecimalsAsync(conn, tx, currency, ct);
            // The excess is refused when rounding it to the currency's decimals changes it. With 2
            // decimals, 150.50 passes and 150.505 is refused.
            if (MoneyMath.Round(excessAmount, decimals) != excessAmount)
                return GarageErrors.Validation("EXCESS_AMOUNT_INVALID",
                    $"The excess can have at most {decimals} decimals in {currency}.");

            // A claim number keyed twice for the same insurer means the claim is already on another job card,
            // unless the request allows the duplicate.
            if (claimNo is not null && !req.AllowDuplicateClaimNo)
            {
                // The match ignores case through upper() on both sides and leaves out this job, so
                // re-saving the same claim never flags itself. When several jobs match, the
                // earliest by doc_date and then doc_no is the one reported.
                var dup = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    """
                    SELECT j.doc_no FROM garage_insurance_claim c JOIN doc j ON j.id = c.garage_job_id
                    WHERE c.company_id = @CompanyId AND c.insurer_party_id = @Insurer AND upper(c.claim_no) = upper(@ClaimNo)
                      AND c.garage_job_id <> @JobId AND NOT c.is_deleted
                    ORDER BY j.doc_date, j.doc_no LIMIT 1
                    """, new { CompanyId = company, Insurer = insurerId, ClaimNo = claimNo, JobId = jobId },
                    transaction: tx, cancellationToken: ct));
                if (dup is not null)
                    return Conflict("CLAIM_NO_DUPLICATE",
                        $"Claim {claimNo} is already on job {Display(dup)} for this insurance company.");
            }

            // Which item and tax code the excess carries: a new claim seeds them, an amend keeps the stored ones.
            // The VAT split defaults from the garage's insurance setting.
            Guid excessItemId;
            Guid excessTaxCodeId;
            decimal excessRate;
            var mode = requestedMode;
            // A new claim takes its item and tax code from the seeder. An amend keeps the stored
            // ones, so changing the seeded item later does not move existing claims.
            if (existing is null)
            {
                // A missing Item means the seeder could not supply the excess item. Its error code
                // and message are returned as a validation error.
                var excess = await GarageInsuranceSeeder.EnsureAsync(conn, tx, company, user, ct);
                if (excess.Item is null) return GarageErrors.Validation(excess.ErrorCode!, excess.ErrorMessage!);
                (excessItemId, excessTaxCodeId, excessRate) = (excess.Item.ItemId, excess.Item.TaxCodeId, excess.Item.TaxRate);
                // ??= only fills in a mode the request left out, so an explicit mode always wins
                // over the garage's default.
                mode ??= (await GarageInsuranceClaims.LoadSettingAsync(conn, tx, company, ct)).DefaultExcessVatMode;
            }
            else
            {
                (excessItemId, excessTaxCodeId) = (existing.ExcessItemId, existing.ExcessTaxCodeId);
                // The rate is read from the stored tax code at save time, so an amend splits the
                // excess at that code's current rate.
                excessRate = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                    "SELECT rate FROM tax_code WHERE id = @Id", new { Id = excessTaxCodeId }, transaction: tx, cancellationToken: ct));
                mode ??= existing.ExcessVatMode;
            }

            ExcessSplit split;
            // Only ArgumentOutOfRangeException from the split becomes a validation error that
            // includes its message. Any other exception leaves the method.
            try { split = InsuranceExcessMath.Split(excessAmount, mode, excessRate, decimals); }
            catch (ArgumentOutOfRangeException ex) { return GarageErrors.Validation("EXCESS_AMOUNT_INVALID", "The excess cannot be split: " + ex.Message); }

            // The insert and the update both use this one set of parameters, so the net, VAT,
            // rounding and gross written always come from the same split of the same amount and
            // mode.
            var args = new
            {
                CompanyId = company, JobId = jobId, Insurer = insurerId, PolicyNo = policyNo, ClaimNo = claimNo, LpoNo = lpoNo,
                LpoDate = lpoDate, PoliceNo = policeNo, AccidentDate = accidentDate, Currency = currency,
                ItemId = excessItemId, TaxCodeId = excessTaxCodeId, Amount = excessAmount, Mode = mode,
                Net = split.Net, Vat = split.Vat, Rounding = split.Rounding, Gross = split.Gross,
                Notes = notes, UserId = user
            };
            // The INSERT runs only when no claim row was found under FOR UPDATE. The ::date casts
            // turn the parsed date text into SQL dates.
            if (existing is null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO garage_insurance_claim
                      (company_id, garage_job_id, insurer_party_id, policy_no, claim_no, lpo_no, lpo_date, police_report_no,
                       accident_date, currency, excess_item_id, excess_tax_code_id, excess_amount, excess_vat_mode, excess_net,
                       excess_vat, excess_rounding, excess_gross, notes, updated_by)
                    VALUES (@CompanyId, @JobId, @Insurer, @PolicyNo, @ClaimNo, @LpoNo, @LpoDate::date, @PoliceNo,
                            @AccidentDate::date, @Currency, @ItemId, @TaxCodeId, @Amount, @Mode, @Net,
                            @Vat, @Rounding, @Gross, @Notes, @UserId)
                    """, args, transaction: tx, cancellationToken: ct));
            }
            else
            {
                // The row is matched by company and job, not by id. It is the row locked above,
                // and the WHERE clause carries the same not-deleted filter as the read.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE garage_insurance_claim
                    SET insurer_party_id = @Insurer, policy_no = @PolicyNo, claim_no = @ClaimNo, lpo_no = @LpoNo,
                        lpo_date = @LpoDate::date, police_report_no = @PoliceNo, accident_date = @AccidentDate::date,
                        currency = @Currency, excess_amount = @Amount, excess_vat_mode = @Mode, excess_net = @Net,
                        excess_vat = @Vat, excess_rounding = @Rounding, excess_gross = @Gross, notes = @Notes, updated_by = @UserId
                    WHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted
                    """, args, transaction: tx, cancellationToken: ct));
            }
            // Committing before RespondAsync means the response reads the saved claim.
            await tx.CommitAsync(ct);
            // 201 is returned only when this call created the claim. An amend returns 200.
            return await RespondAsync(conn, company, jobId, me, existing is null ? StatusCodes.Status201Created : StatusCodes.Status200OK, ct);
        }
        catch (PostgresException ex) when (ex.SqlState == "40P01") { return ConcurrentUpdate(); }
    }
}
