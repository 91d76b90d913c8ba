/*
 * Builds the ledger or inventory line payloads for draft documents: free-form journal lines,
 * bank-cash entries, inter-account transfers and stock adjustments. Every builder validates the
 * request in order and resolves codes against the company's data through the caller's connection
 * and transaction. Each one returns either the built result or the first error it meets, never
 * both, so the caller checks the error slot first. Money is rounded to the document's decimal
 * count through MoneyMath, and optional keys are added to the line dictionaries only when a value
 * is present.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Walks the request lines in order and stops at the first bad one, putting its zero-based
    /// index in the message. An empty request list yields an empty list with no error. No balance
    /// check between debits and credits happens here.
    /// </summary>
    private static async Task<(List<Dictionary<string, object?>>? Extras, IResult? Error)> BuildJournalExtraLinesForDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        IReadOnlyList<DocSubmitLine> requestLines,
        int docDecimals,
        CancellationToken ct)
    {
        var rows = new List<Dictionary<string, object?>>();
        for (var i = 0; i < requestLines.Count; i++)
        {
            var l = requestLines[i];
            if (string.IsNullOrWhiteSpace(l.AccountCode))
                return (null, ApiErrors.Validation($"lines[{i}].accountCode is required."));
            // The `is < 0` pattern is false for null, so a missing side passes and becomes 0
            // below; only an explicit negative is rejected.
            if ((l.Debit is < 0) || (l.Credit is < 0))
                return (null, ApiErrors.Validation($"lines[{i}]: debit/credit must be non-negative (swap sides instead)."));

            // The party can come from an id or a code; whatever error the resolver reports is
            // passed back unchanged.
            var (partyId, partyErr) = await ResolveJournalLinePartyAsync(
                conn,
                tx,
                companyId,
                l.PartyId,
                l.PartyCode,
                ct);
            if (partyErr is not null)
                return (null, partyErr);

            // Narration is kept exactly as sent, while the account code is trimmed and both
            // amounts are rounded.
            var line = new Dictionary<string, object?>
            {
                ["accountCode"] = l.AccountCode.Trim(),
                ["debit"] = MoneyMath.Round(l.Debit ?? 0, docDecimals),
                ["credit"] = MoneyMath.Round(l.Credit ?? 0, docDecimals),
                ["narration"] = l.Narration,
            };
            if (partyId is not null)
                line["partyId"] = partyId.Value.ToString();

            // The whole tax block runs only when the tax code normalizes to a non-null value;
            // otherwise the tax fields are ignored even if sent.
            var taxCode = NormalizeCodeOrNull(l.TaxCode);
            if (taxCode is not null)
            {
                var (taxRef, taxErr) = await ResolveJournalTaxCodeAsync(conn, tx, taxCode, ct);
                if (taxErr is not null)
                    return (null, taxErr);
                // A VAT direction is demanded only once a tax code is present.
                var direction = NormalizeVatDirection(l.VatDirection);
                if (direction is null)
                    return (null, ApiErrors.Validation($"lines[{i}].vatDirection must be INPUT or OUTPUT when taxCode is supplied."));
                // Taxable wins over TaxableBase. For example, Taxable null and TaxableBase 250
                // gives a taxable of 250.
                var taxable = MoneyMath.Round(l.Taxable ?? l.TaxableBase ?? 0m, docDecimals);
                var vat = MoneyMath.Round(l.Vat ?? 0m, docDecimals);
                if (taxable < 0 || vat < 0)
                    return (null, ApiErrors.Validation($"lines[{i}]: taxable/vat cannot be negative."));
                // One of the two must be non-zero, so taxable 0 with vat 5 passes but 0 and 0 does
                // not.
                if (taxable == 0 && vat == 0)
                    return (null, ApiErrors.Validation($"lines[{i}]: taxable or vat is required when taxCode is supplied."));
                // The resolved tax reference is stored, not the raw code the client sent.
                line["taxCode"] = taxRef;
                line["taxable"] = taxable;
                line["vat"] = vat;
                line["vatDirection"] = direction;
            }

            var trn = NullIfBlank(l.Trn);
            if (trn is not null)
                line["trn"] = trn;

            // Cost, job and project center codes are only normalized here; nothing in this method
            // looks them up.
            var costCenterCode = NormalizeCodeOrNull(l.CostCenterCode);
            if (costCenterCode is not null)
                line["costCenterCode"] = costCenterCode;

            var jobCenterCode = NormalizeCodeOrNull(l.JobCenterCode);
            if (jobCenterCode is not null)
                line["jobCenterCode"] = jobCenterCode;

            var projectCenterCode = NormalizeCodeOrNull(l.ProjectCenterCode);
            if (projectCenterCode is not null)
                line["projectCenterCode"] = projectCenterCode;

            // Allocations with zero or negative amounts are dropped silently rather than rejected.
            if (l.Allocations is { Count: > 0 })
            {
                var allocs = new List<Dictionary<string, object?>>();
                foreach (var a in l.Allocations)
                {
                    if (a.Amount <= 0m)
                        continue;
                    allocs.Add(new Dictionary<string, object?>
                    {
                        ["docId"] = a.DocId.ToString(),
                        ["amount"] = MoneyMath.Round(a.Amount, docDecimals),
                    });
                }

                // The allocations key is written only if at least one allocation survived the
                // filter.
                if (allocs.Count > 0)
                    line["allocations"] = allocs;
            }

            rows.Add(line);
        }
        return (rows, null);
    }

    // Bank-cash (BankEntry) -> [{ accountCode Dr; accountCode Cr }] lines.
    private static async Task<(List<Dictionary<string, object?>>? Lines, IResult? Error)> BuildBankEntryLinesForDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string kind,
        decimal amount,
        DocSubmitRequest req,
        CancellationToken ct)
    {
        // Each case adds one debit and one credit of the same amount, so the pair balances. A kind
        // that matches no case returns an empty list with no error.
        var lines = new List<Dictionary<string, object?>>();

        switch (kind)
        {
            // Deposit: cash at the bank goes Dr that bank's linked COA account, cash received Cr.
            case "DEPOSIT":
            {
                // The bank side comes from the bank account code or falls back to ToAccountCode;
                // errors are reported under toAccountCode.
                var (bankCode, bankErrDep) = await ResolveBankOrPostingAccountCodeAsync(conn, tx, companyId, req.BankAccountCode, req.ToAccountCode, "toAccountCode", ct);
                if (bankErrDep is not null) return (null, bankErrDep);
                // OffsetAccountCode is preferred over FromAccountCode as the source of funds.
                var (sourceCode, sourceErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, NormalizeCodeOrNull(req.OffsetAccountCode) ?? NormalizeCodeOrNull(req.FromAccountCode), "offsetAccountCode", required: true, ct);
                if (sourceErr is not null) return (null, sourceErr);
                var offsetCode = sourceCode;
                // If the resolver gives no code and no error, the company's Cash-type account
                // becomes the offset.
                if (offsetCode is null)
                {
                    var (cashCode, cashErr) = await ResolveAccountCodeByTypeForDraftAsync(conn, tx, companyId, "Cash", ct);
                    if (cashErr is not null) return (null, cashErr);
                    offsetCode = cashCode;
                }
                lines.Add(LedgerLine(bankCode!, amount, 0, "Bank deposit"));
                lines.Add(LedgerLine(offsetCode!, 0, amount, "Bank deposit source"));
                break;
            }

            // Withdrawal: cash to another account goes Dr the target, the bank Cr.
            case "WITHDRAWAL":
            {
                // For a withdrawal the bank is the paying side, so its fallback is
                // FromAccountCode.
                var (bankCode, bankErrWd) = await ResolveBankOrPostingAccountCodeAsync(conn, tx, companyId, req.BankAccountCode, req.FromAccountCode, "fromAccountCode", ct);
                if (bankErrWd is not null) return (null, bankErrWd);
                // OffsetAccountCode is preferred over ToAccountCode as the destination, with the
                // Cash-type account as the fallback below.
                var (targetCode, targetErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, NormalizeCodeOrNull(req.OffsetAccountCode) ?? NormalizeCodeOrNull(req.ToAccountCode), "offsetAccountCode", required: true, ct);
                if (targetErr is not null) return (null, targetErr);
                var destinationCode = targetCode;
                if (destinationCode is null)
                {
                    var (cashCode, cashErr) = await ResolveAccountCodeByTypeForDraftAsync(conn, tx, companyId, "Cash", ct);
                    if (cashErr is not null) return (null, cashErr);
                    destinationCode = cashCode;
                }
                lines.Add(LedgerLine(destinationCode!, amount, 0, "Bank withdrawal destination"));
                lines.Add(LedgerLine(bankCode!, 0, amount, "Bank withdrawal"));
                break;
            }

            // Contra: a transfer between two posting accounts; either side may be bank-linked.
            case "CONTRA":
            {
                // Both sides must resolve to posting accounts; neither is looked up as a bank.
                var (srcCode, srcErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, req.FromAccountCode, "fromAccountCode", required: true, ct);
                if (srcErr is not null) return (null, srcErr);
                var (dstCode, dstErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, req.ToAccountCode, "toAccountCode", required: true, ct);
                if (dstErr is not null) return (null, dstErr);
                // The check runs on the resolved codes and ignores case, so "1000" and a
                // differently cased alias of the same code are both caught.
                if (string.Equals(srcCode, dstCode, StringComparison.OrdinalIgnoreCase))
                    return (null, ApiErrors.Validation("fromAccountCode and toAccountCode cannot be the same."));
                lines.Add(LedgerLine(dstCode!, amount, 0, "Contra transfer in"));
                lines.Add(LedgerLine(srcCode!, 0, amount, "Contra transfer out"));
                break;
            }

            // Charge: a bank charge goes Dr the expense, the bank (or its linked COA account) Cr.
            case "CHARGE":
            {
                var (bankCode, bankErrChg) = await ResolveBankOrPostingAccountCodeAsync(conn, tx, companyId, req.BankAccountCode, req.FromAccountCode, "fromAccountCode", ct);
                if (bankErrChg is not null) return (null, bankErrChg);
                // ExpenseAccountCode is preferred over OffsetAccountCode; if neither resolves, the
                // company's Expense-type account is used.
                var (chosenExpenseCode, expenseErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, NormalizeCodeOrNull(req.ExpenseAccountCode) ?? NormalizeCodeOrNull(req.OffsetAccountCode), "expenseAccountCode", required: true, ct);
                if (expenseErr is not null) return (null, expenseErr);
                var expenseCode = chosenExpenseCode;
                if (expenseCode is null)
                {
                    var (typeCode, typeErr) = await ResolveAccountCodeByTypeForDraftAsync(conn, tx, companyId, "Expense", ct);
                    if (typeErr is not null) return (null, typeErr);
                    expenseCode = typeCode;
                }
                lines.Add(LedgerLine(expenseCode!, amount, 0, "Bank charges"));
                lines.Add(LedgerLine(bankCode!, 0, amount, "Bank charges paid"));
                break;
            }
        }

        return (lines, null);
    }

    /// <summary>
    /// Any transfer-only field that is merely present flags the request as a transfer, so Charges =
    /// 0 counts because it is non-null.
    /// </summary>
    private static bool IsInterAccountTransferDraft(DocSubmitRequest req) =>
        NormalizePostingCodeOrNull(req.Kind) == "IAT"
        || req.InTransit is not null
        || req.ReceivedAmount is not null
        || req.Charges is not null
        || !string.IsNullOrWhiteSpace(req.ClearingAccountCode)
        || !string.IsNullOrWhiteSpace(req.ExpectedClearDate)
        || !string.IsNullOrWhiteSpace(req.DepositedBy);

    /// <summary>
    /// Returns the balanced lines together with the resolved amounts and codes the caller needs to
    /// record the transfer.
    /// </summary>
    private static async Task<(PreparedInterAccountTransfer? Prepared, IResult? Error)> BuildInterAccountTransferLinesForDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        DocSubmitRequest req,
        int docDecimals,
        CancellationToken ct)
    {
        // Amount must be present and positive before the field-limit check runs.
        if (req.Amount is null or <= 0m)
            return (null, ApiErrors.Validation("amount must be greater than zero."));
        var amountError = FieldLimits.Amount("amount", req.Amount);
        if (amountError is not null)
            return (null, ApiErrors.Validation(amountError));

        var amount = MoneyMath.Round(req.Amount.Value, docDecimals);
        var charges = MoneyMath.Round(req.Charges ?? 0m, docDecimals);
        if (charges < 0m)
            return (null, ApiErrors.Validation("charges cannot be negative."));

        // ReceivedAmount is used only when positive; otherwise it is derived. For example, amount
        // 1000 with charges 15 gives received 985.
        var received = req.ReceivedAmount is > 0m
            ? MoneyMath.Round(req.ReceivedAmount.Value, docDecimals)
            : MoneyMath.Round(amount - charges, docDecimals);
        // A negative derived value can only mean charges exceed amount, which is what the message
        // reports.
        if (received < 0m)
            return (null, ApiErrors.Validation("charges cannot exceed amount."));
        // A difference of up to one smallest unit is tolerated for rounding. For example, amount
        // 100 with receivedAmount 90 and charges 5 is off by 5 and rejected.
        if (Math.Abs(received + charges - amount) > MoneyMath.SmallestUnit(docDecimals))
            return (null, ApiErrors.Validation("receivedAmount + charges must equal amount."));

        // Fails early, before any lookup, when charges exist but no account could take them.
        if (charges > 0m && string.IsNullOrWhiteSpace(req.ChargesAccountCode) && string.IsNullOrWhiteSpace(req.ExpenseAccountCode) && string.IsNullOrWhiteSpace(req.OffsetAccountCode))
            return (null, ApiErrors.Validation("chargesAccountCode is required when charges are entered."));

        var (fromCode, fromErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, req.FromAccountCode, "fromAccountCode", required: true, ct);
        if (fromErr is not null) return (null, fromErr);
        var (toCode, toErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, req.ToAccountCode, "toAccountCode", required: true, ct);
        if (toErr is not null) return (null, toErr);
        if (string.Equals(fromCode, toCode, StringComparison.OrdinalIgnoreCase))
            return (null, ApiErrors.Validation("fromAccountCode and toAccountCode cannot be the same."));

        // A null InTransit is treated as a direct transfer.
        var inTransit = req.InTransit ?? false;
        string? clearingCode = null;
        if (inTransit)
        {
            // An explicit clearing account wins; otherwise the company's CashInTransit-type
            // account is used, and having none is an error.
            if (!string.IsNullOrWhiteSpace(req.ClearingAccountCode))
            {
                var (cc, ccErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, req.ClearingAccountCode, "clearingAccountCode", required: true, ct);
                if (ccErr is not null) return (null, ccErr);
                clearingCode = cc;
            }
            else
            {
                var (cit, citErr) = await ResolveAccountCodeByTypeForDraftAsync(conn, tx, companyId, "CashInTransit", ct);
                if (citErr is not null || cit is null)
                    return (null, ApiErrors.Validation("no Cash-in-Transit account configured - supply clearingAccountCode or add an account with type CashInTransit."));
                clearingCode = cit;
            }
        }

        // In transit, the debit goes to the clearing account instead of the destination, though
        // toCode is still returned in the result.
        var receivingCode = inTransit ? clearingCode! : toCode!;
        string? chargesCode = null;
        // Dr receiving for received and Cr source for the full amount; the charges debit below
        // closes the gap. For example: Dr 985, Dr 15, Cr 1000.
        var lines = new List<Dictionary<string, object?>>
        {
            LedgerLine(receivingCode, received, 0, inTransit ? "Transfer in transit" : "Transfer in"),
            LedgerLine(fromCode!, 0, amount, "Transfer out"),
        };
        if (charges > 0m)
        {
            // Charges account preference order: ChargesAccountCode, then ExpenseAccountCode, then
            // OffsetAccountCode.
            var preferredCharges = NormalizeCodeOrNull(req.ChargesAccountCode) ?? NormalizeCodeOrNull(req.ExpenseAccountCode) ?? NormalizeCodeOrNull(req.OffsetAccountCode);
            var (ch, chErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, preferredCharges, "chargesAccountCode", required: true, ct);
            if (chErr is not null) return (null, chErr);
            chargesCode = ch;
            // Inserting at index 1 keeps both debits ahead of the credit line.
            lines.Insert(1, LedgerLine(chargesCode!, charges, 0, "Transfer charges"));
        }

        return (new PreparedInterAccountTransfer(lines, amount, received, charges, chargesCode, inTransit, fromCode!, toCode!, clearingCode), null);
    }

    /// <summary>
    /// Produces prepared inventory lines for one warehouse plus a JSON header, or the first error
    /// found.
    /// </summary>
    private static async Task<(PreparedInventoryLine[]? Lines, Guid? Warehouse, string? Meta, IResult? Error)> BuildAdjustmentLinesForDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        DocSubmitRequest req,
        TalroriaUser actor,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.WarehouseCode))
            return (null, null, null, ApiErrors.Validation("warehouseCode is required."));

        // The acting user is passed to the warehouse resolver along with the code.
        var (wh, whErr) = await ResolveInventoryWarehouseForDraftAsync(conn, tx, companyId, req.WarehouseCode, null, actor, ct);
        if (whErr is not null) return (null, null, null, whErr);

        var lines = new List<PreparedInventoryLine>();
        for (var i = 0; i < req.Lines.Count; i++)
        {
            var l = req.Lines[i];
            // Direction is checked before the line is prepared, so a bad direction is reported
            // even if the item is also invalid.
            var direction = NormalizeInventoryDirection(l.Direction);
            if (direction is null)
                return (null, null, null, ApiErrors.Validation($"lines[{i}].direction must be IN or OUT."));

            var (prepared, error) = await PrepareInventoryLineAsync(conn, tx, l, i, companyId, ct);
            if (error is not null) return (null, null, null, error);
            // A line's own account code overrides the header account code.
            var accountCode = NormalizeCodeOrNull(l.AccountCode ?? req.AccountCode);
            var accountError = await ValidateInventoryPostingAccountAsync(conn, tx, companyId, accountCode, i, ct);
            if (accountError is not null) return (null, null, null, accountError);
            // The default cost is per base unit and is scaled by the line's unit factor. For
            // example, a base cost of 2.5 and a factor of 12 gives 30.
            var baseCost = await DefaultInventoryCostAsync(conn, tx, companyId, prepared!.Item.Id, prepared.Item.StandardCost, ct);
            var effectiveCost = baseCost * prepared.Factor;
            // A positive rate from the request is kept as sent; otherwise the scaled cost is
            // rounded to four places.
            var rate = l.Rate is > 0 ? l.Rate.Value : MoneyMath.Round4(effectiveCost);
            // The record copy sets a one-based line number and the shared warehouse, and stores
            // the per-line direction, account, reason and remarks as JSON.
            lines.Add(prepared with
            {
                LineNo = i + 1,
                WarehouseId = wh.Id,
                Rate = rate,
                Extra = JsonSerializer.Serialize(new { direction, accountCode, reason = NullIfBlank(req.Reason), remarks = NullIfBlank(l.Remarks ?? l.Narration) }, WebJson),
            });
        }

        // Notes fall back to Remarks; blank values become null in the JSON.
        var meta = JsonSerializer.Serialize(new
        {
            warehouseCode = wh.Code,
            reason = NullIfBlank(req.Reason),
            notes = NullIfBlank(req.Notes ?? req.Remarks),
        }, WebJson);

        return (lines.ToArray(), wh.Id, meta, null);
    }
}
