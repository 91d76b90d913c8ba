/*
 * Saves a CONTRA-style bank document as a draft, inside a transaction the caller supplies. It
 * either inserts a new doc row or rewrites an existing one. First it resolves the date, currency
 * and fx rate, the cost, job and project centres, and the header party, returning early on the
 * first error. It then takes one of three paths (inter-account transfer, a simple bank entry
 * chosen by kind, or client-supplied journal lines), each producing the lines, amount, notes and
 * an extra JSON blob. Optional allocations are merged into extra, debit and credit totals must
 * match and be positive, and a branch is chosen before the single write.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Returns (doc id, null) on success or (Guid.Empty, error) on failure. All writes come after
    /// every validation, so a failed check leaves only lookup queries run on tx. With existingDocId
    /// the row is updated in place instead of inserted. allowPostedUpdate lets SUBMITTED and
    /// AMENDED rows be updated as well as DRAFT ones. Commit or rollback is left to the caller.
    /// </summary>
    private static async Task<(Guid DocId, IResult? Error)> BuildContraDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        string docType, DocSubmitRequest req, CancellationToken ct,
        Guid? existingDocId = null, bool allowPostedUpdate = false, TalroriaUser? actor = null)
    {
        // A missing date is allowed here and becomes talroria_local_today() in the SQL below.
        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return (Guid.Empty, dateError);
        var requestedCurrency = req.Currency;
        var requestedFxRate = req.FxRate;
        // Bank-adjacent docs use one fixed functional-currency amount. Replacing a draft can
        // omit those same fields, so recover the persisted header currency/rate rather than
        // defaulting silently to AED.
        if (string.IsNullOrWhiteSpace(requestedCurrency) && existingDocId is not null)
        {
            // The lookup is limited to the same company and to rows that are not deleted. If it
            // finds nothing, currency stays blank and ResolveDocCurrencyAsync decides the default.
            var existingDoc = await conn.QuerySingleOrDefaultAsync<StoredDocCurrencyRow>(new CommandDefinition(
                """
                SELECT currency AS Currency, fx_rate AS FxRate
                FROM doc
                WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
                """, new { DocId = existingDocId.Value, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
            if (existingDoc is not null && !string.IsNullOrWhiteSpace(existingDoc.Currency))
            {
                requestedCurrency = existingDoc.Currency;
                // The ??= keeps an fx rate the client did send, so only an omitted rate is taken
                // from the stored row.
                requestedFxRate ??= existingDoc.FxRate;
            }
        }
        // fx.DocDecimals sets the rounding precision for every amount, line total and allocation
        // below.
        var (fx, fxError) = await ResolveDocCurrencyAsync(conn, tx, companyId, docType,
            requestedCurrency, requestedFxRate, ct);
        if (fxError is not null) return (Guid.Empty, fxError);
        var (resolvedCostCenterCode, costError) = await ResolveCostCenterCodeAsync(conn, tx, companyId, req.CostCenterCode, ct);
        if (costError is not null) return (Guid.Empty, costError);
        var (resolvedJobCenterCode, jobError) = await ResolveJobCenterCodeAsync(conn, tx, companyId, req.JobCenterCode, ct);
        if (jobError is not null) return (Guid.Empty, jobError);
        var (resolvedProjectCenterCode, projectError) = await ResolveProjectCenterCodeAsync(conn, tx, companyId, req.ProjectCenterCode, ct);
        if (projectError is not null) return (Guid.Empty, projectError);
        // Header party denormalised onto doc.party_id.
        var (headerPartyId, headerPartyError) = await ResolveJournalLinePartyAsync(
            conn, tx, companyId, req.PartyId, req.PartyCode, ct);
        if (headerPartyError is not null) return (Guid.Empty, headerPartyError);
        var postingKind = NormalizePostingCodeOrNull(req.Kind);
        // The transfer path is taken when Kind normalises to "IAT" or when
        // IsInterAccountTransferDraft recognises the request shape, whatever Kind says.
        var isInterAccountTransfer = postingKind == "IAT" || IsInterAccountTransferDraft(req);
        // A null kind here sends the request to the advanced journal-lines path.
        var kind = isInterAccountTransfer ? "IAT" : NormalizeBankEntryKind(req.Kind);

        decimal amount;
        string extra;
        string notes;
        List<Dictionary<string, object?>> lines;

        if (isInterAccountTransfer)
        {
            var iatSource = NormalizePostingCodeOrNull(req.Source);
            // Only these two sources are accepted. A missing source is written to extra as "IAT".
            if (iatSource is not null && iatSource != "IAT" && iatSource != "PCV_REPLENISH")
                return (Guid.Empty, ApiErrors.Validation(
                    "transfer source must be IAT or PCV_REPLENISH when supplied."));
            var (transfer, transferError) = await BuildInterAccountTransferLinesForDraftAsync(
                conn, tx, companyId, req, fx.DocDecimals, ct);
            if (transferError is not null) return (Guid.Empty, transferError);
            // The ! is justified because the builder's error was checked just above, so transfer
            // is set here.
            lines = transfer!.Lines;
            amount = transfer.Amount;
            extra = JsonSerializer.Serialize(new
            {
                source = iatSource ?? "IAT",
                postingKind = "IAT",
                inTransit = transfer.InTransit,
                toAccountCode = transfer.ToAccountCode,
                clearingAccountCode = transfer.ClearingAccountCode,
                receivedAmount = transfer.ReceivedAmount,
                charges = transfer.Charges,
                chargesAccountCode = transfer.ChargesAccountCode,
                mode = NullIfBlank(req.Mode),
                @ref = NullIfBlank(req.Ref),
                depositedBy = NullIfBlank(req.DepositedBy),
                expectedClearDate = NullIfBlank(req.ExpectedClearDate),
                costCenterCode = resolvedCostCenterCode,
                jobCenterCode = resolvedJobCenterCode,
                projectCenterCode = resolvedProjectCenterCode,
                cashTransfer = false,
                lines,
            }, WebJson);
            // The ?? picks Notes whenever it is non-null, even if blank. A blank Notes therefore
            // ends at the default text rather than at Remarks.
            notes = NullIfBlank(req.Notes ?? req.Remarks) ??
                (transfer.InTransit
                    ? "Inter-account transfer (in transit)"
                    : "Inter-account transfer");
        }
        else if (kind is not null)
        {
            // ---------------- Bank entry (deposit / withdrawal / contra) -------------
            if (req.Amount is not decimal bankEntryAmount || bankEntryAmount <= 0)
                return (Guid.Empty, ApiErrors.Validation("amount must be greater than zero."));
            var bankEntryAmountError = FieldLimits.Amount("amount", bankEntryAmount);
            if (bankEntryAmountError is not null)
                return (Guid.Empty, ApiErrors.Validation(bankEntryAmountError));
            // The amount is rounded to the currency's decimals before lines are built, so the
            // bank-entry lines and grand_total share one value.
            amount = MoneyMath.Round(bankEntryAmount, fx.DocDecimals);
            (lines, var lineError) = await BuildBankEntryLinesForDraftAsync(conn, tx, companyId, kind, amount, req, ct);
            if (lineError is not null) return (Guid.Empty, lineError);
            extra = JsonSerializer.Serialize(new
            {
                source = "BANK_ENTRY",
                kind,
                @ref = NullIfBlank(req.Ref),
                costCenterCode = resolvedCostCenterCode,
                jobCenterCode = resolvedJobCenterCode,
                projectCenterCode = resolvedProjectCenterCode,
                // Persist the picked bank-account code so a draft reload restores the
                // Bank Account select.
                bankAccountCode = NormalizeCodeOrNull(req.BankAccountCode),
                lines,
            }, WebJson);
            notes = NullIfBlank(req.Notes ?? req.Remarks) ?? BankEntryDefaultNotes(kind);
        }
        else
        {
            // Advanced journal-style CONTRA — client supplies its own balanced lines.
            if (req.Lines is null || req.Lines.Count == 0)
                return (Guid.Empty, ApiErrors.Validation(
                    "CONTRA requires kind DEPOSIT, WITHDRAWAL, CONTRA, CHARGE or IAT, or explicit balanced lines[]."));
            (lines, var lineError) = await BuildJournalExtraLinesForDraftAsync(
                conn, tx, companyId, req.Lines, fx.DocDecimals, ct);
            if (lineError is not null) return (Guid.Empty, lineError);

            // With no client amount, the document amount is the sum of debits, each rounded to
            // DocDecimals first.
            amount = lines.Sum(l => MoneyMath.Round((decimal)(l["debit"] ?? 0m), fx.DocDecimals));
            // No kind on an Advanced CONTRA; `source` distinguishes it from minimal-shape writes.
            extra = JsonSerializer.Serialize(new
            {
                source = "CONTRA",
                kind,
                @ref = NullIfBlank(req.Ref),
                costCenterCode = resolvedCostCenterCode,
                jobCenterCode = resolvedJobCenterCode,
                projectCenterCode = resolvedProjectCenterCode,
                bankAccountCode = NormalizeCodeOrNull(req.BankAccountCode),
                lines,
            }, WebJson);
            notes = NullIfBlank(req.Notes ?? req.Remarks) ?? BankEntryDefaultNotes(kind);
        }

        // Optional pre-allocations (e.g. BANK_RECEIPT against an open invoice), persisted
        // into extra.allocations. Allocations is omitted (not nulled) when req.Allocations
        // is empty — keeps the doc.extra JSON shape stable for CONTRA consumers.
        if (req.Allocations is { Count: > 0 })
        {
            // The serialized extra is parsed back into a JsonObject so an allocations array can be
            // added without changing the anonymous-object shapes above.
            var node = System.Text.Json.Nodes.JsonNode.Parse(extra)?.AsObject()
                       ?? new System.Text.Json.Nodes.JsonObject();
            var allocArray = new System.Text.Json.Nodes.JsonArray();
            foreach (var a in req.Allocations)
                allocArray.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["docId"]  = a.DocId.ToString(),
                    ["amount"] = MoneyMath.Round(a.Amount, fx.DocDecimals),
                });
            node["allocations"] = allocArray;
            extra = node.ToJsonString();
        }

        // Balance check on the functional-currency debit/credit totals; for advanced
        // CONTRA the client supplies balanced lines and we reject silent drift.
        var debit  = lines.Sum(l => MoneyMath.Round((decimal)(l["debit"]  ?? 0m), fx.DocDecimals));
        var credit = lines.Sum(l => MoneyMath.Round((decimal)(l["credit"] ?? 0m), fx.DocDecimals));
        if (debit != credit)
            return (Guid.Empty, ApiErrors.Validation(
                $"CONTRA debit {debit} must equal credit {credit}."));
        // Because debit already equals credit, this rejects all-zero line sets and negative
        // totals.
        if (debit <= 0m)
            return (Guid.Empty, ApiErrors.Validation("CONTRA needs at least one non-zero line."));

        // The branch comes from FirstBranchIdAsync, which receives the actor as well as the
        // company.
        var (branchId, branchError) = await FirstBranchIdAsync(conn, tx, companyId, ct, actor);
        if (branchError is not null) return (Guid.Empty, branchError);

        // One parameter object serves both the UPDATE and the INSERT. Dapper ignores the members a
        // statement does not reference.
        var p = new
        {
            CompanyId = companyId,
            BranchId = branchId,
            DocType = docType,
            DocNo = $"DRAFT-{Guid.NewGuid():N}",
            DocDate = docDate,
            PartyId = headerPartyId,
            Amount = amount > 0m ? amount : debit,
            Currency = fx.Currency,
            FxRate = fx.FxRate,
            Notes = notes,
            Extra = extra,
            UserId = userId,
            ExistingDocId = existingDocId,
            AllowPostedUpdate = allowPostedUpdate,
        };

        if (existingDocId is Guid updateDocId)
        {
            // The WHERE clause also matches company, doc_type, status and the deleted flag. A
            // missing, foreign, mistyped, deleted or wrong-status row all yield rows == 0.
            var rows = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc
                SET branch_id = @BranchId,
                    doc_date = COALESCE(@DocDate::date, talroria_local_today()),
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
                """, p, transaction: tx, cancellationToken: ct));
            // The message depends on whether amendment of posted documents was requested.
            if (rows == 0)
                return (Guid.Empty, ApiErrors.Validation(
                    allowPostedUpdate
                        ? "document cannot be amended in its current state."
                        : "doc is not DRAFT; only a DRAFT can be saved."));
            // Existing doc_line and doc_payment rows are soft-deleted, marked with the user. This
            // method writes no replacement rows; the new lines live only in extra.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE doc_line
                SET is_deleted = true, updated_by = @UserId
                WHERE doc_id = @DocId AND NOT is_deleted
                """, new { DocId = updateDocId, UserId = userId }, transaction: tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE doc_payment
                SET is_deleted = true, updated_by = @UserId
                WHERE doc_id = @DocId AND NOT is_deleted
                """, new { DocId = updateDocId, UserId = userId }, transaction: tx, cancellationToken: ct));
            return (updateDocId, null);
        }

        // A new row always starts in DRAFT status, and its generated id comes back through
        // RETURNING.
        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO doc
              (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id,
               currency, fx_rate, grand_total, notes, extra, updated_by)
            VALUES
              (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT', @PartyId,
               @Currency, @FxRate, @Amount, @Notes, @Extra::jsonb, @UserId)
            RETURNING id
            """, p, transaction: tx, cancellationToken: ct));

        return (docId, null);
    }
}
