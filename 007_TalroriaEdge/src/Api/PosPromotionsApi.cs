using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Promotions consumption for POS. Evaluation always lives here —
/// the engine is not duplicated in the client. <c>evaluate</c> serves both the
/// preview ("apply button" — also the offline fallback)
/// and POS-provisional validation at bill creation (lines carrying promoCodes must
/// match what the engine applies). <c>now</c> lists the automatic promotions active
/// right now for the "Promotions available now" banner on the new-bill screen.
/// </summary>
internal static class PosPromotionsApi
{
    public static void MapPromotions(this IEndpointRouteBuilder api)
    {
        api.MapPost("pos/promotions/evaluate", EvaluateAsync);
        api.MapGet("pos/promotions/now", NowAsync);
    }

    /// <summary>
    /// Evaluate a cart — the same cart contract as /pos/bills. <c>rate</c> is the
    /// billing-screen source (pre-promo: list rate, the net when priced-as-net) and
    /// feeds the slab/BOGO base; the free-rate path passes none, so slabs never
    /// apply on it (matches the engine). Coupons (typed or barcodes) come in
    /// <c>coupons</c> and can force an automatic promo on.
    /// </summary>
    public static async Task<IResult> EvaluateAsync(
        PosEvaluateRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.PosSales);
        if (gate is not null) return gate;
        // An empty cart answers 200 with empty lists and does not touch the database.
        if (req.Lines is null || req.Lines.Count == 0)
            return Results.Ok(new PosEvaluateResult([], [], []));
        for (var i = 0; i < req.Lines.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(req.Lines[i].ItemCode))
                return ApiErrors.Validation($"lines[{i}].itemCode is required.");
            // Qty 0 or negative is refused, so the engine never sees a non-positive quantity.
            if (req.Lines[i].Qty <= 0)
                return ApiErrors.Validation($"lines[{i}].qty must be greater than zero.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var eval = await EvaluateCartAsync(conn, companyId, req.Lines, req.PartyCode, req.Coupons, req.ShiftId, req.At, ct);
        var accepted = eval.AcceptedCoupons.ToList();
        // Codes the engine did not accept → rejected (unknown / expired / not valid
        // on this branch, customer group, or date).
        var rejected = (req.Coupons ?? [])
            .Select(c => c.Trim().ToUpperInvariant())
            .Where(c => c.Length > 0 && !accepted.Contains(c))
            .Distinct()
            .ToList();

        var results = eval.Results
            .Select(r => new PosPromoLineDto(r.Index, r.Pct, r.Saving, r.RequiresApproval,
                r.Applied.Select(a => new PosPromoAppliedDto(a.RuleCode, a.RuleName, a.RuleType,
                                                             a.Pct, a.RequiresApproval)).ToList()))
            .ToList();
        return Results.Ok(new PosEvaluateResult(results, accepted, rejected));
    }

    /// <summary>
    /// The automatic promotions active right now, for the banner: no coupon rules,
    /// no customer-group rules (those surface per-customer after picking a party),
    /// eligible against the current time, the caller's shift branch, and no cart —
    /// scope/slabs stay out of the result (effect lines in the banner text instead).
    /// </summary>
    public static async Task<IResult> NowAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, Guid? shiftId, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.PosSales);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rules = await LoadRulesAsync(conn, companyId, ct);
        var branchId = await BranchOfShiftAsync(conn, companyId, shiftId, ct);
        // No customer group, no default list and no coupons are given here, so any rule that needs
        // them is never eligible for the banner.
        var ctx = new PromoContext(DateTime.Now, branchId, null, null, new HashSet<string>());
        var now = rules
            .Where(r => r.RuleType != "COUPON" && string.IsNullOrWhiteSpace(r.CustomerGroup))
            .Where(r => PromotionEngine.IsEligible(r, ctx))
            .OrderBy(r => r.Priority).ThenBy(r => r.Code)
            .Select(r => new PosPromoNowDto(r.Code, r.Name, r.RuleType, r.Value, r.ScopeKind,
                r.ScopeCode, r.TimeFrom?.ToString("HH:mm"), r.TimeTo?.ToString("HH:mm")))
            .ToList();
        return Results.Ok(now);
    }

    /// <summary>Core evaluation: rules + item buckets → cart → engine.</summary>
    internal static async Task<Evaluated> EvaluateCartAsync(
        NpgsqlConnection conn, Guid companyId, IReadOnlyList<PosPromoCartLine> lines,
        string? partyCode, IReadOnlyList<string>? coupons, Guid? shiftId, string? at, CancellationToken ct)
    {
        var rules = await LoadRulesAsync(conn, companyId, ct);
        // With no active rules, nothing can apply and every coupon ends up rejected; the item and
        // party lookups are skipped.
        if (rules.Count == 0)
            return new Evaluated(Array.Empty<PromoLineResult>(), Array.Empty<string>());

        // Bucket the cart's items from masters — evaluation never trusts client-supplied
        // buckets. Unknown codes carry empty buckets (ALL scope only).
        var itemCodes = lines.Select(l => l.ItemCode.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var itemRows = await conn.QueryAsync<(string Code, string Category, string? Grp, string? Brand)>(new CommandDefinition(
            """
            SELECT i.code, c.code, g.code, b.code
            FROM item i
            LEFT JOIN item_category c ON c.id = i.category_id
            LEFT JOIN item_group g ON g.id = i.group_id
            LEFT JOIN item_brand b ON b.id = i.brand_id
            WHERE i.company_id = @CompanyId AND i.code = ANY(@Codes) AND NOT i.is_deleted
            """,
            new { CompanyId = companyId, Codes = itemCodes }, cancellationToken: ct));
        // Codes are matched case-insensitively here, while the SQL ANY compares exactly, so an
        // item is found only when the code matches the stored case.
        var items = itemRows.ToDictionary(r => r.Code, r => r, StringComparer.OrdinalIgnoreCase);

        var cart = new List<PromoCartLine>();
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // An unknown item code leaves the tuple at its default, so category, group and brand
            // are null and only ALL-scope rules can match.
            items.TryGetValue(l.ItemCode.Trim(), out var it);
            cart.Add(new PromoCartLine(i, l.ItemCode.Trim(), it.Category, it.Grp, it.Brand, l.Qty, l.Rate));
        }

        // Party's price-list bucket (codes are company-unique), else the default sales list.
        string? customerGroup = null;
        // Without a party, or for a party with no price list, customerGroup stays null and the
        // engine gets only the default list.
        if (!string.IsNullOrWhiteSpace(partyCode))
            customerGroup = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT pl.code FROM party p JOIN price_list pl ON pl.id = p.price_list_id
                WHERE p.company_id = @CompanyId AND upper(p.code) = upper(@Code) AND NOT p.is_deleted
                """,
                new { CompanyId = companyId, Code = partyCode!.Trim() }, cancellationToken: ct));
        var defaultList = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code FROM price_list WHERE company_id = @CompanyId AND kind = 'SALES' AND is_default AND is_active AND NOT is_deleted LIMIT 1
            """,
            new { CompanyId = companyId }, cancellationToken: ct));

        var couponSet = new HashSet<string>((coupons ?? []).Select(c => c.Trim().ToUpperInvariant())
            .Where(c => c.Length > 0));

        var branchId = await BranchOfShiftAsync(conn, companyId, shiftId, ct);
        // An unparsable or absent 'at' falls back to the server's local clock; a parsed value is
        // taken as given, with no time-zone conversion.
        var asAt = DateTime.TryParse(at, out var parsed) ? parsed : DateTime.Now;
        var ctx = new PromoContext(asAt, branchId, customerGroup, defaultList, couponSet);
        var results = PromotionEngine.Evaluate(rules, cart, ctx);

        // A coupon counts as accepted only when a COUPON rule is eligible in this context, which
        // includes the typed code set, and does not depend on any cart line using it. Codes are
        // normalised the same way as the incoming coupons so the rejected list can compare them.
        var accepted = rules
            .Where(r => r.RuleType == "COUPON" && PromotionEngine.IsEligible(r, ctx))
            .Select(r => r.CouponCode.Trim().ToUpperInvariant())
            .Distinct()
            .ToList();
        return new Evaluated(results, accepted);
    }

    internal sealed record Evaluated(
        IReadOnlyList<PromoLineResult> Results,
        IReadOnlyList<string> AcceptedCoupons);

    /// <summary>
    /// Validate bill lines' <c>promoCodes</c> against provisional evaluation
    /// (the server pin is the hard check): a claimed line must be
    /// in the evaluated set for exactly the applied codes. Returns the per-line
    /// claimed pcts (empty when nothing is claimed) plus whether any applied rule
    /// requires approval; a mismatch yields 422 PROMO_NOT_APPLICABLE. Promo claims
    /// live on structured <c>promo_codes[]</c>, optional per line.
    /// </summary>
    internal static async Task<(IReadOnlyDictionary<int, decimal> Claimed,
                               bool RequiresApproval, IResult? Error)>
        ValidateClaimsAsync(NpgsqlConnection conn, Guid companyId, IReadOnlyList<PosSaleLine> lines,
            string? partyCode, IReadOnlyList<string>? coupons, Guid? shiftId, string? promoAt, CancellationToken ct)
    {
        var claimed = new Dictionary<int, decimal>();
        // Bills with no promo claims skip evaluation and all database work, and return an empty
        // map with no approval needed.
        if (!lines.Any(l => l.PromoCodes is { Count: > 0 }))
            return (claimed, false, null);

        var cart = new List<PosPromoCartLine>();
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            if (l.PromoCodes is { Count: > 0 })
            {
                // Provisional validation needs the shown rate; the offline queue
                // always sends it with promo codes (PosQueueApi.NormalizeLine).
                if (l.Rate is null)
                    return (claimed, false, ApiErrors.Validation($"lines[{i}].rate is required when promoCodes are claimed."));
            }
            // Lines without claims still join the cart with rate 0 when none is sent, so the
            // indices stay aligned with the bill lines and cart-wide rules still see every
            // quantity.
            cart.Add(new PosPromoCartLine(l.ItemCode.Trim(), l.Qty, l.Rate ?? 0));
        }

        var eval = await EvaluateCartAsync(conn, companyId, cart, partyCode, coupons, shiftId, promoAt, ct);
        var byIndex = eval.Results.ToDictionary(r => r.Index);

        var requiresApproval = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var codes = (lines[i].PromoCodes ?? [])
                .Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length > 0).Order(StringComparer.Ordinal).ToList();
            if (codes.Count == 0) continue;

            // A line the engine gave no result for cannot carry a claim; the first refused line
            // ends validation, and the partial claimed map returned with the error is not meant
            // for use.
            if (!byIndex.TryGetValue(i, out var result))
                return (claimed, false, PromoRefused(i, $"promotion {string.Join(", ", codes)} does not apply to this line."));
            // What the client validated responses against == what the cart carries —
            // the server pin applies the stored promo_codes, so any
            // mismatch means the two stacks disagreed.
            var applied = result.Applied.Select(a => a.RuleCode.ToUpperInvariant()).Order(StringComparer.Ordinal).ToList();
            // Both lists are upper-cased and sorted ordinally, so claim order and case never
            // matter; a claim must name exactly the applied set, so a subset or a superset is
            // refused as well.
            if (!codes.SequenceEqual(applied))
                return (claimed, false,
                    PromoRefused(i, $"promotion {string.Join(", ", codes)} does not match what applies ({string.Join(", ", applied)})."));
            // Only lines that claimed codes land in the map, keyed by their bill line index, with
            // the engine's combined pct for that line.
            claimed[i] = result.Pct;
            requiresApproval |= result.RequiresApproval;
        }
        return (claimed, requiresApproval, null);
    }

    private static IResult PromoRefused(int index, string message)
        => Results.Json(new ApiError("PROMO_NOT_APPLICABLE", $"lines[{index}]: {message}"),
            statusCode: StatusCodes.Status422UnprocessableEntity);

    /// <summary>Branch of the caller's shift; if unknown, the company's main branch.</summary>
    private static async Task<Guid?> BranchOfShiftAsync(
        NpgsqlConnection conn, Guid companyId, Guid? shiftId, CancellationToken ct)
    {
        // Guid.Empty is treated as no shift. A shift from another company or a deleted shift falls
        // through to the main branch.
        if (shiftId is { } sid && sid != Guid.Empty)
        {
            var b = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT branch_id FROM pos_shift WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = sid, CompanyId = companyId }, cancellationToken: ct));
            if (b is not null) return b;
        }
        // An active branch coded MAIN (any case) sorts first; otherwise the lowest code wins. If
        // the company has no active branch, the result is null.
        return await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM branch WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY (upper(code) = 'MAIN') DESC, code LIMIT 1",
            new { CompanyId = companyId }, cancellationToken: ct));
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>All active, non-deleted company rules (windows/scope applied by the engine).</summary>
    internal static async Task<List<PromoRule>> LoadRulesAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // List names resolve to codes — the engine compares codes;
        // scopes stored as a name still work unchanged.
        var listRows = await conn.QueryAsync<(string? Code, string Name)>(new CommandDefinition(
            "SELECT code, name FROM price_list WHERE company_id = @CompanyId AND NOT is_deleted",
            new { CompanyId = companyId }, cancellationToken: ct));
        // Each list is indexed under both its name and its code (the name stands in when the code
        // is null), with upper-cased trimmed keys. Where keys collide, the first row read wins, so
        // a name equal to another list's code resolves in read order.
        var listCodes = listRows.SelectMany(p => new[]
            {
                (Key: p.Name, Code: p.Code ?? p.Name),
                (Key: p.Code ?? p.Name, Code: p.Code ?? p.Name),
            })
            .GroupBy(p => p.Key.Trim().ToUpperInvariant()).ToDictionary(g => g.Key, g => g.First().Code);

        var rules = new List<PromoRule>();
        await using var cmd = new NpgsqlCommand(
            """
            SELECT id, code, name, rule_type, value, coupon_code, scopes::text, slabs::text, bogo::text,
                   date_from, date_to, days_of_week, time_from, time_to, max_cap_pct, combinable, priority, requires_approval
            FROM discount_rule
            WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
            """, conn);
        cmd.Parameters.AddWithValue("CompanyId", companyId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // A null scopes column parses as an empty object, so the rule falls back to ALL scope,
            // no customer group and no branch.
            var scopesJson = r.IsDBNull(6) ? "{}" : r.GetString(6);
            using var doc = JsonDocument.Parse(scopesJson);
            var root = doc.RootElement;
            string? Str(string name) => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;

            var scopeKind = Str("scopeKind") ?? "ALL";
            var scopeCode = Str("scopeCode");
            // Only PRICE_LIST scopes are rewritten; a scope code that matches no list name or code
            // is kept as stored.
            if (scopeKind == "PRICE_LIST" && scopeCode is not null
                && listCodes.TryGetValue(scopeCode.Trim().ToUpperInvariant(), out var rewrittenScope))
                scopeCode = rewrittenScope;
            var customerGroup = Str("customerGroup");
            if (customerGroup is not null
                && listCodes.TryGetValue(customerGroup.Trim().ToUpperInvariant(), out var rewritten))
                customerGroup = rewritten;
            // branchId is the key.
            var branchId = Guid.TryParse(Str("branchId"), out var bid) ? (Guid?)bid : null;
            // days_of_week is read as a smallint array; null means no weekday restriction is
            // passed to the engine.
            var weekdays = r.IsDBNull(11) ? null : ((short[])r.GetValue(11)).Select(d => (int)d).ToList();

            rules.Add(new PromoRule(
                r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? null : r.GetDecimal(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                scopeKind, scopeCode, customerGroup, branchId,
                r.IsDBNull(9) ? null : DateOnly.FromDateTime(r.GetDateTime(9)),
                r.IsDBNull(10) ? null : DateOnly.FromDateTime(r.GetDateTime(10)),
                weekdays,
                r.IsDBNull(12) ? null : TimeOnly.FromTimeSpan(r.GetFieldValue<TimeSpan>(12)),
                r.IsDBNull(13) ? null : TimeOnly.FromTimeSpan(r.GetFieldValue<TimeSpan>(13)),
                r.IsDBNull(14) ? null : r.GetDecimal(14),
                r.GetBoolean(15), r.GetInt32(16), r.GetBoolean(17),
                ParseSlabs(r.IsDBNull(7) ? null : r.GetString(7)),
                ParseBogo(r.IsDBNull(8) ? null : r.GetString(8))));
        }
        return rules;
    }

    /// <summary>slabs jsonb → tiers; unreadable/missing → none (fail-soft, never crash an evaluate).</summary>
    internal static IReadOnlyList<PromoSlab> ParseSlabs(string? json)
    {
        // A null or blank column means no tiers, and so does a root that is not an array.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<PromoSlab>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return Array.Empty<PromoSlab>();
            var list = new List<PromoSlab>();
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                decimal? Dec(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;
                // A tier needs both qty_from and pct_or_amt as JSON numbers, or it is dropped
                // silently; a missing qty_to leaves the tier open-ended.
                if (Dec("qty_from") is { } from && Dec("pct_or_amt") is { } amt)
                    list.Add(new PromoSlab(from, Dec("qty_to"), amt));
            }
            return list;
        }
        catch (JsonException) { return Array.Empty<PromoSlab>(); }
    }

    /// <summary>Like <see cref="ParseSlabs"/>: malformed → no BOGO, never a crash.</summary>
    internal static PromoBogo? ParseBogo(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var e = doc.RootElement;
            if (e.ValueKind != JsonValueKind.Object) return null;
            string? Str(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            decimal Dec(string n, decimal dflt) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : dflt;
            // Missing quantities default to 1 and max_repeats to 0. max_repeats is truncated to an
            // int, so 2.9 becomes 2.
            return new PromoBogo(Str("buy_item"), Dec("buy_qty", 1), Str("get_item"), Dec("get_qty", 1), (int)Dec("max_repeats", 0));
        }
        catch (JsonException) { return null; }
    }
}
