using System.Data.Common;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// GET /api/garage/complaints, PUT /api/garage/complaints - the garage complaint
/// codes, stored per company under the garage.complaints setting key as one list.
///
/// The setting must hold an "items" array; a company where it is missing or not valid
/// falls back to the built-in 22-row list. A fallback list is what a GET shows until
/// somebody saves.
/// </summary>
public static partial class GarageComplaintsApi
{
    public const string SettingKey = "garage.complaints";

    // The fixed category set. A category outside the set is CATEGORY_INVALID.
    internal static readonly string[] Categories =
    {
        "ENGINE", "BRAKES", "AC", "ELECTRICAL", "BODY",
        "TYRES", "SUSPENSION", "TRANSMISSION", "SERVICE", "OTHER"
    };

    // One stored list's ceiling.
    private const int MaxItems = 300;

    /// <summary>
    /// The web defaults read and write camelCase property names, and reading ignores case.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new (JsonSerializerDefaults.Web);

    // The 22 built-in rows, in order.
    internal static readonly GarageComplaintDto[] Defaults =
    {
        new ("ENG-LIGHT", "Engine check light", "لمبة فحص المحرك مضاءة", "ENGINE", true),
        new ("ENG-NOISE", "Strange noise", "صوت غريب", "ENGINE", true),
        new ("ENG-HEAT", "Overheating", "ارتفاع حرارة المحرك", "ENGINE", true),
        new ("ENG-START", "Battery / not starting", "البطارية / لا تعمل السيارة", "ELECTRICAL", true),
        new ("ENG-OIL", "Oil leak", "تسريب زيت", "ENGINE", true),
        new ("ENG-SMOKE", "Smoke from exhaust", "دخان من العادم", "ENGINE", true),
        new ("ENG-POWER", "Low power / poor pickup", "ضعف في العزم", "ENGINE", true),
        new ("BRK-ISSUE", "Brake issue", "مشكلة في الفرامل", "BRAKES", true),
        new ("BRK-NOISE", "Brake noise", "صوت في الفرامل", "BRAKES", true),
        new ("AC-COOL", "AC not cooling", "المكيف لا يبرد", "AC", true),
        new ("AC-SMELL", "AC bad smell", "رائحة كريهة من المكيف", "AC", true),
        new ("ELC-FAULT", "Electrical fault", "عطل كهربائي", "ELECTRICAL", true),
        new ("ELC-LIGHTS", "Lights not working", "الأضواء لا تعمل", "ELECTRICAL", true),
        new ("SRV-DUE", "Service due", "موعد الصيانة", "SERVICE", true),
        new ("SRV-OIL", "Oil change", "تغيير الزيت", "SERVICE", true),
        new ("BODY-ACC", "Accident damage", "أضرار حادث", "BODY", true),
        new ("BODY-PAINT", "Paint / scratches", "دهان / خدوش", "BODY", true),
        new ("SUS-STEER", "Suspension / steering", "نظام التعليق / التوجيه", "SUSPENSION", true),
        new ("SUS-VIBR", "Vibration while driving", "اهتزاز أثناء القيادة", "SUSPENSION", true),
        new ("TRN-GEAR", "Gear problem", "مشكلة في ناقل الحركة", "TRANSMISSION", true),
        new ("TYR-ALIGN", "Tyre / alignment", "الإطارات / ضبط الزوايا", "TYRES", true),
        new ("TYR-PUNCT", "Puncture / flat tyre", "ثقب / إطار فارغ", "TYRES", true),
    };

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/complaints", GetAsync);
        api.MapPut("/garage/complaints", SaveAsync);
    }

    public static async Task<IResult> GetAsync(string? status, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        // With no status given, the default is "ALL", so inactive codes are listed too.
        var (st, bad) = MasterActive.ParseStatus(status, "ALL");
        if (bad is not null) return bad;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (items, isDefault) = await ReadStoredAsync(conn, null, companyId, ct);
        // The status filter runs after any fallback, so a filtered GET can show a subset of the
        // built-in rows while IsDefault stays true.
        return Results.Ok(new GarageComplaintListDto(MasterActive.Filter(items, st, i => i.IsActive).ToList(), isDefault));
    }

    /// <summary>
    /// The company's saved list - the fallback when the stored value is not an array or
    /// cannot be read (IsDefault = true) - plus the flag. A row missing its code or its
    /// English words is skipped.
    /// </summary>
    internal static async Task<(List<GarageComplaintDto> Items, bool IsDefault)> ReadStoredAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // The query returns the array as text only when "items" is an array. The rest of the value
        // object is never read here.
        var stored = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            // jsonb_typeof guards the cast - "items" can be any shape; only an array is read.
            """
            SELECT CASE WHEN jsonb_typeof(value->'items') = 'array' THEN (value->'items')::text END FROM app_setting
            WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
            """,
            new { CompanyId = companyId, Key = SettingKey }, transaction: tx, cancellationToken: ct));
        // Null covers three cases: no row for the company, a soft-deleted row, or an "items" value
        // that is not an array. All three fall back to the built-in list.
        if (stored is null)
            return (Defaults.ToList(), true);

        try
        {
            // A saved list whose rows are all dropped by the filter below comes back empty with
            // IsDefault false. It does not revert to the built-in list.
            var items = JsonSerializer.Deserialize<List<GarageComplaintDto>>(stored, WebJson) ?? [];
            return (items.Where(i => !string.IsNullOrWhiteSpace(i.Code) && !string.IsNullOrWhiteSpace(i.NameEn)).ToList(), false);
        }
        catch (JsonException)
        {
            return (Defaults.ToList(), true);
        }
    }

    /// <summary>
    /// The company's complaint codes (the stored list or the fallback), IsDefault dropped.
    /// </summary>
    internal static async Task<List<GarageComplaintDto>> ReadListAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct) =>
        (await ReadStoredAsync(conn, tx, companyId, ct)).Items;

    /// <summary>
    /// Set one code's active flag. Rows keep their order and their English/Arabic words;
    /// a code not in the list changes nothing.
    /// </summary>
    internal static async Task SetActiveAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        string code, bool active, CancellationToken ct)
    {
        var items = await ReadListAsync(conn, tx, companyId, ct);
        // A company still on the fallback gets the built-in list written as its own. After that,
        // IsDefault is false even when no code matched.
        var updated = items.Select(i =>
            string.Equals(i.Code, code, StringComparison.OrdinalIgnoreCase) ? i with { IsActive = active } : i).ToList();
        // The whole list is always rewritten. An unknown code stores the same rows unchanged.
        await StoreAsync(conn, tx, companyId, userId, updated, ct);
    }

    /// <summary>
    /// Replace the stored list wholly (app_setting.value merged with items, scoped to the
    /// company and the key). Other keys already in the value object are kept.
    /// </summary>
    private static Task StoreAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid userId,
        List<GarageComplaintDto> items, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, jsonb_build_object('items', @Items::jsonb), @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = COALESCE(app_setting.value, '{}'::jsonb) || EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
            """,
            new { CompanyId = companyId, Key = SettingKey, Items = JsonSerializer.Serialize(items, WebJson), UserId = userId },
            transaction: tx, cancellationToken: ct));

    [GeneratedRegex("^[A-Z0-9-]{1,20}$")]
    private static partial Regex CodePattern();

    public static async Task<IResult> SaveAsync(SaveGarageComplaintsRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        // A missing or null body reaches this check as a null request and is rejected here.
        if (req?.Items is null)
            return GarageErrors.Validation("ITEMS_REQUIRED", "items is required (the whole list, in order).");
        // The size limit is checked before any row is validated, so 301 rows are rejected even if
        // every row is valid.
        if (req.Items.Count > MaxItems)
            return GarageErrors.Validation("ITEMS_LIMIT", $"The list can hold {MaxItems} complaints at most.");

        // Validate every row before anything is written - the store is a whole-list replace.
        var clean = new List<GarageComplaintDto>();
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in req.Items)
        {
            // The code is trimmed and upper-cased before the pattern check, so " eng-oil " is
            // stored as "ENG-OIL". A null code becomes "", which fails the pattern's minimum of 1
            // character.
            var code = (it.Code ?? "").Trim().ToUpperInvariant();
            if (!CodePattern().IsMatch(code))
                return GarageErrors.Validation("CODE_INVALID", $"'{it.Code}': a code is 1 to 20 letters, digits or '-'.");
            // Duplicates are caught after normalising, so "eng-oil" and "ENG-OIL" in one request
            // are rejected as the same code.
            if (!seenCodes.Add(code))
                return GarageErrors.Validation("CODE_DUPLICATE", $"The code {code} is used twice.");

            var en = (it.NameEn ?? "").Trim();
            // Only the English length is checked here; the code was checked above.
            if (en.Length is < 1 or > 80)
                return GarageErrors.Validation("NAME_INVALID", $"{code}: the English words are required (80 characters at most).");
            // Blank Arabic words are stored as null rather than "", and null is allowed.
            var ar = string.IsNullOrWhiteSpace(it.NameAr) ? null : it.NameAr.Trim();
            if (ar is not null && ar.Length > 80)
                return GarageErrors.Validation("NAME_AR_INVALID", $"{code}: the Arabic words are 80 characters at most.");
            // A blank category is stored as null and allowed. Any other value must match the fixed
            // set after trimming and upper-casing, so "brakes" is accepted as "BRAKES".
            var category = string.IsNullOrWhiteSpace(it.Category) ? null : it.Category.Trim().ToUpperInvariant();
            if (category is not null && !Categories.Contains(category))
                return GarageErrors.Validation("CATEGORY_INVALID", $"{code}: the category must be one of {string.Join(", ", Categories)}.");

            // Only normalised values are stored, never the request's raw strings.
            clean.Add(new GarageComplaintDto(code, en, ar, category, it.IsActive));
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Read before the transaction opens, so it sees the list as it was before this save. A
        // company still on the fallback is compared against the 22 built-in rows, so switching off
        // a built-in code in the first save is audited.
        var before = (await ReadStoredAsync(conn, null, companyId, ct)).Items;
        await using var tx = await conn.BeginTransactionAsync(ct);
        await StoreAsync(conn, tx, companyId, userId, clean, ct);
        // One audit row per code whose active flag this save changed.
        foreach (var c in clean)
        {
            // Saved codes are upper-cased, but older stored rows may differ in case, so the match
            // ignores case. A code new in this save has no previous row and is never audited, and
            // a code dropped from the list is not audited either.
            var prev = before.FirstOrDefault(b => string.Equals(b.Code, c.Code, StringComparison.OrdinalIgnoreCase));
            if (prev is not null && prev.IsActive != c.IsActive)
                await MasterActive.AuditAsync(conn, tx, companyId, userId, "complaint", null, c.NameEn, prev.IsActive, c.IsActive, null, ct);
        }
        // The list write and its audit rows commit together. A failure in either one leaves the
        // stored list unchanged.
        await tx.CommitAsync(ct);
        // The response returns the normalised rows, not the request's raw ones.
        return Results.Ok(new GarageComplaintListDto(clean, false));
    }
}
