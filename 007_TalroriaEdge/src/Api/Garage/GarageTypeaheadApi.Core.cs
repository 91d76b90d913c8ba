using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

// The walk-in desk's new-job search as ONE indexed lookup instead of a full customer
// list with client-side filtering. `field` picks the indexed column (customer | mobile | plate | vin); `q` is the trimmed
// search text. 8 matches by default (max 20), each customer with their newest vehicle plate and contact numbers. Customer and
// mobile lookups need GarageAccess.CanSeeContacts; plate and VIN rows for other callers carry a structural null owner mobile
// rather than a masked number.
public static class GarageTypeaheadApi
{
    private const int DefaultLimit = 8;
    private const int MaxLimit = 20;

    internal static class Terms
    {
        // UAE national form: 00971.../971...-expanded numbers reduce to the digits after the country code, then lose one
        // leading zero, so a typed "0501234567" or "971501234567" both match a number stored without either prefix.
        internal static string National(string digits)
        {
            if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits[2..];
            // The length check keeps a bare "971" from being reduced to an empty string.
            if (digits.StartsWith("971", StringComparison.Ordinal) && digits.Length > 3) digits = digits[3..];
            // Only one leading zero is dropped here, but the SQL start-match strips every leading
            // zero, so a stored "00501..." still matches. Example: "00971501234567" becomes
            // "971501234567", then "501234567".
            if (digits.StartsWith('0')) digits = digits[1..];
            return digits;
        }
    }

    public static void Map(IEndpointRouteBuilder api)
        => api.MapGet("/garage/typeahead", TypeaheadAsync);

    public static async Task<IResult> TypeaheadAsync(string field, string? q, int? limit,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate != null) return gate;

        var which = field?.Trim().ToLowerInvariant() ?? "";
        if (which is not ("customer" or "mobile" or "plate" or "vin"))
            return GarageErrors.Validation("TYPEAHEAD_FIELD_INVALID", "field must be customer, mobile, plate or vin.");

        // Phone search is a CUSTOMERS-RECORD capability (staff directory + party_id): it answers through CanSeeContacts,
        // exactly like the customer directory and walk-in resolution. Plate search is job-desk data (the customer's newest
        // plate, fleet scope, no party_id) and is open to every garage role.
        var user = await scope.UserAsync(ct);
        bool phone = which is "customer" or "mobile";
        bool contacts = GarageAccess.CanSeeContacts(user);
        // This check runs before the length check, so an unauthorised caller is refused even for a
        // query too short to search.
        if (phone && !contacts) return GarageAccess.CustomersForbidden();

        var query = (q ?? "").Trim();
        // Example: a missing limit gives 8, 0 or a negative value gives 1, and 50 gives 20.
        int take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        var none = Results.Ok(new GarageTypeaheadDto(which, query,
            Array.Empty<GarageTypeaheadCustomerDto>(), Array.Empty<GarageTypeaheadCarDto>()));
        // Queries under two characters return an empty result without opening a connection.
        if (query.Length < 2) return none;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Arabic-Indic digits normalise to ASCII BEFORE anything else (inputs normalise everywhere - the
        // phone number and the plate number may arrive in either numeral shape).
        var digits = PlateParser.NormalizeDigits(query);

        if (phone)
        {
            var phoneDigits = new string(digits.Where(c => c is >= '0' and <= '9').ToArray());
            var national = Terms.National(phoneDigits);
            // Mobile search needs three real digits; a customer search can still match by name
            // with fewer, and in that case the phone and TRN arrays stay empty.
            if (which == "mobile" && phoneDigits.Length < 3) return none;

            // Contains-patterns over the digits-only phone columns (the typed digits and, when it differs, the national
            // form); the starts set matches the national form against numbers stripped of the country code and leading zeros.
            var likes = new List<string>();
            var startLikes = new List<string>();
            if (phoneDigits.Length >= 3)
            {
                likes.Add("%" + phoneDigits + "%");
                // The national form is added only when it has at least four digits and differs
                // from the typed digits, so a short fragment such as "05" never widens into a
                // match on any number containing "5".
                if (national.Length >= 4 && national != phoneDigits) likes.Add("%" + national + "%");
                // The start pattern has no leading wildcard, so it matches the national form
                // against the start of a stored number once the country code and leading zeros are
                // stripped. Example: typing "0501" gives "501%".
                if (national.Length >= 2) startLikes.Add(national + "%");
            }

            var sql = """
SELECT p.id AS PartyId, p.code AS Code, p.name AS Name, p.name_ar AS NameAr, p.phone AS Phone, p.mobile AS Mobile, p.trn AS Trn,
       p.is_active AS IsActive, p.address->>'emirate' AS Emirate, pc.name AS ContactName, pc.mobile AS ContactMobile,
       (SELECT count(*)::int FROM garage_vehicle a
        WHERE a.party_id = p.id AND a.company_id = p.company_id AND a.asset_class = 'VEHICLE' AND a.is_active AND NOT a.is_deleted) AS CarCount,
       (SELECT COALESCE(a.plate_display, a.primary_ref) FROM garage_vehicle a
        WHERE a.party_id = p.id AND a.company_id = p.company_id AND a.asset_class = 'VEHICLE' AND a.is_active AND NOT a.is_deleted
        ORDER BY a.updated_at DESC, a.id LIMIT 1) AS LatestPlate
FROM party p
LEFT JOIN garage_customer_contact pc ON pc.party_id = p.id AND pc.is_primary AND NOT pc.is_deleted
WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.is_active AND p.kind IN ('CUSTOMER','BOTH')
  AND (   (@NameLike::text IS NOT NULL AND (lower(p.name) LIKE @NameLike ESCAPE '\'
                                            OR lower(COALESCE(p.name_ar, '')) LIKE @NameLike ESCAPE '\'
                                            -- FX-D (R1 F3): every word typed, in any order, Arabic letters folded
                                            OR (cardinality(@NameTokens) > 0 AND
""" + " " + GarageSearchText.FoldSql("COALESCE(p.name, '') || ' ' || COALESCE(p.name_ar, '')") + " " + """
LIKE ALL(@NameTokens))))
       OR (cardinality(@PhoneLikes) > 0 AND (regexp_replace(COALESCE(p.mobile, ''), '\D', '', 'g') LIKE ANY(@PhoneLikes)
                                             OR regexp_replace(COALESCE(p.phone, ''), '\D', '', 'g') LIKE ANY(@PhoneLikes)
                                             OR regexp_replace(regexp_replace(regexp_replace(COALESCE(p.mobile, ''), '\D', '', 'g'), '^(00)?971', ''), '^0+', '') LIKE ANY(@StartLikes)
                                             OR regexp_replace(regexp_replace(regexp_replace(COALESCE(p.phone, ''), '\D', '', 'g'), '^(00)?971', ''), '^0+', '') LIKE ANY(@StartLikes)))
       OR (@Trn::text IS NOT NULL AND regexp_replace(COALESCE(p.trn, ''), '\D', '', 'g') LIKE @Trn))
ORDER BY CASE WHEN @NamePrefix::text IS NOT NULL AND (lower(p.name) LIKE @NamePrefix ESCAPE '\'
                                                      OR lower(COALESCE(p.name_ar, '')) LIKE @NamePrefix ESCAPE '\') THEN 0 ELSE 1 END,
         lower(p.name), p.id
LIMIT @Take
""";
            var nameLike = which == "customer" ? "%" + GarageAccess.LikeTerm(query) + "%" : null;
            var namePrefix = which == "customer" ? GarageAccess.LikeTerm(query) + "%" : null;
            var customerRows = (await conn.QueryAsync<CustomerRow>(new CommandDefinition(sql,
                new { companyId, nameLike, namePrefix,
                      nameTokens = which == "customer" ? GarageSearchText.LikeTokens(query) : Array.Empty<string>(),
                      phoneLikes = likes.ToArray(), startLikes = startLikes.ToArray(),
                      trn = which == "customer" && phoneDigits.Length >= 3 ? "%" + phoneDigits + "%" : (string?)null,
                      take }, cancellationToken: ct))).ToList();
            var customers = customerRows.Select(r => new GarageTypeaheadCustomerDto(r.PartyId, r.Code, r.Name, r.NameAr,
                r.Phone, r.Mobile, r.Trn, r.IsActive, r.Emirate, r.ContactName, r.ContactMobile, r.CarCount, r.LatestPlate)).ToList();
            return Results.Ok(new GarageTypeaheadDto(which, query, customers, Array.Empty<GarageTypeaheadCarDto>()));
        }

        // Digits were normalised first, so Arabic-Indic numerals survive this ASCII-only filter;
        // spaces, dashes and other letters are dropped.
        var plate = new string(digits.ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9').ToArray());
        // VIN: the operational identity is the car's primary ref (or the imported plate display); the secondary ref is
        // the chassis VIN. VIN search waits for three characters. The search text is LIKE-escaped so it never acts as a
        // wildcard.
        int need = which == "vin" ? 3 : 2;
        // The upper bound of 20 characters returns empty instead of running a search on text
        // longer than any stored reference.
        if (plate.Length < need || plate.Length > 20) return none;

        string like = "%" + GarageAccess.LikeEscape(plate) + "%";
        // Tier prefix ('alnum' is the PLATE normalisation - upper case with non-alphanumerics removed):
        const string vehicleSql = """
SELECT a.id AS VehicleId, COALESCE(a.plate_display, a.primary_ref, '') AS PlateDisplay, a.secondary_ref AS Vin, a.make AS Make,
       a.model AS Model, a.model_year::int AS Year, a.colour AS Colour, a.party_id AS OwnerPartyId, o.name AS OwnerName,
       COALESCE(o.mobile, o.phone) AS OwnerMobile
FROM garage_vehicle a
LEFT JOIN party o ON o.id = a.party_id AND o.company_id = a.company_id
WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND a.is_active AND a.asset_class = 'VEHICLE'
  AND CASE WHEN @IsVin THEN upper(COALESCE(a.secondary_ref, '')) LIKE @Like ESCAPE '\'
           ELSE (upper(regexp_replace(COALESCE(a.plate_display, ''), '[^A-Za-z0-9]', '', 'g')) LIKE @Like ESCAPE '\'
                 OR upper(COALESCE(a.primary_ref, '')) LIKE @Like ESCAPE '\'
                 OR upper(COALESCE(a.ref_code, '') || COALESCE(a.primary_ref, '')) LIKE @Like ESCAPE '\') END
ORDER BY CASE WHEN @IsVin THEN (CASE WHEN upper(COALESCE(a.secondary_ref, '')) = @Alnum THEN 0
                                     WHEN upper(COALESCE(a.secondary_ref, '')) LIKE @Starts ESCAPE '\' THEN 1 ELSE 2 END)
              ELSE (CASE WHEN upper(COALESCE(a.primary_ref, '')) = @Alnum OR upper(COALESCE(a.ref_code, '') || COALESCE(a.primary_ref, '')) = @Alnum THEN 0
                         WHEN upper(COALESCE(a.primary_ref, '')) LIKE @Starts ESCAPE '\'
                              OR upper(COALESCE(a.ref_code, '') || COALESCE(a.primary_ref, '')) LIKE @Starts ESCAPE '\' THEN 1 ELSE 2 END) END,
         COALESCE(a.plate_display, a.primary_ref, ''), a.id
LIMIT @Take
""";
        string starts = GarageAccess.LikeEscape(plate) + "%";
        var rows = (await conn.QueryAsync<CarRow>(new CommandDefinition(vehicleSql,
            new { companyId, isVin = which == "vin", like, starts, alnum = plate, take }, cancellationToken: ct))).ToList();
        var cars = rows.Select(c => new GarageTypeaheadCarDto(c.VehicleId, c.PlateDisplay, c.Vin, c.Make, c.Model, c.Year,
            c.Colour, c.OwnerPartyId, c.OwnerName,
            // The phone is structurally absent, not masked, for a caller without
            // contact rights: null OwnerMobile is the machine-readable "hidden".
            contacts ? c.OwnerMobile : null)).ToList();
        return Results.Ok(new GarageTypeaheadDto(which, query, Array.Empty<GarageTypeaheadCustomerDto>(), cars));
    }

    private sealed class CustomerRow
    {
        public Guid PartyId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? Phone { get; set; }
        public string? Mobile { get; set; }
        public string? Trn { get; set; }
        public bool IsActive { get; set; }
        public string? Emirate { get; set; }
        public string? ContactName { get; set; }
        public string? ContactMobile { get; set; }
        public int CarCount { get; set; }
        public string? LatestPlate { get; set; }
    }

    private sealed class CarRow
    {
        public Guid VehicleId { get; set; }
        public string PlateDisplay { get; set; } = "";
        public string? Vin { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public string? Colour { get; set; }
        public Guid? OwnerPartyId { get; set; }
        public string? OwnerName { get; set; }
        public string? OwnerMobile { get; set; }
    }
}
