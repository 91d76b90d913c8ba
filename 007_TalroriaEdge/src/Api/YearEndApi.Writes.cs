/*
 * Closes a fiscal year and reverses such a close, each within one transaction on one connection.
 * Closing loads the year, refuses a locked or not closable one, plans per-branch results for the
 * year's dates, writes the close header, then inserts one draft YEC voucher per plan, tagged with
 * the header id, submits each through the posting engine, and locks the year. Reversing locks the
 * header row, reopens the year, cancels the vouchers tagged with that close id, and marks the
 * header REVERSED. A TalroriaPostingException becomes an API error, and the transaction is
 * disposed uncommitted, so its writes roll back.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Closing a fiscal year (POST /accounting/year-end/closes) and reversing a close
/// (POST /accounting/year-end/closes/{id}/reverse). The close header is written first; the posting
/// engine then builds each branch's closing voucher (YEC) from the header, and the year is locked.
/// </summary>
internal static partial class YearEndApi
{
    public static async Task<IResult> CloseAsync(YearEndCloseRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;
        if (req.FiscalYearId is null) return ApiErrors.Validation("fiscalYearId is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // The comparison with true makes a missing user count as lacking the permission.
        var mayCloseEarly = user?.Has("accounting.period-override") == true;

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            var fy = await YearEndPlanner.LoadFiscalYearAsync(conn, tx, companyId, req.FiscalYearId.Value, ct);
            // A locked year is refused before EnsureCanCloseAsync runs its own checks.
            if (fy.IsClosed)
                return ApiErrors.Conflict("YEC_LOCKED", fy.Name + " is locked. Unlock it in Settings before closing it.");
            await YearEndPlanner.EnsureCanCloseAsync(conn, tx, companyId, fy, ct);
            // A year that has not ended closes only for a holder of the period-override permission who confirms it.
            if (!YearHasEnded(fy))
            {
                // Without the permission the request fails validation. With it, a request lacking
                // CloseEarly = true gets YEC_NOT_ENDED, so the client can confirm and resend.
                if (!mayCloseEarly) return ApiErrors.Validation(NotEndedMessage(fy, mayOverride: false));
                if (req.CloseEarly != true) return ApiErrors.Conflict("YEC_NOT_ENDED", NotEndedMessage(fy, mayOverride: true));
            }

            // Only the retained earnings account id is kept from the lookup.
            var (reId, _, _) = await YearEndPlanner.RetainedEarningsAsync(conn, tx, companyId, req.RetainedEarningsAccountCode, ct);
            var decimals = await BaseDecimalsAsync(conn, companyId, ct, tx);
            // The plan spans the whole year as dates and rounds in the base currency's decimals.
            // It yields one plan per voucher to be written.
            var plans = await YearEndPlanner.PlanAsync(conn, tx, companyId, DateOnly.FromDateTime(fy.Starts), DateOnly.FromDateTime(fy.Ends), decimals, ct);

            // NetResult sums the plans; for example, branch results 1200.50 and -200.50 store
            // 1000.00, with DocCount 2. The header is already POSTED here but becomes visible only
            // when the transaction commits.
            var closeId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                @"INSERT INTO year_end_close (company_id, fiscal_year_id, close_date, status, retained_earnings_account_id, net_result, doc_count, notes, closed_at, closed_by)
VALUES (@CompanyId, @FiscalYearId, @CloseDate, 'POSTED', @ReId, @NetResult, @DocCount, @Notes, now(), @UserId)
RETURNING id",
                new
                {
                    CompanyId = companyId, FiscalYearId = fy.Id, CloseDate = fy.Ends, ReId = reId, NetResult = plans.Sum(p => p.NetResult),
                    DocCount = plans.Count, Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim(), UserId = userId
                }, tx, cancellationToken: ct));

            // A blank or missing base currency falls back to AED on the vouchers.
            var currency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, tx, cancellationToken: ct));
            // Each voucher starts with a unique temporary DRAFT- number, rate 1 and total 0, dated
            // on the year's last day.
            foreach (var plan in plans)
            {
                // The engine reads the close id from extra and writes the voucher's lines itself.
                var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                    @"INSERT INTO doc (company_id, branch_id, doc_type, doc_no, doc_date, status, currency, fx_rate, grand_total, notes, extra, updated_by)
VALUES (@CompanyId, @BranchId, 'YEC', @DocNo, @DocDate, 'DRAFT', @Currency, 1, 0, @Notes, jsonb_build_object('yearEndCloseId', @CloseId::text), @UserId)
RETURNING id",
                    new
                    {
                        CompanyId = companyId, plan.BranchId, DocNo = "DRAFT-" + Guid.NewGuid().ToString("N"), DocDate = fy.Ends,
                        Currency = string.IsNullOrWhiteSpace(currency) ? "AED" : currency.Trim().ToUpperInvariant(),
                        Notes = "Year-end close " + fy.Name, CloseId = closeId.ToString(), UserId = userId
                    }, tx, cancellationToken: ct));
                // Submission runs in this transaction, so one failing branch undoes the header and
                // every voucher before it.
                await posting.SubmitAsync(conn, tx, docId, userId, ct);
            }

            // The closed year is locked: nothing more posts into it until the close is reversed.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE fiscal_year SET is_closed = true, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId",
                new { Id = fy.Id, CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);

            // The stored close is read back after commit, outside the transaction, for the 201
            // response.
            var dto = await LoadCloseAsync(conn, companyId, closeId, ct);
            return Results.Created($"/api/v1/accounting/year-end/closes/{closeId}", dto);
        }
        catch (TalroriaPostingException x) { return ApiErrors.FromPosting(x); }
    }

    public static async Task<IResult> ReverseAsync(Guid id, YearEndReverseRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;
        // Cancelling a closing voucher needs the concrete PostingEngine. Any other engine is
        // refused before anything is opened.
        if (posting is not PostingEngine engine)
            return ApiErrors.Conflict("YEC_ENGINE", "The posting engine in use cannot reverse a year-end close.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // FOR UPDATE holds the header row, so a second reversal of the same close waits and
            // then finds it no longer POSTED.
            var head = (await conn.QueryAsync<(Guid FiscalYearId, string Status)>(new CommandDefinition(
                "SELECT fiscal_year_id, status FROM year_end_close WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE",
                new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct))).AsList();
            if (head.Count == 0) return ApiErrors.NotFound("Year-end close not found.");
            // Any status other than POSTED is reported as already reversed.
            if (head[0].Status != "POSTED") return ApiErrors.Conflict("YEC_STATE", "This year-end close is already reversed.");
            // A close of a later year blocks this reversal.
            await YearEndPlanner.EnsureNoLaterCloseAsync(conn, tx, companyId, head[0].FiscalYearId, ct);

            // Reopen the year first: the engine refuses to cancel into a closed year.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE fiscal_year SET is_closed = false, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId",
                new { Id = head[0].FiscalYearId, CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));
            // Only live submitted or amended YEC documents whose extra carries this close id are
            // cancelled. They are cancelled in number order.
            var docs = await conn.QueryAsync<Guid>(new CommandDefinition(
                @"SELECT id FROM doc WHERE company_id = @CompanyId AND doc_type = 'YEC' AND NOT is_deleted
  AND status IN ('SUBMITTED', 'AMENDED') AND extra->>'yearEndCloseId' = @Id ORDER BY doc_no",
                new { CompanyId = companyId, Id = id.ToString() }, tx, cancellationToken: ct));
            foreach (var docId in docs.AsList())
                await engine.CancelYearEndVoucherAsync(conn, tx, docId, userId, ct);

            // A blank reason is stored as null; otherwise it is trimmed.
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE year_end_close SET status = 'REVERSED', reversed_at = now(), reversed_by = @UserId, reverse_reason = @Reason
WHERE id = @Id AND company_id = @CompanyId",
                new { Id = id, CompanyId = companyId, UserId = userId, Reason = string.IsNullOrWhiteSpace(req?.Reason) ? null : req!.Reason!.Trim() },
                tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            // The reversed close is read back after commit to form the response.
            return Results.Ok(await LoadCloseAsync(conn, companyId, id, ct));
        }
        catch (TalroriaPostingException x) { return ApiErrors.FromPosting(x); }
    }
}
