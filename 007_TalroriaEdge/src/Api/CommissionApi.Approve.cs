/*
 * Approves one commission statement in a fixed order. It passes the entitlement and branch gates,
 * takes a per-statement lock and runs the read-only checks. Next it reuses an accrual journal
 * already posted for the statement or posts a new one. It then marks the statement approved and
 * freezes its origins in one transaction, and audits afterwards. The journal is posted outside
 * that transaction, so a later failure leaves it in place, and the lookup by statementId lets a
 * retry reuse it instead of posting twice.
 */
using System.Data;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class CommissionApi
{
    /// <summary>
    /// Approves a draft or submitted statement. Before anything is written it checks the
    /// statement's state, the period lock and maker-checker, and, unless an accrual journal
    /// already exists, that the recalculated lines still match the saved ones. It then posts
    /// (or reuses) the accrual journal, marks the statement approved and freezes its origins.
    /// </summary>
    public static async Task<IResult> ApproveAsync(
        Guid id,
        RequestScope scope, NpgsqlDataSource db, IPostingEngine posting, IAuditWriter audit,
        IEntitlements ent, Microsoft.Extensions.Configuration.IConfiguration cfg, CancellationToken ct)
    {
        // Gate is asked first; BranchEdgeGuard runs only when Gate returns null, and the first
        // non-null result is returned unchanged.
        IResult? blocked = CommissionApi.Gate(ent) ?? SystemJournal.BranchEdgeGuard(cfg);
        if (blocked is not null) return blocked;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        // A null guard means another request holds the "commission-stmt" lock for this id, so the
        // call fails at once with 409 instead of waiting; await using releases the lock on every
        // exit, early returns included.
        await using ActionLock? guard = await ActionLock.TryAcquireAsync(db, "commission-stmt", id, ct);
        if (guard is null) return ApiErrors.Conflict("COMMISSION_BUSY", "This statement is being changed by someone else right now.");

        await using var conn = await db.OpenConnectionAsync(ct);

        // These settings also drive RequireSubmit, the period lock, maker-checker and the expense
        // and payable accounts used further down.
        var (s, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!s.Enabled) return NotEnabled();

        const string eff = @"SELECT id AS Id, employee_id AS EmployeeId, statement_no AS StatementNo, period AS Period, period_from AS PeriodFrom, period_to AS PeriodTo, status AS Status,
       accrual_amount AS AccrualAmount, net_amount AS NetAmount, paid_amount AS PaidAmount, facts_hash AS FactsHash, accrual_doc_id AS AccrualDocId,
       payout_id AS PayoutId, prepared_by AS PreparedBy, submitted_by AS SubmittedBy, branch_id AS BranchId
FROM commission_statement WHERE id = @Id AND company_id = @C AND NOT is_deleted";

        // The checks below come BEFORE any write: a blocked approval leaves nothing behind.
        StatementRow? st = await conn.QuerySingleOrDefaultAsync<StatementRow>(
            new CommandDefinition(eff, new { Id = id, C = companyId }, cancellationToken: ct));
        if (st is null) return ApiErrors.NotFound($"Commission statement {id} not found.");
        // Only DRAFT and SUBMITTED pass; for example APPROVED gives "A approved statement cannot
        // be approved."
        if (st.Status is not ("DRAFT" or "SUBMITTED")) return ApiErrors.Conflict("STATEMENT_STATE", "A " + st.Status.ToLowerInvariant() + " statement cannot be approved.");
        if (s.RequireSubmit && st.Status != "SUBMITTED") return ApiErrors.Conflict("SUBMIT_FIRST", "This company approves only submitted statements. Submit the statement first.");
        if (PeriodLocked(s, st.Period)) return ApiErrors.Conflict("PERIOD_LOCKED", $"Commission is locked up to {s.LockedThroughPeriod}.");
        // Both the preparer and the submitter are compared with the current user; a null
        // SubmittedBy never equals userId.
        if (s.MakerChecker && (st.PreparedBy == userId || st.SubmittedBy == userId))
            return ApiErrors.Conflict("MAKER_CHECKER", "The person who prepared or submitted this statement cannot approve it. Ask someone else with the approve permission.");

        // Only the decimals of the base currency are kept, and they are passed to PlanAsync.
        var (_, decimals) = await SystemJournal.BaseCurrencyAsync(conn, companyId, ct);
        int dec = decimals;
        DateOnly periodTo = DateOnly.FromDateTime(st.PeriodTo);
        // The plan is recalculated for the statement's own period and employee, with no
        // transaction, and feeds both the staleness check and the origins frozen later.
        Plan plan = await PlanAsync(conn, null, companyId, s, DateOnly.FromDateTime(st.PeriodFrom), periodTo, st.EmployeeId, st.Id, dec, ct);
        (Guid DocId, string DocNo)? existing = await SystemJournal.FindPostedAsync(conn, companyId, AccrualSource, "statementId", id.ToString(), ct);
        // With a journal already posted the staleness check is skipped, so a retry after a post
        // whose status update failed can still finish against that journal.
        if (existing is null)
        {
            // Only (source key, scheme, amount) are hashed; the saved side leaves out non-live
            // rows and ADJUSTMENT and CARRY lines, so manual kinds never count as stale.
            string have = HashLines(plan.Lines.Select(l => (l.SourceKey, l.Calc.SchemeId, l.Calc.Amount)));
            var rows = await conn.QueryAsync<(string SourceKey, string SchemeId, decimal Amount)>(
                new CommandDefinition(@"SELECT source_key, scheme_id, amount FROM commission_line WHERE statement_id = @Id AND is_live AND NOT is_deleted AND kind NOT IN ('ADJUSTMENT','CARRY')",
                    new { Id = id }, cancellationToken: ct));
            if (HashLines(rows) != have)
                return ApiErrors.Conflict("STALE_STATEMENT", "Sales or receipts changed after this statement was calculated. Calculate the period again, then approve the new figures.");
        }

        decimal accrual = st.AccrualAmount;
        Guid? approveDoc = null; string? approveDocNo = null;
        // A zero accrual posts nothing, and accrual_doc_id is written as null.
        if (accrual != 0)
        {
            if (existing is not null)
            {
                decimal jDebit = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                    "SELECT COALESCE(sum(debit), 0) FROM gl_entry WHERE doc_id = @D AND NOT is_reversal AND NOT is_deleted",
                    new { D = existing.Value.DocId }, cancellationToken: ct));
                // Non-reversal debits must equal the absolute accrual; an accrual of -120.50
                // expects a debit total of 120.50.
                if (jDebit != Math.Abs(accrual))
                {
                    const string q = "JOURNAL_MISMATCH";
                    return ApiErrors.Conflict(q, $"An accrual journal {existing.Value.DocNo} for this statement is already posted with {jDebit:0.00}, but the statement says {Math.Abs(accrual):0.00}. Ask for help before approving.");
                }
                approveDoc = existing.Value.DocId;
                approveDocNo = existing.Value.DocNo;
            }
            else
            {
                // The journal date is worked out by FirstOpenDayAsync starting from the period
                // end.
                DateOnly jDate = await FirstOpenDayAsync(conn, companyId, periodTo, ct);
                try
                {
                    // The sign sets the direction: +80 debits expense and credits payable 80,
                    // while -80 debits payable and credits expense 80.
                    bool jDebit = accrual > 0;
                    // The journal is posted through the data source before the transaction opens,
                    // and the ("statementId", id) key is what FindPostedAsync matches on a retry.
                    SubmitResult r = await SystemJournal.PostAsync(db, posting,
                        companyId, userId, jDate, st.BranchId,
                        new[] {
                            new SystemJournal.Line(jDebit ? s.ExpenseAccount : s.PayableAccount, Math.Abs(accrual), 0m, "Commission " + st.StatementNo),
                            new SystemJournal.Line(jDebit ? s.PayableAccount : s.ExpenseAccount, 0m, Math.Abs(accrual), "Commission " + st.StatementNo)
                        },
                        AccrualSource, new Dictionary<string, object?> { ["statementId"] = id.ToString(), ["statementNo"] = st.StatementNo },
                        "Commission accrual " + st.StatementNo, ct, ("statementId", id.ToString()));
                    approveDoc = r.DocId; approveDocNo = r.DocNo;
                }
                catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
            }
        }

        // The set holds fact ids of this employee's new origins; the loop below inserts every new
        // origin whose FactId is in it.
        HashSet<Guid> mine = plan.NewOrigins.Where(o => o.EmployeeId == st.EmployeeId).Select(o => o.FactId).ToHashSet();
        await using var transaction = await conn.BeginTransactionAsync(ct);
        // Repeating the status condition makes a concurrent approval or other status change show
        // up as zero rows updated.
        int upd = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE commission_statement SET status = 'APPROVED', approved_by = @U, approved_at = now(), accrual_doc_id = @Doc, updated_by = @U
WHERE id = @Id AND status IN ('DRAFT','SUBMITTED')", new { Id = id, U = userId, Doc = approveDoc }, transaction: transaction, cancellationToken: ct));
        // The rollback undoes only the status change; a journal posted above stays and is reused
        // if the approval is tried again.
        if (upd == 0) { await transaction.RollbackAsync(ct); return ApiErrors.Conflict("STATEMENT_STATE", "The statement changed while it was being approved."); }
        // ON CONFLICT DO NOTHING keeps any existing origin row, and new rows are stamped with this
        // statement as frozen_statement_id.
        foreach (var o in plan.NewOrigins.Where(o => mine.Contains(o.FactId)))
            await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO commission_origin
  (company_id, fact_id, employee_id, kind, timing, doc_id, doc_line_id, item_id, scheme_id, rule_id, base_kind, base_amount, qty, rate_pct, unit_amount, factor, split_pct,
   amount, net_amount, gp_amount, event_date, frozen_statement_id, updated_by)
VALUES (@C, @Fact, @Emp, @Kind, @Timing, @Doc, @Line, @Item, @Scheme, @Rule, @BaseKind, @Base, @Qty, @Rate, @Unit, @Factor, @Split, @Amount, @Net, @Gp, @Event::date, @S, @U)
ON CONFLICT DO NOTHING", new
            { C = companyId, Fact = o.FactId, Emp = o.EmployeeId, Kind = o.Kind, Timing = o.Timing, Doc = o.DocId,
              Line = o.DocLineId, Item = o.ItemId, Scheme = o.SchemeId, Rule = o.RuleId, BaseKind = o.BaseKind, Base = o.Base,
              Qty = o.Qty, Rate = o.Rate, Unit = o.Unit, Factor = o.Factor, Split = o.SplitPct, Amount = o.Amount, Net = o.Net, Gp = o.Gp,
              Event = o.EventDate.ToDateTime(TimeOnly.MinValue), S = id, U = userId }, transaction: transaction, cancellationToken: ct));
        await transaction.CommitAsync(ct);

        // The audit is written after commit, so its failure cannot undo the approval;
        // alreadyPosted records whether the journal was reused.
        await audit.WriteAsync("commission.approved", "commission_statement", id,
            new { st.StatementNo, accrual, doc = approveDocNo, st.FactsHash, alreadyPosted = existing is not null }, ct);
        // The response is the statement's detail, read again on the same connection after commit.
        return await DetailAsync(conn, companyId, id, ct);
    }
}
