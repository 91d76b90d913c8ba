/*
 * Validates the codes a document draft refers to and turns them into the stored catalog spelling:
 * payment terms, employee, cost, job and project centres, bank and ledger accounts, and
 * warehouses. Each lookup uses the caller's connection and transaction and matches only the
 * company's active, non-deleted rows. Each method returns a tuple whose last element is an IResult
 * error (a validation or a conflict) instead of throwing. ResolveLinkedJobCentreAsync builds on
 * ResolveJobCenterCodeAsync. ResolveBankOrPostingAccountCodeAsync falls back to
 * ResolvePostingAccountCodeForDraftAsync.
 */
using System.Data.Common;
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Accounting;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Domain.Inventory;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Resolves a document's payment terms into (days, code). A header <c>dueDate</c> wins (the
    /// days from the document date, or today, to that date). Then explicit
    /// <c>paymentTermsDays</c> > 0, keeping <c>paymentTermCode</c> only when its days match.
    /// Then a coded term (must be an active term) with days. Then a credit-type party's credit
    /// days, except on returns and cash documents. Then the coded term, the given zero days, or
    /// the company's default term (an active one flagged is_default). None at all is (0, null).
    /// </summary>
    private static async Task<(int Days, string? Code, IResult? Error)> ResolvePaymentTermsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, int? days,
        PartyRow? party, string docType, string? mode, string? docDate, string? dueDate,
        CancellationToken ct)
    {
        // Null days is allowed and means "not given". Only a negative value is rejected, and that
        // happens before any date parsing or query.
        if (days is < 0)
            return (0, null, ApiErrors.Validation("paymentTermsDays cannot be negative."));
        // A malformed dueDate is returned as an error before the database is touched.
        var (dueText, dueErr) = ParseOptionalDate(dueDate, "dueDate");
        if (dueErr is not null) return (0, null, dueErr);
        var normalized = NormalizeCodeOrNull(code);
        // The default term is loaded up front, even when a due date will win, because the
        // credit-party check and the last fallback both need it. If several terms are flagged
        // default, ORDER BY days, code picks the shortest one. For example, defaults of 30 and 0
        // days give the 0-day term.
        var def = await conn.QuerySingleOrDefaultAsync<PaymentTermRow>(new CommandDefinition(@"
SELECT code AS Code, days AS Days
FROM payment_term
WHERE company_id = @CompanyId AND is_default AND is_active AND NOT is_deleted
ORDER BY days, code
LIMIT 1",
            new { CompanyId = companyId }, tx, cancellationToken: ct));

        // A header due date: only valid between the document date and 10 years out; it's the
        // authority when given, overriding the code / days.
        if (dueText is not null)
        {
            DateOnly anchor;
            // With no document date, the anchor is the company clock's today rather than the
            // server date.
            if (docDate is null)
            {
                anchor = await GarageClock.TodayAsync(conn, tx, companyId, ct);
            }
            else
            {
                anchor = DateOnly.Parse(docDate, CultureInfo.InvariantCulture);
            }
            var due = DateOnly.Parse(dueText, CultureInfo.InvariantCulture);
            // DayNumber subtraction counts calendar days. A due date 45 days after the anchor
            // gives 45, and the same day gives 0, which is accepted.
            var span = due.DayNumber - anchor.DayNumber;
            if (span < 0)
                return (0, null, ApiErrors.Validation("dueDate cannot be before the document date."));
            // 3650 days stands for 10 years and does not add leap days.
            if (span > 3650)
                return (0, null, ApiErrors.Validation(
                    "dueDate is too far away: keep it within 10 years of the document date."));
            var d = span;
            // Any requested code or days are ignored on this path. The code for the computed day
            // count comes from InlineTermCodeAsync.
            return (d, await InlineTermCodeAsync(conn, tx, companyId, d, ct), null);
        }

        PaymentTermRow? termRow = null;
        if (normalized is not null)
        {
            // The code is checked before the days branch, so an unknown or inactive code fails
            // even when explicit days would otherwise be used.
            termRow = await conn.QuerySingleOrDefaultAsync<PaymentTermRow>(new CommandDefinition(@"
SELECT code AS Code, days AS Days
FROM payment_term
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted",
                new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
            if (termRow is null)
                return (0, null, ApiErrors.Validation(
                    $"paymentTermCode '{code!.Trim()}' is not an active payment term."));
        }
        // Explicit days win; the code is kept only when its days match them.
        if (days is > 0)
        {
            // Example: code NET30 (30 days) with days 30 keeps NET30. The same code with days 45
            // returns 45 and an inline code for 45 instead.
            var termCode = termRow is not null && termRow.Days == days
                ? termRow.Code
                : await InlineTermCodeAsync(conn, tx, companyId, days.Value, ct);
            return (days.Value, termCode, null);
        }
        // A coded term with positive days wins over the party's credit days.
        if (termRow is not null && termRow.Days > 0)
            return (termRow.Days, termRow.Code, null);
        // Credit-type party with credit days: applies when no other term was chosen, unless the
        // document is a return or a cash document.
        var isReturn = docType is "SR" or "PR";
        // Counts as "no term chosen" when no code was sent, or when the sent code is the company
        // default and that default has 0 days. So explicitly choosing a 0-day default still lets a
        // credit party's days apply. A default with days above 0 has already returned at the check
        // above.
        var explicitNone = termRow is null || (def is not null && termRow.Code == def.Code && def.Days == 0);
        // Days of 0 counts the same as days not given.
        var noDays = days is null or 0;
        // The docType test is case-sensitive ("SR"/"PR"), but the mode test ignores case, so
        // "cash" also blocks credit days.
        if (explicitNone && noDays && party is not null && party.CreditDays > 0
            && party.Type == "CREDIT" && !isReturn && !string.Equals(mode, "CASH", StringComparison.OrdinalIgnoreCase))
        {
            return (party.CreditDays, await InlineTermCodeAsync(conn, tx, companyId, party.CreditDays, ct), null);
        }

        // Reached with a coded term of 0 days that the credit rule did not replace. It returns (0,
        // code).
        if (termRow is not null) return (termRow.Days, termRow.Code, null);
        // Days can only be 0 here, since negatives were rejected and positives returned. The
        // default term is therefore skipped and the result is (0, null).
        if (days is not null) return (days.Value, null, null);
        // Reached only when neither code nor days was sent.
        return def is not null
            ? (def.Days, def.Code, null)
            : (0, null, null);
    }

    /// <summary>
    /// Resolve a per-line employee code; null = no employee. The employee must be an active
    /// employee (422 otherwise).
    /// </summary>
    private static async Task<(Guid? Id, string? Code, IResult? Error)> ResolveEmployeeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        // A blank code resolves to "no employee" without a query.
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null) return (null, null, null);
        var row = await conn.QuerySingleOrDefaultAsync<CodeIdRow>(new CommandDefinition(@"
SELECT id AS Id, code AS Code
FROM employee
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted",
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        // The returned Code is the stored catalog spelling. The error echoes the caller's trimmed
        // input.
        return row is null
            ? (null, null, ApiErrors.Validation($"employee code '{code!.Trim()}' is not active."))
            : (row.Id, row.Code, null);
    }

    /// <summary>
    /// Canonicalize an optional header cost center to its company catalog code (null = none);
    /// unknown or inactive is a 422.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolveCostCenterCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null) return (null, null);
        // ExecuteScalarAsync returns the stored code, so the caller gets the catalog spelling, or
        // null when no active row matches.
        var canonical = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(@"
SELECT code
FROM cost_center
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted",
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        return canonical is null
            ? (null, ApiErrors.Validation($"costCenterCode '{code!.Trim()}' is not an active cost center."))
            : (canonical, null);
    }

    /// <summary>
    /// Canonicalize an optional header Job Center code to its company catalog code (null = none);
    /// unknown or inactive is a 422.
    /// </summary>
    internal static async Task<(string? Code, IResult? Error)> ResolveJobCenterCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null) return (null, null);
        // Also used by ResolveLinkedJobCentreAsync to check the job's own centre.
        var canonical = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(@"
SELECT code
FROM job_center
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted",
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        return canonical is null
            ? (null, ApiErrors.Validation($"jobCenterCode '{code!.Trim()}' is not an active job center."))
            : (canonical, null);
    }

    /// <summary>
    /// A document linked to a garage job takes the job's Job Center: a blank code inherits it,
    /// an explicit one must match it, and a switched-off centre is a conflict. A job without a
    /// centre keeps the requested code.
    /// </summary>
    internal static async Task<(string? Code, IResult? Error)> ResolveLinkedJobCentreAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid jobId,
        string? requestedCode,
        string noun,
        CancellationToken ct)
    {
        // When ServiceOrders.JobCenterCodeAsync returns null, the job has no centre, and the
        // requested code is passed back unvalidated here.
        var jobsCentre = await Talroria.Edge.Domain.Garage.ServiceOrders.JobCenterCodeAsync(conn, tx, companyId, jobId, ct);
        if (jobsCentre is null) return (requestedCode, null);
        // The comparison ignores case, so "ws1" matches a job centre "WS1". A null request skips
        // this check and inherits the job's centre.
        if (requestedCode is not null && !string.Equals(requestedCode, jobsCentre, StringComparison.OrdinalIgnoreCase))
            return (null, Api.Garage.GarageErrors.Validation(
                "GARAGE_JOB_CENTER_MISMATCH",
                $"This {noun} is for a job whose Job Center is {jobsCentre}, not {requestedCode}."));
        // The job's centre is validated, not the request. An inactive or missing centre becomes a
        // 409 conflict pointing at Settings, instead of the 422 that ResolveJobCenterCodeAsync
        // reports.
        var (canonical, error) = await ResolveJobCenterCodeAsync(conn, tx, companyId, jobsCentre, ct);
        return error is not null
            ? (null, ApiErrors.Conflict(
                "GARAGE_JOB_CENTER_INACTIVE",
                $"Job Center {jobsCentre} is switched off. Reactivate {jobsCentre} in Settings ▸ Job Centers, then try again."))
            : (canonical, null);
    }

    /// <summary>
    /// Canonicalize an optional header project to its company catalog code (null = none);
    /// unknown or inactive is a 422.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolveProjectCenterCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null) return (null, null);
        // Same pattern as the cost and job centre lookups, against project_center.
        var canonical = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(@"
SELECT code
FROM project_center
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted",
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        return canonical is null
            ? (null, ApiErrors.Validation($"projectCenterCode '{code!.Trim()}' is not an active project center."))
            : (canonical, null);
    }

    /// <summary>
    /// Resolve an optional per-line bank account code. Null/blank means none. The account must
    /// belong to the company, be active, and not be deleted.
    /// </summary>
    private static async Task<(Guid? Id, string? Code, IResult? Error)> ResolveBankAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null) return (null, null, null);
        var row = await conn.QuerySingleOrDefaultAsync<CodeIdRow>(new CommandDefinition(@"
SELECT id AS Id, code AS Code
FROM bank_account
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted",
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        // Returns both the row id and the stored code. An unknown, inactive or deleted account is
        // a 422.
        return row is null
            ? (null, null, ApiErrors.Validation($"bankAccountCode '{code!.Trim()}' is not an active bank account."))
            : (row.Id, row.Code, null);
    }

    /// <summary>
    /// Trims and upper-cases. The queries below compare against UPPER(code), so matching ignores
    /// case on both sides.
    /// </summary>
    private static string? NormalizePostingCodeOrNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();

    private static string? NormalizeBankEntryKind(string? kind)
    {
        var normalized = NormalizePostingCodeOrNull(kind);
        // Any other kind, including blank, gives null.
        return normalized is "DEPOSIT" or "WITHDRAWAL" or "CONTRA" or "CHARGE" ? normalized : null;
    }

    /// <summary>
    /// Any unmatched kind falls back to the generic contra text.
    /// </summary>
    private static string BankEntryDefaultNotes(string kind) => kind switch
    {
        "DEPOSIT" => "Bank deposit",
        "WITHDRAWAL" => "Bank withdrawal",
        "CONTRA" => "Contra transfer",
        "CHARGE" => "Bank charges",
        _ => "Contra voucher"
    };

    private static async Task<(string? Code, IResult? Error)> ResolveBankOrPostingAccountCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        string? bankAccountCode, string? accountCode, string accountField, CancellationToken ct)
    {
        // A bank code takes precedence, and accountCode is then ignored entirely.
        var bankCode = NormalizePostingCodeOrNull(bankAccountCode);
        if (bankCode is not null)
        {
            // Resolves the bank to its linked GL account in the same company. The bank and the
            // account must both be active and not deleted, and the account must not be a group, so
            // a bank linked to an inactive ledger account fails.
            var code = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(@"
SELECT a.code
FROM bank_account b
JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id
WHERE b.company_id = @CompanyId AND UPPER(b.code) = @Code
  AND b.is_active AND NOT b.is_deleted
  AND a.is_active AND NOT a.is_deleted AND NOT a.is_group",
                new { CompanyId = companyId, Code = bankCode }, tx, cancellationToken: ct));
            return code is null
                ? (null, ApiErrors.Validation($"bankAccountCode '{bankCode}' was not found, inactive, or not linked to a posting GL account."))
                : (code, null);
        }

        // Without a bank code, the plain account code is required.
        return await ResolvePostingAccountCodeForDraftAsync(
            conn, tx, companyId, accountCode, accountField, required: true, ct);
    }

    private static async Task<(string? Code, IResult? Error)> ResolvePostingAccountCodeForDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? accountCode,
        string field, bool required, CancellationToken ct)
    {
        var code = NormalizePostingCodeOrNull(accountCode);
        // Blank input is an error only when required. Otherwise it is (null, null).
        if (code is null)
            return required
                ? (null, ApiErrors.Validation($"{field} is required."))
                : (null, null);
        // The match ignores case, and the stored spelling is returned.
        var account = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(@"
SELECT code
FROM account
WHERE company_id = @CompanyId AND UPPER(code) = @Code
  AND NOT is_group AND is_active AND NOT is_deleted",
            new { CompanyId = companyId, Code = code }, tx, cancellationToken: ct));
        return account is null
            ? (null, ApiErrors.Validation($"{field} '{code}' is not an active posting account."))
            : (account, null);
    }

    private static async Task<(string? Code, IResult? Error)> ResolveAccountCodeByTypeForDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string accountType, CancellationToken ct)
    {
        // When several posting accounts share the type, the lowest code wins. For example, 1000
        // and 1010 give 1000.
        var code = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(@"
SELECT code
FROM account
WHERE company_id = @CompanyId AND account_type = @AccountType
  AND NOT is_group AND is_active AND NOT is_deleted
ORDER BY code
LIMIT 1",
            new { CompanyId = companyId, AccountType = accountType }, tx, cancellationToken: ct));
        return code is null
            ? (null, ApiErrors.Validation(
                $"No account with account_type '{accountType}' in this company's chart."))
            : (code, null);
    }

    private static async Task<(WarehouseCodeRow? Row, IResult? Error)> ResolveInventoryWarehouseForDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, string? requiredType,
        TalroriaUser actor, CancellationToken ct)
    {
        // Input is normalized the same way as posting codes, for the UPPER(code) match.
        var normalizedCode = NormalizePostingCodeOrNull(code);
        if (normalizedCode is null)
        {
            // A blank code with no required type cannot pick a default, so the code is mandatory.
            if (requiredType is null)
                return (null, ApiErrors.Validation("warehouseCode is required."));
            // Picks the lowest-coded active warehouse of the required type. AllBranches is the
            // negation of BranchRestricted(actor). When it is false, the warehouse's branch must
            // be in AllowedBranchIds(actor).
            var row = await conn.QuerySingleOrDefaultAsync<WarehouseCodeRow>(new CommandDefinition(@"
SELECT id AS Id, code AS Code
FROM warehouse w
WHERE w.company_id = @CompanyId AND w.type = @Type
  AND w.is_active AND NOT w.is_deleted
  AND (@AllBranches OR w.branch_id = ANY(@AllowedBranchIds))
ORDER BY w.code
LIMIT 1",
                new
                {
                    CompanyId = companyId,
                    Type = requiredType,
                    AllBranches = !BranchRestricted(actor),
                    AllowedBranchIds = AllowedBranchIds(actor)
                }, tx, cancellationToken: ct));
            return row is null
                ? (null, ApiErrors.Validation($"no active {requiredType} warehouse exists."))
                : (row, null);
        }

        // The type filter applies only when requiredType is given, and the branch scope is the
        // same as above.
        var selected = await conn.QuerySingleOrDefaultAsync<WarehouseCodeRow>(new CommandDefinition(@"
SELECT id AS Id, code AS Code
FROM warehouse w
WHERE w.company_id = @CompanyId AND UPPER(w.code) = @Code
  AND (@Type IS NULL OR w.type = @Type)
  AND w.is_active AND NOT w.is_deleted
  AND (@AllBranches OR w.branch_id = ANY(@AllowedBranchIds))",
            new
            {
                CompanyId = companyId,
                Code = normalizedCode,
                Type = requiredType,
                AllBranches = !BranchRestricted(actor),
                AllowedBranchIds = AllowedBranchIds(actor)
            }, tx, cancellationToken: ct));
        // A warehouse outside the actor's branches is reported with the same "not found" message
        // as a missing one.
        return selected is null
            ? (null, ApiErrors.Validation(
                requiredType is null
                    ? $"warehouseCode '{code!.Trim()}' was not found or is inactive."
                    : $"warehouseCode '{code!.Trim()}' was not found as an active {requiredType} warehouse."))
            : (selected, null);
    }
}
