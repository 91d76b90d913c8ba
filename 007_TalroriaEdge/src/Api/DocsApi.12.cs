/*
 * Builds and saves accounting document drafts inside a caller-supplied connection and transaction,
 * and resolves tax codes for payment drafts. BuildContraDraftAsync checks the request's date,
 * currency, cost centres and party, then picks one of three line builders: inter-account transfer,
 * bank entry by kind, or explicit journal lines. Each path fills the same lines, amount, extra and
 * notes locals. A shared balance check and branch lookup follow, and the header is then updated or
 * inserted. Every failure returns Guid.Empty with an IResult, so callers must test Fail before
 * using the id.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Document endpoints. Saving an existing draft updates it in place and soft-deletes its
/// current lines and payments, so re-saving never leaves duplicate lines behind; a new draft
/// gets a server-generated placeholder doc_no.
/// </summary>
internal static partial class DocsApi
{
    /// <summary>
    /// Resolve a payment draft's tax code against the company's tax_code table. A code is
    /// required; an inactive code is accepted only when the transaction-scoped
    /// talroria.allow_inactive setting is 'ALL'.
    /// </summary>
    private static async Task<(string? Code, decimal Rate, string? Kind, IResult? Fail)> ResolveApTaxCodeForDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, string? code, CancellationToken ct)
    {
        // A blank or null code normalizes to null and is rejected before any query runs.
        var taxCode = NormalizeCodeOrNull(code);
        if (taxCode is null)
            return (null, 0m, null, ApiErrors.Validation("taxCode is required."));
        // The nullable tuple lets a missing row come back as null rather than a default tuple.
        // Deleted codes never match, even with the override setting.
        var row = await conn.QuerySingleOrDefaultAsync<(string Code, decimal Rate, string Kind)?>(new CommandDefinition(
            """
            SELECT code AS Code, rate AS Rate, kind AS Kind
            FROM tax_code
            WHERE code = @Code AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
            """,
            new { Code = taxCode },
            transaction: tx,
            cancellationToken: ct));
        // Reached when the code is unknown, deleted, or inactive without the override. The message
        // quotes the caller's trimmed input rather than the normalized form.
        if (row is null)
            return (null, 0m, null, ApiErrors.Validation(
                $"taxCode '{code!.Trim()}' is not active."));
        return (row.Value.Code, row.Value.Rate, row.Value.Kind, null);
    }

    /// <summary>
    /// Builds the header and extra JSON for a bank, transfer or journal draft and returns its id.
    /// With existingDocId it rewrites that document; allowPostedUpdate also admits SUBMITTED and
    /// AMENDED rows. Any failure returns Guid.Empty and an error, leaving rollback to the caller's
    /// transaction.
    /// </summary>
    private static async Task<(Guid DocId, IResult? Fail)> BuildContraDraftAsync(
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
        // docDate stays null when no date is sent; both SQL statements later coalesce it to the
        // stored date or the company's local today.
        var (docDate, dateFail) = ParseOptionalDate(req.Date, "date");
        if (dateFail != null) return (Guid.Empty, dateFail);

        var requestedCurrency = req.Currency;
        var requestedFxRate = req.FxRate;
        // On a re-save with no currency given, the stored currency is reused so a partial request
        // does not reset the document to a default currency.
        if (string.IsNullOrWhiteSpace(requestedCurrency) && existingDocId is { } existingId)
        {
            var stored = await conn.QuerySingleOrDefaultAsync<StoredDocCurrencyRow>(new CommandDefinition(
                """
                SELECT currency AS Currency, fx_rate AS FxRate
                FROM doc
                WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
                """,
                new { DocId = existingId, CompanyId = companyId },
                transaction: tx,
                cancellationToken: ct));
            if (stored != null && !string.IsNullOrWhiteSpace(stored.Currency))
            {
                requestedCurrency = stored.Currency;
                // A caller-supplied FxRate wins; the stored rate fills in only when the request
                // has none.
                requestedFxRate ??= stored.FxRate;
            }
        }

        // fx supplies Currency and FxRate for the header and DocDecimals, which sets the rounding
        // precision of every amount below.
        var (fx, fxFail) = await ResolveDocCurrencyAsync(
            conn,
            tx,
            companyId,
            docType,
            requestedCurrency,
            requestedFxRate,
            ct);
        if (fxFail != null) return (Guid.Empty, fxFail);

        // The lookups run in order, and the first failure returns before any later lookup or
        // write.
        var (resolvedCostCenterCode, costCenterFail) = await ResolveCostCenterCodeAsync(conn, tx, companyId, req.CostCenterCode, ct);
        if (costCenterFail != null) return (Guid.Empty, costCenterFail);
        var (resolvedJobCenterCode, jobCenterFail) = await ResolveJobCenterCodeAsync(conn, tx, companyId, req.JobCenterCode, ct);
        if (jobCenterFail != null) return (Guid.Empty, jobCenterFail);
        var (resolvedProjectCenterCode, projectCenterFail) = await ResolveProjectCenterCodeAsync(conn, tx, companyId, req.ProjectCenterCode, ct);
        if (projectCenterFail != null) return (Guid.Empty, projectCenterFail);
        var (headerParty, headerPartyFail) = await ResolveJournalLinePartyAsync(
            conn, tx, companyId, req.PartyId, req.PartyCode, ct);
        if (headerPartyFail != null) return (Guid.Empty, headerPartyFail);

        // Transfer handling is chosen when Kind normalizes to IAT or the request shape marks it as
        // a transfer. Otherwise an unrecognized kind yields null and selects the explicit-lines
        // path.
        var postingKind = NormalizePostingCodeOrNull(req.Kind);
        var inferredIat = postingKind == "IAT"
            || IsInterAccountTransferDraft(req);
        var kind = inferredIat ? "IAT" : NormalizeBankEntryKind(req.Kind);
        Guid? pettyBranch = null;
        List<Dictionary<string, object?>> lines;
        decimal amount;
        string extra;
        string notes;

        if (inferredIat)
        {
            var iatSource = NormalizePostingCodeOrNull(req.Source);
            // Only a missing source, IAT or PCV_REPLENISH passes; any other value is rejected
            // before transfer lines are built.
            if (iatSource != null
                && iatSource != "IAT"
                && iatSource != "PCV_REPLENISH")
                return (Guid.Empty, ApiErrors.Validation("transfer source must be IAT or PCV_REPLENISH when supplied."));

            var (transfer, transferFail) = await BuildInterAccountTransferLinesForDraftAsync(
                conn,
                tx,
                companyId,
                req,
                fx.DocDecimals,
                ct);
            if (transferFail != null) return (Guid.Empty, transferFail);

            if (iatSource == "PCV_REPLENISH")
            {
                // Petty-cash replenishment: check it and use the returned branch for the draft.
                var (branch, replenishFail) = await PettyCashApi.CheckReplenishmentAsync(
                    conn, tx, companyId, req.InTransit, transfer.ToAccountCode, actor, ct);
                if (replenishFail != null) return (Guid.Empty, replenishFail);
                // This branch later takes the place of the FirstBranchIdAsync lookup, so the
                // replenishment's branch is used on the draft.
                pettyBranch = branch;
            }

            lines = transfer.Lines;
            amount = transfer.Amount;
            // Source defaults to IAT when none was sent, and a new transfer is always recorded as
            // not cleared.
            extra = JsonSerializer.Serialize(new
            {
                source = iatSource ?? "IAT",
                kind = "IAT",
                inTransit = transfer.InTransit,
                toAccountCode = transfer.ToAccountCode,
                clearingAccountCode = transfer.ClearingAccountCode,
                receivedAmount = transfer.ReceivedAmount,
                charges = transfer.Charges,
                chargesAccountCode = transfer.ChargesAccountCode,
                mode = NullIfBlank(req.Mode),
                reference = NullIfBlank(req.Ref),
                depositedBy = NullIfBlank(req.DepositedBy),
                expectedClearDate = NullIfBlank(req.ExpectedClearDate),
                costCenterCode = resolvedCostCenterCode,
                jobCenterCode = resolvedJobCenterCode,
                projectCenterCode = resolvedProjectCenterCode,
                cleared = false,
                lines,
            }, WebJson);
            // Notes take precedence over Remarks. When both are blank, the default text reflects
            // whether the transfer is in transit.
            notes = NullIfBlank(req.Notes ?? req.Remarks) ?? (transfer.InTransit
                ? "Inter-account transfer (in transit)"
                : "Inter-account transfer");
        }
        else if (kind != null)
        {
            // The negated pattern rejects null as well as zero and negative amounts.
            if (req.Amount is not > 0m)
                return (Guid.Empty, ApiErrors.Validation("amount must be greater than zero."));
            var amountError = FieldLimits.Amount("amount", req.Amount);
            if (amountError != null)
                return (Guid.Empty, ApiErrors.Validation(amountError));
            // The amount is rounded to the document currency's decimals before the lines are
            // built, so the lines and grand_total share one precision.
            amount = MoneyMath.Round(req.Amount!.Value, fx.DocDecimals);

            var (bankLines, bankFail) = await BuildBankEntryLinesForDraftAsync(
                conn, tx, companyId, kind, amount, req, ct);
            if (bankFail != null) return (Guid.Empty, bankFail);
            lines = bankLines!;
            extra = JsonSerializer.Serialize(new
            {
                source = "BANK_ENTRY",
                kind,
                reference = NullIfBlank(req.Ref),
                costCenterCode = resolvedCostCenterCode,
                jobCenterCode = resolvedJobCenterCode,
                projectCenterCode = resolvedProjectCenterCode,
                bankAccountCode = NormalizeCodeOrNull(req.BankAccountCode),
                lines,
            }, WebJson);
            notes = NullIfBlank(req.Notes ?? req.Remarks) ?? BankEntryDefaultNotes(kind);
        }
        else
        {
            if (req.Lines == null || req.Lines.Count == 0)
                return (Guid.Empty, ApiErrors.Validation("CONTRA requires kind DEPOSIT, WITHDRAWAL, CONTRA, CHARGE or IAT, or explicit balanced lines[]."));
            var (rawLines, rawFail) = await BuildJournalExtraLinesForDraftAsync(
                conn, tx, companyId, req.Lines, fx.DocDecimals, ct);
            if (rawFail != null) return (Guid.Empty, rawFail);
            lines = rawLines!;
            // The journal amount is the sum of per-line rounded debits. With 2 decimals, debits of
            // 100.004 and 50 give 100.00 + 50 = 150.00.
            amount = lines.Sum(l => MoneyMath.Round((decimal)(l["debit"] ?? 0m), fx.DocDecimals));
            extra = JsonSerializer.Serialize(new
            {
                source = "CONTRA",
                kind,
                reference = NullIfBlank(req.Ref),
                costCenterCode = resolvedCostCenterCode,
                jobCenterCode = resolvedJobCenterCode,
                projectCenterCode = resolvedProjectCenterCode,
                bankAccountCode = NormalizeCodeOrNull(req.BankAccountCode),
                lines,
            }, WebJson);
            notes = NullIfBlank(req.Notes ?? req.Remarks) ?? BankEntryDefaultNotes(kind);
        }

        if (req.Allocations is { Count: > 0 } contraAllocs)
        {
            // Allocated vouchers are carried in extra.allocations.
            var node = JsonNode.Parse(extra)?.AsObject() ?? new JsonObject();
            var arr = new JsonArray();
            foreach (var alloc in contraAllocs)
                arr.Add(new JsonObject
                {
                    ["docId"] = alloc.DocId.ToString(),
                    ["amount"] = MoneyMath.Round(alloc.Amount, fx.DocDecimals),
                });
            node["allocations"] = arr;
            extra = node.ToJsonString();
        }

        // Both totals are summed from per-line rounded values, so the comparison uses the same
        // precision that is stored. Debit 100.00 against credit 99.99 fails here.
        var debit = lines.Sum(l => MoneyMath.Round((decimal)(l["debit"] ?? 0m), fx.DocDecimals));
        var credit = lines.Sum(l => MoneyMath.Round((decimal)(l["credit"] ?? 0m), fx.DocDecimals));
        if (debit != credit)
            return (Guid.Empty, ApiErrors.Validation(
                $"CONTRA debit {debit} must equal credit {credit}."));
        // All-zero lines pass the equality check (0 = 0), so this separate test is needed to
        // reject them.
        if (debit <= 0m)
            return (Guid.Empty, ApiErrors.Validation("CONTRA needs at least one non-zero line."));

        Guid? firstBranchId;
        IResult? branchFail;
        // A replenishment branch skips the lookup entirely. Otherwise the branch is resolved from
        // the actor, the requested BranchCode and the existing document.
        if (pettyBranch is { } sourcedFrom)
        {
            firstBranchId = sourcedFrom;
            branchFail = null;
        }
        else
        {
            (firstBranchId, branchFail) = await FirstBranchIdAsync(
                conn,
                tx,
                companyId,
                ct,
                actor,
                req.BranchCode,
                existingDocId);
        }
        if (branchFail != null) return (Guid.Empty, branchFail);

        // One parameter object serves both UPDATE and INSERT. DocNo is read only by the INSERT, so
        // a re-save keeps its existing number. Amount falls back to the balanced debit total when
        // the computed amount is zero.
        var draft = new
        {
            CompanyId = companyId,
            BranchId = firstBranchId,
            DocType = docType,
            DocNo = $"DRAFT-{Guid.NewGuid():N}",
            DocDate = docDate,
            PartyId = headerParty,
            Amount = amount > 0m ? amount : debit,
            fx.Currency,
            fx.FxRate,
            Notes = notes,
            Extra = extra,
            UserId = userId,
            ExistingDocId = existingDocId,
            AllowPostedUpdate = allowPostedUpdate
        };

        Guid docId;
        if (existingDocId is { } id)
        {
            // The WHERE clause limits the update to the same company and doc_type. Status must be
            // DRAFT, or SUBMITTED/AMENDED when allowPostedUpdate is set.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc
                SET branch_id = @BranchId,
                    doc_date = COALESCE(@DocDate::date, doc_date),
                    party_id = @PartyId,
                    currency = @Currency,
                    fx_rate = @FxRate,
                    grand_total = @Amount,
                    notes = @Notes,
                    extra = @Extra::jsonb,
                    updated_by = @UserId
                WHERE id = @ExistingDocId
                  AND company_id = @CompanyId
                  AND doc_type = @DocType
                  AND (status = 'DRAFT' OR (@AllowPostedUpdate AND status IN ('SUBMITTED', 'AMENDED')))
                  AND NOT is_deleted
                """,
                draft,
                transaction: tx,
                cancellationToken: ct));
            // Zero rows covers a missing, deleted, foreign, wrong-type or wrong-status document.
            // The message is chosen by the mode that was requested.
            if (updated == 0)
                return (Guid.Empty, ApiErrors.Validation(allowPostedUpdate
                    ? "document cannot be amended in its current state."
                    : "doc is not DRAFT; only a DRAFT can be saved."));
            // These run only after the header update matched, so they touch only a document this
            // company owns and may edit.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc_line
                SET is_deleted = true, updated_by = @UserId
                WHERE doc_id = @DocId AND NOT is_deleted
                """,
                new { DocId = id, UserId = userId }, transaction: tx, cancellationToken: ct));
            // Payments are cleared the same way, leaving the document with no live lines or
            // payments after this method.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc_payment
                SET is_deleted = true, updated_by = @UserId
                WHERE doc_id = @DocId AND NOT is_deleted
                """,
                new { DocId = id, UserId = userId }, transaction: tx, cancellationToken: ct));
            docId = id;
        }
        else
        {
            // New documents always start as DRAFT, and RETURNING id hands back the generated key
            // as a scalar.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id,
                   currency, fx_rate, grand_total, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT', @PartyId,
                   @Currency, @FxRate, @Amount, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """,
                draft,
                transaction: tx,
                cancellationToken: ct));
        }

        // Success is signalled by a null Fail; docId is either the existing id or the newly
        // inserted one.
        return (docId, null);
    }
}
