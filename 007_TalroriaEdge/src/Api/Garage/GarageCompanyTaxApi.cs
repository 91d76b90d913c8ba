/*
 * Decides whether a company may issue tax invoices and other sales documents, and exposes that
 * state over HTTP. StateAsync reads the company's TRN and name plus a notVatRegistered flag from
 * the garage.company setting row. It asks IsDemoAsync whether demo rules apply and passes
 * everything to the pure Evaluate, which builds the readiness DTO. BlockAsync reuses that state to
 * refuse document submits, CleanIdentityAsync blanks seeded placeholder identity values outside
 * demo, and PutAsync writes the flag and then returns the recomputed state.
 */
using System.Data.Common;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Company-tax readiness gate. Company-wide: Get/Put/Block take no location. Storage is an
/// app_setting row ("garage.company"), not a column on company: a key whose object is merged into the
/// jsonb app_setting.value, and so needs no schema migration.
/// </summary>
public static class GarageCompanyTaxApi
{
    public const string SettingKey = "garage.company";
    /// <summary>
    /// Seeded sample values; matching any of them marks the identity as unfinished. TRN matching
    /// uses digits only, so a formatted copy of this number also counts.
    /// </summary>
    public const string PlaceholderTrn = "100000000000003";
    public const string PlaceholderName = "ABC Trading LLC";
    public const string PlaceholderNameAr = "شركة إيه بي سي للتجارة ذ.م.م";
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/company-tax", GetAsync);
        api.MapPut("/garage/company-tax", PutAsync);
    }

    internal static GarageCompanyTaxDto Evaluate(string? trn, string? name, bool notVatRegistered, bool demo)
    {
        // Keeps only ASCII digits, so separators are ignored: "1234-5678 9012-345" becomes 15
        // digits and passes, while the placeholder written with dashes still matches
        // PlaceholderTrn.
        var digits = new string((trn ?? "").Where(char.IsAsciiDigit).ToArray());
        bool trnPlaceholder = digits == PlaceholderTrn;
        bool trnOk = digits.Length == 15 && !trnPlaceholder;
        // Name: placeholder if it is still the literal seed value, OR, on a real DB (not demo),
        // empty. A real garage must have entered its identity. In demo a blank name is tolerated.
        bool namePlaceholder = string.Equals((name ?? "").Trim(), PlaceholderName, StringComparison.OrdinalIgnoreCase)
                               || (!demo && string.IsNullOrWhiteSpace(name));
        string? reason = null;
        // Outside demo, a reason is set only when the company claims VAT registration and lacks a
        // valid TRN. The name never affects CanIssueTaxInvoice, which is simply reason == null.
        if (!demo && !notVatRegistered && !trnOk)
            reason = trnPlaceholder
                ? "Your company still has the sample tax number (TRN). Enter your real 15-digit TRN in Settings > Company, or tick Not VAT registered."
                : "Your company has no tax number (TRN) yet. Enter your 15-digit TRN in Settings > Company, or tick Not VAT registered, before you issue a tax invoice.";
        // Returns the trimmed TRN as entered, not the digit-only form, or null when it is blank.
        return new GarageCompanyTaxDto(string.IsNullOrWhiteSpace(trn) ? null : trn.Trim(), trnOk, trnPlaceholder,
            namePlaceholder, notVatRegistered, demo, reason == null, reason);
    }

    internal static async Task<bool> IsDemoAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, CancellationToken ct)
    {
        // The static flag short-circuits the query. Otherwise demo means a '.demo' migration was
        // applied and no live garage.setup-claimed setting exists.
        if (DataMode.IsDemo) return true;
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM schema_migration WHERE version LIKE '%.demo')\r\n" +
            "   AND NOT EXISTS (SELECT 1 FROM app_setting WHERE key = 'garage.setup-claimed' AND NOT is_deleted)",
            transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>Saving company identity: clear placeholder name/TRN when not in the demo schema (so readiness still fails). Returns effective name/nameAr/trn.</summary>
    internal static async Task<(string name, string nameAr, string? trn)> CleanIdentityAsync(NpgsqlConnection conn, Guid companyId, string? name, string? nameAr, string? trn, CancellationToken ct)
    {
        bool nameIsPh = string.Equals((name ?? "").Trim(), PlaceholderName, StringComparison.OrdinalIgnoreCase);
        bool arIsPh = string.Equals((nameAr ?? "").Trim(), PlaceholderNameAr, StringComparison.Ordinal);
        string? d = new string((trn ?? "").Where(char.IsAsciiDigit).ToArray());
        bool trnIsPh = d == PlaceholderTrn;
        // With no placeholder present, no query runs and the inputs are returned as given.
        if (!nameIsPh && !arIsPh && !trnIsPh) return (name!, nameAr!, trn);
        if (await IsDemoAsync(conn, null, ct)) return (name!, nameAr!, trn);
        // Only fields that match a placeholder are blanked. A real name saved with the sample TRN
        // keeps the name and gets an empty TRN, which Evaluate then treats as missing.
        return (nameIsPh ? "" : name!, arIsPh ? "" : nameAr!, trnIsPh ? "" : trn);
    }

    internal static async Task<GarageCompanyTaxDto> StateAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // Passing tx lets callers inside a transaction see their own uncommitted changes. A
        // missing company row yields a default tuple of nulls, which Evaluate handles as blank.
        var row = await conn.QuerySingleOrDefaultAsync<(string? Trn, string Name)>(new CommandDefinition(
            "SELECT trn AS Trn, name AS Name FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = SettingKey }, tx, cancellationToken: ct));
        bool notVat = false;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // Only a literal JSON true sets the flag; a missing key, any other value type or
            // malformed JSON leaves it false.
            try { using var doc = JsonDocument.Parse(raw); notVat = doc.RootElement.TryGetProperty("notVatRegistered", out var n) && n.ValueKind == JsonValueKind.True; } catch (JsonException) { }
        }
        bool demo = await IsDemoAsync(conn, tx, ct);
        return Evaluate(row.Trn, row.Name, notVat, demo);
    }

    /// <summary>Readiness-gate block for a tax-invoice (SI/SR/CN) submit, or any sales-document submit while the company identity is still a placeholder (or blank on a real DB). Null if nothing.</summary>
    internal static async Task<SubmitWarningDto?> BlockAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid docId, CancellationToken ct)
    {
        var type = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT doc_type FROM doc WHERE id = @DocId AND company_id = @CompanyId", new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        // A missing document (null type) or a non-sales type is never blocked.
        if (type is not ("SI" or "SR" or "CN" or "DN" or "SQ" or "SO" or "PFI")) return null;
        var st = await StateAsync(conn, tx, companyId, ct);
        // For SI, SR and CN, only TRN readiness decides, and Reason is non-null whenever
        // CanIssueTaxInvoice is false. The other sales types are blocked only by a placeholder
        // name or TRN outside demo.
        if (type is "SI" or "SR" or "CN")
            return st.CanIssueTaxInvoice ? null : new SubmitWarningDto("COMPANY_TRN_REQUIRED", "BLOCK", st.Reason!);
        if (!st.Demo && (st.NameIsPlaceholder || st.TrnIsPlaceholder))
            return new SubmitWarningDto("COMPANY_IDENTITY_REQUIRED", "BLOCK",
                "Your company still has the sample name or tax number. Open Settings > Company profile and enter your real garage name (and TRN), then issue this document again.");
        return null;
    }

    public static async Task<IResult> GetAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Access is checked before the company is resolved or a connection is opened.
        if (GarageAccess.Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await StateAsync(conn, null, companyId, ct));
    }

    public static async Task<IResult> PutAsync(GarageCompanyTaxRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Upsert: jsonb || merges the new key into the existing object, so other keys in
        // garage.company survive, and a soft-deleted row is revived. A null request stores false.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO app_setting (company_id, key, value, updated_by)\r\n" +
            "VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)\r\n" +
            "ON CONFLICT (company_id, key) DO UPDATE\r\n" +
            "SET value = COALESCE(app_setting.value, '{}'::jsonb) || EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by",
            new { CompanyId = companyId, Key = SettingKey, UserId = userId, Value = JsonSerializer.Serialize(new { notVatRegistered = req?.NotVatRegistered == true }) }, cancellationToken: ct));
        // Returns the recomputed state rather than echoing the request, so the caller sees the
        // effective readiness.
        return Results.Ok(await StateAsync(conn, null, companyId, ct));
    }
}
