/*
 * Validates and resolves the references an accounting post needs, all inside the caller's
 * connection and transaction and scoped to one company where the table has a company column. Each
 * resolver returns a tuple with a value and an error result, and exactly one of the two is set. An
 * optional input that is absent gives two nulls, which callers read as "use the default" or "no
 * dimension". BuildBankEntryLinesAsync chains these resolvers to turn a bank entry kind into two
 * opposing lines that balance. The Normalize helpers map free-text kinds and statuses onto the
 * fixed uppercase sets the rest of the code switches on.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class AccountingTransactionsApi
{
    /// <summary>
    /// Looks up one active, non-deleted party of the given kind in the company. An id takes
    /// priority over a code, so a supplied id that fails returns an error even if the code would
    /// have matched. The kind match in SQL is exact; it is lowercased only for the message.
    /// </summary>
    private static async Task<(PartyRow? Row, IResult? Error)> ResolvePartyAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid? id,
        string? code,
        string kind,
        CancellationToken ct)
    {
        if (id is not null)
        {
            var partyId = id.Value;
            // Dapper's QuerySingleOrDefault returns null when no row matches, which becomes the
            // validation error below.
            var row = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition(
                """
                SELECT id AS Id, code AS Code, name AS Name, kind AS Kind
                FROM party
                WHERE id = @Id AND company_id = @CompanyId AND kind = @Kind AND is_active AND NOT is_deleted
                """,
                new { Id = partyId, CompanyId = companyId, Kind = kind },
                transaction: tx,
                cancellationToken: ct));

            return row is null
                ? (null, ApiErrors.Validation($"partyId '{partyId}' is not an active {kind.ToLowerInvariant()}."))
                : (row, null);
        }

        // The code is used only when no id was given, and a blank code after normalising means
        // neither identifier was supplied.
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
            return (null, ApiErrors.Validation("partyCode or partyId is required."));

        var byCode = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, kind AS Kind
            FROM party
            WHERE company_id = @CompanyId AND code = @Code AND kind = @Kind AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = normalized, Kind = kind },
            transaction: tx,
            cancellationToken: ct));

        return byCode is null
            ? (null, ApiErrors.Validation($"partyCode '{normalized}' is not an active {kind.ToLowerInvariant()}."))
            : (byCode, null);
    }

    /// <summary>
    /// Routes a single advance payment through the shared multi-tender resolver by wrapping it as a
    /// one-element list with the voucher legacy mode set, then unwraps the first result.
    /// </summary>
    private static async Task<(PaymentModesApi.ResolvedTender? Tender, IResult? Error)> ResolveAdvanceTenderAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        decimal amount,
        string? mode,
        string? modeCode,
        string? reference,
        CancellationToken ct)
    {
        var (tenders, error) = await PaymentModesApi.ResolveTendersAsync(
            conn,
            tx,
            companyId,
            new[] { (mode, modeCode, amount, reference) },
            PaymentModesApi.VoucherLegacyModes,
            ct);
        if (error is not null)
            return (null, error);

        return (tenders[0], null);
    }

    /// <summary>
    /// Builds the two balancing lines for a bank entry: each case adds one line with the amount in
    /// the first amount slot and one with it in the second, so a deposit of 250 gives (bank, 250,
    /// 0) and (source, 0, 250). The bank side is resolved first, so its error is reported before
    /// any offset error.
    /// </summary>
    private static async Task<(List<Dictionary<string, object?>>? Lines, IResult? Error)> BuildBankEntryLinesAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string kind,
        decimal amount,
        BankEntryPostRequest req,
        CancellationToken ct)
    {
        var lines = new List<Dictionary<string, object?>>();

        // Only the four kinds NormalizeBankEntryKind accepts have a case; any other value matches
        // none of them and returns an empty list with no error.
        switch (kind)
        {
            case "DEPOSIT":
            {
                // A deposit lands in the bank, so the bank code or, failing that, the required
                // toAccountCode gives the first line's account.
                var bank = await ResolveBankOrAccountCodeAsync(
                    conn, tx, companyId, req.BankAccountCode, req.ToAccountCode, "toAccountCode", ct);
                if (bank.Error is not null)
                    return (null, bank.Error);

                // OffsetAccountCode wins over FromAccountCode. Either is optional here, and an
                // error names "offsetAccountCode" even when the value came from FromAccountCode.
                var offset = await ResolvePostingAccountCodeAsync(
                    conn, tx, companyId,
                    NormalizeCodeOrNull(req.OffsetAccountCode) ?? NormalizeCodeOrNull(req.FromAccountCode),
                    "offsetAccountCode",
                    required: false,
                    ct);
                if (offset.Error is not null)
                    return (null, offset.Error);

                var incomeCode = offset.Code;
                // With no offset given, the source falls back to the company's lowest-coded active
                // Cash posting account.
                if (incomeCode is null)
                {
                    var r = await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "Cash", ct);
                    if (r.Error is not null)
                        return (null, r.Error);
                    incomeCode = r.Code;
                }

                lines.Add(DocsApi.LedgerLine(bank.Code!, amount, 0m, "Bank deposit"));
                lines.Add(DocsApi.LedgerLine(incomeCode!, 0m, amount, "Bank deposit source"));
                break;
            }

            case "WITHDRAWAL":
            {
                // A withdrawal leaves the bank, so the fallback field here is fromAccountCode
                // rather than toAccountCode.
                var bank = await ResolveBankOrAccountCodeAsync(
                    conn, tx, companyId, req.BankAccountCode, req.FromAccountCode, "fromAccountCode", ct);
                if (bank.Error is not null)
                    return (null, bank.Error);

                // ToAccountCode is the secondary choice for the destination, which mirrors how the
                // deposit case uses FromAccountCode.
                var offset = await ResolvePostingAccountCodeAsync(
                    conn, tx, companyId,
                    NormalizeCodeOrNull(req.OffsetAccountCode) ?? NormalizeCodeOrNull(req.ToAccountCode),
                    "offsetAccountCode",
                    required: false,
                    ct);
                if (offset.Error is not null)
                    return (null, offset.Error);

                var sink = offset.Code;
                if (sink is null)
                {
                    var r = await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "Cash", ct);
                    if (r.Error is not null)
                        return (null, r.Error);
                    sink = r.Code;
                }

                // The destination takes the first amount slot and the bank the second, the reverse
                // of a deposit.
                lines.Add(DocsApi.LedgerLine(sink!, amount, 0m, "Bank withdrawal destination"));
                lines.Add(DocsApi.LedgerLine(bank.Code!, 0m, amount, "Bank withdrawal"));
                break;
            }

            case "CONTRA":
            {
                // A contra has no bank-code shortcut or type default, so both ends must be named
                // posting accounts.
                var from = await ResolvePostingAccountCodeAsync(conn, tx, companyId, req.FromAccountCode, "fromAccountCode", true, ct);
                if (from.Error is not null)
                    return (null, from.Error);

                var to = await ResolvePostingAccountCodeAsync(conn, tx, companyId, req.ToAccountCode, "toAccountCode", true, ct);
                if (to.Error is not null)
                    return (null, to.Error);

                // Compares the codes as stored in the account table, ignoring case, so one account
                // can't be moved to itself.
                if (string.Equals(from.Code, to.Code, StringComparison.OrdinalIgnoreCase))
                    return (null, ApiErrors.Validation("fromAccountCode and toAccountCode cannot be the same."));

                // The receiving account takes the first amount slot and the source the second.
                lines.Add(DocsApi.LedgerLine(to.Code!, amount, 0m, "Contra transfer in"));
                lines.Add(DocsApi.LedgerLine(from.Code!, 0m, amount, "Contra transfer out"));
                break;
            }

            case "CHARGE":
            {
                var bank = await ResolveBankOrAccountCodeAsync(
                    conn, tx, companyId, req.BankAccountCode, req.FromAccountCode, "fromAccountCode", ct);
                if (bank.Error is not null)
                    return (null, bank.Error);

                // For charges ExpenseAccountCode wins over OffsetAccountCode, and an error names
                // "expenseAccountCode" whichever field supplied the value.
                var offset = await ResolvePostingAccountCodeAsync(
                    conn, tx, companyId,
                    NormalizeCodeOrNull(req.ExpenseAccountCode) ?? NormalizeCodeOrNull(req.OffsetAccountCode),
                    "expenseAccountCode",
                    required: false,
                    ct);
                if (offset.Error is not null)
                    return (null, offset.Error);

                var expenseCode = offset.Code;
                // With no expense account given, it falls back to the lowest-coded active Expense
                // posting account.
                if (expenseCode is null)
                {
                    var r = await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "Expense", ct);
                    if (r.Error is not null)
                        return (null, r.Error);
                    expenseCode = r.Code;
                }

                lines.Add(DocsApi.LedgerLine(expenseCode!, amount, 0m, "Bank charges"));
                lines.Add(DocsApi.LedgerLine(bank.Code!, 0m, amount, "Bank charges paid"));
                break;
            }
        }

        return (lines, null);
    }

    /// <summary>
    /// A bank account code takes priority. It resolves through the bank account's linked GL
    /// account, which must be active, undeleted and not a group. Only without it does the plain
    /// account code become required.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolveBankOrAccountCodeAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? bankAccountCode,
        string? accountCode,
        string accountField,
        CancellationToken ct)
    {
        var bankCode = NormalizeCodeOrNull(bankAccountCode);
        if (bankCode is not null)
        {
            // The join also matches company_id, so a bank account can't resolve to another
            // company's GL account.
            var code = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT a.code
                FROM bank_account b
                JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id
                WHERE b.company_id = @CompanyId AND b.code = @Code
                  AND b.is_active AND NOT b.is_deleted
                  AND a.is_active AND NOT a.is_deleted AND NOT a.is_group
                """,
                new { CompanyId = companyId, Code = bankCode },
                transaction: tx,
                cancellationToken: ct));

            return code is null
                ? (null, ApiErrors.Validation($"bankAccountCode '{bankCode}' was not found, inactive, or not linked to a posting GL account."))
                : (code, null);
        }

        // The fallback passes required: true, so with neither code present the error names
        // accountField.
        return await ResolvePostingAccountCodeAsync(conn, tx, companyId, accountCode, accountField, required: true, ct);
    }

    /// <summary>
    /// Returns the code as stored in the account table rather than the caller's input. Group
    /// accounts are rejected, so only leaf accounts can take lines.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolvePostingAccountCodeAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? accountCode,
        string field,
        bool required,
        CancellationToken ct)
    {
        var code = NormalizeCodeOrNull(accountCode);
        if (code is null)
        {
            // An optional, absent code gives two nulls, which the bank entry cases treat as "use
            // the type default".
            return required
                ? (null, ApiErrors.Validation($"{field} is required."))
                : (null, null);
        }

        var resolved = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM account
            WHERE company_id = @CompanyId AND code = @Code
              AND NOT is_group AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = code },
            transaction: tx,
            cancellationToken: ct));

        return resolved is null
            ? (null, ApiErrors.Validation($"{field} '{code}' is not an active posting account."))
            : (resolved, null);
    }

    /// <summary>
    /// Picks one active, non-group account of the given type. ORDER BY code makes the choice
    /// repeatable and compares as text, so among Cash accounts "1100" and "200", "1100" is chosen.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolveAccountCodeByTypeAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string accountType,
        CancellationToken ct)
    {
        var code = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM account
            WHERE company_id = @CompanyId AND account_type = @AccountType
              AND NOT is_group AND is_active AND NOT is_deleted
            ORDER BY code
            LIMIT 1
            """,
            new { CompanyId = companyId, AccountType = accountType },
            transaction: tx,
            cancellationToken: ct));

        return code is null
            ? (null, ApiErrors.Validation($"No account with account_type '{accountType}' in this company's chart."))
            : (code, null);
    }

    /// <summary>
    /// Unlike ResolveBankOrAccountCodeAsync, this returns the bank account's own id and code and
    /// does not check the linked GL account.
    /// </summary>
    private static async Task<(Guid? BankAccountId, string? BankAccountCode, IResult? Error)> ResolveBankAccountAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? code,
        bool required,
        CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
        {
            return required
                ? (null, null, ApiErrors.Validation("bankAccountCode is required."))
                : (null, null, null);
        }

        var row = await conn.QuerySingleOrDefaultAsync<CodeIdRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code
            FROM bank_account
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = normalized },
            transaction: tx,
            cancellationToken: ct));

        // A missing code and an inactive code give the same "is not active" message.
        return row is null
            ? (null, null, ApiErrors.Validation($"bankAccountCode '{normalized}' is not active."))
            : (row.Id, row.Code, null);
    }

    /// <summary>
    /// The cost, job and project centre resolvers share one pattern: the dimension is optional, so
    /// no code gives two nulls, and a given code must be active and undeleted in this company.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolveCostCenterCodeAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? code,
        CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
            return (null, null);

        var row = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM cost_center
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = normalized },
            transaction: tx,
            cancellationToken: ct));

        return row is null
            ? (null, ApiErrors.Validation($"costCenterCode '{normalized}' is not an active cost center."))
            : (row, null);
    }

    private static async Task<(string? Code, IResult? Error)> ResolveJobCenterCodeAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? code,
        CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
            return (null, null);

        var row = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM job_center
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = normalized },
            transaction: tx,
            cancellationToken: ct));

        return row is null
            ? (null, ApiErrors.Validation($"jobCenterCode '{normalized}' is not an active job center."))
            : (row, null);
    }

    private static async Task<(string? Code, IResult? Error)> ResolveProjectCenterCodeAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? code,
        CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
            return (null, null);

        var row = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM project_center
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = normalized },
            transaction: tx,
            cancellationToken: ct));

        return row is null
            ? (null, ApiErrors.Validation($"projectCenterCode '{normalized}' is not an active project center."))
            : (row, null);
    }

    /// <summary>
    /// Tax codes are not filtered by company. With no code given, it picks a default standard-rated
    /// code with a positive rate and fails only if none exists.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolveAdvanceTaxCodeAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        string? code,
        CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
        {
            // The ordering puts code SR5 first if it qualifies, then the highest rate, then the
            // code. Without SR5, codes A at rate 5 and B at rate 7 give B.
            var defaultCode = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT code
                FROM tax_code
                WHERE kind = 'SR' AND rate > 0 AND is_active AND NOT is_deleted
                ORDER BY CASE WHEN code = 'SR5' THEN 0 ELSE 1 END, rate DESC, code
                LIMIT 1
                """,
                transaction: tx,
                cancellationToken: ct));

            return defaultCode is null
                ? (null, ApiErrors.Validation("taxCode is required because no active standard-rated VAT code is configured."))
                : (defaultCode, null);
        }

        var row = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM tax_code
            WHERE code = @Code AND is_active AND NOT is_deleted
            """,
            new { Code = normalized },
            transaction: tx,
            cancellationToken: ct));

        // The message shows the caller's input trimmed rather than the normalised form; code can't
        // be null here because normalized was not null.
        return row is null
            ? (null, ApiErrors.Validation($"taxCode '{code!.Trim()}' is not active."))
            : (row, null);
    }

    /// <summary>
    /// Trims and uppercases the kind, so " supplier " gives "SUPPLIER". Blank input becomes "ALL"
    /// only when allowAll is set, and an explicit "all" is also rejected unless allowAll is set.
    /// </summary>
    private static string? NormalizeAdvanceKind(string? kind, bool allowAll)
    {
        var normalized = string.IsNullOrWhiteSpace(kind)
            ? allowAll ? "ALL" : null
            : kind.Trim().ToUpperInvariant();

        if (normalized is "CUSTOMER" or "SUPPLIER")
            return normalized;
        if (allowAll && normalized == "ALL")
            return normalized;
        return null;
    }

    /// <summary>
    /// Matches only when NormalizeCodeOrNull's output equals one of the four uppercase kinds
    /// exactly; anything else gives null for the caller to reject.
    /// </summary>
    private static string? NormalizeBankEntryKind(string? kind)
    {
        var normalized = NormalizeCodeOrNull(kind);
        return normalized is "DEPOSIT" or "WITHDRAWAL" or "CONTRA" or "CHARGE"
            ? normalized
            : null;
    }

    /// <summary>
    /// The fallback text covers kinds outside the four, although NormalizeBankEntryKind never
    /// produces one.
    /// </summary>
    private static string BankEntryDefaultNotes(string kind) => kind switch
    {
        "DEPOSIT" => "Bank deposit",
        "WITHDRAWAL" => "Bank withdrawal",
        "CONTRA" => "Contra transfer",
        "CHARGE" => "Bank charges",
        _ => "Bank entry",
    };

    /// <summary>
    /// Blank status means "ALL". Otherwise the trimmed uppercase value must be ALL, CLEARED or
    /// UNCLEARED, and anything else gives null.
    /// </summary>
    private static string? NormalizeReconStatus(string? status)
    {
        var normalized = string.IsNullOrWhiteSpace(status) ? "ALL" : status.Trim().ToUpperInvariant();
        return normalized is "ALL" or "CLEARED" or "UNCLEARED" ? normalized : null;
    }
}
