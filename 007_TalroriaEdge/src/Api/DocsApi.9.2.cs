/*
 * Creates a new receipt or payment voucher draft, or rewrites an existing one, inside the caller's
 * connection and transaction. The request is checked and resolved in order: amount, currency,
 * discount, refs, payment mode, party, date, bank account and analysis centers. Only then are the
 * doc header, one doc_payment row and any post-dated cheque written. The method returns (docId,
 * null) on success, or (Guid.Empty, error) at the first failed check. Writes already made in tx
 * are not undone here, so the caller must roll back when an error comes back.
 */
using System.Security.Cryptography;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;
using System.Text.Json.Nodes;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    // ── Voucher drafting (receipt / payment drafts) ──

        private static async Task<(Guid docId, IResult? error)> BuildVoucherDraftAsync(
            NpgsqlConnection conn,
            NpgsqlTransaction tx,
            Guid companyId,
            Guid userId,
            string docType,
            DocSubmitRequest req,
            CancellationToken ct,
            Guid? existingDocId = null,
            bool allowPostedUpdate = false,
            TalroriaUser? actor = null)
        {
            // A missing amount, zero or a negative value is rejected here, before any database
            // access.
            if (req.Amount is not { } rawAmount || rawAmount <= 0)
                return (Guid.Empty, ApiErrors.Validation("amount must be greater than zero."));
            // Checks the amount against the shared field limits while it is still unrounded; a
            // non-null message means it is out of range.
            var amountError = FieldLimits.Amount("amount", rawAmount);
            if (amountError is not null)
                return (Guid.Empty, ApiErrors.Validation(amountError));

            // Foreign-currency capability. currency/fxRate default to the base currency. An UPDATE of an
            // existing draft that omits currency keeps the doc's own currency and rate rather than silently
            // reverting a USD draft to AED.
            var requestedCurrency = req.Currency;
            var requestedFxRate = req.FxRate;
            // Applies only to an update that sends no currency; a create with no currency goes
            // straight to ResolveDocCurrencyAsync.
            if (string.IsNullOrWhiteSpace(requestedCurrency) && existingDocId is { } priorDocId)
            {
                // Scoped to the company and to live rows, so a deleted doc or one from another
                // company gives null and adds nothing.
                var priorDoc = await conn.QuerySingleOrDefaultAsync<StoredDocCurrencyRow>(
                    new CommandDefinition("""
                        SELECT currency AS Currency, fx_rate AS FxRate
                        FROM doc
                        WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
                        """, new { DocId = priorDocId, CompanyId = companyId },
                        transaction: tx, cancellationToken: ct));
                if (priorDoc is not null && !string.IsNullOrWhiteSpace(priorDoc.Currency))
                {
                    requestedCurrency = priorDoc.Currency;
                    // An fxRate sent in the request wins; the stored rate is used only when the
                    // request has none.
                    requestedFxRate ??= priorDoc.FxRate;
                }
            }

            // Resolves currency, rate, base currency and decimal places; later rounding and the
            // PDC check rely on its result.
            var (fx, fxError) = await ResolveDocCurrencyAsync(
                conn, tx, companyId, docType, requestedCurrency, requestedFxRate, ct);
            if (fxError is not null)
                return (Guid.Empty, fxError);

            // The amount is rounded to the doc currency's decimal places, so the header and
            // payment row hold the same rounded value.
            var amount = MoneyMath.Round(rawAmount, fx.DocDecimals);
            // An absent discount counts as 0. It is rounded before the sign check and stored as
            // doc_discount; it is not subtracted from the payment amount.
            var settlementDiscount = MoneyMath.Round(req.Discount ?? 0m, fx.DocDecimals);
            if (settlementDiscount < 0)
                return (Guid.Empty, ApiErrors.Validation("discount cannot be negative."));
            // Null means manualRef was not sent, and the stored value is kept on update. Blank or
            // whitespace becomes null and clears it, because SetManualRef below is still true.
            var voucherManualRef = req.ManualRef is null ? null : NullIfBlank(req.ManualRef.Trim());
            if (voucherManualRef is not null && voucherManualRef.Length > OrderRefMaxLength)
                return (Guid.Empty, ApiErrors.Validation(
                    $"manualRef must be {OrderRefMaxLength} characters or fewer."));
            // Ref wins over chequeNo; when both are blank refNo is null, which fails any mode with
            // RequiresRef.
            var refNo = !string.IsNullOrWhiteSpace(req.Ref)
                ? req.Ref.Trim()
                : string.IsNullOrWhiteSpace(req.ChequeNo) ? null : req.ChequeNo.Trim();

            // Mode resolution: a PaymentMode master CODE is authoritative -- mode, ref/PDC discipline,
            // and a clearing account all come from the master. Else the legacy CASH|CARD|BANK|CHEQUE
            // tender set, unchanged from before the payment-mode master existed. Both resolve to the
            // doc_payment kind plus an optional mode master id, so every mode in a voucher is a row in
            // one extensible table from day one.
            string? resolvedModeCode = null;
            string mode;
            Guid? modeId;
            // When both are sent, a master code takes precedence and the legacy mode field is
            // ignored.
            if (!string.IsNullOrWhiteSpace(req.ModeCode))
            {
                var code = req.ModeCode.Trim().ToUpperInvariant();
                var modeRef = await PaymentModesApi.FindByCodeAsync(conn, tx, companyId, code, ct);
                // Unknown and inactive codes give the same UNKNOWN_MODE error.
                if (modeRef is null || !modeRef.IsActive)
                    return (Guid.Empty, PaymentModesApi.Unprocessable("UNKNOWN_MODE",
                        $"modeCode '{code}' is not an active payment mode in this company."));
                if (modeRef.RequiresRef && refNo is null)
                    return (Guid.Empty, PaymentModesApi.Unprocessable("REF_REQUIRED",
                        $"payment mode '{code}' requires a ref (card auth / transfer ref / cheque or coupon no)."));
                mode = modeRef.Kind;  // always an existing kind value -- the master links a kind
                modeId = modeRef.Id;
                resolvedModeCode = code;
            }
            else
            {
                // Input is trimmed and upper-cased, so " cash " is accepted as CASH.
                var legacyMode = req.Mode?.Trim().ToUpperInvariant();
                // The pattern also rejects null, so a request with neither modeCode nor mode fails
                // here.
                if (legacyMode is not ("CASH" or "CARD" or "BANK" or "CHEQUE"))
                    return (Guid.Empty, ApiErrors.Validation(
                        $"{docType} needs modeCode (a payment-mode master code) or mode CASH, CARD, BANK or CHEQUE."));
                // Maps the legacy tender to a kind and an optional mode id; amount and refNo are
                // passed in for that lookup.
                var legacyTender = await PaymentModesApi.ResolveLegacyTenderAsync(
                    conn, tx, companyId, legacyMode, amount, refNo, ct);
                mode = legacyTender.Mode;
                modeId = legacyTender.ModeId;
            }

            // PDC dated cheques book their own base-currency clearance/bounce journals -- there is no
            // foreign-currency PDC accounting yet. Block the pair explicitly rather than silently
            // booking mismatched base-currency entries against a foreign-currency receipt.
            bool blocksPdcOnForeignCurrency = !fx.IsBaseCurrency
                && (resolvedModeCode is "PDCIN" or "PDCOUT" || mode == "CHEQUE");
            // For example, a USD receipt with mode CHEQUE or code PDCIN is rejected, while the
            // same voucher in the base currency passes.
            if (blocksPdcOnForeignCurrency)
                return (Guid.Empty, PaymentModesApi.Unprocessable("PDC_CURRENCY",
                    $"A post-dated cheque cannot yet be registered in {fx.Currency}; PDC clearance and bounce " +
                    $"still post in {fx.BaseCurrency}. Use Cash or Bank for a {fx.Currency} {docType}."));
            // customersOnly is set only for RV, so a receipt must name a customer; other types may
            // also fall back to a default supplier.
            var (party, partyError) = await ResolvePartyAsync(conn, tx, companyId, req.PartyId, req.PartyCode,
                defaultSupplier: true, customersOnly: docType == "RV", docType: docType, ct: ct);
            if (partyError is not null) return (Guid.Empty, partyError);
            // A missing date stays null, and the SQL later replaces it with
            // talroria_local_today().
            var (docDate, docDateError) = ParseOptionalDate(req.Date, "date");
            if (docDateError is not null) return (Guid.Empty, docDateError);

            // Each lookup below returns the resolved code or an error; the first error ends the
            // call, before any write.
            var (bankAccountId, resolvedBankAccountCode, bankError) = await ResolveBankAccountAsync(
                conn, tx, companyId, req.BankAccountCode, ct);
            if (bankError is not null) return (Guid.Empty, bankError);
            var (resolvedCostCenterCode, costCenterError) = await ResolveCostCenterCodeAsync(
                conn, tx, companyId, req.CostCenterCode, ct);
            if (costCenterError is not null) return (Guid.Empty, costCenterError);
            var (resolvedJobCenterCode, jobCenterError) = await ResolveJobCenterCodeAsync(
                conn, tx, companyId, req.JobCenterCode, ct);
            if (jobCenterError is not null) return (Guid.Empty, jobCenterError);
            var (resolvedProjectCenterCode, projectCenterError) = await ResolveProjectCenterCodeAsync(
                conn, tx, companyId, req.ProjectCenterCode, ct);
            if (projectCenterError is not null) return (Guid.Empty, projectCenterError);
            // Builds the extra JSON from the resolved codes; allocations are merged into it below
            // when present.
            var extra = BuildDocExtra(costCenterCode: resolvedCostCenterCode,
                bankAccountCode: resolvedBankAccountCode, jobCenterCode: resolvedJobCenterCode,
                projectCenterCode: resolvedProjectCenterCode);
            // Each allocation becomes {docId, amount}, with the amount rounded to the doc
            // decimals. If extra parses to JSON null, a fresh object is used.
            if (req.Allocations is { Count: > 0 })
            {
                var api = JsonNode.Parse(extra)?.AsObject() ?? new JsonObject();
                var allocations = new JsonArray();
                foreach (var allocation in req.Allocations)
                {
                    allocations.Add(new JsonObject
                    {
                        ["docId"] = allocation.DocId.ToString(),
                        ["amount"] = MoneyMath.Round(allocation.Amount, fx.DocDecimals)
                    });
                }
                api["allocations"] = allocations;
                extra = api.ToJsonString();
            }

            // The notes column carries the free-text narration of the voucher.
            var notes = NullIfBlank(req.Notes ?? req.Remarks);
            // Every company has at least its seeded HEAD OFFICE branch; transactions post under it.
            var (branchId, branchError) = await FirstBranchIdAsync(conn, tx, companyId, ct, actor);
            if (branchError is not null) return (Guid.Empty, branchError);

            // One argument object serves both the UPDATE and the INSERT. DocNo is a unique DRAFT-
            // placeholder of 32 hex digits and is used only on insert, so an update keeps the
            // existing doc_no.
            var headerArgs = new
            {
                CompanyId = companyId, BranchId = branchId, DocType = docType,
                DocNo = $"DRAFT-{Guid.NewGuid():N}", DocDate = docDate, PartyId = party.Id,
                Amount = amount, Discount = settlementDiscount, ManualRef = voucherManualRef,
                SetManualRef = req.ManualRef is not null,
                Currency = fx.Currency, FxRate = fx.FxRate,
                Notes = notes, Extra = extra, UserId = userId, ExistingDocId = existingDocId,
                AllowPostedUpdate = allowPostedUpdate
            };
            Guid docId;
            if (existingDocId is { } updateDocId)
            {
                // Runs before the header UPDATE, so a rejected save changes nothing in tx.
                var pdcRowsError = await RejectLockedPdcRowsAsync(conn, tx, companyId, updateDocId, ct);
                if (pdcRowsError is not null) return (Guid.Empty, pdcRowsError);
                // Matches only a live doc of the same company and doc type. It must be DRAFT, or
                // SUBMITTED or AMENDED when allowPostedUpdate is set.
                var updated = await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE doc
                    SET branch_id = @BranchId,
                        doc_date = COALESCE(@DocDate::date, talroria_local_today()),
                        party_id = @PartyId,
                        currency = @Currency,
                        fx_rate = @FxRate,
                        grand_total = @Amount,
                        doc_discount = @Discount,
                        manual_ref = CASE WHEN @SetManualRef THEN @ManualRef ELSE manual_ref END,
                        notes = @Notes,
                        extra = @Extra::jsonb,
                        updated_by = @UserId
                    WHERE id = @ExistingDocId
                      AND company_id = @CompanyId
                      AND doc_type = @DocType
                      AND (status = 'DRAFT' OR (@AllowPostedUpdate AND status IN ('SUBMITTED', 'AMENDED')))
                      AND NOT is_deleted
                    """, headerArgs, transaction: tx, cancellationToken: ct));
                // Zero rows covers a missing or deleted doc, a different doc type and a disallowed
                // status alike; the message depends only on allowPostedUpdate.
                if (updated is 0)
                {
                    return (Guid.Empty, ApiErrors.Validation(allowPostedUpdate
                        ? "document cannot be amended in its current state."
                        : "doc is not DRAFT; only a DRAFT can be saved."));
                }
                // All live payment rows are soft-deleted, so after the save the doc's only live
                // row is the one inserted below.
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE doc_payment
                    SET is_deleted = true, updated_by = @UserId
                    WHERE doc_id = @DocId AND NOT is_deleted
                    """, new { DocId = updateDocId, UserId = userId },
                    transaction: tx, cancellationToken: ct));
                // Only REGISTERED cheques of this doc are soft-deleted; the registration below
                // recreates one when the mode still needs it. Rows in other statuses are left
                // untouched.
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE pdc
                    SET is_deleted = true, updated_by = @UserId
                    WHERE doc_id = @DocId
                      AND company_id = @CompanyId
                      AND status = 'REGISTERED'
                      AND NOT is_deleted
                    """, new { DocId = updateDocId, CompanyId = companyId, UserId = userId },
                    transaction: tx, cancellationToken: ct));
                docId = updateDocId;
            }
            else
            {
                // A new voucher always starts as DRAFT; its id comes back from RETURNING.
                docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                    INSERT INTO doc
                      (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id,
                       currency, fx_rate, grand_total, doc_discount, manual_ref, notes, extra, updated_by)
                    VALUES
                      (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT', @PartyId,
                       @Currency, @FxRate, @Amount, @Discount, @ManualRef, @Notes, @Extra::jsonb, @UserId)
                    RETURNING id
                    """, headerArgs, transaction: tx, cancellationToken: ct));
            }

            // The payment carries the full rounded amount, the same value as grand_total. A blank
            // chequeDate becomes null; otherwise its text is cast to date by the database.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO doc_payment (doc_id, mode, amount, ref_no, pdc_due_date, bank_account_id, mode_id, updated_by)
                VALUES (@DocId, @Mode, @Amount, @RefNo, @PdcDueDate::date, @BankAccountId, @ModeId, @UserId)
                """, new
            {
                DocId = docId,
                Mode = mode,
                Amount = amount,
                RefNo = refNo,
                PdcDueDate = string.IsNullOrWhiteSpace(req.ChequeDate) ? null : req.ChequeDate.Trim(),
                BankAccountId = bankAccountId,
                // The kind already lands in `mode`; the master tag makes the tender extensible and
                // reportable by name without disturbing any existing report that reads doc_payment.mode.
                ModeId = modeId,
                UserId = userId
            }, transaction: tx, cancellationToken: ct));

            // Runs last because it needs the final docId and mode. An error here comes back after
            // the header and payment writes, which stay in tx until the caller rolls back.
            var pdcError = await PdcApi.RegisterVoucherPdcAsync(
                conn, tx, companyId, userId,
                docType, docId, party.Id, amount, mode, resolvedModeCode,
                req.ChequeNo, req.ChequeDate, req.Bank, ct);
            if (pdcError is not null) return (Guid.Empty, pdcError);

            // On success docId is either the new row's id or the updated existingDocId.
            return (docId, null);
        }
}
