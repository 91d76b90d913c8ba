/*
 * Validates and resolves the codes on a document draft inside the caller's open transaction, and
 * either returns the stored value or an IResult error. Each resolver runs a company-scoped query
 * and reports a miss through ApiErrors or GarageErrors rather than throwing, so callers must check
 * the Error slot before using the value. Most lookups accept an inactive row only when the
 * PostgreSQL session setting talroria.allow_inactive is 'ALL'. Payment terms are derived from due
 * date, explicit days, a chosen term, party credit days or the company default, in that order of
 * precedence.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

static partial class DocsApi
{
    /// <summary>
    /// Returns the days to store and the term code, or an error. A due date overrides everything
    /// else, then positive explicit days, then a selected term with days, then party credit days,
    /// then the company default.
    /// </summary>
    private static async Task<(int Days, string? Code, IResult? Error)> ResolvePaymentTermsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, int? days, PartyRow? party, string docType, string? mode, string? docDate, string? dueDate, CancellationToken ct)
    {
        // A null days value passes this check; only an explicit negative count is rejected.
        if (days is < 0)
            return (0, null, ApiErrors.Validation("paymentTermsDays cannot be negative."));

        var (dueText, dueError) = ParseOptionalDate(dueDate, "dueDate");
        if (dueError is not null)
            return (0, null, dueError);

        var normalized = NormalizeCodeOrNull(code);
        // The default term is fetched up front because both the party-credit test and the final
        // fallback need it. If several defaults exist, the one with the fewest days wins, with
        // ties broken by code. Only active rows count here, whatever the allow_inactive setting.
        var def = await conn.QuerySingleOrDefaultAsync<PaymentTermRow>(new CommandDefinition("""
SELECT code AS Code, days AS Days
FROM payment_term
WHERE company_id = @CompanyId AND is_default AND is_active AND NOT is_deleted
ORDER BY days, code
LIMIT 1
""",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        // The active term code for a number of days (the default term when days <= 0).
        Task<string?> ResolveCurrentPaymentTermCodeAsync(int d) => PaymentTermCodeForDaysAsync(conn, tx, companyId, def, d, ct);

        // When a due date is given, any supplied code and days are ignored and the days are worked
        // out from the dates.
        if (dueText is not null)
        {
            // Without a document date, the company's current day from GarageClock is the anchor.
            var anchor = docDate is null
                ? await GarageClock.TodayAsync(conn, tx, companyId, ct)
                : DateOnly.Parse(docDate, System.Globalization.CultureInfo.InvariantCulture);
            var dueDateParsed = DateOnly.Parse(dueText, System.Globalization.CultureInfo.InvariantCulture);
            // DayNumber difference counts whole days: a document on day 100 due on day 130 gives
            // 30.
            var derivedDays = dueDateParsed.DayNumber - anchor.DayNumber;
            if (derivedDays < 0)
                return (0, null, ApiErrors.Validation("dueDate cannot be before the document date."));
            // Exactly 3650 days is still accepted; 3651 is rejected.
            if (derivedDays > 3650)
                return (0, null, ApiErrors.Validation("dueDate is too far away: keep it within 10 years of the document date."));
            return (derivedDays, await ResolveCurrentPaymentTermCodeAsync(derivedDays), null);
        }

        PaymentTermRow? selected = null;
        if (normalized is not null)
        {
            // An explicit code must match an active, non-deleted term exactly as normalized; there
            // is no allow_inactive bypass here.
            selected = await conn.QuerySingleOrDefaultAsync<PaymentTermRow>(new CommandDefinition("""
SELECT code AS Code, days AS Days
FROM payment_term
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
""",
                new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
            // The message quotes the caller's trimmed text, not the normalized code.
            if (selected is null)
                return (0, null, ApiErrors.Validation(
                    $"paymentTermCode '{code!.Trim()}' is not an active payment term."));
        }

        // Positive explicit days beat the term's own days. The selected code is kept only when its
        // days agree; otherwise the code is looked up for the new count. For example, a 30-day
        // term sent with days 45 yields 45 and the code found for 45.
        if (days is > 0)
            return (days.Value, selected?.Days == days ? selected.Code : await ResolveCurrentPaymentTermCodeAsync(days.Value), null);
        if (selected is not null && selected.Days > 0)
            return (selected.Days, selected.Code, null);

        // The term counts as default when no code was given, or the chosen code is the company
        // default and that default is zero days.
        var defaultTermSelected = selected is null ||
            (def is not null && selected.Code == def.Code && def.Days == 0);
        // The pattern "days is null or 0" binds before the && chain. Party credit days apply only
        // when there are no explicit days, the party is CREDIT with positive credit days, the
        // document is not SR or PR, and mode is not CASH in any letter case. A null party fails
        // the CreditDays test.
        if (defaultTermSelected && days is null or 0 &&
            party?.CreditDays > 0 && party.Type == "CREDIT" &&
            docType is not ("SR" or "PR") &&
            !string.Equals(mode, "CASH", StringComparison.OrdinalIgnoreCase))
        {
            return (party.CreditDays, await ResolveCurrentPaymentTermCodeAsync(party.CreditDays), null);
        }
        // A chosen zero-day term that was not replaced by credit days is kept as is.
        if (selected is not null)
            return (selected.Days, selected.Code, null);
        // An explicit zero with no code gives zero days and no code, not the default term.
        if (days.HasValue)
            return (days.Value, null, null);
        return def is null ? (0, null, null) : (def.Days, def.Code, null);
    }

    /// <summary>
    /// Look up one active employee by code for a draft. Returns its uuid and the
    /// stored Code. No code (null/blank) resolves to no employee; an unknown,
    /// inactive or deleted code is a validation error naming the exact miss.
    /// </summary>
    private static async Task<(Guid? Id, string? Code, IResult? Error)> ResolveEmployeeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code,
        CancellationToken ct)
    {
        // A null or blank code means no employee and no query.
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
            return (null, null, null);

        // The code must match exactly. current_setting with true as its second argument yields
        // null when the setting is absent, and COALESCE makes that an empty string, so inactive
        // rows pass only when the setting is 'ALL'.
        var row = await conn.QuerySingleOrDefaultAsync<CodeIdRow>(new CommandDefinition("""
SELECT id AS Id, code AS Code
FROM employee
WHERE company_id = @CompanyId AND code = @Code AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
""",
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        // The error quotes the caller's trimmed input, while success returns the stored code.
        return row is null
            ? (null, null, ApiErrors.Validation($"employee code '{code!.Trim()}' is not active."))
            : (row.Id, row.Code, null);
    }

    /// <summary>
    /// Look up one active cost center by code for a draft. No code resolves to none; an
    /// unknown, inactive or deleted code is a validation error, so anything that is not
    /// an active cost center fails loudly instead of writing a dangling reference.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolveCostCenterCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        // Same pattern as the employee lookup, but only the stored code is returned.
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
            return (null, null);

        // ExecuteScalarAsync yields null when no row matches, which is the miss signal below.
        var found = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
SELECT code
FROM cost_center
WHERE company_id = @CompanyId AND code = @Code AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
""",
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        return found is null
            ? (null, ApiErrors.Validation($"costCenterCode '{code!.Trim()}' is not an active cost center."))
            : (found, null);
    }

    /// <summary>
    /// Look up one active job centre by code for a draft. No code resolves to
    /// none; an unknown, inactive or deleted code is a validation error.
    /// </summary>
    internal static async Task<(string? Code, IResult? Error)> ResolveJobCenterCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        // Internal because ResolveLinkedJobCentreAsync reuses it to recheck a job's own centre.
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
            return (null, null);

        var found = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
SELECT code
FROM job_center
WHERE company_id = @CompanyId AND code = @Code AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
""",
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        return found is null
            ? (null, ApiErrors.Validation($"jobCenterCode '{code!.Trim()}' is not an active job center."))
            : (found, null);
    }

    /// <summary>
    /// Resolve the job centre a service-order document is working on, and refuse the two
    /// ways that mark can mislead.
    /// <para>
    /// A job's centre is a fact about the job, not an attribute of the invoice, so the
    /// document is held to it rather than silently overriding it: a request contradicting
    /// it is rejected, and otherwise the job's own centre is used.
    /// </para>
    /// <para>
    /// That second step also checks whether the centre is still SWITCHED ON. A centre can
    /// be switched off after a job is assigned to it, so an inactive job centre is refused
    /// as a conflict instead of being written onto the document as if it were live.
    /// </para>
    /// </summary>
    internal static async Task<(string? Code, IResult? Error)> ResolveLinkedJobCentreAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId,
        string? requestedCode, string noun, CancellationToken ct)
    {
        // When the job has no centre, the requested code is returned unchanged and is not
        // validated here.
        var jobsCentre = await ServiceOrders.JobCenterCodeAsync(conn, tx, companyId, jobId, ct);
        if (jobsCentre is null)
            return (requestedCode, null);

        // A null request never conflicts, and the comparison ignores case, so "jc1" against "JC1"
        // passes.
        if (requestedCode is not null &&
            !string.Equals(requestedCode, jobsCentre, StringComparison.OrdinalIgnoreCase))
        {
            return (null, GarageErrors.Validation(
                "GARAGE_JOB_CENTER_MISMATCH",
                $"This {noun} is for a job whose Job Center is {jobsCentre}, not {requestedCode}."));
        }

        // The job's centre is what gets checked, not the request. Any lookup failure becomes a
        // conflict rather than the plain validation error, and success returns the code as stored.
        var (centre, centreError) = await ResolveJobCenterCodeAsync(conn, tx, companyId, jobsCentre, ct);
        return centreError is not null
            ? (null, ApiErrors.Conflict(
                "GARAGE_JOB_CENTER_INACTIVE",
                $"Job Center {jobsCentre} is switched off. Reactivate {jobsCentre} in Settings ▸ Job Centers, then try again."))
            : (centre, null);
    }

    /// <summary>
    /// Look up one active project center by code for a draft. No code resolves to none; an
    /// unknown, inactive or deleted code is a validation error, so anything that is not
    /// an active project center fails loudly instead of writing a dangling reference.
    /// This returns the stored CODE.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolveProjectCenterCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        // Same pattern as the cost centre lookup, against project_center.
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
            return (null, null);

        var found = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
SELECT code
FROM project_center
WHERE company_id = @CompanyId AND code = @Code AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
""",
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        return found is null
            ? (null, ApiErrors.Validation($"projectCenterCode '{code!.Trim()}' is not an active project center."))
            : (found, null);
    }

    /// <summary>
    /// Look up one active bank account by code for a draft. Returns its uuid and
    /// stored Code. No code (null/blank) resolves to no bank account; an unknown,
    /// inactive or deleted code is a validation error naming the exact miss.
    /// </summary>
    private static async Task<(Guid? Id, string? Code, IResult? Error)> ResolveBankAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code,
        CancellationToken ct)
    {
        // Same pattern as the employee lookup, returning the bank account's id and stored code.
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
            return (null, null, null);

        var row = await conn.QuerySingleOrDefaultAsync<CodeIdRow>(new CommandDefinition("""
SELECT id AS Id, code AS Code
FROM bank_account
WHERE company_id = @CompanyId AND code = @Code AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
""",
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        return row is null
            ? (null, null, ApiErrors.Validation($"bankAccountCode '{code!.Trim()}' is not an active bank account."))
            : (row.Id, row.Code, null);
    }

    /// <summary>
    /// Trims and upper-cases, so " 1100a " becomes "1100A"; null, empty or whitespace becomes null.
    /// </summary>
    private static string? NormalizePostingCodeOrNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();

    /// <summary>
    /// Only the four listed kinds survive, after normalizing; for example " deposit " becomes
    /// "DEPOSIT", and anything else returns null.
    /// </summary>
    private static string? NormalizeBankEntryKind(string? kind) =>
        NormalizePostingCodeOrNull(kind) is { } k && (k == "DEPOSIT" || k == "WITHDRAWAL" || k == "CONTRA" || k == "CHARGE") ? k : null;

    /// <summary>
    /// Any kind outside the four known ones falls back to the contra voucher wording.
    /// </summary>
    private static string BankEntryDefaultNotes(string kind) => kind switch
    {
        "DEPOSIT" => "Bank deposit",
        "WITHDRAWAL" => "Bank withdrawal",
        "CONTRA" => "Contra transfer",
        "CHARGE" => "Bank charges",
        _ => "Contra voucher",
    };

    /// <summary>
    /// Resolves the GL code a bank or posting line should use. A bank account code, when present,
    /// takes precedence and the accountCode argument is ignored.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolveBankOrPostingAccountCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? bankAccountCode,
        string? accountCode, string accountField, CancellationToken ct)
    {
        var bankCode = NormalizePostingCodeOrNull(bankAccountCode);
        if (bankCode is not null)
        {
            // The bank's linked GL account must belong to the same company and be a non-group
            // account. Both rows must be active unless allow_inactive is 'ALL'. The GL account's
            // code is returned, not the bank code.
            var code = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
SELECT a.code
FROM bank_account b
JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id
WHERE b.company_id = @CompanyId AND b.code = @Code
  AND (b.is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT b.is_deleted
  AND (a.is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT a.is_deleted AND NOT a.is_group
""",
            new { CompanyId = companyId, Code = bankCode }, tx, cancellationToken: ct));
            return code is null
                ? (null, ApiErrors.Validation($"bankAccountCode '{bankCode}' was not found, inactive, or not linked to a posting GL account."))
                : (code, null);
        }

        // Without a bank code, the account code becomes mandatory, so a missing one is a
        // "required" error.
        return await ResolvePostingAccountCodeForDraftAsync(conn, tx, companyId, accountCode, accountField, required: true, ct);
    }

    /// <summary>
    /// Validate an explicit account code against the company's <i>posting</i> chart
    /// (non-group, active, not deleted accounts). Matching is case-insensitive and the
    /// stored code is returned EXACTLY as it is stored. When nothing is supplied, a
    /// required field is a validation error and an optional one resolves to null so a
    /// default can take over; any code that doesn't match an active posting account is
    /// a validation error naming the exact miss - never a silent fallback.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolvePostingAccountCodeForDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? accountCode,
        string field, bool required, CancellationToken ct)
    {
        var code = NormalizePostingCodeOrNull(accountCode);
        if (code is null)
            return required
                ? (null, ApiErrors.Validation($"{field} is required."))
                : (null, null);

        // UPPER on the stored code matched against the upper-cased input makes the match
        // case-insensitive while still returning the stored spelling.
        var found = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
SELECT code
FROM account
WHERE company_id = @CompanyId AND UPPER(code) = @Code
  AND NOT is_group AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
""",
            new { CompanyId = companyId, Code = code }, tx, cancellationToken: ct));
        // The message shows the normalized code, so " ab1 " is reported as 'AB1'.
        return found is null
            ? (null, ApiErrors.Validation($"{field} '{code}' is not an active posting account."))
            : (found, null);
    }

    /// <summary>
    /// Picks the company's posting account of a given type for drafts that need a system account
    /// rather than a user choice.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolveAccountCodeByTypeForDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string accountType, CancellationToken ct)
    {
        // With several matches, the lowest code wins. Only active accounts qualify, with no
        // allow_inactive bypass.
        var code = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
SELECT code
FROM account
WHERE company_id = @CompanyId AND account_type = @AccountType
  AND NOT is_group AND is_active AND NOT is_deleted
ORDER BY code
LIMIT 1
""",
            new { CompanyId = companyId, AccountType = accountType }, tx, cancellationToken: ct));
        return code is null
            ? (null, ApiErrors.Validation($"No account with account_type '{accountType}' in this company's chart."))
            : (code, null);
    }

    /// <summary>
    /// Resolves the warehouse a stock draft uses, limited to the branches the actor may see.
    /// </summary>
    private static async Task<(WarehouseCodeRow? Row, IResult? Error)> ResolveInventoryWarehouseForDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code,
        string? requiredType, TalroriaUser actor, CancellationToken ct)
    {
        // Warehouse codes use the posting normalizer, so matching below is case-insensitive.
        var normalized = NormalizePostingCodeOrNull(code);
        if (normalized is null)
        {
            // With no type to default from, a missing code is an error.
            if (requiredType is null)
                return (null, ApiErrors.Validation("warehouseCode is required."));

            // Falls back to the first active warehouse of the required type by code. AllBranches
            // skips the branch filter for unrestricted actors, and inactive warehouses are never
            // chosen as a default.
            var row = await conn.QuerySingleOrDefaultAsync<WarehouseCodeRow>(new CommandDefinition("""
SELECT id AS Id, code AS Code
FROM warehouse w
WHERE w.company_id = @CompanyId AND w.type = @Type
  AND w.is_active AND NOT w.is_deleted
  AND (@AllBranches OR w.branch_id = ANY(@AllowedBranchIds))
ORDER BY w.code
LIMIT 1
""",
                new
                {
                    CompanyId = companyId,
                    Type = requiredType,
                    AllBranches = !BranchRestricted(actor),
                    AllowedBranchIds = AllowedBranchIds(actor),
                }, tx, cancellationToken: ct));
            return row is null
                ? (null, ApiErrors.Validation($"no active {requiredType} warehouse exists."))
                : (row, null);
        }

        // A null @Type skips the type test, so any type matches when none is required.
        var found = await conn.QuerySingleOrDefaultAsync<WarehouseCodeRow>(new CommandDefinition("""
SELECT id AS Id, code AS Code
FROM warehouse w
WHERE w.company_id = @CompanyId AND UPPER(w.code) = @Code
  AND (@Type IS NULL OR w.type = @Type)
  AND (w.is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT w.is_deleted
  AND (@AllBranches OR w.branch_id = ANY(@AllowedBranchIds))
""",
            new
            {
                CompanyId = companyId,
                Code = normalized,
                Type = requiredType,
                AllBranches = !BranchRestricted(actor),
                AllowedBranchIds = AllowedBranchIds(actor),
            }, tx, cancellationToken: ct));
        // The wording depends on whether a type was required, and the caller's trimmed text is
        // quoted.
        return found is null
            ? (null, ApiErrors.Validation(requiredType is null
                ? $"warehouseCode '{code!.Trim()}' was not found or is inactive."
                : $"warehouseCode '{code!.Trim()}' was not found as an active {requiredType} warehouse."))
            : (found, null);
    }
}
