/*
 * Serves the garage lookup endpoint: the query text is read several ways (plate, compact plate,
 * VIN, phone, party code or name) and one candidate query ranks vehicles and customers together.
 * Three follow-up reads then fill in the page: the vehicle chip data, the owners of those vehicles
 * and the matched parties, and, for users who may see prices, owner balances. Calls run in a fixed
 * order because each read is keyed by ids from the one before it. LookupCoreAsync may run the
 * whole search a second time with inactive records included, but only to report how many it would
 * find. The constants and SQL texts are static and never change, so concurrent requests share
 * nothing mutable.
 */
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The autocomplete behind Job Card / Sales Invoice: type a plate / part of one, a VIN, a name or a
/// phone and get back ranked vehicles + owners, each carrying everything the card needs to pre-fill.
/// Reads only -- nothing is created from it.
///
/// <para>Exact wins first: a full plate ranks the exact plate ahead of prefix matches; a VIN term
/// matches anywhere in the stored VIN; a code, name or number matches owners (code / name / phone).
/// The reply says when the list was cut at the limit.</para>
/// </summary>
public static class GarageLookupApi
{
    /// <summary>
    /// The route binds to LookupRouteAsync, which adds the excludeJob and only query parameters;
    /// LookupAsync covers the same search without them.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/lookup", LookupRouteAsync);
    }

    // Shortest typing that searches at all.
    private const int MinQuery = 2;

    /// <summary>
    /// Used when no limit is given. Terms.From also uses it as the longest compact plate term, 20
    /// characters.
    /// </summary>
    private const int DefaultLimit = 20;
    /// <summary>
    /// Requested limits are clamped into 1..MaxLimit, so one page never holds more than 50 hits.
    /// </summary>
    private const int MaxLimit = 50;

    /// <summary>A phone-keyed match (phone or mobile): the stored number, reduced to its digits,
    /// ends with the typed national number.</summary>
    private const string PhoneMatch = """
        ((p.phone IS NOT NULL AND regexp_replace(COALESCE(p.phone, ''), '\D', '', 'g') LIKE @NsnLike)
                  OR (p.mobile IS NOT NULL AND regexp_replace(COALESCE(p.mobile, ''), '\D', '', 'g') LIKE @NsnLike))
        """;

    /// <summary>
    /// Ranks are 0 for an exact hit, 1 for a prefix, contains or phone hit and 2 for a name hit.
    /// DISTINCT ON keeps each vehicle's lowest rank, so a car found both by plate prefix and
    /// through its owner's code keeps rank 0. Vehicles reached through an owner must be active even
    /// when inactive records are included. A party becomes a PARTY row only if it has no active
    /// vehicle. For example, ref_code "K" with primary_ref "55123" matches the compact term
    /// "K55123" at rank 0 through the concatenation. LimitPlusOne fetches one row beyond the page
    /// so truncation can be detected.
    /// </summary>
    private static readonly string CandidateSql = $$"""
        WITH plate_hits AS (
          SELECT a.id AS garage_vehicle_id, CASE WHEN a.primary_ref = @PlateNumber THEN 0 ELSE 1 END AS rank, 'PLATE' AS matched_on
          FROM garage_vehicle a
          WHERE @PlateNumber::text IS NOT NULL AND a.company_id = @CompanyId AND NOT a.is_deleted AND a.asset_class = 'VEHICLE'
            AND (@IncludeInactive OR a.is_active)
            AND (a.primary_ref = @PlateNumber OR (@PlatePrefix AND a.primary_ref LIKE @PlatePrefixLike ESCAPE '\'))
            AND (@PlateCode::text IS NULL OR a.ref_code = @PlateCode)
            AND (@PlateRegion::text IS NULL OR a.ref_region = @PlateRegion)
        ), vin_hits AS (
          SELECT a.id AS garage_vehicle_id, CASE WHEN a.secondary_ref = @Vin THEN 0 ELSE 1 END AS rank, 'VIN' AS matched_on
          FROM garage_vehicle a
          WHERE @Vin::text IS NOT NULL AND a.company_id = @CompanyId AND NOT a.is_deleted AND a.asset_class = 'VEHICLE'
            AND (@IncludeInactive OR a.is_active)
            AND a.secondary_ref LIKE @VinLike ESCAPE '\'
        ), compact_hits AS (
          -- a plate kept as typed (no emirate / code split: "ABC1234") or typed glued ("K55123"): the letters and digits only
          SELECT a.id AS garage_vehicle_id,
                 CASE WHEN a.primary_ref = @Compact OR COALESCE(a.ref_code, '') || a.primary_ref = @Compact THEN 0 ELSE 1 END AS rank,
                 'PLATE' AS matched_on
          FROM garage_vehicle a
          WHERE @Compact::text IS NOT NULL AND a.company_id = @CompanyId AND NOT a.is_deleted AND a.asset_class = 'VEHICLE'
            AND (@IncludeInactive OR a.is_active)
            AND a.primary_ref IS NOT NULL
            AND (a.primary_ref LIKE @CompactLike ESCAPE '\' OR (COALESCE(a.ref_code, '') || a.primary_ref) LIKE @CompactLike ESCAPE '\')
        ), party_hits AS (
          SELECT p.id AS party_id,
                 CASE WHEN lower(p.code) = @Lower THEN 0 WHEN @Nsn::text IS NOT NULL AND {{PhoneMatch}} THEN 1 ELSE 2 END AS rank,
                 CASE WHEN lower(p.code) = @Lower THEN 'PARTY_CODE' WHEN @Nsn::text IS NOT NULL AND {{PhoneMatch}} THEN 'PHONE'
                      ELSE 'NAME' END AS matched_on
          FROM party p
          WHERE NOT @CarsOnly AND p.company_id = @CompanyId AND NOT p.is_deleted AND p.kind IN ('CUSTOMER','BOTH')
            AND (@IncludeInactive OR p.is_active)
            AND (   lower(p.code) = @Lower
                 OR (@Nsn::text IS NOT NULL AND {{PhoneMatch}})
                 OR (@Name::text IS NOT NULL AND (lower(p.name) LIKE @Name ESCAPE '\'
                                                  OR (p.name_ar IS NOT NULL AND lower(p.name_ar) LIKE @Name ESCAPE '\'))))
          ORDER BY 2   -- rank: exact code / phone hits are never cut by the cap
          LIMIT 200
        ), owned AS (
          SELECT a.id AS garage_vehicle_id, ph.rank, ph.matched_on FROM party_hits ph
          JOIN garage_vehicle a ON a.party_id = ph.party_id AND a.company_id = @CompanyId AND a.asset_class = 'VEHICLE'
                               AND a.is_active AND NOT a.is_deleted
        ), vehicles AS (
          SELECT DISTINCT ON (garage_vehicle_id) garage_vehicle_id, rank, matched_on
          FROM (SELECT * FROM plate_hits UNION ALL SELECT * FROM compact_hits UNION ALL SELECT * FROM vin_hits UNION ALL SELECT * FROM owned) x
          ORDER BY garage_vehicle_id, rank
        )
        SELECT 'VEHICLE' AS Kind, v.garage_vehicle_id AS AssetId, NULL::uuid AS PartyId, v.rank AS Rank, v.matched_on AS MatchedOn, a.is_active AS IsActive
        FROM vehicles v JOIN garage_vehicle a ON a.id = v.garage_vehicle_id
        UNION ALL
        SELECT 'PARTY', NULL, ph.party_id, ph.rank, ph.matched_on, true
        FROM party_hits ph
        WHERE NOT EXISTS (SELECT 1 FROM garage_vehicle a WHERE a.party_id = ph.party_id AND a.company_id = @CompanyId
                            AND a.asset_class = 'VEHICLE' AND a.is_active AND NOT a.is_deleted)
        ORDER BY Rank, IsActive DESC
        LIMIT @LimitPlusOne
        """;

    /// <summary>
    /// Both the last-visit and the visit-count laterals use the same document filter: submitted or
    /// amended job cards, plus sales invoices that have no garage_job_id and no live source link to
    /// a job card, within the caller's branch scope, with the excludeJob document left out. The
    /// count therefore includes the last-visit document. The odometer lateral takes the newest live
    /// ODO_KM reading, and the id filter restricts rows to the candidate page.
    /// </summary>
    private static readonly string ChipsSql = $$"""
        SELECT a.id AS AssetId, a.ref_region AS PlateRegion, a.ref_code AS PlateCode, a.primary_ref AS PlateNumber,
               a.plate_display AS PlateDisplay, a.secondary_ref AS Vin, a.make AS Make, a.model AS Model,
               a.model_year::int AS Year, a.colour AS Colour, a.party_id AS OwnerPartyId, a.is_active AS IsActive,
               a.row_version AS RowVersion,
               lv.id AS LastVisitDocId, lv.doc_no AS LastVisitDocNo, lv.doc_type AS LastVisitDocType, lv.doc_date::text AS LastVisitDate,
               COALESCE(vc.n, 0) AS VisitCount, lr.reading_value AS LastOdometer, lr.read_at AS LastOdometerAt,
               oj.id AS OpenJobId, oj.doc_no AS OpenJobNo, oj.workflow_state AS OpenJobState
        FROM garage_vehicle a
        LEFT JOIN LATERAL (SELECT d.id, d.doc_no, d.doc_type, d.doc_date FROM doc d
          WHERE d.company_id = @CompanyId AND d.garage_vehicle_id = a.id AND NOT d.is_deleted AND d.status IN ('SUBMITTED','AMENDED') AND (d.doc_type = 'JC' OR (d.doc_type = 'SI' AND d.garage_job_id IS NULL AND NOT EXISTS (SELECT 1 FROM doc_source_link bl JOIN doc jl ON jl.id = bl.source_doc_id AND jl.doc_type = 'JC' AND NOT jl.is_deleted WHERE bl.doc_id = d.id AND NOT bl.is_deleted))) AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
            AND (@ExcludeJob::uuid IS NULL OR d.id <> @ExcludeJob::uuid)
          ORDER BY d.doc_date DESC, d.row_version DESC LIMIT 1) lv ON TRUE
        LEFT JOIN LATERAL (SELECT count(*)::int AS n FROM doc d
          WHERE d.company_id = @CompanyId AND d.garage_vehicle_id = a.id AND NOT d.is_deleted AND d.status IN ('SUBMITTED','AMENDED') AND (d.doc_type = 'JC' OR (d.doc_type = 'SI' AND d.garage_job_id IS NULL AND NOT EXISTS (SELECT 1 FROM doc_source_link bl JOIN doc jl ON jl.id = bl.source_doc_id AND jl.doc_type = 'JC' AND NOT jl.is_deleted WHERE bl.doc_id = d.id AND NOT bl.is_deleted))) AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
            AND (@ExcludeJob::uuid IS NULL OR d.id <> @ExcludeJob::uuid)) vc ON TRUE
        LEFT JOIN LATERAL (SELECT r.reading_value, r.read_at FROM garage_vehicle_reading r
          WHERE r.garage_vehicle_id = a.id AND r.reading_type = 'ODO_KM' AND {{GarageSql.LiveReading("r")}}
          ORDER BY r.read_at DESC, r.row_version DESC LIMIT 1) lr ON TRUE
        LEFT JOIN LATERAL ({{GarageSql.OpenJob("a.id", true)}}) oj ON TRUE
        WHERE a.company_id = @CompanyId AND a.id = ANY(@AssetIds)
        """;

    /// <summary>The typed string, every way it may have been meant.</summary>
    internal sealed record Terms(
        string? PlateNumber, bool PlatePrefix, string? PlatePrefixLike,
        string? PlateCode, string? PlateRegion, string? ParsedPlateDisplay,
        string? Vin, string? VinLike,
        string? Nsn, string? NsnLike,
        string? Name, string Lower,
        string? Compact = null, string? CompactLike = null)   // plate without emirate / code: "ABC1234", "K55123"
    {
        /// <summary>
        /// Every field is filled independently, so one query can feed several CTEs at once. A term
        /// left null switches its CTE off through the IS NOT NULL guards in CandidateSql.
        /// </summary>
        internal static Terms From(string q)
        {
            // When parsing fails, every plate field is null and PlatePrefix is false, so
            // plate_hits returns nothing.
            var plate = PlateParser.TryParseLoose(q);
            // Upper-cases the text and keeps only A–Z and 0–9, so spaces, dashes and other scripts
            // drop out. This one string feeds both the VIN term and the compact term.
            string typedPlate = new([.. PlateParser.NormalizeDigits(q).ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9')]);
            // The VIN term is a contains match ("%…%") on secondary_ref, so any five letters or
            // digits typed can hit the middle of a VIN.
            string? vinLike = typedPlate.Length >= 5 ? typedPlate : null;   // a VIN term: five or more letters / digits
            string? nsn = NationalNumber(q);
            // A name term exists only when the text has at least one letter; it is wrapped in %
            // for a contains match against name and name_ar.
            string? name = q.Any(char.IsLetter) ? "%" + GarageAccess.LikeTerm(q) + "%" : null;

            // the plate as typed without emirate / code split: letters + digits only ("K55123", "ABC1234"),
            // 2 to 20 characters with at least one letter
            string? compact = typedPlate.Length >= 2 && typedPlate.Length <= DefaultLimit && typedPlate.Any(c => c is >= 'A' and <= 'Z') ? typedPlate : null;

            // PlatePrefixLike is the parsed plate number escaped with "%" appended. Lower is the
            // whole trimmed, lower-cased text and is compared only for equality with party codes.
            return new Terms(
                plate?.Number, plate?.Prefix ?? false, plate is null ? null : GarageAccess.LikeEscape(plate.Value.Number) + "%",
                plate?.Code, plate?.Region, plate?.Display,
                vinLike, vinLike is null ? null : "%" + GarageAccess.LikeEscape(vinLike) + "%",
                nsn, nsn is null ? null : "%" + nsn,
                name, q.Trim().ToLowerInvariant(), compact, compact is null ? null : GarageAccess.LikeEscape(compact) + "%");
        }

        /// <summary>The phone / mobile part of the typing reduced to its national number: digits only,
        /// without a leading 00, the 971 country code or the trunk 0. Seven or more digits remain and are
        /// matched as a trailing run; anything shorter gives null (the typing is not phone-shaped).</summary>
        internal static string? NationalNumber(string q)
        {
            // Only ASCII digits 0–9 survive after digit normalisation.
            string nsn = new([.. PlateParser.NormalizeDigits(q).Where(c => c is >= '0' and <= '9')]);
            // For example, 00971501234567 loses 00 and becomes 971501234567.
            if (nsn.StartsWith("00", StringComparison.Ordinal)) nsn = nsn[2..];
            // 971 is removed only when there are at least 11 digits, so a short local run that
            // happens to start with 971 is kept. Continuing the example, 971501234567 has 12
            // digits and becomes 501234567.
            if (nsn.StartsWith("971", StringComparison.Ordinal) && nsn.Length >= 11) nsn = nsn[3..];
            // Only one leading zero is dropped, after any country code has been removed.
            if (nsn.StartsWith('0')) nsn = nsn[1..];            // 050... / 04-... -> the bare national form
            // 501234567 has 9 digits and is returned. The SQL turns it into "%501234567", a suffix
            // match on the digits of the stored phone or mobile.
            return nsn.Length >= 7 ? nsn : null;
        }
    }

    /// <summary>
    /// One row of CandidateSql, mapped by column alias. VEHICLE rows carry AssetId with a null
    /// PartyId, and PARTY rows the reverse.
    /// </summary>
    private sealed class CandidateRow
    {
        public string Kind { get; set; } = "";            // VEHICLE | PARTY
        public Guid? AssetId { get; set; }
        public Guid? PartyId { get; set; }
        public int Rank { get; set; }
        public string MatchedOn { get; set; } = "";
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// One row of ChipsSql per vehicle id. LastVisitDate comes from doc_date::text and is later
    /// compared as an ordinal string when sorting.
    /// </summary>
    private sealed class VehicleChipRow
    {
        public Guid AssetId { get; set; }
        public string? PlateRegion { get; set; }
        public string? PlateCode { get; set; }
        public string? PlateNumber { get; set; }
        public string? PlateDisplay { get; set; }
        public string? Vin { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public string? Colour { get; set; }
        public Guid? OwnerPartyId { get; set; }
        public bool IsActive { get; set; }
        public long RowVersion { get; set; }
        public Guid? LastVisitDocId { get; set; }
        public string? LastVisitDocNo { get; set; }
        public string? LastVisitDocType { get; set; }
        public string? LastVisitDate { get; set; }
        public int VisitCount { get; set; }
        public decimal? LastOdometer { get; set; }
        public DateTime? LastOdometerAt { get; set; }
        public Guid? OpenJobId { get; set; }
        public string? OpenJobNo { get; set; }
        public string? OpenJobState { get; set; }
    }

    /// <summary>
    /// VehicleCount counts only active, non-deleted vehicles of the party in the company.
    /// </summary>
    private sealed class OwnerRow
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
        public int VehicleCount { get; set; }
    }

    /// <summary>
    /// Never cars-only and without a job to exclude. includeInactive defaults to false.
    /// </summary>
    public static Task<IResult> LookupAsync(
        string? q, int? limit, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        bool? includeInactive = null) => LookupCoreAsync(q, limit, null, false, includeInactive ?? false, ent, db, scope, ct);

    /// <summary>
    /// only=cars, trimmed and in any letter case, limits the search to vehicles; any other value
    /// leaves parties in.
    /// </summary>
    public static Task<IResult> LookupRouteAsync(
        string? q, int? limit, Guid? excludeJob, string? only, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        bool? includeInactive = null) => LookupCoreAsync(q, limit, excludeJob, string.Equals(only?.Trim(), "cars", StringComparison.OrdinalIgnoreCase), includeInactive ?? false, ent, db, scope, ct);

    private static async Task<IResult> LookupCoreAsync(
        string? q, int? limit, Guid? excludeJob, bool carsOnly, bool includeInactive,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A caller refused by the entitlement gate gets the gate's result and no database work is
        // done.
        if (GarageAccess.Gate(ent) is { } gated) return gated;

        // Nothing active matched: count what a search including inactive records would find, so the
        // picker can offer it.
        var result = await LookupRunAsync(q, limit, excludeJob, carsOnly, includeInactive, db, scope, ct);
        // The second pass runs only when the first found nothing, inactive records were excluded
        // and the query was long enough to search at all.
        if (!includeInactive && result.Hits.Count == 0 && result.Query.Length >= MinQuery)
        {
            var withInactive = await LookupRunAsync(q, limit, excludeJob, carsOnly, true, db, scope, ct);
            // The count comes from one clamped page, so it is at most the page size.
            if (withInactive.Hits.Count > 0) result = result with { InactiveMatches = withInactive.Hits.Count };
        }
        return Results.Ok(result);
    }

    private static async Task<GarageLookupResultDto> LookupRunAsync(
        string? q, int? limit, Guid? excludeJob, bool carsOnly, bool includeInactive,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Permissions come from the current user and decide both what is searched and which fields
        // are filled.
        var viewer = await scope.UserAsync(ct);
        bool canSeePrices = GarageAccess.CanSeePrices(viewer);
        bool contacts = GarageAccess.CanSeeContacts(viewer);
        if (!contacts)
            carsOnly = true;   // a user who may not see customer contacts searches vehicles only
        // Null becomes empty, so a missing q is handled like a too-short one.
        var query = (q ?? "").Trim();
        // A query shorter than two characters returns an empty, untruncated result without opening
        // a connection.
        if (query.Length < MinQuery)
            return new GarageLookupResultDto(query, null, [], false, !canSeePrices, 0);
        // For example, null gives 20, 0 gives 1 and 100 gives 50.
        int take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        var terms = Terms.From(query);

        var companyId = await scope.CompanyIdAsync(ct);
        // Branch scope restricts only the visit documents in ChipsSql; candidate matching is
        // company-wide.
        var (allBranches, allowedBranchIds) = await GarageAccess.BranchScopeAsync(scope, ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // One connection serves all the reads that follow.
        var candidates = (await conn.QueryAsync<CandidateRow>(new CommandDefinition(CandidateSql, new
        {
            companyId, terms.PlateNumber, terms.PlatePrefix, terms.PlatePrefixLike, terms.PlateCode, terms.PlateRegion,
            terms.Vin, terms.VinLike, terms.Nsn, terms.NsnLike, terms.Name, terms.Lower, terms.Compact, terms.CompactLike,
            carsOnly, includeInactive, limitPlusOne = take + 1
        }, cancellationToken: ct))).ToList();

        // With take 20, a 21st row sets truncated and the page keeps the first 20 in SQL order.
        bool truncated = candidates.Count > take;
        if (truncated) candidates = [.. candidates.Take(take)];

        // Ids are de-duplicated before the chip query, although DISTINCT ON already makes vehicle
        // rows unique.
        var assetIds = candidates.Where(c => c.AssetId is not null).Select(c => c.AssetId!.Value)
            .Distinct().ToArray();
        // With no vehicle hits, the chip query is skipped.
        var vehicles = assetIds.Length == 0
            ? new Dictionary<Guid, VehicleChipRow>()
            : (await conn.QueryAsync<VehicleChipRow>(new CommandDefinition(ChipsSql, new
            {
                companyId, assetIds, allBranches, allowedBranchIds, excludeJob
            }, cancellationToken: ct))).ToDictionary(v => v.AssetId);

        // Owners of matched vehicles are added to the matched parties, so each vehicle hit can
        // show its owner and balance.
        var partyIds = candidates.Select(c => c.PartyId)
            .Concat(vehicles.Values.Select(v => v.OwnerPartyId))
            .Where(id => id.HasValue).Select(id => id!.Value)
            .Distinct().ToArray();
        var owners = partyIds.Length == 0
            ? new Dictionary<Guid, OwnerRow>()
            : (await conn.QueryAsync<OwnerRow>(new CommandDefinition("""
                SELECT p.id AS PartyId, p.code AS Code, p.name AS Name, p.name_ar AS NameAr, p.phone AS Phone,
                       p.mobile AS Mobile, p.trn AS Trn, p.is_active AS IsActive, p.address->>'emirate' AS Emirate,
                       pc.name AS ContactName, pc.mobile AS ContactMobile,
                       (SELECT count(*)::int FROM garage_vehicle a
                        WHERE a.party_id = p.id AND a.company_id = @CompanyId AND a.asset_class = 'VEHICLE'
                          AND a.is_active AND NOT a.is_deleted) AS VehicleCount
                FROM party p
                LEFT JOIN garage_customer_contact pc ON pc.party_id = p.id AND pc.is_primary AND NOT pc.is_deleted
                WHERE p.company_id = @CompanyId AND p.id = ANY(@PartyIds)
                """, new { companyId, partyIds }, cancellationToken: ct))).ToDictionary(o => o.PartyId);
        // One balance per distinct owner in the page, and ONLY for users who may see prices --
        // the figure the card shows when the owner is picked. No prices, no balance.
        var balances = canSeePrices
            ? await GarageOwnerBalance.LoadAsync(conn, null, companyId, partyIds, ct)
            : new Dictionary<Guid, decimal>();
        // A null base currency becomes an empty string.
        string currency = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { companyId }, cancellationToken: ct)) ?? "";

        // Each vehicle hit goes with its owner; a party-only hit (none of their vehicles matched) shows
        // as the person.
        var hits = new List<(GarageLookupHitDto Hit, bool Active, string? LastVisit, string Plate)>();
        // Candidates are walked in SQL order. A candidate whose vehicle or party row was not
        // loaded produces no hit.
        foreach (var c in candidates)
        {
            // The owner stays null when the vehicle has no party or the party row was not
            // returned.
            if (c.Kind == "VEHICLE" && c.AssetId is { } assetId && vehicles.TryGetValue(assetId, out var v))
            {
                OwnerRow? owner = v.OwnerPartyId is { } pid && owners.TryGetValue(pid, out var o) ? o : null;
                var item = ToListItem(v, owner, contacts);
                hits.Add((new GarageLookupHitDto("VEHICLE", c.MatchedOn, c.Rank, item, ToOwner(owner, contacts), ToChips(v, owner, currency, balances, canSeePrices)), v.IsActive, v.LastVisitDate, item.PlateDisplay));
            }
            else if (c.Kind == "PARTY" && c.PartyId is { } partyId && owners.TryGetValue(partyId, out var owner))
            {
                // Party-only hits count as active and sort after dated visits because they have no
                // visit, with an empty plate as the last key.
                hits.Add((new GarageLookupHitDto("PARTY", c.MatchedOn, c.Rank, null, ToOwner(owner, contacts), ToChips(null, owner, currency, balances, canSeePrices)), true, null, ""));
            }
        }
        // Best rank first; inside each rank: active before dormant, then the most recent visit, then by plate.
        var ordered = hits
            .OrderBy(h => h.Hit.Rank).ThenByDescending(h => h.Active).ThenBy(h => h.LastVisit is null ? 1 : 0)
            .ThenByDescending(h => h.LastVisit, StringComparer.Ordinal)
            .ThenBy(h => h.Plate, StringComparer.Ordinal)
            .Select(h => h.Hit).ToList();

        // ParsedPlateDisplay echoes how the text was read as a plate, or null when it did not
        // parse.
        return new GarageLookupResultDto(query, terms.ParsedPlateDisplay, ordered, truncated, !canSeePrices, 0);
    }

    /// <summary>
    /// The shown plate falls back from PlateDisplay to PlateNumber to "". The single contact number
    /// is the owner's mobile, else phone, and only for users who may see contacts.
    /// </summary>
    private static VehicleListItemDto ToListItem(VehicleChipRow v, OwnerRow? owner, bool contacts) => new(
        v.AssetId, v.PlateDisplay ?? v.PlateNumber ?? "", v.PlateRegion ?? "", v.PlateCode, v.PlateNumber ?? "", v.Vin, v.Make, v.Model,
        v.Year, v.Colour, v.OwnerPartyId, owner?.Name, contacts ? owner?.Mobile ?? owner?.Phone : null, v.IsActive,
        v.LastVisitDate, v.LastOdometer, v.RowVersion, null, null);

    /// <summary>
    /// Without contact rights the owner keeps identity and status but loses phone, mobile, TRN,
    /// emirate and primary contact.
    /// </summary>
    private static VehicleOwnerDto? ToOwner(OwnerRow? o, bool contacts) => o is null ? null
        : contacts ? new(o.PartyId, o.Code, o.Name, o.NameAr, o.Phone, o.Mobile, o.Trn, o.IsActive, o.Emirate, o.ContactName, o.ContactMobile)
        : new(o.PartyId, o.Code, o.Name, o.NameAr, null, null, null, o.IsActive, null, null, null);

    /// <summary>
    /// Serves both vehicle hits and party-only hits. With no vehicle, the visit and open-job fields
    /// are null and VisitCount is 0.
    /// </summary>
    private static GarageLookupChipsDto ToChips(VehicleChipRow? v, OwnerRow? owner, string currency, IReadOnlyDictionary<Guid, decimal> balances, bool canSeePrices)
    {
        decimal? balance = null;
        // With price rights, an owner missing from the loaded balances shows 0; without price
        // rights the balance is always null.
        if (canSeePrices && owner is not null)
            balance = balances.TryGetValue(owner.PartyId, out var b) ? b : 0m;
        return new GarageLookupChipsDto(
            v?.LastVisitDate, v?.LastVisitDocId, v?.LastVisitDocNo, v?.LastVisitDocType, v?.VisitCount ?? 0,
            v?.LastOdometer, v?.LastOdometerAt is { } at ? GarageAccess.Iso(at) : null, balance, currency, owner?.VehicleCount ?? 0,
            v?.OpenJobId, v?.OpenJobNo, v?.OpenJobState);
    }
}
