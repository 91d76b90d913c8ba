using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>The car garage "Customers" screen - the registry of this workshop's accounts (<c>party</c> rows of kind
/// <c>CUSTOMER</c>/<c>BOTH</c>), with the Individual/Company/Fleet classification (kept in <c>party.extra.garageType</c>)
/// and the account balance that only users who may see prices get.</summary>
public static class GarageCustomersApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/customers", ListAsync);
        api.MapPut("/garage/customers/{id:guid}/type", SetTypeAsync);
    }

    private const int DefaultSize = 25;
    private const int MaxSize = 100;

    private sealed class Row
    {
        public Guid PartyId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? Mobile { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? Trn { get; set; }
        public string? LegalName { get; set; }
        public string? PayType { get; set; }
        public int? CreditDays { get; set; }
        public decimal? CreditLimit { get; set; }
        public bool IsActive { get; set; }
        public string? GarageType { get; set; }
        public int CarCount { get; set; }
        public string? LastVisitDate { get; set; }
        public string? NextDocExpiry { get; set; }
        public int Total { get; set; }
    }

    /// <summary>Every customer of this workshop, most recently updated first, with a case-insensitive search over name /
    /// Arabic name / code / legal name / phone / mobile. balanceHidden=true means the balances and credit limits were
    /// left out because the user may not see prices. The footer totals (active fleet customers and their cars) ride on
    /// the same response.</summary>
    public static async Task<IResult> ListAsync(string? q, string? status, string? type,
        int? page, int? size, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        // Paging validation comes first: an out-of-range page or size returns its error before any
        // user, company or database lookup.
        var (p, s, bad) = GarageAccess.Paging(page, size, DefaultSize, MaxSize);
        if (bad is not null) return bad;
        // A missing status means ACTIVE, so the default list hides deactivated customers; case and
        // surrounding spaces are ignored.
        var statusNorm = string.IsNullOrWhiteSpace(status) ? "ACTIVE" : status.Trim().ToUpperInvariant();
        if (statusNorm is not ("ACTIVE" or "INACTIVE" or "ALL"))
            return GarageErrors.Validation("STATUS_INVALID", "status must be ACTIVE, INACTIVE or ALL.");
        // The only type filter is FLEET; without it every classification is listed.
        var typeNorm = string.IsNullOrWhiteSpace(type) ? null : type.Trim().ToUpperInvariant();
        if (typeNorm is not null && typeNorm != "FLEET")
            return GarageErrors.Validation("TYPE_INVALID", "type can only be FLEET (the Fleet filter).");

        var user = await scope.UserAsync(ct);
        var canSeePrices = GarageAccess.CanSeePrices(user);

        var companyId = await scope.CompanyIdAsync(ct);
        // The search term is digit-normalised once and reused for the plain LIKE, the folded token
        // match and the phone match.
        var qDigits = string.IsNullOrWhiteSpace(q) ? null : PlateParser.NormalizeDigits(q.Trim());
        // Only ASCII digits survive here, so "+971 50-123 4567" becomes "971501234567" before the
        // phone tail is cut.
        var qStash = qDigits is null ? null : new string(qDigits.Where(char.IsAsciiDigit).ToArray());
        var qLikes = GarageSearchText.LikeTokens(qDigits);
        var qUnaccent = GarageSearchText.FoldSql("COALESCE(p.name, '') || ' ' || COALESCE(p.name_ar, '') || ' ' || COALESCE(p.legal_name, '')");
        // Phone and mobile match on their last nine digits, so a number typed with or without the country code finds the row.
        var qDigitsIn = qStash is { Length: >= 5 } md ? "%" + (md.Length > 9 ? md[^9..] : md) : null;
        var args = new
        {
            CompanyId = companyId,
            Status = statusNorm,
            Size = s,
            Page = p,
            FleetOnly = typeNorm == "FLEET",
            Q = qDigits,
            QLike = qDigits is null ? null : "%" + GarageAccess.LikeTerm(qDigits) + "%",
            QTokens = qLikes,
            QDigits = qDigitsIn,
        };

        // Every condition names the alias: the joined id table has an is_deleted column of its own.
        var Where = $"""
            WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.kind IN ('CUSTOMER','BOTH')
              AND (NOT @FleetOnly OR p.extra->>'garageType' = 'FLEET')
              AND (@Status = 'ALL' OR (@Status = 'ACTIVE' AND p.is_active) OR (@Status = 'INACTIVE' AND NOT p.is_active))
              AND (@Q::text IS NULL
                   OR lower(p.name) LIKE @QLike ESCAPE '\' OR lower(COALESCE(p.name_ar, '')) LIKE @QLike ESCAPE '\'
                   OR lower(p.code) LIKE @QLike ESCAPE '\' OR lower(COALESCE(p.legal_name, '')) LIKE @QLike ESCAPE '\'
                   OR (cardinality(@QTokens) > 0 AND {qUnaccent} LIKE ALL(@QTokens))
                   OR (@QDigits::text IS NOT NULL AND (regexp_replace(COALESCE(p.mobile, ''), '\D', '', 'g') LIKE @QDigits
                                                     OR regexp_replace(COALESCE(p.phone, ''), '\D', '', 'g') LIKE @QDigits)))
            """;

        await using var conn = await db.OpenConnectionAsync(ct);
        // Total is count(*) OVER() taken before LIMIT/OFFSET, so every row of the page carries the
        // full match count.
        var rows = (await conn.QueryAsync<Row>(new CommandDefinition(
            "SELECT p.id AS PartyId, p.code AS Code, p.name AS Name, p.name_ar AS NameAr, p.mobile AS Mobile, p.phone AS Phone,\n" +
            "       p.email AS Email, p.trn AS Trn, p.legal_name AS LegalName, p.type AS PayType, p.credit_days AS CreditDays,\n" +
            "       p.credit_limit AS CreditLimit, p.is_active AS IsActive, p.extra->>'garageType' AS GarageType,\n" +
            // Cars count the active vehicles only; the last visit counts submitted or amended job cards and invoices only.
            "       (SELECT count(*)::int FROM garage_vehicle a\n" +
            "        WHERE a.company_id = p.company_id AND a.party_id = p.id AND a.is_active AND NOT a.is_deleted) AS CarCount,\n" +
            "       (SELECT max(d.doc_date)::text FROM doc d\n" +
            "        WHERE d.company_id = p.company_id AND d.party_id = p.id AND d.garage_vehicle_id IS NOT NULL\n" +
            "          AND d.doc_type IN ('JC','SI') AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted) AS LastVisitDate,\n" +
            // The earliest of the five document expiry dates (two on party, three on garage_party_ids); the left join keeps
            // a customer with no id row, and min() skips the absent dates.
            "       (SELECT min(x) FROM unnest(ARRAY[p.trade_license_expiry, p.emirates_id_expiry, i.driving_licence_expiry, i.passport_expiry,\n" +
            "                                        i.signatory_eid_expiry]) AS x)::text AS NextDocExpiry,\n" +
            "       (count(*) OVER())::int AS Total\n" +
            "FROM party p\n" +
            "LEFT JOIN garage_party_ids i ON i.party_id = p.id AND NOT i.is_deleted\n" +
            Where + "\n" +
            "ORDER BY p.updated_at DESC, p.id\n" +
            "LIMIT @Size OFFSET (@Page - 1) * @Size",
            args, cancellationToken: ct))).ToList();

        // A page past the end still reports the real total.
        var total = rows.FirstOrDefault()?.Total ?? 0;
        if (rows.Count == 0 && p > 1)
        {
            // The windowed count rides on the rows, so an empty page has nothing to read it from;
            // a separate count over the same filter supplies it.
            total = await conn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT count(*)::int FROM party p " + Where,
                args, cancellationToken: ct));
        }

        // Balances are loaded only for the rows on this page and only when prices may be shown;
        // otherwise the lookup stays empty.
        var balances = canSeePrices
            ? await GarageOwnerBalance.LoadAsync(conn, null, companyId, rows.Select(r => r.PartyId).ToList(), ct)
            : new Dictionary<Guid, decimal>();

        // The currency the screen prefixes the balances with - the workshop's own base code, never a hardcoded "AED".
        var currency = (await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT btrim(base_currency) FROM company WHERE id = @CompanyId", new { CompanyId = companyId },
            cancellationToken: ct))) ?? "";

        // Footer totals: active fleet customers and their active cars, independent of the list filters.
        var totals = await conn.QuerySingleAsync<(int Customers, int Cars)>(new CommandDefinition(
            """
            SELECT count(*)::int AS Customers,
                   COALESCE(sum((SELECT count(*) FROM garage_vehicle a
                                 WHERE a.company_id = p.company_id AND a.party_id = p.id AND a.is_active AND NOT a.is_deleted)), 0)::int AS Cars
            FROM party p
            WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.is_active AND p.kind IN ('CUSTOMER','BOTH')
              AND p.extra->>'garageType' = 'FLEET'
            """, new { CompanyId = companyId }, cancellationToken: ct));

        var result = new PagedResult<GarageCustomerRowDto>(
            rows.Select(r => new GarageCustomerRowDto(
                r.PartyId, r.Code, r.Name, r.NameAr, r.Mobile, r.Phone, r.Email, r.Trn, r.LegalName,
                string.IsNullOrWhiteSpace(r.PayType) ? "CASH" : r.PayType.Trim().ToUpperInvariant(),
                r.CreditDays,
                // The credit limit is hidden together with the balance.
                canSeePrices ? r.CreditLimit : null,
                TypeOf(r),
                r.CarCount, r.LastVisitDate,
                canSeePrices ? balances.GetValueOrDefault(r.PartyId) : null, r.IsActive, r.NextDocExpiry)).ToList(),
            total, p, s);
        // balanceHidden is the inverse of canSeePrices, so the client can tell hidden from zero.
        return Results.Ok(new GarageCustomerListDto(result, !canSeePrices,
            currency, totals.Customers, totals.Cars));
    }

    /// <summary>The customer classifications the type endpoint accepts.</summary>
    internal static readonly string[] Types = ["INDIVIDUAL", "COMPANY", "FLEET"];

    /// <summary>
    /// A stored garageType outside Types counts as unclassified and falls back to the
    /// TRN/legal-name rule.
    /// </summary>
    private static string TypeOf(Row r)
    {
        var raw = r.GarageType?.Trim().ToUpperInvariant();
        if (raw is not null && Types.Contains(raw)) return raw;
        // Rows never classified: a name with a TRN/legal name is a company, one without is a person.
        return string.IsNullOrWhiteSpace(r.LegalName) && string.IsNullOrWhiteSpace(r.Trn) ? "INDIVIDUAL" : "COMPANY";
    }

    /// <summary>Reclassify a customer. FLEET may also store a fleet discount (a 0..100 percentage); a zero discount or
    /// leaving FLEET drops the stored one. The classification and the discount live in the same jsonb document and move
    /// in the same statement.</summary>
    public static async Task<IResult> SetTypeAsync(
        Guid id, SetGarageCustomerTypeRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        var type = req.Type?.Trim().ToUpperInvariant() ?? "";
        if (!Types.Contains(type))
            return GarageErrors.Validation("CUSTOMER_TYPE_INVALID", "type must be INDIVIDUAL, COMPANY or FLEET.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The discount range is checked before the type rules; a discount sent with a non-FLEET
        // type is accepted and then dropped.
        if (req.FleetDiscountPct is { } pct && (pct < 0 || pct > 100))
            return GarageErrors.Validation("FLEET_DISCOUNT_INVALID", "The fleet discount must be between 0 and 100 percent.");
        // Only a positive discount with FLEET is stored; FLEET with no discount keeps whatever
        // discount was stored before.
        var setDiscount = type == "FLEET" && req.FleetDiscountPct is > 0;
        // Example: FLEET with 0 removes the key, COMPANY with 15 removes it too, FLEET with 12.5
        // stores 12.5.
        var dropDiscount = type != "FLEET" || req.FleetDiscountPct == 0;
        // Removal is applied before the merge, so setting and dropping in one statement cannot
        // leave a stale key.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE party SET extra = CASE WHEN @DropDiscount THEN (COALESCE(extra, '{}'::jsonb) - 'fleetDiscountPct') ELSE COALESCE(extra, '{}'::jsonb) END
                       || jsonb_build_object('garageType', @Type::text)
                       || CASE WHEN @SetDiscount THEN jsonb_build_object('fleetDiscountPct', @Discount::numeric) ELSE '{}'::jsonb END,
                 updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND kind IN ('CUSTOMER','BOTH')
            """,
            new { Id = id, CompanyId = companyId, Type = type, UserId = userId,
                  DropDiscount = dropDiscount, SetDiscount = setDiscount, Discount = req.FleetDiscountPct ?? 0m },
            cancellationToken: ct));
        // Zero rows covers an unknown id, another company's row, a deleted row and a party that is
        // not a customer alike.
        return n == 0 ? ApiErrors.NotFound($"Customer {id} not found.") : Results.Ok(new { id, type });
    }
}
