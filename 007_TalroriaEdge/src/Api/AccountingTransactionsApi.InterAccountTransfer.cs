/*
 * Records a transfer between two ledger accounts as a draft CONTRA voucher and then hands it to
 * the posting engine. Amounts are validated first, with no database work. Accounts, cost center
 * and the optional clearing account are then resolved inside one transaction, which also inserts
 * the draft with its balanced lines and commits. Posting runs after the commit; if the engine
 * refuses, the stored draft is removed. Any early return inside the using block disposes the
 * uncommitted transaction, so nothing is written.
 */
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class AccountingTransactionsApi
{
    public static async Task<IResult> PostInterAccountTransferAsync(
        InterAccountTransferPostRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        var feature = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (feature != null) return feature;

        var amount = MoneyMath.Round2(req.Amount);
        if (amount <= 0) return ApiErrors.Validation("amount must be greater than zero.");

        var charges = MoneyMath.Round2(req.Charges);
        if (charges < 0) return ApiErrors.Validation("charges cannot be negative.");

        // A received amount of zero or less means the caller omitted it, so it defaults to amount
        // minus charges: amount 100 and charges 2.50 give 97.50.
        var received = req.ReceivedAmount > 0
            ? MoneyMath.Round2(req.ReceivedAmount)
            : MoneyMath.Round2(amount - charges);
        // Debits (received plus charges) must match the credit (amount) within one cent; amount
        // 100, charges 2 and received 97 sum to 99 and are rejected.
        if (Math.Abs(received + charges - amount) > 0.01m)
            return ApiErrors.Validation("receivedAmount + charges must equal amount.");
        if (charges > 0 && string.IsNullOrWhiteSpace(req.ChargesAccountCode))
            return ApiErrors.Validation("chargesAccountCode is required when charges are entered.");

        var (docDate, dateErr) = ParseOptionalDate(req.Date, "date");
        if (dateErr != null) return dateErr;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The branch is resolved through the data source before the voucher connection is opened.
        var (branchId, branchErr) = await VoucherBranchAsync(db, scope, req.BranchCode, ct);
        if (branchErr != null) return branchErr;

        Guid docId;
        await using (var conn = await db.OpenConnectionAsync(ct))
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            var (from, fromErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, req.FromAccountCode, "fromAccountCode", true, ct);
            if (fromErr != null) return fromErr;
            var (to, toErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, req.ToAccountCode, "toAccountCode", true, ct);
            if (toErr != null) return toErr;
            // Both codes come back from resolution, and they are compared case-insensitively so
            // that differently cased input for one account is caught.
            if (string.Equals(from!, to!, StringComparison.OrdinalIgnoreCase))
                return ApiErrors.Validation("fromAccountCode and toAccountCode cannot be the same.");

            var (costCenterCode, costCenterErr) = await ResolveCostCenterCodeAsync(conn, tx, companyId, req.CostCenterCode, ct);
            if (costCenterErr != null) return costCenterErr;

            string? clearingCode = null;
            // For an in-transit transfer the money is parked in a clearing account: an explicit
            // code wins, otherwise the first account typed CashInTransit is used.
            if (req.InTransit)
            {
                if (!string.IsNullOrWhiteSpace(req.ClearingAccountCode))
                {
                    var (code, err) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, req.ClearingAccountCode, "clearingAccountCode", true, ct);
                    if (err != null) return err;
                    clearingCode = code;
                }
                else
                {
                    var (code, err) = await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "CashInTransit", ct);
                    if (err != null || code == null)
                        return ApiErrors.Validation("no Cash-in-Transit account configured — supply clearingAccountCode or add an account with type CashInTransit.");
                    clearingCode = code;
                }
            }

            // When in transit, the debit goes to the clearing account, and the real destination is
            // kept only in the extra JSON.
            var destinationCode = req.InTransit ? clearingCode! : to!;
            // The base pair debits the destination with the received amount and credits the source
            // with the full amount.
            var lines = new List<Dictionary<string, object?>>
            {
                new()
                {
                    ["accountCode"] = destinationCode,
                    ["debit"] = received,
                    ["credit"] = 0m,
                    ["narration"] = req.InTransit ? "Transfer in transit" : "Transfer in"
                },
                new()
                {
                    ["accountCode"] = from!,
                    ["debit"] = 0m,
                    ["credit"] = amount,
                    ["narration"] = "Transfer out"
                }
            };

            if (charges > 0)
            {
                // This runs only when charges are positive, and the earlier check has already
                // ensured the code is not blank.
                var (chargesCode, chargesErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, req.ChargesAccountCode!, "chargesAccountCode", true, ct);
                if (chargesErr != null) return chargesErr;
                // Inserting at index 1 orders the lines as destination debit, charges debit,
                // source credit; for example 97.50 + 2.50 against 100.
                lines.Insert(1, new Dictionary<string, object?>
                {
                    ["accountCode"] = chargesCode!,
                    ["debit"] = charges,
                    ["credit"] = 0m,
                    ["narration"] = "Transfer charges"
                });
            }

            // The lines and transfer details travel in the voucher's extra JSON, with cleared
            // starting as false.
            var extra = JsonSerializer.Serialize(new
            {
                source = "IAT",
                inTransit = req.InTransit,
                toAccountCode = to,
                clearingAccountCode = clearingCode,
                receivedAmount = received,
                charges,
                mode = NullIfBlank(req.Mode),
                reference = NullIfBlank(req.Ref),
                depositedBy = NullIfBlank(req.DepositedBy),
                expectedClearDate = NullIfBlank(req.ExpectedClearDate),
                costCenterCode,
                cleared = false,
                lines
            }, WebJson);

            var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT base_currency FROM company WHERE id = @CompanyId",
                new { CompanyId = companyId }, tx, cancellationToken: ct));
            // A missing value, or one that is not three letters after trimming and upper-casing,
            // falls back to AED.
            var currency = (baseCurrency ?? "AED").Trim().ToUpperInvariant();
            if (currency.Length != 3) currency = "AED";

            // The doc number is a unique DRAFT placeholder, and fx_rate is 1 because the voucher
            // is in base currency. A missing date becomes the company's local today in SQL.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status,
                   currency, fx_rate, grand_total, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, 'CONTRA', @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT',
                   @Currency, 1, @Amount, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """, new
                {
                    CompanyId = companyId,
                    BranchId = branchId,
                    DocNo = $"DRAFT-{Guid.NewGuid():N}",
                    DocDate = docDate,
                    Amount = amount,
                    Currency = currency,
                    Notes = NullIfBlank(req.Notes) ?? (req.InTransit ? "Inter-account transfer (in transit)" : "Inter-account transfer"),
                    Extra = extra,
                    UserId = userId
                }, tx, cancellationToken: ct));

            // The draft is committed before posting so that the engine, which takes only the id,
            // can read it.
            await tx.CommitAsync(ct);
        }

        try
        {
            // Posting runs outside the transaction above, so a refusal cannot roll back the draft.
            var result = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new InterAccountTransferPostResult(
                result.DocId, result.DocNo, result.TotalDebit, result.TotalCredit));
        }
        catch (TalroriaPostingException ex)
        {
            // Only a posting refusal leads here; the committed draft is discarded before the error
            // is mapped, so no stray draft stays behind.
            await InventoryTransactionsApi.DiscardRefusedDraftAsync(db, docId, ct);
            return ApiErrors.FromPosting(ex);
        }
    }
}
