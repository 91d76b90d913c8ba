/*
 * Serves a cashier's day close over one route, with GET to read it and POST to close it. GET
 * checks the entitlement gate and rights, resolves the day from the garage clock, and loads live
 * per-mode totals through GarageDayClose.LoadAsync. It then reads the latest stored close per
 * cashier from audit_log and flags whether the books have moved since. POST follows the same path
 * inside a transaction, under an advisory lock per company, cashier and day. It checks the typed
 * counts against what is expected and may post a journal voucher for variance. It then appends a
 * new audit_log row whose JSON carries modes and journals, and a later row for the same cashier
 * and day is what counts as a reopen.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using NpgsqlTypes;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// The end of a day's work at the counter: counting the drawer, settling what each payment mode brought in, and keeping
/// one closed record a till can be reconciled against.
public static class GarageDayCloseApi
{
    /// <summary>
    /// Tag on audit_log rows: ClosesAsync filters on it and PostCoreAsync writes it, so both read
    /// the same constant.
    /// </summary>
    public const string Event = "garage.day.close";
    public const string Entity = "garage.day-close";
    /// <summary>
    /// Key of the app_setting row whose JSON SettingsAsync reads for tolerance, posting and account
    /// code.
    /// </summary>
    public const string SettingKey = "garage.dayClose";

    /// <summary>
    /// Holder may close an already-closed day again, which is how a reopen happens, and may see
    /// every cashier.
    /// </summary>
    public const string ManagerKey = "settings.amend";
    public const string CollectKey = "garage.collect";
    public const string AccountingView = "accounting.view";
    public const string AccountingSubmit = "accounting.submit";
    /// <summary>
    /// Applies to the trimmed note and is checked before any connection is opened.
    /// </summary>
    const int MaxNote = 500;
    /// <summary>Where cash-short/over is coded when the company has not chosen one.</summary>
    internal const string DefaultVarianceAccount = "5910";

    /// <summary>
    /// Web defaults write camelCase names, which is the casing Parse, Meta and ParseJournals look
    /// up in stored rows.
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>An opening float past this is a typo, not a day in the drawer.</summary>
    internal const decimal MaxFloat = 100_000_000m;

    /// <summary>
    /// Indexed directly when building narrations, so every kind that reaches a variance line needs
    /// an entry here.
    /// </summary>
    static readonly Dictionary<string, string> ModeWords = new()
    {
        ["CASH"] = "cash", ["CARD"] = "card", ["BANK"] = "bank transfer", ["CHEQUE"] = "cheque",
    };

    /// <summary>
    /// Both verbs share one path and are told apart only by HTTP method.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/day-close", GetAsync);
        api.MapPost("/garage/day-close", PostAsync);
    }

    /// <summary>
    /// Passes a null clock so the core builds the garage's own; openingFloat goes through as a
    /// typed override.
    /// </summary>
    public static Task<IResult> GetAsync(
        string? date, string? scope, decimal? openingFloat, IEntitlements ent, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
        => GetCoreAsync(date, scope, ent, db, rs, clockOverride: null, ct, openingFloat);

    public static Task<IResult> PostAsync(
        GarageDayCloseRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope rs,
        IPostingEngine posting, CancellationToken ct)
        => PostCoreAsync(req, ent, db, rs, posting, clockOverride: null, ct);

    /// <summary>
    /// AccountingView is the one right here that MayClose lacks, so a view-only accountant can read
    /// a day but not close it.
    /// </summary>
    static bool MayView(TalroriaUser u)
        => u.Has(CollectKey) || u.Has(AccountingView) || u.Has(AccountingSubmit) || u.Has(ManagerKey);

    static bool MayClose(TalroriaUser u) => u.Has(CollectKey) || u.Has(AccountingSubmit) || u.Has(ManagerKey);

    /// <summary>A manager or the accountant sees the whole company's day; a cashier sees only their own.</summary>
    static bool MaySeeAll(TalroriaUser u) => u.Has(ManagerKey) || u.Has(AccountingView);

    /// <summary>
    /// This one format is the stored "date", the match in ClosesAsync's data-&gt;&gt;'date', the
    /// lock key and the journal Ref, so it must not vary by culture.
    /// </summary>
    static string Day(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// One row gives base currency, its decimals and the raw setting; QuerySingleAsync throws if
    /// the company row is absent.
    /// </summary>
    internal static async Task<DayCloseSettings> SettingsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        var row = await conn.QuerySingleAsync<(string? Base, short? Decimals, string? Setting)>(new CommandDefinition(
            "SELECT btrim(c.base_currency), cur.decimals,\r\n" +
            "       (SELECT s.value::text FROM app_setting s WHERE s.company_id = c.id AND s.key = @Key AND NOT s.is_deleted)\r\n" +
            "FROM company c LEFT JOIN currency cur ON btrim(cur.code) = btrim(c.base_currency) AND NOT cur.is_deleted\r\n" +
            "WHERE c.id = @C",
            new { C = companyId, Key = SettingKey }, tx, cancellationToken: ct));

        // Defaults used when no setting exists or a key is missing or of the wrong type.
        decimal tolerance = 0m;
        bool postVariance = true;
        string account = DefaultVarianceAccount;
        // Each key is taken only if its JSON type matches, so {"tolerance":"5"} leaves tolerance
        // at 0, and a non-object root keeps all defaults.
        if (row.Setting is { } raw)
        using (JsonDocument doc = JsonDocument.Parse(raw))
        {
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("tolerance", out var t) && t.ValueKind == JsonValueKind.Number) tolerance = t.GetDecimal();
                if (root.TryGetProperty("postVariance", out var p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False) postVariance = p.GetBoolean();
                if (root.TryGetProperty("accountCode", out var a) && a.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(a.GetString()))
                    account = a.GetString()!.Trim();
            }
        }
        // With no base currency or no currency row this falls back to AED and 2 decimals; a
        // negative tolerance such as -3 is clamped to 0.
        return new DayCloseSettings(row.Base ?? "AED", row.Decimals ?? 2,
            Math.Max(0m, tolerance), postVariance, account);
    }

    /// <summary>
    /// Live figures before any count, so counted and variance are null; Math.Round on decimal
    /// rounds half to even, e.g. 2.345 at 2 decimals gives 2.34.
    /// </summary>
    static GarageDayCloseModeDto Live(DayCloseMode m, int decimals)
        => new(m.Kind, Math.Round(m.Collected, decimals), Math.Round(m.Refunds, decimals), Math.Round(m.Expected, decimals), null, null,
            Math.Round(m.Out, decimals), Math.Round(m.Opening, decimals));

    /// Reads the modes a stored close carries. Older rows have no Out/Opening and read as zero.
    static IReadOnlyList<StoredMode> Parse(string data)
    {
        // kind, collected, refunds, expected, counted and variance are required, and GetProperty
        // throws if one is absent; only out and opening may be missing.
        using var doc = JsonDocument.Parse(data);
        var list = new List<StoredMode>();
        if (doc.RootElement.TryGetProperty("modes", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
                list.Add(new(el.GetProperty("kind").GetString() ?? "", el.GetProperty("collected").GetDecimal(),
                    el.GetProperty("refunds").GetDecimal(), el.GetProperty("expected").GetDecimal(),
                    el.GetProperty("counted").GetDecimal(), el.GetProperty("variance").GetDecimal(),
                    el.TryGetProperty("out", out var o) && o.ValueKind == JsonValueKind.Number ? o.GetDecimal() : 0m,
                    el.TryGetProperty("opening", out var op) && op.ValueKind == JsonValueKind.Number ? op.GetDecimal() : 0m));
        }
        return list;
    }

    /// <summary>
    /// An absent or wrongly typed key reads as false, null or 0.
    /// </summary>
    static (bool Reopen, string? Note, int Receipts) Meta(string data)
    {
        using var doc = JsonDocument.Parse(data);
        var root = doc.RootElement;
        return (root.TryGetProperty("reopen", out var r) && r.ValueKind == JsonValueKind.True,
                root.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null,
                root.TryGetProperty("receipts", out var rc) && rc.ValueKind == JsonValueKind.Number ? rc.GetInt32() : 0);
    }

    /// <summary>
    /// Journals a close carries; POST also uses them to learn what earlier closes of the same day
    /// already booked per kind.
    /// </summary>
    static List<GarageDayCloseJournalDto> ParseJournals(string data)
    {
        using var doc = JsonDocument.Parse(data);
        var list = new List<GarageDayCloseJournalDto>();
        if (doc.RootElement.TryGetProperty("journals", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
                list.Add(new GarageDayCloseJournalDto(el.GetProperty("docId").GetGuid(), el.GetProperty("docNo").GetString() ?? "",
                    el.GetProperty("lines").EnumerateArray().Select(l => new GarageDayCloseJournalLineDto(
                        l.GetProperty("kind").GetString() ?? "", l.GetProperty("amount").GetDecimal())).ToList()));
        }
        return list;
    }

    /// The account a mode settles into. A manager codes Card and Bank transfer to real bank accounts; until they do, the
    /// drawer goes to 1000, card to 1110 and everything else to 1100.
    static async Task<string> ModeAccountAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string kind, CancellationToken ct)
    {
        // Only an active, non-deleted payment mode linked to a non-deleted account counts;
        // otherwise the fallback applies, e.g. CHEQUE with no row gives 1100.
        var coded = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT a.code FROM payment_mode pm JOIN account a ON a.id = pm.account_id\r\n" +
            "WHERE pm.company_id = @C AND pm.code = @Kind AND pm.is_active AND NOT pm.is_deleted AND NOT a.is_deleted",
            new { C = companyId, Kind = kind }, tx, cancellationToken: ct));
        return coded ?? kind switch { "CASH" => "1000", "CARD" => "1110", _ => "1100" };
    }

    static async Task<List<CloseRow>> ClosesAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, DateOnly day, Guid? cashier, CancellationToken ct)
    {
        // DISTINCT ON entity_id, ordered by at DESC and then id DESC, keeps only the latest close
        // per cashier; a null cashier returns one row for each cashier who closed that day.
        var rows = await conn.QueryAsync<CloseRow>(new CommandDefinition(
            "SELECT DISTINCT ON (a.entity_id) a.id AS Id, a.at AS At, a.entity_id AS CashierId, COALESCE(NULLIF(u.full_name, ''), u.username) AS Cashier, a.data::text AS Data\r\n" +
            "FROM audit_log a LEFT JOIN app_user u ON u.id = a.entity_id\r\n" +
            "WHERE a.company_id = @C AND a.event = @Event AND NOT a.is_deleted AND a.data->>'date' = @Day\r\n" +
            "  AND (@Cashier::uuid IS NULL OR a.entity_id = @Cashier)\r\n" +
            "ORDER BY a.entity_id, a.at DESC, a.id DESC",
            new { C = companyId, Event, Day = Day(day), Cashier = cashier }, tx, cancellationToken: ct));
        return rows.ToList();
    }

    /// Whether the books have moved since a close was taken, so an accountant can see the count no longer matches.
    static bool Changed(IReadOnlyList<StoredMode> stored, DayCloseFacts live, int decimals)
        => stored.Any(s =>
        {
            // A mode present in the stored close but gone from live totals does not count as a
            // change.
            var now = live.Modes.FirstOrDefault(m => m.Kind == s.Kind);
            return now is not null && Math.Round(now.Expected, decimals) != s.Expected;
        })
           || live.Modes.Any(m => Math.Round(m.Expected, decimals) != 0m && stored.All(s => s.Kind != m.Kind));

    /// GET with the garage's clock swapped for a fixed one. Tests use this.
    internal static async Task<IResult> GetCoreAsync(
        string? date, string? scope, IEntitlements ent, NpgsqlDataSource db, RequestScope rs,
        GarageClock? clockOverride, CancellationToken ct, decimal? openingFloat = null)
    {
        // A non-null gate result is returned as is, before any user or database lookup.
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;

        var user = await rs.UserAsync(ct);
        if (user is null || !MayView(user))
            return ApiErrors.Forbidden($"Missing permission {CollectKey} (or an accounting right): the day close is for the cashier.");

        // Only "all", in any case and padding, widens the scope; any other value means the
        // caller's own day.
        var all = string.Equals(scope?.Trim(), "all", StringComparison.OrdinalIgnoreCase);
        if (all && !MaySeeAll(user))
            return ApiErrors.Forbidden("Only a manager or the accountant can see every cashier's day.");

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(rs, ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var clock = clockOverride ?? await GarageClock.CreateAsync(conn, null, companyId, ct: ct);

        // With no date the day is today on the garage clock; past days are allowed and future ones
        // refused.
        var day = clock.Today;
        if (!string.IsNullOrWhiteSpace(date) && !DateOnly.TryParseExact(date.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            return GarageErrors.Validation("DATE_INVALID", "date must be written yyyy-MM-dd.");
        if (day > clock.Today) return GarageErrors.Validation("DATE_FUTURE", "That day has not come yet.");

        var cfg = await SettingsAsync(conn, null, companyId, ct);
        var currency = cfg.Currency;
        var decimals = cfg.Decimals;
        var tolerance = cfg.Tolerance;
        // A null cashier is passed to LoadAsync and ClosesAsync for the company-wide view.
        Guid? cashier = all ? null : userId;
        // Range is 0 to MaxFloat, both ends inclusive; a null float skips the check.
        if (openingFloat is { } typedFloat && (typedFloat < 0 || typedFloat > MaxFloat))
            return GarageErrors.Validation("FLOAT_INVALID", $"The opening float must be between 0 and {MaxFloat.ToString("0", CultureInfo.InvariantCulture)}.");
        // A default float is looked up only for a single cashier; the company-wide view shows 0.
        var defaultFloat = cashier is { } cashierId
            ? await GarageDayClose.DefaultOpeningFloatAsync(conn, null, companyId, day, cashierId, ct)
            : 0m;
        DayCloseFacts facts = await GarageDayClose.LoadAsync(conn, null, companyId, day, currency, cashier, allBranches, allowed, ct, openingFloat);

        var closes = new List<GarageDayCloseRecordDto>();
        // Each close is recomputed with the cash opening float it stored, so Changed compares like
        // with like; rows with no opening use 0.
        foreach (var row in await ClosesAsync(conn, null, companyId, day, cashier, ct))
        {
            var stored = Parse(row.Data);
            var dp = await GarageDayClose.LoadAsync(conn, null, companyId, day, currency, row.CashierId, allBranches,
                allowed, ct, stored.FirstOrDefault(s => s.Kind == "CASH")?.Opening ?? 0m);
            var (reopen, note, receipts) = Meta(row.Data);
            // The timestamp is treated as UTC and written in round-trip "o" format.
            closes.Add(new GarageDayCloseRecordDto(row.CashierId, row.Cashier ?? "",
                new DateTimeOffset(DateTime.SpecifyKind(row.At, DateTimeKind.Utc)).ToString("o", CultureInfo.InvariantCulture),
                reopen, note, receipts,
                stored.Select(s => new GarageDayCloseModeDto(s.Kind, s.Collected, s.Refunds, s.Expected, s.Counted, s.Variance, s.Out, s.Opening)).ToList(),
                Changed(stored, dp, decimals),
                null, null, ParseJournals(row.Data)));
        }

        // Closed and CanClose apply only to the caller's own scope; CanClose needs a close right
        // and either no close yet or ManagerKey.
        var result = new GarageDayCloseDto(Day(day), Day(clock.Today), all ? "all" : "mine", currency, decimals,
            facts.Receipts, facts.Refunds, Math.Round(facts.Other, decimals),
            facts.Modes.Select(m => Live(m, decimals)).ToList(), closes,
            Closed: !all && closes.Count > 0, CanClose: !all && MayClose(user) && (closes.Count == 0 || user.Has(ManagerKey)),
            CanReopen: user.Has(ManagerKey), CanSeeAll: MaySeeAll(user), Tolerance: tolerance, PostVariance: cfg.PostVariance,
            OpeningFloat: Math.Round(facts.Modes.FirstOrDefault(m => m.Kind == "CASH")?.Opening ?? 0m, decimals),
            OpeningFloatDefault: Math.Round(defaultFloat, decimals));
        return Results.Ok(result);
    }

    /// POST with the garage's clock swapped out. Tests use this; production passes null.
    internal static async Task<IResult> PostCoreAsync(
        GarageDayCloseRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope rs,
        IPostingEngine posting, GarageClock? clockOverride, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;

        var user = await rs.UserAsync(ct);
        if (user is null || !MayClose(user))
            return ApiErrors.Forbidden($"Missing permission {CollectKey} (or an accounting right): closing the day is for the cashier.");

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(rs, ct);
        // A null request or note is read as an empty note.
        var note = (req?.Note ?? "").Trim();
        if (note.Length > MaxNote) return GarageErrors.Validation("NOTE_TOO_LONG", $"A note can be at most {MaxNote} characters; this one is {note.Length}.");

        await using var conn = await db.OpenConnectionAsync(ct);
        // The lock, the existing-close check and the audit insert share this transaction; every
        // early return disposes it, which rolls back and releases the lock.
        await using var tx = await conn.BeginTransactionAsync(ct);
        var clock = clockOverride ?? await GarageClock.CreateAsync(conn, tx, companyId, ct: ct);

        var day = clock.Today;
        if (!string.IsNullOrWhiteSpace(req?.Date)
            && !DateOnly.TryParseExact(req.Date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            return GarageErrors.Validation("DATE_INVALID", "date must be written yyyy-MM-dd.");
        if (day > clock.Today) return GarageErrors.Validation("DATE_FUTURE", "That day has not come yet.");

        // Transaction-scoped lock per company, user and day: two simultaneous closes run one after
        // the other, so the second sees the first's row and is handled as a reopen.
        await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_xact_lock(hashtextextended(@Key, 0))",
            new { Key = $"daycl:{companyId}:{userId}:{Day(day)}" }, tx, cancellationToken: ct));

        // Only this user's own close for the day decides whether this is a reopen, and a reopen
        // needs ManagerKey.
        var existing = await ClosesAsync(conn, tx, companyId, day, userId, ct);
        bool reopen = existing.Count > 0;
        if (reopen && !user.Has(ManagerKey))
            return ApiErrors.Forbidden($"Your day for {Day(day)} is already closed. A manager must reopen it (missing permission {ManagerKey}).");

        var cfg = await SettingsAsync(conn, tx, companyId, ct);
        var currency = cfg.Currency;
        var decimals = cfg.Decimals;
        var tolerance = cfg.Tolerance;

        if (req?.OpeningFloat is { } typedFloat && (typedFloat < 0 || typedFloat > MaxFloat))
            return GarageErrors.Validation("FLOAT_INVALID", $"The opening float must be between 0 and {MaxFloat.ToString("0", CultureInfo.InvariantCulture)}.");

        var facts = await GarageDayClose.LoadAsync(conn, tx, companyId, day, currency, userId, allBranches,
            allowed, ct, req?.OpeningFloat);
        // Kinds from facts.Modes are looked up here by indexer, so each must be one of these four
        // keys.
        var counted = new Dictionary<string, decimal?>
        {
            ["CASH"] = req?.Counted?.Cash, ["CARD"] = req?.Counted?.Card, ["BANK"] = req?.Counted?.Bank, ["CHEQUE"] = req?.Counted?.Cheque,
        };

        var modes = new List<GarageDayCloseModeDto>();
        var variances = new List<decimal>();
        foreach (var mode in facts.Modes)
        {
            // Expected is rounded half to even, while the count below rounds half away from zero.
            var expected = Math.Round(mode.Expected, decimals);
            var typed = counted[mode.Kind];
            // A count may be left out only when expected is zero; it then counts as 0, e.g. CARD
            // expected 0.00 with no entry.
            if (typed is null && expected != 0m) return GarageErrors.Validation("COUNT_MISSING", $"Enter what you counted in {mode.Kind.ToLowerInvariant()} (expected {expected.ToString("0.00", CultureInfo.InvariantCulture)}).");
            // On a null count this pattern is false, so only a typed negative is refused.
            if (typed is < 0) return GarageErrors.Validation("COUNT_NEGATIVE", "A counted amount cannot be negative.");

            var counted2 = Math.Round(typed ?? 0m, decimals, MidpointRounding.AwayFromZero);
            var variance = GarageDayClose.Variance(counted2, expected, decimals);
            variances.Add(variance);
            modes.Add(new GarageDayCloseModeDto(mode.Kind, Math.Round(mode.Collected, decimals), Math.Round(mode.Refunds, decimals),
                expected, counted2, variance, Math.Round(mode.Out, decimals), Math.Round(mode.Opening, decimals)));
        }
        // The tolerance check is left to NeedsNote; a non-empty note is enough to pass.
        if (GarageDayClose.NeedsNote(variances, tolerance) && note.Length == 0)
            return GarageErrors.Validation("NOTE_REQUIRED", "The count differs from what is expected. Write a short note to say why.");

        // Journals of the latest close are carried forward, and booked sums their amounts per kind
        // so VarianceToPost sees what earlier closes of the day already posted.
        var journals = existing.Count > 0 ? ParseJournals(existing[0].Data) : new List<GarageDayCloseJournalDto>();
        var booked = journals.SelectMany(j => j.Lines).GroupBy(l => l.Kind).ToDictionary(g => g.Key, g => g.Sum(l => l.Amount));
        GarageDayCloseJournalDto? posted = null;
        if (cfg.PostVariance)
        {
            var toPost = GarageDayClose.VarianceToPost(
                modes.Select(m => (m.Kind, m.Variance ?? 0m, booked.GetValueOrDefault(m.Kind))), tolerance, decimals);
            if (toPost.Count > 0)
            {
                // A posting failure ends the request before any audit row is written.
                var (journal, failure) = await PostVarianceAsync(conn, tx, db, companyId, userId, user.Username, day, cfg, toPost, posting, ct);
                if (failure is not null) return failure;
                posted = journal!;
                journals.Add(journal!);
            }
        }

        // The stored shape is what Parse, Meta, ParseJournals and ClosesAsync's date filter read
        // back; First requires the facts to carry a CASH mode.
        var data = JsonSerializer.Serialize(new { date = Day(day), reopen, note = note.Length == 0 ? null : note,
            receipts = facts.Receipts, refunds = facts.Refunds, openingFloat = Math.Round(facts.Modes.First(m => m.Kind == "CASH").Opening, decimals),
            modes, journals }, Web);
        // entity_id holds the cashier's id, which ClosesAsync groups on; clock_timestamp records
        // the actual insert time, returned for the response.
        var at = await conn.ExecuteScalarAsync<DateTime>(new CommandDefinition(
            "INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by, at)\r\n" +
            "VALUES (@C, @U, @Event, @Entity, @U, @Data::jsonb, @U, clock_timestamp())\r\nRETURNING at",
            new { C = companyId, U = userId, Event, Entity, Data = data }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        // ChangedSince is false because the count was just taken; JournalDocId refers only to a
        // journal posted by this request, while Journals lists all of them.
        return Results.Json(new GarageDayCloseRecordDto(userId, user.Username,
            new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc)).ToString("o", CultureInfo.InvariantCulture),
            reopen, note.Length == 0 ? null : note, facts.Receipts, modes, ChangedSince: false,
            JournalDocId: posted?.DocId, JournalNo: posted?.DocNo, Journals: journals), statusCode: StatusCodes.Status201Created);
    }

    /// Posts the cash short and over as a journal voucher, through the same engine and the same rules as any other one.
    static async Task<(GarageDayCloseJournalDto? Journal, IResult? Failure)> PostVarianceAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, NpgsqlDataSource db, Guid companyId, Guid userId, string cashier,
        DateOnly day, DayCloseSettings cfg, IReadOnlyList<(string Kind, decimal Variance)> toPost,
        IPostingEngine posting, CancellationToken ct)
    {
        // The short/over account must exist for the company and be active, not deleted and not a
        // group.
        var codeExists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM account WHERE company_id = @C AND code = @Code AND NOT is_deleted AND NOT is_group AND is_active)",
            new { C = companyId, Code = cfg.AccountCode }, tx, cancellationToken: ct));
        if (!codeExists)
            return (null, GarageErrors.Validation("VARIANCE_ACCOUNT_MISSING",
                $"The cash short/over account {cfg.AccountCode} was not found. Pick one in Settings > Workshop > Advanced, or switch posting of cash short/over off."));

        var lines = new List<DocSubmitLine>();
        var narrations = new List<string>();
        // A negative variance is a short: debit the short/over account and credit the mode's
        // account; e.g. CASH -12.50 with defaults gives Dr 5910 12.50, Cr 1000 12.50, and a
        // positive one reverses the sides.
        foreach (var (kind, short_) in toPost)
        {
            var account = await ModeAccountAsync(conn, tx, companyId, kind, ct);
            var amount = Math.Abs(short_);
            // Format keeps at least two decimals and up to six, and the amount is always written
            // unsigned with "short" or "over".
            var narration = $"Day close {Day(day)} {cashier}: {ModeWords[kind]} {(short_ < 0 ? "short" : "over")} {amount.ToString("0.00####", CultureInfo.InvariantCulture)}";
            narrations.Add(narration);
            var (debit, credit) = short_ < 0 ? (cfg.AccountCode, account) : (account, cfg.AccountCode);
            lines.Add(new DocSubmitLine() { AccountCode = debit, Debit = amount, Credit = 0m, Narration = narration });
            lines.Add(new DocSubmitLine() { AccountCode = credit, Debit = 0m, Credit = amount, Narration = narration });
        }

        // Voucher is dated on the close day and referenced DAYCLOSE-yyyy-MM-dd; its notes join
        // each line's narration.
        var submit = new DocSubmitRequest(lines, null, null, null, null, null, null, null, null,
            Ref: $"DAYCLOSE-{Day(day)}", Date: Day(day),
            Notes: string.Join("; ", narrations));
        // Submitted as a "JV" through the same internal journal path as other vouchers; a failure
        // result is passed back unchanged.
        var (result, failure) = await DocsApi.SubmitJournalForInternalAsync("JV", submit, companyId, userId, db, posting, ct);
        if (failure is not null) return (null, failure);
        // Lines keep the signed variance per kind, which later closes of the same day sum as
        // already booked.
        return (new GarageDayCloseJournalDto(result!.DocId, result.DocNo,
            toPost.Select(p => new GarageDayCloseJournalLineDto(p.Kind, p.Variance)).ToList()), null);
    }

    /// What a close carries about one payment mode, with what it collected and paid out. Records closed before they
    /// carried Out and Opening read as zero.
    sealed record StoredMode(string Kind, decimal Collected, decimal Refunds, decimal Expected, decimal Counted,
                             decimal Variance, decimal Out = 0m, decimal Opening = 0m);
    /// <summary>
    /// Fields match the column aliases in ClosesAsync's query.
    /// </summary>
    sealed record CloseRow(Guid Id, DateTime At, Guid CashierId, string? Cashier, string Data);

    /// <summary>
    /// Resolved result of SettingsAsync: currency and decimals for rounding, plus the variance
    /// rules.
    /// </summary>
    internal sealed record DayCloseSettings(string Currency, int Decimals, decimal Tolerance, bool PostVariance, string AccountCode);
}
