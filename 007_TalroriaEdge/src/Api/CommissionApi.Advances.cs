/*
 * Records a cash advance paid to an active employee and posts it to the general journal. The
 * request passes entitlement, branch, settings, amount, employee, date, books-lock and account
 * checks in order, and each check returns an error result early. A PENDING commission_advance row
 * is inserted first so its id can tag and deduplicate the journal post. Success moves the row to
 * OPEN with the document id and writes an audit entry, while a posting failure marks it REVERSED
 * and deleted.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Commission advances: a salesperson is paid an advance, taken as cash from a bank or petty-cash account.
/// Paying it posts the general-journal entry Dr configured advance account / Cr the bank. The advance account
/// is read from the commission settings; nothing here assumes a number.
/// </summary>
public static partial class CommissionApi
{
    /// <summary>Pay an advance to an employee and post it to the books.</summary>
    public static async Task<IResult> CreateAdvanceAsync(
        AdvanceRequest req,
        Talroria.Contracts.IEntitlements ent,
        Microsoft.Extensions.Configuration.IConfiguration cfg,
        Npgsql.NpgsqlDataSource db,
        RequestScope scope,
        Talroria.Edge.Domain.IPostingEngine posting,
        Talroria.Edge.Security.IAuditWriter audit,
        CancellationToken ct)
    {
        // Any non-null result from these guards ends the request before the database is opened.
        if (Gate(ent) is { } gate) return gate;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } branch) return branch;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var cn = await db.OpenConnectionAsync(ct);

        // Settings supply both the Enabled switch and the debit account, so they load before
        // anything else is checked.
        var (settings, _) = await LoadSettingsAsync(cn, companyId, ct);
        if (!settings.Enabled) return NotEnabled();

        var (_, cpd) = await SystemJournal.BaseCurrencyAsync(cn, companyId, ct);
        // The amount must keep its value when rounded to the base currency's decimals, so with 2
        // decimals 10.12 passes and 10.125 is rejected.
        if (req.Amount <= 0 || MoneyMath.Round(req.Amount, cpd) != req.Amount)
            return ApiErrors.Validation($"The advance must be above zero with at most {cpd} decimals.");

        // Only a live, active employee in the caller's company qualifies, and the returned branch
        // later tags the journal entry.
        var emp = await cn.QuerySingleOrDefaultAsync<(string Code, string Name, Guid? BranchId)?>(new CommandDefinition(
            "SELECT code, name, branch_id FROM employee WHERE id = @E AND company_id = @C AND NOT is_deleted AND is_active",
            new { E = req.EmployeeId, C = companyId }, cancellationToken: ct));
        if (emp is null) return ApiErrors.Validation("The employee does not exist or is not active.");

        var today = DateOnly.FromDateTime(DateTime.Today);
        // The date falls back to the current local date when none is given, and a supplied date
        // must match yyyy-MM-dd exactly.
        if (Blank(req.Date) is { } ds && !DateOnly.TryParseExact(ds, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out today))
            return ApiErrors.Validation("date must be a yyyy-MM-dd date.");
        // The lock is checked against the effective posting date, whether it was supplied or
        // defaulted.
        if (await SystemJournal.BooksLockMessageAsync(cn, companyId, today, ct) is { } locked)
            return ApiErrors.Conflict("BOOKS_LOCKED", locked);

        var bank = await SystemJournal.ResolveBankAsync(cn, companyId, Blank(req.PayAccountCode), ct);
        if (bank is null) return ApiErrors.Validation("Choose the bank or cash account the advance is paid from (payAccountCode).");
        // The advance account is checked for existence here so the post does not fail on an
        // unknown account.
        if (await SystemJournal.PostingAccountAsync(cn, companyId, settings.AdvanceAccount, ct) is null)
            return ApiErrors.Conflict("NO_ADVANCE_ACCOUNT", $"The commission advance account {settings.AdvanceAccount} does not exist. Use \"Create standard accounts\" in Settings > Commission.");

        // The row is written as PENDING before posting so its generated id exists for the journal
        // metadata and dedupe key.
        var id = await cn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            @"INSERT INTO commission_advance (company_id, employee_id, advance_date, amount, pay_account_code, status, reference, notes, updated_by)
VALUES (@C, @E, @Date::date, @Amount, @Acc, 'PENDING', @Ref, @Notes, @U) RETURNING id",
            new { C = companyId, E = req.EmployeeId, Date = today.ToDateTime(TimeOnly.MinValue), req.Amount,
                Acc = bank.Value.GlCode, Ref = Blank(req.Reference), Notes = Blank(req.Notes), U = userId },
            cancellationToken: ct));

        try
        {
            // The two lines balance: the advance account is debited and the bank credited by the
            // same amount.
            var doc = await SystemJournal.PostAsync(db, posting,
                companyId, userId, today, emp.Value.BranchId,
                new[]
                {
                    new SystemJournal.Line(settings.AdvanceAccount, req.Amount, 0m,
                        $"Commission advance {emp.Value.Code}"),
                    new SystemJournal.Line(bank.Value.GlCode, 0m, req.Amount,
                        $"Commission advance {emp.Value.Code}")
                },
                "COMMISSION_ADVANCE", new Dictionary<string, object>
                {
                    ["advanceId"] = id.ToString(),
                    ["employeeCode"] = emp.Value.Code
                },
                $"Commission advance {emp.Value.Code}", ct,
                dedupe: ("advanceId", id.ToString()));

            // The PENDING condition keeps this update from touching a row whose status has already
            // moved on.
            await cn.ExecuteAsync(new CommandDefinition(
                "UPDATE commission_advance SET status = 'OPEN', doc_id = @Doc, updated_by = @U WHERE id = @Id AND status = 'PENDING'",
                new { Id = id, Doc = doc.DocId, U = userId }, cancellationToken: ct));
            await audit.WriteAsync("commission.advance.paid", "commission_advance", id,
                new { employeeCode = emp.Value.Code, amount = req.Amount, account = bank.Value.GlCode, doc = doc.DocNo }, ct);
            // The caller receives the employee's advance list rather than the single new record.
            return await ListAdvancesAsync(req.EmployeeId, null, ent, db, scope, ct);
        }
        catch (TalroriaPostingException ex)
        {
            // Only posting exceptions reach this handler, and it soft-deletes the pending row so
            // no unposted advance stays in use.
            await cn.ExecuteAsync(new CommandDefinition(
                "UPDATE commission_advance SET status = 'REVERSED', is_deleted = true WHERE id = @Id",
                new { Id = id }, cancellationToken: ct));
            return ApiErrors.FromPosting(ex);
        }
    }
}
