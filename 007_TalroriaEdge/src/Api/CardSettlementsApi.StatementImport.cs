/*
 * Imports one acquirer card statement, supplied as CSV, for a single payment mode. The rows are
 * parsed and checked against the currency's decimals and the statement ties before anything is
 * written. The rows are then matched against that mode's pool of payments not yet settled. The
 * header and lines are written and recomputed in one transaction, and a unique constraint on the
 * file hash turns a repeat import into a conflict. An audit entry follows the commit, and the
 * response is the stored settlement's detail JSON.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Card settlement import and matching: the acquirer statement of one payment mode is imported as a
/// unit, and every line is matched either automatically or with suggestions the user must confirm.
/// </summary>
public static partial class CardSettlementsApi
{
    // ---------------------------------------------------------------- import

    /// <summary>
    /// Imports one statement file. The file is parsed and its amounts and totals are checked before
    /// anything is written. The lines are then matched against the payment mode's pool and stored
    /// together with the header in a single transaction. A file already imported for the same payment
    /// mode is rejected as a duplicate.
    /// </summary>
    private static async Task<IResult> ImportAsync(ImportBody req, IEntitlements ent, IConfiguration cfg,
        RequestScope scope, NpgsqlDataSource db, IAuditWriter audit, CancellationToken ct)
    {
        // A non-null result from Gate or the branch guard is returned as is, so a denied call
        // never parses the file or opens a connection.
        if (Gate(ent) is { } denied)
        {
            return denied;
        }

        if (SystemJournal.BranchEdgeGuard(cfg) is { } guarded)
        {
            return guarded;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        var (lines, errors) = MerchantFee.ParseCsv(req.Csv);
        // At most eight parse messages are shown. For example, 11 errors give the first eight
        // joined by spaces and then " (+3 more)".
        if (errors.Count > 0)
        {
            return ApiErrors.Validation(string.Join(" ", errors.Take(8))
                                        + (errors.Count <= 8 ? "" : $" (+{errors.Count - 8} more)"));
        }

        await using var conn = await db.OpenConnectionAsync(ct);

        // ResolveAsync supplies the currency, decimals, settings and fee profile used by every
        // later step, or an error result that ends the import.
        var (ctx, error) = await ResolveAsync(conn, companyId, req.PaymentModeId, ct);
        if (error is not null)
        {
            return error;
        }

        // Each of Gross, Fee, Vat and Net on every row must fit the currency's decimals. The
        // message reports the row as LineNo + 1.
        foreach (var line in lines)
        {
            foreach (var amount in new[] { line.Gross, line.Fee, line.Vat, line.Net })
            {
                if (!FitsDecimals(amount, ctx.Decimals))
                {
                    return ApiErrors.Validation(
                        $"Row {line.LineNo + 1}: amounts can have at most {ctx.Decimals} decimals in {ctx.Currency}.");
                }
            }
        }

        // The request's statement date is used when it parses. Otherwise the latest transaction
        // date in the file is used, and today's date when no row has one.
        var statementDate = TryDate(req.StatementDate, out var parsedStatementDate)
            ? parsedStatementDate
            : lines.Where(line => line.TxnDate is not null)
                .Select(line => line.TxnDate!.Value)
                .DefaultIfEmpty(DateOnly.FromDateTime(DateTime.Today))
                .Max();
        DateOnly? valueDate = TryDate(req.ValueDate, out var parsedValueDate) ? parsedValueDate : null;

        var salesGross = lines.Where(line => line.Kind == "SALE").Sum(line => line.Gross);
        // Refunds, chargebacks and adjustments are negated, so rows that reduce the payout add up
        // to positive totals. Adjustments are summed from Net, not Gross.
        var refunds = -lines.Where(line => line.Kind == "REFUND").Sum(line => line.Gross);
        var chargebacks = -lines.Where(line => line.Kind == "CHARGEBACK").Sum(line => line.Gross);
        var adjustments = -lines.Where(line => line.Kind == "ADJUSTMENT").Sum(line => line.Net);
        var feeTotal = lines.Sum(line => line.Fee);
        var vatTotal = lines.Sum(line => line.Vat);
        var netTotal = lines.Sum(line => line.Net);

        // A negative adjustments total means the ADJUSTMENT rows' Net sums to more than zero, that
        // is, they add money.
        if (adjustments < 0m)
        {
            return ApiErrors.Validation(
                "An ADJUSTMENT row that adds money to the statement is not supported in this release; record it as a separate bank entry.");
        }

        if (feeTotal < 0m || vatTotal < 0m)
        {
            return ApiErrors.Validation("The total fee and VAT of the statement cannot be negative.");
        }

        try
        {
            // AssertTies signals a failed tie by throwing TalroriaPostingException, which becomes
            // the error response.
            MerchantFee.AssertTies(salesGross, refunds, feeTotal, vatTotal, chargebacks, adjustments, netTotal);
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }

        // The mode id is part of the hash, so the same file hashes differently under another mode.
        // CRLF is turned into LF and the text is trimmed first, so those variants of one file hash
        // the same.
        var fileHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            ctx.ModeId.ToString("N") + "|" + (req.Csv ?? "").Replace("\r\n", "\n").Trim())));

        // The pool is read before the transaction begins, and only payments free for a new
        // settlement are included.
        var (pool, _) = await PoolAsync(conn, companyId, ctx.ModeId, ctx.Settings.CutoverDate, PoolScope.FreeForNewSettlement,
            ctx.Currency, ctx.Decimals, ct);

        var results = MerchantFee.Match(
            lines.Select(line => new MerchantFee.StatementLine(line.LineNo, line.Kind, line.TxnDate,
                line.Auth, line.Gross)).ToList(),
            pool.Select(row => new MerchantFee.PoolPayment(row.PaymentId, row.DocId, row.DocNo, row.Date, row.RefNo, row.Booked)).ToList(),
            ctx.Settings.Tolerance, ctx.Settings.MaxSubsetCandidates, ctx.Decimals);
        // This dictionary needs exactly one match result per line number. A duplicate would throw
        // here, and a missing one would throw at the lookup below.
        var byLine = results.ToDictionary(result => result.LineNo);
        var poolById = pool.ToDictionary(row => row.PaymentId);

        Guid settlementId;
        string number;
        try
        {
            await using var tx = await conn.BeginTransactionAsync(ct);

            number = await NextNumberAsync(conn, tx, companyId, ct);
            settlementId = await InsertHeaderAsync(conn, tx, companyId, userId, ctx, "CSV", fileHash, number,
                statementDate, valueDate, Blank(req.StatementRef), Blank(req.AcquirerInvoiceNo),
                Blank(req.Notes) ?? Blank(req.FileName),
                lines.Where(line => line.TxnDate is not null).Select(line => line.TxnDate).DefaultIfEmpty(null).Min(),
                lines.Where(line => line.TxnDate is not null).Select(line => line.TxnDate).DefaultIfEmpty(null).Max(),
                salesGross, refunds, feeTotal, vatTotal, chargebacks, adjustments, netTotal,
                null, null, null, ct);

            foreach (var line in lines)
            {
                var match = byLine[line.LineNo];
                // Only an automatic match links a payment, which is the first id in the result.
                // Suggested ids are kept only in the raw JSON for the user to confirm.
                var matched = match.Status == "MATCHED_AUTO" ? poolById[match.PaymentIds[0]] : null;
                // An expected fee is computed only for SALE rows. The rule is picked by the row's
                // transaction date, or by the statement date when the row has none.
                var expectedFee = line.Kind == "SALE"
                    ? MerchantFee.ExpectedFee(
                        MerchantFee.PickRule(ctx.Profile.Rules, line.TxnDate ?? statementDate, line.Scheme,
                            line.CardType, line.Origin),
                        line.Gross, ctx.Decimals)
                    : 0m;
                var rawJson = JsonSerializer.Serialize(
                    new
                    {
                        line.Raw,
                        SuggestedPaymentIds = match.Status == "SUGGESTED" ? match.PaymentIds : null
                    },
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));

                await InsertLineAsync(conn, tx, companyId, settlementId, line.LineNo, line.Kind, line.TxnDate, line,
                    line.Gross, line.Fee, line.Vat, line.Net, expectedFee, matched, match.Status, match.Rule,
                    userId, rawJson, ct);
            }

            // Totals are recomputed inside the same transaction, so the header and lines are
            // committed together.
            await RecomputeAsync(conn, tx, settlementId, ct);
            await tx.CommitAsync(ct);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505" && ex.ConstraintName == "ux_card_settlement_import")
        {
            return ApiErrors.Conflict("DUPLICATE_IMPORT",
                "This statement file was already imported for this payment mode.");
        }

        // The audit entry is written only after the commit and records the first 16 hex characters
        // of the hash.
        await audit.WriteAsync("card.settlement.imported", "card_settlement", settlementId,
            new { number, lineCount = lines.Count, fileHash = fileHash[..16] }, ct);

        return Json(await LoadDetailJsonAsync(conn, companyId, settlementId, ct));
    }
}
