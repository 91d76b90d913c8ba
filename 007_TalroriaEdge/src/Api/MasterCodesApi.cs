/*
 * Serves the HTTP endpoints under /master-codes. They read and change each company's
 * code-numbering rule for every master type that has a code, preview and suggest the next code,
 * check a proposed code for shape and for duplicates, and report one record's code with its rename
 * history. Every handler except ListRulesAsync first resolves the type through
 * MasterCodeRegistry.Find and answers NotFound before any database work. Each handler then takes
 * company, user and branch from the RequestScope and opens its own connection. A rule change runs
 * in one transaction: it loads the rule, applies the validated fields, checks the shape of an
 * example code and the next-number collision, updates the row, audits any change, and commits.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The user-changeable codes on the master types and the pattern each is generated from.
/// The rules live in one table (master_code_rule) and this is the screen that changes them.
///
/// The catalogue itself is MasterCodeRegistry. This file is the runtime: the rules, the hint, the check,
/// the history and the audit.
/// </summary>
internal static partial class MasterCodesApi
{
    /// <summary>
    /// The audit event a code change writes; the history of a record is read back from it.
    /// </summary>
    public const string RenamedEvent = "master.code.renamed";

    /// <summary>
    /// Registers every route on the given group; the {id:guid} constraint means a record route
    /// whose id is not a GUID does not match at all.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/master-codes/rules", ListRulesAsync);
        api.MapPut("/master-codes/rules/{type}", UpdateRuleAsync);
        api.MapPost("/master-codes/rules/{type}/next-free", NextFreeAsync);
        // The hint, check and record routes are reads; only the PUT and the rename POST change
        // data, and next-free only computes a suggestion.
        api.MapGet("/master-codes/hint/{type}", HintAsync);
        api.MapGet("/master-codes/check/{type}", CheckAsync);
        api.MapGet("/master-codes/records/{type}/{id:guid}", StatusAsync);
        api.MapPost("/master-codes/records/{type}/{id:guid}/rename", RenameAsync);
    }

    // ---------- the rules ----------

    internal static async Task<IResult> ListRulesAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Company, user and branch come from the request scope; a null user later counts as
        // allowed in the CanChange flag of each DTO.
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        var branchCode = await BranchCodeAsync(db, scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // This is the one handler here that calls EnsureRulesAsync before loading, and it passes
        // no transaction.
        await MasterCodes.EnsureRulesAsync(conn, null, companyId, ct);
        var rules = new List<MasterCodeRuleDto>();
        // One DTO per registry entry, in registry order, each loading its rule read-only (false,
        // no transaction) and then running three queries of its own in ToDtoAsync.
        foreach (var d in MasterCodeRegistry.All)
            rules.Add(await ToDtoAsync(conn, companyId, branchCode, d, await MasterCodes.LoadRuleAsync(conn, null, companyId, d.Key, false, ct), user, ct));
        return Results.Ok(new MasterCodeRulesDto(rules));
    }

    /// <summary>
    /// Builds the screen row for one type: the preview of the next code, the highest existing code
    /// in the rule's pattern, and the count of live records, plus the rule's own fields.
    /// </summary>
    private static async Task<MasterCodeRuleDto> ToDtoAsync(NpgsqlConnection conn, Guid companyId, string? branchCode,
        MasterTypeDef d, MasterCodeRule rule, TalroriaUser? user, CancellationToken ct)
    {
        var example = await MasterCodes.PreviewNextAsync(conn, companyId, branchCode, d, rule, ct);
        var (_, highestCode) = await MasterCodes.HighestExistingAsync(conn, null, companyId, d, rule, ct);
        // Counts only rows not soft-deleted, filtered by company only when the type is
        // company-scoped and narrowed by KindSql when several types share one table.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"""
             SELECT count(*) FROM {d.Table}
             WHERE {(d.CompanyScoped ? "company_id = @CompanyId" : "true")} AND NOT is_deleted{(d.KindSql == null ? "" : " AND " + d.KindSql)}
             """, new { CompanyId = companyId }, cancellationToken: ct));
        // CanChange is true for a null user or a user holding the type's permission key; the key
        // itself is also returned so the screen can name it.
        return new MasterCodeRuleDto(
            d.Key, d.Label, d.Group, rule.Mode, rule.Prefix, rule.Separator, rule.Pad, rule.Suffix,
            rule.IncludeBranch, rule.PeriodKind, rule.NextNo, example, rule.LastUsed, highestCode, count,
            rule.AllowImportCodes, user == null || user.Has(MasterCodeRegistry.PermKey(d)), MasterCodeRegistry.PermKey(d));
    }

    /// <summary>
    /// Any field left null in the request keeps the stored value, so a PUT can change just one
    /// setting.
    /// </summary>
    internal static async Task<IResult> UpdateRuleAsync(string type, UpdateMasterCodeRuleRequest req,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (MasterCodeRegistry.Find(type) is not { } d)
            return ApiErrors.NotFound($"'{type}' is not a master type that has a code.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // A null user passes; only a known user without the type's permission key is refused.
        if (user != null && !user.Has(MasterCodeRegistry.PermKey(d)))
            return ApiErrors.Forbidden($"Permission '{MasterCodeRegistry.PermKey(d)}' is required to change a {d.Label.ToLowerInvariant()} code.");
        var branchCode = await BranchCodeAsync(db, scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Every early return below disposes the transaction without committing, so a rejected
        // request leaves the rule row untouched.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Loaded inside the transaction with true, where the read-only handlers pass false and no
        // transaction.
        var rule = await MasterCodes.LoadRuleAsync(conn, tx, companyId, d.Key, true, ct);
        // Snapshot of the fields before any change, compared with the same tuple after the update
        // to decide whether an audit row is written.
        var before = (rule.Mode, rule.Prefix, rule.Separator, rule.Pad, rule.Suffix, rule.IncludeBranch, rule.PeriodKind, rule.NextNo, rule.AllowImportCodes);
        // Taken before the request is applied, so it is true only when a NextNo is sent and
        // differs from the stored one; resending the current number skips the collision check.
        var nextNoChanged = req.NextNo is { } nn && nn != rule.NextNo;

        if (req.Mode is not null)
        {
            // Trimmed and upper-cased first, so " auto " is accepted and stored as AUTO.
            var mode = req.Mode.Trim().ToUpperInvariant();
            if (mode is not ("AUTO" or "MANUAL"))
                return ApiErrors.Validation("mode must be AUTO (Automatic) or MANUAL.");
            rule.Mode = mode;
        }
        if (req.Prefix is not null)
        {
            // Upper-cased before the check, so "inv" becomes "INV" and passes; an empty prefix is
            // allowed because TokenOk only bounds the length.
            var v = req.Prefix.Trim().ToUpperInvariant();
            if (!TokenOk(v, 12)) return ApiErrors.Validation("Prefix: up to 12 letters, digits or - _ . /");
            rule.Prefix = v;
        }
        if (req.Separator is not null)
        {
            var v = req.Separator.Trim();
            // The separator is not upper-cased: "" or one of - _ . / passes, while "--" or "#" is
            // rejected.
            if (v.Length > 1 || (v.Length == 1 && !"-_./".Contains(v[0])))
                return ApiErrors.Validation("Separator: nothing, or one of - _ . /");
            rule.Separator = v;
        }
        if (req.Pad is { } pad)
        {
            // Pad is the number length, accepted from 0 through 12.
            if (pad is < 0 or > 12) return ApiErrors.Validation("Number length must be between 0 and 12.");
            rule.Pad = pad;
        }
        if (req.Suffix is not null)
        {
            var v = req.Suffix.Trim().ToUpperInvariant();
            if (!TokenOk(v, 12)) return ApiErrors.Validation("Suffix: up to 12 letters, digits or - _ . /");
            rule.Suffix = v;
        }
        // The two boolean flags are taken as sent, with no further check.
        if (req.IncludeBranch is { } b) rule.IncludeBranch = b;
        // Only NONE and YEAR are accepted, after trimming and upper-casing.
        if (req.PeriodKind is not null)
        {
            var v = req.PeriodKind.Trim().ToUpperInvariant();
            if (v is not ("NONE" or "YEAR"))
                return ApiErrors.Validation("periodKind must be NONE or YEAR.");
            rule.PeriodKind = v;
        }
        if (req.AllowImportCodes is { } imp) rule.AllowImportCodes = imp;
        // Reject, never clamp: a clamp would silently move the next number somewhere the operator did not ask for.
        if (req.NextNo is { } n)
        {
            // Accepts 1 up to twelve nines, the largest value with twelve digits.
            if (n is < 1 or > 999999999999L)
                return ApiErrors.Validation("Next number must be at least 1.");
            rule.NextNo = n;
            // In YEAR mode a new next number also sets the period key to the current year as four
            // zero-padded digits, so the number counts from the current year's period.
            if (string.Equals(rule.PeriodKind, "YEAR", StringComparison.OrdinalIgnoreCase))
                rule.PeriodKey = DateTime.Today.Year.ToString("0000", System.Globalization.CultureInfo.InvariantCulture);
        }

        // The format itself is validated here, while the user is still on the screen, and not at the
        // sale that would first need the code.
        var example = MasterCodes.Format(rule, branchCode
                                         ?? (rule.IncludeBranch ? "BR" : null),
                                         DateTime.Today.Year, rule.NextNo);
        // When no branch is in scope but the rule includes one, the literal "BR" is passed so the
        // branch part still shows in the example; the example is then formatted with today's year
        // and the rule's next number and checked for shape, and a bad shape is reported together
        // with the example it produced.
        var shape = MasterCodes.ShapeError(example, d.Label);
        if (shape is not null)
            return ApiErrors.Validation($"The format would produce '{example}'. {shape}");

        // Only a changed next number is checked here; changing prefix or pad alone does not test
        // for collisions.
        if (nextNoChanged)
        {
            // A clean validation error instead of a collision error at the next sale.
            var (highest, code) = await MasterCodes.HighestExistingAsync(conn, tx, companyId, d, rule, ct);
            // Example: the highest existing number in this pattern is 41, so a requested 40 or 41
            // is refused with 422 NEXT_COLLIDES naming 42 as the first free number, while 42 is
            // accepted.
            if (highest is { } h && rule.NextNo <= h)
                return Results.Json(new ApiError("NEXT_COLLIDES",
                    $"Next number {rule.NextNo} would collide: {code} already exists and is the highest in this pattern. The first free number is {h + 1}."),
                    statusCode: StatusCodes.Status422UnprocessableEntity);
        }

        // Writes every rule field back, including the period key, and records the acting user in
        // updated_by.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE master_code_rule
            SET mode = @Mode, prefix = @Prefix, separator = @Separator, pad = @Pad, suffix = @Suffix, include_branch = @IncludeBranch,
                period_kind = @PeriodKind, period_key = @PeriodKey, next_no = @NextNo, allow_import_codes = @AllowImportCodes, updated_by = @UserId
            WHERE id = @Id
            """, new { rule.Mode, rule.Prefix, rule.Separator, rule.Pad, rule.Suffix, rule.IncludeBranch, rule.PeriodKind, rule.PeriodKey, rule.NextNo, rule.AllowImportCodes, UserId = userId, rule.Id }, transaction: tx, cancellationToken: ct));

        var after = (rule.Mode, rule.Prefix, rule.Separator, rule.Pad, rule.Suffix, rule.IncludeBranch, rule.PeriodKind, rule.NextNo, rule.AllowImportCodes);
        // The audit entity is the lower-cased type key; its payload records mode, prefix,
        // separator, pad, suffix and nextNo on each side of the change.
        if (!before.Equals(after))
            await WriteAuditAsync(conn, tx, companyId, userId, "master.code.rule.changed", d.Key.ToLowerInvariant(), rule.Id, new
            {
                typeKey = d.Key,
                before = new { mode = before.Mode, prefix = before.Prefix, separator = before.Separator, pad = before.Pad, suffix = before.Suffix, nextNo = before.NextNo },
                after = new { mode = rule.Mode, prefix = rule.Prefix, separator = rule.Separator, pad = rule.Pad, suffix = rule.Suffix, nextNo = rule.NextNo }
            }, ct);
        await tx.CommitAsync(ct);

        // Built after the commit on the same connection, so the response carries the new example,
        // highest code and count.
        return Results.Ok(await ToDtoAsync(conn, companyId, branchCode, d, rule, user, ct));
    }

    // ---------- the next free one ----------

    /// <summary>
    /// One click, one free number: the one after the highest code that already exists in this pattern.
    /// </summary>
    internal static async Task<IResult> NextFreeAsync(string type, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        if (MasterCodeRegistry.Find(type) is not { } d)
            return ApiErrors.NotFound($"'{type}' is not a master type that has a code.");
        var companyId = await scope.CompanyIdAsync(ct);
        var branchCode = await BranchCodeAsync(db, scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Read-only: this only suggests a number and neither stores it nor changes the rule.
        var rule = await MasterCodes.LoadRuleAsync(conn, null, companyId, d.Key, false, ct);
        var (max, highestCode) = await MasterCodes.HighestExistingAsync(conn, null, companyId, d, rule, ct);
        // The suggestion is one past the highest existing number, or 1 when nothing exists yet;
        // with a highest of 41 it is 42.
        var n = Math.Max(1L, (max ?? 0) + 1);
        n = Math.Max(n, 1);
        // Formatted with the real branch code, which may be null, and today's year.
        var code = MasterCodes.Format(rule, branchCode, DateTime.Today.Year, n);
        return Results.Ok(new MasterCodeNextFreeDto(n, code, highestCode));
    }

    // ---------- the hint at the add form ----------

    /// <summary>
    /// What the next code on Add would be, for a screen that shows it before there is a record to put it on.
    /// Manual has no such thing and says so with null, so the screen shows the field empty.
    /// </summary>
    internal static async Task<IResult> HintAsync(string type, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (MasterCodeRegistry.Find(type) is not { } d)
            return ApiErrors.NotFound($"'{type}' is not a master type that has a code.");
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        var branchCode = await BranchCodeAsync(db, scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var rule = await MasterCodes.LoadRuleAsync(conn, null, companyId, d.Key, false, ct);
        // A MANUAL rule has no next code, so the hint returns null for it and skips the preview.
        var next = rule.IsAuto ? await MasterCodes.PreviewNextAsync(conn, companyId, branchCode, d, rule, ct) : null;
        return Results.Ok(new MasterCodeHintDto(d.Key, d.Label, rule.Mode, next,
            user == null || user.Has(MasterCodeRegistry.PermKey(d)), rule.AllowImportCodes));
    }

    // ---------- the check behind the edit field and the import ----------

    internal static async Task<IResult> CheckAsync(string type, string code, Guid? excludeId,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (MasterCodeRegistry.Find(type) is not { } d)
            return ApiErrors.NotFound($"'{type}' is not a master type that has a code.");
        // The code is normalised for the type first; both the shape check and the owner lookup use
        // the normalised form, and that form is echoed back.
        var normalized = MasterCodes.Normalize(code, d);
        var shape = MasterCodes.ShapeError(normalized, d.Label);
        // A shape error is still a 200 response, with available false and the shape message as the
        // text, so an edit field or an import row can show it inline.
        if (shape is not null)
            return Results.Ok(new MasterCodeCheckDto(d.Key, normalized, false, shape, null, null, false, shape));
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // excludeId leaves out the record being edited, so checking a record's own current code
        // does not report it as taken.
        var who = await MasterCodes.FindOwnerAsync(conn, null, companyId, d, normalized,
            excludeId, excludeId, ct);
        if (who == null)
            return Results.Ok(new MasterCodeCheckDto(d.Key, normalized, true, null, null, null, false, "Available"));
        // Taken: the result carries the owner's name, the type label, whether the owner is
        // soft-deleted, and a message built by TakenMessage.
        return Results.Ok(new MasterCodeCheckDto(d.Key, normalized, false, null,
            who.Value.Name, d.Label, who.Value.Deleted, MasterCodes.TakenMessage(d, normalized, who.Value)));
    }

    // ---------- one code, for the dialog that opens when you change it ----------

    private sealed class RecordRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string? Name { get; set; }
        public string? Kind { get; set; }
        public bool IsSystem { get; set; }
        public bool IsGroup { get; set; }
    }

    /// <summary>
    /// Loads one live record of the type for this company; a soft-deleted record, one of another
    /// company or one outside KindSql reads as null, and forUpdate adds FOR UPDATE for use inside a
    /// transaction.
    /// </summary>
    private static async Task<RecordRow?> LoadRecordAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        MasterTypeDef d, Guid id, bool forUpdate, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<RecordRow>(new CommandDefinition(
            // kind, is_system and is_group are not on every table, so the columns the screen wants are
            // selected as nothing where the table has no such notion.
            $"""
             SELECT id AS Id, code AS Code, {d.NameSql} AS Name, {(d.Table is "party" or "expense_type" ? "kind" : "NULL::text")} AS Kind,
                    {(d.Table == "account" ? "is_system" : "false")} AS IsSystem, {(d.Table == "account" ? "is_group" : "false")} AS IsGroup
             FROM {d.Table}
             WHERE id = @Id AND {(d.CompanyScoped ? "company_id = @CompanyId" : "true")} AND NOT is_deleted{(d.KindSql == null ? "" : " AND " + d.KindSql)}
             {(forUpdate ? "FOR UPDATE" : "")}
             """, new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Why this code cannot be changed, or null.
    /// </summary>
    internal static string? LockReason(MasterTypeDef d, string code, bool isSystemAccount, bool isGroup)
    {
        // Ledger accounts can be locked in two ways: by an exact entry in LockedLedgerCodes, or as
        // a single-digit system group at the root of the chart.
        if (d.Key == "LEDGER_ACCOUNT")
        {
            // Matched literally, not by prefix.
            if (MasterCodeRegistry.LockedLedgerCodes.TryGetValue(code, out var what))
                return $"Ledger {code} is used by {what}, which look(s) it up by this code, so the code is locked. The name can still be changed.";
            // Example: a system group account with code "4" is locked, while "40" or a non-group
            // account "4" falls through to the next check.
            if (isSystemAccount && isGroup && code.Length == 1 && char.IsDigit(code[0]))
                return $"Group {code} is a root of the chart of accounts, so its code is locked.";
        }
        // Compared without case, so an item coded "charge" is locked as well.
        if (d.Key == "ITEM" && string.Equals(code, "CHARGE", StringComparison.OrdinalIgnoreCase))
            return "Item CHARGE is created by the system for document charges and looked up by this code, so the code is locked.";
        return null;
    }

    /// <summary>
    /// Returns one record's code, the rule's mode, whether it may be changed and why not, and its
    /// rename history.
    /// </summary>
    internal static async Task<IResult> StatusAsync(string type, Guid id, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        if (MasterCodeRegistry.Find(type) is not { } d)
            return ApiErrors.NotFound($"'{type}' is not a master type that has a code.");
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var row = await LoadRecordAsync(conn, null, companyId, d, id, false, ct);
        // NotFound also covers a record that is soft-deleted or belongs to another company,
        // because LoadRecordAsync filters those out.
        if (row == null) return ApiErrors.NotFound($"The {d.Label.ToLowerInvariant()} was not found.");
        var rule = await MasterCodes.LoadRuleAsync(conn, null, companyId, d.Key, false, ct);
        var lockReason = LockReason(d, row.Code, row.IsSystem, row.IsGroup);
        // A lock overrides permission: even a user holding the key cannot change a locked code.
        var canChange = lockReason == null && (user == null || user.Has(MasterCodeRegistry.PermKey(d)));
        return Results.Ok(new MasterCodeStatusDto(d.Key, d.Label, row.Id, row.Code, row.Name ?? "",
            rule.Mode, canChange, lockReason, await HistoryAsync(conn, companyId, id, ct)));
    }

    /// <summary>
    /// Read from audit_log rather than a table of its own: a code change writes its audit row already, and
    /// the screen only needs the last ones.
    /// </summary>
    internal static async Task<List<MasterCodeHistoryDto>> HistoryAsync(NpgsqlConnection conn, Guid companyId, Guid id,
        CancellationToken ct)
    {
        // Takes at most the 100 newest rename rows for this company and record, with ties on time
        // ordered by id; the LEFT JOIN keeps rows whose user no longer matches, with a null user
        // name.
        var rows = await conn.QueryAsync<HistoryRow>(new CommandDefinition(
            """
            SELECT a.at AS At, u.username::text AS UserName, a.data::text AS Data
            FROM audit_log a
            LEFT JOIN app_user u ON u.id = a.user_id
            WHERE a.company_id = @CompanyId AND a.event = @Event AND a.entity_id = @Id AND NOT a.is_deleted
            ORDER BY a.at DESC, a.id DESC
            LIMIT 100
            """, new { CompanyId = companyId, Event = RenamedEvent, Id = id }, cancellationToken: ct));
        var result = new List<MasterCodeHistoryDto>();
        foreach (var r in rows)
        {
            // Fields missing from the audit data stay empty strings rather than null.
            var old = ""; var nw = ""; var reason = "";
            try
            {
                // A null data column is parsed as an empty object, so that row shows with empty
                // codes.
                using var doc = JsonDocument.Parse(r.Data ?? "{}");
                if (doc.RootElement.TryGetProperty("oldCode", out var o)) old = o.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("newCode", out var n)) nw = n.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("reason", out var rs)) reason = rs.GetString() ?? "";
            }
            catch (JsonException) { /* an audit row we cannot read is shown without its detail, not hidden */ }
            // The stored time is marked as UTC for serialisation, and a blank reason becomes null.
            result.Add(new MasterCodeHistoryDto(DateTime.SpecifyKind(r.At, DateTimeKind.Utc), r.UserName, old, nw,
                string.IsNullOrWhiteSpace(reason) ? null : reason));
        }
        return result;
    }

    /// <summary>
    /// Dapper target for one history query row; Data holds the audit JSON as text.
    /// </summary>
    private sealed class HistoryRow
    {
        public DateTime At { get; set; }
        public string? UserName { get; set; }
        public string? Data { get; set; }
    }

    // ---------- small helpers ----------

    private static void Add(List<MasterCodeCascadeDto> list, string what, long count)
    {
        // Merges by label: with ("documents", 3) already in the list, adding ("documents", 2)
        // replaces it with ("documents", 5), while a new label is appended.
        var i = list.FindIndex(x => x.What == what);
        if (i >= 0) list[i] = new MasterCodeCascadeDto(what, list[i].Count + count);
        else list.Add(new MasterCodeCascadeDto(what, count));
    }

    /// <summary>
    /// Allows only upper-case ASCII letters, digits and - _ . /, so it must be given text that is
    /// already upper-cased; the empty string passes.
    /// </summary>
    private static bool TokenOk(string s, int max)
        => s.Length <= max && s.All(c => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-' or '_' or '.' or '/');

    /// <summary>
    /// Only when the permission table exists at all: on an older database there is no table and thus no
    /// checking.
    /// </summary>
    private static async Task<IResult?> DenyAsync(IUserContextAccessor users, SecuritySchema schema, MasterTypeDef d, CancellationToken ct)
    {
        // With no permission catalogue every user is allowed, which returns null.
        if (!await schema.HasPermCatalogAsync(ct)) return null;
        var user = await users.GetAsync(ct);
        var key = MasterCodeRegistry.PermKey(d);
        // Here a null user is refused, while the handlers above let a null user through.
        if (user != null && user.Has(key)) return null;
        return ApiErrors.Forbidden($"Permission '{key}' is required to change a {d.Label.ToLowerInvariant()} code.");
    }

    /// <summary>
    /// Returns the code of the scope's branch, or null when the scope has no branch or the branch
    /// row is not found.
    /// </summary>
    private static async Task<string?> BranchCodeAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (await scope.BranchIdAsync(ct) is not { } b) return null;
        // Opens a separate connection of its own, so callers fetch the branch code before opening
        // theirs.
        await using var conn = await db.OpenConnectionAsync(ct);
        return await conn.ExecuteScalarAsync<string>(new CommandDefinition("SELECT code FROM branch WHERE id = @Id", new { Id = b }, cancellationToken: ct));
    }

    /// <summary>
    /// The user id is looked up in app_user by a subquery, so an id without a matching user row
    /// stores NULL in user_id while updated_by keeps the id; the data object is serialised with the
    /// web JSON defaults.
    /// </summary>
    private static Task WriteAuditAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        string @event, string entity, Guid entityId, object data, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by)
            VALUES (@CompanyId, (SELECT id FROM app_user WHERE id = @UserId), @Event, @Entity, @EntityId, @Data::jsonb, @UserId)
            """, new { CompanyId = companyId, UserId = userId, Event = @event, Entity = entity, EntityId = entityId,
                       Data = JsonSerializer.Serialize(data, new JsonSerializerOptions(JsonSerializerDefaults.Web)) }, transaction: tx, cancellationToken: ct));

    private static readonly JsonCodeTarget[] JsonTargets =
    {
        new JsonCodeTarget("doc", "extra", "company_id = @CompanyId", "documents"),
        new JsonCodeTarget("doc_line", "extra", "doc_id IN (SELECT id FROM doc WHERE company_id = @CompanyId)", "document lines"),
        new JsonCodeTarget("app_setting", "value", "company_id = @CompanyId AND NOT is_deleted", "settings"),
        new JsonCodeTarget("company", "settings", "id = @CompanyId", "company settings"),
        new JsonCodeTarget("pos_event", "extra", "company_id = @CompanyId", "POS events"),
        new JsonCodeTarget("party", "extra", "company_id = @CompanyId", "party records"),
        new JsonCodeTarget("item", "extra", "company_id = @CompanyId", "item records"),
        new JsonCodeTarget("fixed_asset", "extra", "company_id = @CompanyId", "fixed assets"),
        new JsonCodeTarget("amortization_schedule", "extra", "company_id = @CompanyId", "amortisation schedules"),
        new JsonCodeTarget("amortization_line", "extra", "company_id = @CompanyId", "amortisation lines"),
        new JsonCodeTarget("cheque_print_log", "extra", "company_id = @CompanyId", "cheque prints"),
    };
}
