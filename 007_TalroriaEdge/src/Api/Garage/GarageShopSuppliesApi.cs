/*
 * Serves a garage's shop-supplies charge over three endpoints: reading and updating a per-company
 * setting kept as JSON under the "garage.consumables" key of app_setting, and appending a priced
 * shop-supplies line to a job's draft sales invoice. ReadRawAsync is the shared reader for the
 * settings display, the update's validation and the pricing of the line. PutAsync checks request
 * ranges, checks the combined new and stored values, then merges a JSON patch into the stored row.
 * AddAsync totals the draft's net lines, prices the charge in the company currency's decimals and
 * saves the changed draft through the shared draft-saving path.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Talroria.Contracts;
using Npgsql;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

public static class GarageShopSuppliesApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/consumables/settings", GetAsync);
        api.MapPut("/garage/consumables/settings", PutAsync);
        // The guid route constraints reject malformed ids before AddAsync runs.
        api.MapPost("/garage/jobs/{jobId:guid}/invoice-draft/{draftId:guid}/shop-supplies", AddAsync);
    }

    // The shop-supplies keys and the workshop account, read directly so 0 (= off) stays distinguishable from "unset".
    private static async Task<SettingRow> ReadRawAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // The jsonb_typeof checks turn a stored non-number, such as a quoted string, into null
        // instead of a cast error, and NULLIF with btrim turns a blank account code into null.
        const string sql = """
            SELECT value->>'shopSuppliesMode' AS Mode,
                   CASE WHEN jsonb_typeof(value->'shopSuppliesAmount') = 'number' THEN (value->>'shopSuppliesAmount')::numeric END AS Amount,
                   CASE WHEN jsonb_typeof(value->'shopSuppliesPct') = 'number' THEN (value->>'shopSuppliesPct')::numeric END AS Pct,
                   NULLIF(btrim(value->>'workshopAccountCode'), '') AS Account
            FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
            """;
        // With no matching row, every field is null, so callers treat the charge as NONE with no
        // amount or percentage.
        return await conn.QuerySingleOrDefaultAsync<SettingRow>(new CommandDefinition(sql, new { CompanyId = companyId, Key = "garage.consumables" }, cancellationToken: ct))
               ?? new SettingRow();
    }

    private static async Task<ConsumablesSettingsDto> ReadAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var s = await ReadRawAsync(conn, companyId, ct);
        // The account code and name shown come from GarageConsumablesApi.WorkshopAccountAsync, not
        // from the Account column read above.
        var account = await GarageConsumablesApi.WorkshopAccountAsync(conn, companyId, ct);
        return new ConsumablesSettingsDto(
            GarageShopSupplies.NormalizeMode(s.Mode) ?? "NONE",
            s.Amount,
            s.Pct,
            account?.Code,
            account?.Name);
    }

    public static async Task<IResult> GetAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Gate yields a result only when access is refused, and that result is returned unchanged.
        if (GarageAccess.Gate(ent) is { } g) return g;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await ReadAsync(conn, companyId, ct));
    }

    public static async Task<IResult> PutAsync(ConsumablesSettingsDto req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } g) return g;

        string? mode = null;
        // A null mode leaves the stored mode alone, while a non-null value that NormalizeMode
        // cannot map is rejected.
        if (req.ShopSuppliesMode is not null)
        {
            mode = GarageShopSupplies.NormalizeMode(req.ShopSuppliesMode);
            if (mode is null) return GarageErrors.Validation("MODE_INVALID", "Choose none, a fixed amount, a percentage of labour or a percentage of the invoice.");
        }
        // For example, 12.5 passes, 0 fails, and 12.34567 fails because rounding to 4 places gives
        // 12.3457.
        if (req.ShopSuppliesAmount is { } amt && (amt <= 0 || amt > 1_000_000m || decimal.Round(amt, 4) != amt))
            return GarageErrors.Validation("AMOUNT_INVALID", "The amount must be more than 0 and at most 1,000,000, with at most 4 decimals.");
        // For example, 7.5 passes and 7.125 fails, since rounding to 2 places gives 7.12 or 7.13,
        // not 7.125.
        if (req.ShopSuppliesPct is { } pct && (pct <= 0 || pct > 100 || decimal.Round(pct, 2) != pct))
            return GarageErrors.Validation("PERCENT_INVALID", "The percentage must be more than 0 and at most 100, with at most 2 decimals.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // New values merge into the row; fields left out stay as they are. The workshop account goes
        // away with an empty value and has to be a real, usable expense account when provided.
        var patch = new Dictionary<string, object?>();
        var remove = new List<string>();
        if (mode is not null) patch["shopSuppliesMode"] = mode;
        if (req.ShopSuppliesAmount is { } newAmt) patch["shopSuppliesAmount"] = newAmt;
        if (req.ShopSuppliesPct is { } newPct) patch["shopSuppliesPct"] = newPct;
        if (req.WorkshopAccountCode is not null)
        {
            // An empty or blank code removes the stored key, while a null code leaves it
            // untouched.
            if (string.IsNullOrWhiteSpace(req.WorkshopAccountCode)) remove.Add("workshopAccountCode");
            else
            {
                var account = await GarageWorkshopSettings.ValidMaterialsAccountAsync(conn, null, companyId, req.WorkshopAccountCode, ct);
                if (account is null) return GarageErrors.Validation("ACCOUNT_INVALID", "Choose an expense account that is not a group.");
                // The code saved is the one returned by the account lookup, not the raw request
                // text.
                patch["workshopAccountCode"] = account.Value.Code;
            }
        }

        // The effective setting after this save: the new values where given, the stored ones elsewhere.
        // A fixed amount or a percentage with nothing behind it cannot be saved, because the line would
        // be worth 0 every time.
        var stored = await ReadRawAsync(conn, companyId, ct);
        var effMode = mode ?? GarageShopSupplies.NormalizeMode(stored.Mode) ?? "NONE";
        // For example, a request setting FIXED with no amount over a stored null amount gives
        // null, which is not > 0, so AMOUNT_REQUIRED is returned and nothing is written. Choosing
        // NONE skips both checks.
        if (effMode == "FIXED" && (req.ShopSuppliesAmount ?? stored.Amount) is not > 0)
            return GarageErrors.Validation("AMOUNT_REQUIRED", "Type the amount to add to each invoice.");
        if (effMode is "PCT_LABOUR" or "PCT_INVOICE" && (req.ShopSuppliesPct ?? stored.Pct) is not > 0)
            return GarageErrors.Validation("PERCENT_REQUIRED", "Type the percentage to add to each invoice.");

        // With nothing to patch or remove, no write happens and the current settings are still
        // returned. On conflict, the listed keys are removed first and the patch is then overlaid,
        // which also revives a soft-deleted row.
        if (patch.Count > 0 || remove.Count > 0)
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO app_setting (company_id, key, value, updated_by)
                VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
                ON CONFLICT (company_id, key) DO UPDATE
                SET value = (COALESCE(app_setting.value, '{}'::jsonb) - @Remove::text[]) || EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
                """,
                new { CompanyId = companyId, Key = "garage.consumables", UserId = userId, Value = JsonSerializer.Serialize(patch), Remove = remove.ToArray() }, cancellationToken: ct));

        // The settings are read again so the response shows the merged row, including keys the
        // request left out.
        return Results.Ok(await ReadAsync(conn, companyId, ct));
    }

    // Appends the shop-supplies line to a job's draft invoice, priced from today's settings. The
    // figures come from the draft invoice's own lines.
    public static async Task<IResult> AddAsync(Guid jobId, Guid draftId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } g) return g;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var setting = await ReadRawAsync(conn, companyId, ct);
        var mode = GarageShopSupplies.NormalizeMode(setting.Mode) ?? "NONE";
        // An off charge is reported as a 200 with added set to false, not as an error.
        if (mode == "NONE")
            return Results.Ok(new ShopSuppliesAddedDto(draftId, false, "The shop supplies charge is off.", null));

        // Rows come back only for a non-deleted SI document in DRAFT status that belongs to this
        // company and job. Net is each line's total less its VAT.
        var rows = (await conn.QueryAsync<DraftLine>(new CommandDefinition(
            $"""
            SELECT i.code AS ItemCode, COALESCE(i.item_type, 'SERVICE') AS ItemType,
                   COALESCE({JobDocumentsReader.IsSubworkItemSql("i", "g")}, false) AS IsSubwork, l.line_total - l.vat_amt AS Net
            FROM doc d
            JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
            JOIN item i ON i.id = l.item_id
            LEFT JOIN item_group g ON g.id = i.group_id
            WHERE d.id = @DraftId AND d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type = 'SI' AND d.status = 'DRAFT' AND d.garage_job_id = @JobId
            """, new { DraftId = draftId, CompanyId = companyId, JobId = jobId }, cancellationToken: ct))).AsList();
        // The case-insensitive match on the item code keeps a second shop-supplies line off the
        // same invoice.
        if (rows.Any(l => string.Equals(l.ItemCode, "GAR-SHOP-SUPPLIES", StringComparison.OrdinalIgnoreCase)))
            return Results.Ok(new ShopSuppliesAddedDto(draftId, false, "The shop supplies line is already on this invoice.", null));

        // Labour net counts only lines that JobCostView.CategoryOf puts in LABOUR, while invoice
        // net sums every line, labour included.
        var labourNet = rows.Where(l => JobCostView.CategoryOf(l.ItemType, l.IsSubwork) == "LABOUR").Sum(l => l.Net);
        var invoiceNet = rows.Sum(l => l.Net);
        // Two decimals are used when the base currency is missing or has no decimals set.
        var decimals = (await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT COALESCE(cur.decimals, 2)::int FROM company c LEFT JOIN currency cur ON cur.code = c.base_currency WHERE c.id = @CompanyId",
            new { CompanyId = companyId }, cancellationToken: ct))) ?? 2;
        var charge = GarageShopSupplies.Charge(mode, setting.Amount, setting.Pct, labourNet, invoiceNet, decimals);
        // A zero or negative charge, for example a percentage of labour on a draft with no labour
        // lines, adds nothing.
        if (charge <= 0) return Results.Ok(new ShopSuppliesAddedDto(draftId, false, "There is nothing to charge on this invoice.", null));

        var itemName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT name FROM item WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted AND is_active",
            new { CompanyId = companyId, Code = "GAR-SHOP-SUPPLIES" }, cancellationToken: ct));
        // The item must exist and be active, because its name becomes the line's description.
        if (itemName is null) return GarageErrors.Validation("SHOP_SUPPLIES_ITEM_MISSING", "The Shop supplies service item is missing or switched off. Restart the program to add it again.");

        // The callback appends one line with quantity 1 and unit price equal to the charge.
        // StoredRequestAsync returns either the next request or a failure result.
        var (next, fail) = await GarageCounterItemsApi.StoredRequestAsync(jobId, draftId, db, scope, ct,
            l => l
                .Append(new DocSubmitLine("GAR-SHOP-SUPPLIES", itemName, 1m, charge,
                    null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null, null, null, null, null, true))
                .ToList(), true);
        if (fail is not null) return fail;
        var saved = await DocsApi.SaveDraftAsync(draftId, next!, ent, db, scope, users, ct);
        // Any result with status 400 or above is passed back as is. Other results fall through to
        // the success reply carrying the charge.
        if (saved is IStatusCodeHttpResult sc && sc.StatusCode is >= 400) return saved;

        return Results.Ok(new ShopSuppliesAddedDto(draftId, true, null, charge));
    }

    /// <summary>
    /// Dapper fills these by column alias. The nullable fields keep a stored 0 apart from a value
    /// that is absent.
    /// </summary>
    private sealed class SettingRow
    {
        public string? Mode { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Pct { get; set; }
        public string? Account { get; set; }
    }

    /// <summary>
    /// The defaults cover columns that come back null, and ItemType matches the SQL's COALESCE
    /// fallback.
    /// </summary>
    private sealed class DraftLine
    {
        public string ItemCode { get; set; } = "";
        public string ItemType { get; set; } = "SERVICE";
        public bool IsSubwork { get; set; }
        public decimal Net { get; set; }
    }
}
