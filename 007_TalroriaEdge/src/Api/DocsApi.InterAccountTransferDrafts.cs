/*
 * Turns a draft submission into journal line dictionaries with "debit" and "credit" keys for
 * general journals, bank entries and inter-account transfers. Every account, party and tax code is
 * looked up through the same connection and transaction. Each helper returns either a value or an
 * IResult error, and the first error stops the build and returns no lines. Amounts are rounded to
 * the document's decimals before they are placed on a line. Bank entries fall back to the first
 * account of a given type when no offset or expense code is supplied. Transfers can route the
 * receiving debit through a clearing account and add a separate charges line.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using static Talroria.Edge.Api.AccountingApi;
using static Talroria.Edge.Api.DocsApi;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// Resolves the extra journal lines for a draft.
    private static async Task<(List<Dictionary<string, object?>>? Lines, IResult? Error)> BuildJournalExtraLinesForDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        IReadOnlyList<DocSubmitLine> requestLines,
        int docDecimals,
        CancellationToken ct)
    {
        // One dictionary is added per request line, in request order, and any invalid line returns
        // its error with no rows at all.
        var rows = new List<Dictionary<string, object?>>();
        for (var i = 0; i < requestLines.Count; i++)
        {
            var l = requestLines[i];
            if (string.IsNullOrWhiteSpace(l.AccountCode))
                return (null, ApiErrors.Validation($"lines[{i}].accountCode is required."));
            // The pattern `is < 0` lets a null debit or credit through, and it becomes 0 below.
            // Debit null with Credit 50 gives debit 0 and credit 50.
            if (l.Debit is < 0 || l.Credit is < 0)
                return (null, ApiErrors.Validation($"lines[{i}]: debit/credit must be non-negative (swap sides instead)."));

            // A party lookup error aborts the build, and a null pid means the line gets no
            // "partyId" key.
            var (pid, pErr) = await ResolveJournalLinePartyAsync(conn, tx, companyId, l.PartyId, l.PartyCode, ct);
            if (pErr is not null) return (null, pErr);

            var line = new Dictionary<string, object?>
            {
                ["accountCode"] = l.AccountCode.Trim(),
                ["debit"] = MoneyMath.Round(l.Debit ?? 0m, docDecimals),
                ["credit"] = MoneyMath.Round(l.Credit ?? 0m, docDecimals),
                ["narration"] = l.Narration
            };
            if (pid.HasValue) line["partyId"] = pid.Value.ToString();

            // Per-line tax — resolve the tax code.
            var taxCode = NormalizeCodeOrNull(l.TaxCode);
            // The tax block runs only when the tax code normalises to non-null; otherwise Taxable,
            // Vat and VatDirection are ignored for this line.
            if (taxCode is not null)
            {
                var (taxCodeResolved, taxErr) = await ResolveJournalTaxCodeAsync(conn, tx, taxCode, ct);
                if (taxErr is not null) return (null, taxErr);
                // The direction is checked after the tax code lookup, so an unknown tax code is
                // reported before a missing direction.
                var direction = NormalizeVatDirection(l.VatDirection);
                if (direction is null)
                    return (null, ApiErrors.Validation($"lines[{i}].vatDirection must be INPUT or OUTPUT when taxCode is supplied."));
                // Accept either "taxable" or the "taxableBase" input; "taxable" wins.
                var taxable = MoneyMath.Round(l.Taxable ?? l.TaxableBase ?? 0m, docDecimals);
                var vat = MoneyMath.Round(l.Vat ?? 0m, docDecimals);
                // Opposite signs are rejected, but a zero on one side passes. Taxable -100 with
                // vat 5 fails, while taxable 100 with vat 0 is accepted.
                if ((taxable < 0 && vat > 0) || (taxable > 0 && vat < 0))
                    return (null, ApiErrors.Validation($"lines[{i}]: taxable and VAT must both be positive or both negative."));
                // Both values zero after rounding is rejected, so a tax code always carries some
                // amount.
                if (taxable == 0 && vat == 0)
                    return (null, ApiErrors.Validation($"lines[{i}]: taxable or vat is required when taxCode is supplied."));
                line["taxCode"] = taxCodeResolved;
                line["taxable"] = taxable;
                line["vat"] = vat;
                line["vatDirection"] = direction;
            }

            // TRN + cost/job/project dimensions.
            var trn = NullIfBlank(l.Trn);
            if (trn is not null) line["trn"] = trn;
            // Each dimension is added only when its code normalises to non-null, so absent
            // dimensions are missing keys, not null values.
            var costCenter = NormalizeCodeOrNull(l.CostCenterCode);
            if (costCenter is not null) line["costCenterCode"] = costCenter;
            var jobCenter = NormalizeCodeOrNull(l.JobCenterCode);
            if (jobCenter is not null) line["jobCenterCode"] = jobCenter;
            var projectCenter = NormalizeCodeOrNull(l.ProjectCenterCode);
            if (projectCenter is not null) line["projectCenterCode"] = projectCenter;

            // Per-line allocations; non-positive amounts are skipped.
            var lineAllocs = l.Allocations;
            if (lineAllocs is { Count: > 0 })
            {
                var allocRows = new List<Dictionary<string, object?>>();
                foreach (var a in lineAllocs)
                {
                    // Allocations of zero or less are dropped silently. With 2 decimals, amounts
                    // [0, 12.3456] keep a single allocation of 12.35.
                    if (a.Amount <= 0) continue;
                    allocRows.Add(new Dictionary<string, object?>
                    {
                        ["docId"] = a.DocId.ToString(),
                        ["amount"] = MoneyMath.Round(a.Amount, docDecimals)
                    });
                }
                // The "allocations" key is set only when at least one allocation survived the
                // filter.
                if (allocRows.Count > 0) line["allocations"] = allocRows;
            }
            rows.Add(line);
        }
        return (rows, null);
    }

    /// <summary>
    /// Builds a two-line entry for the given kind, using the amount exactly as passed in for both
    /// sides.
    /// </summary>
    private static async Task<(List<Dictionary<string, object?>>? Lines, IResult? Error)> BuildBankEntryLinesForDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string kind,
        decimal amount,
        DocSubmitRequest req,
        CancellationToken ct)
    {
        var lines = new List<Dictionary<string, object?>>();
        switch (kind)
        {
            case "DEPOSIT":
            {
                // For a deposit, the bank side comes from BankAccountCode or ToAccountCode, and
                // errors are reported under "toAccountCode".
                var (bank, bErr) = await ResolveBankOrPostingAccountCodeAsync(conn, tx, companyId, req.BankAccountCode, req.ToAccountCode, "toAccountCode", ct);
                if (bErr is not null) return (null, bErr);
                // The offset is taken from OffsetAccountCode, or FromAccountCode when that is
                // blank, and suspense accounts are refused here.
                var (offset, oErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, NormalizeCodeOrNull(req.OffsetAccountCode) ?? NormalizeCodeOrNull(req.FromAccountCode), "offsetAccountCode", allowSuspense: false, ct);
                if (oErr is not null) return (null, oErr);
                // When no offset code was given, the first account of type "Cash" is used instead.
                var (offsetResolved, offStrayErr) = offset is not null ? ((string?)offset, (IResult?)null) : await ResolveAccountCodeByTypeForDraftAsync(conn, tx, companyId, "Cash", ct);
                if (offStrayErr is not null) return (null, offStrayErr);
                // A deposit debits the bank and credits the offset source for the same amount.
                lines.Add(AccountEntry(bank!, amount, 0m, "Bank deposit"));
                lines.Add(AccountEntry(offset ?? offsetResolved!, 0m, amount, "Bank deposit source"));
                break;
            }
            case "WITHDRAWAL":
            {
                // A withdrawal mirrors a deposit: the bank comes from FromAccountCode, the offset
                // from OffsetAccountCode or ToAccountCode, and the offset is debited.
                var (bank, bErr) = await ResolveBankOrPostingAccountCodeAsync(conn, tx, companyId, req.BankAccountCode, req.FromAccountCode, "fromAccountCode", ct);
                if (bErr is not null) return (null, bErr);
                var (offset, oErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, NormalizeCodeOrNull(req.OffsetAccountCode) ?? NormalizeCodeOrNull(req.ToAccountCode), "offsetAccountCode", allowSuspense: false, ct);
                if (oErr is not null) return (null, oErr);
                var (offsetResolved, offStrayErr) = offset is not null ? ((string?)offset, (IResult?)null) : await ResolveAccountCodeByTypeForDraftAsync(conn, tx, companyId, "Cash", ct);
                if (offStrayErr is not null) return (null, offStrayErr);
                lines.Add(AccountEntry(offset ?? offsetResolved!, amount, 0m, "Bank withdrawal destination"));
                lines.Add(AccountEntry(bank!, 0m, amount, "Bank withdrawal"));
                break;
            }
            case "CONTRA":
            {
                // A contra entry has no type fallback, and both accounts may be suspense accounts.
                // The same-account check compares resolved codes without regard to case.
                var (from, fErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, req.FromAccountCode, "fromAccountCode", allowSuspense: true, ct);
                if (fErr is not null) return (null, fErr);
                var (to, tErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, req.ToAccountCode, "toAccountCode", allowSuspense: true, ct);
                if (tErr is not null) return (null, tErr);
                if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
                    return (null, ApiErrors.Validation("fromAccountCode and toAccountCode cannot be the same."));
                // The receiving account is debited and the sending account is credited.
                lines.Add(AccountEntry(to!, amount, 0m, "Contra transfer in"));
                lines.Add(AccountEntry(from!, 0m, amount, "Contra transfer out"));
                break;
            }
            case "CHARGE":
            {
                // For a charge, the expense comes from ExpenseAccountCode, then OffsetAccountCode,
                // then the first "Expense" type account. The expense is debited and the bank
                // credited.
                var (bank, bErr) = await ResolveBankOrPostingAccountCodeAsync(conn, tx, companyId, req.BankAccountCode, req.FromAccountCode, "fromAccountCode", ct);
                if (bErr is not null) return (null, bErr);
                var (expense, eErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, NormalizeCodeOrNull(req.ExpenseAccountCode) ?? NormalizeCodeOrNull(req.OffsetAccountCode), "expenseAccountCode", allowSuspense: false, ct);
                if (eErr is not null) return (null, eErr);
                var (expenseResolved, expStrayErr) = expense is not null ? ((string?)expense, (IResult?)null) : await ResolveAccountCodeByTypeForDraftAsync(conn, tx, companyId, "Expense", ct);
                if (expStrayErr is not null) return (null, expStrayErr);
                lines.Add(AccountEntry(expense ?? expenseResolved!, amount, 0m, "Bank charges"));
                lines.Add(AccountEntry(bank!, 0m, amount, "Bank charges paid"));
                break;
            }
        }

        // A kind that matches no case gives an empty list with no error.
        return (lines, null);
    }

    /// <summary>
    /// True when the kind is "IAT" or when any transfer-only field is present under any kind.
    /// Charges = 0 still counts, because only null is treated as absent.
    /// </summary>
    private static bool IsInterAccountTransferDraft(DocSubmitRequest req)
        => NormalizePostingCodeOrNull(req.Kind) == "IAT"
           || req.InTransit is not null
           || req.ReceivedAmount is not null
           || req.Charges is not null
           || !string.IsNullOrWhiteSpace(req.ClearingAccountCode)
           || !string.IsNullOrWhiteSpace(req.ExpectedClearDate)
           || !string.IsNullOrWhiteSpace(req.DepositedBy);

    /// Builds a Dr receiving / Cr sending transfer, optionally through Cash-in-transit and charges.
    private static async Task<(PreparedInterAccountTransfer? Prepared, IResult? Error)> BuildInterAccountTransferLinesForDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        DocSubmitRequest req,
        int docDecimals,
        CancellationToken ct)
    {
        // A null or non-positive amount is rejected before the FieldLimits range check.
        if (req.Amount is null || req.Amount <= 0)
            return (null, ApiErrors.Validation("amount must be greater than zero."));
        var amountErr = FieldLimits.Amount("amount", req.Amount);
        if (amountErr is not null) return (null, ApiErrors.Validation(amountErr));

        var amount = MoneyMath.Round(req.Amount.Value, docDecimals);
        // Missing charges mean 0, and negative charges are rejected after rounding.
        var charges = MoneyMath.Round(req.Charges ?? 0m, docDecimals);
        if (charges < 0) return (null, ApiErrors.Validation("charges cannot be negative."));

        // A positive ReceivedAmount is used as given, while zero or negative counts as absent.
        // Amount 1000 with charges 15 then gives received 985.
        var received = req.ReceivedAmount is > 0
            ? MoneyMath.Round(req.ReceivedAmount.Value, docDecimals)
            : MoneyMath.Round(amount - charges, docDecimals);
        // Amount 1000, charges 15 and received 980 differ by 5 and are rejected. Only a gap of at
        // most one smallest unit for the decimals is tolerated.
        if (Math.Abs(received + charges - amount) > MoneyMath.SmallestUnit(docDecimals))
            return (null, ApiErrors.Validation("receivedAmount + charges must equal amount."));
        // Charges require one of three account fields, checked before any database lookup is made.
        if (charges > 0 && string.IsNullOrWhiteSpace(req.ChargesAccountCode)
            && string.IsNullOrWhiteSpace(req.ExpenseAccountCode) && string.IsNullOrWhiteSpace(req.OffsetAccountCode))
            return (null, ApiErrors.Validation("chargesAccountCode is required when charges are entered."));

        var (from, fromErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, req.FromAccountCode, "fromAccountCode", allowSuspense: true, ct);
        if (fromErr is not null) return (null, fromErr);
        var (to, toErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, req.ToAccountCode, "toAccountCode", allowSuspense: true, ct);
        if (toErr is not null) return (null, toErr);
        // Codes are compared after resolution, so two inputs that resolve to one account are
        // rejected.
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            return (null, ApiErrors.Validation("fromAccountCode and toAccountCode cannot be the same."));

        var inTransit = req.InTransit == true;
        string? clearingCode = null;
        // In transit, the clearing account is either the supplied code or the first
        // "CashInTransit" account. Any lookup failure or null result for that type becomes a
        // single validation message.
        if (inTransit)
        {
            if (!string.IsNullOrWhiteSpace(req.ClearingAccountCode))
            {
                var (resolvedClearing, clearingErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, req.ClearingAccountCode, "clearingAccountCode", allowSuspense: true, ct);
                if (clearingErr is not null) return (null, clearingErr);
                clearingCode = resolvedClearing;
            }
            else
            {
                var (resolved, errorResult) = await ResolveAccountCodeByTypeForDraftAsync(conn, tx, companyId, "CashInTransit", ct);
                if (errorResult is not null || resolved is null)
                    return (null, ApiErrors.Validation("no Cash-in-Transit account configured - supply clearingAccountCode or add an account with type CashInTransit."));
                clearingCode = resolved;
            }
        }

        // In transit, the receiving debit goes to the clearing account, and the "to" account gets
        // no line in this draft.
        var receivingCode = inTransit ? clearingCode! : to!;
        var lines = new List<Dictionary<string, object?>>
        {
            TransferEntry(
                receivingCode,
                received,
                0m,
                inTransit ? "Transfer in transit" : "Transfer in")
        };

        string? resolvedChargesCode = null;
        if (charges > 0)
        {
            var chargesSource = NormalizeCodeOrNull(req.ChargesAccountCode) ?? NormalizeCodeOrNull(req.ExpenseAccountCode) ?? NormalizeCodeOrNull(req.OffsetAccountCode);
            var (chargesCode, chargesErr) = await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, chargesSource, "chargesAccountCode", allowSuspense: true, ct);
            if (chargesErr is not null) return (null, chargesErr);
            resolvedChargesCode = chargesCode;
            // Inserting at index 1 keeps the order receiving, charges, sending. Amount 1000 with
            // charges 15 gives Dr receiving 985, Dr charges 15, Cr from 1000.
            lines.Insert(1, TransferEntry(chargesCode!, charges, 0m, "Transfer charges"));
        }
        // The sending account is credited the full amount, which matches the debits of received
        // plus charges within the rounding tolerance.
        lines.Add(TransferEntry(from!, 0m, amount, "Transfer out"));

        // Both "from" and "to" are returned along with the clearing code, even when the receiving
        // line was posted to the clearing account.
        return (new PreparedInterAccountTransfer(lines, amount, received, charges, resolvedChargesCode, inTransit, from!, to!, clearingCode), null);
    }
}
