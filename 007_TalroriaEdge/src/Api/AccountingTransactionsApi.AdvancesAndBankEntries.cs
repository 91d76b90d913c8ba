/*
 * Provides accounting endpoints that read open customer or supplier advances and record advance
 * and bank-entry vouchers. The read path finds the party, picks a side and its advance account,
 * and computes each advance's remaining balance in SQL from general-ledger rows. It then converts
 * and grosses up that balance in memory. Both write paths validate the request, choose a branch
 * through VoucherBranchAsync, and save a DRAFT doc in one transaction. They commit it, then call
 * the posting engine with only the doc id, and delete the draft when posting is refused.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class AccountingTransactionsApi
{
    /// <summary>
    /// Takes a party code and an optional side, an optional doc id to exclude and an optional
    /// currency filter. Returns one row per submitted advance that still has more than half a cent
    /// open.
    /// </summary>
    public static async Task<IResult> OpenAdvancesAsync(
        string code, string? kind, Guid? excludeDocId, string? currency,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // FeatureGate yields a ready error result when the company lacks the feature and null
        // otherwise, so a non-null value ends the request.
        var gate = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Both sides of the code comparison are upper-cased, so "abc " matches a stored "ABC";
        // deleted parties are never found.
        var party = await conn.QuerySingleOrDefaultAsync<PartyKindRow>(new CommandDefinition(
            """
            SELECT id AS Id, kind AS Kind FROM party
            WHERE company_id = @CompanyId AND UPPER(code) = @Code AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = code.Trim().ToUpperInvariant() }, cancellationToken: ct));
        if (party is null)
            return ApiErrors.NotFound($"Party '{code}' not found.");

        // An explicit kind overrides the party's own kind; any other non-blank value is rejected.
        var requested = string.IsNullOrWhiteSpace(kind) ? null : kind.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(requested) && requested is not ("CUSTOMER" or "SUPPLIER"))
            return ApiErrors.Validation("kind must be CUSTOMER or SUPPLIER.");
        // With no kind given, only a party whose kind is exactly SUPPLIER is read on the supplier
        // side; every other party kind falls to the customer side (CustomerAdvance account, ADR
        // docs).
        var isCustomer = (requested ?? (party.Kind == "SUPPLIER" ? "SUPPLIER" : "CUSTOMER")) == "CUSTOMER";
        var accountType = isCustomer ? "CustomerAdvance" : "SupplierAdvance";
        var advanceType = isCustomer ? "ADR" : "ADP";

        // If several non-group accounts carry the advance type, only the one with the lowest code
        // is used for the balance sums below.
        var accountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM account
            WHERE company_id = @CompanyId AND account_type = @Type AND NOT is_group AND NOT is_deleted
            ORDER BY code LIMIT 1
            """,
            new { CompanyId = companyId, Type = accountType }, cancellationToken: ct));
        if (accountId is null)
            return ApiErrors.Validation($"No {accountType} account is mapped in this company's chart.");

        var wantedCurrency = string.IsNullOrWhiteSpace(currency) ? null : currency.Trim().ToUpperInvariant();
        // After trimming and upper-casing, " usd " passes as USD, while "US1" or "EURO" is
        // rejected.
        if (wantedCurrency is not null && (wantedCurrency.Length != 3 || wantedCurrency.Any(c => c is < 'A' or > 'Z')))
            return ApiErrors.Validation("currency must be a 3-letter ISO code.");

        // Falls back to AED when the company row or its base currency is missing, or when the
        // stored value is not three characters long.
        var baseCurrency = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, cancellationToken: ct)))?.Trim().ToUpperInvariant() ?? "AED";
        if (baseCurrency.Length != 3) baseCurrency = "AED";

        // Base-currency decimals come from the currency table, default to 2 when no row is found,
        // and pass through NormalizeDecimals.
        var baseDecimals = MoneyMath.NormalizeDecimals(await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE UPPER(code) = @Code AND NOT is_deleted",
            new { Code = baseCurrency }, cancellationToken: ct)) ?? 2);

        // A customer advance carries a credit balance and a supplier advance a debit balance. Each
        // expression is one of two fixed literals chosen by a boolean, so only those texts are
        // interpolated into the SQL.
        var sign = isCustomer ? "g.credit - g.debit" : "g.debit - g.credit";
        var negativeSign = isCustomer ? "g.debit - g.credit" : "g.credit - g.debit";
        // Remaining is the advance doc's own postings to the account minus postings by other docs
        // that reference it through against_doc_id. For example, a 1000 credit less a 400 debit
        // against it leaves 600. Applications made by excludeDocId are ignored, so that doc sees
        // the balance as it stood before its own allocation.
        var rows = await conn.QueryAsync<OpenAdvanceRow>(new CommandDefinition(
            $"""
            SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_type AS DocType,
                   to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.currency AS Currency,
                   d.fx_rate AS FxRate,
                   COALESCE(dc.decimals, @DefaultDecimals)::int AS DocDecimals,
                   d.grand_total AS Gross, d.taxable AS Taxable, d.vat_total AS VatTotal,
                   COALESCE((SELECT SUM({sign}) FROM gl_entry g
                             WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
                 - COALESCE((SELECT SUM({negativeSign}) FROM gl_entry g
                             WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted
                               AND (@ExcludeDocId::uuid IS NULL OR g.doc_id <> @ExcludeDocId)), 0)
                   AS Remaining
            FROM doc d
            LEFT JOIN currency dc ON UPPER(dc.code) = UPPER(d.currency) AND NOT dc.is_deleted
            WHERE d.company_id = @CompanyId AND d.party_id = @PartyId
              AND d.doc_type = @AdvanceType
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND (@Currency::text IS NULL OR UPPER(d.currency) = @Currency)
            ORDER BY d.doc_date, d.posted_at, d.doc_no
            """,
            new
            {
                CompanyId = companyId, PartyId = party.Id, AccountId = accountId.Value,
                AdvanceType = advanceType, ExcludeDocId = excludeDocId,
                Currency = wantedCurrency, DefaultDecimals = 2,
            }, cancellationToken: ct));

        // Balances of 0.005 or less count as settled and are dropped before conversion.
        return Results.Ok(rows.AsList()
            .Where(r => r.Remaining > 0.005m)
            .Select(r =>
            {
                var remaining = r.Remaining;
                var decimals = r.DocDecimals;
                // Conversion runs only for a positive rate and a currency other than the base. The
                // ledger-derived figure is passed to FromBase as a base amount, and the result is
                // in the doc's currency and decimals.
                if (r.FxRate > 0m && !string.Equals(r.Currency?.Trim(), baseCurrency, StringComparison.OrdinalIgnoreCase))
                    remaining = FxContext.Create(r.Currency, baseCurrency, r.FxRate, r.DocNo, decimals, baseDecimals).FromBase(r.Remaining);
                var vatApplied = remaining;
                // Grosses the open amount up by the doc's gross-to-taxable ratio. For example, 500
                // open with gross 1050 and taxable 1000 gives 525, rounded to the doc's decimals.
                // A zero taxable or gross leaves it equal to remaining, which avoids division by
                // zero.
                if (r.Taxable > 0m && r.Gross > 0m)
                    vatApplied = MoneyMath.Round(remaining * r.Gross / r.Taxable, decimals);
                // Returns both the converted remaining and the raw ledger figure, with the
                // currency defaulting to base when the doc has none.
                return new OpenAdvanceDto(r.DocId, r.DocNo, r.DocType, r.Date,
                    r.Currency ?? baseCurrency, r.Gross, remaining, vatApplied, r.Remaining, r.FxRate);
            })
            .ToList());
    }

    /// <summary>
    /// Returns the scope's default branch when no code is given. Otherwise the code must name an
    /// active, undeleted branch of the company, which RequireBranchAsync then confirms for the
    /// caller. The SQL compares the code exactly as NormalizeCodeOrNull produced it, and the lookup
    /// uses its own connection, outside any caller transaction.
    /// </summary>
    private static async Task<(Guid? BranchId, IResult? Error)> VoucherBranchAsync(
        NpgsqlDataSource db, RequestScope scope, string? branchCode, CancellationToken ct)
    {
        var code = NormalizeCodeOrNull(branchCode);
        if (code is null)
            return (await scope.BranchIdAsync(ct), null);

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM branch WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        if (id is not Guid branchId)
            return (null, ApiErrors.Validation($"branchCode '{branchCode!.Trim()}' not found."));

        return (await scope.RequireBranchAsync(branchId, ct), null);
    }

    /// <summary>
    /// Records one advance receipt (customer) or advance payment (supplier) as a single-tender
    /// draft, then submits it for posting.
    /// </summary>
    public static async Task<IResult> PostAdvanceAsync(
        AdvancePostRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gate is not null) return gate;

        var kind = NormalizeAdvanceKind(req.Kind, false);
        if (kind is null)
            return ApiErrors.Validation("kind must be CUSTOMER or SUPPLIER.");
        // The amount is rounded before the positivity check, so the figure that is checked is the
        // one stored as the grand total and tender amount.
        var amount = MoneyMath.Round2(req.Amount);
        if (amount <= 0m)
            return ApiErrors.Validation("amount must be greater than zero.");
        var modeCode = NormalizeCodeOrNull(req.ModeCode);
        // Post-dated cheque modes are refused before any lookup or write.
        if (modeCode is "PDCIN" or "PDCOUT")
            return ApiErrors.Validation("Advance PDC posting is not enabled here; use Receipt/Payment Voucher PDC and clear it from PDC Management.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // Branch and date problems are reported before a connection is opened, so these errors
        // leave nothing written.
        var (branchId, branchError) = await VoucherBranchAsync(db, scope, req.BranchCode, ct);
        if (branchError is not null) return branchError;
        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;

        Guid docId;
        // All lookups and both inserts share one transaction. Any early return disposes the
        // transaction without committing, so a rejected request never leaves a half-written draft.
        await using (var conn = await db.OpenConnectionAsync(ct))
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            // The party must resolve against the side implied by kind.
            var (party, partyError) = await ResolvePartyAsync(conn, tx, companyId, req.PartyId, req.PartyCode, kind == "CUSTOMER" ? "CUSTOMER" : "SUPPLIER", ct);
            if (partyError is not null) return partyError;

            var (bankAccountId, bankAccountCode, bankError) = await ResolveBankAccountAsync(conn, tx, companyId, req.BankAccountCode, false, ct);
            if (bankError is not null) return bankError;
            var (costCenterCode, costError) = await ResolveCostCenterCodeAsync(conn, tx, companyId, req.CostCenterCode, ct);
            if (costError is not null) return costError;
            var (jobCenterCode, jobError) = await ResolveJobCenterCodeAsync(conn, tx, companyId, req.JobCenterCode, ct);
            if (jobError is not null) return jobError;
            var (taxCode, taxError) = await ResolveAdvanceTaxCodeAsync(conn, tx, req.TaxCode, ct);
            if (taxError is not null) return taxError;
            var (tender, tenderError) = await ResolveAdvanceTenderAsync(conn, tx, companyId, amount, req.Mode, req.ModeCode, req.Ref, ct);
            if (tenderError is not null) return tenderError;

            // Uses the same ADR/ADP types that OpenAdvancesAsync lists, so a posted advance shows
            // up there.
            var docType = kind == "CUSTOMER" ? "ADR" : "ADP";
            var baseCurrency = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT base_currency FROM company WHERE id = @CompanyId",
                new { CompanyId = companyId }, transaction: tx, cancellationToken: ct)))?.Trim().ToUpperInvariant() ?? "AED";
            if (baseCurrency.Length != 3) baseCurrency = "AED";

            // Keeps the resolved codes and reference in the doc's extra jsonb column, since the
            // doc row has no columns for them.
            var extra = System.Text.Json.JsonSerializer.Serialize(new
            {
                kind,
                source = "ADVANCE",
                modeCode,
                bankAccountCode,
                costCenterCode,
                jobCenterCode,
                taxCode,
                reference = NullIfBlank(req.Ref),
            }, WebJson);
            // Each insert gets a unique placeholder DRAFT number from a fresh GUID. The date
            // defaults in SQL to the company's local today, the doc is kept in base currency at
            // rate 1, and a side-specific note applies when none is given.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id,
                   currency, fx_rate, grand_total, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT', @PartyId,
                   @Currency, 1, @Amount, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId, BranchId = branchId, DocType = docType,
                    DocNo = $"DRAFT-{Guid.NewGuid():N}", DocDate = docDate, PartyId = party!.Id,
                    Currency = baseCurrency, Amount = amount,
                    Notes = NullIfBlank(req.Notes) ?? (kind == "CUSTOMER" ? "Customer advance received" : "Supplier advance paid"),
                    Extra = extra, UserId = userId,
                }, transaction: tx, cancellationToken: ct));

            // Writes the single tender line from the resolved mode, amount and reference, linked
            // to the resolved bank account.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO doc_payment (doc_id, mode, amount, ref_no, bank_account_id, mode_id, updated_by)\r\nVALUES (@DocId, @Mode, @Amount, @RefNo, @BankAccountId, @ModeId, @UserId)",
                new
                {
                    DocId = docId, tender.Mode, tender.Amount, tender.RefNo,
                    BankAccountId = bankAccountId, tender.ModeId, UserId = userId,
                }, transaction: tx, cancellationToken: ct));

            // Commits before submission, because SubmitAsync receives only the doc id and not this
            // transaction.
            await tx.CommitAsync(ct);
        }

        try
        {
            // A TalroriaPostingException deletes the refused draft through
            // DiscardRefusedDraftAsync, and its details become the error response.
            var result = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new AdvancePostResult(result.DocId, result.DocNo, result.TotalDebit, result.TotalCredit));
        }
        catch (TalroriaPostingException ex)
        {
            await InventoryTransactionsApi.DiscardRefusedDraftAsync(db, docId, ct);
            return ApiErrors.FromPosting(ex);
        }
    }

    /// <summary>
    /// Records a deposit, withdrawal, contra transfer or bank charge as a CONTRA doc with no party
    /// and no payment row. The posting lines built from the request are stored only inside the
    /// extra JSON.
    /// </summary>
    public static async Task<IResult> PostBankEntryAsync(
        BankEntryPostRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.AccountingCore);
        if (gate is not null) return gate;

        var kind = NormalizeBankEntryKind(req.Kind);
        if (kind is null)
            return ApiErrors.Validation("kind must be DEPOSIT, WITHDRAWAL, CONTRA or CHARGE.");
        // As with advances, the rounded amount is both validated and stored.
        var amount = MoneyMath.Round2(req.Amount);
        if (amount <= 0m)
            return ApiErrors.Validation("amount must be greater than zero.");
        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var (branchId, branchError) = await VoucherBranchAsync(db, scope, req.BranchCode, ct);
        if (branchError is not null) return branchError;

        Guid docId;
        await using (var conn = await db.OpenConnectionAsync(ct))
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            var (costCenterCode, costError) = await ResolveCostCenterCodeAsync(conn, tx, companyId, req.CostCenterCode, ct);
            if (costError is not null) return costError;
            // Line building runs inside the transaction, and its validation error returns before
            // the doc is inserted.
            var (lines, linesError) = await BuildBankEntryLinesAsync(conn, tx, companyId, kind, amount, req, ct);
            if (linesError is not null) return linesError;

            var extra = System.Text.Json.JsonSerializer.Serialize(new
            {
                source = "BANK_ENTRY",
                kind,
                reference = NullIfBlank(req.Ref),
                costCenterCode,
                lines,
            }, WebJson);
            // Uses the same base-currency fallback as the other endpoints, applied after the lines
            // are built.
            var baseCurrency = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT base_currency FROM company WHERE id = @CompanyId",
                new { CompanyId = companyId }, transaction: tx, cancellationToken: ct)))?.Trim().ToUpperInvariant() ?? "AED";
            if (baseCurrency.Length != 3) baseCurrency = "AED";

            // Every bank-entry kind is saved as doc type CONTRA. The kind survives only in extra
            // and in the default note from BankEntryDefaultNotes.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status,
                   currency, fx_rate, grand_total, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, 'CONTRA', @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT',
                   @Currency, 1, @Amount, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId, BranchId = branchId,
                    DocNo = $"DRAFT-{Guid.NewGuid():N}", DocDate = docDate,
                    Currency = baseCurrency, Amount = amount,
                    Notes = NullIfBlank(req.Notes) ?? BankEntryDefaultNotes(kind),
                    Extra = extra, UserId = userId,
                }, transaction: tx, cancellationToken: ct));

            // The draft must be committed before SubmitAsync, which is given only its id.
            await tx.CommitAsync(ct);
        }

        try
        {
            // On a posting refusal the draft is deleted, so no DRAFT doc from a failed submission
            // remains.
            var result = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new BankEntryPostResult(result.DocId, result.DocNo, result.TotalDebit, result.TotalCredit));
        }
        catch (TalroriaPostingException ex)
        {
            await InventoryTransactionsApi.DiscardRefusedDraftAsync(db, docId, ct);
            return ApiErrors.FromPosting(ex);
        }
    }
}
