/*
 * Validates a request to create or re-save an advance document and writes it as a doc row plus one
 * doc_payment row, all inside the caller's connection and transaction. Checks run one after
 * another, and the first failure returns (Guid.Empty, error): amount, currency, payment mode,
 * party, date, bank account, cost, job and project centres, asset or job link, tax code, and the
 * limit of any linked order. Only after every check passes does the code write to the database. It
 * updates an existing document in place, or inserts a new DRAFT, and then replaces the payment
 * lines.
 */
using Dapper;
using Npgsql;
using System.Linq;
using System.Text.Json;
using Talroria.Contracts;
using Talroria.Edge.Domain;


namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// ADR documents are treated as customer advances and any other docType as supplier advances.
    /// This decides the party lookup flag, the glKind stored in extra and the default notes.
    /// </summary>
    private static async Task<(Guid DocId, IResult? Error)> BuildAdvanceDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid userId, string docType,
        DocSubmitRequest req, CancellationToken ct,
        Guid? existingDocId = null, bool allowPostedUpdate = false, Security.TalroriaUser? actor = null)
    {
        // The null case is excluded here, so the cast on the next line cannot fail.
        if (req.Amount is null or <= 0)
            return (Guid.Empty, ApiErrors.Validation("amount must be greater than zero."));
        var rawAmount = (decimal)req.Amount;
        var amountError = FieldLimits.Amount("amount", rawAmount);
        if (amountError is not null)
            return (Guid.Empty, ApiErrors.Validation(amountError));

        var requestedCurrency = req.Currency;
        var requestedFxRate = req.FxRate;
        // When an existing document is re-saved without a currency, the stored currency is reused.
        // The stored rate is taken only if the request gave no FxRate. If no stored row or
        // currency is found, the request's blank values are passed on as they are.
        if (string.IsNullOrWhiteSpace(requestedCurrency) && existingDocId is not null)
        {
            var storedCurrency = await conn.QuerySingleOrDefaultAsync<StoredDocCurrencyRow>(
                new CommandDefinition("""
SELECT currency AS Currency, fx_rate AS FxRate
FROM doc
WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
""", new { DocId = existingDocId.Value, CompanyId = companyId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            if (storedCurrency is not null && !string.IsNullOrWhiteSpace(storedCurrency.Currency))
            {
                requestedCurrency = storedCurrency.Currency;
                requestedFxRate ??= storedCurrency.FxRate;
            }
        }

        var (fx, currencyError) = await ResolveDocCurrencyAsync(
            conn, tx, companyId, docType, requestedCurrency, requestedFxRate, ct);
        if (currencyError is not null)
            return (Guid.Empty, currencyError);

        // The amount is checked again after rounding to the document currency's decimals, because
        // a tiny amount can round to zero, e.g. 0.004 with two decimals gives 0.00.
        var amount = MoneyMath.Round(rawAmount, fx.DocDecimals);
        if (amount <= 0)
            return (Guid.Empty, ApiErrors.Validation("amount must be greater than zero."));
        var modeCode = NormalizeCodeOrNull(req.ModeCode);
        // Post-dated cheque modes are refused for advances, whichever way the mode was supplied.
        if (modeCode is "PDCIN" or "PDCOUT")
            return (Guid.Empty, ApiErrors.Validation("Advance PDC posting is not enabled here; use Receipt/Payment Voucher PDC and clear it from PDC Management."));
        var refNo = NullIfBlank(req.Ref);
        string? resolvedModeCode = null;
        string mode;
        Guid? modeId;
        // A modeCode must name an active payment-mode master, and it also needs a ref when that
        // mode requires one. The mode's Kind is what the payment row records.
        if (modeCode is not null)
        {
            var mr = await PaymentModesApi.FindByCodeAsync(conn, tx, companyId, modeCode, ct);
            if (mr is null || !mr.IsActive)
                return (Guid.Empty, PaymentModesApi.Unprocessable("UNKNOWN_MODE",
                    $"modeCode '{modeCode}' is not an active payment mode in this company."));
            if (mr.RequiresRef && refNo is null)
                return (Guid.Empty, PaymentModesApi.Unprocessable("REF_REQUIRED",
                    $"payment mode '{modeCode}' requires a ref (card auth / transfer ref / cheque or coupon no)."));
            mode = mr.Kind; modeId = mr.Id; resolvedModeCode = modeCode;
        }
        else
        {
            // The older path accepts only the four tender words. resolvedModeCode stays null here,
            // so extra.modeCode is null for these saves.
            var modeUpper = req.Mode?.Trim().ToUpperInvariant();
            if (modeUpper is not ("CASH" or "CARD" or "BANK" or "CHEQUE"))
                return (Guid.Empty, ApiErrors.Validation($"{docType} needs modeCode (a payment-mode master code) or mode CASH, CARD, BANK or CHEQUE."));
            var resolved = await PaymentModesApi.ResolveLegacyTenderAsync(
                conn, tx, companyId, modeUpper!, amount, refNo, ct, 2);
            mode = resolved.Mode; modeId = resolved.ModeId;
        }

        var (party, partyError) = await ResolvePartyAsync(conn, tx, companyId,
            req.PartyId, req.PartyCode, true, docType == "ADR", docType, ct);
        if (partyError is not null) return (Guid.Empty, partyError);

        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return (Guid.Empty, dateError);

        // The bank account id goes on the payment row, while the resolved code goes into extra.
        var (bankAccountId, resolvedBankAccountCode, bankError) =
            await ResolveBankAccountAsync(conn, tx, companyId, req.BankAccountCode, ct);
        if (bankError is not null) return (Guid.Empty, bankError);

        var (resolvedCostCenterCode, costError) =
            await ResolveCostCenterCodeAsync(conn, tx, companyId, req.CostCenterCode, ct);
        if (costError is not null) return (Guid.Empty, costError);

        var (resolvedJobCenterCode, jobCenterError) =
            await ResolveJobCenterCodeAsync(conn, tx, companyId, req.JobCenterCode, ct);
        if (jobCenterError is not null) return (Guid.Empty, jobCenterError);

        var (resolvedProjectCenterCode, projectCenterError) =
            await ResolveProjectCenterCodeAsync(conn, tx, companyId, req.ProjectCenterCode, ct);
        if (projectCenterError is not null) return (Guid.Empty, projectCenterError);

        var (advanceAssetId, advanceJobId, advanceLinkError) =
            await ResolveLinkAsync(conn, tx, req, docType, companyId, party.Id, actor, ct);
        if (advanceLinkError is not null) return (Guid.Empty, advanceLinkError);

        // When an ADR edit carries no job link, the job stored on the document is used, so the
        // job-centre check below still applies to it.
        if (advanceJobId is null && docType == "ADR" && existingDocId is not null)
        {
            advanceJobId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT garage_job_id FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = existingDocId.Value, CompanyId = companyId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        }

        if (advanceJobId is not null)
        {
            // A linked job decides the job centre and replaces the centre the request supplied, or
            // an error is returned.
            var (resolvedJobCenter, jobCentreError) = await ResolveLinkedJobCentreAsync(
                conn, tx, companyId, advanceJobId.Value, resolvedJobCenterCode, "advance", ct);
            if (jobCentreError is not null) return (Guid.Empty, jobCentreError);
            resolvedJobCenterCode = resolvedJobCenter;
        }

        var (taxCode, taxError) = await ResolveAdvanceTaxCodeForDraftAsync(conn, tx, req.TaxCode, ct);
        if (taxError is not null) return (Guid.Empty, taxError);
        // An advance linked to a sales order or quotation must fit in what the order still has room for.
        if (await AdvanceOrderLink.ValidateOnSaveAsync(conn, tx, companyId, docType, req.RefDocId, party.Id, fx.Currency,
                amount, taxCode, existingDocId, fx.DocDecimals, ct) is { } linkError)
            return (Guid.Empty, linkError);

        var sideGl = docType == "ADR" ? "CUSTOMER" : "SUPPLIER";
        // The extra JSON stores the resolved codes, with nulls for anything not supplied. It is
        // written whole on every save, so values from an earlier save are not merged in.
        var extra = JsonSerializer.Serialize(new
        {
            glKind = sideGl,
            advanceKind = "ADVANCE",
            modeCode = resolvedModeCode,
            bankAccountCode = resolvedBankAccountCode,
            costCenterCode = resolvedCostCenterCode,
            jobCenterCode = resolvedJobCenterCode,
            projectCenterCode = resolvedProjectCenterCode,
            taxCode,
            refNo,
        }, WebJson);

        // Notes take priority over Remarks. A blank value falls back to the default text for the
        // side.
        var notes = NullIfBlank(req.Notes ?? req.Remarks) ??
                    (sideGl == "CUSTOMER" ? "Customer advance received" : "Supplier advance paid");

        var (branchId, branchError) = await FirstBranchIdAsync(conn, tx, companyId, ct, actor);
        if (branchError is not null) return (Guid.Empty, branchError);

        var draftParams = new
        {
            CompanyId = companyId,
            BranchId = branchId,
            DocType = docType,
            DocNo = $"DRAFT-{Guid.NewGuid():N}",
            DocDate = docDate,
            PartyId = party.Id,
            Amount = amount,
            Currency = fx.Currency,
            FxRate = fx.FxRate,
            Notes = notes,
            Extra = extra,
            UserId = userId,
            ExistingDocId = existingDocId,
            AllowPostedUpdate = allowPostedUpdate,
            AssetId = advanceAssetId,
            ServiceOrderId = advanceJobId,
            RefDocId = req.RefDocId,
        };

        Guid docId;
        if (existingDocId is not null)
        {
            // The update matches only the same company, doc type and a non-deleted row. It needs
            // DRAFT status unless allowPostedUpdate also allows SUBMITTED or AMENDED. A null date
            // becomes the local today. Asset and job links are kept when none is given, but
            // ref_doc_id is always overwritten, even with null.
            var updated = await conn.ExecuteAsync(new CommandDefinition("""
UPDATE doc
SET branch_id = @BranchId,
    doc_date = COALESCE(@DocDate::date, talroria_local_today()),
    party_id = @PartyId,
    currency = @Currency,
    fx_rate = @FxRate,
    grand_total = @Amount,
    notes = @Notes,
    extra = @Extra::jsonb,
    garage_vehicle_id = COALESCE(@AssetId::uuid, garage_vehicle_id),
    garage_job_id = COALESCE(@ServiceOrderId::uuid, garage_job_id),
    ref_doc_id = @RefDocId,
    updated_by = @UserId
WHERE id = @ExistingDocId
  AND company_id = @CompanyId
  AND doc_type = @DocType
  AND (status = 'DRAFT' OR (@AllowPostedUpdate AND status IN ('SUBMITTED', 'AMENDED')))
  AND NOT is_deleted
""", draftParams, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            // Zero rows covers every failed match: wrong id, another company, another doc type, a
            // deleted row or a status that is not allowed. All of these produce the same message.
            if (updated == 0)
                return (Guid.Empty, ApiErrors.Validation(allowPostedUpdate
                    ? "document cannot be amended in its current state."
                    : "doc is not DRAFT; only a DRAFT can be saved."));

            // Earlier payment lines are soft-deleted so that the insert below leaves just one live
            // payment line for this save.
            await conn.ExecuteAsync(new CommandDefinition("""
UPDATE doc_payment
SET is_deleted = true, updated_by = @UserId
WHERE doc_id = @DocId AND NOT is_deleted
""", new { DocId = existingDocId.Value, UserId = userId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            docId = existingDocId.Value;
        }
        else
        {
            // New documents always start as DRAFT, and the database returns the generated id.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
INSERT INTO doc
  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id,
   currency, fx_rate, grand_total, notes, extra, updated_by, garage_vehicle_id, garage_job_id, ref_doc_id)
VALUES
  (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT', @PartyId,
   @Currency, @FxRate, @Amount, @Notes, @Extra::jsonb, @UserId, @AssetId::uuid, @ServiceOrderId::uuid, @RefDocId)
RETURNING id
""", draftParams, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        }

        // The payment amount is the rounded amount, the same value stored in grand_total.
        await conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO doc_payment (doc_id, mode, amount, ref_no, bank_account_id, mode_id, updated_by)
VALUES (@DocId, @Mode, @Amount, @RefNo, @BankAccountId, @ModeId, @UserId)
""",
            new { DocId = docId, Mode = mode, Amount = amount, RefNo = refNo,
                BankAccountId = bankAccountId, ModeId = modeId, UserId = userId },
            tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        // The id is either existingDocId or the newly inserted id. It is returned with no error
        // only after both writes have run.
        return (docId, null);
    }

}
