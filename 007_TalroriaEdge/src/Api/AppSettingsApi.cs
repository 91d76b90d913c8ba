/*
 * Serves HTTP GET and PUT endpoints that read and write per-company settings blocks, each kept as
 * one JSON value in an app_setting row found by company id and a fixed key string. Most reads
 * select the non-deleted row as text and hand it to a per-block parser, which falls back to that
 * block's Defaults for a missing row or unreadable JSON, and for most blocks also for a value that
 * fails validation. Most writes first check a feature entitlement. They then put Defaults in place
 * of a null body, call Normalized(), validate and return the first error as a validation response,
 * upsert the row, and echo the stored text back through the same parser. Sharing secrets go to
 * SmtpSecretStore instead of the row, and the field security policy is checked against a field
 * catalogue with aliases and against live role names. Load helpers let other code read credit
 * control, POS and posting settings on its own connection or transaction.
 */
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Company application settings: export defaults, costing, printing, POS,
/// sharing and the other whole-screen settings blocks, each stored as one
/// JSON value per company.
/// </summary>
public static class AppSettingsApi
{
    /// <summary>
    /// Each constant is the app_setting.key value for one block. Reads and writes both match on it,
    /// so renaming a value leaves existing rows unread, and that block then reads as Defaults.
    /// </summary>
    public const string ExportKey = "export.defaults";
    public const string CostingKey = "inventory.costing";
    public const string LabelPrintKey = "labels.printing";
    public const string PrintStationeryKey = "print.stationery";
    public const string DocumentEntryKey = "document.entry";
    public const string SharingKey = "sharing.defaults";
    public const string EInvoiceKey = "einvoice.uae";
    public const string ThemeKey = "ui.theme";
    public const string WorkflowKey = "workflow.approvals";
    public const string TranslationsKey = "i18n.overrides";
    public const string DisplayKey = "display.regional";
    public const string SecurityPolicyKey = "security.policy";
    public const string PosKey = "pos.behavior";
    public const string PostingControlsKey = "posting.controls";
    public const string CreditControlKey = "sales.creditControl";

    /// <summary>
    /// Each settings block gets a GET and a PUT on the same relative path, and the security-policy
    /// catalogue is read-only. No entitlement check is attached to the routes here; handlers that
    /// need one call ApiErrors.FeatureGate themselves, so a new handler must do the same.
    /// </summary>
    public static void MapTalroriaAppSettings(this IEndpointRouteBuilder api)
    {
        api.MapGet("settings/export", GetExportAsync);
        api.MapPut("settings/export", SaveExportAsync);
        api.MapGet("settings/costing", GetCostingAsync);
        api.MapPut("settings/costing", SaveCostingAsync);
        api.MapGet("settings/credit-control", GetCreditControlAsync);
        api.MapPut("settings/credit-control", SaveCreditControlAsync);
        api.MapGet("settings/print-brand", GetPrintBrandAsync);
        api.MapPut("settings/print-brand", SavePrintBrandAsync);
        api.MapGet("settings/print-stationery", GetPrintStationeryAsync);
        api.MapPut("settings/print-stationery", SavePrintStationeryAsync);
        api.MapGet("settings/labels", GetLabelPrintAsync);
        api.MapPut("settings/labels", SaveLabelPrintAsync);
        api.MapGet("settings/display", GetDisplayAsync);
        api.MapPut("settings/display", SaveDisplayAsync);
        api.MapGet("settings/document-entry", GetDocumentEntryAsync);
        api.MapPut("settings/document-entry", SaveDocumentEntryAsync);
        api.MapGet("settings/pos", GetPosAsync);
        api.MapPut("settings/pos", SavePosAsync);
        api.MapGet("settings/posting-controls", GetPostingControlsAsync);
        api.MapPut("settings/posting-controls", SavePostingControlsAsync);
        api.MapGet("settings/sharing", GetSharingAsync);
        api.MapPut("settings/sharing", SaveSharingAsync);
        api.MapGet("settings/e-invoicing", GetEInvoiceAsync);
        api.MapPut("settings/e-invoicing", SaveEInvoiceAsync);
        api.MapGet("settings/theme", GetThemeAsync);
        api.MapPut("settings/theme", SaveThemeAsync);
        api.MapGet("settings/workflows", GetWorkflowsAsync);
        api.MapPut("settings/workflows", SaveWorkflowsAsync);
        api.MapGet("settings/translations", GetTranslationsAsync);
        api.MapPut("settings/translations", SaveTranslationsAsync);
        api.MapGet("settings/security-policy/catalog", GetSecurityPolicyCatalogAsync);
        api.MapGet("settings/security-policy", GetSecurityPolicyAsync);
        api.MapPut("settings/security-policy", SaveSecurityPolicyAsync);
        api.MapGet("settings/auth-policy", GetAuthPolicyAsync);
        api.MapPut("settings/auth-policy", SaveAuthPolicyAsync);
        api.MapGet("settings/support-telemetry", GetSupportTelemetryAsync);
        api.MapPut("settings/support-telemetry", SaveSupportTelemetryAsync);
    }

    /// <summary>
    /// No feature gate on the read, while SaveExportAsync is gated on VoucherControls.
    /// </summary>
    public static async Task<IResult> GetExportAsync(
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Every query in this class that has a company filter takes the id from the request scope,
        // never from the request body.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        // ExecuteScalarAsync yields null when no non-deleted row matches, and Parse turns null
        // into ExportSettingsDto.Defaults.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = ExportKey }, cancellationToken: ct));
        // Parse only deserialises and normalises; it does not rerun Validate, so a stored export
        // value is never replaced by Defaults for failing a length or range rule.
        return Results.Ok(Parse(json));
    }

    /// <summary>
    /// Validates and normalises an export-defaults change, then stores it
    /// under the export key — the same singleton approach every other
    /// whole-screen settings block here uses.
    /// </summary>
    public static async Task<IResult> SaveExportAsync(
        ExportSettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // FeatureGate returns a ready error result when the entitlement is missing and null
        // otherwise; the property pattern returns that result at once.
        if (ApiErrors.FeatureGate(ent, Feature.VoucherControls) is { } gate) return gate;

        // A null body saves the defaults. Normalized() runs before Validate, so validation sees
        // the normalised shape.
        var settings = (req ?? ExportSettingsDto.Defaults).Normalized();

        // Validate takes the settings by ref. On success it swaps in a copy with trimmed texts and
        // canonical spellings for size, orientation and sheet name, which is what gets serialised;
        // on failure settings is left unchanged and the message is returned.
        if (Validate(ref settings) is { } invalid)
            return ApiErrors.Validation(invalid);

        // Company and user ids are resolved only after all validation has passed.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // JsonOpts uses the Web defaults (camelCase names), the same options the parsers read
        // with, so the saved JSON round-trips through Parse.
        var json = System.Text.Json.JsonSerializer.Serialize(settings, JsonOpts);

        await using var conn = await db.OpenConnectionAsync(ct);
        // DO UPDATE, not DO NOTHING: saving an existing company's value must
        // replace it and update updated_by.
        const string sql = @"
INSERT INTO app_setting (company_id, key, value, updated_by)
VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
ON CONFLICT (company_id, key) DO UPDATE
SET value      = EXCLUDED.value,
    updated_by = EXCLUDED.updated_by,
    is_deleted = false
RETURNING value::text";
        // Declared outside the try so the value is still in scope after it; it stays null if the
        // upsert returns no row.
        string? stored = null;
        try
        {
            // The @Value::jsonb cast stores the text as jsonb. ON CONFLICT (company_id, key) needs
            // a unique constraint on those columns. Setting is_deleted = false brings back a
            // soft-deleted row, which the read query would otherwise hide and read as Defaults.
            stored = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                sql, new { CompanyId = companyId, Key = ExportKey, Value = json, UserId = userId },
                cancellationToken: ct));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // A conflicting row the ON CONFLICT above does not catch surfaces
            // as a unique violation; answer with a readable message instead of
            // the raw server error.
            return ApiErrors.Validation(
                $"Export settings for this company are already stored under another " +
                $"app_setting row. Reload the screen and save again; if it repeats, the " +
                $"'{ExportKey}' row needs clearing from the recycle bin.");
        }

        // RETURNING gives back the stored row; normalise once more on the
        // way out so the response is exactly what the next read returns.
        return Results.Ok(stored is null ? settings : Parse(stored));
    }

    /// <summary>
    /// Costing is gated on InventoryCosting for both read and write.
    /// </summary>
    public static async Task<IResult> GetCostingAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.InventoryCosting) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        // No row returns null, which ParseCosting maps to CostingSettingsDto.Defaults.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = CostingKey }, cancellationToken: ct));
        // ParseCosting reruns ValidateCosting, so a stored value with, say, an unknown cost method
        // is returned as the whole Defaults block, not just with that one field reset.
        return Results.Ok(ParseCosting(json));
    }

    /// <summary>
    /// Same sequence as SaveExportAsync, with ValidateCosting as a plain function instead of a ref
    /// rewrite.
    /// </summary>
    public static async Task<IResult> SaveCostingAsync(
        CostingSettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.InventoryCosting) is { } gate) return gate;
        // A null body is saved as Defaults after normalisation.
        var settings = (req ?? CostingSettingsDto.Defaults).Normalized();
        // The first failing rule's message becomes the validation response, and nothing is
        // written.
        if (ValidateCosting(settings) is { } invalid) return ApiErrors.Validation(invalid);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var json = System.Text.Json.JsonSerializer.Serialize(settings, JsonOpts);

        await using var conn = await db.OpenConnectionAsync(ct);
        // DO UPDATE, not DO NOTHING: saving an existing company's value must
        // replace it and update updated_by.
        const string sql = @"
INSERT INTO app_setting (company_id, key, value, updated_by)
VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
ON CONFLICT (company_id, key) DO UPDATE
SET value      = EXCLUDED.value,
    updated_by = EXCLUDED.updated_by,
    is_deleted = false
RETURNING value::text";
        try
        {
            // The return is inside the try, so only a unique violation is turned into a message;
            // any other database error propagates to the caller.
            var stored = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                sql, new { CompanyId = companyId, Key = CostingKey, Value = json, UserId = userId },
                cancellationToken: ct));
            // RETURNING gives back the stored row; normalise once more on the
            // way out so the response is exactly what the next read returns.
            return Results.Ok(stored is null ? settings : ParseCosting(stored));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Matches SaveExportAsync.
            return ApiErrors.Validation(
                $"Costing settings for this company are already stored under another " +
                $"app_setting row. Reload the screen and save again; if it repeats, the " +
                $"'{CostingKey}' row needs clearing from the recycle bin.");
        }
    }

    /// <summary>
    /// Both credit-control endpoints check Feature.ExportSettings. The read goes through
    /// LoadCreditControlAsync with no transaction.
    /// </summary>
    public static async Task<IResult> GetCreditControlAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ExportSettings) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A missing, unreadable or invalid row comes back as CreditControlSettingsDto.Defaults,
        // never null.
        var settings = await LoadCreditControlAsync(conn, companyId, ct);
        return Results.Ok(settings);
    }

    public static async Task<IResult> SaveCreditControlAsync(
        CreditControlSettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ExportSettings) is { } gate) return gate;
        // A null body becomes Defaults; Normalized() runs before the policy check.
        var settings = (req ?? CreditControlSettingsDto.Defaults).Normalized();
        // Both policy fields must be in CreditControlSettingsDto.Policies before anything is
        // stored.
        if (ValidateCreditControl(settings) is { } invalid) return ApiErrors.Validation(invalid);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var json = System.Text.Json.JsonSerializer.Serialize(settings, JsonOpts);

        await using var conn = await db.OpenConnectionAsync(ct);
        // DO UPDATE, not DO NOTHING: saving an existing company's value must
        // replace it and update updated_by.
        const string sql = @"
INSERT INTO app_setting (company_id, key, value, updated_by)
VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
ON CONFLICT (company_id, key) DO UPDATE
SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false
RETURNING value::text";
        // This upsert has no unique-violation handler of its own, so such an error propagates
        // instead of becoming a validation message.
        var stored = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = CreditControlKey, Value = json, UserId = userId },
            cancellationToken: ct));
        // A returned row is parsed back, and the response matches what GetCreditControlAsync would
        // return.
        return Results.Ok(stored is null ? settings : ParseCreditControl(stored));
    }

    /// <summary>
    /// Loads the stored credit control settings on the given connection,
    /// outside any transaction.
    /// </summary>
    public static Task<CreditControlSettingsDto> LoadCreditControlAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        LoadCreditControlAsync(conn, null, companyId, ct);

    /// <summary>
    /// Transaction-aware lookup used by the posting layer. Passing the write
    /// transaction keeps the check and invoice mutation on the same
    /// transaction as the read.
    /// </summary>
    public static async Task<CreditControlSettingsDto> LoadCreditControlAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // Same lookup as the HTTP read, so the endpoint and the posting layer see the same row.
        const string sql = @"SELECT value::text FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        // Passing tx binds the command to the caller's transaction; with null it runs on the
        // connection as an ordinary command.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = CreditControlKey }, transaction: tx,
            cancellationToken: ct));
        // Never returns null: missing, unreadable or invalid values all fall back to Defaults.
        return ParseCreditControl(json);
    }

    /// <summary>
    /// Blank text returns Defaults. Otherwise the text is deserialised, a JSON null becomes
    /// Defaults, Normalized() runs, and a value failing ValidateCreditControl is discarded whole in
    /// favour of Defaults.
    /// </summary>
    private static CreditControlSettingsDto ParseCreditControl(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return CreditControlSettingsDto.Defaults;
        try
        {
            var settings = (System.Text.Json.JsonSerializer.Deserialize<CreditControlSettingsDto>(
                json, JsonOpts) ?? CreditControlSettingsDto.Defaults).Normalized();
            // One bad policy resets both policies. For example, a stored creditLimitPolicy of an
            // unknown word returns Defaults even if overduePolicy was valid.
            return ValidateCreditControl(settings) is null ? settings : CreditControlSettingsDto.Defaults;
        }
        catch (System.Text.Json.JsonException) { return CreditControlSettingsDto.Defaults; }
    }

    /// <summary>
    /// The credit-limit policy is checked first, so when both are bad only its message is returned.
    /// Membership follows whatever comparer CreditControlSettingsDto.Policies was built with.
    /// </summary>
    private static string? ValidateCreditControl(CreditControlSettingsDto s)
    {
        if (!CreditControlSettingsDto.Policies.Contains(s.CreditLimitPolicy))
            return "creditLimitPolicy must be BLOCK, WARN or IGNORE.";
        if (!CreditControlSettingsDto.Policies.Contains(s.OverduePolicy))
            return "overduePolicy must be BLOCK, WARN or IGNORE.";
        return null;
    }

    /// <summary>Print brand identity — the logo and wordmark behind every document.</summary>
    public static async Task<IResult> GetPrintBrandAsync(
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Print brand has no feature gate on either endpoint.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // BrandTheme.LoadAsync returns null when nothing is stored, and the response is then an
        // empty pair of strings rather than a 404.
        var brand = await BrandTheme.LoadAsync(conn, companyId, ct);
        return Results.Ok(brand ?? new PrintBrandSettingsDto("", ""));
    }

    /// <summary>
    /// The brand is stored under the literal key "print.brand", which has no constant in this class
    /// and is read back through BrandTheme.LoadAsync.
    /// </summary>
    public static async Task<IResult> SavePrintBrandAsync(
        PrintBrandSettingsDto req, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A null body becomes an empty brand before Normalized() and the DTO's own static Validate
        // run.
        var settings = (req ?? new PrintBrandSettingsDto("", "")).Normalized();
        if (PrintBrandSettingsDto.Validate(settings) is { } invalid)
            return ApiErrors.Validation(invalid);
        // The value returned by the upsert is ignored, and the response is the normalised request.
        await SaveSingletonSettingAsync(db, scope, "print.brand", settings, ct);
        return Results.Ok(settings);
    }

    /// <summary>
    /// No feature gate on either stationery endpoint.
    /// </summary>
    public static async Task<IResult> GetPrintStationeryAsync(
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = PrintStationeryKey }, cancellationToken: ct));
        // ParsePrintStationery validates, so an unknown stored mode reads as the whole Defaults
        // block.
        return Results.Ok(ParsePrintStationery(json));
    }

    /// <summary>
    /// Normalises, checks mode and header pages, stores, and echoes the stored row.
    /// </summary>
    public static async Task<IResult> SavePrintStationeryAsync(
        PrintStationerySettingsDto req, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var settings = (req ?? PrintStationerySettingsDto.Defaults).Normalized();
        if (ValidatePrintStationery(settings) is { } invalid)
            return ApiErrors.Validation(invalid);
        // SaveSingletonSettingAsync resolves company and user itself and returns the stored JSON
        // text.
        var stored = await SaveSingletonSettingAsync(
            db, scope, PrintStationeryKey, settings, ct);
        return Results.Ok(stored is null ? settings : ParsePrintStationery(stored));
    }

    /// <summary>
    /// Internal so other code in the assembly can apply the same rules. Mode is checked before
    /// header pages, and only the first error is returned.
    /// </summary>
    internal static string? ValidatePrintStationery(PrintStationerySettingsDto s)
    {
        if (!PrintStationerySettingsDto.Modes.Contains(s.Mode))
            return "mode must be letterhead, preprinted or none.";
        if (!PrintStationerySettingsDto.Pages.Contains(s.HeaderPages))
            return "headerPages must be all or first.";
        return null;
    }

    /// <summary>
    /// Internal reader with the same fallbacks as the other parsers: blank, unreadable or invalid
    /// text all yield PrintStationerySettingsDto.Defaults.
    /// </summary>
    internal static PrintStationerySettingsDto ParsePrintStationery(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return PrintStationerySettingsDto.Defaults;
        try
        {
            var settings = (System.Text.Json.JsonSerializer.Deserialize<PrintStationerySettingsDto>(
                json, JsonOpts) ?? PrintStationerySettingsDto.Defaults).Normalized();
            // A stored value is only trusted if it still passes the save-time validation.
            return ValidatePrintStationery(settings) is null ? settings : PrintStationerySettingsDto.Defaults;
        }
        catch (System.Text.Json.JsonException) { return PrintStationerySettingsDto.Defaults; }
    }

    /// <summary>Label printing defaults.</summary>
    public static async Task<IResult> GetLabelPrintAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Both label endpoints are gated on LabelConfig.
        if (ApiErrors.FeatureGate(ent, Feature.LabelConfig) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = LabelPrintKey }, cancellationToken: ct));
        // ParseLabelPrint reapplies the copy and calibration ranges, so an out-of-range stored
        // value reads as Defaults.
        return Results.Ok(ParseLabelPrint(json));
    }

    /// <summary>
    /// Range checks run after Normalized(), so they see the normalised numbers.
    /// </summary>
    public static async Task<IResult> SaveLabelPrintAsync(
        LabelPrintSettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.LabelConfig) is { } gate) return gate;
        // A null body becomes LabelPrintSettingsDto.Defaults.
        var settings = (req ?? LabelPrintSettingsDto.Defaults).Normalized();
        if (ValidateLabelPrint(settings) is { } invalid)
            return ApiErrors.Validation(invalid);

        // The shared upsert revives a soft-deleted row and replaces value and updated_by.
        var stored = await SaveSingletonSettingAsync(db, scope, LabelPrintKey, settings, ct);
        return Results.Ok(stored is null ? settings : ParseLabelPrint(stored));
    }

    /// <summary>
    /// One shared display format. Get has no feature gate — every screen
    /// needs it for display; Save is gated.
    /// </summary>
    public static async Task<IResult> GetDisplayAsync(
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Scoped to the caller's company like the other reads; a missing row yields
        // DisplaySettingsDto.Defaults.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = DisplayKey }, cancellationToken: ct));
        // ParseDisplay does not validate, so whatever Normalized() makes of the stored JSON is
        // returned.
        return Results.Ok(ParseDisplay(json));
    }

    /// <summary>
    /// The date-format check compares the raw request value with the normalised one using ordinal
    /// comparison. Any change Normalized() makes to the date format, including only case or
    /// surrounding spaces, is rejected, and the request must already carry the exact form
    /// Normalized() yields.
    /// </summary>
    public static async Task<IResult> SaveDisplayAsync(
        DisplaySettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Admin UI gated under the commercial voucher/posting controls entitlement.
        if (ApiErrors.FeatureGate(ent, Feature.VoucherControls) is { } gate) return gate;
        // With a null body the check that follows is skipped and the defaults are saved.
        var settings = (req ?? DisplaySettingsDto.Defaults).Normalized();
        // An unknown dateFormat is a validation error, never a silent default.
        if (req is not null && !string.Equals(req.DateFormat, settings.DateFormat, StringComparison.Ordinal))
            return ApiErrors.Validation(
                $"'{req.DateFormat}' is not a supported date format. Choose one of: "
                + string.Join(", ", DisplaySettingsDto.Allowed) + ".");

        // Ids are resolved only once the date-format check has passed.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var json = System.Text.Json.JsonSerializer.Serialize(settings, JsonOpts);

        await using var conn = await db.OpenConnectionAsync(ct);
        // DO UPDATE, not DO NOTHING: saving an existing company's value must
        // replace it and update updated_by.
        const string sql = @"
INSERT INTO app_setting (company_id, key, value, updated_by)
VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
ON CONFLICT (company_id, key) DO UPDATE
SET value      = EXCLUDED.value,
    updated_by = EXCLUDED.updated_by,
    is_deleted = false
RETURNING value::text";
        // No unique-violation handler here, so such an error propagates.
        var stored = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = DisplayKey, Value = json, UserId = userId },
            cancellationToken: ct));
        // A returned row goes through ParseDisplay so the response matches the next read.
        return Results.Ok(stored is null ? settings : ParseDisplay(stored));
    }

    /// <summary>
    /// Readable without a gate; only SaveDocumentEntryAsync checks VoucherControls.
    /// </summary>
    public static async Task<IResult> GetDocumentEntryAsync(
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = DocumentEntryKey }, cancellationToken: ct));
        // ParseDocumentEntry reruns the form and field rules and returns Defaults if any stored
        // row breaks them.
        return Results.Ok(ParseDocumentEntry(json));
    }

    /// <summary>
    /// Gated on VoucherControls; the form layout is validated as a whole before storing.
    /// </summary>
    public static async Task<IResult> SaveDocumentEntryAsync(
        DocumentEntrySettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.VoucherControls) is { } gate) return gate;
        // A null body becomes DocumentEntrySettingsDto.Defaults, then Normalized() runs.
        var settings = (req ?? DocumentEntrySettingsDto.Defaults).Normalized();
        // Stops at the first bad form or field and names it by index, for example
        // forms[2].fields[0].
        if (ValidateDocumentEntry(settings) is { } invalid)
            return ApiErrors.Validation(invalid);

        // Stored through the shared upsert; a unique violation propagates from there.
        var stored = await SaveSingletonSettingAsync(
            db, scope, DocumentEntryKey, settings, ct);
        return Results.Ok(stored is null ? settings : ParseDocumentEntry(stored));
    }

    /// <summary>POS till behaviour — quick-add, scan, defaults.</summary>
    public static async Task<IResult> GetPosAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Both POS endpoints are gated on PosSales.
        if (ApiErrors.FeatureGate(ent, Feature.PosSales) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = PosKey }, cancellationToken: ct));
        // ParsePos only normalises, with no validation step.
        return Results.Ok(ParsePos(json));
    }

    /// <summary>
    /// Loads the stored POS behaviour on an open connection. Missing or
    /// unreadable rows read as Defaults.
    /// </summary>
    internal static async Task<PosBehaviorSettingsDto> LoadPosAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // Same lookup as GetPosAsync without the entitlement check, so other code can read POS
        // behaviour on an open connection.
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        // No transaction parameter exists here, so the command runs outside any transaction.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = PosKey }, cancellationToken: ct));
        // Never null: missing or unreadable JSON returns Defaults.
        return ParsePos(json);
    }

    /// <summary>
    /// No validation step beyond Normalized(), and ParsePos does none either, so the stored and
    /// returned values are exactly what normalisation produces.
    /// </summary>
    public static async Task<IResult> SavePosAsync(
        PosBehaviorSettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.PosSales) is { } gate) return gate;
        var settings = (req ?? PosBehaviorSettingsDto.Defaults).Normalized();
        // The echoed value is the stored row after ParsePos, or the normalised request if no row
        // came back.
        var stored = await SaveSingletonSettingAsync(db, scope, PosKey, settings, ct);
        return Results.Ok(stored is null ? settings : ParsePos(stored));
    }

    /// <summary>
    /// Voucher and posting controls. Both endpoints gate on VoucherControls
    /// the same way Display and DocumentEntry do.
    /// </summary>
    public static async Task<IResult> GetPostingControlsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Gated the same as the save.
        if (ApiErrors.FeatureGate(ent, Feature.VoucherControls) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Uses the no-transaction overload on a fresh connection.
        var settings = await LoadPostingControlsAsync(conn, companyId, ct);
        return Results.Ok(settings);
    }

    /// <summary>
    /// The raw booksLockedUpTo is checked before Normalized() runs. Empty or whitespace means no
    /// lock, and surrounding spaces are tolerated because the value is trimmed before parsing. A
    /// value like a month of 13 fails TryParseExact and is returned as an error.
    /// </summary>
    public static async Task<IResult> SavePostingControlsAsync(
        PostingControlsSettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.VoucherControls) is { } gate) return gate;
        // The lock date must be empty or an untouched yyyy-MM-dd. Normalized()
        // would silently clear a typo here — an admin who meant to lock the
        // books up to a date must get the mistake back.
        if (req is not null && !string.IsNullOrWhiteSpace(req.BooksLockedUpTo)
            && !DateOnly.TryParseExact(req.BooksLockedUpTo.Trim(), "yyyy-MM-dd", out _))
            return ApiErrors.Validation("booksLockedUpTo must be a yyyy-MM-dd date, or empty for no lock.");
        // Normalization happens only after the lock-date check, so it cannot silently clear a
        // typed date that failed parsing.
        var settings = (req ?? PostingControlsSettingsDto.Defaults).Normalized();
        // The shared upsert returns the stored jsonb text, which ParsePostingControls reads back.
        var stored = await SaveSingletonSettingAsync(db, scope, PostingControlsKey, settings, ct);
        return Results.Ok(stored is null ? settings : ParsePostingControls(stored));
    }

    /// <summary>
    /// Loads the stored posting controls for a document save, on the same
    /// connection as the save itself. A null result never happens — missing
    /// or unreadable rows read as Defaults.
    /// </summary>
    public static async Task<PostingControlsSettingsDto> LoadPostingControlsAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        await LoadPostingControlsAsync(conn, null, companyId, ct);

    /// <summary>
    /// Transaction-aware variant: pass the caller's write transaction so the
    /// read sees the same settings state as the write.
    /// </summary>
    public static async Task<PostingControlsSettingsDto> LoadPostingControlsAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // Same filter as every other company-scoped read: the company id, the posting-controls key
        // and NOT is_deleted.
        const string sql = @"SELECT value::text FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        // A null tx runs the read outside any transaction; a live one makes the read part of the
        // caller's write.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = PostingControlsKey }, transaction: tx,
            cancellationToken: ct));
        // Any missing or unreadable value resolves to PostingControlsSettingsDto.Defaults.
        return ParsePostingControls(json);
    }

    /// <summary>
    /// Blank text or a JsonException returns Defaults. Unlike most parsers here, no validation pass
    /// follows normalisation.
    /// </summary>
    private static PostingControlsSettingsDto ParsePostingControls(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return PostingControlsSettingsDto.Defaults;
        try
        {
            return (System.Text.Json.JsonSerializer.Deserialize<PostingControlsSettingsDto>(
                json, JsonOpts) ?? PostingControlsSettingsDto.Defaults).Normalized();
        }
        catch (System.Text.Json.JsonException) { return PostingControlsSettingsDto.Defaults; }
    }

    /// <summary>
    /// Synchronous despite its name. It needs only the entitlement, because both catalogues are
    /// built in memory on every call.
    /// </summary>
    public static IResult GetSecurityPolicyCatalogAsync(IEntitlements ent)
    {
        if (ApiErrors.FeatureGate(ent, Feature.RoleFeatureAccess) is { } gate) return gate;
        // Form options come from MetadataApi's document types plus fixed prefixes, and field
        // options from the fixed list. ValidateSecurityPolicy uses the same two catalogues, so
        // every option listed here is accepted by it.
        return Results.Ok(new SecurityPolicyCatalogDto(
            SecurityPolicyFormCatalog(),
            SecurityPolicyFieldCatalog()));
    }

    // Sign-in policy
    public static async Task<IResult> GetAuthPolicyAsync(IAuthPolicyStore policies, CancellationToken ct)
    {
        // No feature gate, and the result comes from the IAuthPolicyStore, not from app_setting in
        // this class.
        var policy = await policies.GetAsync(ct);
        return Results.Ok(policy);
    }

    /// <summary>
    /// The save resolves the concrete DbAuthPolicyStore, while the read takes the interface.
    /// </summary>
    public static async Task<IResult> SaveAuthPolicyAsync(
        AuthPolicySettingsDto req, DbAuthPolicyStore policies, RequestScope scope, CancellationToken ct)
    {
        // The user id is passed as updatedBy so the store can record who changed the policy.
        Guid? updatedBy = await scope.UserIdAsync(ct);
        // A null body is saved as AuthPolicySettingsDto.Defaults; the response is whatever the
        // store reports as saved.
        var saved = await policies.SaveAsync(req ?? AuthPolicySettingsDto.Defaults, updatedBy, ct);
        return Results.Ok(saved);
    }

    // Support phone-home consent. Readable without a feature gate so a screen
    // can show what will happen to its data before a failure occurs.
    public static async Task<IResult> GetSupportTelemetryAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        // No company scope and no feature gate: consent is read through ErrorPhoneHome on a fresh
        // connection.
        await using var conn = await db.OpenConnectionAsync(ct);
        var consent = await Telemetry.ErrorPhoneHome.ReadConsentAsync(conn, ct);
        return Results.Ok(consent);
    }

    /// <summary>
    /// Normalises the request, upserts it as a company-less row, then writes an audit entry. No
    /// feature gate applies.
    /// </summary>
    public static async Task<IResult> SaveSupportTelemetryAsync(
        SupportTelemetrySettingsDto req, NpgsqlDataSource db, RequestScope scope,
        IAuditWriter audit, CancellationToken ct)
    {
        // A null body stores SupportTelemetrySettingsDto.Defaults.
        var value = (req ?? SupportTelemetrySettingsDto.Defaults).Normalized();
        // Only the user id is needed, because the row has no company.
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Consent is machine-wide: stored with no company id.
        const string sql = @"
INSERT INTO app_setting (company_id, key, value, updated_by)
VALUES (NULL, @Key, @Value::jsonb, @UserId)
ON CONFLICT (company_id, key) DO UPDATE
  SET value = EXCLUDED.value, updated_at = now(), updated_by = EXCLUDED.updated_by,
      is_deleted = false";
        // Serialised with freshly built Web-default options, equivalent to JsonOpts. This upsert
        // also stamps updated_at and returns nothing, so the response is the normalised value
        // rather than a reread row.
        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            Key = "support.telemetry",
            Value = System.Text.Json.JsonSerializer.Serialize(value, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)),
            UserId = userId,
        }, cancellationToken: ct));
        // Audited as a record of an operator changing what leaves this machine.
        await audit.WriteAsync(
            "settings.support-telemetry.changed", "settings", null,
            new { value.Enabled, value.Detail, value.IntervalMinutes, value.BatchSize }, ct);
        // The audit write runs only after the upsert succeeds; if the upsert throws, no audit
        // entry is written.
        return Results.Ok(value);
    }

    // Field security policy
    public static async Task<IResult> GetSecurityPolicyAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Field policies are gated on RoleFeatureAccess, like the catalogue and workflows.
        if (ApiErrors.FeatureGate(ent, Feature.RoleFeatureAccess) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = SecurityPolicyKey }, cancellationToken: ct));
        // ParseSecurityPolicy reruns ValidateSecurityPolicy against the current catalogue. If a
        // stored formKey or fieldPath is no longer known, for example after a document type leaves
        // the metadata, the whole stored policy reads as Defaults.
        return Results.Ok(ParseSecurityPolicy(json));
    }

    /// <summary>
    /// Runs static checks first and the role lookup only after those pass, so malformed input never
    /// opens a second connection.
    /// </summary>
    public static async Task<IResult> SaveSecurityPolicyAsync(
        SecurityPolicySettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.RoleFeatureAccess) is { } gate) return gate;
        // A null body becomes SecurityPolicySettingsDto.Defaults before the row rules run.
        var settings = (req ?? SecurityPolicySettingsDto.Defaults).Normalized();
        // Covers counts, character sets, known forms and fields, role-name shape and duplicates,
        // stopping at the first failure.
        if (ValidateSecurityPolicy(settings) is { } invalid)
            return ApiErrors.Validation(invalid);
        // Checks every referenced role name against the role table; ParseSecurityPolicy does not
        // repeat this on read.
        if (await ValidateSecurityPolicyRolesAsync(db, settings, ct) is { } unknownRole)
            return ApiErrors.Validation(unknownRole);

        // Stored under SecurityPolicyKey; a unique violation propagates from the shared upsert.
        var stored = await SaveSingletonSettingAsync(
            db, scope, SecurityPolicyKey, settings, ct);
        return Results.Ok(stored is null ? settings : ParseSecurityPolicy(stored));
    }

    /// <summary>
    /// Sharing is gated on VoucherControls for both endpoints, and the secret store is needed only
    /// to report whether secrets exist.
    /// </summary>
    public static async Task<IResult> GetSharingAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, SmtpSecretStore secrets,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.VoucherControls) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = SharingKey }, cancellationToken: ct));
        // ParseSharing validates the stored block and returns Defaults if it fails.
        var settings = ParseSharing(json);
        // The password and the CRM key are never returned. The client only learns whether one exists
        // for this company.
        var smtp = (settings.Smtp ?? new SmtpSettingsDto(false, "", 587, true, "", "", false, null))
            with { HasPassword = secrets.Has(companyId), NewPassword = null };
        // A missing WhatsAppCrm block stays null; an existing one gets HasApiKey from the secret
        // store in place of any stored flag.
        return Results.Ok(settings with { Smtp = smtp, WhatsAppCrm = settings.WhatsAppCrm is { } crm ? crm with { HasApiKey = secrets.HasWhatsAppCrmKey(companyId) } : null });
    }

    /// <summary>
    /// Order matters. Validation runs first, then each secret is written to the secret store, then
    /// the JSON without secrets goes to app_setting. A failed secret write returns before the row
    /// is touched.
    /// </summary>
    public static async Task<IResult> SaveSharingAsync(
        SharingSettingsDto req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        SmtpSecretStore secrets, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.VoucherControls) is { } gate) return gate;
        // A null body becomes SharingSettingsDto.Defaults before validation.
        var settings = (req ?? SharingSettingsDto.Defaults).Normalized();
        // Rejecting here, before any secret is saved, means invalid input changes neither the
        // secret store nor the row.
        if (ValidateSharing(settings) is { } invalid) return ApiErrors.Validation(invalid);

        // The company id keys both the secret store entries and the app_setting row.
        var companyId = await scope.CompanyIdAsync(ct);
        // Captured before the SMTP block is rewritten below, which clears NewPassword.
        var newPassword = settings.Smtp?.NewPassword;
        // The stored SMTP block never carries the password or a HasPassword flag. A missing block
        // is stored as the default SMTP block.
        var dbSmtp = (settings.Smtp ?? new SmtpSettingsDto(false, "", 587, true, "", "", false, null))
            with { NewPassword = null, HasPassword = false };
        // From here on settings is the secret-free version that will be serialised.
        settings = settings with { Smtp = dbSmtp };
        // A null NewPassword leaves the stored password alone. Any non-null value, including an
        // empty string, is passed to secrets.Save.
        if (newPassword is not null && !secrets.Save(companyId, newPassword))
            return ApiErrors.Validation("The mail password could not be saved on this computer. The other settings were not changed.");
        // The WhatsApp CRM key goes to the same store (never to app_setting), like the mail password.
        var newCrmKey = settings.WhatsAppCrm?.NewApiKey;
        // NewApiKey is removed and HasApiKey reset before storing, whether or not a new key was
        // sent.
        if (settings.WhatsAppCrm is { } crm) settings = settings with { WhatsAppCrm = crm with { NewApiKey = null, HasApiKey = false } };
        // Unlike the password, an empty key string is skipped, so sending an empty key never calls
        // SaveWhatsAppCrmKey.
        if (!string.IsNullOrEmpty(newCrmKey) && !secrets.SaveWhatsAppCrmKey(companyId, newCrmKey))
            return ApiErrors.Validation("The WhatsApp CRM key could not be saved on this computer. The other settings were not changed.");

        // The upserted JSON holds no password or CRM key.
        var stored = await SaveSingletonSettingAsync(db, scope, SharingKey, settings, ct);
        // The stored row is parsed back; if it failed ValidateSharing it would read as Defaults.
        var result = stored is null ? settings : ParseSharing(stored);
        // HasPassword and HasApiKey are always recomputed from the secret store, never taken from
        // the stored JSON.
        var resultSmtp = (result.Smtp ?? new SmtpSettingsDto(false, "", 587, true, "", "", false, null))
            with { HasPassword = secrets.Has(companyId), NewPassword = null };
        // As in GetSharingAsync, a missing WhatsAppCrm block stays null and an existing one
        // reports HasApiKey from the store.
        return Results.Ok(result with { Smtp = resultSmtp, WhatsAppCrm = result.WhatsAppCrm is { } savedCrm ? savedCrm with { HasApiKey = secrets.HasWhatsAppCrmKey(companyId) } : null });
    }

    /// <summary>
    /// Both e-invoicing endpoints are gated on EInvoicing.
    /// </summary>
    public static async Task<IResult> GetEInvoiceAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.EInvoicing) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = EInvoiceKey }, cancellationToken: ct));
        // ParseEInvoice reruns ValidateEInvoice, so a stored enabled profile missing a required
        // field reads as Defaults.
        return Results.Ok(ParseEInvoice(json));
    }

    /// <summary>
    /// Validation is split: format rules apply always, and completeness rules apply only when
    /// Enabled is true.
    /// </summary>
    public static async Task<IResult> SaveEInvoiceAsync(
        EInvoiceSettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.EInvoicing) is { } gate) return gate;
        // A null body becomes EInvoiceSettingsDto.Defaults, then Normalized() runs.
        var settings = (req ?? EInvoiceSettingsDto.Defaults).Normalized();
        if (ValidateEInvoice(settings) is { } invalid)
            return ApiErrors.Validation(invalid);

        // Echoes the stored row run back through ParseEInvoice.
        var stored = await SaveSingletonSettingAsync(db, scope, EInvoiceKey, settings, ct);
        return Results.Ok(stored is null ? settings : ParseEInvoice(stored));
    }

    /// <summary>
    /// No feature gate on reading the theme; only SaveThemeAsync checks CustomThemes.
    /// </summary>
    public static async Task<IResult> GetThemeAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = ThemeKey }, cancellationToken: ct));
        // ParseTheme rejects anything but version "2" and reruns ValidateTheme.
        return Results.Ok(ParseTheme(json));
    }

    /// <summary>
    /// Gated on CustomThemes, the same entitlement as translation overrides.
    /// </summary>
    public static async Task<IResult> SaveThemeAsync(
        ThemeSettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.CustomThemes) is { } gate) return gate;
        // A null body becomes ThemeSettingsDto.Defaults before validation.
        var settings = (req ?? ThemeSettingsDto.Defaults).Normalized();
        if (ValidateTheme(settings) is { } invalid)
            return ApiErrors.Validation(invalid);

        // Stored through the shared upsert, then read back through ParseTheme.
        var stored = await SaveSingletonSettingAsync(db, scope, ThemeKey, settings, ct);
        return Results.Ok(stored is null ? settings : ParseTheme(stored));
    }

    /// <summary>
    /// Workflows are gated on RoleFeatureAccess for both read and write.
    /// </summary>
    public static async Task<IResult> GetWorkflowsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.RoleFeatureAccess) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = WorkflowKey }, cancellationToken: ct));
        // ParseWorkflows reruns the count and length limits on the stored value.
        return Results.Ok(ParseWorkflows(json));
    }

    /// <summary>
    /// Only counts and string lengths are checked; no role lookup is done for ApprovalRole or
    /// AssignedRole.
    /// </summary>
    public static async Task<IResult> SaveWorkflowsAsync(
        WorkflowSettingsDto req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.RoleFeatureAccess) is { } gate) return gate;
        // A null body becomes WorkflowSettingsDto.Defaults.
        var settings = (req ?? WorkflowSettingsDto.Defaults).Normalized();
        if (ValidateWorkflows(settings) is { } invalid)
            return ApiErrors.Validation(invalid);

        // Stored and echoed back through ParseWorkflows.
        var stored = await SaveSingletonSettingAsync(db, scope, WorkflowKey, settings, ct);
        return Results.Ok(stored is null ? settings : ParseWorkflows(stored));
    }

    /// <summary>
    /// No gate on reading overrides, and the stored JSON is not parsed or filtered.
    /// </summary>
    public static async Task<IResult> GetTranslationsAsync(
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = @"SELECT value::text FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = TranslationsKey }, cancellationToken: ct));
        // The row text is sent as it is, with application/json; a missing or blank row becomes an
        // empty object.
        return Results.Content(string.IsNullOrWhiteSpace(json) ? "{}" : json, "application/json");
    }

    /// <summary>
    /// Builds a cleaned copy of the request instead of rejecting bad entries: unsupported languages
    /// and bad pairs are dropped silently.
    /// </summary>
    public static async Task<IResult> SaveTranslationsAsync(
        Dictionary<string, Dictionary<string, string>>? req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Gated on CustomThemes.
        if (ApiErrors.FeatureGate(ent, Feature.CustomThemes) is { } gate) return gate;
        // Language codes are matched with the default ordinal, case-sensitive comparer, so "AR" is
        // dropped.
        var languages = new HashSet<string>
        {
            "ar", "hi", "ur", "ml",
        };
        // Only this cleaned dictionary is stored, never the raw request.
        var settings = new Dictionary<string, Dictionary<string, string>>();
        // A null body yields an empty dictionary, which saves as an empty JSON object.
        foreach (var (language, dictionary) in req ?? [])
        {
            // For example, in {"ar": {...}, "fr": {...}} the "fr" block is skipped entirely.
            if (dictionary is null || !languages.Contains(language)) continue;
            // Each kept language gets a fresh dictionary, so a language's stored overrides are
            // replaced as a whole on every save, not merged.
            var clean = new Dictionary<string, string>();
            foreach (var (key, value) in dictionary)
            {
                // A pair is dropped if its key or value is blank, the key is over 200 characters,
                // or the value is over 500.
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value)
                    || key.Length > 200 || value.Length > 500)
                    continue;
                // Indexer assignment, so a repeated key cannot throw.
                clean[key] = value;
            }
            // A language whose pairs were all dropped is left out of the stored object.
            if (clean.Count > 0) settings[language] = clean;
        }
        // Serialised with JsonOpts; dictionary keys go out as given, because the naming policy
        // applies only to property names by default.
        var stored = await SaveSingletonSettingAsync(
            db, scope, TranslationsKey, settings, ct);
        // Returns the jsonb text as PostgreSQL gives it back, which can differ in whitespace and
        // key order from what was sent.
        return Results.Content(stored ?? "{}", "application/json");
    }

    /// <summary>
    /// Cross-field validation and canonicalisation of export settings that
    /// the schema cannot express.
    /// </summary>
    private static string? Validate(ref ExportSettingsDto settings)
    {
        // Reads all sub-blocks up front and, only once every check passes, writes the canonical
        // values back through the ref parameter.
        var header = settings.Header;
        var footer = settings.Footer;
        var page = settings.Page;
        var excel = settings.Excel;
        var csv = settings.Csv;
        // Margins are range-checked below but not rewritten.
        var margins = page.MarginsMm;

        // Lengths are measured after trimming. A 205-character text with 10 trailing spaces is 195
        // long, passes, and is stored trimmed.
        var customText = (header.CustomText ?? "").Trim();
        // At most 200 characters after trimming.
        if (customText.Length > 200)
            return $"header.customText is {customText.Length} characters — the print header band " +
                   $"holds at most {200}.";

        // Footer text follows the same 200-character rule as the header.
        var footerText = (footer.CustomText ?? "").Trim();
        if (footerText.Length > 200)
            return $"footer.customText is {footerText.Length} characters — the print footer band " +
                   $"holds at most {200}.";

        // Canonical matches case-insensitively after trimming and returns the allowed list's own
        // spelling, which is what gets stored.
        var size = Canonical(page.Size, ExportPageSettings.Sizes);
        if (size is null)
            return $"page.size '{page.Size}' is not supported — use {string.Join(", ", ExportPageSettings.Sizes)}.";
        // Same canonicalisation as size, against the orientation list.
        var orientation = Canonical(page.Orientation, ExportPageSettings.Orientations);
        if (orientation is null)
            return $"page.orientation '{page.Orientation}' is not supported — use {string.Join(" or ", ExportPageSettings.Orientations)}.";

        // The four margins are checked in the order top, right, bottom, left, and the first
        // out-of-range one names itself in the message.
        foreach (var (name, value) in new[]
                 { ("top", margins.Top), ("right", margins.Right),
                   ("bottom", margins.Bottom), ("left", margins.Left) })
        {
            // Both ends are inclusive: 0 and 50 pass, while -0.1 or 50.01 fail.
            if (value < 0m || value > 50m)
                return $"page.marginsMm.{name} is {value}mm — each margin must be between 0mm and 50mm.";
        }

        // A null sheet name is treated as empty and rejected by the next check.
        var sheetName = (excel.SheetName ?? "").Trim();
        // Blank names are rejected.
        if (sheetName.Length == 0)
            return "excel.sheetName is required — Excel will not accept a blank worksheet name (use '{report}' to name the sheet after the report).";
        // 31 is Excel's worksheet-name limit, measured after trimming.
        if (sheetName.Length > 31)
            return $"excel.sheetName is {sheetName.Length} characters — Excel allows at most {31}.";
        // FirstOrDefault yields default(char) when no forbidden character is present, so a
        // non-default result means one was found.
        var forbidden = sheetName.FirstOrDefault(c => ExportExcelSettings.SheetNameForbidden.Contains(c));
        // The message lists every forbidden character, not just the one found.
        if (forbidden != default)
            return $"excel.sheetName contains '{forbidden}' — Excel forbids " +
                   $"{string.Join(" ", ExportExcelSettings.SheetNameForbidden)} in a worksheet name.";

        // A null delimiter is checked as an empty string. The value is compared as sent, with no
        // trimming or case folding, against ExportCsvSettings.Delimiters.
        if (!ExportCsvSettings.Delimiters.Contains(csv.Delimiter ?? ""))
            return "csv.delimiter must be one of , ; TAB | .";

        // Only the header and footer texts, page size and orientation, and sheet name are
        // replaced; margins and CSV settings stay as Normalized() produced them.
        settings = settings with
        {
            Header = header with { CustomText = customText },
            Footer = footer with { CustomText = footerText },
            Page = page with { Size = size, Orientation = orientation },
            Excel = excel with { SheetName = sheetName },
        };
        // Null tells SaveExportAsync that the ref parameter now holds the canonical settings.
        return null;
    }

    /// <summary>
    /// Checked in order: cost method, COGS timing, then the optional negative-stock policy.
    /// </summary>
    private static string? ValidateCosting(CostingSettingsDto settings)
    {
        // DefaultCostMethod must be a member of CostMethods; the message names four methods.
        if (!CostingSettingsDto.CostMethods.Contains(settings.DefaultCostMethod))
            return "defaultCostMethod must be MAVG, WAVG, FIFO or LIFO.";
        if (!CostingSettingsDto.CogsTimings.Contains(settings.CogsTiming))
            return "cogsTiming must be INVOICE or DELIVERY.";
        // Null or empty means no policy and passes. Any other value, even a single space, must be
        // in StockPolicies.
        if (settings.NegativeStockPolicy is { Length: > 0 }
            && !CostingSettingsDto.StockPolicies.Contains(settings.NegativeStockPolicy))
            return "negativeStockPolicy must be BLOCK, WARN or IGNORE.";
        return null;
    }

    /// <summary>
    /// Mode first, then copies, then the two calibration offsets.
    /// </summary>
    private static string? ValidateLabelPrint(LabelPrintSettingsDto settings)
    {
        // DefaultMode must be in LabelPrintSettingsDto.Modes.
        if (!LabelPrintSettingsDto.Modes.Contains(settings.DefaultMode))
            return "defaultMode must be THERMAL or A4.";
        // 1 to 999 inclusive; 0 copies is rejected.
        if (settings.DefaultCopies is < 1 or > 999)
            return "defaultCopies must be between 1 and 999.";
        // Offsets are in millimetres within -20 to 20 inclusive; 20.5 fails, 20 passes.
        if (settings.CalibrationOffsetXmm is < -20m or > 20m)
            return $"calibrationOffsetXmm must be between {-20m} and {20m}.";
        if (settings.CalibrationOffsetYmm is < -20m or > 20m)
            return $"calibrationOffsetYmm must be between {-20m} and {20m}.";
        return null;
    }

    /// <summary>
    /// Validates the form layout list with case-insensitive uniqueness at two levels: form keys
    /// across the list, and field keys within each form.
    /// </summary>
    private static string? ValidateDocumentEntry(DocumentEntrySettingsDto settings)
    {
        // A null list counts as empty and passes.
        var forms = settings.Forms ?? [];
        // At most 250 forms.
        if (forms.Count > 250)
            return $"forms can contain at most {250} rows.";
        // Case-insensitive, so "Sales" and "SALES" count as the same form key.
        var seenForms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Errors name the index, so the client can point at the failing row.
        for (var f = 0; f < forms.Count; f++)
        {
            var form = forms[f];
            if (string.IsNullOrWhiteSpace(form.FormKey))
                return $"forms[{f}].formKey is required.";
            // The duplicate check runs before the length check, so a repeated over-long key
            // reports the duplicate.
            if (!seenForms.Add(form.FormKey))
                return $"forms[{f}].formKey is duplicated.";
            if (form.FormKey.Length > 32)
                return $"forms[{f}].formKey must be 32 characters or less.";
            if (form.Title.Length > 80)
                return $"forms[{f}].title must be 80 characters or less.";
            // A null field list counts as empty.
            var fields = form.Fields ?? [];
            if (fields.Count > 120)
                return $"forms[{f}].fields can contain at most {120} rows.";
            // Reset for each form, so the same field key may appear in two different forms.
            var seenFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                if (string.IsNullOrWhiteSpace(field.FieldKey))
                    return $"forms[{f}].fields[{i}].fieldKey is required.";
                if (!seenFields.Add(field.FieldKey))
                    return $"forms[{f}].fields[{i}].fieldKey is duplicated.";
                if (field.FieldKey.Length > 64)
                    return $"forms[{f}].fields[{i}].fieldKey must be " +
                        "64 characters or less.";
                if (field.Label.Length > 80)
                    return $"forms[{f}].fields[{i}].label must be " +
                        "80 characters or less.";
                // 0 is allowed for width and height, and the range is inclusive up to 999.
                if (field.Width is < 0 or > 999)
                    return $"forms[{f}].fields[{i}].width must be between 0 and " +
                        "999.";
                if (field.Height is < 0 or > 999)
                    return $"forms[{f}].fields[{i}].height must be between 0 and " +
                        "999.";
                // A null default value counts as length 0 and passes.
                if ((field.DefaultValue?.Length ?? 0) > 200)
                    return $"forms[{f}].fields[{i}].defaultValue must be " +
                        "200 characters or less.";
            }
        }
        // Null means every form and field passed.
        return null;
    }

    /// <summary>
    /// SMTP checks come before event checks, and only the first failure is returned.
    /// </summary>
    private static string? ValidateSharing(SharingSettingsDto settings)
    {
        // A missing SMTP block is checked as the default block, which is disabled.
        var smtp = settings.Smtp ?? new SmtpSettingsDto(false, "", 587, true, "", "", false, null);
        // The port range applies even when SMTP is disabled.
        if (smtp.Port is < 1 or > 65535) return "smtp.port must be between 1 and 65535.";
        // Host and sender address are required only when SMTP is enabled.
        if (smtp.Enabled && string.IsNullOrWhiteSpace(smtp.Host)) return "smtp.host is required when SMTP is enabled.";
        if (smtp.Enabled && string.IsNullOrWhiteSpace(smtp.FromEmail)) return "smtp.fromEmail is required when SMTP is enabled.";
        // A null events list is treated as empty.
        foreach (var ev in settings.Events ?? [])
        {
            if (string.IsNullOrWhiteSpace(ev.EventType)) return "events[].eventType is required.";
            if (ev.EmailTo.Length > 500) return $"events[{ev.EventType}].emailTo is too long.";
            if (ev.WhatsAppTo.Length > 500) return $"events[{ev.EventType}].whatsAppTo is too long.";
            // INVOICE_SUBMIT and PAYSLIP_READY events need no email or WhatsApp recipient; every
            // other event type does.
            var missingRecipient = ev.EventType is not ("INVOICE_SUBMIT" or "PAYSLIP_READY")
                && string.IsNullOrWhiteSpace(ev.EmailTo) && string.IsNullOrWhiteSpace(ev.WhatsAppTo);
            // Only enabled events need a recipient; a disabled event with none passes.
            if (ev.Enabled && missingRecipient) return $"events[{ev.EventType}] needs at least one email or WhatsApp recipient.";
        }
        return null;
    }

    /// <summary>
    /// Format rules on the identity run whether or not e-invoicing is enabled; completeness rules
    /// run only when it is.
    /// </summary>
    private static string? ValidateEInvoice(EInvoiceSettingsDto settings)
    {
        // A missing ASP block is checked as empty strings.
        var asp = settings.Asp ?? new EInvoiceAspSettingsDto("", "", "", "", true);
        // A missing identity block is checked as this default.
        var identity = settings.Identity ?? new EInvoiceIdentitySettingsDto("", "", "", "", "", "DU", "AE");
        // Blank passes; any other country code must be exactly "AE", case-sensitive.
        if (!string.IsNullOrWhiteSpace(identity.CountryCode) && identity.CountryCode != "AE")
            return "identity.countryCode must be AE for the UAE e-invoicing profile.";
        // Blank passes; otherwise exactly 15 characters that char.IsDigit accepts, and
        // char.IsDigit accepts any Unicode decimal digit.
        if (!string.IsNullOrWhiteSpace(identity.Trn) && !IsDigits(identity.Trn, 15))
            return "identity.trn must contain exactly 15 digits when supplied.";
        // The 20-character limit applies even when disabled; the value becomes required only
        // further down.
        if (!string.IsNullOrWhiteSpace(identity.EndpointSchemeId) && identity.EndpointSchemeId.Length > 20)
            return "identity.endpointSchemeId must be 20 characters or less.";
        // A disabled profile stops here, so an incomplete draft can be saved.
        if (!settings.Enabled) return null;
        if (string.IsNullOrWhiteSpace(asp.Code)) return "asp.code is required when UAE e-invoicing is enabled.";
        // The base URL is needed only when park mode is off.
        if (!settings.ParkMode && string.IsNullOrWhiteSpace(asp.BaseUrl)) return "asp.baseUrl is required when park mode is off.";
        if (string.IsNullOrWhiteSpace(identity.LegalName)) return "identity.legalName is required when UAE e-invoicing is enabled.";
        // Either tax identifier satisfies this rule.
        if (string.IsNullOrWhiteSpace(identity.Tin) && string.IsNullOrWhiteSpace(identity.Trn))
            return "identity.tin or identity.trn is required when UAE e-invoicing is enabled.";
        if (string.IsNullOrWhiteSpace(identity.PeppolParticipantId))
            return "identity.peppolParticipantId is required when UAE e-invoicing is enabled.";
        if (string.IsNullOrWhiteSpace(identity.EndpointSchemeId))
            return "identity.endpointSchemeId is required when UAE e-invoicing is enabled.";
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order (version, enumerations, colours, then shell), and the first
    /// failure wins.
    /// </summary>
    private static string? ValidateTheme(ThemeSettingsDto settings)
    {
        // Exact ordinal match on "2"; any other version is rejected.
        if (settings.Version != "2")
            return "version must be 2.";
        if (!ThemeSettingsDto.Modes.Contains(settings.Mode))
            return "mode must be desktop or custom.";
        if (!ThemeSettingsDto.Densities.Contains(settings.Density))
            return "density must be compact, comfortable or touch.";
        if (!ThemeSettingsDto.Radii.Contains(settings.Radius))
            return "radius must be desktop, square, soft, admin-studio, selmetix or garage-pro.";
        if (!ThemeSettingsDto.FontScales.Contains(settings.FontScale))
            return "fontScale must be standard or large.";
        if (!ThemeSettingsDto.Languages.Contains(settings.Language))
            return "language must be en, ar, hi, ur or ml.";
        // The six colours are checked in the order listed, and the first bad one is named.
        foreach (var (name, color) in new[]
        {
            ("brand", settings.Brand),
            ("accent", settings.Accent),
            ("appBg", settings.AppBg),
            ("surface", settings.Surface),
            ("border", settings.Border),
            ("gridHead", settings.GridHead),
        })
            if (!IsHexColor(color))
                return $"{name} must be a #RRGGBB colour.";
        // A missing shell block is checked as ThemeShellSettingsDto.Default.
        var shell = settings.Shell ?? ThemeShellSettingsDto.Default;
        if (!ThemeShellSettingsDto.NavDisplays.Contains(shell.NavDisplay))
            return "shell.navDisplay must be shown, rail or hidden.";
        // A null collapsedGroups list counts as zero entries and is allowed.
        if ((shell.CollapsedGroups?.Count ?? 0) > 40)
            return $"shell.collapsedGroups can contain at most {40} groups.";
        // Each group name is limited to 40 characters and each section name, two checks below, to
        // 100.
        if ((shell.CollapsedGroups ?? []).Any(group => group.Length > 40))
            return "shell.collapsedGroups entries must be 40 characters or less.";
        if ((shell.CollapsedSections?.Count ?? 0) > 160)
            return $"shell.collapsedSections can contain at most {160} sections.";
        if ((shell.CollapsedSections ?? []).Any(section => section.Length > 100))
            return "shell.collapsedSections entries must be 100 characters or less.";
        return null;
    }

    /// <summary>
    /// Only counts and string lengths are checked, not ids for uniqueness or roles for existence.
    /// </summary>
    private static string? ValidateWorkflows(WorkflowSettingsDto settings)
    {
        // At most 100 definitions and 100 inbox rules, with null lists counted as empty.
        if ((settings.Definitions?.Count ?? 0) > 100)
            return $"workflow definitions cannot exceed {100}.";
        if ((settings.InboxRules?.Count ?? 0) > 100)
            return $"workflow inbox rules cannot exceed {100}.";
        // Each definition's id, name and approval role are length-checked.
        foreach (var definition in settings.Definitions ?? [])
        {
            if (definition.Id.Length > 80)
                return "workflow definition id cannot exceed 80 characters.";
            if (definition.Name.Length > 120)
                return "workflow definition name cannot exceed 120 characters.";
            if (definition.ApprovalRole.Length > 80)
                return "workflow approval role cannot exceed 80 characters.";
        }
        foreach (var rule in settings.InboxRules ?? [])
        {
            if (rule.Id.Length > 80)
                return "workflow inbox rule id cannot exceed 80 characters.";
            if (rule.Name.Length > 120)
                return "workflow inbox rule name cannot exceed 120 characters.";
            if (rule.AssignedRole.Length > 80)
                return "workflow assigned role cannot exceed 80 characters.";
        }
        return null;
    }

    /// <summary>
    /// Each row must name a known form scope and a field path that the policy engine enforces; role
    /// names are checked only for shape here, and their existence is checked separately against the
    /// database.
    /// </summary>
    private static string? ValidateSecurityPolicy(SecurityPolicySettingsDto settings)
    {
        // A null list counts as empty.
        var rows = settings.FieldPolicies ?? [];
        if (rows.Count > 500)
            return "fieldPolicies can contain at most 500 rows.";

        // Collects row keys case-insensitively, so "SALES" and "sales" with the same path count as
        // duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both known sets are rebuilt on every call from the catalogues.
        var knownForms = SecurityPolicyKnownForms();
        var knownFields = SecurityPolicyKnownFields();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (string.IsNullOrWhiteSpace(row.FormKey))
                return $"fieldPolicies[{i}].formKey is required.";
            if (row.FormKey.Length > 40)
                return $"fieldPolicies[{i}].formKey must be {40} characters or less.";
            // The character set is checked before the known-forms lookup, so a key with illegal
            // characters gets the character message.
            if (!row.FormKey.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
                return $"fieldPolicies[{i}].formKey may contain only letters, digits, underscore and hyphen.";
            // Accepts catalogue values plus the six document aliases, all case-insensitive.
            if (!knownForms.Contains(row.FormKey))
                return $"fieldPolicies[{i}].formKey '{row.FormKey}' is not a supported document, voucher or policy scope.";
            if (string.IsNullOrWhiteSpace(row.FieldPath))
                return $"fieldPolicies[{i}].fieldPath is required.";
            if (row.FieldPath.Length > 120)
                return $"fieldPolicies[{i}].fieldPath must be {120} characters or less.";
            if (!row.FieldPath.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' or '[' or ']'))
                return $"fieldPolicies[{i}].fieldPath may contain only letters, digits, dot, underscore, hyphen and brackets.";
            // The path is normalised before lookup. For example, "line.unit_rate" loses the
            // "line." prefix, keeps only letters and digits as "unitrate", and matches the rate
            // field's "unitRate" alias.
            if (!knownFields.Contains(NormalizeSecurityPolicyField(row.FieldPath)))
                return $"fieldPolicies[{i}].fieldPath '{row.FieldPath}' is not enforced by the document entry policy engine.";
            // Null role lists count as empty.
            var hide = row.HideForRoles ?? [];
            var readOnly = row.ReadOnlyForRoles ?? [];
            if (hide.Count > 50)
                return $"fieldPolicies[{i}].hideForRoles can contain at most {50} roles.";
            if (readOnly.Count > 50)
                return $"fieldPolicies[{i}].readOnlyForRoles can contain at most {50} roles.";
            // Hide and read-only lists are limited to 50 each, and every name in either list is
            // checked.
            foreach (var role in hide.Concat(readOnly))
            {
                if (string.IsNullOrWhiteSpace(role))
                    return $"fieldPolicies[{i}] contains a blank role name.";
                if (role.Length > 80)
                    return $"fieldPolicies[{i}] role names must be {80} characters or less.";
            }
            // The unit separator cannot appear in a form key that passed the character check, so
            // the pair is unambiguous. The raw FieldPath is used, so "lines[].rate" and
            // "line.rate" count as different rows.
            var key = row.FormKey + '\u001F' + row.FieldPath;
            // A second row with the same form and path, ignoring case, is rejected.
            if (!seen.Add(key))
                return $"fieldPolicies contains a duplicate row for {row.FormKey}.{row.FieldPath}.";
        }
        return null;
    }

    /// <summary>
    /// Confirms that every referenced role exists as a non-deleted row in the role table, with
    /// names compared case-insensitively.
    /// </summary>
    private static async Task<string?> ValidateSecurityPolicyRolesAsync(
        NpgsqlDataSource db, SecurityPolicySettingsDto settings, CancellationToken ct)
    {
        var rows = settings.FieldPolicies ?? [];
        // If no row lists any role, the database is never queried.
        var referencedRoles = rows.Any(r => (r.HideForRoles?.Count ?? 0) > 0 || (r.ReadOnlyForRoles?.Count ?? 0) > 0);
        // Returning early also means no connection is opened.
        if (!referencedRoles) return null;
        await using var conn = await db.OpenConnectionAsync(ct);
        // Reads every non-deleted row of role; the query has no company filter.
        const string rolesSql = "SELECT name FROM role WHERE NOT is_deleted";
        // Case-insensitive set, so "manager" matches a role stored as "Manager".
        var roleNames = (await conn.QueryAsync<string>(new CommandDefinition(rolesSql, cancellationToken: ct)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Hide roles are checked before read-only roles on each row, and the first unknown name is
        // reported with its row index.
        for (var i = 0; i < rows.Count; i++)
        {
            foreach (var role in rows[i].HideForRoles ?? [])
                if (!roleNames.Contains(role))
                    return $"fieldPolicies[{i}].hideForRoles contains unknown role '{role}'.";
            foreach (var role in rows[i].ReadOnlyForRoles ?? [])
                if (!roleNames.Contains(role))
                    return $"fieldPolicies[{i}].readOnlyForRoles contains unknown role '{role}'.";
        }
        return null;
    }

    /// <summary>
    /// The catalogue's form values plus six fixed document aliases, compared case-insensitively.
    /// </summary>
    private static HashSet<string> SecurityPolicyKnownForms() =>
        SecurityPolicyFormCatalog().Select(f => f.Value)
            .Concat(["DOC", "DOCUMENT", "SALES_DOC", "SALES_DOCUMENT", "PURCHASE_DOC", "PURCHASE_DOCUMENT"])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every alias of every catalogue field, normalised. For example, "lines[].rate" contributes
    /// rate, unitrate, price, sellingrate and purchaserate.
    /// </summary>
    private static HashSet<string> SecurityPolicyKnownFields() =>
        SecurityPolicyFieldCatalog()
            .SelectMany(f => SecurityFieldAliases(f.Path))
            .Select(NormalizeSecurityPolicyField)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Four fixed scope options come first, followed by document types that are not print-only and
    /// either have lines or are the POS type. Those are ordered by module and then type code, and
    /// labelled "code - title".
    /// </summary>
    private static List<SecurityPolicyFormOptionDto> SecurityPolicyFormCatalog()
    {
        var prefixes = new[]
        {
            new SecurityPolicyFormOptionDto("ALL", "All Documents"),
            new SecurityPolicyFormOptionDto("SALES", "All Sales Forms"),
            new SecurityPolicyFormOptionDto("PURCHASE", "All Purchase Forms"),
            new SecurityPolicyFormOptionDto("POS", "POS Invoice / Returns"),
        };
        // Filtering and ordering use case-insensitive comparison on module and doc type.
        var documents = MetadataApi.DocumentTypes()
            .Where(d => !d.PrintOnly)
            .Where(d => d.HasLines || d.DocType.Equals("POS", StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => d.Module, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.DocType, StringComparer.OrdinalIgnoreCase)
            .Select(d => new SecurityPolicyFormOptionDto(d.DocType, d.DocType + " - " + d.Title));
        // GroupBy keeps the first option for each case-insensitive value. Because prefixes are
        // concatenated first, the "POS" prefix entry wins over the POS document type's own entry.
        return prefixes.Concat(documents)
            .GroupBy(f => f.Value, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// The fixed list of line fields that can be hidden or made read-only. Each path normalises to
    /// one arm of SecurityFieldAliases.
    /// </summary>
    private static List<SecurityPolicyFieldOptionDto> SecurityPolicyFieldCatalog() =>
    [
        new("lines[].rate", "Rate / Price", "Blocks manual rate or price override on submit."),
        new("lines[].directTotal", "Direct Total Entry", "Blocks direct line-total entry used to back-calculate rate and tax."),
        new("lines[].description", "Line Description", "Blocks changing the printable item description."),
        new("lines[].discPct", "Discount %", "Blocks line discount percentage changes."),
        new("lines[].taxCode", "Tax Code", "Blocks VAT/tax code override."),
        new("lines[].uom", "Unit", "Blocks unit changes and multi-unit override."),
        new("lines[].warehouseCode", "Warehouse / Rack", "Blocks warehouse and rack entry."),
        new("lines[].serialNos", "Serial / IMEI", "Blocks serial/IMEI entry."),
        new("lines[].returnAction", "Return Action / Reason", "Blocks return reason and restock/scrap action."),
    ];

    /// <summary>
    /// Maps a catalogue path to the spellings accepted as equivalent. A path with no arm returns
    /// itself.
    /// </summary>
    private static IEnumerable<string> SecurityFieldAliases(string path)
    {
        var normalized = NormalizeSecurityPolicyField(path);
        // Matched on the normalised form, so "lines[].discPct" arrives as "discpct". Aliases such
        // as "name", "tax" or "loc" thereby become accepted field paths.
        return normalized switch
        {
            "rate" => ["rate", "unitRate", "price", "sellingRate", "purchaseRate"],
            "directtotal" => ["directTotal", "enterTotal", "enteredTotal", "lineAmountEntry"],
            "description" => ["desc", "description", "itemDescription", "lineDescription", "name"],
            "discpct" => ["disc", "discount", "discPct", "discountPct", "discountPercentage"],
            "taxcode" => ["tax", "taxCode", "taxId", "vatCode"],
            "uom" => ["unit", "uom", "uomCode"],
            "warehousecode" => ["loc", "location", "warehouse", "warehouseCode", "rack", "rackCode", "whRack"],
            "serialnos" => ["serials", "serialNos", "imei", "serialImei"],
            "returnaction" => ["return", "returnReason", "returnReasonCode", "returnAction"],
            _ => [path],
        };
    }

    /// <summary>
    /// Strips one leading line prefix, then keeps only letters and digits in lower case. For
    /// example, "lines[].disc_pct" becomes "discpct".
    /// </summary>
    private static string NormalizeSecurityPolicyField(string value)
    {
        var path = (value ?? "").Trim();
        // The prefixes are distinct at their fifth character, so at most one can match; break
        // stops after the first.
        foreach (var prefix in new[] { "lines[].", "line[].", "lines.", "line." })
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Only the prefix is cut; any later brackets or dots are removed by the filter
                // below.
                path = path[prefix.Length..];
                break;
            }
        // char.IsLetterOrDigit is Unicode-aware, and ToLowerInvariant keeps the result independent
        // of the server culture.
        return new string(path.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// True only for exactly length characters, each a Unicode decimal digit.
    /// </summary>
    private static bool IsDigits(string value, int length) =>
        value.Length == length && value.All(char.IsDigit);

    /// <summary>
    /// Exactly "#" followed by six ASCII hex digits: "#1a2B3c" passes, while "#abc" fails on
    /// length.
    /// </summary>
    private static bool IsHexColor(string value) =>
        value.Length == 7 && value[0] == '#' && value.Skip(1).All(c => char.IsAsciiHexDigit(c));

    /// <summary>
    /// The upsert shared by most save handlers. It resolves company and user from the scope,
    /// serialises with JsonOpts, and returns the stored jsonb text, or null if no row is returned.
    /// </summary>
    private static async Task<string?> SaveSingletonSettingAsync<T>(
        NpgsqlDataSource db, RequestScope scope, string key, T settings, CancellationToken ct)
    {
        // Resolved here, so callers need only pass the key and the settings.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var json = System.Text.Json.JsonSerializer.Serialize(settings, JsonOpts);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Same upsert as the hand-written ones: it replaces value and updated_by on conflict and
        // clears is_deleted.
        const string sql = @"
INSERT INTO app_setting (company_id, key, value, updated_by)
VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
ON CONFLICT (company_id, key) DO UPDATE
SET value      = EXCLUDED.value,
    updated_by = EXCLUDED.updated_by,
    is_deleted = false
RETURNING value::text";
        try
        {
            // Callers read null as "echo the sent settings" and a string as "parse the stored
            // row".
            return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                sql, new { CompanyId = companyId, Key = key, Value = json, UserId = userId },
                cancellationToken: ct));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // A unique violation is passed on to the caller. Null is reserved for "no row
            // returned", which callers read as "return the settings that were sent".
            throw;
        }
    }

    /// <summary>
    /// Returns the allowed list's own spelling of a trimmed, case-insensitive match, or null. If
    /// the list holds "Landscape", " landscape " yields "Landscape".
    /// </summary>
    private static string? Canonical(string value, IReadOnlyList<string> allowed)
    {
        // A null value is treated as empty, which matches no option unless the list has an empty
        // entry.
        var trimmed = (value ?? "").Trim();
        // Options are tried in list order, and the first case-insensitive match is returned.
        foreach (var option in allowed)
            if (string.Equals(option, trimmed, StringComparison.OrdinalIgnoreCase))
                return option;
        return null;
    }

    /// <summary>
    /// Export reader: blank text gives Defaults, a JSON null gives Defaults, and a JsonException
    /// gives Defaults. There is no validation pass, unlike most parsers in this class.
    /// </summary>
    private static ExportSettingsDto Parse(string? json)
    {
        // Covers a missing row and blank text alike.
        if (string.IsNullOrWhiteSpace(json)) return ExportSettingsDto.Defaults;
        try
        {
            // Normalized() runs on both the deserialised value and the Defaults fallback.
            return (System.Text.Json.JsonSerializer.Deserialize<ExportSettingsDto>(json, JsonOpts)
                    ?? ExportSettingsDto.Defaults).Normalized();
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JsonException is caught; other exceptions propagate.
            return ExportSettingsDto.Defaults;
        }
    }

    /// <summary>
    /// Stored costing must still pass ValidateCosting, or the whole block reads as Defaults.
    /// </summary>
    private static CostingSettingsDto ParseCosting(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return CostingSettingsDto.Defaults;
        try
        {
            var settings = (System.Text.Json.JsonSerializer.Deserialize<CostingSettingsDto>(json, JsonOpts)
                            ?? CostingSettingsDto.Defaults).Normalized();
            // For example, a stored cogsTiming outside CogsTimings resets every costing field to
            // its default.
            return ValidateCosting(settings) is null ? settings : CostingSettingsDto.Defaults;
        }
        catch (System.Text.Json.JsonException)
        {
            return CostingSettingsDto.Defaults;
        }
    }

    /// <summary>
    /// Out-of-range copies or offsets in storage make the whole block read as Defaults.
    /// </summary>
    private static LabelPrintSettingsDto ParseLabelPrint(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return LabelPrintSettingsDto.Defaults;
        try
        {
            var settings = (System.Text.Json.JsonSerializer.Deserialize<LabelPrintSettingsDto>(json, JsonOpts)
                            ?? LabelPrintSettingsDto.Defaults).Normalized();
            return ValidateLabelPrint(settings) is null ? settings : LabelPrintSettingsDto.Defaults;
        }
        catch (System.Text.Json.JsonException)
        {
            return LabelPrintSettingsDto.Defaults;
        }
    }

    /// <summary>
    /// Display settings are only normalised on read, never validated.
    /// </summary>
    private static DisplaySettingsDto ParseDisplay(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return DisplaySettingsDto.Defaults;
        try
        {
            return (System.Text.Json.JsonSerializer.Deserialize<DisplaySettingsDto>(json, JsonOpts)
                    ?? DisplaySettingsDto.Defaults).Normalized();
        }
        catch (System.Text.Json.JsonException)
        {
            return DisplaySettingsDto.Defaults;
        }
    }

    /// <summary>
    /// A stored layout breaking any form or field rule is replaced as a whole by Defaults.
    /// </summary>
    private static DocumentEntrySettingsDto ParseDocumentEntry(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return DocumentEntrySettingsDto.Defaults;
        try
        {
            var settings = (System.Text.Json.JsonSerializer.Deserialize<DocumentEntrySettingsDto>(json, JsonOpts)
                ?? DocumentEntrySettingsDto.Defaults).Normalized();
            return ValidateDocumentEntry(settings) is null
                ? settings : DocumentEntrySettingsDto.Defaults;
        }
        catch (System.Text.Json.JsonException)
        {
            return DocumentEntrySettingsDto.Defaults;
        }
    }

    /// <summary>
    /// POS settings are only normalised, with no validation.
    /// </summary>
    private static PosBehaviorSettingsDto ParsePos(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return PosBehaviorSettingsDto.Defaults;
        try
        {
            return (System.Text.Json.JsonSerializer.Deserialize<PosBehaviorSettingsDto>(json, JsonOpts)
                    ?? PosBehaviorSettingsDto.Defaults).Normalized();
        }
        catch (System.Text.Json.JsonException)
        {
            return PosBehaviorSettingsDto.Defaults;
        }
    }

    /// <summary>
    /// Reruns ValidateSecurityPolicy but not the role lookup, so a role deleted after saving stays
    /// in the returned policy.
    /// </summary>
    private static SecurityPolicySettingsDto ParseSecurityPolicy(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return SecurityPolicySettingsDto.Defaults;
        try
        {
            var settings = (System.Text.Json.JsonSerializer.Deserialize<SecurityPolicySettingsDto>(json, JsonOpts)
                ?? SecurityPolicySettingsDto.Defaults).Normalized();
            // Whether a stored policy survives depends on the catalogues at read time, not at save
            // time.
            return ValidateSecurityPolicy(settings) is null
                ? settings : SecurityPolicySettingsDto.Defaults;
        }
        catch (System.Text.Json.JsonException)
        {
            return SecurityPolicySettingsDto.Defaults;
        }
    }

    /// <summary>
    /// A stored sharing block failing ValidateSharing, such as an enabled event with no recipient,
    /// reads as Defaults.
    /// </summary>
    private static SharingSettingsDto ParseSharing(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return SharingSettingsDto.Defaults;
        try
        {
            var settings = (System.Text.Json.JsonSerializer.Deserialize<SharingSettingsDto>(json, JsonOpts)
                            ?? SharingSettingsDto.Defaults).Normalized();
            return ValidateSharing(settings) is null ? settings : SharingSettingsDto.Defaults;
        }
        catch (System.Text.Json.JsonException)
        {
            return SharingSettingsDto.Defaults;
        }
    }

    /// <summary>
    /// Applies the same split rules as the save: format rules always, completeness rules only when
    /// enabled.
    /// </summary>
    private static EInvoiceSettingsDto ParseEInvoice(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return EInvoiceSettingsDto.Defaults;
        try
        {
            var settings = (System.Text.Json.JsonSerializer.Deserialize<EInvoiceSettingsDto>(json, JsonOpts)
                            ?? EInvoiceSettingsDto.Defaults).Normalized();
            return ValidateEInvoice(settings) is null ? settings : EInvoiceSettingsDto.Defaults;
        }
        catch (System.Text.Json.JsonException)
        {
            return EInvoiceSettingsDto.Defaults;
        }
    }

    /// <summary>
    /// Version and shell rules are reapplied on read.
    /// </summary>
    private static ThemeSettingsDto ParseTheme(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return ThemeSettingsDto.Defaults;
        try
        {
            var settings = (System.Text.Json.JsonSerializer.Deserialize<ThemeSettingsDto>(json, JsonOpts)
                            ?? ThemeSettingsDto.Defaults).Normalized();
            // The explicit version check makes a stored theme of any other version read as
            // Defaults before the other rules are consulted.
            return settings.Version == "2" && ValidateTheme(settings) is null
                ? settings : ThemeSettingsDto.Defaults;
        }
        catch (System.Text.Json.JsonException)
        {
            return ThemeSettingsDto.Defaults;
        }
    }

    /// <summary>
    /// Count and length limits are reapplied on read.
    /// </summary>
    private static WorkflowSettingsDto ParseWorkflows(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return WorkflowSettingsDto.Defaults;
        try
        {
            var settings = (System.Text.Json.JsonSerializer.Deserialize<WorkflowSettingsDto>(json, JsonOpts)
                            ?? WorkflowSettingsDto.Defaults).Normalized();
            return ValidateWorkflows(settings) is null ? settings : WorkflowSettingsDto.Defaults;
        }
        catch (System.Text.Json.JsonException)
        {
            return WorkflowSettingsDto.Defaults;
        }
    }

    /// <summary>
    /// Web defaults give camelCase property names, case-insensitive property matching and numbers
    /// readable from JSON strings. Every serialise and deserialise in this class shares this
    /// instance except the telemetry save, which builds equivalent options.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
        new(System.Text.Json.JsonSerializerDefaults.Web);
}
