/*
 * Lists, creates and updates a company's ledger accounts as API handlers that each pass the STOCK
 * feature gate, validate and normalize input, then work through Dapper on one PostgreSQL
 * connection opened per request. Listing appends optional filters between a shared SELECT and
 * GROUP BY, and create and update finish by reloading the row through LoadByIdAsync so the
 * response carries parent code, parent name and the computed balance. Update first reads the
 * stored row, then applies one of two rule sets: system accounts must match their stored fields,
 * while other accounts get hierarchy checks for ledger entries, children and parent cycles. Rows
 * are soft-deleted, so every query skips is_deleted rows.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Api;

internal static class AccountsApi
{
    /// <summary>
    /// Balance is debit minus credit over the account's non-deleted ledger entries, and COALESCE
    /// turns the NULL from an account with no entries into 0. A parent that is deleted or belongs
    /// to another company simply yields NULL ParentCode and ParentName. The text stops after WHERE
    /// so ListAsync can append AND conditions before GroupAccounts.
    /// </summary>
    private const string SelectAccounts = """
        SELECT a.id AS Id,
               a.code AS Code,
               a.name AS Name,
               a.name_ar AS NameAr,
               p.code AS ParentCode,
               p.name AS ParentName,
               a.root AS Root,
               a.is_group AS IsGroup,
               a.account_type AS AccountType,
               a.is_system AS IsSystem,
               a.currency AS Currency,
               a.is_active AS IsActive,
               COALESCE(SUM(g.debit - g.credit), 0) AS Balance
        FROM account a
        LEFT JOIN account p ON p.id = a.parent_id AND p.company_id = a.company_id AND NOT p.is_deleted
        LEFT JOIN gl_entry g ON g.account_id = a.id AND NOT g.is_deleted
        WHERE a.company_id = @CompanyId AND NOT a.is_deleted
        """;

    /// <summary>
    /// Must name every non-aggregated column of SelectAccounts; a column added there has to be
    /// added here too, or PostgreSQL rejects the query.
    /// </summary>
    private const string GroupAccounts = """
        GROUP BY a.id, a.code, a.name, a.name_ar, p.code, p.name,
                 a.root, a.is_group, a.account_type, a.is_system, a.currency, a.is_active
        """;

    /// <summary>
    /// The only accepted root values, in upper case; NormalizeRoot uppercases input first, so
    /// "asset" is accepted as "ASSET".
    /// </summary>
    private static readonly string[] Roots = ["ASSET", "LIABILITY", "EQUITY", "INCOME", "EXPENSE"];

    public static async Task<IResult> ListAsync(
        string? root, bool? active, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct, string? status = null)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.STOCK);
        if (gate is not null) return gate;
        // A status value that cannot be parsed ends the request with the returned error before any
        // database work.
        var (statusFilter, statusError) = MasterActive.ParseStatus(status, "ALL");
        if (statusError is not null) return statusError;

        // NormalizeRoot gives null both for a blank root and for an unknown one, so the raw value
        // decides: blank means no root filter, while "CASH" is rejected.
        var rootFilter = NormalizeRoot(root);
        if (!string.IsNullOrWhiteSpace(root) && rootFilter is null)
        {
            return ApiErrors.Validation("root must be one of: " + string.Join(", ", Roots) + ".");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        // Filters are joined before GroupAccounts because they belong to the WHERE clause. Both
        // the optional active filter and the MasterActive clause test a.is_active, so both must
        // hold when both apply.
        var sql = SelectAccounts
            + (rootFilter is null ? "" : "\n  AND a.root = @Root")
            + (active is null ? "" : "\n  AND a.is_active = @Active")
            + $"\n  AND {MasterActive.Clause("a.is_active")}"
            + "\n" + GroupAccounts
            + "\nORDER BY a.code";

        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<AccountDto>(new CommandDefinition(
            sql,
            new { CompanyId = companyId, Root = rootFilter, Active = active, Status = statusFilter },
            cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// Validates the request, rejects a code already used by a live account, resolves the parent
    /// under the requested root, inserts the row as active and returns 201 with the reloaded
    /// account.
    /// </summary>
    public static async Task<IResult> CreateAsync(
        CreateAccountRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.STOCK);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var root = NormalizeRoot(req.Root);
        if (root is null) return ApiErrors.Validation("root must be one of: " + string.Join(", ", Roots) + ".");
        // Group accounts only hold other accounts, so an account type on a group is refused rather
        // than silently dropped.
        if (req.IsGroup && !string.IsNullOrWhiteSpace(req.AccountType))
        {
            return ApiErrors.Validation("group accounts cannot have accountType.");
        }

        // Codes are stored trimmed and upper-cased, so " ab1 " becomes "AB1", and the duplicate
        // check below uses that same form.
        var code = NormalizeCode(req.Code);
        var currency = NormalizeCurrency(req.Currency);
        // A blank currency is allowed and stored as NULL; otherwise, after trimming, it must be
        // exactly three characters.
        if (currency.Invalid) return ApiErrors.Validation("currency must be a 3-letter ISO code.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // This check sees only non-deleted rows; a code that still collides at insert time is
        // caught below as a unique violation.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM account WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)",
            new { CompanyId = companyId, Code = code },
            cancellationToken: ct));
        if (exists) return ApiErrors.Validation($"account code '{code}' already exists in this company.");

        // The parent must be an active group account under the same root as the new account.
        var parent = await ResolveParentAsync(conn, companyId, root, req.ParentCode, ct);
        if (parent.Error is not null) return parent.Error;

        Guid id;
        try
        {
            id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO account
                  (company_id, code, name, name_ar, parent_id, root, is_group, account_type,
                   currency, is_active, updated_by)
                VALUES
                  (@CompanyId, @Code, @Name, @NameAr, @ParentId, @Root, @IsGroup, @AccountType,
                   @Currency, true, @UserId)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    Code = code,
                    Name = req.Name.Trim(),
                    NameAr = req.NameAr,
                    ParentId = parent.ParentId,
                    Root = root,
                    req.IsGroup,
                    AccountType = req.IsGroup ? null : NullIfBlank(req.AccountType),
                    Currency = currency.Value,
                    UserId = userId,
                },
                cancellationToken: ct));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Reached when the insert breaks a unique constraint although the live-row check
            // passed, such as a code still held by a soft-deleted account.
            return ApiErrors.DeletedCodeConflict("account", code);
        }

        var location = $"/api/v1/accounts/{id}";
        // Reloading on the same connection fills in parent code and name and the balance, which is
        // 0 for a new account.
        var body = await LoadByIdAsync(conn, companyId, id, ct);
        return Results.Created(location, body);
    }

    /// <summary>
    /// Treats the request as a full replacement: Root and IsGroup fall back to stored values when
    /// null, but for ordinary accounts a null NameAr, AccountType or Currency, or a blank
    /// ParentCode, clears that field. IsActive is always written. The code itself is never changed.
    /// </summary>
    public static async Task<IResult> UpdateAsync(
        Guid id, UpdateAccountRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.STOCK);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var current = await LoadStateAsync(conn, companyId, id, ct);
        if (current is null) return ApiErrors.NotFound($"Account {id} not found.");

        // The stored root is passed through NormalizeRoot again, so an omitted root still yields
        // an upper-case value from Roots.
        var requestedRoot = NormalizeRoot(req.Root ?? current.Root);
        if (requestedRoot is null)
        {
            return ApiErrors.Validation("root must be one of: " + string.Join(", ", Roots) + ".");
        }

        var requestedIsGroup = req.IsGroup ?? current.IsGroup;
        var requestedAccountType = requestedIsGroup ? null : NullIfBlank(req.AccountType);
        var currency = NormalizeCurrency(req.Currency);
        if (currency.Invalid) return ApiErrors.Validation("currency must be a 3-letter ISO code.");

        var requestedName = req.Name.Trim();
        var requestedNameAr = req.NameAr;
        var requestedCurrency = currency.Value;
        Guid? parentId;

        // For system accounts a null optional field means keep the stored value, and any supplied
        // value must equal it. Name is compared after trimming.
        if (current.IsSystem)
        {
            if (!req.IsActive)
                return ApiErrors.Validation("system accounts cannot be deactivated.");
            if (requestedRoot != current.Root)
                return ApiErrors.Validation("system account root cannot be changed.");
            if (requestedIsGroup != current.IsGroup)
                return ApiErrors.Validation("system account group flag cannot be changed.");
            if (req.AccountType is not null && NullIfBlank(req.AccountType) != current.AccountType)
                return ApiErrors.Validation("system account type cannot be changed.");
            if (requestedName != current.Name)
                return ApiErrors.Validation("system account name cannot be changed.");
            if (req.NameAr is not null && NullIfBlank(req.NameAr) != current.NameAr)
                return ApiErrors.Validation("system account Arabic name cannot be changed.");
            if (req.Currency is not null && requestedCurrency != current.Currency)
                return ApiErrors.Validation("system account currency cannot be changed.");

            // The parent is kept even when ParentCode is blank; a supplied code must resolve,
            // under the stored root, to the parent already set.
            parentId = current.ParentId;
            if (!string.IsNullOrWhiteSpace(req.ParentCode))
            {
                var resolvedParent = await ResolveParentAsync(
                    conn, companyId, current.Root, req.ParentCode, ct);
                if (resolvedParent.Error is not null) return resolvedParent.Error;
                if (resolvedParent.ParentId != current.ParentId)
                    return ApiErrors.Validation("system account parent cannot be changed.");
            }

            // The stored values overwrite the requested ones, so the UPDATE rewrites the same
            // data; is_active stays true because deactivation was refused above.
            requestedRoot = current.Root;
            requestedIsGroup = current.IsGroup;
            requestedAccountType = current.AccountType;
            requestedName = current.Name;
            requestedNameAr = current.NameAr;
            requestedCurrency = current.Currency;
        }
        else
        {
            // An account with posted entries cannot become a group, since group accounts are not
            // meant to carry entries.
            if (requestedIsGroup && await HasGlEntriesAsync(conn, companyId, id, ct))
            {
                return ApiErrors.Validation("accounts with ledger entries cannot be converted to group accounts.");
            }

            // With children, a root change would leave them under a parent of another root, and
            // dropping the group flag would leave them under a non-group account.
            if ((requestedRoot != current.Root || (current.IsGroup && !requestedIsGroup))
                && await HasChildrenAsync(conn, companyId, id, ct))
            {
                return ApiErrors.Validation("accounts with child accounts cannot change root or stop being group accounts.");
            }

            if (requestedIsGroup && requestedAccountType is not null)
            {
                return ApiErrors.Validation("group accounts cannot have accountType.");
            }

            // The parent is resolved against the requested root, so a root change also requires a
            // parent from the new root or no parent.
            var parent = await ResolveParentAsync(conn, companyId, requestedRoot, req.ParentCode, ct);
            if (parent.Error is not null) return parent.Error;
            parentId = parent.ParentId;
            // Blocks cycles: for A→B→C, making C the parent of A is refused because
            // IsDescendantAsync(A, C) walks down from A's children and finds C.
            if (parentId == id
                || (parentId is not null && await IsDescendantAsync(conn, companyId, id, parentId.Value, ct)))
            {
                return ApiErrors.Validation("parent account cannot be this account or one of its child accounts.");
            }
        }

        // The WHERE repeats company and soft-delete conditions, so the update applies only to the
        // row loaded above.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE account
            SET name = @Name,
                name_ar = @NameAr,
                parent_id = @ParentId,
                root = @Root,
                is_group = @IsGroup,
                account_type = @AccountType,
                currency = @Currency,
                is_active = @IsActive,
                updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new
            {
                Id = id,
                CompanyId = companyId,
                Name = requestedName,
                NameAr = requestedNameAr,
                ParentId = parentId,
                Root = requestedRoot,
                IsGroup = requestedIsGroup,
                AccountType = requestedAccountType,
                Currency = requestedCurrency,
                req.IsActive,
                UserId = userId,
            },
            cancellationToken: ct));
        var account = await LoadByIdAsync(conn, companyId, id, ct);
        return Results.Ok(account);
    }

    /// <summary>
    /// Same query as SelectAccounts narrowed to one id. QuerySingleAsync throws when no row
    /// matches, so callers use it only right after writing that row.
    /// </summary>
    private static Task<AccountDto> LoadByIdAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        return conn.QuerySingleAsync<AccountDto>(new CommandDefinition("""
            SELECT a.id AS Id,
                   a.code AS Code,
                   a.name AS Name,
                   a.name_ar AS NameAr,
                   p.code AS ParentCode,
                   p.name AS ParentName,
                   a.root AS Root,
                   a.is_group AS IsGroup,
                   a.account_type AS AccountType,
                   a.is_system AS IsSystem,
                   a.currency AS Currency,
                   a.is_active AS IsActive,
                   COALESCE(SUM(g.debit - g.credit), 0) AS Balance
            FROM account a
            LEFT JOIN account p ON p.id = a.parent_id AND p.company_id = a.company_id AND NOT p.is_deleted
            LEFT JOIN gl_entry g ON g.account_id = a.id AND NOT g.is_deleted
            WHERE a.company_id = @CompanyId AND NOT a.is_deleted
              AND a.id = @Id
            GROUP BY a.id, a.code, a.name, a.name_ar, p.code, p.name,
                     a.root, a.is_group, a.account_type, a.is_system, a.currency, a.is_active
            """,
            new { CompanyId = companyId, Id = id },
            cancellationToken: ct));
    }

    /// <summary>
    /// Reads stored columns, including parent_id and is_system, without a balance; returns null for
    /// a missing, soft-deleted or other-company account, which UpdateAsync turns into 404.
    /// </summary>
    private static Task<AccountState?> LoadStateAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        return conn.QuerySingleOrDefaultAsync<AccountState>(new CommandDefinition("""
            SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, parent_id AS ParentId,
                   root AS Root, is_group AS IsGroup, account_type AS AccountType,
                   currency AS Currency, is_system AS IsSystem
            FROM account
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId },
            cancellationToken: ct));
    }

    /// <summary>
    /// A blank parentCode returns (null, null), meaning no parent. Otherwise it looks up the
    /// normalized code and checks in order: found, active, group, same root. The first failure
    /// becomes the error, and the success case returns the parent id.
    /// </summary>
    private static async Task<(Guid? ParentId, IResult? Error)> ResolveParentAsync(
        NpgsqlConnection conn, Guid companyId, string root, string? parentCode, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(parentCode)) return (null, null);
        var parent = await conn.QuerySingleOrDefaultAsync<ParentAccount>(new CommandDefinition("""
            SELECT id AS Id, code AS Code, root AS Root, is_group AS IsGroup, is_active AS IsActive
            FROM account
            WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = NormalizeCode(parentCode) },
            cancellationToken: ct));
        // Not-found echoes the caller's trimmed text, while later messages use the stored code.
        if (parent is null) return (null, ApiErrors.Validation($"parentCode '{parentCode.Trim()}' was not found in this company."));
        if (!parent.IsActive) return (null, ApiErrors.Validation($"parentCode '{parent.Code}' is inactive."));
        if (!parent.IsGroup) return (null, ApiErrors.Validation($"parentCode '{parent.Code}' must be a group account."));
        if (parent.Root != root) return (null, ApiErrors.Validation($"parentCode '{parent.Code}' belongs to root {parent.Root}, not {root}."));
        return (parent.Id, null);
    }

    /// <summary>
    /// Counts only non-deleted entries whose document header belongs to the company, so the company
    /// match comes from doc_header rather than the entry row.
    /// </summary>
    private static async Task<bool> HasGlEntriesAsync(
        NpgsqlConnection conn, Guid companyId, Guid accountId, CancellationToken ct)
    {
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (
              SELECT 1
              FROM gl_entry g
              JOIN doc_header d ON d.id = g.doc_id
              WHERE g.account_id = @AccountId AND d.company_id = @CompanyId AND NOT g.is_deleted
            )
            """,
            new { CompanyId = companyId, AccountId = accountId },
            cancellationToken: ct));
    }

    /// <summary>
    /// Checks only direct, non-deleted children; deeper levels are not needed here.
    /// </summary>
    private static Task<bool> HasChildrenAsync(
        NpgsqlConnection conn, Guid companyId, Guid accountId, CancellationToken ct)
        => conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM account WHERE parent_id = @AccountId AND company_id = @CompanyId AND NOT is_deleted)",
            new { CompanyId = companyId, AccountId = accountId },
            cancellationToken: ct));

    /// <summary>
    /// A recursive CTE collects every descendant of accountId, starting from its direct children,
    /// and reports whether possibleChildId is among them. accountId itself is not included, so
    /// UpdateAsync tests self-parenting separately.
    /// </summary>
    private static async Task<bool> IsDescendantAsync(
        NpgsqlConnection conn, Guid companyId, Guid accountId, Guid possibleChildId, CancellationToken ct)
    {
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            WITH RECURSIVE descendants AS (
              SELECT id
              FROM account
              WHERE parent_id = @AccountId AND company_id = @CompanyId AND NOT is_deleted
              UNION ALL
              SELECT a.id
              FROM account a
              JOIN descendants d ON d.id = a.parent_id
              WHERE a.company_id = @CompanyId AND NOT a.is_deleted
            )
            SELECT EXISTS (SELECT 1 FROM descendants WHERE id = @PossibleChildId)
            """,
            new { CompanyId = companyId, AccountId = accountId, PossibleChildId = possibleChildId },
            cancellationToken: ct));
    }

    /// <summary>
    /// Callers pass only non-blank text, because Trim is called without a null check.
    /// </summary>
    private static string NormalizeCode(string value) => value.Trim().ToUpperInvariant();

    /// <summary>
    /// Returns an upper-case member of Roots, or null for blank input and unknown values alike.
    /// </summary>
    private static string? NormalizeRoot(string? value)
    {
        var root = NullIfBlank(value)?.ToUpperInvariant();
        return root is not null && Roots.Contains(root, StringComparer.Ordinal) ? root : null;
    }

    /// <summary>
    /// Examples: " eur " gives ("EUR", false), "EURO" gives (null, true), and blank gives (null,
    /// false), which callers store as NULL.
    /// </summary>
    private static (string? Value, bool Invalid) NormalizeCurrency(string? value)
    {
        var currency = NullIfBlank(value)?.ToUpperInvariant();
        if (currency is not null && currency.Length != 3) return (null, true);
        return (currency, false);
    }

    /// <summary>
    /// Trims non-blank text and maps null, empty or whitespace-only text to null, so optional
    /// fields never store blanks.
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Snapshot of the stored row that UpdateAsync compares the request against and falls back to.
    /// </summary>
    private sealed class AccountState
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string? NameAr { get; init; }
        public Guid? ParentId { get; init; }
        public string Root { get; init; } = "";
        public bool IsGroup { get; init; }
        public string? AccountType { get; init; }
        public string? Currency { get; init; }
        public bool IsSystem { get; init; }
    }

    /// <summary>
    /// The columns ResolveParentAsync needs to accept or reject a parent; Code is the stored form
    /// used in its error messages.
    /// </summary>
    private sealed class ParentAccount
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public string Root { get; init; } = "";
        public bool IsGroup { get; init; }
        public bool IsActive { get; init; }
    }
}
