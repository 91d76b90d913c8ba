/*
 * Answers a GET search with one ranked list of hits drawn from items, parties, documents, accounts
 * and employees. SearchAsync first works out what the caller may see: module entitlements from
 * IEntitlements, permission keys from the role tables, and branch and read scope from
 * RequestScope. For each visible area a Source method adds one SQL fragment. The fragments are
 * joined with UNION ALL, filtered by the parsed WordQuery, and sorted by rank and then by area.
 * All fragments share the parameters CompanyId, Limit, QLike and the WordQuery ones; UserId is
 * bound only when a branch guard is emitted.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Model;

namespace Talroria.Edge.Api;

/// <summary>
/// Single-word global search. One query per module, UNION'ed into
/// a single ranked list, then each module's own ordering. Results are
/// scoped to the caller's permissions and module entitlements, both in
/// code AND by carrying the user-branch guards into the SQL itself.
/// </summary>
public static class SearchApi
{
    /// <summary>
    /// Trimmed queries shorter than this return an empty list before any database work, so "a" or "
    /// b " yields an empty array.
    /// </summary>
    private const int MinQuery = 2;
    private const int DefaultLimit = 20;
    /// <summary>
    /// Caps the requested limit, and so both the outer LIMIT and each source's own LIMIT; at most
    /// five sources times this many rows reach the final sort.
    /// </summary>
    private const int MaxLimit = 30;

    /// <summary>Where a party hit lands — by kind; a party that is both
    /// lands on the side the caller can open.</summary>
    private const string CustomersRoute = "/sales/customers";
    /// <summary>
    /// CustomersRoute and SuppliersRoute are also baked into the route CASE in PartySource for pure
    /// customers and suppliers.
    /// </summary>
    private const string SuppliersRoute = "/purchase/suppliers";
    /// <summary>
    /// The ELSE branch of DocRouteCase, used for any doc_type without an entry in DocRoutes.
    /// </summary>
    private const string DocFallbackRoute = "/reports";

    /// <summary>Which module owns which document types: a type is searched
    /// only when the caller has that module and its view permission.</summary>
    private static readonly DocModule[] DocModules =
    {
        new(Feature.Sales, "sales.view",
            ["SQ", "SO", "DN", "PFI", "SI", "SR", "CN"]),
        new(Feature.Purchase, "purchase.view",
            ["PO", "GRN", "PI", "PR", "LCV", "AP"]),
        new(Feature.Inventory, "inventory.view",
            [ "SE", "STN", "ADJ", "OST", "RECON", "REPACK", "IMR", "WRJ", "MFG" ]),
        new(Feature.Accounting, "accounting.view",
            [
            "JV", "RV", "PV", "EXP", "ADR", "ADP", "ATI", "ATP", "ACN", "ADN", "CONTRA",
            "AOB", "DEP", "ASD", "YEC"]),
        new(Feature.POS, "pos.view", [ "POS" ]),
        new(Feature.Garage, "garage.view", [ "JC", "AWV" ]),
    };

    /// <summary>document_type code → module view; anything not listed
    /// falls back to DocFallbackRoute.</summary>
    private static readonly (string Type, string Route)[] DocRoutes =
    {
        ("SQ", "/sales/quotations"),
        ("SO", "/sales/orders"),
        ("DN", "/sales/delivery-notes"),
        ("PFI", "/sales/proformas"),
        ("SI", "/sales/invoices"),
        ("SR", "/sales/returns"),
        ("CN", "/sales/returns"),

        ("PO", "/purchase/orders"),
        ("GRN", "/purchase/grn"),
        ("PI", "/purchase/invoices"),
        ("PR", "/purchase/returns"),
        ("LCV", "/purchase/invoices"),
        ("AP", "/purchase/asset-purchases"),

        ("SE", "/inventory/adjustments"),
        ("STN", "/inventory/transfers"),
        ("ADJ", "/inventory/adjustments"),
        ("OST", "/inventory/opening-stock"),
        ("RECON", "/inventory/reconciliation"),
        ("REPACK", "/inventory/adjustments"),
        ("IMR", "/inventory/imei-replacement"),
        ("WRJ", "/inventory/warranty-jobs"),
        ("MFG", "/inventory/production"),

        ("JV", "/accounting/journals"),
        ("RV", "/accounting/receipts"),
        ("PV", "/accounting/payments"),
        ("EXP", "/accounting/expenses"),
        ("ADR", "/accounting/advances"),
        ("ADP", "/accounting/advances"),
        ("ATI", "/sales/advance-invoices"),
        ("ATP", "/sales/advance-invoices"),
        ("ACN", "/sales/advance-invoices"),
        ("ADN", "/sales/advance-invoices"),
        ("CONTRA", "/accounting/journals"),
        ("AOB", "/accounting/assets"),
        ("DEP", "/accounting/assets/depreciation"),
        ("ASD", "/accounting/assets"),
        ("YEC", "/accounting/year-end"),

        ("POS", "/pos/shifts"),
        ("JC", "/garage/jobs"),
        ("AWV", "/garage/additional-work"),
    };

    public static void MapTalroriaSearch(this IEndpointRouteBuilder api)
    {
        // The route is relative to whatever builder or group this is called on. Minimal API binds
        // q and limit from the query string, and the other parameters from services and the
        // request.
        api.MapGet("search", SearchAsync);
    }

    public static async Task<IResult> SearchAsync(
        string? q, int? limit, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var query = (q ?? string.Empty).Trim();
        if (query.Length < MinQuery)
            return Results.Ok(Array.Empty<SearchHitDto>());

        // Worked cases: a missing limit gives 20, zero or a negative value gives 1, and 50 gives
        // 30.
        var take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        // The SQL fragments refer to @QPhrase and @QLike, both starting with the "Q" passed here.
        // wq.Bind and the QLike line below must supply them before the query runs.
        var wq = WordQuery.Parse(query, "Q");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // Follows EffectiveAllBranches, not IsAdmin: when true, every branch guard is left out. A
        // missing user counts as false.
        var isAdmin = user?.EffectiveAllBranches ?? false;
        // Null for a missing user or one with IsAdmin set. The ?. calls below then append nothing,
        // because concatenating a null string adds nothing.
        var readScope = user is null || user.IsAdmin ? null : user.EffectiveScope.Read;

        // Disposed when the method returns; every query below runs on this one connection, in
        // order.
        await using var conn = await db.OpenConnectionAsync(ct);

        // One round trip reads two flags. The first says whether any allowed, non-deleted
        // role_permission row exists at all, with no company filter. The second says whether the
        // user_branch table exists, since to_regclass returns null for an unknown name.
        var ctx = await conn.QuerySingleAsync<SearchContext>(new CommandDefinition("""
            SELECT
              (SELECT EXISTS (SELECT 1 FROM role_permission
                              WHERE allowed AND NOT is_deleted))          AS PermsWired,
              (SELECT to_regclass('public.user_branch') IS NOT NULL)      AS HasUserBranch
            """, cancellationToken: ct));

        // No granted permission rows at all (PermsWired false) = show everything.
        var granted = ctx.PermsWired
            ? new HashSet<string>(await conn.QueryAsync<string>(new CommandDefinition("""
                SELECT DISTINCT rp.perm_key
                FROM user_role ur
                JOIN role r            ON r.id = ur.role_id AND NOT r.is_deleted
                JOIN role_permission rp ON rp.role_id = ur.role_id
                                        AND rp.allowed AND NOT rp.is_deleted
                WHERE ur.user_id = @UserId AND ur.company_id = @CompanyId
                  AND NOT ur.is_deleted
                """, new { UserId = userId, CompanyId = companyId },
                cancellationToken: ct)), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // With PermsWired false every key counts as granted, as it does for an administrator, who
        // holds every permission. Otherwise the key must come from the user's roles in this
        // company, compared case-insensitively.
        bool HasPerm(string permKey) => !ctx.PermsWired || (user?.IsAdmin ?? false) || granted.Contains(permKey);

        // Set whenever a fragment carrying the @UserId of BranchPredicate is added, so UserId is
        // bound exactly when the SQL uses it.
        var needsUserId = false;

        // Every entry is one parenthesised SELECT with the same eight columns in the same order
        // (kind, id, code, title, subtitle, route, rk, kord), which UNION ALL needs in order to
        // line them up.
        var sources = new List<string>(5);

        // --- items (item + bar-code + alt-code, one row per item) ---
        if (ent.Has(Feature.Inventory) && (HasPerm("inventory.view")))
        {
            // Items need both the Inventory entitlement and inventory.view.
            sources.Add(ItemSource(wq));
        }

        // --- parties (type-filtered by module gates) ---
        var canCustomer = ent.Has(Feature.Sales)
            && (HasPerm("sales.view"));
        var canSupplier = ent.Has(Feature.Purchase)
            && (HasPerm("purchase.view"));
        // Parties appear when either side is allowed. The kind filter then narrows them to the
        // allowed sides plus BOTH.
        if (canCustomer || canSupplier)
        {
            var kinds = new List<string>(3);
            if (canCustomer) kinds.Add("'CUSTOMER'");
            if (canSupplier) kinds.Add("'SUPPLIER'");
            // BOTH parties are always included once either side is allowed.
            kinds.Add("'BOTH'");
            // Sets where BOTH rows link. For example, a caller with only Purchase gets 'SUPPLIER',
            // 'BOTH', and BOTH parties open on the suppliers page.
            var route = canCustomer ? CustomersRoute : SuppliersRoute;
            sources.Add(PartySource(wq, string.Join(", ", kinds), route));
        }

        // --- documents, grouped by the module that owns the view (see DocModules) ---
        var docTypes = new List<string>();
        // Collects the quoted type codes of every module whose entitlement and view permission
        // both hold. With Sales and POS allowed, this gives one IN list of 'SQ' through 'CN' plus
        // 'POS'.
        foreach (var module in DocModules)
        {
            if (!ent.Has(module.Gate)
                || !HasPerm(module.PermKey))
                continue;
            docTypes.AddRange(module.Types.Select(t => $"'{t}'"));
        }

        if (docTypes.Count > 0)
        {
            // Branch guards apply only when user_branch exists and the caller is not all-branches.
            needsUserId |= ctx.HasUserBranch && !isAdmin;
            // The branch guard and the read-scope SQL are appended right after the word predicate
            // inside DocSource's WHERE clause.
            sources.Add(DocSource(wq, string.Join(", ", docTypes),
                BranchPredicate("d", ctx.HasUserBranch && !isAdmin)
                + readScope?.DocSql("d")));
        }

        // --- accounts (chart of accounts) ---
        if (ent.Has(Feature.Accounting)
            && (HasPerm("accounting.view")))
        {
            // Accounts carry no branch guard, so they need neither UserId nor read scope.
            sources.Add(AccountSource(wq));
        }

        // --- employees ---
        if (ent.Has(Feature.HR) && (HasPerm("employees.view")))
        {
            // Same rule as for documents; employees are guarded on e.branch_id and the branch read
            // scope.
            needsUserId |= ctx.HasUserBranch && !isAdmin;
            sources.Add(EmployeeSource(wq, BranchPredicate("e", ctx.HasUserBranch && !isAdmin)
                + readScope?.BranchSql("e")));
        }

        // When nothing is visible, the result is empty and the main query never runs.
        if (sources.Count == 0)
            return Results.Ok(Array.Empty<SearchHitDto>());

        // The outer sort puts rk first across all sources, then kord (items 1, parties 2,
        // documents 3, accounts 4, employees 5), then title. An account with rk 0 beats an item
        // with rk 1, but at equal rk the item wins. The parentheses let each branch keep its own
        // ORDER BY and LIMIT.
        var sql = $"""
            SELECT s.kind AS Kind, s.id AS Id, s.code AS Code, s.title AS Title,
                   s.subtitle AS Subtitle, s.route AS Route
            FROM (
            {string.Join("\n  UNION ALL\n", sources)}
            ) s
            ORDER BY s.rk, s.kord, s.title
            LIMIT @Limit
            """;

        var bp = new DynamicParameters();
        bp.Add("CompanyId", companyId);
        wq.Bind(bp);
        // Fills @QLike, which the item LATERAL joins use with LIKE ANY.
        bp.Add("QLike", wq.LikePatterns());
        bp.Add("Limit", take);
        // Only fragments containing the BranchPredicate clause reference @UserId.
        if (needsUserId) bp.Add("UserId", userId);

        var rows = await conn.QueryAsync<SearchHitDto>(new CommandDefinition(
            sql, bp, cancellationToken: ct));

        // Materialises the rows as a list for the JSON body.
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// Returns an AND clause that keeps a row when it has no branch, when the user has no live
    /// user_branch rows at all, or when one of them matches the row's branch. A user linked to
    /// branches 1 and 2 sees rows of 1, 2 and null, but not 3. With the flag false it returns an
    /// empty string, so the table is never referenced.
    /// </summary>
    private static string BranchPredicate(string alias, bool hasUserBranch)
    {
        if (!hasUserBranch)
            return string.Empty;
        return $"""
              AND ({alias}.branch_id IS NULL
                   OR NOT EXISTS (SELECT 1 FROM user_branch ub
                                  WHERE ub.user_id = @UserId AND NOT ub.is_deleted)
                   OR EXISTS (SELECT 1 FROM user_branch ub
                              WHERE ub.user_id = @UserId AND ub.branch_id = {alias}.branch_id
                                AND NOT ub.is_deleted))
            """;
    }

    private static string ItemSource(WordQuery wq)
        => $"""
            (SELECT 'item'::text AS kind,
                    i.id::text AS id,
                    i.code AS code,
                    i.name AS title,
                    NULLIF(concat_ws(' · ', NULLIF(i.name_ar, ''), bc.barcode, altc.code), '') AS subtitle,
                    ('/inventory/items/' || i.id::text)::text AS route,
                    {wq.RankSql(new[] { "i.code", "bc.barcode", "altc.code" },
                        new[] { "i.code", "i.name", "i.name_ar", "bc.barcode", "altc.code" })} AS rk,
                    1 AS kord
             FROM item i
             LEFT JOIN LATERAL (
               SELECT b.barcode
               FROM item_barcode b
               WHERE b.item_id = i.id AND NOT b.is_deleted
                 AND lower(b.barcode) LIKE ANY (@QLike)
               ORDER BY (lower(b.barcode) = @QPhrase) DESC, b.is_primary DESC
               LIMIT 1
             ) bc ON true
             LEFT JOIN LATERAL (
               SELECT ac.code
               FROM item_alt_code ac
               WHERE ac.item_id = i.id AND NOT ac.is_deleted
                 AND lower(ac.code) LIKE ANY (@QLike)
               ORDER BY (lower(ac.code) = @QPhrase) DESC, ac.updated_at DESC
               LIMIT 1
             ) altc ON true
             WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND i.is_active   -- owner requirement 2026-10-21: an inactive master is left out of the search
               AND {wq.Predicate(WordQuery.Haystack(new[] { "i.code", "i.name", "i.name_ar",
                "(SELECT string_agg(b2.barcode, ' ') FROM item_barcode b2 WHERE b2.item_id = i.id AND NOT b2.is_deleted)",
                "(SELECT string_agg(a2.code, ' ') FROM item_alt_code a2 WHERE a2.item_id = i.id AND NOT a2.is_deleted)" }))}
             ORDER BY rk, i.is_active DESC, i.name
             LIMIT @Limit)
            """;

    /// <summary>
    /// kindList arrives as ready quoted SQL text, and bothRoute is where BOTH rows link. The
    /// subtitle combines a kind label, the Arabic name and "TRN" plus the number, each only when
    /// present. Mobile and phone are searched and ranked but never shown.
    /// </summary>
    private static string PartySource(WordQuery wq, string kindList, string bothRoute)
        => $"""
            (SELECT 'party'::text AS kind,
                    p.id::text AS id,
                    p.code AS code,
                    p.name AS title,
                    NULLIF(concat_ws(' · ',
                      CASE p.kind WHEN 'SUPPLIER' THEN 'Supplier'
                                  WHEN 'CUSTOMER' THEN 'Customer'
                                  ELSE 'Customer / Supplier' END,
                      NULLIF(p.name_ar, ''),
                      CASE WHEN NULLIF(p.trn, '') IS NULL THEN NULL ELSE 'TRN ' || p.trn END), '') AS subtitle,
                    (CASE p.kind WHEN 'SUPPLIER' THEN '{SuppliersRoute}'
                                 WHEN 'CUSTOMER' THEN '{CustomersRoute}'
                                 ELSE '{bothRoute}' END)::text AS route,
                    {wq.RankSql(new[] { "p.code", "p.trn", "p.mobile", "p.phone" },
                        new[] { "p.code", "p.name", "p.name_ar", "p.trn" })} AS rk,
                    2 AS kord
             FROM party p
             WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.is_active   -- owner requirement 2026-10-21: an inactive master is left out of the search
               AND p.kind IN ({kindList})
               AND {wq.Predicate(WordQuery.Haystack(new[] { "p.code", "p.name", "p.name_ar", "p.trn", "p.mobile", "p.phone" }))}
             ORDER BY rk, p.is_active DESC, p.name
             LIMIT @Limit)
            """;

    /// <summary>
    /// The title is the party name, or doc_type when there is no live party or the name is empty.
    /// The subtitle shows the date as day-month-year. Among equal ranks, the newest date and then
    /// the highest doc_no come first. lpo_no and the party's Arabic name are searched but do not
    /// feed the rank.
    /// </summary>
    private static string DocSource(WordQuery wq, string typeList,
        string branchPredicate)
        => $"""
            (SELECT 'doc'::text AS kind,
                    d.id::text AS id,
                    d.doc_no AS code,
                    coalesce(NULLIF(pt.name, ''), d.doc_type) AS title,
                    concat_ws(' · ', d.doc_type, to_char(d.doc_date, 'DD-MM-YYYY'), d.status) AS subtitle,
                    ({DocRouteCase()})::text AS route,
                    {wq.RankSql(new[] { "d.doc_no" },
                        new[] { "d.doc_no", "pt.name", "d.extra->>'manualNo'" })} AS rk,
                    3 AS kord
             FROM doc d
             LEFT JOIN party pt ON pt.id = d.party_id AND NOT pt.is_deleted
             WHERE d.company_id = @CompanyId AND NOT d.is_deleted
               AND d.doc_type IN ({typeList})
               AND {wq.Predicate(WordQuery.Haystack(new[] { "d.doc_no", "pt.name", "pt.name_ar", "d.lpo_no", "d.extra->>'manualNo'" }))}{branchPredicate}
             ORDER BY rk, d.doc_date DESC, d.doc_no DESC
             LIMIT @Limit)
            """;

    private static string DocRouteCase()
    {
        // Builds "CASE d.doc_type WHEN 'SQ' THEN '/sales/quotations' … ELSE '/reports' END" from
        // DocRoutes. Several codes share one route; for example, SR and CN both open
        // /sales/returns.
        return string.Concat("CASE d.doc_type",
            string.Concat(DocRoutes.Select(r => $" WHEN '{r.Type}' THEN '{r.Route}'")),
            $" ELSE '{DocFallbackRoute}' END");
    }

    /// <summary>
    /// The subtitle joins root, account type, Arabic name and "Group" for group accounts. Every hit
    /// links to the chart page rather than to the single account, and ties sort by account code.
    /// </summary>
    private static string AccountSource(WordQuery wq)
        => $"""
            (SELECT 'account'::text AS kind,
                    a.id::text AS id,
                    a.code AS code,
                    a.name AS title,
                    NULLIF(concat_ws(' · ', a.root, NULLIF(a.account_type, ''), NULLIF(a.name_ar, ''),
                                     CASE WHEN a.is_group THEN 'Group' ELSE NULL END), '') AS subtitle,
                    '/accounting/chart'::text AS route,
                    {wq.RankSql(new[] { "a.code" },
                        new[] { "a.code", "a.name", "a.name_ar" })} AS rk,
                    4 AS kord
             FROM account a
             WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND a.is_active   -- owner requirement 2026-10-21: an inactive master is left out of the search
               AND {wq.Predicate(WordQuery.Haystack(new[] { "a.code", "a.name", "a.name_ar" }))}
             ORDER BY rk, a.is_active DESC, a.code
             LIMIT @Limit)
            """;

    /// <summary>
    /// The subtitle shows the designation title (only from a live designation) and the Arabic name.
    /// Every hit links to the /employees list.
    /// </summary>
    private static string EmployeeSource(WordQuery wq, string branchPredicate)
        => $"""
            (SELECT 'employee'::text AS kind,
                    e.id::text AS id,
                    e.code AS code,
                    e.name AS title,
                    NULLIF(concat_ws(' · ', NULLIF(dg.title, ''), NULLIF(e.name_ar, '')), '') AS subtitle,
                    '/employees'::text AS route,
                    {wq.RankSql(new[] { "e.code" },
                        new[] { "e.code", "e.name", "e.name_ar" })} AS rk,
                    5 AS kord
             FROM employee e
             LEFT JOIN designation dg ON dg.id = e.designation_id AND NOT dg.is_deleted
             WHERE e.company_id = @CompanyId AND NOT e.is_deleted AND e.is_active   -- owner requirement 2026-10-21: an inactive master is left out of the search
               AND {wq.Predicate(WordQuery.Haystack(new[] { "e.code", "e.name", "e.name_ar" }))}{branchPredicate}
             ORDER BY rk, e.is_active DESC, e.name
             LIMIT @Limit)
            """;

    /// <summary>
    /// Dapper fills this from the PermsWired and HasUserBranch column aliases of the flag query.
    /// </summary>
    private sealed record SearchContext(bool PermsWired, bool HasUserBranch);
    /// <summary>
    /// A document type is searched only when Gate is entitled and PermKey passes HasPerm.
    /// </summary>
    private sealed record DocModule(Feature Gate, string PermKey, string[] Types);
}
