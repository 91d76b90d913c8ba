/*
 * Posts a month-end accrual of estimated card fees, dated the last day of the requested month, and
 * a matching reversal dated the first day of the next month. A request is checked against the
 * entitlement gate, the branch-edge guard, the yyyy-MM month format, a per-company action lock and
 * the merchant-fee settings. Live accrual and reversal journals already filed for the month are
 * then looked up. When neither exists, fees are estimated per payment mode from the pool still
 * unsettled at month end. Otherwise the amount of the existing document is reused. A preview
 * returns the estimate without posting; a real run checks the books locks, posts whichever side is
 * missing, cancels a just-posted accrual if the reversal fails, and writes an audit entry.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;
using Talroria.Edge.Auth;

namespace Talroria.Edge.Api;

public static partial class CardSettlementsApi
{
    /// <summary>
    /// Lock name passed with the company id to ActionLock.TryAcquireAsync; a non-preview run that
    /// cannot acquire it is answered with CARD_SETTLEMENT_BUSY.
    /// </summary>
    private const string AccrualLock = "cardaccrual";

    public static async Task<IResult> AccrueMonth(
        RequestScope scope, IPostingEngine posting, NpgsqlDataSource db, Talroria.Contracts.IEntitlements ent,
        IAuditWriter audit, AccrualRequest req, IConfiguration cfg, CancellationToken ct)
    {
        // A non-null result from Gate ends the request before any other work.
        if (Gate(ent) is { } g) return g;
        bool preview = req.Preview ?? false;
        // A preview may still run where the branch-edge guard benches real posting.
        if (!preview && SystemJournal.BranchEdgeGuard(cfg) is { } benched) return benched;
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        // Appending "-01" turns a yyyy-MM value into a full date for the exact parse; a null
        // month, a full date or any other shape fails and gets the validation error.
        if (!DateOnly.TryParseExact(req.Month + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly first))
            return ApiErrors.Validation("month must be yyyy-MM.");
        // Last day of the month, so a 30-day month books on day 30; the reversal lands on day 1 of
        // the following month.
        DateOnly entryDate = first.AddMonths(1).AddDays(-1);
        DateOnly reverseDate = first.AddMonths(1);

        // Preview takes no lock; `await using` keeps the lock held until the method returns,
        // covering both postings.
        await using ActionLock? alock = preview ? null : await ActionLock.TryAcquireAsync(db, AccrualLock, companyId, ct);
        if (!preview && alock is null)
            return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "An accrual run is already in progress.");

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        var (cfgS, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!cfgS.Enabled)
            return NotEnabled();
        if (!cfgS.MonthEndAccrual)
            return ApiErrors.Conflict("ACCRUAL_OFF", "The month-end fee accrual is switched off in the merchant-fee settings.");

        // Existing live accrual / reversal for this month.
        const string existingSql = """
            SELECT d.id, d.doc_no, COALESCE((SELECT sum(g.debit) FROM gl_entry g WHERE g.doc_id = d.id AND NOT g.is_reversal AND NOT g.is_deleted), 0)
            FROM doc d WHERE d.company_id = @CompanyId AND d.doc_type = 'JV' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
              AND d.extra->>'source' = 'CARD_FEE_ACCRUAL' AND d.extra->>'period' = @Period AND d.extra->>'role' = @Role LIMIT 1
            """;
        // Null when no live document matches; Amt is the sum of its non-reversal debits, which for
        // these two-line journals equals the posted fee total.
        var existing = await conn.QuerySingleOrDefaultAsync<(Guid Id, string DocNo, decimal Amt)?>(new CommandDefinition(
            existingSql, new { CompanyId = companyId, Period = req.Month, Role = "ACCRUAL" }, cancellationToken: ct));
        var existingReversal = await conn.QuerySingleOrDefaultAsync<(Guid Id, string DocNo, decimal Amt)?>(new CommandDefinition(
            existingSql, new { CompanyId = companyId, Period = req.Month, Role = "REVERSAL" }, cancellationToken: ct));
        // With both documents live the month is done. An accrual without its reversal falls
        // through, and only the reversal is posted again; a reversal without its accrual falls
        // through, and only the accrual is posted again, for the amount already reversed.
        if (existing is not null && existingReversal is not null)
            return ApiErrors.Conflict("ALREADY_ACCRUED", $"{req.Month} has already been accrued.");

        // Estimate the fees per payment mode from the pool still unsettled at month end.
        var (ccy, ccyDecimals) = await SystemJournal.BaseCurrencyAsync(conn, companyId, ct);
        var modes = await conn.QueryAsync<(Guid Id, string Code)>(new CommandDefinition(
            "SELECT id, code FROM payment_mode WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            new { CompanyId = companyId }, cancellationToken: ct));
        // Both stay 0 and the breakdown stays empty when a resumed run reuses an existing amount
        // instead of estimating.
        decimal feeTotal = 0m; int txCount = 0;
        var breakdown = new List<object>();
        // Estimation runs only when neither side exists; with one side live, feeTotal is taken
        // from that document so accrual and reversal stay equal.
        if (existing is null && existingReversal is null)
            foreach (var m in modes)
            {
                // Payment modes without a fee profile are skipped entirely.
                var prof = cfgS.ProfileForMode(m.Code);
                if (prof is null) continue;
                // Only transactions still unsettled as of entryDate feed the estimate.
                var (rows, _) = await PoolAsync(conn, companyId, m.Id, cfgS.CutoverDate, PoolScope.UnsettledAsOfDate,
                    ccy, ccyDecimals, ct, null, entryDate, null);
                decimal estFee = 0m, bookedSum = 0m;
                foreach (var r in rows)
                {
                    // Each row's rule is picked by its own date, so a rule change within the month
                    // prices earlier and later rows differently.
                    estFee += MerchantFee.ExpectedFee(MerchantFee.PickRule(prof.Rules, r.Date, null, null, null), r.Booked, ccyDecimals);
                    bookedSum += r.Booked;
                }
                // Modes whose pool is empty add nothing to the totals or the breakdown.
                if (rows.Count == 0) continue;
                decimal expectedAccrual = estFee;
                feeTotal += expectedAccrual; txCount += rows.Count;
                // edgeRate is the estimate as a percentage of booked value, to 4 places: 25 on
                // 1000 booked gives 2.5.
                breakdown.Add(new { modeCode = m.Code, txCount = rows.Count,
                    bookedSum, expected = expectedAccrual,
                    edgeRate = bookedSum == 0 ? 0m : MoneyMath.Round(expectedAccrual * 100m / bookedSum, 4) });
            }
        else
            feeTotal = existing?.Amt ?? existingReversal!.Value.Amt;

        // Previews return here, before the books-lock checks and any posting; alreadyAccrued
        // reflects only the accrual side.
        if (preview)
            return Results.Ok(new { preview = true, posted = false, month = req.Month, expectedTotal = feeTotal,
                txCount, breakdown, reversalDate = reverseDate.ToString("yyyy-MM-dd"),
                alreadyAccrued = existing is not null });
        // A zero or negative total posts nothing.
        if (feeTotal <= 0m)
            return Results.Ok(new { posted = false, expectedTotal = 0m, txCount });
        // A lock on the month-end date only blocks when the accrual still has to be posted.
        if (await SystemJournal.BooksLockMessageAsync(conn, companyId, entryDate, ct) is { } lockA && existing is null)
            return ApiErrors.Conflict("BOOKS_LOCKED", lockA);
        // The reversal date is checked on every real run that reaches this point.
        if (await SystemJournal.BooksLockMessageAsync(conn, companyId, reverseDate, ct) is { } lockB)
            return ApiErrors.Conflict("BOOKS_LOCKED", lockB);

        // Posting failures must surface, not escape as an HTML 500: the reversal failing
        // must not strand a live accrual.
        SubmitResult? accrual = null;
        // Both postings carry a dedupe key of month plus role, matching the key stored in the
        // document's extra data.
        try
        {
            // A resumed run skips the accrual and reverses the amount already booked, or skips a
            // live reversal and accrues the amount it reversed, so both sides stay equal.
            if (existing is null)
                accrual = await SystemJournal.PostAsync(db, posting, companyId, userId, entryDate,
                    null, new SystemJournal.Line[]
                    { new(cfgS.Accounts.FeeExpense, feeTotal, 0m, $"Estimated card fees {req.Month}"),
                      new(cfgS.Accounts.AccruedFees, 0m, feeTotal, $"Estimated card fees {req.Month}") },
                    "CARD_FEE_ACCRUAL", new Dictionary<string, object?> { ["period"] = req.Month, ["role"] = "ACCRUAL",
                        ["key"] = $"{req.Month}:ACCRUAL", ["breakdown"] = breakdown },
                    $"Card fee accrual {req.Month} (estimated, reverses {reverseDate:yyyy-MM-dd})",
                    ct, dedupe: ("key", $"{req.Month}:ACCRUAL"));

            // Same amount with debit and credit accounts swapped, undoing the accrual on the first
            // day of the next month.
            if (existingReversal is null)
                await SystemJournal.PostAsync(db, posting, companyId, userId, reverseDate,
                    null, new SystemJournal.Line[]
                    { new(cfgS.Accounts.AccruedFees, feeTotal, 0m, $"Reversal of estimated card fees {req.Month}"),
                      new(cfgS.Accounts.FeeExpense, 0m, feeTotal, $"Reversal of estimated card fees {req.Month}") },
                    "CARD_FEE_ACCRUAL", new Dictionary<string, object?> { ["period"] = req.Month, ["role"] = "REVERSAL",
                        ["key"] = $"{req.Month}:REVERSAL" }, $"Reversal of card fee accrual {req.Month}", ct,
                    dedupe: ("key", $"{req.Month}:REVERSAL"));
        }
        catch (TalroriaPostingException ex)
        {
            // Only an accrual posted in this call is cancelled; when the accrual itself fails,
            // accrual is still null and nothing is cancelled.
            if (accrual is not null) await posting.CancelAsync(accrual.DocId, userId, ct);
            return ApiErrors.FromPosting(ex);
        }

        // The logged doc is the new accrual's number, or the existing one when only the reversal
        // was posted, which is when reversed is true.
        await audit.WriteAsync("card.fees.accrued", "settings", null,
            new { month = req.Month, amount = feeTotal, txCount, doc = accrual?.DocNo ?? existing?.DocNo, reversed = existing is not null },
            ct);
        // The response mirrors the audit fields and adds the per-mode breakdown, empty for resumed
        // runs.
        return Results.Ok(new { posted = true, reversed = existing is not null,
            expectedTotal = feeTotal, txCount, doc = accrual?.DocNo ?? existing?.DocNo, breakdown });
    }
}
