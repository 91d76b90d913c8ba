/*
 * Validates a receipt or payment voucher request and saves it as a single transaction-scoped
 * draft: a doc header plus one live doc_payment row, with any post-dated cheque registered
 * afterwards. BuildVoucherDraftAsync runs its checks in a fixed order: amount, currency, discount
 * tax, payment mode, party, date, bank account, cost, job and project centres, branch. It then
 * folds the cheque details, allocations and discount-tax settings into the extra JSON, and only
 * after that inserts the header or updates it in place. Every check returns an (empty id, error)
 * pair instead of throwing, so no row is written unless the whole request passes.
 * ResolveFixedAssetAccountForDraftAsync is a separate lookup that confirms an account code is a
 * Fixed Asset leaf before a draft is saved.
 */
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    // ─── VOUCHERS (RV / PV) ──────

    /// <summary>
    /// The shared insert logic of POST /api/rv and POST /api/pv: resolve the
    /// caller's document branch, the party and the payment mode, resolve the
    /// document currency, then write the doc header and the single doc_payment row.
    /// </summary>
    /// <param name="allowPostedUpdate">
    /// When true (the amendment path only) an existing SUBMITTED/AMENDED voucher is
    /// also updatable.
    /// </param>
    private static async Task<(Guid DocId, IResult? Error)> BuildVoucherDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        string docType, DocSubmitRequest req, CancellationToken ct,
        Guid? existingDocId = null, bool allowPostedUpdate = false,
        TalroriaUser? actor = null)
    {
        // A null, zero or negative amount is rejected here, before FieldLimits.Amount applies its
        // own limit check, so that helper is never given a value below one.
        if (req.Amount is null || req.Amount <= 0)
            return (Guid.Empty, ApiErrors.Validation("amount must be greater than zero."));
        // FieldLimits.Amount returns an error message or null, and the message is wrapped as a
        // validation error.
        string? amountError = FieldLimits.Amount("amount", req.Amount);
        if (amountError is not null)
            return (Guid.Empty, ApiErrors.Validation(amountError));

        // ON AMEND, a request that omits currency/fxRate means "leave them as they
        // are": resolving nothing and falling to base would silently rewrite a
        // foreign-currency voucher's currency, fx rate and doc-currency amount on
        // any such edit. Read the stored currency/fx_rate and pass them on instead.
        string? requestedCurrency = req.Currency;
        // These two locals start as the request's values and may be replaced from the stored row
        // below before currency resolution sees them.
        decimal? requestedFxRate = req.FxRate;
        // The stored values are used only when editing and only when the request leaves currency
        // blank; a new voucher with no currency goes straight to resolution.
        if (string.IsNullOrWhiteSpace(requestedCurrency) && existingDocId is not null)
        {
            StoredDocCurrencyRow? stored = await conn.QuerySingleOrDefaultAsync<StoredDocCurrencyRow>(
                new CommandDefinition("""
                    SELECT currency AS Currency, fx_rate AS FxRate
                    FROM doc
                    WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
                    """, new { DocId = existingDocId.Value, CompanyId = companyId }, tx, cancellationToken: ct));
            // A missing row or a blank stored currency leaves both values as requested, so
            // resolution proceeds as for a new voucher.
            if (stored is not null && !string.IsNullOrWhiteSpace(stored.Currency))
            {
                requestedCurrency = stored.Currency;
                // A fxRate sent without a currency still wins over the stored rate; only an absent
                // rate takes the stored one.
                requestedFxRate ??= stored.FxRate;
            }
        }

        (DocCurrencyContext fx, IResult? currencyError) = await ResolveDocCurrencyAsync(
            conn, tx, companyId, docType, requestedCurrency, requestedFxRate, ct);
        // The fx context that passes here supplies DocDecimals for every rounding below and the
        // base/foreign flag used by the cheque guard.
        if (currencyError is not null)
            return (Guid.Empty, currencyError);
        // The document amount is rounded to the document currency's own minor
        // unit — SAR to the halala, IQD to the dinar. On the base currency this
        // is a no-op, so every SAR voucher behaves exactly as before.
        var amount = Domain.MoneyMath.Round(req.Amount.Value, fx.DocDecimals);

        // The document's OWN settlement discount, rounded to the document currency.
        // 0/absent = a plain cash voucher, unchanged. A discount can never be negative.
        var settlementDiscount = Domain.MoneyMath.Round(req.Discount ?? 0, fx.DocDecimals);
        // The sign is checked after rounding, so a tiny negative that rounds to zero in the
        // document currency is accepted as zero.
        if (settlementDiscount < 0)
            return (Guid.Empty, ApiErrors.Validation("discount cannot be negative."));

        // MANUAL REF — trim, blank-safe, 50 chars. Only a request that names the key
        // stamps doc.manual_ref; a submit WITHOUT the key preserves an existing row's
        // reference.
        string? voucherManualRef = req.ManualRef is null
            ? null
            : NullIfBlank(req.ManualRef.Trim());
        // The length is measured after trimming, so surrounding spaces never count toward the
        // limit.
        if (voucherManualRef is not null && voucherManualRef.Length > OrderRefMaxLength)
            return (Guid.Empty, ApiErrors.Validation($"manualRef must be {OrderRefMaxLength} characters or fewer."));

        // Discount tax flow. Settlement discount (none) affects cash only and
        // leaves VAT untouched. discountTaxMode "before"/"after" is different: it
        // says the prices already include (after) or exclude (before) VAT, so the
        // late discount is netted of VAT and the VAT absorbs the reduction. It
        // needs a VAT rate (discountVatRate), stamped in the doc's extra for the
        // journal posting.
        string? discountTaxMode;
        decimal? discountVatRate;
        Domain.VoucherDiscountTax.TaxCodeRef? discountTaxCode;
        {
            string? rawMode = req.DiscountTaxMode;
            decimal? rawRate = req.DiscountVatRate;

            // The stored mode and rate are reloaded only when the request names neither key. If no
            // row matches, the default tuple (null, null) leaves the voucher with a settlement
            // discount.
            if (rawMode is null && rawRate is null && existingDocId is not null)
            {
                (string? Mode, decimal? Rate) stored =
                    await conn.QuerySingleOrDefaultAsync<(string? Mode, decimal? Rate)>(new CommandDefinition("""
                        SELECT extra->>'discountTaxMode' AS Mode, NULLIF(extra->>'discountVatRate', '')::numeric AS Rate
                        FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                        """, new { Id = existingDocId.Value, CompanyId = companyId }, tx, cancellationToken: ct));
                rawMode = stored.Mode;
                rawRate = stored.Rate;
            }

            // The mode is normalised first, so " After " becomes "after" and a blank or whitespace
            // mode counts as omitted.
            discountTaxMode = string.IsNullOrWhiteSpace(rawMode) ? null : rawMode.Trim().ToLowerInvariant();
            if (discountTaxMode is not (null or "before" or "after"))
                return (Guid.Empty, ApiErrors.Validation(
                    "discountTaxMode must be 'before', 'after' or omitted (settlement discount, VAT unchanged)."));
            // The range check applies even when the mode is omitted, so a stray rate of 150 fails
            // although it would otherwise go unused.
            if (rawRate is < 0 or > 100)
                return (Guid.Empty, ApiErrors.Validation("discountVatRate must be between 0 and 100."));

            discountVatRate = null;
            discountTaxCode = null;
            // A before/after mode with a zero discount stamps nothing: both locals stay null and
            // the extra gets no discount-tax keys.
            if (discountTaxMode is not null && settlementDiscount > 0)
            {
                // The pattern "is not > 0" matches null as well as zero or negative, so a rate of
                // 0 or a missing rate both fail here.
                if (rawRate is not > 0)
                    return (Guid.Empty, ApiErrors.Validation(
                        "discountVatRate (the VAT percent, above 0) is required when the discount is before or after tax; omit discountTaxMode for a settlement discount with no VAT effect."));

                // The rate is rounded to three places before the tax-code lookup, so 15.0004 is
                // matched and stamped as 15.000.
                discountVatRate = Math.Round(rawRate.Value, 3);
                // The rate MUST resolve to an existing standard-rated VAT code.
                discountTaxCode = await Domain.VoucherDiscountTax.ResolveTaxCodeAsync(conn, tx, discountVatRate.Value, ct);
                if (discountTaxCode is null)
                    return (Guid.Empty, Results.Json(
                        new ApiError("DISCOUNT_VAT_CODE", $"No active standard-rated VAT code has the rate {discountVatRate}%. Use a rate that exists in Tax Codes."),
                        statusCode: 422));
            }
        }

        // A voucher carries EITHER a reference number or, failing that, the cheque
        // number as its payment ref.
        string? refNo = string.IsNullOrWhiteSpace(req.Ref) ? (string.IsNullOrWhiteSpace(req.ChequeNo) ? null : req.ChequeNo.Trim()) : req.Ref.Trim();
        // After either branch below, mode holds the tender kind and modeId the master row.
        // resolvedModeCode is set only by the modeCode path, which is why later PDC guards also
        // test mode == "CHEQUE".
        string mode;
        Guid? modeId;
        string? resolvedModeCode = null;
        if (!string.IsNullOrWhiteSpace(req.ModeCode))
        {
            // The master path: resolved BY CODE, so a created mode reaches RV/PV,
            // not just recorded.
            string code = req.ModeCode.Trim().ToUpperInvariant();
            // The code is upper-cased before lookup. An unknown code and an inactive mode produce
            // the same UNKNOWN_MODE error.
            PaymentModesApi.PaymentModeRef? pm = await PaymentModesApi.FindByCodeAsync(conn, tx, companyId, code, ct);
            if (pm is null || !pm.IsActive)
                return (Guid.Empty, PaymentModesApi.Unprocessable("UNKNOWN_MODE",
                    $"modeCode '{code}' is not an active payment mode in this company."));
            // refNo here is already the Ref-or-cheque-number fallback, so a cheque number alone
            // satisfies a mode that requires a ref.
            if (pm.RequiresRef && refNo is null)
                return (Guid.Empty, PaymentModesApi.Unprocessable("REF_REQUIRED",
                    $"payment mode '{code}' requires a ref (card auth / transfer ref / cheque or coupon no)."));
            mode = pm.Kind;
            modeId = pm.Id;
            resolvedModeCode = code;
        }
        else
        {
            // A null mode becomes an empty string and fails the whitelist, so a request must name
            // either modeCode or one of the four legacy kinds.
            string rawMode = req.Mode?.Trim().ToUpperInvariant() ?? "";
            if (rawMode is not ("CASH" or "CARD" or "BANK" or "CHEQUE"))
                return (Guid.Empty, ApiErrors.Validation(docType + " needs modeCode (a payment-mode master code) or mode CASH, CARD, BANK or CHEQUE."));
            // The legacy resolver receives the rounded amount and refNo and returns both the kind
            // and the mode id.
            PaymentModesApi.ResolvedTender tender = await PaymentModesApi.ResolveLegacyTenderAsync(conn, tx, companyId, rawMode, amount, refNo, ct);
            mode = tender.Mode;
            modeId = tender.ModeId;
        }

        // Post-dated cheques are recorded and cleared in BASE — letting one in a
        // foreign currency would file base figures under an fx doc. Reject it until
        // PDC clearance is currency-aware. Cash and bank tenders are unaffected.
        // Both the PDC mode codes and the CHEQUE kind are checked.
        if (!fx.IsBaseCurrency
            && resolvedModeCode is "PDCIN" or "PDCOUT"
            || !fx.IsBaseCurrency && mode == "CHEQUE")
            return (Guid.Empty, PaymentModesApi.Unprocessable("PDC_CURRENCY",
                $"A post-dated cheque cannot yet be registered in {fx.Currency}; PDC clearance and bounce " +
                $"still post in {fx.BaseCurrency}. Use Cash or Bank for a {fx.Currency} {docType}."));

        (PartyRow? party, IResult? partyError) = await ResolvePartyAsync(conn, tx, companyId, req.PartyId, req.PartyCode, required: true, salesSide: docType == "RV", docType: docType, ct);
        // The party is resolved with required: true, sales side (a customer) only for RV, and its id is
        // used by the header and by the PDC registration at the end.
        if (partyError is not null)
            return (Guid.Empty, partyError);

        // THE DOCUMENT'S OWN DATE. Optional: an absent/blank date leaves
        // COALESCE(NULL, talroria_local_today(...)) exactly as before.
        (string? docDate, IResult? dateError) = ParseOptionalDate(req.Date, "date");
        // An unparsable date is rejected, while a null docDate is allowed and is handled by
        // COALESCE in the SQL below.
        if (dateError is not null)
            return (Guid.Empty, dateError);

        // The tender's BANK ACCOUNT — explicit bankAccountCode when given; null falls
        // back to the system default at post.
        (Guid? bankAccountId, string? resolvedBankAccountCode, IResult? bankError) =
            await ResolveBankAccountAsync(conn, tx, companyId, req.BankAccountCode, ct);
        // The resolved code goes into extra and the id onto the payment row.
        if (bankError is not null)
            return (Guid.Empty, bankError);

        // COST CENTRE (optional) — resolved + existence-checked against the master.
        (string? resolvedCostCenterCode, IResult? costCenterError) =
            await ResolveCostCenterCodeAsync(conn, tx, companyId, req.CostCenterCode, ct);
        if (costCenterError is not null)
            return (Guid.Empty, costCenterError);

        // JOB CENTRE (optional, distinct from the project centre).
        (string? resolvedJobCenterCode, IResult? jobCenterError) =
            await ResolveJobCenterCodeAsync(conn, tx, companyId, req.JobCenterCode, ct);
        if (jobCenterError is not null)
            return (Guid.Empty, jobCenterError);

        // PROJECT CENTRE (optional).
        (string? resolvedProjectCenterCode, IResult? projectCenterError) =
            await ResolveProjectCenterCodeAsync(conn, tx, companyId, req.ProjectCenterCode, ct);
        if (projectCenterError is not null)
            return (Guid.Empty, projectCenterError);

        // BuildDocExtra takes positional arguments; only the bank account and the three centre
        // codes are filled for a voucher, and every other slot is null.
        string extra = BuildDocExtra(
            resolvedCostCenterCode, null, null, null, null, resolvedBankAccountCode, null, null, null, resolvedJobCenterCode,
            resolvedProjectCenterCode);
        (string extraAfterCheque, string? chequeError) =
            ChequeDetails.Stamp(extra, req.ChequeNo, req.ChequeDate, req.Bank, req.Ref, resolvedModeCode);
        // ChequeDetails.Stamp receives the mode code as well as the cheque fields and returns
        // either the enriched JSON or a message, never both used.
        if (chequeError is not null)
            return (Guid.Empty, ApiErrors.Validation(chequeError));
        extra = extraAfterCheque;
        // The tender's mode and reference ride in extra beside the bank account code, where the
        // voucher register reads them; the payment row keeps its own copy.
        JsonObject tenderJson = JsonNode.Parse(extra)?.AsObject() ?? new JsonObject();
        tenderJson["mode"] = resolvedModeCode ?? mode;
        if (refNo is not null) tenderJson["reference"] = refNo;
        extra = tenderJson.ToJsonString();

        // VOUCHER ALLOCATIONS: an RV/PV may carry settlement allocations INSIDE the
        // voucher, stamped in extra->'allocations'.
        if (req.Allocations is { Count: > 0 })
        {
            // The extra is re-parsed so the allocations array can be added as a JSON value rather
            // than text; an existing "allocations" key is replaced, not merged.
            JsonObject ejson = JsonNode.Parse(extra)?.AsObject() ?? new JsonObject();
            JsonArray allArr = new();
            foreach (VoucherAllocationRequest ar in req.Allocations)
                allArr.Add(new JsonObject
                {
                    ["docId"] = ar.DocId.ToString(),
                    // Round to this voucher's own currency so the stamped allocation is exact
                    // money (no float dust).
                    ["amount"] = Domain.MoneyMath.Round(ar.Amount, fx.DocDecimals),
                });
            ejson["allocations"] = allArr;
            extra = ejson.ToJsonString();
        }

        // VOUCHER DISCOUNT TAX (discount before / after tax). The mode + the entered
        // VAT rate ride in extra for the journal posting. A post-dated cheque is
        // rejected until the PDC clearing entry can carry the same two legs.
        if (discountVatRate is not null)
        {
            decimal rate = discountVatRate.Value;
            // This guard sits after the mode resolution so it catches both the master PDC codes
            // and a legacy CHEQUE tender, in base currency as well as foreign.
            if (resolvedModeCode is "PDCIN" or "PDCOUT" || mode == "CHEQUE")
                return (Guid.Empty, PaymentModesApi.Unprocessable("PDC_DISCOUNT_BEFORE_TAX",
                    "A discount before or after tax cannot be used on a post-dated cheque yet (a bounce would not return the VAT). Use a settlement discount (no VAT effect), or Cash / Bank."));
            JsonObject ejson = JsonNode.Parse(extra)?.AsObject() ?? new JsonObject();
            // Both keys are written only when a VAT rate survived the checks above, that is, a
            // before/after mode with a positive discount.
            ejson["discountTaxMode"] = discountTaxMode;
            ejson["discountVatRate"] = rate;
            extra = ejson.ToJsonString();
        }

        // Notes take precedence over Remarks even if Remarks is non-blank, and a blank result is
        // stored as null.
        string? notes = NullIfBlank(req.Notes ?? req.Remarks);
        (Guid? branchId, IResult? branchError) =
            await FirstBranchIdAsync(conn, tx, companyId, ct, actor, req.BranchCode, existingDocId);
        if (branchError is not null)
            return (Guid.Empty, branchError);
        // Every write below shares this one argument object. The DRAFT-prefixed DocNo is only used
        // by the insert, because the update never touches doc_no. SetManualRef lets the SQL tell
        // an omitted manualRef (keep) from an empty one (clear).
        var headerArgs = new
        {
            CompanyId = companyId, BranchId = branchId, DocType = docType, DocNo = $"DRAFT-{Guid.NewGuid():N}",
            DocDate = docDate, PartyId = party!.Id, Amount = amount, Discount = settlementDiscount, ManualRef = voucherManualRef,
            SetManualRef = req.ManualRef is not null,
            // The document's own currency + historic exchange rate — both frozen
            // here at draft-save and on every later edit.
            Currency = fx.Currency, FxRate = fx.FxRate,
            Notes = notes, Extra = extra, UserId = userId,
            ExistingDocId = existingDocId, AllowPostedUpdate = allowPostedUpdate
        };

        // Saving an EXISTING draft updates it in place — the doc id and doc_no are
        // kept, so "saved" never produces a duplicate.
        Guid docId;
        // Everything above only reads and validates, so an early return up to this point has
        // written nothing.
        if (existingDocId is not null)
        {
            Guid updateDocId = existingDocId.Value;
            // Locked PDC rows block the edit: reject, never cascade.
            IResult? lockError = await RejectLockedPdcRowsAsync(conn, tx, companyId, updateDocId, ct);
            if (lockError is not null)
                return (Guid.Empty, lockError);
            // The new extra replaces the stored one except for two carried-over parts: the 'wf'
            // object, and for VAN-sourced docs the VAN identifiers. Because jsonb || lets the
            // right side win, those stored values override any same-named keys in the new extra,
            // and jsonb_strip_nulls drops VAN keys that were absent.
            int touched = await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE doc
                SET branch_id = @BranchId,
                    doc_date = COALESCE(@DocDate::date, doc_date),
                    party_id = @PartyId,
                    currency = @Currency,
                    fx_rate = @FxRate,
                    grand_total = @Amount,
                    doc_discount = @Discount,
                    manual_ref = CASE WHEN @SetManualRef THEN @ManualRef ELSE manual_ref END,
                    notes = @Notes,
                    extra = @Extra::jsonb || CASE WHEN extra->'wf' IS NOT NULL THEN jsonb_build_object('wf', extra->'wf') ELSE '{}'::jsonb END || CASE WHEN extra->>'source' = 'VAN' THEN jsonb_strip_nulls(jsonb_build_object(
                        'source', 'VAN', 'vanSessionId', extra->'vanSessionId', 'vanCommandId', extra->'vanCommandId',
                        'reservedDocNo', extra->'reservedDocNo', 'businessTimestamp', extra->'businessTimestamp')) ELSE '{}'::jsonb END,
                    updated_by = @UserId
                WHERE id = @ExistingDocId
                  AND company_id = @CompanyId
                  AND doc_type = @DocType
                  AND (status = 'DRAFT' OR (@AllowPostedUpdate AND status IN ('SUBMITTED', 'AMENDED')))
                  AND NOT is_deleted
                """, headerArgs, tx, cancellationToken: ct));
            // Zero rows means the id is missing, deleted, in another company, of the other doc
            // type, or in a status this call may not edit. All of these give the same message.
            if (touched == 0)
                return (Guid.Empty, ApiErrors.Validation(allowPostedUpdate
                    ? "document cannot be amended in its current state."
                    : "doc is not DRAFT; only a DRAFT can be saved."));

            // Every live payment row of the doc is soft-deleted and one fresh row is inserted
            // below, so the doc always ends with exactly one live payment.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE doc_payment
                SET is_deleted = true, updated_by = @UserId
                WHERE doc_id = @DocId AND NOT is_deleted
                """, new { DocId = updateDocId, UserId = userId }, tx, cancellationToken: ct));
            // Only PDC rows still REGISTERED are soft-deleted; RegisterVoucherPdcAsync below then
            // registers again from the current request.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE pdc
                SET is_deleted = true, updated_by = @UserId
                WHERE doc_id = @DocId
                  AND company_id = @CompanyId
                  AND status = 'REGISTERED'
                  AND NOT is_deleted
                """, new { DocId = updateDocId, CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));
            docId = updateDocId;
        }
        else
        {
            // A new header always starts as DRAFT, and a missing date falls back to
            // talroria_local_today for the company.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id,
                   currency, fx_rate, grand_total, doc_discount, manual_ref, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT', @PartyId,
                   @Currency, @FxRate, @Amount, @Discount, @ManualRef, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """, headerArgs, tx, cancellationToken: ct));
        }

        // The payment carries the full rounded amount; the settlement discount lives only on the
        // header's doc_discount.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO doc_payment (doc_id, mode, amount, ref_no, pdc_due_date, bank_account_id, mode_id, updated_by)
            VALUES (@DocId, @Mode, @Amount, @RefNo, @PdcDueDate::date, @BankAccountId, @ModeId, @UserId)
            """, new
        {
            DocId = docId, Mode = mode, Amount = amount, RefNo = refNo,
            BankAccountId = bankAccountId, ModeId = modeId,
            // The cheque date, when given, rides as the payment's due date.
            PdcDueDate = string.IsNullOrWhiteSpace(req.ChequeDate) ? null : req.ChequeDate.Trim(),
            UserId = userId
        }, tx, cancellationToken: ct));

        // This runs for both the insert and the update path, after the payment row exists. The
        // registration helper gets the mode, the mode code and the cheque fields and returns an
        // error or null.
        IResult? pdcError = await PdcApi.RegisterVoucherPdcAsync(
            conn, tx, companyId, userId, docType, docId, party.Id,
            amount, mode, resolvedModeCode, req.ChequeNo, req.ChequeDate, req.Bank, ct);
        if (pdcError is not null)
            return (Guid.Empty, pdcError);

        // The returned id is the existing one on an update and the database-generated one on an
        // insert.
        return (docId, null);
    }

    /// <summary>
    /// THE FIXED-ASSET-PURCHASE FAIL-LOUD FENCE, applied at DRAFT SAVE so a bad
    /// account fails fast. Resolves the passed account CODE to its FixedAsset,
    /// non-group leaf in THIS company, returning its canonical casing. No such
    /// account → a validation error naming the code.
    /// </summary>
    private static async Task<(string? ResolvedCode, IResult? Error)> ResolveFixedAssetAccountForDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? accountCode,
        CancellationToken ct)
    {
        // A null result from the normaliser is treated as no code given, so a blank code fails
        // with the "required" message rather than a lookup miss.
        string? code = NormalizePostingCodeOrNull(accountCode);
        if (code is null)
            return (null, ApiErrors.Validation(
                "accountCode (the Fixed Asset account to debit) is required."));

        // The stored code is upper-cased for the match while the returned value keeps its stored
        // casing. Inactive accounts also match when the session setting talroria.allow_inactive
        // equals 'ALL'. current_setting with missing_ok true yields null when the setting is
        // unset, and COALESCE turns that into an empty string, so such accounts are then excluded.
        string? resolved = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT code
            FROM account
            WHERE company_id = @CompanyId AND UPPER(code) = @Code AND account_type = 'FixedAsset'
              AND NOT is_group AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
            """, new { CompanyId = companyId, Code = code }, tx, cancellationToken: ct));

        // A null scalar covers every miss: an unknown code, a group account, a non-FixedAsset
        // type, a deleted row or an excluded inactive one.
        return resolved is null
            ? (null, ApiErrors.Validation(
                $"accountCode '{code}' is not an active Fixed Asset account in this company's chart."))
            : (resolved, null);
    }

}
