/*
 * Serves GET and PUT endpoints for a company's tax identity, kept as one JSONB value on the
 * company row. A save checks the VAT management feature, then normalises the request: each field
 * is trimmed, empty becomes null, and lengths and code characters are checked, with only the first
 * problem reported. It then writes the JSON with the acting user, records an audit event and
 * reloads. A read returns the stored values, an effective copy with gaps filled from the company
 * row, and the TRN. Only active, non-deleted companies are read or written; any other id gives
 * 404.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// company.tax_identity config — taxable-person identity details that sit under the FIXED
/// VAT 201 boxes (NOT the return itself). tax_identity is a single JSONB on the company row:
/// structured fields only; null fields INHERIT the legal-entity identity (legal_name / name_ar /
/// address from the company row).
/// </summary>
internal static class TaxIdentityApi
{
    // Null/empty = inherit from the legal entity; any other value must be short and tidy.
    private const int MaxText = 250;
    /// <summary>
    /// Cap for TAN and TAAN, applied after trimming when Code passes it to Text.
    /// </summary>
    private const int MaxCode = 40;

    public static void MapTalroriaTaxIdentity(this IEndpointRouteBuilder api)
    {
        api.MapGet("company/tax-identity", GetAsync);
        api.MapPut("company/tax-identity", SaveAsync);
    }

    public static async Task<IResult> GetAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var resp = await LoadAsync(conn, companyId, ct);
        // LoadAsync yields null when no active, non-deleted company row matches.
        if (resp is null) return ApiErrors.NotFound($"Company {companyId} not found.");
        return Results.Ok(resp);
    }

    public static async Task<IResult> SaveAsync(TaxIdentityDto req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        // The feature check runs before validation and any database work, so a company without VAT
        // management gets the gate response even for invalid input.
        var gate = ApiErrors.FeatureGate(ent, Feature.VatManagement);
        if (gate is not null) return gate;

        // Normalise always returns a DTO; problem carries only the first failure message, or null.
        var clean = Normalise(req, out var problem);
        if (problem is not null) return ApiErrors.Validation(problem);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The whole JSON value is replaced, so a field left empty in the request becomes null and
        // inherits again. Zero affected rows means the company is missing, inactive or deleted,
        // and the method returns 404 before any audit is written.
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE company SET tax_identity = @Json::jsonb, updated_by = @UserId
            WHERE id = @CompanyId AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, UserId = userId, Json = JsonSerializer.Serialize(clean, JsonOpts) }, cancellationToken: ct));
        if (rows == 0) return ApiErrors.NotFound($"Company {companyId} not found.");

        // The audit payload records only whether TAN and agent details are present, never their
        // values; hasAgent is true if either the agent name or the TAAN is set.
        await audit.WriteAsync("company.tax-identity.saved", "company", companyId,
            new { hasTan = clean.Tan is not null, hasAgent = clean.TaxAgentName is not null || clean.Taan is not null },
            ct);

        // Reloads on the same connection so the response shows the saved values and the recomputed
        // effective view.
        var resp = await LoadAsync(conn, companyId, ct);
        return Results.Ok(resp);
    }

    /// <summary>
    /// Normalise the inbound DTO. Each field is trimmed and empty becomes null (= inherit); a
    /// non-empty value that exceeds its cap, or a TAN/TAAN outside the tidy-code charset (letters,
    /// digits, spaces, '-', '/'), sets <paramref name="problem"/>. Internal so it can be unit
    /// tested without a database or the IEndpointRouteBuilder setup.
    /// </summary>
    internal static TaxIdentityDto Normalise(TaxIdentityDto req, out string? problem)
    {
        // The helpers share first by ref and set it only while it is still null, so the earliest
        // failing field in constructor order wins. For example, an overlong English name and a bad
        // TAN report only the name. Every field is still normalised and returned.
        string? first = null;
        var clean = new TaxIdentityDto(
            Text(req.TaxablePersonNameEn, "Taxable person name (English)", MaxText, ref first),
            Text(req.TaxablePersonNameAr, "Taxable person name (Arabic)", MaxText, ref first),
            Text(req.TaxablePersonAddressEn, "Taxable person address (English)", MaxText, ref first),
            Text(req.TaxablePersonAddressAr, "Taxable person address (Arabic)", MaxText, ref first),
            Text(req.TaxAgencyName, "Tax agency name", MaxText, ref first),
            Code(req.Tan, "TAN", ref first),
            Text(req.TaxAgentName, "Tax agent name", MaxText, ref first),
            Code(req.Taan, "TAAN", ref first));
        problem = first;
        return clean;
    }

    /// <summary>Load effective + stored. Effective fills the stored name/address gaps from the company row.</summary>
    private static async Task<TaxIdentityResponse?> LoadAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<CompanyIdentityRow>(new CommandDefinition(
            """
            SELECT tax_identity::text AS Json, name AS Name, legal_name AS LegalName, name_ar AS NameAr, trn AS Trn,
                   address->>'line1' AS Line1, address->>'line2' AS Line2, address->>'city' AS City, address->>'emirate' AS Emirate
            FROM company WHERE id = @CompanyId AND is_active AND NOT is_deleted
            """, new { CompanyId = companyId }, cancellationToken: ct));
        if (row is null) return null;

        // Null or blank JSON counts as an all-null stored identity.
        var stored = string.IsNullOrWhiteSpace(row.Json)
            ? new TaxIdentityDto(null, null, null, null, null, null, null, null)
            : JsonSerializer.Deserialize<TaxIdentityDto>(row.Json, JsonOpts)!;

        // Joins the non-blank parts, trimmed, with ", "; line1 "Office 4", null line2, city
        // "Dubai" and a blank emirate give "Office 4, Dubai".
        var address = string.Join(", ", new[] { row.Line1, row.Line2, row.City, row.Emirate }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
        // Only these three fields fall back. The English name uses legal_name unless it is blank,
        // then name, which may itself be null.
        var effective = stored with
        {
            TaxablePersonNameEn    = stored.TaxablePersonNameEn    ?? (string.IsNullOrWhiteSpace(row.LegalName) ? row.Name : row.LegalName),
            TaxablePersonNameAr    = stored.TaxablePersonNameAr    ?? (string.IsNullOrWhiteSpace(row.NameAr) ? null : row.NameAr),
            TaxablePersonAddressEn = stored.TaxablePersonAddressEn ?? (address.Length == 0 ? null : address)
        };

        return new TaxIdentityResponse(Stored: stored, Effective: effective, Trn: row.Trn);
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options serve the
    /// write and the read, so stored JSON round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    // ---- normalisation helpers ------------------------------------------------
    private static string? Text(string? v, string label, int max, ref string? first)
    {
        var t = v?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        // An overlong value is still returned, so callers must check first. Length counts UTF-16
        // code units of the trimmed text.
        if (t.Length > max && first is null) first = $"{label} must be {max} characters or fewer.";
        return t;
    }

    // TAN/TAAN: a tidy code — letters, digits, spaces, '-' and '/' only.
    private static string? Code(string? v, string label, ref string? first)
    {
        // Text handles trimming, null and the 40-character cap before the character check.
        var t = Text(v, label, MaxCode, ref first);
        if (t is null) return null;
        // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
        if (!t.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '/') && first is null)
            first = label + " may contain only letters, digits, spaces, '-' and '/'.";
        return t;
    }

    // ---- shapes -----------------------------------------------------------
    public sealed record TaxIdentityDto(
        string? TaxablePersonNameEn,
        string? TaxablePersonNameAr,
        string? TaxablePersonAddressEn,
        string? TaxablePersonAddressAr,
        string? TaxAgencyName,
        string? Tan,
        string? TaxAgentName,
        string? Taan);

    /// <summary>
    /// Trn comes from the company row, not from the tax_identity JSON.
    /// </summary>
    public sealed record TaxIdentityResponse(TaxIdentityDto Stored, TaxIdentityDto Effective, string? Trn);

    /// <summary>
    /// Dapper fills these properties by matching the SQL column aliases to the property names.
    /// </summary>
    private sealed class CompanyIdentityRow
    {
        public string? Json { get; set; }
        public string? Name { get; set; }
        public string? LegalName { get; set; }
        public string? NameAr { get; set; }
        public string? Trn { get; set; }
        public string? Line1 { get; set; }
        public string? Line2 { get; set; }
        public string? City { get; set; }
        public string? Emirate { get; set; }
    }
}
