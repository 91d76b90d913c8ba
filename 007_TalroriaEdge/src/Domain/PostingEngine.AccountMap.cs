/*
 * Turns per-company settings and document JSON into the account map and journal lines that posting
 * uses, all inside the caller's open connection and transaction. Settings come from app_setting
 * rows: the settlement rounding threshold and the negative-stock policy. The two Ensure methods
 * find or create the RoundingDiff and PurchasePriceVariance accounts. Account maps are never
 * changed in place: each step returns a new dictionary built from the one it was given, so callers
 * chain the results. The document's extra JSON supplies account overrides, journal-voucher lines
 * and single string properties, and a header party with its allocations is moved onto the one
 * Receivable/Payable line.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using Dapper;
using Npgsql;
using NpgsqlTypes;
using Talroria.Edge.Api;

namespace Talroria.Edge.Domain;

/// <summary>
/// The auto-posting engine — the PostgreSQL half of the Talroria dual-posting core. Renders one
/// business document into balanced journal entries and commits them in one transaction.
/// </summary>
public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// The company's settlement rounding threshold:
    /// <c>app_setting('posting.controls').settlementRoundingThreshold</c> is the largest residual
    /// posted to RoundingDiff. Clamped into [0, 1] and rounded to the base currency's decimals.
    /// Unconfigured or unparseable &rarr; 0.01.
    /// </summary>
    internal static async Task<decimal> LoadSettlementRoundingThresholdAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, int baseDecimals, CancellationToken ct)
    {
        // Yields null when the company has no posting.controls row or the row lacks the key, and
        // the parse below then falls back to the default.
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value->>'settlementRoundingThreshold' FROM app_setting\r\n" +
            "WHERE company_id = @CompanyId AND key = 'posting.controls' AND NOT is_deleted",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        // Invariant culture with NumberStyles.Number means "0.05" parses on any server locale,
        // while "abc" or null fails and becomes 0.01.
        var threshold = decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : DefaultSettlementRoundingThreshold;
        // Clamping runs before rounding, so "2.5" becomes 1 and "-0.3" becomes 0; "0.004" with two
        // base decimals is clamped unchanged and then rounded by MoneyMath.
        return MoneyMath.Round(Math.Clamp(threshold, 0m, 1m), baseDecimals);
    }

    /// <summary>
    /// The Rounding Difference control account (4920-4929 Other-Income block) — resolved by
    /// type (and reactivated if inactive), else created with the lowest free code in that block,
    /// parented under the root INCOME group (4).
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, AccountRef>> EnsureRoundingAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        IReadOnlyDictionary<string, AccountRef> accounts, CancellationToken ct)
    {
        // Active accounts sort before inactive ones, then the lowest code wins, so an inactive
        // match is used only when no active RoundingDiff account exists.
        var existing = await conn.QueryFirstOrDefaultAsync<(Guid Id, string Code)?>(new CommandDefinition(
            "SELECT id, code FROM account\r\n" +
            "WHERE company_id = @CompanyId AND account_type = 'RoundingDiff' AND NOT is_group AND NOT is_deleted\r\n" +
            "ORDER BY is_active DESC, code LIMIT 1",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        if (existing is not null)
        {
            // The NOT is_active filter makes this update a no-op for an account that is already
            // active.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE account SET is_active = true WHERE id = @Id AND NOT is_active",
                new { Id = existing.Value.Id }, tx, cancellationToken: ct));
            // Copies the incoming map and sets or replaces only the RoundingDiff key, leaving the
            // caller's dictionary untouched.
            return new Dictionary<string, AccountRef>(accounts, StringComparer.Ordinal)
            {
                ["RoundingDiff"] = new AccountRef(existing.Value.Id, existing.Value.Code),
            };
        }
        // The code is the lowest of 4920–4929 not already used by this company, across all its
        // accounts, deleted ones included; with 4920 and 4921 taken it gets 4922. parent_id stays
        // null when no group account coded '4' exists. When all ten codes are taken, the WHERE
        // EXISTS guard inserts nothing and QueryFirstAsync throws because no row is returned.
        var created = await conn.QueryFirstAsync<(Guid Id, string Code)>(new CommandDefinition(
            "INSERT INTO account (id, company_id, code, name, name_ar, parent_id, root, is_group, account_type, is_system, is_active)\r\n" +
            "SELECT uuid_generate_v7(), @CompanyId,\r\n" +
            "       (SELECT min(v.code) FROM (VALUES ('4920'), ('4921'), ('4922'), ('4923'), ('4924'), ('4925'), ('4926'), ('4927'), ('4928'), ('4929')) AS v(code)\r\n" +
            "        WHERE NOT EXISTS (SELECT 1 FROM account a WHERE a.company_id = @CompanyId AND a.code = v.code)),\r\n" +
            "       'Rounding Difference', 'فروق التقريب',\r\n" +
            "       (SELECT p.id FROM account p WHERE p.company_id = @CompanyId AND p.code = '4' AND p.is_group LIMIT 1),\r\n" +
            "       'INCOME', false, 'RoundingDiff', true, true\r\n" +
            "WHERE EXISTS (SELECT 1 FROM (VALUES ('4920'), ('4921'), ('4922'), ('4923'), ('4924'), ('4925'), ('4926'), ('4927'), ('4928'), ('4929')) AS v(code)\r\n" +
            "              WHERE NOT EXISTS (SELECT 1 FROM account a WHERE a.company_id = @CompanyId AND a.code = v.code))\r\n" +
            "RETURNING id, code",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        return new Dictionary<string, AccountRef>(accounts, StringComparer.Ordinal)
        {
            ["RoundingDiff"] = new AccountRef(created.Id, created.Code),
        };
    }

    /// <summary>
    /// The Purchase Price Variance control account (6950-6959 cost block) — resolved by
    /// type (and reactivated if inactive), else created with the lowest free code in that block,
    /// parented under the root EXPENSE group (6). Mirror of <c>EnsureRoundingAccountAsync</c> above.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, AccountRef>> EnsurePurchaseVarianceAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        IReadOnlyDictionary<string, AccountRef> accounts, CancellationToken ct)
    {
        // Same selection as the rounding lookup, but for account_type PurchasePriceVariance:
        // active first, then lowest code.
        var existing = await conn.QueryFirstOrDefaultAsync<(Guid Id, string Code)?>(new CommandDefinition(
            "SELECT id, code FROM account\r\n" +
            "WHERE company_id = @CompanyId AND account_type = 'PurchasePriceVariance' AND NOT is_group AND NOT is_deleted\r\n" +
            "ORDER BY is_active DESC, code LIMIT 1",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        if (existing is not null)
        {
            // Reactivates a found inactive account so postings can use it; does nothing when it is
            // already active.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE account SET is_active = true WHERE id = @Id AND NOT is_active",
                new { Id = existing.Value.Id }, tx, cancellationToken: ct));
            return new Dictionary<string, AccountRef>(accounts, StringComparer.Ordinal)
            {
                ["PurchasePriceVariance"] = new AccountRef(existing.Value.Id, existing.Value.Code),
            };
        }
        // Picks the lowest unused code in 6950–6959, parents it under the group coded '6' if there
        // is one, and marks it as an EXPENSE system account. A full block returns no row and
        // QueryFirstAsync throws.
        var created = await conn.QueryFirstAsync<(Guid Id, string Code)>(new CommandDefinition(
            "INSERT INTO account (id, company_id, code, name, name_ar, parent_id, root, is_group, account_type, is_system, is_active)\r\n" +
            "SELECT uuid_generate_v7(), @CompanyId,\r\n" +
            "       (SELECT min(v.code) FROM (VALUES ('6950'), ('6951'), ('6952'), ('6953'), ('6954'), ('6955'), ('6956'), ('6957'), ('6958'), ('6959')) AS v(code)\r\n" +
            "        WHERE NOT EXISTS (SELECT 1 FROM account a WHERE a.company_id = @CompanyId AND a.code = v.code)),\r\n" +
            "       'Purchase Price Variance', 'فروق أسعار الشراء',\r\n" +
            "       (SELECT p.id FROM account p WHERE p.company_id = @CompanyId AND p.code = '6' AND p.is_group LIMIT 1),\r\n" +
            "       'EXPENSE', false, 'PurchasePriceVariance', true, true\r\n" +
            "WHERE EXISTS (SELECT 1 FROM (VALUES ('6950'), ('6951'), ('6952'), ('6953'), ('6954'), ('6955'), ('6956'), ('6957'), ('6958'), ('6959')) AS v(code)\r\n" +
            "              WHERE NOT EXISTS (SELECT 1 FROM account a WHERE a.company_id = @CompanyId AND a.code = v.code))\r\n" +
            "RETURNING id, code",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        return new Dictionary<string, AccountRef>(accounts, StringComparer.Ordinal)
        {
            ["PurchasePriceVariance"] = new AccountRef(created.Id, created.Code),
        };
    }

    /// <summary>
    /// Reports whether stock may go negative for this company: only an explicit BLOCK policy
    /// returns false.
    /// </summary>
    private static async Task<bool> CompanyPermitsNegativeStockAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        // A non-blank negativeStockPolicy is trimmed and upper-cased, so " block " counts as
        // BLOCK. When it is blank or absent, allowNegativeStock=true maps to IGNORE and anything
        // else to WARN.
        var policy = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT COALESCE(\r\n" +
            "         NULLIF(upper(trim(value->>'negativeStockPolicy')), ''),\r\n" +
            "         CASE WHEN COALESCE((value->>'allowNegativeStock')::boolean, false) THEN 'IGNORE' ELSE 'WARN' END)\r\n" +
            "FROM app_setting\r\n" +
            "WHERE company_id = @CompanyId AND key = 'inventory.costing' AND NOT is_deleted",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        // A missing inventory.costing row gives null, which is treated as WARN, so negative stock
        // is permitted by default.
        return !string.Equals(policy ?? "WARN", "BLOCK", StringComparison.Ordinal);
    }

    /// <summary>
    /// Replaces role entries in the account map with accounts named by code in the document's
    /// extra.accountOverrides object, for example {"accountOverrides":{"Receivable":"1210"}}.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, AccountRef>> ApplyMigrationAccountOverridesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        IReadOnlyDictionary<string, AccountRef> accounts, CancellationToken ct)
    {
        // A plain substring test skips JSON parsing for the common document that has no overrides;
        // a match is only a hint and is confirmed by the parse below.
        if (string.IsNullOrWhiteSpace(doc.Extra) || !doc.Extra.Contains("accountOverrides", StringComparison.Ordinal))
            return accounts;

        Dictionary<string, string>? wanted = null;
        try
        {
            using var jd = JsonDocument.Parse(doc.Extra!);
            // Only string-valued entries are kept; numbers, nulls and nested objects are dropped
            // silently, and a non-object accountOverrides leaves wanted null.
            if (jd.RootElement.TryGetProperty("accountOverrides", out var ov) && ov.ValueKind == JsonValueKind.Object)
                wanted = ov.EnumerateObject()
                    .Where(p => p.Value.ValueKind == JsonValueKind.String)
                    .ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.Ordinal);
        }
        catch (JsonException) { return accounts; }
        // Malformed JSON, a missing overrides object or one with no string entries all return the
        // original map unchanged.
        if (wanted is null || wanted.Count == 0) return accounts;

        // Codes are resolved against this company's chart through _gl; matching is by exact code.
        IReadOnlyDictionary<string, AccountRef> byCode = await _gl.LoadAccountsByCodeAsync(conn, tx, doc.CompanyId, ct);
        var patched = new Dictionary<string, AccountRef>(accounts, StringComparer.Ordinal);
        // One unknown code aborts the whole override set with an ACCOUNT_OVERRIDE posting
        // exception, so a partially patched map is never returned.
        foreach (var (role, code) in wanted)
        {
            if (!byCode.TryGetValue(code, out var acc))
                throw new TalroriaPostingException("ACCOUNT_OVERRIDE",
                    $"The account '{code}' chosen for the {role} leg does not exist in this company's chart.");
            // Role names are not validated: an existing role is replaced and a new name is simply
            // added.
            patched[role] = acc;
        }
        return patched;
    }

    /// <summary>
    /// Read a top-level string property off the document's extra JSON object. Returns null when
    /// the key is absent or not a string, or extra is null/unparseable.
    /// </summary>
    private static string? ExtraString(string? extra, string property)
    {
        // Whitespace-only or null extra returns null without parsing; a JsonException also returns
        // null, so callers cannot tell malformed JSON from an absent key.
        if (string.IsNullOrWhiteSpace(extra)) return null;
        try
        {
            using var jd = JsonDocument.Parse(extra!);
            return jd.RootElement.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Parse the JV's user-built lines from the document's extra ("lines": [...]). Each
    /// line carries an account code + debit/credit + optional narration, cost/job/project
    /// center codes, party, allocations and reopens.
    /// </summary>
    private static List<JournalLine> ParseJournalLines(string? extraJson, int docDecimals)
    {
        // Null or blank extra is parsed as an empty object so that it reaches the NO_LINES error
        // below rather than a JSON parse error.
        using var extra = JsonDocument.Parse(string.IsNullOrWhiteSpace(extraJson) ? "{}" : extraJson!);
        if (!extra.RootElement.TryGetProperty("lines", out var linesEl)
            || linesEl.ValueKind != JsonValueKind.Array || linesEl.GetArrayLength() == 0)
            throw new TalroriaPostingException("NO_LINES", "JV requires extra->'lines' — a non-empty array.");

        var list = new List<JournalLine>(linesEl.GetArrayLength());
        // Incremented before any check, so error messages number lines from 1 in array order.
        var idx = 0;
        foreach (var l in linesEl.EnumerateArray())
        {
            idx++;
            var code = l.TryGetProperty("accountCode", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString() : null;
            if (string.IsNullOrWhiteSpace(code))
                throw new TalroriaPostingException("JV_LINE", $"JV line {idx}: accountCode is required.");
            // A debit or credit that is missing or not a JSON number counts as 0, so a quoted
            // "100" is read as zero.
            var debit = l.TryGetProperty("debit", out var d) && d.ValueKind == JsonValueKind.Number
                ? d.GetDecimal() : 0m;
            var credit = l.TryGetProperty("credit", out var cr) && cr.ValueKind == JsonValueKind.Number
                ? cr.GetDecimal() : 0m;
            // Negativity is checked on the raw values, before rounding. A line may still carry
            // both a debit and a credit, or neither, since nothing here rejects it.
            if (debit < 0m || credit < 0m)
                throw new TalroriaPostingException("JV_LINE", $"JV line {idx}: debit/credit must be non-negative (swap sides instead).");
            var narration = l.TryGetProperty("narration", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString() : null;
            // Center codes are trimmed, and whitespace-only values become null so they are treated
            // the same as absent ones.
            var costCenter = l.TryGetProperty("costCenterCode", out var cc)
                && cc.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(cc.GetString())
                ? cc.GetString()!.Trim() : null;
            var jobCenter = l.TryGetProperty("jobCenterCode", out var jc)
                && jc.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(jc.GetString())
                ? jc.GetString()!.Trim() : null;
            var projectCenter = l.TryGetProperty("projectCenterCode", out var pc)
                && pc.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(pc.GetString())
                ? pc.GetString()!.Trim() : null;
            // Per-line party and per-line allocation splits.
            Guid? partyId = null;
            // A partyId that is missing, not a string or not a valid GUID leaves the line without
            // a party and raises no error.
            if (l.TryGetProperty("partyId", out var pidEl)
                && pidEl.ValueKind == JsonValueKind.String
                && Guid.TryParse(pidEl.GetString(), out var pidParsed))
                partyId = pidParsed;
            List<(Guid DocId, decimal Amount)>? perLineAllocs = null;
            if (l.TryGetProperty("allocations", out var allocEl)
                && allocEl.ValueKind == JsonValueKind.Array
                && allocEl.GetArrayLength() > 0)
            {
                var bucket = new List<(Guid, decimal)>();
                foreach (var a in allocEl.EnumerateArray())
                {
                    // Entries missing docId or a numeric amount, or with an unparseable docId, are
                    // skipped. Allocation amounts are kept as given, unlike reopens below, which are
                    // rounded.
                    if (a.TryGetProperty("docId", out var docIdEl) && docIdEl.ValueKind == JsonValueKind.String
                        && a.TryGetProperty("amount", out var amtEl) && amtEl.ValueKind == JsonValueKind.Number
                        && Guid.TryParse(docIdEl.GetString(), out var docIdParsed))
                        bucket.Add((docIdParsed, amtEl.GetDecimal()));
                }
                // An array whose entries were all skipped yields null rather than an empty list,
                // so downstream code can test for null alone.
                if (bucket.Count > 0) perLineAllocs = bucket;
            }
            // Per-line reopens: (DocId, Amount) pairs, amounts rounded to the document's decimals.
            List<(Guid DocId, decimal Amount)>? reopens = null;
            if (l.TryGetProperty("reopens", out var reopensEl)
                && reopensEl.ValueKind == JsonValueKind.Array
                && reopensEl.GetArrayLength() > 0)
            {
                var bucket = new List<(Guid, decimal)>();
                foreach (var r in reopensEl.EnumerateArray())
                {
                    // Same filtering as allocations, but each amount is rounded to the document's
                    // decimals as it is read.
                    if (r.TryGetProperty("docId", out var docIdEl) && docIdEl.ValueKind == JsonValueKind.String
                        && r.TryGetProperty("amount", out var amtEl) && amtEl.ValueKind == JsonValueKind.Number
                        && Guid.TryParse(docIdEl.GetString(), out var docIdParsed))
                        bucket.Add((docIdParsed, MoneyMath.Round(amtEl.GetDecimal(), docDecimals)));
                }
                if (bucket.Count > 0) reopens = bucket;
            }
            // Debit and credit are rounded to the document's decimals here, so 10.005 with two
            // decimals is stored as whatever MoneyMath.Round returns at scale 2.
            list.Add(new JournalLine(
                code,
                MoneyMath.Round(debit, docDecimals),
                MoneyMath.Round(credit, docDecimals),
                narration,
                PartyId: partyId,
                Allocations: perLineAllocs,
                costCenter,
                null,
                jobCenter,
                null,
                projectCenter,
                null,
                reopens));
        }
        return list;
    }

    /// <summary>
    /// Attach the doc-header party and allocations onto the single line whose account is the
    /// Receivable/Payable control account (accountsByType["Receivable"] or ["Payable"]).
    /// Throws when no line, or more than one line, resolves to such an account.
    /// </summary>
    private static List<JournalLine> AttachContraHeaderAllocation(
        DocHeader doc,
        IReadOnlyDictionary<string, AccountRef> byCode,
        IReadOnlyDictionary<string, AccountRef> accountsByType,
        IReadOnlyList<JournalLine> lines,
        Guid party,
        List<(Guid DocId, decimal Amount)> allocations)
    {
        // Only the Receivable/Payable leg gets the allocation pointer.
        var allocBearingTypes = new HashSet<Guid>();
        // Either control account may be missing from the map. With neither present the set is
        // empty, and the check below always throws.
        if (accountsByType.TryGetValue("Receivable", out var recv)) allocBearingTypes.Add(recv.Id);
        if (accountsByType.TryGetValue("Payable",    out var pay))  allocBearingTypes.Add(pay.Id);

        var idx = new List<int>();
        for (var i = 0; i < lines.Count; i++)
        {
            // Lines whose account code is not in byCode are never counted, even if they were meant
            // as the control leg.
            if (byCode.TryGetValue(lines[i].AccountCode, out var acc) && allocBearingTypes.Contains(acc.Id))
                idx.Add(i);
        }
        // Exactly one match is required. For example, lines coded 1210 (Receivable) and 1010 give
        // idx [0], while two receivable lines or none throw CONTRA_ALLOC_LEG.
        if (idx.Count != 1)
            throw new TalroriaPostingException(
                "CONTRA_ALLOC_LEG",
                idx.Count == 0
                    ? $"{doc.DocType} carries a party and allocations but no line resolves to the Receivable/Payable control account."
                    : $"{doc.DocType} carries a party and allocations but {idx.Count} lines resolve to a Receivable/Payable control account — expected exactly one.");

        var j = idx[0];
        // Works on a copy, so the caller's line list and all other lines stay as they were.
        var attached = new List<JournalLine>(lines);
        // The with-expression replaces the matched line's party and allocations, and copies the
        // allocation tuples into a new list so the result does not share the caller's list.
        attached[j] = lines[j] with
        {
            PartyId     = party,
            Allocations = allocations.Select(a => (a.DocId, a.Amount)).ToList(),
        };
        return attached;
    }
}
