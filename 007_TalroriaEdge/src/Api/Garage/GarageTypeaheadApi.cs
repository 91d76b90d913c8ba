/*
 * Answers the Garage typeahead, branching on one field name into three differently shaped queries.
 * Customer and mobile search party rows by name words and by digit patterns taken from the phone
 * and TRN columns. Job searches job cards by document number or vehicle identifiers. Plate and vin
 * search vehicles and rank exact, then prefix, then contains matches. The term is normalised once
 * up front: digits are folded, and an uppercase A–Z/0–9 form is derived. Each branch then checks
 * its own minimum length before opening a connection.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Results = Microsoft.AspNetCore.Http.Results;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The one unified typeahead behind every Garage search box:
///   GET api/garage/typeahead?field=customer|mobile|plate|vin|job&amp;q=...&amp;limit=...
/// The caller passes exactly one field; nothing is cached - each keystroke is one round trip.
///
/// customer: party name / name_ar (plus every typed word, Arabic letters folded), phone digits and TRN digits.
/// mobile: the digits of the stored mobile/phone, also with the 00/971 prefix and leading zeros dropped.
/// plate: plate_display (separators stripped), primary_ref and ref_code||primary_ref; exact first, then prefix.
/// vin: garage_vehicle.secondary_ref only; exact first, then prefix.
/// job: a job card's doc_no, or its vehicle's plate / refs; optionally scoped to one customer's open jobs.
///
/// Every branch runs a parameterised LIKE with a bounded limit; queries under 2 chars return the empty block.
/// The typed term is LIKE-escaped before it reaches the query.
/// </summary>
/// <remarks>
/// Every route demands a Garage role (GarageAccess.Gate). The customer and mobile fields are forbidden to a
/// user who may not see contacts; on the plate/vin/job branches that user gets the owner's mobile as null.
/// </remarks>
public static class GarageTypeaheadApi
{
    /// <summary>
    /// Used when the caller omits limit. MaxLimit caps any requested limit and is also the longest
    /// alnum term the vehicle and job branches accept.
    /// </summary>
    private const int DefaultLimit = 8;
    private const int MaxLimit = 20;

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/typeahead", TypeaheadAsync);
    }

    public static async Task<IResult> TypeaheadAsync(
        string field, string? q, int? limit,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        Guid? partyId = null)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        // field is compared after trimming and lower-casing, so " Plate " selects the plate
        // branch. A null field becomes "" and fails validation.
        var which = field?.Trim().ToLowerInvariant() ?? "";
        if (which is not ("customer" or "mobile" or "plate" or "vin" or "job"))
            return GarageErrors.Validation("TYPEAHEAD_FIELD_INVALID",
                "field must be customer, mobile, plate, vin or job.");
        var user = await scope.UserAsync(ct);
        var contacts = GarageAccess.CanSeeContacts(user);
        // This check runs before the query-length test, so a user without contact rights is
        // refused even for a one-letter term.
        if ((which is "customer" or "mobile") && !contacts) return GarageAccess.CustomersForbidden();
        var query = (q ?? "").Trim();
        // Arabic-Indic digits folded, plus the alnum-only term the vehicle / job branches match on.
        var digits = PlateParser.NormalizeDigits(query);
        // Keeps only ASCII letters and digits after folding, so a typed "AB-12 345" becomes
        // "AB12345". The vehicle and job SQL strip the stored plate and doc_no the same way, so
        // both sides compare like with like.
        var alnum = new string(digits.ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9').ToArray());
        // Out-of-range limits are clamped rather than rejected: limit=0 becomes 1, limit=50
        // becomes 20, and no limit gives 8.
        var take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        var none = Results.Ok(new GarageTypeaheadDto(which, query, [], []));
        // A query shorter than two characters returns an empty result with no database work.
        if (query.Length < 2) return none;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        if (which is "customer" or "mobile")
        {
            // Only ASCII digits survive, so "050 123-4" gives phone "0501234".
            var phone = new string(digits.Where(c => c is >= '0' and <= '9').ToArray());
            // The phone term as a local number reads, for the leading-digits probe.
            var localPhone = Terms.National(phone);
            // The mobile field needs at least three digits. A customer search with fewer digits
            // still runs, but on names only.
            if (which == "mobile" && phone.Length < 3) return none;

            // The digit tier: as typed anywhere in the stored digits, the local form anywhere too,
            // and the local form as the start of the stored number with 00/971 and leading zeros dropped.
            var phoneLikes = new List<string>();
            var startLikes = new List<string>();
            // Worked example for typed "050123": phoneLikes is ["%050123%", "%50123%"] and
            // startLikes is ["50123%"]. The local form is added as a contains pattern only when it
            // has at least four digits and differs from the typed digits.
            if (phone.Length >= 3)
            {
                phoneLikes.Add("%" + phone + "%");
                if (localPhone.Length >= 4 && localPhone != phone) phoneLikes.Add("%" + localPhone + "%");
                if (localPhone.Length >= 2) startLikes.Add(localPhone + "%");
            }

            var nameLike = which == "customer" ? "%" + GarageAccess.LikeTerm(query) + "%" : null;
            var namePrefixLike = which == "customer" ? GarageAccess.LikeTerm(query) + "%" : null;
            var nameTokens = which == "customer" ? GarageSearchText.LikeTokens(query) : [];
            var foldedName = GarageSearchText.FoldSql("COALESCE(p.name, '') || ' ' || COALESCE(p.name_ar, '')");
            // Each pattern is NULL for the mobile field. The SQL tests @NameLike and @Trn for
            // NULL, so the mobile field matches on phone digits alone.
            string? taxLike = which == "customer" && phone.Length >= 3 ? "%" + phone + "%" : null;

            // Name and TRN matches use the escaped term with ESCAPE '\'. Every digit test compares
            // stored columns stripped to digits. The StartLikes test also drops a leading 00 or
            // 971 and leading zeros in SQL, mirroring Terms.National. All phone tests, including
            // StartLikes, sit behind the cardinality check on PhoneLikes. Rows whose name or
            // Arabic name starts with the term sort first, then by lower-cased name, with id as a
            // stable tiebreak. CarCount and LatestPlate count and pick only active, non-deleted
            // VEHICLE rows. The LEFT JOIN can return more than one row per party if it has several
            // primary contacts.
            var sql = $@"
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
                                            OR (cardinality(@NameTokens) > 0 AND {foldedName} LIKE ALL(@NameTokens))))
       OR (cardinality(@PhoneLikes) > 0 AND (regexp_replace(COALESCE(p.mobile, ''), '\D', '', 'g') LIKE ANY(@PhoneLikes)
                                             OR regexp_replace(COALESCE(p.phone, ''), '\D', '', 'g') LIKE ANY(@PhoneLikes)
                                             OR regexp_replace(regexp_replace(regexp_replace(COALESCE(p.mobile, ''), '\D', '', 'g'), '^(00)?971', ''), '^0+', '') LIKE ANY(@StartLikes)
                                             OR regexp_replace(regexp_replace(regexp_replace(COALESCE(p.phone, ''), '\D', '', 'g'), '^(00)?971', ''), '^0+', '') LIKE ANY(@StartLikes)))
       OR (@Trn::text IS NOT NULL AND regexp_replace(COALESCE(p.trn, ''), '\D', '', 'g') LIKE @Trn))
ORDER BY CASE WHEN @NamePrefix::text IS NOT NULL AND (lower(p.name) LIKE @NamePrefix ESCAPE '\'
                                                      OR lower(COALESCE(p.name_ar, '')) LIKE @NamePrefix ESCAPE '\') THEN 0 ELSE 1 END,
         lower(p.name), p.id
LIMIT @Take";

            // The lists are passed as arrays so that Npgsql binds them as text[] for cardinality,
            // LIKE ANY and LIKE ALL.
            var rows = (await conn.QueryAsync<CustomerRow>(new CommandDefinition(sql, new
            {
                CompanyId = companyId, NameLike = nameLike, NamePrefix = namePrefixLike, NameTokens = nameTokens,
                PhoneLikes = phoneLikes.ToArray(), StartLikes = startLikes.ToArray(), Trn = taxLike, Take = take
            }, cancellationToken: ct))).ToList();

            // Customer hits fill the first list of the DTO, and the vehicle/job list stays empty.
            return Results.Ok(new GarageTypeaheadDto(which, query, rows.Select(r => new GarageTypeaheadCustomerDto(
                r.PartyId, r.Code, r.Name, r.NameAr, r.Phone, r.Mobile, r.Trn, r.IsActive, r.Emirate,
                r.ContactName, r.ContactMobile, r.CarCount, r.LatestPlate)).ToList(), []));
        }

        // A vin term needs at least three letters or digits, and plate and job need two, counted
        // after stripping separators. So a query like "--" passes the length check at the start
        // but stops here.
        if (alnum.Length < (which == "vin" ? 3 : 2) || alnum.Length > MaxLimit) return none;
        // Every vehicle and job branch matches the escaped alnum term anywhere inside the
        // normalised column.
        var like = "%" + GarageAccess.LikeEscape(alnum) + "%";

        // A job: its doc_no, or the plate / refs of its vehicle. partyId scopes to one customer's jobs -
        // a draft estimate or a closed job other than Delivered is never returned then.
        if (which == "job")
        {
            // When @PartyId is NULL, every non-deleted, non-cancelled JC document is searched.
            // When it is given, the job's own party_id must equal it, and its status must be
            // SUBMITTED or AMENDED. Its workflow_state must also not be a terminal state of an
            // active JC workflow, except DELIVERED. Results run from the newest doc_date, then the
            // most recently updated, then by id.
            const string jobSql = @"
SELECT j.id AS JobId, j.doc_no AS JobNo, j.workflow_state AS JobState, a.id AS VehicleId,
       COALESCE(a.plate_display, a.primary_ref, '') AS PlateDisplay, a.secondary_ref AS Vin, a.make AS Make, a.model AS Model,
       a.model_year::int AS Year, a.colour AS Colour, COALESCE(j.party_id, a.party_id) AS OwnerPartyId, o.name AS OwnerName,
       COALESCE(o.mobile, o.phone) AS OwnerMobile
FROM doc j
LEFT JOIN garage_vehicle a ON a.id = j.garage_vehicle_id AND a.company_id = j.company_id
LEFT JOIN party o ON o.id = COALESCE(j.party_id, a.party_id) AND o.company_id = j.company_id
WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status <> 'CANCELLED'
  -- owner 2026-11-19 (""Move to another job"" of a stage credit): when the caller names a customer, only that customer's OPEN
  -- jobs - submitted (not a draft estimate) and not in a closed workshop state other than Delivered (GarageLineGuard.ClosedForBilling)
  AND (@PartyId::uuid IS NULL OR (j.party_id = @PartyId::uuid AND j.status IN ('SUBMITTED', 'AMENDED')
       AND NOT EXISTS (SELECT 1 FROM workflow_definition wd
                       JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = j.workflow_state AND NOT ws.is_deleted
                       WHERE wd.company_id = j.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
                         AND ws.is_terminal AND upper(ws.code) <> 'DELIVERED')))
  AND (   upper(regexp_replace(j.doc_no, '[^A-Za-z0-9]', '', 'g')) LIKE @Like ESCAPE ''
       OR upper(regexp_replace(COALESCE(a.plate_display, ''), '[^A-Za-z0-9]', '', 'g')) LIKE @Like ESCAPE ''
       OR upper(COALESCE(a.primary_ref, '')) LIKE @Like ESCAPE ''
       OR upper(COALESCE(a.secondary_ref, '')) LIKE @Like ESCAPE '')
ORDER BY j.doc_date DESC, j.updated_at DESC, j.id
LIMIT @Take";
            // partyId is bound as a nullable Guid, and the explicit ::uuid cast lets the IS NULL
            // test type-check when it is null.
            var jrows = (await conn.QueryAsync<JobRow>(new CommandDefinition(jobSql,
                new { CompanyId = companyId, Like = like, Take = take, PartyId = partyId }, cancellationToken: ct))).ToList();
            // The vehicle join is a LEFT JOIN, so a job without a vehicle yields Guid.Empty and an
            // empty plate. The owner's mobile is blanked for users who may not see contacts.
            return Results.Ok(new GarageTypeaheadDto(which, query, [], jrows.Select(c => new GarageTypeaheadCarDto(
                c.VehicleId ?? Guid.Empty, c.PlateDisplay ?? "", c.Vin, c.Make, c.Model, c.Year, c.Colour,
                c.OwnerPartyId, c.OwnerName, contacts ? c.OwnerMobile : null,
                c.JobId, GarageDocRefs.JobNoOf(c.JobNo), c.JobState)).ToList()));
        }

        // A plate / VIN match: the vehicle itself (its owner beside it, never bare).
        // Exact matches rank first, then prefix matches, then the rest.
        var starts = GarageAccess.LikeEscape(alnum) + "%";
        var isVin = which == "vin";
        // @IsVin switches the filter and the ranking inside one statement. A vin search looks at
        // secondary_ref only. A plate search matches the stripped plate_display, primary_ref, or
        // ref_code followed by primary_ref. Exact and prefix ranking for plates uses primary_ref
        // and ref_code||primary_ref, not plate_display. Ties sort by the displayed plate, then by
        // id.
        const string carSql = @"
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
LIMIT @Take";
        // Alnum is the unescaped term for the equality rank, and Starts is the escaped prefix
        // pattern.
        var rows = (await conn.QueryAsync<CarRow>(new CommandDefinition(carSql, new
        {
            CompanyId = companyId, IsVin = isVin, Like = like, Starts = starts, Alnum = alnum, Take = take
        }, cancellationToken: ct))).ToList();
        // Vehicle hits fill the second list and carry no job fields. OwnerMobile is nulled under
        // the same contacts rule as the job branch.
        return Results.Ok(new GarageTypeaheadDto(which, query, [], rows.Select(c => new GarageTypeaheadCarDto(
            c.VehicleId, c.PlateDisplay, c.Vin, c.Make, c.Model, c.Year, c.Colour,
            c.OwnerPartyId, c.OwnerName, contacts ? c.OwnerMobile : null)).ToList()));
    }

    internal static class Terms
    {
        // The national form of a phone number: a leading '00', then a leading '971', then one leading zero dropped.
        internal static string National(string digits)
        {
            // The three strips run in order and each at most once. "00971050" becomes "971050",
            // then "050", then "50". A bare "971" is kept, because the prefix is stripped only
            // when more digits follow it.
            if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits[2..];
            if (digits.StartsWith("971", StringComparison.Ordinal) && digits.Length > 3) digits = digits[3..];
            if (digits.StartsWith('0')) digits = digits[1..];
            return digits;
        }
    }

    /// <summary>
    /// Dapper fills this from the column aliases of the customer query. CarCount is always set by
    /// the count subquery, so it never comes back null.
    /// </summary>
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

    /// <summary>
    /// VehicleId and PlateDisplay are nullable here, unlike CarRow, because the job query reaches
    /// the vehicle through a LEFT JOIN.
    /// </summary>
    private sealed class JobRow
    {
        public Guid JobId { get; set; }
        public string JobNo { get; set; } = "";
        public string? JobState { get; set; }
        public Guid? VehicleId { get; set; }
        public string? PlateDisplay { get; set; }
        public string? Vin { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public string? Colour { get; set; }
        public Guid? OwnerPartyId { get; set; }
        public string? OwnerName { get; set; }
        public string? OwnerMobile { get; set; }
    }

    /// <summary>
    /// Fills from the plate/vin query, which selects from garage_vehicle directly, so VehicleId is
    /// always present.
    /// </summary>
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
