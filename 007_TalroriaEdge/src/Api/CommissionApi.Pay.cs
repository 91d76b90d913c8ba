/*
 * Pays out an approved commission statement by posting a single journal and then marking the
 * payout and statement as paid. The work runs in three stages on one connection. First, a PENDING
 * payout row is created (or an existing one resumed) in a transaction that also claims advance
 * recoveries. Next, the journal is posted, or an already-posted one is found for that payout.
 * Finally, a second transaction moves the payout to POSTED and adds its amount to the statement.
 * If posting fails, ReleasePendingAsync and RestoreAdvancesAsync undo the claim using the
 * applications list stored on the payout row.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

public static partial class CommissionApi
{
    /// <summary>
    /// Journal source tag. It is used both when posting and when searching for an already-posted
    /// journal for a payout, so the two must match.
    /// </summary>
    internal const string PayoutSource = "COMMISSION_PAYOUT";

    /// <summary>Pays an approved statement out in one journal: the commission payable is debited,
    /// the pay account is credited with the cash part and the advance account with any recovered advance.</summary>
    public static async Task<IResult> PayAsync(
        Guid id, PayRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IConfiguration cfg, IAuditWriter audit, IPostingEngine posting, CancellationToken ct)
    {
        // The entitlement gate and the branch-edge guard each return a ready response when the
        // call may not proceed.
        if (Gate(ent) is { } gate) return gate;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } guard) return guard;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // Per-statement lock keyed on "commission-stmt" and the statement id. A null result means
        // another request holds it. `await using` releases it when the method returns.
        await using var held = await ActionLock.TryAcquireAsync(db, "commission-stmt", id, ct);
        if (held is null) return ApiErrors.Conflict("COMMISSION_BUSY", "This statement is being changed by someone else right now.");
        await using var conn = await db.OpenConnectionAsync(ct);
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled) return NotEnabled();
        // When the payout channel is PAYROLL, the statement is settled through payroll approval,
        // so direct payment is refused.
        if (settings.PayoutChannel == "PAYROLL")
            return ApiErrors.Conflict("PAYOUT_CHANNEL",
                "Commission is paid through payroll (Settings > Commission > payout channel). Approve the payroll run instead of paying the statement here.");

        var st = await conn.QuerySingleOrDefaultAsync<StatementRow>(new CommandDefinition(
            """
            SELECT id AS Id, employee_id AS EmployeeId, statement_no AS StatementNo, period AS Period, period_from AS PeriodFrom, period_to AS PeriodTo, status AS Status,
                   accrual_amount AS AccrualAmount, net_amount AS NetAmount, paid_amount AS PaidAmount, facts_hash AS FactsHash, accrual_doc_id AS AccrualDocId,
                   payout_id AS PayoutId, prepared_by AS PreparedBy, submitted_by AS SubmittedBy, branch_id AS BranchId
            FROM commission_statement WHERE id = @Id AND company_id = @C AND NOT is_deleted
            """,
            new { Id = id, C = companyId }, cancellationToken: ct));
        // The lookup is scoped to the caller's company and ignores soft-deleted rows, so another
        // company's id reads as not found.
        if (st is null) return ApiErrors.NotFound($"Commission statement {id} not found.");
        // A PAID statement gets its own message; every other non-APPROVED status gets the generic
        // one.
        if (st.Status != "APPROVED")
            return ApiErrors.Conflict("STATEMENT_STATE",
                st.Status == "PAID" ? "This statement is already paid." : "Only an approved statement can be paid.");
        if (st.NetAmount <= 0) return ApiErrors.Conflict("NOTHING_TO_PAY",
            "The net payable of this statement is not positive; there is nothing to pay. A negative balance is carried into the next statement.");
        // Only the base currency's decimal count is used here, for the amount precision check
        // below.
        var (_, dec) = await SystemJournal.BaseCurrencyAsync(conn, companyId, ct);

        // A pending payout of the same statement is resumed instead of starting a new one.
        var pending = await conn.QuerySingleOrDefaultAsync<PayoutRow>(new CommandDefinition(
            """
            SELECT id AS Id, payout_date AS PayoutDate, amount AS Amount, advance_recovered AS AdvanceRecovered, pay_account_code AS Account, doc_id AS DocId
            FROM commission_payout WHERE statement_id = @S AND status = 'PENDING' AND channel = 'JV' AND NOT is_deleted ORDER BY updated_at DESC LIMIT 1
            """,
            new { S = id }, cancellationToken: ct));
        // A payroll approval block is checked only when there is no JV payout to resume.
        if (pending is null && await PayrollApprovalPendingAsync(conn, companyId, id, null, ct))
            return ApiErrors.Conflict("PAYROLL_PENDING",
                "A payroll approval that includes this statement was posted but not completed. Approve that payroll run again to finish it.");

        PayoutRow payout;
        // A resumed payout keeps its stored amount, recovery and account. The request's amount,
        // date and account are ignored, and the validations below are skipped.
        if (pending is not null)
        {
            payout = pending;
        }
        else
        {
            // Example: net 1000 with 400 already paid leaves 600. With no amount in the request,
            // the whole 600 is paid.
            var remaining = st.NetAmount - st.PaidAmount;
            if (remaining <= 0) return ApiErrors.Conflict("STATEMENT_STATE", "This statement is already paid in full.");
            var amount = req.Amount ?? remaining;
            if (amount <= 0 || amount > remaining)
                return ApiErrors.Validation($"The amount must be above zero and at most the {remaining:0.00} still to pay.");
            // Rejects amounts finer than the currency allows. For example, with 2 decimals, 10.005
            // rounds to a different value and is refused.
            if (MoneyMath.Round(amount, dec) != amount) return ApiErrors.Validation($"The amount can have at most {dec} decimals.");
            var payoutDate = DateOnly.FromDateTime(DateTime.Today);
            // When Blank yields a date string it must parse as yyyy-MM-dd; otherwise the payout is
            // dated today.
            if (Blank(req.Date) is { } pd && !DateOnly.TryParseExact(pd, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out payoutDate))
                return ApiErrors.Validation("date must be a yyyy-MM-dd date.");
            // Posting into a locked period is refused before any rows are written.
            if (await SystemJournal.BooksLockMessageAsync(conn, companyId, payoutDate, ct) is { } locked) return ApiErrors.Conflict("BOOKS_LOCKED", locked);

            // Recover: oldest open advances first, up to the payout.
            var advanceOutstanding = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT COALESCE(sum(amount - recovered_amount), 0) FROM commission_advance WHERE company_id = @C AND employee_id = @E AND status = 'OPEN' AND NOT is_deleted",
                new { C = companyId, E = st.EmployeeId }, cancellationToken: ct));
            // `??` binds tighter than `?:`, so the request's RecoverAdvance flag, when given,
            // overrides the company's AutoRecoverAdvance setting.
            var recover = req.RecoverAdvance ?? settings.AutoRecoverAdvance ? CommissionMath.AdvanceRecovery(advanceOutstanding, amount) : 0m;
            // Example: an amount of 600 with a recovery of 250 leaves 350 to pay in cash.
            var cash = amount - recover;
            string account;
            // A bank or cash account is needed only when some cash is actually paid.
            if (cash > 0)
            {
                var bank = await SystemJournal.ResolveBankAsync(conn, companyId, Blank(req.PayAccountCode), ct);
                if (bank is null) return ApiErrors.Validation("Choose the bank or cash account the commission is paid from (payAccountCode).");
                account = bank.Value.Item2;
            }
            else
            {
                // This is only a placeholder account for the payout row, since the cash leg is
                // skipped when cash is zero.
                account = settings.AdvanceAccount; // a full recovery posts nothing on this leg
            }
            // The advance account's existence is checked only when something is being recovered.
            if (recover > 0 && await SystemJournal.PostingAccountAsync(conn, companyId, settings.AdvanceAccount, ct) is null)
                return ApiErrors.Conflict("NO_ADVANCE_ACCOUNT",
                    "The commission advance account " + settings.AdvanceAccount + " does not exist. Use \"Create standard accounts\" in Settings > Commission.");
            // Claiming the advances and inserting the payout commit together, so a claim never
            // exists without its PENDING payout.
            await using var tx = await conn.BeginTransactionAsync(ct);
            var applications = new List<object>();
            var left = recover;
            if (recover > 0)
            {
                // Open advances are locked oldest first (by date, then id) so the recovery is
                // applied in a stable order while no other transaction changes them.
                foreach (var adv in await conn.QueryAsync<(Guid Id, decimal Balance)>(new CommandDefinition(
                    "SELECT id, amount - recovered_amount FROM commission_advance WHERE company_id = @C AND employee_id = @E AND status = 'OPEN' AND NOT is_deleted ORDER BY advance_date, id FOR UPDATE",
                    new { C = companyId, E = st.EmployeeId }, transaction: tx, cancellationToken: ct)))
                {
                    if (left <= 0) break;
                    // Example: balances of 100 and 200 with a recovery of 250. The first advance
                    // takes 100 and closes; the second takes 150 and stays OPEN with 50 left.
                    var take = Math.Min(adv.Balance, left);
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE commission_advance SET recovered_amount = recovered_amount + @T, status = CASE WHEN recovered_amount + @T >= amount THEN 'CLOSED' ELSE 'OPEN' END, updated_by = @U WHERE id = @Id",
                        new { Id = adv.Id, T = take, U = userId }, transaction: tx, cancellationToken: ct));
                    // Each application is recorded so RestoreAdvancesAsync can later reverse
                    // exactly these amounts.
                    applications.Add(new { advanceId = adv.Id, amount = take });
                    left -= take;
                }
                // Money still unassigned means the locked balances sum to less than the recovery
                // computed before the transaction, so everything is rolled back.
                if (left > 0)
                {
                    await tx.RollbackAsync(ct);
                    return ApiErrors.Conflict("ADVANCE_CHANGED", "The advances changed while the payout was being prepared. Try again.");
                }
            }
            var newId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO commission_payout (company_id, statement_id, employee_id, payout_date, channel, amount, pay_account_code, status, reference, notes, advance_recovered, advance_applications, updated_by)
                VALUES (@C, @S, @Emp, @Date::date, 'JV', @Amount, @Acc, 'PENDING', @Ref, @Notes, @Rec, @Apps::jsonb, @U) RETURNING id
                """,
                new
                {
                    C = companyId,
                    S = id,
                    Emp = st.EmployeeId,
                    Date = payoutDate.ToDateTime(TimeOnly.MinValue),
                    Amount = amount,
                    Acc = account,
                    Ref = Blank(req.Reference),
                    Notes = Blank(req.Notes),
                    Rec = recover,
                    Apps = System.Text.Json.JsonSerializer.Serialize(applications),
                    U = userId
                }, transaction: tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            // The in-memory row mirrors the insert; DocId is unset until the journal posts.
            payout = new PayoutRow { Id = newId, PayoutDate = payoutDate.ToDateTime(TimeOnly.MinValue), Amount = amount, AdvanceRecovered = recover, Account = account };
        }

        // Finding a journal already posted for this payout id lets a resumed call skip posting
        // again and go straight to completion.
        var posted = await SystemJournal.FindPostedAsync(conn, companyId, PayoutSource, "payoutId", payout.Id.ToString(), ct);
        Guid docId;
        string docNo;
        if (posted is { } hit)
        {
            docId = hit.Item1;
            docNo = hit.Item2;
        }
        else
        {
            // Debit the payable; credit the pay account with the cash part and the advance
            // account with the recovered advance.
            var cash = payout.Amount - payout.AdvanceRecovered;
            // The lines balance because the payable debit equals the cash credit plus the
            // recovered-advance credit.
            var lines = new List<SystemJournal.Line>{
                new(settings.PayableAccount, payout.Amount, 0, "Commission paid " + st.StatementNo)
            };
            // A zero-cash payout adds no bank line, so the placeholder account is never posted.
            if (cash > 0) lines.Add(new(payout.Account, 0, cash, "Commission paid " + st.StatementNo));
            if (payout.AdvanceRecovered > 0) lines.Add(new(settings.AdvanceAccount, 0, payout.AdvanceRecovered, "Advance recovered " + st.StatementNo));
            try
            {
                // The identity carries the statement and payout ids; the payoutId pair passed last
                // is what FindPostedAsync searches on.
                var identity = new Dictionary<string, object> { ["statementId"] = id.ToString(), ["statementNo"] = st.StatementNo, ["payoutId"] = payout.Id.ToString() };
                var r = await SystemJournal.PostAsync(db, posting, companyId, userId, DateOnly.FromDateTime(payout.PayoutDate), st.BranchId, lines,
                    PayoutSource, identity, "Commission payout " + st.StatementNo, ct,
                    ("payoutId", payout.Id.ToString()));
                docId = r.DocId;
                docNo = r.DocNo;
            }
            catch (TalroriaPostingException px)
            {
                // No journal was posted, so the advance claim taken above must not survive it:
                // left PENDING, it would hold these advances against further deductions.
                await ReleasePendingAsync(conn, payout.Id, userId, ct);
                // The payout is released before the posting error is returned, so a retry starts
                // with a fresh payout.
                return ApiErrors.FromPosting(px);
            }
        }

        await using (var tx2 = await conn.BeginTransactionAsync(ct))
        {
            // The PENDING condition means a payout that is no longer PENDING is left unchanged.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE commission_payout SET status = 'POSTED', doc_id = @Doc, updated_by = @U WHERE id = @Id AND status = 'PENDING'",
                new { Id = payout.Id, Doc = docId, U = userId }, transaction: tx2, cancellationToken: ct));
            // The statement becomes PAID once paid_amount reaches net_amount. Otherwise it stays
            // APPROVED so that further partial payouts remain possible.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE commission_statement SET paid_amount = paid_amount + @A, status = CASE WHEN paid_amount + @A >= net_amount THEN 'PAID' ELSE 'APPROVED' END, payout_id = @P, updated_by = @U
                WHERE id = @S
                """,
                new { S = id, A = payout.Amount, P = payout.Id, U = userId }, transaction: tx2, cancellationToken: ct));
            await tx2.CommitAsync(ct);
        }
        // The audit entry is written only after the completing transaction has committed.
        await audit.WriteAsync("commission.paid", "commission_statement", id, new { statement = st.StatementNo, amount = payout.Amount, recovered = payout.AdvanceRecovered, account = payout.Account, doc = docNo }, ct);
        // The response is the statement's refreshed detail, read on the same connection.
        return await DetailAsync(conn, companyId, id, ct);
    }

    /// <summary>Fails a payout whose voucher never posted and gives its advances back, inside one
    /// transaction.</summary>
    private static async Task ReleasePendingAsync(NpgsqlConnection conn, Guid payoutId, Guid userId, CancellationToken ct)
    {
        // Restoring the advances and retiring the payout share one transaction, so either both
        // happen or neither does.
        await using var tx = await conn.BeginTransactionAsync(ct);
        await RestoreAdvancesAsync(conn, tx, payoutId, userId, ct);
        // The payout is marked REVERSED and soft-deleted, which also stops it being picked up as a
        // pending payout to resume.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE commission_payout SET status = 'REVERSED', is_deleted = true, updated_by = @U WHERE id = @Id AND status = 'PENDING'",
            new { Id = payoutId, U = userId }, transaction: tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    private static async Task RestoreAdvancesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid payoutId, Guid userId, CancellationToken ct)
    {
        // Reads back the applications list written when the payout was inserted.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT advance_applications::text FROM commission_payout WHERE id = @Id", new { Id = payoutId }, transaction: tx, cancellationToken: ct));
        // A null or blank value means nothing was recovered, so there is nothing to give back.
        if (string.IsNullOrWhiteSpace(json)) return;
        foreach (var a in System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json).EnumerateArray())
        {
            // recovered_amount is floored at zero. Each advance is reopened unless it has been
            // REVERSED, even if it had been CLOSED by this recovery.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE commission_advance SET recovered_amount = GREATEST(0, recovered_amount - @T), status = CASE WHEN status = 'REVERSED' THEN status ELSE 'OPEN' END, updated_by = @U WHERE id = @Id",
                new { Id = a.GetProperty("advanceId").GetGuid(), T = a.GetProperty("amount").GetDecimal(), U = userId }, transaction: tx, cancellationToken: ct));
        }
        // Emptying the list means a second call restores nothing.
        await conn.ExecuteAsync(new CommandDefinition("UPDATE commission_payout SET advance_applications = '[]'::jsonb WHERE id = @Id", new { Id = payoutId }, transaction: tx, cancellationToken: ct));
    }
}
