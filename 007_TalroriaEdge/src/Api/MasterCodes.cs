/*
 * Decides, validates and allocates codes for company master records, with each type's numbering
 * kept in a master_code_rule row. A save calls ResolveForCreateAsync inside its own transaction,
 * or ResolveStandaloneAsync, which opens one. That call loads and row-locks the rule, creating
 * default rules on first use. It then either mints a number through AllocateAsync or checks a
 * typed code with ShapeError, LockCodeAsync and FindOwnerAsync. Codes compare case-insensitively
 * everywhere through upper(code). DuplicateFromViolationAsync turns a database unique_violation
 * into the same conflict message that the pre-checks produce.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>General master-code generator and uniqueness engine (lower/upper case never differ).</summary>
public static partial class MasterCodes
{
    /// <summary>
    /// Upper limit enforced by ShapeError on the normalized code; generated codes from Format are
    /// not checked against it.
    /// </summary>
    internal const int MaxCodeLength = 40;
    /// <summary>
    /// Legacy numbering_series doc_type used when a blank customer code falls back to an existing
    /// series.
    /// </summary>
    public const string CustomerDocType = "PARTY_CUS";
    public const string SupplierDocType = "PARTY_SUP";

    // ---------------------------------------------------------------- pure helpers

    /// <summary>Item, customer and supplier codes are typed raw, fast data-entry codes - whitespace
    /// only becomes a dash and the case stays exactly as typed. Every other code normalizes
    /// to trimmed upper case with internal whitespace runs folded into ASCII dashes.</summary>
    internal static bool KeepsTypedCase(MasterTypeDef? d) => d is not null &&
        (d.Key is "ITEM" or "CUSTOMER" or "SUPPLIER");

    /// <summary>Canonicalizes a code: trimmed, whitespace runs folded into ASCII dashes
    /// (plus upper case for codes that don't keep their typed case).</summary>
    internal static string Normalize(string? raw, MasterTypeDef? d = null)
    {
        // Whitespace runs are collapsed before any case change, so "  ab  12 " becomes "ab-12" for
        // ITEM and "AB-12" for every other type.
        var t = Regex.Replace((raw ?? "").Trim(), @"\s+", "-");
        return KeepsTypedCase(d) ? t : t.ToUpperInvariant();
    }

    /// <summary>
    /// The first character must be a letter or digit and the rest come from the listed punctuation,
    /// so "A-1/B" passes while "-A1" and "A 1" fail.
    /// </summary>
    static readonly Regex CodeShape = new(
        @"^[\p{L}\p{N}][\p{L}\p{N}._/#&+():@\-]*$", RegexOptions.Compiled);

    /// <summary>Why a normalized code is not a valid code, or null when it is fine.</summary>
    internal static string? ShapeError(string normalized, string label)
    {
        // Emptiness and length are checked before the regex so each case gets its own message; a
        // null return means the code is acceptable.
        if (normalized.Length == 0) return "The " + label.ToLowerInvariant() + " code cannot be empty.";
        if (normalized.Length > MaxCodeLength) return $"A code can be at most {MaxCodeLength} characters.";
        // Printable only: no spaces/newlines/control characters, must start with a LETTER or
        // digit, and `-` `_` `.` `/` `#` `&` `+` `(` `)` `:` `@` may appear inside.
        if (!CodeShape.IsMatch(normalized))
            return "A code may use letters, digits and - _ . / # & + ( ) : @ only (no spaces), and must start with a letter or digit.";
        return null;
    }

    // ---------------------------------------------------------------- lazy rule bootstrap

    /// <summary>Inserts default rules for any type missing one. A type whose default is AUTO
    /// becomes MANUAL when its parent table already has rows (never surprise a working company)
    /// and stays AUTO when empty; FIXED_ASSET keeps its default without that check.
    /// ON CONFLICT keeps concurrent boots safe and revives a soft-deleted rule.</summary>
    internal static async Task EnsureRulesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        // Only the live rule types already present are read here, so the loop below creates just
        // the missing ones.
        var existing = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT master_type FROM master_code_rule WHERE company_id = @CompanyId AND NOT is_deleted",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        var have = new HashSet<string>(existing, StringComparer.Ordinal);

        var rows = new List<string>();
        foreach (var d in MasterCodeRegistry.All)
        {
            if (have.Contains(d.Key)) continue;

            var auto = d.DefaultAuto;
            // An AUTO default is kept only when the company has no live rows of that type
            // (filtered by KindSql when the type shares a table). FIXED_ASSET skips the probe and
            // keeps its default as is.
            if (auto && d.Key != "FIXED_ASSET")
            {
                var kindFilter = d.KindSql is null ? "" : " AND " + d.KindSql;
                var hasRows = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    $"SELECT EXISTS (SELECT 1 FROM {d.Table} WHERE {ScopeSql(d)} AND NOT is_deleted{kindFilter})",
                    new { CompanyId = companyId }, tx, cancellationToken: ct));
                auto = !hasRows;
            }
            // Values come from the registry definitions, not from user input, and are written into
            // the VALUES list as literals.
            rows.Add($"('{d.Key}', '{(auto ? "AUTO" : "MANUAL")}', '{d.DefaultPrefix}', '{d.DefaultSeparator}', {d.DefaultPad})");
        }
        // When every type already has a rule, no INSERT is issued.
        if (rows.Count == 0) return;

        var values = string.Join(",\n", rows);
        // WHERE NOT EXISTS skips live rows already present in this transaction's view, and ON
        // CONFLICT absorbs a live row a concurrent transaction inserted meanwhile, or revives a
        // soft-deleted one. Together they let two sessions bootstrap at once without failing.
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO master_code_rule (company_id, master_type, mode, prefix, separator, pad)
SELECT @CompanyId, v.t, v.m, v.p, v.s, v.w
FROM (VALUES " + values + @") AS v(t, m, p, s, w)
WHERE NOT EXISTS (SELECT 1 FROM master_code_rule r WHERE r.company_id = @CompanyId AND r.master_type = v.t AND NOT r.is_deleted)
ON CONFLICT (company_id, master_type) DO UPDATE
SET mode = EXCLUDED.mode, prefix = EXCLUDED.prefix, separator = EXCLUDED.separator, pad = EXCLUDED.pad, is_deleted = false
WHERE master_code_rule.is_deleted",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Reads one type's rule, optionally with FOR UPDATE so concurrent allocations queue on the
    /// counter row until the transaction ends.
    /// </summary>
    internal static async Task<MasterCodeRule> LoadRuleAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string masterType, bool forUpdate, CancellationToken ct)
    {
        const string Sql = """
SELECT id AS Id, company_id AS CompanyId, master_type AS MasterType, mode AS Mode, prefix AS Prefix, separator AS Separator,
       pad AS Pad, suffix AS Suffix, include_branch AS IncludeBranch, period_kind AS PeriodKind, period_key AS PeriodKey,
       next_no AS NextNo, last_used AS LastUsed, allow_import_codes AS AllowImportCodes
FROM master_code_rule
WHERE company_id = @CompanyId AND master_type = @Type AND NOT is_deleted

""";
        // The trailing blank line in Sql keeps FOR UPDATE separated from the WHERE clause.
        var sql = Sql + (forUpdate ? "FOR UPDATE" : "");
        var args = new { CompanyId = companyId, Type = masterType };
        var rule = await conn.QuerySingleOrDefaultAsync<MasterCodeRule>(new CommandDefinition(sql, args, tx, cancellationToken: ct));
        if (rule is not null) return rule;
        // A missing rule triggers the bootstrap for every type, then a re-read with
        // QuerySingleAsync, which throws if the row still does not exist.
        await EnsureRulesAsync(conn, tx!, companyId, ct);
        return await conn.QuerySingleAsync<MasterCodeRule>(new CommandDefinition(sql, args, tx, cancellationToken: ct));
    }

    /// <summary>Builds a code from prefix + branch + year + padded number + suffix.</summary>
    internal static string Format(MasterCodeRule rule, string? branchCode, int year, long number)
    {
        // The number is zero-padded to Pad digits; a negative Pad is treated as zero and a longer
        // number is never truncated.
        var numStr = number.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(0, rule.Pad), '0');
        var parts = new List<string>(5);
        if (!string.IsNullOrEmpty(rule.Prefix)) parts.Add(rule.Prefix!);
        if (rule.IncludeBranch && !string.IsNullOrWhiteSpace(branchCode)) parts.Add(branchCode!.Trim());
        if (string.Equals(rule.PeriodKind, "YEAR", StringComparison.OrdinalIgnoreCase))
            parts.Add(year.ToString("0000", CultureInfo.InvariantCulture));
        parts.Add(numStr);
        if (!string.IsNullOrEmpty(rule.Suffix)) parts.Add(rule.Suffix!);
        // Example: prefix "cus", separator "-", pad 5, no branch or period, number 42 gives
        // "CUS-00042". The whole result, branch code included, is upper-cased.
        return string.Join(rule.Separator ?? "", parts).ToUpperInvariant();
    }

    /// <summary>SQL regex (matched against upper(code)) for a rule's codes, with a
    /// capture group around the number.</summary>
    internal static string PatternRegex(MasterCodeRule rule, int year)
    {
        // Regex metacharacters, plus '-' and '/', are backslash-escaped so prefix, suffix and
        // separator match literally.
        static string Esc(string s) => Regex.Replace(s, @"[.^$*+?()\[\]{}|\\\-/]", m => "\\" + m.Value);
        var sep = Esc(rule.Separator ?? "");
        var b = new StringBuilder("^");
        if (!string.IsNullOrEmpty(rule.Prefix)) b.Append(Esc(rule.Prefix!.ToUpperInvariant())).Append(sep);
        // The branch part matches any run of upper-case letters, digits, '_', '.' or '-' rather
        // than one specific branch.
        if (rule.IncludeBranch) b.Append(@"[A-Z0-9_.\-]+").Append(sep);
        if (string.Equals(rule.PeriodKind, "YEAR", StringComparison.OrdinalIgnoreCase))
            b.Append(year.ToString("0000", CultureInfo.InvariantCulture)).Append(sep);
        // Only this group is captured. For the rule above the pattern is "^CUS\-([0-9]{1,15})$",
        // and "CUS-00042" yields 00042.
        b.Append("([0-9]{1,15})");
        if (!string.IsNullOrEmpty(rule.Suffix)) b.Append(sep).Append(Esc(rule.Suffix!.ToUpperInvariant()));
        b.Append('$');
        return b.ToString();
    }

    // ---------------------------------- uniqueness + allocation (DB)

    static string ScopeSql(MasterTypeDef d, string alias = "") =>
        d.CompanyScoped ? (alias.Length == 0 ? "" : alias + ".") + "company_id = @CompanyId" : "true";

    /// <summary>Highest trailing number among a type's existing codes matching a rule,
    /// and the code it belongs to (repeat-guard).</summary>
    internal static async Task<(long? Num, string? Code)> HighestExistingAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, MasterTypeDef d, MasterCodeRule rule, CancellationToken ct)
    {
        // The year is today's, so a yearly rule only finds this year's codes.
        var r = PatternRegex(rule, DateTime.Today.Year);
        // Rows are filtered with the same pattern the number is extracted with, so the bigint cast
        // only sees digit strings. The unquoted alias N is folded to n, which the ORDER BY uses.
        var sql = $"""
SELECT (regexp_match(upper(code), @Rx))[1]::bigint AS N, code AS C
FROM {d.Table}
WHERE {ScopeSql(d)} AND code IS NOT NULL AND upper(code) ~ @Rx{(d.KindSql is null ? "" : " AND " + d.KindSql)}
ORDER BY n DESC
LIMIT 1
""";
        var row = await conn.QuerySingleOrDefaultAsync<HighestRow>(new CommandDefinition(sql, new { CompanyId = companyId, Rx = r }, tx, cancellationToken: ct));
        return row is null ? (null, null) : (row.N, row.C);
    }

    /// <summary>The row that owns a code within a type's scope, or null. Upper and lower
    /// case make no difference; active rows are returned before soft-deleted ones, so a
    /// deleted owner can be reported with a precise deleted-row message.</summary>
    internal static async Task<(Guid Id, string Name, bool Deleted)?> FindOwnerAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, MasterTypeDef d, string code, Guid? exceptId, Guid? kindFromId,
        CancellationToken ct, string? kindValue = null)
    {
        // Kind-scoped uniqueness takes the kind either from an existing row (kindFromId) or from
        // an explicit value. The row id wins when both are given, and with neither, codes are
        // compared across all kinds.
        var kindClause = d.KindScopedUnique && kindFromId is not null
            ? " AND kind = (SELECT kind FROM " + d.Table + " WHERE id = @KindFrom)"
            : d.KindScopedUnique && kindValue is not null
                ? " AND kind = @KindValue"
                : "";
        var row = await conn.QuerySingleOrDefaultAsync<OwnerRow>(new CommandDefinition(
            $"""
SELECT id AS Id, {d.NameSql} AS Name, is_deleted AS Deleted
FROM {d.Table}
WHERE {ScopeSql(d)} AND upper(code) = upper(@Code) AND (@Except::uuid IS NULL OR id <> @Except){kindClause}
ORDER BY is_deleted, id
LIMIT 1
""",
            new { CompanyId = companyId, Code = code, Except = exceptId, KindFrom = kindFromId, KindValue = kindValue }, tx, cancellationToken: ct));
        return row is null ? null : (row.Id, row.Name ?? "", row.Deleted);
    }

    internal static IResult DuplicateResult(MasterTypeDef d, string code, (Guid Id, string Name, bool Deleted) owner) =>
        ApiErrors.Conflict("DUPLICATE_CODE", TakenMessage(d, code, owner));

    /// <summary>Per-code advisory xact lock: concurrent creates/updates of the same code
    /// serialize on the transaction (released at commit/rollback).</summary>
    internal static Task LockCodeAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, MasterTypeDef d, string code, CancellationToken ct)
    {
        // The code is upper-cased in the key so "abc" and "ABC" contend for one lock. Company and
        // table keep unrelated codes apart.
        var key = $"mastercode|{companyId}|{d.Table}|{code.ToUpperInvariant()}";
        // The transaction-scoped lock is held until commit or rollback, so the caller must run the
        // duplicate check after taking it.
        return conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_xact_lock(hashtextextended(@Key, 0))", new { Key = key }, tx, cancellationToken: ct));
    }

    /// <summary>Maps a unique_violation on a master code constraint to a friendly 409:
    /// names the row that owns the code, with a hint when it belongs to a deleted record.
    /// Returns null when the violation didn't name a code.</summary>
    internal static async Task<IResult?> DuplicateFromViolationAsync(NpgsqlDataSource db, PostgresException ex, Guid companyId, CancellationToken ct)
    {
        // The violating table picks the master type; a table not in the registry yields null so
        // the caller can handle the error itself.
        var d = MasterCodeRegistry.All.FirstOrDefault(t => string.Equals(t.Table, ex.TableName, StringComparison.OrdinalIgnoreCase));
        var detail = ex.Detail ?? "";
        // Detail reads "Key (columns)=(values) already exists."; the code is the last value.
        if (d is null || !detail.StartsWith("Key (", StringComparison.Ordinal) || !detail.Contains("code", StringComparison.OrdinalIgnoreCase)) return null;
        var open = detail.IndexOf("=(", StringComparison.Ordinal);
        var close = detail.LastIndexOf(") already exists", StringComparison.Ordinal);
        if (open < 0 || close <= open) return null;
        // Example: detail "Key (company_id, kind, code)=(…, SUPPLIER, A1) already exists." yields
        // the tuple [… , SUPPLIER, A1], code "A1" and kind "SUPPLIER".
        var tuple = detail.Substring(open + 2, close - open - 2)
            .Split(", ", StringSplitOptions.None);
        var code = tuple[^1].Trim();
        if (code.Length == 0) return null;
        // kind-scoped codes carry the kind just before the code
        var kind = d.KindScopedUnique && tuple.Length >= 3 ? tuple[^2] : null;

        // A fresh connection is opened because the failed transaction that raised the violation
        // cannot run further queries.
        await using var conn = await db.OpenConnectionAsync(ct);
        var owner = await FindOwnerAsync(conn, null, companyId, d, code, null, null, ct, kind);
        // If the owner is no longer visible (for example, not yet committed elsewhere), a generic
        // conflict naming only the code is returned.
        return owner is { } o ? DuplicateResult(d, code, o) : ApiErrors.Conflict("DUPLICATE_CODE", $"Code '{code}' is already used by another {d.Label.ToLowerInvariant()}.");
    }

    internal static string TakenMessage(MasterTypeDef d, string code, (Guid Id, string Name, bool Deleted) owner)
    {
        var who = $"{d.Label.ToLowerInvariant()} '{owner.Name}'";
        // A deleted owner gets a restore hint, since its code still blocks reuse.
        return owner.Deleted
            ? $"Code '{code}' already belongs to a deleted {d.Label.ToLowerInvariant()} ({owner.Name}). Restore it, or pick another code."
            : $"Code '{code}' is already used by {who}. Codes must be unique (upper or lower case makes no difference).";
    }

    /// <summary>Returns the next free candidate code for the rule, skipping codes taken
    /// by LOWER OR UPPER case mix, and advances the counter. The allocated code is stamped
    /// in master_code_rule (last_used) together with the next number.</summary>
    internal static async Task<string> AllocateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? branchId, MasterTypeDef d, MasterCodeRule rule, Guid userId, CancellationToken ct)
    {
        var year = DateTime.Today.Year;
        string? branchCode = null;
        if (rule.IncludeBranch && branchId is not null)
            branchCode = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT code FROM branch WHERE id = @Id", new { Id = branchId.Value }, tx, cancellationToken: ct));

        // Starts from the stored counter; the loop below only moves it upward.
        long n = rule.NextNo;
        // A yearly counter that has rolled into a new year restarts at 1.
        var periodKey = rule.PeriodKey;
        if (string.Equals(rule.PeriodKind, "YEAR", StringComparison.OrdinalIgnoreCase))
        {
            periodKey = year.ToString("0000", CultureInfo.InvariantCulture);
            // A YEAR rule whose stored period differs from the current year restarts at 1. A null
            // stored period keeps the counter and is stamped with the current year.
            if (rule.PeriodKey is not null && rule.PeriodKey != periodKey) n = 1;
        }

        var code = Format(rule, branchCode, year, n);
        var guard = 0;
        // Each candidate is checked case-insensitively across the whole type. Example: NextNo 7,
        // CUS-00007 taken and CUS-00008 free returns CUS-00008 and stores next_no 9.
        while (await FindOwnerAsync(conn, tx, companyId, d, code, null, null, ct) is not null)
        {
            // Safety net: a counter that lags existing codes gets bumped to the
            // highest trailing number once, then walks up.
            if (guard == 25)
            {
                var (num, _) = await HighestExistingAsync(conn, tx, companyId, d, rule, ct);
                if (num is { } num0 && num0 >= n) n = num0;
            }
            // Gives up after about 5000 steps with an exception instead of looping forever.
            if (guard > 5000) throw new InvalidOperationException($"No free {d.Label.ToLowerInvariant()} code could be found for the numbering rule ({rule.Prefix}...).");
            n++;
            code = Format(rule, branchCode, year, n);
            guard++;
        }

        // Counter, last code and period are written in the caller's transaction, so a rollback of
        // the save also undoes the reservation.
        await conn.ExecuteAsync(new CommandDefinition(
            """
UPDATE master_code_rule
SET next_no = @Next, last_used = @Code, period_key = @PeriodKey, updated_by = @UserId
WHERE id = @Id
""",
            new { Next = n + 1, Code = code, PeriodKey = periodKey, UserId = userId, Id = rule.Id }, tx, cancellationToken: ct));
        return code;
    }

    /// <summary>Read-only peek at what the next auto code would be (no reservation).</summary>
    internal static async Task<string> PreviewNextAsync(NpgsqlConnection conn, Guid companyId, string? branchCode, MasterTypeDef d, MasterCodeRule rule, CancellationToken ct)
    {
        // Same counter and year logic as AllocateAsync, but nothing is locked or written, so two
        // previews can show the same code and the saved code may differ.
        var year = DateTime.Today.Year;
        long n = rule.NextNo;
        if (string.Equals(rule.PeriodKind, "YEAR", StringComparison.OrdinalIgnoreCase) && rule.PeriodKey is not null
            && rule.PeriodKey != year.ToString("0000", CultureInfo.InvariantCulture))
            n = 1;
        var code = Format(rule, branchCode, year, n);
        // Walks at most 200 numbers. If all are taken, the last candidate is returned even though
        // it is in use.
        for (var guard = 0; guard < 200 && await FindOwnerAsync(conn, null, companyId, d, code, null, null, ct) is not null; guard++)
            code = Format(rule, branchCode, year, ++n);
        return code;
    }

    // ---------------------------------- save-time resolution

    /// <summary>Inside a save transaction: allocates the rule's next code when the mode is
    /// Automatic (on imports only when import codes are not allowed outside a migration,
    /// or when the code is left blank); otherwise falls back to a legacy numbering series
    /// for a blank code, or validates that a typed code is well-formed and unused.</summary>
    internal static async Task<CodeDecision> ResolveForCreateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? branchId, string typeKey, string? typedCode,
        Guid userId, ImportMode importing, CancellationToken ct, bool forceGenerate = false, string? kindValue = null)
    {
        // An unknown type key throws rather than returning a validation result.
        var d = MasterCodeRegistry.Find(typeKey) ?? throw new ArgumentException($"Unknown master type '{typeKey}'.", nameof(typeKey));
        var typed = Normalize(typedCode, d);

        // The rule row stays locked until the save transaction ends, so concurrent creates of one
        // type run one at a time through allocation.
        var rule = await LoadRuleAsync(conn, tx, companyId, d.Key, forUpdate: true, ct);
        // forceGenerate always mints a code from the rule.
        if (forceGenerate || rule.IsAuto && (!importing.Active || (!rule.AllowImportCodes && !importing.Migration || typed.Length == 0)))
        {
            var auto = await AllocateAsync(conn, tx, companyId, branchId, d, rule, userId, ct);
            return new CodeDecision(auto, null, Generated: true);
        }

        // A blank code falls back to the legacy numbering series when the company has one.
        if (typed.Length == 0 && d.Key is "CUSTOMER" or "SUPPLIER" or "ITEM")
        {
            // Items use the literal "ITEM" doc type; customers and suppliers use the party doc
            // types.
            var legacyDoc = d.Key == "CUSTOMER" ? CustomerDocType : d.Key == "SUPPLIER" ? SupplierDocType : "ITEM";
            var hasSeries = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM numbering_series WHERE company_id = @CompanyId AND doc_type = @DocType AND NOT is_deleted)",
                new { CompanyId = companyId, DocType = legacyDoc }, tx, cancellationToken: ct));
            if (hasSeries)
            {
                var legacy = await new DocNumbering().AllocateAsync(conn, tx, companyId, branchId, legacyDoc, userId, ct);
                // A blank series result is ignored, and the code then falls through to the
                // code-required error.
                if (!string.IsNullOrWhiteSpace(legacy)) return new CodeDecision(legacy.Trim(), null, Generated: true);
            }
        }

        if (typed.Length == 0)
            return new CodeDecision(null, ApiErrors.Validation(
                "code is required: " + d.Label.ToLowerInvariant() + " codes are typed by hand. To have them generated automatically, switch the mode to Automatic in Settings > Numbering > Master codes."));

        var shape = ShapeError(typed, d.Label);
        if (shape is not null) return new CodeDecision(null, ApiErrors.Validation(shape));
        // The lock is taken before the owner lookup, so two saves of the same typed code cannot
        // both see it as free.
        await LockCodeAsync(conn, tx, companyId, d, typed, ct);
        var owner = await FindOwnerAsync(conn, tx, companyId, d, typed, null, null, ct, kindValue);
        // Taken and TakenMessage let callers such as imports report the clash per row without
        // unwrapping the IResult.
        if (owner is { } o) return new CodeDecision(null, DuplicateResult(d, typed, o), Taken: true, TakenMessage: TakenMessage(d, typed, o));
        return new CodeDecision(typed);
    }

    /// <summary>Entities with no create transaction of their own: resolves the code in its
    /// own short transaction, committed only when the decision carries no error.</summary>
    internal static async Task<CodeDecision> ResolveStandaloneAsync(
        NpgsqlConnection conn, Guid companyId, Guid? branchId, string typeKey, string? typedCode, Guid userId, ImportMode importing,
        CancellationToken ct, string? kindValue = null, bool forceGenerate = false)
    {
        await using var tx = await conn.BeginTransactionAsync(ct);
        var decision = await ResolveForCreateAsync(conn, tx, companyId, branchId, typeKey, typedCode, userId, importing, ct, forceGenerate, kindValue);
        // Rolling back on error also releases the rule row lock and the advisory lock without
        // advancing the counter.
        if (decision.Error is null) await tx.CommitAsync(ct); else await tx.RollbackAsync(ct);
        return decision;
    }

    /// <summary>Reads the import header: any value marks an import, "migration" marks a
    /// migration run.</summary>
    internal static ImportMode IsImport(HttpContext? http)
    {
        // A missing context or header returns default, which has Active false and therefore means
        // a normal save.
        if (http is null || !http.Request.Headers.TryGetValue("X-Talroria-Import", out var mode)) return default;
        return new ImportMode(true, string.Equals(mode.ToString().Trim(), "migration", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Anything other than "supplier" in any case, including null, maps to the customer doc type.
    /// </summary>
    public static string DocTypeForPartyKind(string kind) =>
        (kind ?? "").Trim().ToUpperInvariant() == "SUPPLIER" ? SupplierDocType : CustomerDocType;

    /// <summary>
    /// Runs without a transaction, so it sees only committed series.
    /// </summary>
    public static Task<bool> SeriesExistsAsync(NpgsqlConnection conn, Guid companyId, string docType, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
SELECT EXISTS (
    SELECT 1 FROM numbering_series
    WHERE company_id = @CompanyId AND doc_type = @DocType AND NOT is_deleted
)
""",
            new { CompanyId = companyId, DocType = docType }, cancellationToken: ct));

    /// <summary>
    /// Dapper target for HighestExistingAsync; N and C bind to the query's aliases.
    /// </summary>
    sealed class HighestRow
    {
        public long N { get; set; }
        public string C { get; set; } = "";
    }

    /// <summary>
    /// Dapper target for FindOwnerAsync; Name may be null when NameSql yields null, and callers
    /// substitute "".
    /// </summary>
    sealed class OwnerRow
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public bool Deleted { get; set; }
    }
}
