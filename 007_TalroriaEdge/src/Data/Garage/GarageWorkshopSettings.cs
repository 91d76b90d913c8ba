using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Data.Garage;

// The per-company workshop configuration: the mode (simple/full), the default materials account, the bays, and
// whether a work order locks its lines once work is completed. One app_setting row, key "garage.workshop"; every
// value inside is optional, with a default used while it is unset.
//
// The materials account is chosen by a person in this payload, so at save time it must be one that really exists
// and is an expense account.
internal static class GarageWorkshopSettings
{
    public const string SettingKey = "garage.workshop";
    /// <summary>
    /// This is the filter a chosen materials account must pass: an active, undeleted, non-group
    /// expense account of the company, excluding COGS types.
    /// </summary>
    private const string ExpenseAccount =
        """
        a.company_id = @CompanyId AND NOT a.is_deleted AND a.is_active AND NOT a.is_group AND a.root = 'EXPENSE'
        AND a.account_type IS DISTINCT FROM 'COGS'
        """;

    // The warranty window used when nothing is stored: a month.
    public const int DefaultWarrantyDays = 30;

    // Where the stored window stops: a larger stored value reads as the default.
    public const int MaxWarrantyDays = 365;

    // The JSON member names the values are stored under.
    public const string WarrantyDaysMember = "warrantyDays";
    /// <summary>
    /// These names are shared with the SQL in ReadAsync, so renaming one here also requires
    /// changing the query text.
    /// </summary>
    public const string LabourRateMember = "labourRatePerHour";
    public const string StandardLabourCostMember = "standardLabourCostPerHour";

    private const int MaxBays = 40;
    internal const string WarrantyExpenseCode = "6800";

    /// <summary>
    /// This is the settings as read, with defaults already applied. Bays and InactiveBays are
    /// always non-null lists when they come from ReadAsync.
    /// </summary>
    internal sealed record Stored(
        string Mode,
        string? MaterialsAccountCode,
        List<string>? Bays,
        bool LockAfterWorkCompleted = true,
        decimal? StandardLabourCost = null,
        decimal? LabourRate = null,
        int WarrantyDays = DefaultWarrantyDays,
        List<string>? InactiveBays = null);

    internal static async Task<Stored> ReadAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // Each jsonb_typeof guard turns a wrongly typed member into null instead of a cast error,
        // so one bad value falls back to its default and the rest still read. Warranty days are
        // read as numeric so that 14.5 or 1e6 can be seen and rejected below.
        var row = await conn.QueryFirstOrDefaultAsync<(string? Mode, string? Account, string? Bays, string? Locked,
            decimal? Standard, decimal? Rate, decimal? Warranty, string? InactiveBays)>(
            new CommandDefinition("""
                SELECT value->>'mode', value->>'materialsAccountCode',
                       CASE WHEN jsonb_typeof(value->'bays') = 'array' THEN (value->'bays')::text END,
                       value->>'lockAfterWorkCompleted',
                       CASE WHEN jsonb_typeof(value->'standardLabourCostPerHour') = 'number'
                            THEN (value->>'standardLabourCostPerHour')::numeric END,
                       CASE WHEN jsonb_typeof(value->'labourRatePerHour') = 'number'
                            THEN (value->>'labourRatePerHour')::numeric END,
                       CASE WHEN jsonb_typeof(value->'warrantyDays') = 'number' THEN (value->>'warrantyDays')::numeric END,
                       CASE WHEN jsonb_typeof(value->'inactiveBays') = 'array' THEN (value->'inactiveBays')::text END FROM app_setting
                WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
                """, new { CompanyId = companyId, Key = SettingKey }, tx, cancellationToken: ct));

        var bays = new List<string>();
        if (row.Bays is not null)
        {
            // A malformed array, or one holding non-strings, reads as no bays rather than failing
            // the whole read.
            try { bays = (JsonSerializer.Deserialize<List<string>>(row.Bays) ?? []).Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim()).ToList(); }
            catch (JsonException) { bays = []; }
        }

        var inactive = new List<string>();
        if (row.InactiveBays is not null)
        {
            try
            {
                // Off flags are kept only for names in the bay list just read. A flag left behind
                // for a removed or renamed bay therefore disappears on read, even if it is still
                // stored.
                inactive = (JsonSerializer.Deserialize<List<string>>(row.InactiveBays) ?? [])
                    .Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim())
                    .Where(b => bays.Contains(b, StringComparer.OrdinalIgnoreCase)).ToList();
            }
            catch (JsonException) { inactive = []; }
        }

        // Anything other than FULL, including a missing or unknown mode, reads as SIMPLE.
        var mode = string.Equals(row.Mode?.Trim(), "FULL", StringComparison.OrdinalIgnoreCase) ? "FULL" : "SIMPLE";
        var materialsCode = string.IsNullOrWhiteSpace(row.Account) ? null : row.Account.Trim();
        // Cost may be 0 but the rate must be above 0, the same bounds SaveAsync enforces. Any
        // other stored value reads as unset.
        var labourStandard = row.Standard is >= 0 ? row.Standard : null;
        var labourRate = row.Rate is > 0 ? row.Rate : null;
        // Only a whole number from 0 to 365 is kept. For example, 14 stays 14, while 14.5, -1 and
        // 400 all read as 30.
        var warrantyDays = row.Warranty is >= 0 and <= MaxWarrantyDays && decimal.Truncate(row.Warranty.Value) == row.Warranty
            ? (int)row.Warranty.Value : DefaultWarrantyDays;
        return new Stored(mode, materialsCode, bays, GarageJobEditLock.SettingOn(row.Locked), labourStandard, labourRate, warrantyDays, inactive);
    }

    // The default a new order's materials line uses: among the active expense accounts (COGS-type ones excluded),
    // 6900 first, then 5100, then the lowest code; null when there is none.
    internal static Task<(string Code, string Name)?> DefaultMaterialsAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct) => conn.QueryFirstOrDefaultAsync<(string Code, string Name)?>(
        new CommandDefinition("""
            SELECT a.code, a.name FROM account a
            WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND a.is_active AND NOT a.is_group AND a.root = 'EXPENSE'
            AND a.account_type IS DISTINCT FROM 'COGS'
            ORDER BY CASE a.code WHEN '6900' THEN 0 WHEN '5100' THEN 1 ELSE 2 END, a.code COLLATE "C"
            LIMIT 1
            """, new { CompanyId = companyId }, tx, cancellationToken: ct));

    // The account a warranty line would post to, when there is one. Null is a state to handle, not an error: the
    // company's chart may not hold this expense account.
    internal static async Task<string?> WarrantyExpenseAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // The warranty account must pass the same expense-account filter as a materials choice.
        // Null means code 6800 is absent or fails the filter.
        var ok = await ValidMaterialsAccountAsync(conn, tx, companyId, WarrantyExpenseCode, ct);
        return ok?.Code;
    }

    internal static Task<(string Code, string Name)?> ValidMaterialsAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string code, CancellationToken ct) => conn.QueryFirstOrDefaultAsync<(string, string)?>(
        new CommandDefinition($"""
            SELECT a.code, a.name FROM account a WHERE {ExpenseAccount} AND a.code = @Code
            """, new { CompanyId = companyId, Code = code.Trim() }, tx, cancellationToken: ct));

    internal static async Task<WorkshopSettingsDto> GetAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct,
        bool canSeeCost = false, bool canSeePrices = false)
    {
        var stored = await ReadAsync(conn, tx, companyId, ct);
        // The standard labour cost is echoed only to a caller who may see costs, the labour rate only to one who
        // may see prices.
        decimal? labour = canSeeCost ? stored.StandardLabourCost : null;
        // The same flags gate writes in SaveAsync, so a caller can never set a value it would not
        // be shown.
        decimal? rate = canSeePrices ? stored.LabourRate : null;
        if (stored.MaterialsAccountCode is { } code)
        {
            var name = await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition("SELECT name FROM account WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                    new { CompanyId = companyId, Code = code }, tx, cancellationToken: ct));
            // The name is null when the stored code no longer matches an undeleted account. The
            // code is still returned, with the fallback flag false.
            return new WorkshopSettingsDto(stored.Mode, code, name, false, stored.Bays, stored.LockAfterWorkCompleted, labour, rate, stored.WarrantyDays, stored.InactiveBays);
        }
        var fallback = await DefaultMaterialsAccountAsync(conn, tx, companyId, ct);
        // The fourth argument marks that the account shown is the computed default, not a stored
        // choice.
        return fallback is { } f
            ? new WorkshopSettingsDto(stored.Mode, f.Code, f.Name, true, stored.Bays, stored.LockAfterWorkCompleted, labour, rate, stored.WarrantyDays, stored.InactiveBays)
            : new WorkshopSettingsDto(stored.Mode, null, null, false, stored.Bays, stored.LockAfterWorkCompleted, labour, rate, stored.WarrantyDays, stored.InactiveBays);
    }

    internal static async Task<WorkshopSettingsDto> SaveAsync(
        NpgsqlConnection conn, Guid companyId, Guid userId, UpdateWorkshopSettingsRequest req, CancellationToken ct,
        bool canSeeCost = false, bool canSeePrices = false)
    {
        var patch = new Dictionary<string, object?>();
        var remove = new List<string>();
        // Mode is matched case-insensitively and stored uppercase.
        if (req.Mode is not null)
        {
            var mode = req.Mode.Trim().ToUpperInvariant();
            if (mode is not ("SIMPLE" or "FULL"))
                throw WorkshopException.Invalid("MODE_INVALID", "Mode must be SIMPLE or FULL.");
            patch["mode"] = mode;
        }
        if (req.MaterialsAccountCode is not null)
        {
            if (string.IsNullOrWhiteSpace(req.MaterialsAccountCode))
                remove.Add("materialsAccountCode"); // cleared: the fallback applies on read
            else
            {
                // The code is stored as the account row returns it, so surrounding spaces in the
                // request are not saved.
                var ok = await ValidMaterialsAccountAsync(conn, null, companyId, req.MaterialsAccountCode, ct);
                if (ok is not { } ac)
                    throw WorkshopException.Invalid("MATERIALS_ACCOUNT_INVALID", "Choose an expense account for workshop materials.");
                patch["materialsAccountCode"] = ac.Code;
            }
        }
        if (req.Bays is not null)
        {
            // Trim and drop blanks; a name that is in the list twice (case insensitive) is refused. Names are kept
            // as the user wrote them.
            var bays = new List<string>();
            foreach (var raw in req.Bays)
            {
                var name = (raw ?? "").Trim();
                if (name.Length == 0) continue;
                // The name length check reuses the bay-count constant, so the two limits move
                // together.
                if (name.Length > MaxBays)
                    throw WorkshopException.Invalid("BAY_NAME_INVALID", "A bay name can be at most 40 characters.");
                if (bays.Contains(name, StringComparer.OrdinalIgnoreCase))
                    throw WorkshopException.Invalid("BAY_NAME_DUPLICATE", $"The bay \"{name}\" is in the list twice.");
                bays.Add(name);
            }
            if (bays.Count > MaxBays)
                throw WorkshopException.Invalid("BAYS_TOO_MANY", $"A workshop can have at most {MaxBays} bays.");
            patch["bays"] = bays;
            // When bays are sent without off flags, the stored flags are narrowed to the new list.
            // A renamed bay comes back on.
            if (req.InactiveBays is null)
            {
                // Renaming or removing a bay purges its off flag: nothing else remembers that the old name was off.
                var current = await ReadAsync(conn, null, companyId, ct);
                patch["inactiveBays"] = (current.InactiveBays ?? []).Where(b => bays.Contains(b, StringComparer.OrdinalIgnoreCase)).ToList();
            }
        }
        if (req.InactiveBays is not null)
        {
            // The off flags are checked against the bay list being saved (the same save's list, or the stored
            // one): only real bays can be off, and only bays no open job still uses can be turned off.
            var bays = req.Bays is not null
                ? (List<string>)patch["bays"]!
                : (await ReadAsync(conn, null, companyId, ct)).Bays;
            var off = new List<string>();
            foreach (var raw in req.InactiveBays)
            {
                var name = (raw ?? "").Trim();
                if (name.Length == 0) continue;
                var match = bays.FirstOrDefault(b => string.Equals(b, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw WorkshopException.Invalid("BAY_UNKNOWN", $"The bay \"{name}\" is not in the bay list.");
                // The flag is stored with the bay list's spelling, not the request's, and
                // duplicates collapse to one.
                if (!off.Contains(match, StringComparer.OrdinalIgnoreCase)) off.Add(match);
            }
            // Only bays that are newly switched off are checked for open jobs. For example, with A
            // already off and a request for [A, B], only B is queried, so A stays off even if jobs
            // use it.
            var existing = await ReadAsync(conn, null, companyId, ct); // a bay already off is not checked again
            var alreadyOff = existing.InactiveBays ?? [];
            foreach (var bay in off.Where(b => !alreadyOff.Contains(b, StringComparer.OrdinalIgnoreCase)))
            {
                // This runs one query per newly switched-off bay. The first bay still in use
                // aborts the save before anything is written.
                var open = await MasterActive.OpenJobsInBayAsync(conn, null, companyId, bay, ct);
                if (open > 0) throw WorkshopException.Conflict("MASTER_IN_USE", MasterActive.BayInUse(bay, open));
            }
            patch["inactiveBays"] = off;
        }
        if (req.LockAfterWorkCompleted is { } locked)
            patch["lockAfterWorkCompleted"] = locked;
        // A clear flag wins over a value sent in the same request.
        if (req.StandardLabourCostPerHour is not null || req.ClearStandardLabourCost)
        {
            // Setting or clearing the standard labour cost needs the right to see costs.
            if (!canSeeCost)
                throw WorkshopException.Forbidden("Missing permission garage.prices.view and the right to see costs (both are needed for a labour cost).");
            if (req.ClearStandardLabourCost)
                remove.Add(GarageWorkshopSettings.StandardLabourCostMember);
            else
            {
                var rate = req.StandardLabourCostPerHour!.Value;
                // The round check rejects more than 4 decimals, so 12.3456 passes and 12.34567
                // fails.
                if (rate < 0 || rate > 99999999 || decimal.Round(rate, 4) != rate)
                    throw WorkshopException.Invalid("LABOUR_COST_INVALID", "The standard labour cost per hour must be 0 or more, with at most 4 decimals.");
                patch[GarageWorkshopSettings.StandardLabourCostMember] = rate;
            }
        }
        if (req.LabourRatePerHour is not null || req.ClearLabourRate)
        {
            // The labour rate is a price: setting it needs the right to see prices, so a user who may only see
            // costs cannot move it.
            if (!canSeePrices) throw WorkshopException.Forbidden("Missing permission garage.prices.view (needed to set the labour rate).");
            if (req.ClearLabourRate)
            {
                remove.Add(GarageWorkshopSettings.LabourRateMember);
            }
            else
            {
                var rate = req.LabourRatePerHour!.Value;
                // Zero is refused here, unlike the cost, because the read treats a rate of 0 or
                // less as unset.
                if (rate <= 0 || rate > 99999999 || decimal.Round(rate, 4) != rate)
                    throw WorkshopException.Invalid("LABOUR_RATE_INVALID", "The labour rate per hour must be more than 0, with at most 4 decimals.");
                patch[GarageWorkshopSettings.LabourRateMember] = rate;
            }
        }
        if (req.WarrantyDays is { } days)
        {
            // 0 is a valid value, and the message describes it as never asking.
            if (days < 0 || days > MaxWarrantyDays)
                throw WorkshopException.Invalid("WARRANTY_DAYS_INVALID", $"Warranty days must be a whole number from 0 to {MaxWarrantyDays} (0 = never ask).");
            patch[GarageWorkshopSettings.WarrantyDaysMember] = days;
        }
        // A request that sets nothing writes nothing; otherwise one upsert applies the set members and removes the
        // cleared ones.
        if (patch.Count > 0 || remove.Count > 0)
            await UpsertAsync(conn, null, companyId, userId, patch, remove, ct);
        // The reply is read back after the write, filtered by the same permissions as the save.
        return await GetAsync(conn, null, companyId, ct, canSeeCost, canSeePrices);
    }

    // One bay's off flag: read the current flags, drop the name (matched case-insensitively, like every bay
    // comparison here), add it back when the bay is turned off, and write the array. No bay-name checks here.
    internal static async Task SetBayActiveAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, string bay, bool active, CancellationToken ct)
    {
        var current = await ReadAsync(conn, tx, companyId, ct);
        // A turned-off bay is appended with the caller's spelling and is not checked against the
        // bay list. ReadAsync drops it if no bay matches.
        var off = (current.InactiveBays ?? []).Where(b => !string.Equals(b, bay, StringComparison.OrdinalIgnoreCase)).ToList();
        if (!active) off.Add(bay);
        // Only the inactiveBays member is replaced. The other members are untouched by the merge.
        await UpsertAsync(conn, tx, companyId, userId, new Dictionary<string, object?> { ["inactiveBays"] = off }, [], ct);
    }

    // Internal write of the default materials account, without the request checks.
    internal static Task StoreMaterialsAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid userId, string code, CancellationToken ct)
        => UpsertAsync(conn, tx, companyId, userId, new Dictionary<string, object?> { ["materialsAccountCode"] = code.Trim() }, [], ct);

    /// <summary>
    /// The removals are applied before the merge, so a member both cleared and set in one call ends
    /// up set. On a first insert the patch alone becomes the value. A soft-deleted row is revived
    /// with only its old members that were not removed, plus the patch.
    /// </summary>
    private static Task UpsertAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid userId, Dictionary<string, object?> patch, List<string> remove, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Patch::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = (COALESCE(app_setting.value, '{}'::jsonb) - @Remove::text[]) || EXCLUDED.value,
                is_deleted = false, updated_by = EXCLUDED.updated_by
            """, new
        {
            CompanyId = companyId, Key = SettingKey, Patch = JsonSerializer.Serialize(patch, WebJson),
            UserId = userId, Remove = remove.ToArray(),
        }, tx, cancellationToken: ct));

    /// <summary>
    /// The patch keys are written as given, so they must already be the stored member names that
    /// ReadAsync queries.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
}
