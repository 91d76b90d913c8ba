/*
 * Serves the commission module's settings endpoints (validated save, creation of standard posting
 * accounts, a preview that turns POS salesman percentages into schemes, and a status summary),
 * plus private helpers that collect payment events per sales document, parse a yyyy-MM period,
 * test the period lock and form statement numbers. Every handler first returns the result of
 * Gate(ent) when it is non-null, then resolves company and user from RequestScope, opens a
 * connection and reads the current settings through LoadSettingsAsync. The two writing handlers
 * also stop on BranchEdgeGuard, and both write an audit entry after changing data.
 */
using System.Data;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class CommissionApi
{
    /// <summary>
    /// Validates the full settings document (every referenced master must exist, posting
    /// accounts must have the right root) and stores it. Settings apply company-wide
    /// (no branch column).
    /// </summary>
    public static async Task<IResult> SaveSettingsAsync(
        JsonElement body, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } denied) return denied;
        // A non-null guard result stops the save before any database work, so settings and
        // accounts are only changed where the guard passes.
        if (SystemJournal.BranchEdgeGuard(cfg) is { } notHere) return notHere;
        // Arrays, strings and other non-object bodies are rejected here, before ParseSettings sees
        // them.
        if (body.ValueKind != JsonValueKind.Object)
            return ApiErrors.Validation("The settings must be a JSON object.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The raw text is both parsed and stored as-is, so the saved document is exactly what the
        // client sent, not a re-serialized copy of the parsed settings.
        var json = body.GetRawText();
        // The parse errors list is reused by the checks below, so syntax, account and master
        // problems are all reported in one response.
        var (parsed, errors) = CommissionMath.ParseSettings(json);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Account and master checks run only when parsing succeeded and the module is enabled; a
        // disabled document is stored without checking its references.
        if (errors.Count == 0 && parsed.Enabled)
        {
            // Enabled schemes need postable posting accounts of the right root.
            foreach (var (label, code, root) in new[]
            {
                ("expense", parsed.ExpenseAccount, "EXPENSE"),
                ("payable", parsed.PayableAccount, "LIABILITY"),
            })
            {
                // A null lookup is reported as not an active posting account; otherwise the root
                // must equal the expected uppercase root exactly.
                var acc = await SystemJournal.PostingAccountAsync(conn, companyId, code, ct);
                if (acc is null) errors.Add($"Account {code} ({label}) is not an active posting account. Use \"Create standard accounts\" or pick another.");
                else if (acc.Value.Root != root) errors.Add($"Account {code} ({label}) must be an {root.ToLowerInvariant()} account.");
            }
            // Every referenced master must exist.
            await AssertMasters(conn, companyId, "employee", parsed.Schemes.SelectMany(s => s.EmployeeCodes).Concat(parsed.Teams.SelectMany(t => t.MemberCodes)), "Employee");
            await AssertMasters(conn, companyId, "item_group", parsed.Schemes.SelectMany(s => s.Rules).SelectMany(r => r.ItemGroups), "Item group");
            await AssertMasters(conn, companyId, "item_brand", parsed.Schemes.SelectMany(s => s.Rules).SelectMany(r => r.Brands), "Brand");
            // A rule's Customers may be null, so an empty array stands in and the rule adds no
            // codes.
            await AssertMasters(conn, companyId, "party", parsed.Schemes.SelectMany(s => s.Rules).SelectMany(r => r.Customers ?? Array.Empty<string>()), "Customer");
            // Teams without a manager add nothing to this check.
            await AssertMasters(conn, companyId, "employee", parsed.Teams.Where(t => t.ManagerCode is not null).Select(t => t.ManagerCode!), "Team manager");
            await AssertMasters(conn, companyId, "item_category", parsed.Schemes.SelectMany(s => s.Rules).SelectMany(r => r.Categories), "Category");
            await AssertMasters(conn, companyId, "item", parsed.Schemes.SelectMany(s => s.Rules).SelectMany(r => r.Items), "Item");
            // Branch codes come from both scheme scopes and rule matches.
            await AssertMasters(conn, companyId, "branch", parsed.Schemes.SelectMany(s => s.BranchCodes).Concat(parsed.Schemes.SelectMany(s => s.Rules).SelectMany(r => r.Branches)), "Branch");
        }
        // All collected errors are joined with spaces into one validation message, and nothing is
        // written if there is any.
        if (errors.Count > 0) return ApiErrors.Validation(string.Join(" ", errors));

        // Adds one error per referenced code that names no live row of the master table.
        async Task AssertMasters(NpgsqlConnection c, Guid company, string table, IEnumerable<string> codes, string label)
        {
            // Blank codes are dropped, the rest trimmed and deduplicated case-sensitively; for
            // example [" E1", "E1", "", "e1"] becomes ["E1", "e1"].
            var wanted = codes.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.Ordinal).ToArray();
            if (wanted.Length == 0) return;
            // The table name comes from the literals in the calls above, and the codes are bound
            // as one array parameter; soft-deleted rows are not returned, so their codes count as
            // missing.
            var found = (await c.QueryAsync<string>(new CommandDefinition(
                $"SELECT code FROM {table} WHERE company_id = @CompanyId AND NOT is_deleted AND code = ANY(@Codes)",
                new { CompanyId = company, Codes = wanted }, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);
            // Because the wanted list is already distinct, each missing code yields exactly one
            // error.
            foreach (var missing in wanted.Where(x => !found.Contains(x)))
                errors.Add($"{label} {missing} does not exist.");
        }

        // The previous value is read before the upsert so the audit can record the old and new
        // hashes.
        var (_, before) = await LoadSettingsAsync(conn, companyId, ct);
        // On conflict the row is overwritten and is_deleted is cleared, so a soft-deleted setting
        // is brought back to life rather than duplicated.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by) VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
            """,
            new { CompanyId = companyId, Key = SettingKey, Value = json, UserId = userId },
            cancellationToken: ct));
        // The audit stores hashes of the old and new documents plus the scheme ids, not the
        // documents themselves.
        await audit.WriteAsync("commission.settings.changed", "settings", null,
            new { enabled = parsed.Enabled, before = Hash(before), after = Hash(json),
                  schemes = parsed.Schemes.Select(s => s.Id).ToArray() }, ct);
        return Results.Ok(new { ok = true, enabled = parsed.Enabled });
    }

    /// <summary>
    /// One-click standard commission accounts; codes that already exist are left untouched.
    /// </summary>
    public static async Task<IResult> CreateStandardAccountsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } denied) return denied;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } notHere) return notHere;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The account codes come from the currently saved settings, so saving new codes first
        // changes which accounts this creates.
        var (s, _) = await LoadSettingsAsync(conn, companyId, ct);
        var created = new List<string>();
        foreach (var (code, name, root) in new[]
        {
            (s.ExpenseAccount, "Sales Commission Expense", "EXPENSE"),
            (s.PayableAccount, "Commission Payable", "LIABILITY"),
            (s.AdvanceAccount, "Commission Advances", "ASSET"),
        })
        {
            // With ON CONFLICT DO NOTHING the affected row count is zero for an existing code, so
            // existing accounts keep their name and root and are not listed as created.
            var n = await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO account (company_id, code, name, root, is_group, account_type, is_system, is_active, updated_by)
                VALUES (@CompanyId, @Code, @Name, @Root, false, NULL, false, true, @UserId) ON CONFLICT (company_id, code) DO NOTHING
                """,
                new { CompanyId = companyId, Code = code, Name = name, Root = root, UserId = userId },
                cancellationToken: ct));
            if (n > 0) created.Add(code);
        }
        // The audit entry is written even when every code already existed and the list is empty.
        await audit.WriteAsync("commission.accounts.created", "settings", null, new { created }, ct);
        return Results.Ok(new { created });
    }

    /// <summary>
    /// Generates COMMISSION-method schemes at the exact POS per-rate commission percentages
    /// (rates are % units, e.g. 0.5). Preview only — nothing is saved in this call; the
    /// response carries the new schemes and the ids of the existing ones.
    /// </summary>
    public static async Task<IResult> ConvertPosAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var pos = await PosSaleExtrasApi.LoadSettingsAsync(conn, companyId, ct);
        var (s, _) = await LoadSettingsAsync(conn, companyId, ct);
        // Salesmen with a positive percentage are grouped by that percentage, one scheme per
        // distinct value in ascending order; percentages 0.5, 0.5 and 1.25 give scheme "pos-0_5"
        // with two employees and "pos-1_25" with one. A null salesmen list counts as empty, and
        // the "0.####" format keeps up to four decimals and drops trailing zeros.
        var fresh = (pos.Salesmen ?? new())
            .Where(x => x.Pct > 0m).GroupBy(x => x.Pct).OrderBy(g => g.Key)
            .Select(g => new
            {
                id = "pos-" + g.Key.ToString("0.####", CultureInfo.InvariantCulture).Replace('.', '_'),
                name = $"POS {g.Key:0.####}%",
                validFrom = DateTime.Today.ToString("yyyy-MM-dd"),
                validTo = (string?)null,
                priority = 50,
                basis = "NET_SALES",
                scope = new { employees = g.Select(x => x.EmployeeCode).ToArray(), teams = Array.Empty<string>(), branches = Array.Empty<string>() },
                rules = new[] { new { id = "r1", match = new { }, rate = new { kind = "PCT", value = g.Key } } },
                limits = new { },
            }).ToList();
        // Nothing is saved; merges only lists the ids of schemes already stored, and validFrom
        // uses today's local date.
        return Results.Ok(new { schemes = fresh, merges = s.Schemes.Select(x => x.Id) });
    }

    /// <summary>Module status + config essentials + my own linked employee, for the tile and UI gating.</summary>
    public static async Task<IResult> StatusAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IConfiguration cfg, CancellationToken ct)
    {
        if (Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (s, _) = await LoadSettingsAsync(conn, companyId, ct);
        // Reading into a nullable tuple gives null when the user has no linked employee; with
        // several linked rows, LIMIT 1 without ORDER BY returns any one of them.
        var me = await conn.QuerySingleOrDefaultAsync<(Guid id, string code, string name)?>(
            new CommandDefinition("SELECT id, code, name FROM employee WHERE company_id = @C AND app_user_id = @U AND NOT is_deleted LIMIT 1",
                new { C = companyId, U = userId }, cancellationToken: ct));
        // Only the number of schemes is returned, not their contents.
        return Results.Ok(new
        {
            enabled = s.Enabled,
            branchEdge = SystemJournal.IsBranchEdge(cfg),
            timing = s.Timing,
            lockedThroughPeriod = s.LockedThroughPeriod,
            makerChecker = s.MakerChecker,
            schemes = s.Schemes.Count,
            me = me is null ? null : new { employeeId = me.Value.id, code = me.Value.code, name = me.Value.name },
        });
    }

    /// <summary>
    /// Builds, per sales document, the list of amounts and dates at which money counts as
    /// collected, from direct tenders and from receipt allocations, both read inside the caller's
    /// transaction and rounded to dec places.
    /// </summary>
    private static async Task<Dictionary<Guid, List<CollectedRow>>> CollectedEventsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CommissionSettings s, Guid[] docs, int dec, CancellationToken ct)
    {
        // Documents with no counted event get no key at all, so callers must handle a missing
        // entry.
        var result = new Dictionary<Guid, List<CollectedRow>>();

        // 1) Direct invoice/POS tenders: amount in company currency. Cheques count at the sale
        //    or at clearing, card/wallet at settlement or at the sale (per settings); everything
        //    else at the sale. payment_mode.kind wins; the dp.mode text is the fallback for
        //    modeless tenders.
        foreach (var (doc, amount, sale, kind, clearedAt, pdcStatus, settledOn) in await conn.QueryAsync<(Guid doc, decimal amount, DateTime saleDate, string kind, DateTime? clearedAt, string? pdcStatus, DateTime? settledOn)>(
            new CommandDefinition(
                """
                SELECT dp.doc_id, round(dp.amount * d.fx_rate, @Dec) AS amount, d.doc_date,
                       COALESCE(pm.kind, CASE dp.mode WHEN 'CHEQUE' THEN 'CHEQUE' WHEN 'CARD' THEN 'CARD' ELSE 'CASH' END) AS kind,
                       (SELECT max(p.cleared_at) FROM pdc p WHERE p.doc_id = dp.doc_id AND NOT p.is_deleted AND p.status = 'CLEARED') AS cleared_at,
                       (SELECT max(p.status) FROM pdc p WHERE p.doc_id = dp.doc_id AND NOT p.is_deleted) AS pdc_status,
                       (SELECT max(COALESCE(cs.value_date, cs.statement_date)) FROM card_settlement_line l JOIN card_settlement cs ON cs.id = l.settlement_id
                         WHERE l.doc_payment_id = dp.id AND l.is_live AND cs.status = 'POSTED') AS settled_on
                FROM doc_payment dp
                JOIN doc d ON d.id = dp.doc_id
                LEFT JOIN payment_mode pm ON pm.id = dp.mode_id
                WHERE dp.doc_id = ANY(@Docs) AND NOT dp.is_deleted AND d.doc_type IN ('SI','POS') AND dp.mode <> 'CREDIT'
                """,
                new { Docs = docs, Dec = dec }, tx, cancellationToken: ct)))
        {
            // Cheques follow PdcCountsWhen, and cards and wallets under SETTLEMENT count only once
            // a posted settlement line exists, at its value or statement date, and are skipped
            // until then. Every other kind, and cards under any other setting, count at the sale
            // date.
            if (kind == "CHEQUE")
            {
                // Under any setting other than RECEIVED a cheque counts only when a cleared PDC
                // exists, at its latest cleared date; an uncleared cheque adds nothing.
                if (s.PdcCountsWhen == "RECEIVED") Add(doc, amount, sale);                                   // at the sale
                else if (clearedAt is { } cc) Add(doc, amount, cc);                                          // at clearing
            }
            else if (kind is "CARD" or "WALLET" && s.CardCountsWhen == "SETTLEMENT") { if (settledOn is { } st) Add(doc, amount, st); }
            else Add(doc, amount, sale);
        }

        // 2) Invoice-linked receipt allocations (value = credit−debit on the receivable).
        //    Receipts with a PDC follow the PDC setting: with CLEARED they count only once
        //    cleared, at the cleared date. Otherwise they count at the receipt date, and
        //    reversals at posting.
        foreach (var (doc, amount, isReversal, receiptDate, posted, hasPdc, pdcStatus, clearedAt) in await conn.QueryAsync<(Guid doc, decimal amount, bool reversal, DateTime receiptDate, DateTime posted, bool hasPdc, string? pdcStatus, DateTime? clearedAt)>(
            new CommandDefinition(
                """
                SELECT g.against_doc_id, round((g.credit - g.debit), @Dec) AS amount, g.is_reversal, d.doc_date, g.posted_at,
                       EXISTS (SELECT 1 FROM pdc p WHERE p.doc_id = d.id AND NOT p.is_deleted) AS has_pdc,
                       (SELECT max(p.status) FROM pdc p WHERE p.doc_id = d.id AND NOT p.is_deleted) AS pdc_status,
                       (SELECT max(p.cleared_at) FROM pdc p WHERE p.doc_id = d.id AND NOT p.is_deleted AND p.status = 'CLEARED') AS cleared_at
                FROM gl_entry g
                JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
                JOIN doc d ON d.id = g.doc_id
                WHERE g.company_id = @C AND g.against_doc_id = ANY(@Docs) AND NOT g.is_deleted AND d.doc_type = 'RV'
                """,
                new { C = companyId, Docs = docs, Dec = dec }, tx, cancellationToken: ct)))
        {
            // The amount is credit minus debit on the receivable, so a row carrying only a debit
            // of 100 gives −100; such rows reduce the collected total.
            if (hasPdc && s.PdcCountsWhen == "CLEARED")
            {
                if (pdcStatus != "CLEARED") continue;                          // not cleared: not counted yet
                if (clearedAt is not { } cc) continue;                         // no cleared date
                if (isReversal) Add(doc, amount, posted);                     // reversal → at posting
                else Add(doc, amount, cc);                                    // cleared PDC → at the cleared date
            }
            else Add(doc, amount, isReversal ? posted : receiptDate);
        }

        // The first event for a document creates its list; later events for the same document
        // append to it.
        void Add(Guid doc, decimal amount, DateTime at) => (result.TryGetValue(doc, out var list) ? list : result[doc] = []).Add(new() { DocId = doc, Amount = amount, Date = at });
        return result;
    }

    /// <summary>
    /// Accepts only a seven-character yyyy-MM text and returns the first and last day of that
    /// month; a February period ends on the 28th or 29th, as AddMonths(1).AddDays(-1) follows leap
    /// years, and "2024-3" fails the length check.
    /// </summary>
    private static bool TryPeriod(string period, out DateOnly from, out DateOnly to)
    {
        // Both out values must be assigned on every path, including the early false returns.
        from = to = default;
        if (string.IsNullOrWhiteSpace(period) || period.Length != 7) return false;
        if (!DateOnly.TryParseExact(period + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out from)) return false;
        to = from.AddMonths(1).AddDays(-1);
        return true;
    }

    /// <summary>
    /// An ordinal string comparison orders yyyy-MM periods chronologically, so the locked period
    /// itself and every earlier one count as locked; a null lock locks nothing.
    /// </summary>
    private static bool PeriodLocked(CommissionSettings s, string period)
        => s.LockedThroughPeriod is { } locked && string.CompareOrdinal(period, locked) <= 0;

    /// <summary>
    /// The statement number joins the period and employee code, so one employee gets one number per
    /// period.
    /// </summary>
    private static string StatementNo(string period, string employeeCode) => $"CM-{period}-{employeeCode}";
}
