// Card Merchant Fees & Card Settlement endpoints. These read the merchant settings from the
// app_setting store ('payments.merchantFees') and the posted card movement from card_settlement.

using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class CardSettlementsApi
{
    public const string SettingKey = "payments.merchantFees";

    /// <summary>
    /// Sent to the client as the "defaults" field by GetSettingsAsync; nothing else in this file
    /// reads it, and LoadSettingsAsync takes its values from MerchantFee.ParseSettings, not from
    /// this text.
    /// </summary>
    private const string DefaultSettingsJson =
        """
        {"enabled":false,"cutoverDate":null,"accounts":{"feeExpense":"6505","feeVatInput":"1400","chargebackReceivable":"1130","settlementDifference":"6905","merchantReserve":"1160","accruedFees":"2400","unidentifiedReceipts":"2420","chargebackExpense":"6910","fxGainLoss":"4910"},
         "vat":{"taxCode":"SR5","recoverable":"FULL","partialPct":null,"requireAcquirerTrn":true},
         "tolerance":{"feeAbs":0.05,"feePct":0.5,"grossAbs":0,"dateWindowDays":4,"vatAbs":0.01},"monthEndAccrual":false,"fcySettlement":false,"maxSubsetCandidates":25,"profiles":[]}
        """;

    /// <summary>Reads the merchant settings inside the caller's transaction (so a settlement/reversal
    /// sees the settings version it re-verifies against). Returns the raw stored JSON too.</summary>
    internal static async Task<(MerchantFeeSettings Settings, string? Raw)> LoadSettingsAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct, NpgsqlTransaction? tx = null)
    {
        // A soft-deleted row counts as absent, so raw comes back null. Passing tx makes the read
        // see rows the caller's open transaction has written.
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = SettingKey }, tx, cancellationToken: ct));
        // Any errors ParseSettings reports are dropped here. The raw text is returned unchanged so
        // callers can echo or hash exactly what is stored.
        return (MerchantFee.ParseSettings(raw).Settings, raw);
    }

    // ── Settings ──────────────────────────────────────────────────────────────────

    public static async Task<IResult> GetSettingsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        Microsoft.Extensions.Configuration.IConfiguration cfg, CancellationToken ct)
    {
        // Gate returns a result only when the entitlement check fails. That result is returned at
        // once, before any connection is opened.
        if (Gate(ent) is { } blocked) return blocked;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // This read uses no transaction; the endpoint only reads.
        var (settings, raw) = await LoadSettingsAsync(conn, companyId, ct);
        // jsonb_agg over zero rows yields NULL. COALESCE turns that into '[]' so the Deserialize
        // below always gets valid JSON. A mode is listed only when it is active, not deleted, and
        // of one of the four kinds.
        var modesJson = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            """
            SELECT COALESCE(jsonb_agg(jsonb_build_object('id', pm.id, 'code', pm.code, 'name', pm.name, 'kind', pm.kind, 'accountCode', a.code) ORDER BY pm.display_order, pm.code), '[]'::jsonb)::text
            FROM payment_mode pm JOIN account a ON a.id = pm.account_id
            WHERE pm.company_id = @CompanyId AND NOT pm.is_deleted AND pm.is_active AND pm.kind IN ('CARD','WALLET','OTHER','BANK')
            """, new { CompanyId = companyId }, cancellationToken: ct));
        // "settings" is null when nothing is stored or the stored text is blank, which lets the
        // client fall back to "defaults". "readOnly" tells it whether saving is refused on this
        // edge.
        return Results.Ok(new Dictionary<string, object?>
        {
            ["enabled"] = settings.Enabled,
            ["readOnly"] = SystemJournal.IsBranchEdge(cfg),   // read-only on a branch edge
            ["settings"] = string.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<JsonElement>(raw),
            ["defaults"] = JsonSerializer.Deserialize<JsonElement>(DefaultSettingsJson),
            ["modes"] = JsonSerializer.Deserialize<JsonElement>(modesJson),
        });
    }

    public static async Task<IResult> SaveSettingsAsync(
        JsonElement body, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        Microsoft.Extensions.Configuration.IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } blocked) return blocked;
        // Writes are refused on a branch edge. The guard's result is returned as-is.
        if (SystemJournal.BranchEdgeGuard(cfg) is { } branchOnly) return branchOnly;
        // Anything other than a JSON object is rejected before parsing, so ParseSettings always
        // receives an object.
        if (body.ValueKind != JsonValueKind.Object)
            return ApiErrors.Validation("The settings must be a JSON object.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The client's raw text is what gets stored, not a re-serialized form of the parsed
        // settings. The audit hash is taken over this same text.
        var json = body.GetRawText();
        // Parse errors come first. The database checks below only run when parsing produced no
        // errors and the settings are enabled, so a disabled configuration is saved without
        // reference checks.
        var (parsed, errors) = MerchantFee.ParseSettings(json);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Validate that the referenced GL accounts, tax code, modes and parties exist — only when enabling.
        if (errors.Count == 0 && parsed.Enabled)
        {
            // Only feeExpense and settlementDifference must have an EXPENSE root. The other four
            // only need to be active posting accounts. unidentifiedReceipts, chargebackExpense and
            // fxGainLoss are not checked here.
            foreach (var (label, code, root) in new[]
            {
                ("feeExpense", parsed.Accounts.FeeExpense, "EXPENSE"),
                ("settlementDifference", parsed.Accounts.SettlementDifference, "EXPENSE"),
                ("feeVatInput", parsed.Accounts.FeeVatInput, (string?)null),
                ("chargebackReceivable", parsed.Accounts.ChargebackReceivable, (string?)null),
                ("merchantReserve", parsed.Accounts.MerchantReserve, (string?)null),
                ("accruedFees", parsed.Accounts.AccruedFees, (string?)null),
            })
            {
                // A null result is reported as "not an active posting account". Otherwise its Root
                // is compared with the required root.
                var acc = await SystemJournal.PostingAccountAsync(conn, companyId, code, ct);
                if (acc is null)
                    errors.Add($"Account {code} ({label}) is not an active posting account. Use \"Create standard accounts\" or pick another.");
                else if (root is not null && acc.Value.Root != root)
                    errors.Add($"Account {code} ({label}) must be an {root.ToLowerInvariant()} account.");
            }
            // This existence check is not filtered by company.
            var taxOk = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM tax_code WHERE code = @Code AND NOT is_deleted)",
                new { Code = parsed.VatTaxCode }, cancellationToken: ct));
            if (!taxOk) errors.Add($"Tax code {parsed.VatTaxCode} does not exist.");
            foreach (var profile in parsed.Profiles)
            {
                foreach (var mode in profile.ModeCodes)
                {
                    // Each listed mode code of each profile is checked separately, so one profile
                    // can add several errors.
                    var ok = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                        "SELECT EXISTS (SELECT 1 FROM payment_mode WHERE company_id = @CompanyId AND upper(code) = @Code AND NOT is_deleted)",
                        new { CompanyId = companyId, Code = mode }, cancellationToken: ct));
                    if (!ok) errors.Add($"Profile '{profile.Id}': payment mode {mode} does not exist.");
                }
                // A CLEARING profile must name a bank account. Any profile that names one,
                // whatever its clearing kind, must have it resolve to an active bank account. A
                // CLEARING profile with no bank code therefore always fails.
                if (profile.Clearing == "CLEARING" || profile.BankAccountCode is not null)
                {
                    if (profile.BankAccountCode is null ||
                        await SystemJournal.ResolveBankAsync(conn, companyId, profile.BankAccountCode, ct) is null)
                        errors.Add($"Profile '{profile.Id}': the bank account '{profile.BankAccountCode}' must be an active bank account linked to a GL account.");
                }
                // The acquirer party is matched case-insensitively on both sides, within the
                // company.
                if (profile.AcquirerPartyCode is not null)
                {
                    var ok = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                        "SELECT EXISTS (SELECT 1 FROM party WHERE company_id = @CompanyId AND upper(code) = upper(@Code) AND NOT is_deleted)",
                        new { CompanyId = companyId, Code = profile.AcquirerPartyCode }, cancellationToken: ct));
                    if (!ok) errors.Add($"Profile '{profile.Id}': acquirer {profile.AcquirerPartyCode} is not a party.");
                }
            }
        }
        // All collected messages are joined with spaces into a single validation response, and
        // nothing is written.
        if (errors.Count > 0)
            return ApiErrors.Validation(string.Join(" ", errors));
        // The previous stored text is read before the upsert so its hash can go into the audit
        // entry. If nothing was saved before, it hashes to "none".
        var (_, beforeRaw) = await LoadSettingsAsync(conn, companyId, ct);
        // The upsert clears is_deleted, so saving over a soft-deleted row brings it back. There is
        // always at most one row per company and key.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by) VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
            """, new { CompanyId = companyId, Key = SettingKey, Value = json, UserId = userId }, cancellationToken: ct));
        // The audit records short hashes of the before and after JSON plus the profile ids, not
        // the settings themselves.
        await audit.WriteAsync("card.fees.settings.changed", "settings", null,
            new { enabled = parsed.Enabled, before = Hash(beforeRaw), after = Hash(json), profiles = parsed.Profiles.Select(p => p.Id).ToArray() }, ct);
        return Results.Ok(new { saved = true, enabled = parsed.Enabled });

        // Takes the first 16 hex characters (8 bytes) of the SHA-256 of the UTF-8 text. A null
        // input gives "none".
        static string Hash(string? s) => s is null ? "none" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..16];
    }

    /// <summary>"Create standard accounts": creates the GL accounts the settings reference that are
    /// missing.</summary>
    public static async Task<IResult> CreateStandardAccountsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        Microsoft.Extensions.Configuration.IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } blocked) return blocked;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } branchOnly) return branchOnly;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The accounts come from the stored settings as parsed now. Codes saved by an earlier save
        // are what get created.
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        // Seven account codes, each with a fixed name and root. feeVatInput and fxGainLoss are not
        // created here.
        var wanted = new[]
        {
            (settings.Accounts.FeeExpense, "Merchant Fees", "EXPENSE"),
            (settings.Accounts.SettlementDifference, "Card Settlement Differences", "EXPENSE"),
            (settings.Accounts.ChargebackReceivable, "Card Chargebacks Receivable", "ASSET"),
            (settings.Accounts.MerchantReserve, "Card Acquirer Reserve", "ASSET"),
            (settings.Accounts.AccruedFees, "Accrued Expenses", "LIABILITY"),
            (settings.Accounts.UnidentifiedReceipts, "Unidentified Card Receipts", "LIABILITY"),
            (settings.Accounts.ChargebackExpense, "Card Chargeback Losses", "EXPENSE"),
        };
        var created = new List<string>();
        foreach (var (code, name, root) in wanted)
        {
            // ON CONFLICT DO NOTHING: never overwrites an existing account.
            var n = await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO account (company_id, code, name, root, is_group, account_type, is_system, is_active, updated_by)
                VALUES (@CompanyId, @Code, @Name, @Root, false, NULL, false, true, @UserId)
                ON CONFLICT (company_id, code) DO NOTHING
                """, new { CompanyId = companyId, Code = code, Name = name, Root = root, UserId = userId }, cancellationToken: ct));
            // ExecuteAsync returns the affected row count, which is 0 when the code already
            // exists. Only newly inserted codes are listed. If two settings share a code, the
            // second insert conflicts and the code appears once.
            if (n > 0) created.Add(code);
        }
        // The audit entry is written even when the list is empty.
        await audit.WriteAsync("card.fees.accounts.created", "settings", null, new { created }, ct);
        return Results.Ok(new { created });
    }

    /// <summary>Sale guard: a card sale that's part of a posted settlement line can only be
    /// voided/returned/amended through the settlement reversal. Checked inside the caller's tx.</summary>
    internal static async Task<IResult?> CheckDocNotSettledAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid docId, CancellationToken ct)
    {
        // Matches any live, non-deleted line of a non-deleted POSTED settlement tied to any
        // payment on the document. With several matches, LIMIT 1 without ORDER BY reports
        // whichever row comes first.
        var settlementNo = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT s.settlement_no FROM card_settlement_line l
            JOIN card_settlement s ON s.id = l.settlement_id
            JOIN doc_payment dp ON dp.id = l.doc_payment_id
            WHERE dp.doc_id = @DocId AND l.is_live AND NOT l.is_deleted AND s.status = 'POSTED' AND NOT s.is_deleted AND s.company_id = @CompanyId
            LIMIT 1
            """, new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        // Null means the caller may go on. Otherwise a CARD_SETTLED conflict names the settlement
        // that must be reversed first.
        return settlementNo is null ? null
            : ApiErrors.Conflict("CARD_SETTLED",
                $"The card payment of this document was settled with the acquirer in {settlementNo}. Reverse that settlement first, or issue a sales return.");
    }

    // ── Status (receivables + last settlement) ────────────────────────────────────

    public static async Task<IResult> StatusAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        Microsoft.Extensions.Configuration.IConfiguration cfg, CancellationToken ct)
    {
        if (Gate(ent) is { } blocked) return blocked;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        // cutoverDate is formatted invariantly as yyyy-MM-dd, or null when no cutover is set.
        return Results.Ok(new
        {
            enabled = settings.Enabled,
            branchEdge = SystemJournal.IsBranchEdge(cfg),
            cutoverDate = settings.CutoverDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            monthEndAccrual = settings.MonthEndAccrual,
            tolerance = settings.Tolerance,
            profiles = settings.Profiles.Select(p => new { p.Id, modes = p.ModeCodes, p.LagDays, clearing = p.Clearing, p.BankAccountCode, p.AcquirerPartyCode }),
        });
    }

    // ── Import-file template ──────────────────────────────────────────────────────

    public static IResult CsvTemplate()
    {
        // The sample row is consistent: gross 500.00 minus fee 11.00 minus vat 0.55 gives net
        // 488.45.
        const string csv =
            "date,auth,batch,terminal,scheme,cardType,origin,gross,fee,vat,net,type\n" +
            "2026-11-02,123456,B001,T001,VISA,CREDIT,DOMESTIC,500.00,11.00,0.55,488.45,SALE\n";
        return Results.Text(csv, "text/csv");
    }

    // ── Card payment pool ─────────────────────────────────────────────────────────

    /// <summary>Card/wallet payments on submitted sales documents that are not yet settled. Foreign
    /// currency payments are skipped (and counted) unless FCY settlement is enabled.</summary>
    internal static async Task<(List<PoolRow> Rows, int SkippedFcy)> PoolAsync(
        NpgsqlConnection conn, Guid companyId, Guid? modeId, DateOnly? cutover, PoolScope scopeKind,
        string baseCurrency, int decimals, CancellationToken ct, Guid[]? paymentIds = null,
        DateOnly? upTo = null, NpgsqlTransaction? tx = null)
    {
        // With modeId null, only payments whose mode is of kind CARD or WALLET qualify. With
        // modeId set, only that mode qualifies, whatever its kind. Document dates are bounded
        // inclusively by cutover and upTo. When paymentIds is non-null, only those payments are
        // considered. A payment drops out if it has a live line in a non-deleted settlement. For
        // FreeForNewSettlement that counts a settlement of any status. Otherwise only POSTED ones
        // count, and for UnsettledAsOfDate only those whose value date (or statement date) is on
        // or before upTo. Payments with a clearing-deducted chargeback in DEDUCTED, WON or LOST
        // are also removed.
        const string sql =
            """
            SELECT dp.id AS PaymentId, d.id AS DocId, d.doc_no AS DocNo, d.doc_type AS DocType, d.doc_date AS DocDate, dp.ref_no AS RefNo,
                   dp.amount AS PayAmount, d.fx_rate AS FxRate, d.currency AS Currency, d.branch_id AS BranchId, p.name AS PartyName, dp.mode_id AS ModeId
            FROM doc_payment dp
            JOIN doc d ON d.id = dp.doc_id
            LEFT JOIN party p ON p.id = d.party_id
            WHERE d.company_id = @CompanyId AND NOT dp.is_deleted AND NOT d.is_deleted AND d.status IN ('SUBMITTED','AMENDED')
              AND d.doc_type IN ('SI','POS','RV','ADR','SR')
              AND (@ModeId::uuid IS NULL OR dp.mode_id = @ModeId)
              AND (@ModeId::uuid IS NOT NULL OR dp.mode_id IN (SELECT pm.id FROM payment_mode pm WHERE pm.kind IN ('CARD','WALLET')))
              AND dp.mode_id IS NOT NULL
              AND (@Cutover::date IS NULL OR d.doc_date >= @Cutover::date)
              AND (@UpTo::date IS NULL OR d.doc_date <= @UpTo::date)
              AND (@Ids::uuid[] IS NULL OR dp.id = ANY(@Ids))
              AND NOT EXISTS (
                SELECT 1 FROM card_settlement_line l JOIN card_settlement s ON s.id = l.settlement_id
                WHERE l.doc_payment_id = dp.id AND l.is_live AND NOT l.is_deleted AND NOT s.is_deleted
                  AND (@AnyLive OR (s.status = 'POSTED' AND (@AsOf::date IS NULL OR COALESCE(s.value_date, s.statement_date) <= @AsOf::date))))
              AND NOT EXISTS (
                SELECT 1 FROM card_chargeback cb
                WHERE cb.doc_payment_id = dp.id AND cb.deduct_source = 'CLEARING' AND cb.status IN ('DEDUCTED','WON','LOST') AND NOT cb.is_deleted)
            ORDER BY d.doc_date, d.doc_no, dp.id
            """;
        // Dates are passed as midnight DateTime values. For UnsettledAsOfDate, upTo serves twice:
        // as the document-date ceiling and as the settlement as-of date.
        var rows = (await conn.QueryAsync<PoolRow>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            ModeId = modeId,
            Cutover = cutover?.ToDateTime(TimeOnly.MinValue),
            UpTo = upTo?.ToDateTime(TimeOnly.MinValue),
            Ids = paymentIds,
            AnyLive = scopeKind == PoolScope.FreeForNewSettlement,
            AsOf = scopeKind == PoolScope.UnsettledAsOfDate ? upTo?.ToDateTime(TimeOnly.MinValue) : null,
        }, tx, cancellationToken: ct))).AsList();
        // The FCY switch is read inside the same transaction as the pool query.
        var fcyAllowed = (await LoadSettingsAsync(conn, companyId, ct, tx)).Settings.FcySettlement;
        var pool = new List<PoolRow>();
        var skippedFcy = 0;
        foreach (var row in rows)
        {
            // The currency is trimmed and compared case-insensitively, so "usd " against base
            // "USD" is not FCY.
            row.IsFcy = !string.Equals(row.Currency.Trim(), baseCurrency, StringComparison.OrdinalIgnoreCase);
            // Foreign-currency payments are counted and left out of the pool unless FCY settlement
            // is on.
            if (row.IsFcy && !fcyAllowed)
            {
                skippedFcy++;
                continue;
            }
            // The base-currency amount is the payment times the document's rate, rounded to the
            // given decimals. For example, 100 × 3.6725 with 2 decimals gives 367.25. A sales
            // return (SR) stores it negated as −367.25, so returns reduce the pool total.
            var booked = MoneyMath.Round(row.PayAmount * row.FxRate, decimals);
            row.Booked = row.DocType == "SR" ? -booked : booked;
            pool.Add(row);
        }
        // Rows keep the SQL order of document date, document number, then payment id.
        return (pool, skippedFcy);
    }
}
