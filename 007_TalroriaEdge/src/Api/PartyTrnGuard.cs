using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Server-side TRN discipline for party masters. The save endpoints check
/// format and uniqueness here before a party is stored.
/// Format rules: UAE 15 digits, Bahrain 15-digit VAT account, Saudi 15 digits
/// starting with 3, Oman "OM" + 10 digits. Unknown countries and GCC_* or
/// NON_GCC treatments skip the check — a shape that can't be vouched for
/// isn't blocked.
/// </summary>
internal static class PartyTrnGuard
{
    private static readonly Regex Fifteen = new(@"^[0-9]{15}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Saudi = new(@"^3[0-9]{14}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Oman = new(@"^OM[0-9]{10}$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Blank or whitespace becomes null, which both callers treat as "no TRN recorded".
    /// </summary>
    public static string? Clean(string? trn) =>
        string.IsNullOrWhiteSpace(trn) ? null : trn.Trim();

    /// <summary>Null when the TRN fits the company's country spec; else the message.</summary>
    public static string? FormatError(string? companyCountry, string? taxTreatment, string? trn)
    {
        var t = Clean(trn);
        if (t is null) return null;
        // GCC_* and NON_GCC treatments return before the country switch, so their TRNs are never
        // format-checked.
        if (taxTreatment is not null && taxTreatment.StartsWith("GCC_", StringComparison.Ordinal)) return null;
        if (taxTreatment == "NON_GCC") return null;

        // A null or unknown country yields null, which lets any shape through rather than blocking
        // it.
        return (companyCountry ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "AE" => Fifteen.IsMatch(t) ? null : "TRN must be exactly 15 digits (a UAE TRN).",
            "BH" => Fifteen.IsMatch(t) ? null : "VAT account number must be exactly 15 digits.",
            "SA" => Saudi.IsMatch(t) ? null : "VAT number must be 15 digits and start with 3.",
            "OM" => Oman.IsMatch(t) ? null : "VATIN must read OM followed by 10 digits.",
            _ => null,
        };
    }

    private sealed record TrnClash(string Code, string Name, string Kind);

    /// <summary>The party kinds a CUSTOMER or SUPPLIER master overlaps:
    /// BOTH overlaps either role.</summary>
    public static string[] OverlappingKinds(string kind) => kind.ToUpperInvariant() switch
    {
        "CUSTOMER" => ["CUSTOMER", "BOTH"],
        "SUPPLIER" => ["SUPPLIER", "BOTH"],
        _ => ["CUSTOMER", "SUPPLIER", "BOTH"],
    };

    /// <summary>The shared save-time guard for the create and update paths:
    /// the TRN must fit the company's country spec and must not already
    /// belong to another live party in the same role. Null = allowed.</summary>
    public static async Task<IResult?> CheckAsync(
        NpgsqlConnection conn, Guid companyId, Guid? selfId, string kind,
        string? trn, string? taxTreatment, bool onlyIfChanged, CancellationToken ct)
    {
        var t = Clean(trn);
        if (t is null) return null; // not recorded

        // Without a selfId there is no stored row to compare against, so a create always runs the
        // full check.
        if (onlyIfChanged && selfId is not null)
        {
            var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT trn FROM party WHERE id = @Id AND company_id = @CompanyId",
                new { Id = selfId.Value, CompanyId = companyId }, cancellationToken: ct));
            // An unchanged TRN returns early, so format and duplicate checks run again only when
            // the value differs from the stored one. The comparison ignores case, so changing
            // "om…" to "OM…" counts as unchanged.
            if (string.Equals(Clean(existing), t, StringComparison.OrdinalIgnoreCase)) return null;
        }

        var country = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT country FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct));
        var fmt = FormatError(country, taxTreatment, t);
        if (fmt is not null) return Results.Json(new ApiError("TRN_INVALID", fmt), statusCode: 422);

        // Matches a party of the same company that is not deleted and not the record being saved,
        // in a kind that overlaps the requested one. The stored TRN is trimmed and upper-cased
        // before comparing, so " om1234567890" collides with "OM1234567890". ORDER BY code with
        // LIMIT 1 makes the reported clash the same on every call.
        var clash = await conn.QueryFirstOrDefaultAsync<TrnClash>(new CommandDefinition(
            """
            SELECT p.code, p.name, p.kind
            FROM party p
            WHERE p.company_id = @CompanyId AND NOT p.is_deleted
              AND (@SelfId::uuid IS NULL OR p.id <> @SelfId)
              AND p.kind = ANY(@Kinds)
              AND upper(btrim(coalesce(p.trn, ''))) = upper(@Trn)
            ORDER BY p.code
            LIMIT 1
            """,
            new { CompanyId = companyId, SelfId = selfId, Kinds = OverlappingKinds(kind), Trn = t },
            cancellationToken: ct));
        if (clash is not null)
        {
            // A clash with BOTH, or with any other kind, is reported as "customer/supplier".
            var role = clash.Kind switch { "SUPPLIER" => "supplier", "CUSTOMER" => "customer", _ => "customer/supplier" };
            return Results.Json(new ApiError(
                "TRN_DUPLICATE",
                $"TRN {t} is already used by {role} {clash.Code} - {clash.Name}. " +
                $"A TRN identifies one business; open that record instead of adding a second one."), statusCode: 422);
        }

        return null;
    }
}
