/*
 * Walks the request lines in order, passing untaxed lines through unchanged and validating and
 * annotating each taxed line, while collecting generated VAT lines in a separate list. The
 * generated lines are appended only after every request line, so request lines keep their original
 * positions. Tax codes are read at most once per call through a cache, and the VAT input and
 * output account codes are resolved on first need and reused. Any failure returns null lists
 * together with a validation result, and the caller must check Error first.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Active tax-table row for a code; Kind is read but not used by the expansion.
    /// </summary>
    private sealed record TjvTaxInfo(string Code, decimal Rate, string? Kind);

    /// <summary>
    /// On success Error is null and SyntheticLineIndices holds the positions of the generated lines
    /// in ExpandedLines.
    /// </summary>
    private static async Task<(List<DocSubmitLine> ExpandedLines, HashSet<int> SyntheticLineIndices, IResult? Error)> ExpandTaxJournalVatLinesAsync(
        string? voucherType,
        IReadOnlyList<DocSubmitLine> requestLines,
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        CancellationToken ct,
        int docDecimals,
        Guid companyId)
    {
        var isRcm = (voucherType ?? "") == "RCM";
        // Only INCOME_OUTPUT makes OUTPUT the default; any other voucher type, including null or
        // RCM, defaults to INPUT.
        var defaultDirection = (voucherType ?? "") == "INCOME_OUTPUT" ? "OUTPUT" : "INPUT";
        // Case-insensitive keys, so codes that differ only in case share one lookup.
        var taxCache = new Dictionary<string, TjvTaxInfo>(StringComparer.OrdinalIgnoreCase);

        string? vatInputCode = null;
        string? vatOutputCode = null;

        var userLines = new List<DocSubmitLine>();
        var synthetic = new List<DocSubmitLine>();

        for (var i = 0; i < requestLines.Count; i++)
        {
            var l = requestLines[i];
            var code = NormalizeCodeOrNull(l.TaxCode);
            if (code is null)
            {
                userLines.Add(l);
                continue;
            }

            if (!taxCache.TryGetValue(code, out var tax))
            {
                var row = await conn.QuerySingleOrDefaultAsync<(string Code, decimal Rate, string? Kind)?>(
                    new CommandDefinition(
                        "SELECT code, rate, kind FROM tax_code WHERE code = @Code AND is_active AND NOT is_deleted",
                        new { Code = code }, transaction: tx, cancellationToken: ct));
                // A code that is missing, inactive or deleted fails the whole call, naming the
                // request line index.
                if (row is null)
                    return (null!, null!, ApiErrors.Validation($"lines[{i}]: tax code '{code}' is not active."));

                tax = new TjvTaxInfo(row.Value.Code, row.Value.Rate, row.Value.Kind);
                taxCache[code] = tax;
            }

            // Rounding happens before the side check, so an amount that rounds to zero, or a
            // negative amount, counts as absent on that side.
            var debit = MoneyMath.Round(l.Debit ?? 0m, docDecimals);
            var credit = MoneyMath.Round(l.Credit ?? 0m, docDecimals);
            var hasDebit = debit > 0m;
            var hasCredit = credit > 0m;
            if (hasDebit == hasCredit)
                return (null!, null!, ApiErrors.Validation($"lines[{i}]: a tax line carries its net amount on the Debit side or the Credit side, not both and not neither."));

            var net = hasDebit ? debit : credit;

            var rawDir = NormalizeVatDirection(l.VatDirection) ?? defaultDirection;
            var direction = rawDir;
            // Sign is +1 when the net sits on the side usual for the direction (debit for INPUT,
            // credit for OUTPUT) and -1 otherwise. For example, an INPUT line with a 100 credit
            // gets Taxable -100.
            var sign = (direction == "INPUT" ? hasDebit : hasCredit) ? 1m : -1m;

            // Example: net 200.00 at rate 15 with two decimals gives 30.00, and rate 12.5 on 10.01
            // gives 1.25125, which rounds to 1.25.
            var vat = MoneyMath.Round(net * tax.Rate / 100m, docDecimals);

            // The stored code comes from the table row, so its casing may differ from the request.
            userLines.Add(l with
            {
                TaxCode = tax.Code,
                VatDirection = direction,
                Debit = debit,
                Credit = credit,
                Taxable = sign * net,
                TaxableBase = null,
                Vat = sign * vat,
            });

            // A zero rate, or VAT that rounds to zero, still annotates the line but generates
            // nothing.
            if (vat == 0m)
                continue;

            // Ordinary VAT is posted on the same side as the net amount.
            var debitSide = hasDebit;
            var label = $"VAT {tax.Code} {tax.Rate:0.##}%";

            // Reverse charge needs both accounts whatever the direction. The input line takes the
            // net's side and the output line the opposite side, so the pair nets to zero. Only the
            // output line carries VAT reporting fields.
            if (isRcm)
            {
                vatInputCode ??= (await ResolveAccountCodeByTypeForDraftAsync(conn, tx, companyId, "VatInput", ct)).Item1;
                vatOutputCode ??= (await ResolveAccountCodeByTypeForDraftAsync(conn, tx, companyId, "VatOutput", ct)).Item1;
                if (vatInputCode is null)
                    return (null!, null!, ApiErrors.Validation("No VAT Input account is set up in the chart of accounts."));

                if (vatOutputCode is null)
                    return (null!, null!, ApiErrors.Validation("No VAT Output account is set up in the chart of accounts."));

                synthetic.Add(new DocSubmitLine(
                    Account: vatInputCode,
                    Debit: debitSide ? vat : 0m,
                    Credit: debitSide ? 0m : vat,
                    Description: $"{label} (reverse charge input)"));
                synthetic.Add(new DocSubmitLine(
                    Account: vatOutputCode,
                    Debit: debitSide ? 0m : vat,
                    Credit: debitSide ? vat : 0m,
                    Description: $"{label} (reverse charge output)",
                    VatCategory: tax.Code,
                    Taxable: sign * net,
                    Vat: sign * vat,
                    VatDirection: "OUTPUT"));
                // Skips the direction-based branch below.
                continue;
            }

            if (direction == "INPUT")
            {
                vatInputCode ??= (await ResolveAccountCodeByTypeForDraftAsync(conn, tx, companyId, "VatInput", ct)).Item1;
                if (vatInputCode is null)
                    return (null!, null!, ApiErrors.Validation("No VAT Input account is set up in the chart of accounts."));

                synthetic.Add(new DocSubmitLine(
                    Account: vatInputCode,
                    Debit: debitSide ? vat : 0m,
                    Credit: debitSide ? 0m : vat,
                    Description: label));
            }
            else
            {
                // Any direction other than INPUT posts to the VAT Output account.
                vatOutputCode ??= (await ResolveAccountCodeByTypeForDraftAsync(conn, tx, companyId, "VatOutput", ct)).Item1;
                if (vatOutputCode is null)
                    return (null!, null!, ApiErrors.Validation($"No {(direction == "INPUT" ? "VAT Input" : "VAT Output")} account is set up in the chart of accounts."));

                synthetic.Add(new DocSubmitLine(
                    Account: vatOutputCode,
                    Debit: debitSide ? vat : 0m,
                    Credit: debitSide ? 0m : vat,
                    Description: label));
            }
        }

        // Example: three request lines plus two generated lines give indices 3 and 4.
        var indices = new HashSet<int>();
        foreach (var s in synthetic)
        {
            indices.Add(userLines.Count);
            userLines.Add(s);
        }

        return (userLines, indices, null);
    }
}
