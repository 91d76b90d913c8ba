using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

// Guard rails for the NUMBERING rule (Settings → Numbering).
//
//  • the back-stop: a rule must not mint a number that collides with one
//    already issued. The period token is part of the matched shape, so only
//    numbers issued under the same token count.
//  • reserved masters: the DocTypes whose numbers live in their own tables.
//  • looks-the-same: two rules in one branch cannot share prefix, suffix,
//    separator and period kind.
//
// @PURPOSE: Numbering-rule guard rails — reserved masters, collision probe, affix grammar.
internal static class NumberingGuard
{
    internal const string TooLowCode = "NUMBER_TOO_LOW";
    internal const string LooksSameCode = "NUMBER_LOOKS_SAME";

    /// <summary>prefix/suffix cap, in <b>characters</b>.</summary>
    internal const int AffixMax = 12;

    /// <summary>The DocTypes whose numbers live in their own tables.</summary>
    internal static readonly string[] MasterSeries =
        ["PARTY_CUS", "PARTY_SUP", "ITEM", "ASSET_VEH", "GP", "GCL", "GQC"];

    /// <summary>
    /// The comparison ignores case, so "item" counts as a master series just like "ITEM".
    /// </summary>
    internal static bool IsMasterSeries(string docType) =>
        MasterSeries.Contains(docType, StringComparer.OrdinalIgnoreCase);

    /// <summary>One affix (prefix / suffix): the shared grammar. Null when it will do.</summary>
    internal static string? CheckAffix(string? value, string what)
    {
        // A missing or empty affix is allowed and yields no error.
        if (string.IsNullOrEmpty(value))
            return null;
        if (value.Length > AffixMax)
            return $"The {what} can be at most {AffixMax} characters.";
        // The character class allows no whitespace, so a value with a space, or with only spaces,
        // is rejected.
        if (!Regex.IsMatch(value, @"^[A-Za-z0-9\-_/.#]+$"))
            return $"The {what} can use letters, digits and - _ / . # only (no spaces).";
        return null;
    }

    /// <summary>
    /// The table and column a doc type's real numbers live in, and whether that
    /// table holds several doc types (then filtered by doc_type). The master
    /// types have their own tables; every other type lives in doc.
    /// </summary>
    private static (string Table, string Column, bool OwnType)? SourceOf(string docType) =>
        docType.ToUpperInvariant() switch
        {
            "PARTY_CUS" or "PARTY_SUP" => ("party", "code", false),
            "ITEM" => ("item", "code", false),
            "ASSET_VEH" => ("garage_vehicle", "code", false),
            "GP" => ("garage_release", "gate_pass_no", false),
            "GCL" or "GQC" => ("garage_job_checklist", "checklist_no", false),
            _ => ("doc", "doc_no", true),
        };

    /// <summary>
    /// The token a series' period counting puts into its numbers: the period
    /// key without dashes for a month rule, the key itself for other period
    /// kinds, null for a rule without a period.
    /// </summary>
    internal static string? TokenOf(string? periodKind, string? key) => DocNumbering.NormalizeKind(periodKind) switch
    {
        DocNumbering.PeriodKind.None => null,
        DocNumbering.PeriodKind.Month => key?.Replace("-", ""),
        _ => key,
    };

    /// <summary>
    /// A null literal escapes to an empty string, so callers can pass affixes and separators
    /// unchecked.
    /// </summary>
    private static string Re(string? literal) => Regex.Escape(literal ?? "");

    /// <summary>
    /// The mint-collision pattern for one series shape. The same
    /// prefix+token+digits(+suffix) grammar as the formatter, with an /A&lt;n&gt;
    /// suffix allowed after a matched number.
    /// </summary>
    internal static string PatternOf(Shape s, string? token)
    {
        var sep = Re(s.Separator);
        var parts = new List<string>(4);
        if (!string.IsNullOrEmpty(s.Prefix))
            parts.Add(Re(s.Prefix));
        if (!string.IsNullOrEmpty(token))
            parts.Add(Re(token));
        // The cap of 17 digits keeps the captured text within bigint, since the SQL casts capture
        // group 1 to bigint; 17 nines is below the bigint maximum.
        parts.Add("([0-9]{1,17})");
        if (!string.IsNullOrEmpty(s.Suffix))
            parts.Add(Re(s.Suffix));
        // Every part is joined with the escaped separator, so the pattern keeps the formatter's
        // order of prefix, token, digits and suffix. For prefix "INV", separator "-", token
        // "202405" and no suffix this yields ^INV\-202405\-([0-9]{1,17})(?:/A[0-9]+)?$, which
        // matches "INV-202405-0042" and "INV-202405-0042/A1" and captures 0042.
        return "^" + string.Join(sep, parts) + @"(?:/A[0-9]+)?$";
    }

    /// <summary>
    /// The highest n issued under this shape in the given period — <c>null</c>
    /// when nothing was issued yet, and for a monthly/yearly series without a
    /// period key. One regexp_match probe over the source table.
    /// </summary>
    internal static async Task<long?> HighestIssuedAsync(NpgsqlConnection conn, Guid companyId, Shape s, string? periodKey, CancellationToken ct)
    {
        string? token = DocNumbering.NormalizeKind(s.PeriodKind) != DocNumbering.PeriodKind.None
            ? TokenOf(s.PeriodKind, periodKey)
            : null;
        // A periodic series with no key cannot form its token. Without this early return the token
        // would be null and PatternOf would leave it out, matching numbers from every period.
        if (DocNumbering.NormalizeKind(s.PeriodKind) != DocNumbering.PeriodKind.None && periodKey is null)
            return null;   // a monthly/yearly series with no period row yet: nothing issued
        if (SourceOf(s.DocType) is not (var table, var column, var ownType))
            return null;   // no source table: nothing to probe

        var pattern = PatternOf(s, token);
        // Table and column names are spliced in, not bound, so they must only ever come from
        // SourceOf. Only the pattern, company and doc type travel as parameters.
        var sql = $@"SELECT max((regexp_match({column}, @Re))[1]::bigint)
FROM {table}
WHERE company_id = @CompanyId AND {column} ~ @Re
{(ownType ? "AND doc_type = @DocType" : "")}";
        return await conn.ExecuteScalarAsync<long?>(new CommandDefinition(sql,
            new { CompanyId = companyId, Re = pattern, DocType = s.DocType.ToUpperInvariant() }, cancellationToken: ct));
    }

    /// <summary>The period key for today's date under the given period kind, for display ("Today").</summary>
    internal static async Task<string?> CurrentKeyAsync(NpgsqlConnection conn, Guid companyId, string? periodKind, CancellationToken ct)
    {
        // Without a period there is no key to show, so the database is not queried.
        if (DocNumbering.NormalizeKind(periodKind) == DocNumbering.PeriodKind.None)
            return null;
        var (_, key) = await DocNumbering.ResolvePeriodAsync(conn, null, companyId,
            DocNumbering.NormalizeKind(periodKind), DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified), ct);
        return key;
    }

    /// <summary>
    /// The NUMBER_TOO_LOW verdict, or null when the next number is safe. The
    /// period token reads the highest ISSUED number under the same token, so
    /// restarting a new month or year is fine.
    /// </summary>
    internal static async Task<IResult?> CheckNextNoAsync(NpgsqlConnection conn, Guid companyId, Shape s, string? periodKey, long nextNo, CancellationToken ct)
    {
        var highest = await HighestIssuedAsync(conn, companyId, s, periodKey, ct);
        // A null highest means nothing has been issued under this shape and period, so any next
        // number passes; otherwise the next number must be strictly greater.
        if (highest is null || nextNo > highest.Value)
            return null;
        var token = TokenOf(s.PeriodKind, periodKey);
        // The message shows the highest issued number formatted as the formatter would print it,
        // using the same token as the probe.
        var taken = DocNumbering.Format(s.Prefix, s.Suffix, s.Separator, s.Pad, token, highest.Value);
        return Results.Json(new Talroria.Contracts.ApiError(TooLowCode,
            $"Next number {nextNo.ToString(System.Globalization.CultureInfo.InvariantCulture)} would repeat {taken}, which is already used. "
            + $"The lowest you can use is {(highest.Value + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)}."), statusCode: StatusCodes.Status422UnprocessableEntity);
    }

    /// <summary>
    /// LOOKS_SAME: another rule in the branch numbers its documents the same
    /// way — same prefix, suffix, separator and period kind (pad sizes do not
    /// matter). Disabled rules count too.
    /// </summary>
    internal static async Task<IResult?> CheckLooksSameAsync(NpgsqlConnection conn, Guid companyId, Guid? branchId, Guid? exceptId, Shape s, CancellationToken ct)
    {
        // A rule with an empty or null prefix is never reported as looking the same as another
        // rule.
        if (string.IsNullOrEmpty(s.Prefix))
            return null;   // no prefix: nothing to share
        var other = await conn.QueryFirstOrDefaultAsync<string?>(new CommandDefinition(
            @"SELECT doc_type FROM numbering_series
WHERE company_id = @CompanyId AND NOT is_deleted
  AND branch_id IS NOT DISTINCT FROM @BranchId
  AND doc_type <> @DocType
  AND (@ExceptId::uuid IS NULL OR id <> @ExceptId)
  AND COALESCE(prefix, '') = @Prefix AND COALESCE(suffix, '') = @Suffix
  AND separator = @Separator AND period_kind = @PeriodKind
LIMIT 1",
            new
            {
                CompanyId = companyId, BranchId = branchId,
                DocType = s.DocType.ToUpperInvariant(), ExceptId = exceptId,
                Prefix = s.Prefix ?? "", Suffix = s.Suffix ?? "",
                Separator = s.Separator, PeriodKind = s.PeriodKind,
            }, cancellationToken: ct));
        return other is null ? null : Results.Json(new Talroria.Contracts.ApiError(LooksSameCode,
            $"{other} already numbers its documents with '{s.Prefix}', so the two kinds would look the same. Choose a different prefix."), statusCode: StatusCodes.Status422UnprocessableEntity);
    }

    /// <summary>
    /// Every non-deleted series of the company with its highest issued number
    /// and that number formatted. One query of the series, then one probe each.
    /// </summary>
    /// <param name="branches">A branch-limited reader's branches: only their series and the company-wide
    /// ones are listed; null lists every series.</param>
    internal static async Task<List<Talroria.Contracts.NumberingUsageDto>> UsageAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct,
        Guid[]? branches = null)
    {
        // Materialised first, so no reader stays open while each series is probed.
        var rows = (await conn.QueryAsync<(Guid Id, string DocType, string? Prefix, string? Suffix, string Separator, short Pad, string? PeriodKind, string? PeriodKey)>(new CommandDefinition(
                @"SELECT id, doc_type, prefix, suffix, separator, pad, period_kind, period_key
FROM numbering_series WHERE company_id = @CompanyId AND NOT is_deleted
  AND (@Branches::uuid[] IS NULL OR branch_id IS NULL OR branch_id = ANY(@Branches::uuid[]))",
                new { CompanyId = companyId, Branches = branches }, cancellationToken: ct)))
            .ToList();
        var result = new List<Talroria.Contracts.NumberingUsageDto>(rows.Count);
        foreach (var r in rows)
        {
            // The stored period key can be null here; HighestIssuedAsync receives r.PeriodKey
            // separately and returns null for a periodic series without a key.
            var s = new Shape(r.DocType, r.Prefix, r.Suffix, r.Separator, r.Pad, r.PeriodKind, r.PeriodKey!);
            var high = await HighestIssuedAsync(conn, companyId, s, r.PeriodKey, ct);
            var last = high is null ? null : Talroria.Edge.Domain.DocNumbering.Format(
                r.Prefix, r.Suffix, r.Separator, r.Pad,
                TokenOf(r.PeriodKind, r.PeriodKey), high.Value);
            result.Add(new Talroria.Contracts.NumberingUsageDto(r.Id, r.DocType, high, last));
        }
        return result;
    }

    internal sealed record Shape(string DocType, string? Prefix, string? Suffix,
        string Separator, short Pad, string? PeriodKind, string PeriodKey = "");
}
