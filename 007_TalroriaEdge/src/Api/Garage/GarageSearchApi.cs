using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>Single-box unified garage lookup — cars + customers + job cards in one request, ranked exact ▸ prefix ▸ anywhere.
/// <para>A partial ALNUM query matches <c>plate_display</c> with separators stripped as well as <c>primary_ref</c>,
/// so a plate typed with or without spaces finds the car, and the merged list is ordered by one rank across all
/// three entities.</para></summary>
public static class GarageSearchApi {
    private const int MinQuery = 2;
    private const int DefaultLimit = 12;
    private const int MaxLimit = 30;
    private const int PerKind = 8;

    public static void Map(IEndpointRouteBuilder api) => api.MapGet("/garage/search", SearchAsync);

    public static async Task<IResult> SearchAsync(
        string? q, int? limit,
        Contracts.IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null gate is an early refusal result and is returned as is, before any query text
        // is read.
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;

        var query = (q ?? "").Trim();
        // Trimmed input shorter than 2 characters returns an empty hit list without opening a
        // connection.
        if (query.Length < MinQuery)
            return Results.Ok(new GarageSearchResultDto(query, Array.Empty<GarageSearchHitDto>()));
        // A missing limit gives 12; any value is forced into 1..30, e.g. 0 ⇒ 1 and 99 ⇒ 30.
        var take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);

        // The caller's access band: customer hits (contact detail) only when the user may see contacts;
        // job cards are branch-scoped.
        var user = await scope.UserAsync(ct);
        // When false, the customer query is never run, so no name or phone leaves the server for
        // this user.
        var contacts = GarageAccess.CanSeeContacts(user);
        var companyId = await scope.CompanyIdAsync(ct);
        // Job cards are filtered by these ids unless allBranches is set.
        var (allBranches, allowedBranchIds) = await GarageAccess.BranchScopeAsync(scope, ct);

        // One shared token expansion drives every query below; the phone strand is gated to phone-shaped
        // input so letters/words never substring-hit phone numbers.
        var tokens = GarageSearchText.Tokens(query);
        var likeTokens = GarageSearchText.LikeTokens(query);              // ALL must match (accent-folded, anywhere)
        var alnum = GarageSearchText.Alnum(query);                        // LATIN counter alnum (plate/ref keep ASCII)
        var digits = PlateParser.NormalizeDigits(query);
        var phoneDigits = new string(digits.Where(char.IsAsciiDigit).ToArray());
        const string phoneChars = " ()+-.";
        // Phone matching needs at least 3 digits and nothing but digits and " ()+-."; "ab12" or
        // "12 main" therefore never reach the phone columns.
        var phoneOk = phoneDigits.Length >= 3 && digits.All(c => char.IsAsciiDigit(c) || phoneChars.Contains(c));
        var national = GarageTypeaheadApi.Terms.National(phoneDigits);
        var phoneLikes = new List<string>();
        var startLikes = new List<string>();
        if (phoneOk)
        {
            phoneLikes.Add($"%{phoneDigits}%");
            // The national form is added only when it differs and still has 4+ digits, so
            // stripping a country code never widens the anywhere-match to a very short run.
            if (national.Length >= 4 && national != phoneDigits) phoneLikes.Add($"%{national}%");
            // The start-anchored pattern lets a 2- or 3-digit national prefix hit the beginning of
            // a number without an anywhere-match on those few digits.
            if (national.Length >= 2) startLikes.Add($"{national}%");
        }
        // The 2..20 band keeps the plate and ref LIKE patterns short; outside it every plate/ref
        // strand is switched off in SQL through @AlnumOk rather than by building a different
        // query.
        var alnumOk = alnum.Length >= MinQuery && alnum.Length <= 20;     // keeps LIKE bounded
        // Job doc numbers are compared upper-case on both sides, so "jc-12" ranks as exact for
        // "JC-12".
        var upperQuery = query.ToUpperInvariant();                        // doc numbers compare upper-case

        var hits = new List<GarageSearchHitDto>();
        await using var conn = await db.OpenConnectionAsync(ct);

        // ── CARS ── plate_display (separators stripped) + primary_ref + ref_code + make/model/colour/year;
        // secondary_ref only for an ALNUM of 5+ characters
        {
            // Rank 0 is an exact plate/ref match with separators stripped, 1 a prefix, 2 anything
            // else; make/model/colour/year hits always rank 2.
            var cars = (await conn.QueryAsync<CarRow>(new CommandDefinition($"""
SELECT a.id AS Id, COALESCE(a.plate_display, a.primary_ref, '') AS Plate, a.make AS Make, a.model AS Model, a.model_year::int AS Year,
       o.name AS OwnerName,
       CASE WHEN @AlnumOk AND (upper(regexp_replace(COALESCE(a.plate_display, ''), '[^A-Za-z0-9]', '', 'g')) = @Alnum
                               OR upper(COALESCE(a.ref_code, '') || COALESCE(a.primary_ref, '')) = @Alnum
                               OR upper(COALESCE(a.secondary_ref, '')) = @Alnum) THEN 0
            WHEN @AlnumOk AND (upper(regexp_replace(COALESCE(a.plate_display, ''), '[^A-Za-z0-9]', '', 'g')) LIKE @AlnumStarts ESCAPE '\'
                               OR upper(COALESCE(a.primary_ref, '')) LIKE @AlnumStarts ESCAPE '\') THEN 1
            ELSE 2 END AS Rank
FROM garage_vehicle a
LEFT JOIN party o ON o.id = a.party_id AND o.company_id = a.company_id AND NOT o.is_deleted
WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND a.is_active AND a.asset_class = 'VEHICLE'
  AND (   (@AlnumOk AND (upper(regexp_replace(COALESCE(a.plate_display, ''), '[^A-Za-z0-9]', '', 'g')) LIKE @AlnumLike ESCAPE '\'
                         OR upper(COALESCE(a.primary_ref, '')) LIKE @AlnumLike ESCAPE '\'
                         OR upper(COALESCE(a.ref_code, '') || COALESCE(a.primary_ref, '')) LIKE @AlnumLike ESCAPE '\'))
       OR (@AlnumOk AND length(@Alnum) >= 5 AND upper(COALESCE(a.secondary_ref, '')) LIKE @AlnumLike ESCAPE '\')
       OR (cardinality(@LikeTokens) > 0 AND {GarageSearchText.FoldSql("COALESCE(a.make, '') || ' ' || COALESCE(a.model, '') || ' ' || COALESCE(a.colour, '') || ' ' || COALESCE(a.model_year::text, '')")} LIKE ALL(@LikeTokens)))
ORDER BY Rank, COALESCE(a.plate_display, a.primary_ref, ''), a.id
LIMIT @PerKind
""",
                new { CompanyId = companyId, AlnumOk = alnumOk, Alnum = alnum, AlnumLike = $"%{GarageAccess.LikeEscape(alnum)}%",
                      AlnumStarts = $"{GarageAccess.LikeEscape(alnum)}%", LikeTokens = likeTokens, PerKind },
                cancellationToken: ct))).ToList();
            foreach (var c in cars)
                hits.Add(new GarageSearchHitDto("CAR", c.Id, c.Plate,
                    Join(c.Make, c.Model, c.Year?.ToString(), c.OwnerName),
                    $"/garage/vehicles/{c.Id}", null, c.Rank));
        }

        // ── CUSTOMERS ── name tokens (accent-folded) + a partial phone hit across the mobile and phone columns,
        // both as the raw digits and as the national number (country code and leading zeros stripped, matched
        // from the start). Hits carry the Arabic name, phone and car count / latest plate.
        if (contacts)
        {
            // Rank 0 here means the stored mobile or phone, reduced to its national number, equals
            // the query's national number exactly.
            var people = (await conn.QueryAsync<CustomerRow>(new CommandDefinition($"""
SELECT p.id AS Id, p.name AS Name, p.name_ar AS NameAr, COALESCE(p.mobile, p.phone) AS Phone,
       (SELECT count(*)::int FROM garage_vehicle a
        WHERE a.party_id = p.id AND a.company_id = p.company_id AND a.asset_class = 'VEHICLE' AND a.is_active AND NOT a.is_deleted) AS CarCount,
       (SELECT COALESCE(a.plate_display, a.primary_ref) FROM garage_vehicle a
        WHERE a.party_id = p.id AND a.company_id = p.company_id AND a.asset_class = 'VEHICLE' AND a.is_active AND NOT a.is_deleted
        ORDER BY a.updated_at DESC, a.id LIMIT 1) AS LatestPlate,
       CASE WHEN cardinality(@PhoneLikes) > 0 AND (regexp_replace(regexp_replace(regexp_replace(COALESCE(p.mobile, ''), '\D', '', 'g'), '^(00)?971', ''), '^0+', '') = @National
                                                  OR regexp_replace(regexp_replace(regexp_replace(COALESCE(p.phone, ''), '\D', '', 'g'), '^(00)?971', ''), '^0+', '') = @National) THEN 0
            WHEN cardinality(@LikeTokens) > 0 AND {GarageSearchText.FoldSql("COALESCE(p.name, '')")} LIKE @FirstPrefix ESCAPE '\' THEN 1
            ELSE 2 END AS Rank
FROM party p
WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.is_active AND p.kind IN ('CUSTOMER','BOTH')
  AND (   (cardinality(@LikeTokens) > 0 AND {GarageSearchText.FoldSql("COALESCE(p.name, '') || ' ' || COALESCE(p.name_ar, '') || ' ' || COALESCE(p.code, '')")} LIKE ALL(@LikeTokens))
       OR (cardinality(@PhoneLikes) > 0 AND (regexp_replace(COALESCE(p.mobile, ''), '\D', '', 'g') LIKE ANY(@PhoneLikes)
                                             OR regexp_replace(COALESCE(p.phone, ''), '\D', '', 'g') LIKE ANY(@PhoneLikes)
                                             OR regexp_replace(regexp_replace(regexp_replace(COALESCE(p.mobile, ''), '\D', '', 'g'), '^(00)?971', ''), '^0+', '') LIKE ANY(@StartLikes)
                                             OR regexp_replace(regexp_replace(regexp_replace(COALESCE(p.phone, ''), '\D', '', 'g'), '^(00)?971', ''), '^0+', '') LIKE ANY(@StartLikes))))
ORDER BY Rank, lower(p.name), p.id
LIMIT @PerKind
""",
                new { CompanyId = companyId, LikeTokens = likeTokens, PhoneLikes = phoneLikes.ToArray(),
                      StartLikes = startLikes.ToArray(), National = national, FirstPrefix = tokens.Length == 0 ? "" : $"{GarageAccess.LikeEscape(tokens[0])}%", PerKind },
                cancellationToken: ct))).ToList();
            foreach (var p in people)
            {
                // Zero cars gives no fragment and one car shows its plate; more shows the count,
                // e.g. 3 ⇒ "3 cars".
                var carPart = p.CarCount == 0 ? null : p.CarCount == 1 ? p.LatestPlate : $"{p.CarCount} cars";
                hits.Add(new GarageSearchHitDto("CUSTOMER", p.Id, p.Name,
                    Join(p.NameAr, p.Phone, carPart),
                    $"/garage/customers/{p.Id}", null, p.Rank, string.IsNullOrWhiteSpace(p.NameAr) ? null : p.NameAr));
            }
        }

        // ── JOB CARDS ── doc_no + LPO no. + manual reference + plate + customer name + vehicle, branch-scoped.
        // No state filter — closed cards are findable too.
        {
            // Both an exact doc_no and an exact stripped plate rank 0; only doc_no gives a prefix
            // rank of 1.
            var jobs = (await conn.QueryAsync<JobRow>(new CommandDefinition($"""
SELECT d.id AS Id, d.doc_no AS DocNo, a.plate_display AS Plate, a.make AS Make, a.model AS Model, p.name AS CustomerName,
       NULLIF(btrim(d.lpo_no), '') AS Lpo, NULLIF(btrim(d.manual_ref), '') AS ManualRef,
       {GarageJobTile.KeySql("d.workflow_state", "d.status")} AS Tile,
       CASE WHEN upper(d.doc_no) = @UpperQuery THEN 0
            WHEN @AlnumOk AND upper(regexp_replace(COALESCE(a.plate_display, ''), '[^A-Za-z0-9]', '', 'g')) = @Alnum THEN 0
            WHEN upper(d.doc_no) LIKE @UpperPrefix ESCAPE '\' THEN 1 ELSE 2 END AS Rank
FROM doc d
LEFT JOIN party p ON p.id = d.party_id AND NOT p.is_deleted
LEFT JOIN garage_vehicle a ON a.id = d.garage_vehicle_id AND a.company_id = d.company_id
WHERE d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted
  AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
  AND (   upper(d.doc_no) LIKE @UpperLike ESCAPE '\'
       -- owner request 2026-10-26: the customer's LPO no. and the manual (paper) reference no. find the job
       OR upper(COALESCE(d.lpo_no, '')) LIKE @UpperLike ESCAPE '\'
       OR upper(COALESCE(d.manual_ref, '')) LIKE @UpperLike ESCAPE '\'
       OR (@AlnumOk AND upper(regexp_replace(COALESCE(a.plate_display, ''), '[^A-Za-z0-9]', '', 'g')) LIKE @AlnumLike ESCAPE '\')
       OR (cardinality(@LikeTokens) > 0 AND {GarageSearchText.FoldSql("COALESCE(p.name, '') || ' ' || COALESCE(p.name_ar, '')")} LIKE ALL(@LikeTokens))
       OR (cardinality(@LikeTokens) > 0 AND {GarageSearchText.FoldSql("COALESCE(a.make, '') || ' ' || COALESCE(a.model, '') || ' ' || COALESCE(a.colour, '')")} LIKE ALL(@LikeTokens)))
ORDER BY Rank, d.doc_date DESC, d.doc_no DESC
LIMIT @PerKind
""",
                new { CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds,
                      AlnumOk = alnumOk, Alnum = alnum, AlnumLike = $"%{GarageAccess.LikeEscape(alnum)}%", LikeTokens = likeTokens,
                      UpperQuery = upperQuery, UpperPrefix = $"{GarageAccess.LikeEscape(upperQuery)}%", UpperLike = $"%{GarageAccess.LikeEscape(upperQuery)}%", PerKind },
                cancellationToken: ct))).ToList();
            foreach (var j in jobs)
            {
                // The LPO / manual-ref values are added to the subline only when the query hit one of them.
                hits.Add(new GarageSearchHitDto("JOB", j.Id, j.DocNo,
                    Join(j.Plate, j.Make, j.Model, j.CustomerName,
                        j.Lpo is not null && j.Lpo.Contains(query, StringComparison.OrdinalIgnoreCase) ? $"LPO {j.Lpo}" : null,
                        j.ManualRef is not null && j.ManualRef.Contains(query, StringComparison.OrdinalIgnoreCase) ? $"Ref {j.ManualRef}" : null),
                    $"/garage/jobs/{j.Id}", j.Tile, j.Rank));
            }
        }

        // Each entity query is capped at PerKind (8) before merging, so the merged list holds at
        // most 24 and take (max 30) can never fill from one kind alone.
        var ranked = hits
            .OrderBy(h => h.Rank)                 // exact ▸ prefix ▸ anywhere, whatever the entity
            .ThenBy(h => KindOrder(h.Kind))       // cars, then customers, then job cards on ties
            .Take(take)
            .ToList();
        return Results.Ok(new GarageSearchResultDto(query, ranked));
    }

    /// <summary>Subline — non-blank fragments joined ` · `, each trimmed; null when nothing survives.</summary>
    private static string? Join(params string?[] parts)
    {
        // Blank fragments are skipped before joining, so no doubled " · " appears; all-blank input
        // returns null, not "".
        var s = string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// Ties within a rank list cars first, then customers, and any other kind last.
    /// </summary>
    internal static int KindOrder(string kind) => kind switch {
        "CAR" => 0, "CUSTOMER" => 1, _ => 2,
    };

    // Dapper POCOs — row binding is by property NAME, so the SQL aliases are the contract.
    private sealed class CarRow { public Guid Id { get; set; } public string Plate { get; set; } = ""; public string? Make { get; set; } public string? Model { get; set; } public int? Year { get; set; } public string? OwnerName { get; set; } public int Rank { get; set; } }
    /// <summary>
    /// Row binding is by property name, so renaming a property breaks the matching SQL alias.
    /// </summary>
    private sealed class CustomerRow { public Guid Id { get; set; } public string Name { get; set; } = ""; public string? NameAr { get; set; } public string? Phone { get; set; } public int CarCount { get; set; } public string? LatestPlate { get; set; } public int Rank { get; set; } }
    private sealed class JobRow { public Guid Id { get; set; } public string DocNo { get; set; } = ""; public string? Plate { get; set; } public string? Make { get; set; } public string? Model { get; set; } public string? CustomerName { get; set; } public string? Lpo { get; set; } public string? ManualRef { get; set; } public string? Tile { get; set; } public int Rank { get; set; } }
}

/// <summary>Accent-insensitive search text shared by the garage searches, so every one agrees on which text
/// matches a query.</summary>
/// <remarks>Two alphabets, kept apart: NAMES/MAKES/COLOURS fold (lowercase + Arabic-Indic digits→Latin +
/// alef/ya/teh-marbuta/hamza-carrier fold, diacritics and tatweel dropped); PLATES/REFS keep ASCII alnum.</remarks>
internal static class GarageSearchText
{
    // Characters of From beyond the length of To are dropped (diacritics and tatweel).
    private const string From = "أإآٱىةؤئًٌٍَُِّْـ";
    /// <summary>
    /// To is shorter than From on purpose: Fold and FoldSql both drop every From character past
    /// To's length, so appending to To would start mapping marks that are meant to vanish.
    /// </summary>
    private const string To = "اااايهوي";

    /// <summary>Arabic-Indic digits to Latin → lowercase → folded. Empty → "".</summary>
    internal static string Fold(string? value)
    {
        // Null and empty both give "", so Tokens on them yields the empty array.
        if (string.IsNullOrEmpty(value)) return "";
        // Digits are normalized before lowercasing so Arabic-Indic digits in names match Latin
        // digits typed in the query.
        var s = PlateParser.NormalizeDigits(value).ToLowerInvariant();
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s)
        {
            // IndexOf is used because the map is positional: the character at From[i] becomes
            // To[i].
            var i = From.IndexOf(ch);
            if (i < 0) sb.Append(ch);
            else if (i < To.Length) sb.Append(To[i]);   // diacritics and tatweel are dropped
        }
        return sb.ToString();
    }

    /// <summary>Folded tokens: non-empty [letter|digit] runs, deduped ordinal, capped at 6 (punctuation/separators
    /// ignored — "fatima-sw" ⇒ fatima,sw; a bare separator run yields the empty array).</summary>
    internal static string[] Tokens(string? value)
    {
        var s = Fold(value);
        var raw = new List<string>();
        var cur = new System.Text.StringBuilder();
        foreach (var ch in s)
        {
            // Any non letter/digit ends a token, so "fatima-sw" splits into two tokens that must
            // both match.
            if (char.IsLetterOrDigit(ch)) cur.Append(ch);
            else if (cur.Length > 0) { raw.Add(cur.ToString()); cur.Clear(); }
        }
        if (cur.Length > 0) raw.Add(cur.ToString());
        // Dedup runs before the cap, so a query with repeated words still contributes up to 6
        // distinct tokens; words past the sixth are ignored.
        return raw.Distinct(StringComparer.Ordinal).Take(6).ToArray();
    }

    /// <summary>Per-token LIKE patterns for Dapper (Fold-then-escape, non-empty tokens only). Callers add a
    /// <c>cardinality(@LikeTokens) &gt; 0</c> guard — wildcard-only input ("%") tokenizes empty and must neither
    /// accept nor reject.</summary>
    internal static string[] LikeTokens(string? value) =>
        Tokens(value).Select(t => $"%{GarageAccess.LikeEscape(t)}%").ToArray();

    /// <summary>SQL expression that folds a text column for a <c>LIKE ALL(@LikeTokens)</c> contains-match (lower →
    /// alef/ya/teh-marbuta fold, diacritics and tatweel dropped). PostgreSQL <c>translate()</c> drops characters
    /// that have no counterpart.</summary>
    internal static string FoldSql(string expression) =>
        $"translate(lower({expression}), '{From}', '{To}')";

    /// <summary>LATIN-alnum extraction: Arabic-Indic digits are normalized, then only A–Z and 0–9 are kept.
    /// Callers gate <c>alnum.Length &lt;= 20</c>.</summary>
    internal static string Alnum(string? value) =>
        new(PlateParser.NormalizeDigits(value ?? "").ToUpperInvariant()
            .Where(c => (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9')).ToArray());
}
