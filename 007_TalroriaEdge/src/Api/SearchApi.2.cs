using Dapper;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The global finder. Search by code, name, barcode or reference across the master
/// data (items, parties, accounts, employees) and the transaction documents
/// (doc.doc_type) the tenant's entitlements allow, in one ranked, permission-trimmed
/// list of links into the SPA's routes.
///
///   GET search?q=&amp;limit=  -> SearchHitDto[]
///
/// Notes:
/// - Route target: the DTO carries the owning SPA route, not an API path.
/// - Role trim: the caller keeps only what its role grants view for; a tenant whose
///   role_permission has no granted row yet keeps the owner path granting everything.
/// - Entitlements: a family is searchable only when its feature is entitled.
/// - Inactive masters are left out of the search (owner requirement 2026-10-21).
/// - Branch: a non-admin caller with branch assignments sees only documents and
///   employees that are branch-agnostic or on branches assigned to them. A tenant
///   without a user_branch table is unaffected.
/// </summary>
public static class SearchApi
{
    private const int MinQuery = 2;
    private const int DefaultLimit = 20;
    private const int MaxLimit = 30;
    /// <summary>
    /// These routes are also interpolated as SQL string literals in PartySource, so they must not
    /// contain a single quote.
    /// </summary>
    private const string CustomersRoute = "/sales/customers";
    private const string SuppliersRoute = "/purchase/suppliers";
    /// <summary>
    /// Route for any doc_type without a DocRoutes entry.
    /// </summary>
    private const string DocFallbackRoute = "/reports";

    /// <summary>A document family behind an entitlement and the view permission
    /// guarding it: search shows the family only when the feature is on and the caller
    /// holds the permission.</summary>
    private sealed record DocModule(Feature Gate, string PermKey, string[] Types);

    /// <summary>
    /// Type codes are spliced into SQL as quoted literals rather than bound, so they must stay
    /// plain constants without quotes. Each type here should also have an entry in DocRoutes, or
    /// its hits link to the fallback route.
    /// </summary>
    private static readonly DocModule[] DocModules =
    [
        new(Feature.Sales, "sales.view", new[] { "SQ", "SO", "DN", "PFI", "SI", "SR", "CN" }),
        new(Feature.Purchase, "purchase.view", new[] { "PO", "GRN", "PI", "PR", "LCV", "AP" }),
        new(Feature.Inventory, "inventory.view", new[] { "SE", "STN", "ADJ", "RECON", "REPACK", "IMR", "WRJ", "MFG" }),
        new(Feature.Accounting, "accounting.view", new[] { "JV", "RV", "PV", "EXP", "ADR", "ADP", "CONTRA" }),
        new(Feature.Pos, "pos.view", new[] { "POS" }),
        new(Feature.Garage, "garage.view", new[] { "JC", "AWV" }),
    ];

    /// <summary>
    /// Order matters only for readability. Several types share one list route, such as CN with SR
    /// or LCV with PI. A type missing here falls to DocFallbackRoute in the generated CASE.
    /// </summary>
    private static readonly (string Type, string Route)[] DocRoutes =
    [
        ("SQ", "/sales/quotations"), ("SO", "/sales/orders"), ("DN", "/sales/delivery-notes"),
        ("PFI", "/sales/proformas"), ("SI", "/sales/invoices"), ("SR", "/sales/returns"),
        ("CN", "/sales/returns"),
        ("PO", "/purchase/orders"), ("GRN", "/purchase/grn"), ("PI", "/purchase/invoices"),
        ("PR", "/purchase/returns"), ("LCV", "/purchase/invoices"), ("AP", "/purchase/asset-purchases"),
        ("SE", "/inventory/adjustments"), ("STN", "/inventory/transfers"),
        ("ADJ", "/inventory/adjustments"), ("RECON", "/inventory/reconciliation"),
        ("REPACK", "/inventory/adjustments"), ("IMR", "/inventory/imei-replacement"),
        ("WRJ", "/inventory/warranty-jobs"), ("MFG", "/inventory/production"),
        ("JV", "/accounting/journals"), ("RV", "/accounting/receipts"),
        ("PV", "/accounting/payments"), ("EXP", "/accounting/expenses"),
        ("ADR", "/accounting/advances"), ("ADP", "/accounting/advances"),
        ("CONTRA", "/accounting/journals"),
        ("POS", "/pos/shifts"),
        ("JC", "/garage/jobs"), ("AWV", "/garage/additional-work"),
    ];

    /// Item: code, name, name_ar, plus a matching barcode and alt code.
    /// Active items only (owner requirement 2026-10-21).
    private const string ItemSource =
        "(SELECT 'item'::text AS kind,\r\n" +
        "        i.id::text AS id,\r\n" +
        "        i.code AS code,\r\n" +
        "        i.name AS title,\r\n" +
        "        NULLIF(concat_ws(' · ', NULLIF(i.name_ar, ''), bc.barcode, altc.code), '') AS subtitle,\r\n" +
        "        ('/inventory/items/' || i.id::text)::text AS route,\r\n" +
        "        CASE\r\n" +
        "          WHEN lower(i.code) = @Q\r\n" +
        "            OR lower(coalesce(bc.barcode, '')) = @Q\r\n" +
        "            OR lower(coalesce(altc.code, '')) = @Q THEN 0\r\n" +
        "          WHEN lower(i.code) LIKE @QPrefix\r\n" +
        "            OR lower(i.name) LIKE @QPrefix\r\n" +
        "            OR lower(coalesce(i.name_ar, '')) LIKE @QPrefix\r\n" +
        "            OR lower(coalesce(bc.barcode, '')) LIKE @QPrefix\r\n" +
        "            OR lower(coalesce(altc.code, '')) LIKE @QPrefix THEN 1\r\n" +
        "          ELSE 2\r\n" +
        "        END AS rk,\r\n" +
        "        1 AS kord\r\n" +
        " FROM item i\r\n" +
        " LEFT JOIN LATERAL (\r\n" +
        "   SELECT b.barcode\r\n" +
        "   FROM item_barcode b\r\n" +
        "   WHERE b.item_id = i.id AND NOT b.is_deleted\r\n" +
        "     AND lower(b.barcode) LIKE @QContains\r\n" +
        "   ORDER BY (lower(b.barcode) = @Q) DESC, b.is_primary DESC\r\n" +
        "   LIMIT 1\r\n" +
        " ) bc ON true\r\n" +
        " LEFT JOIN LATERAL (\r\n" +
        "   SELECT ac.code\r\n" +
        "   FROM item_alt_code ac\r\n" +
        "   WHERE ac.item_id = i.id AND NOT ac.is_deleted\r\n" +
        "     AND lower(ac.code) LIKE @QContains\r\n" +
        "   ORDER BY (lower(ac.code) = @Q) DESC, ac.updated_at DESC\r\n" +
        "   LIMIT 1\r\n" +
        " ) altc ON true\r\n" +
        " WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND i.is_active   -- owner requirement 2026-10-21: an inactive master is left out of the search\r\n" +
        "   AND (lower(i.code) LIKE @QContains\r\n" +
        "     OR lower(i.name) LIKE @QContains\r\n" +
        "     OR lower(coalesce(i.name_ar, '')) LIKE @QContains\r\n" +
        "     OR bc.barcode IS NOT NULL\r\n" +
        "     OR altc.code IS NOT NULL)\r\n" +
        " ORDER BY rk, i.is_active DESC, i.name\r\n" +
        " LIMIT @Limit)";

    /// Account: code, name, name_ar, with root, account type and group flag as subtitle.
    /// Active accounts only (owner requirement 2026-10-21).
    private const string AccountSource =
        "(SELECT 'account'::text AS kind,\r\n" +
        "        a.id::text AS id,\r\n" +
        "        a.code AS code,\r\n" +
        "        a.name AS title,\r\n" +
        "        NULLIF(concat_ws(' · ', a.root, NULLIF(a.account_type, ''), NULLIF(a.name_ar, ''),\r\n" +
        "                         CASE WHEN a.is_group THEN 'Group' ELSE NULL END), '') AS subtitle,\r\n" +
        "        '/accounting/chart'::text AS route,\r\n" +
        "        CASE\r\n" +
        "          WHEN lower(a.code) = @Q THEN 0\r\n" +
        "          WHEN lower(a.code) LIKE @QPrefix\r\n" +
        "            OR lower(a.name) LIKE @QPrefix\r\n" +
        "            OR lower(coalesce(a.name_ar, '')) LIKE @QPrefix THEN 1\r\n" +
        "          ELSE 2\r\n" +
        "        END AS rk,\r\n" +
        "        4 AS kord\r\n" +
        " FROM account a\r\n" +
        " WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND a.is_active   -- owner requirement 2026-10-21: an inactive master is left out of the search\r\n" +
        "   AND (lower(a.code) LIKE @QContains\r\n" +
        "     OR lower(a.name) LIKE @QContains\r\n" +
        "     OR lower(coalesce(a.name_ar, '')) LIKE @QContains)\r\n" +
        " ORDER BY rk, a.is_active DESC, a.code\r\n" +
        " LIMIT @Limit)";

    /// <summary>
    /// Registers GET search on the given route group. Authentication and the request scope come
    /// from the surrounding pipeline.
    /// </summary>
    public static void MapTalroriaSearch(this IEndpointRouteBuilder api) =>
        api.MapGet("search", SearchAsync);

    /// <summary>
    /// Parameters q and limit bind from the query string. The remaining parameters are injected
    /// services plus the request's cancellation token, which is passed to every database call.
    /// </summary>
    public static async Task<IResult> SearchAsync(
        string? q, int? limit,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var query = (q ?? string.Empty).Trim();
        // Queries shorter than MinQuery after trimming return an empty list without opening a
        // connection. For example, " a " becomes "a", which is too short.
        if (query.Length < MinQuery) return Results.Ok(Array.Empty<SearchHitDto>());
        // A missing limit gives 20. Values are clamped to 1..30, so 0 becomes 1 and 50 becomes 30.
        var take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        // Every SQL comparison lowercases the column, so the query is lowercased once here.
        // Invariant casing keeps it independent of the server culture.
        var lowered = query.ToLowerInvariant();

        // The company id scopes every source through @CompanyId.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // A null user yields isAdmin false, so that caller is branch-trimmed like any non-admin.
        var me = await scope.UserAsync(ct);
        // A caller with effective all-branch visibility is not trimmed; every other
        // caller is trimmed to branch-agnostic rows plus assigned branches.
        var isAdmin = me?.EffectiveAllBranches == true;

        // One connection serves the context probe, the grant lookup and the search itself.
        await using var conn = await db.OpenConnectionAsync(ct);

        // Which permission set the trim uses: a tenant whose role_permission has no
        // granted row yet keeps the owner path (sees all).
        var ctxs = await conn.QuerySingleAsync<SearchContext>(new CommandDefinition(
            "SELECT\r\n" +
            "  (SELECT EXISTS (SELECT 1 FROM role_permission\r\n" +
            "                  WHERE allowed AND NOT is_deleted))          AS PermsWired,\r\n" +
            "  (SELECT to_regclass('public.user_branch') IS NOT NULL)      AS HasUserBranch",
            cancellationToken: ct));

        // With permissions wired, the caller's grants are the distinct perm_keys of its
        // non-deleted roles in this company, compared case-insensitively. Without them the set
        // stays empty, and Has() grants everything.
        var granted = ctxs.PermsWired
            ? new HashSet<string>(
                await conn.QueryAsync<string>(new CommandDefinition(
                    "SELECT DISTINCT rp.perm_key\r\n" +
                    "FROM user_role ur\r\n" +
                    "JOIN role r            ON r.id = ur.role_id AND NOT r.is_deleted\r\n" +
                    "JOIN role_permission rp ON rp.role_id = ur.role_id\r\n" +
                    "                        AND rp.allowed AND NOT rp.is_deleted\r\n" +
                    "WHERE ur.user_id = @UserId AND ur.company_id = @CompanyId\r\n" +
                    "  AND NOT ur.is_deleted",
                    new { UserId = userId, CompanyId = companyId }, cancellationToken: ct)),
                StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The @UserId parameter binds only when a branch predicate is in the query.
        var usesUserBranch = false;
        // Owner path: while no allowed role_permission row exists, every permission check passes.
        // Entitlements still apply on their own.
        bool Has(string permKey) =>
            !ctxs.PermsWired || granted.Contains(permKey);

        // Capacity 5 matches the five possible sources: items, parties, documents, accounts and
        // employees.
        var sources = new List<string>(5);
        if (ent.Has(Feature.Inventory) && Has("inventory.view")) sources.Add(ItemSource);

        // Parties have no gate of their own. They are visible through sales, purchase or both.
        var canSales = ent.Has(Feature.Sales) && Has("sales.view");
        var canPurchase = ent.Has(Feature.Purchase) && Has("purchase.view");
        if (canSales || canPurchase)
        {
            var kinds = new List<string>(3);
            if (canSales) kinds.Add("'CUSTOMER'");
            if (canPurchase) kinds.Add("'SUPPLIER'");
            // A BOTH party qualifies through either the sales or the purchase gate, so it is
            // always added once one of them passed. The route passed below decides where it links:
            // customers when sales is visible, otherwise suppliers.
            kinds.Add("'BOTH'"); // BOTH rows carry entitlement either way - show whichever route they reach
            sources.Add(PartySource(string.Join(", ", kinds), canSales ? CustomersRoute : SuppliersRoute));
        }

        // Collects the quoted types of every family that is both entitled and granted. When none
        // qualify, the document source is skipped entirely.
        var docTypes = new List<string>();
        foreach (var mod in DocModules)
            if (ent.Has(mod.Gate) && Has(mod.PermKey))
                docTypes.AddRange(mod.Types.Select(t => $"'{t}'"));
        if (docTypes.Count > 0)
        {
            // Set only when a branch predicate actually goes into the SQL. It drives whether
            // @UserId is bound further down, so it must track every BranchPredicate call that
            // emits text.
            usesUserBranch |= ctxs.HasUserBranch && !isAdmin;
            // Documents and employees are the only branch-trimmed sources. Items, parties and
            // accounts carry no branch filter.
            sources.Add(DocSource(string.Join(", ", docTypes), BranchPredicate("d", ctxs.HasUserBranch && !isAdmin)));
        }

        if (ent.Has(Feature.Accounting) && Has("accounting.view"))
            sources.Add(AccountSource);

        if (ent.Has(Feature.Employees) && Has("employees.view"))
        {
            usesUserBranch |= ctxs.HasUserBranch && !isAdmin;
            sources.Add(EmployeeSource(BranchPredicate("e", ctxs.HasUserBranch && !isAdmin)));
        }

        // When nothing is entitled and granted, an empty list is returned rather than running an
        // empty UNION.
        if (sources.Count == 0) return Results.Ok(Array.Empty<SearchHitDto>());

        // Each source is already ordered and capped at @Limit. The outer query re-ranks the union
        // by match rank (0 exact, 1 prefix, 2 contains), then by family order (kord: item 1, party
        // 2, doc 3, account 4, employee 5), then by title, and caps the total again. With take =
        // 20 and five sources, at most 100 rows reach the outer sort.
        var sql =
            "SELECT s.kind AS Kind, s.id AS Id, s.code AS Code, s.title AS Title,\r\n" +
            "       s.subtitle AS Subtitle, s.route AS Route\r\n" +
            "FROM (\r\n" + string.Join("\n  UNION ALL\n", sources) + "\r\n" +
            ") s\r\n" +
            "ORDER BY s.rk, s.kord, s.title\r\n" +
            "LIMIT @Limit";

        var parameters = new DynamicParameters();
        parameters.Add("CompanyId", companyId);
        parameters.Add("Q", lowered);
        // For q "AB-1", Q is "ab-1", QPrefix is "ab-1%" and QContains is "%ab-1%". QContains
        // selects the rows, and Q and QPrefix rank them.
        parameters.Add("QPrefix", EscapeLike(lowered) + "%");
        parameters.Add("QContains", "%" + EscapeLike(lowered) + "%");
        // The same value caps each source subquery and the final merged list.
        parameters.Add("Limit", take);
        // UserId is added only when some source references @UserId. Any new branch-trimmed source
        // must also set usesUserBranch, or the query would name a parameter that is never bound.
        if (usesUserBranch) parameters.Add("UserId", userId);

        // Returns a JSON array of SearchHitDto. The SQL column aliases match the DTO's property
        // names.
        return Results.Ok((await conn.QueryAsync<SearchHitDto>(
            new CommandDefinition(sql, parameters, cancellationToken: ct))).AsList());
    }

    /// <summary>The user_branch rule: rows with no branch stay visible; a branch row is
    /// visible when the branch is assigned to the caller; a caller with no branch
    /// assignment sees all; without a user_branch table no predicate is added.</summary>
    private static string BranchPredicate(string alias, bool hasUserBranch) =>
        !hasUserBranch ? string.Empty :
        $"  AND ({alias}.branch_id IS NULL\r\n" +
        "       OR NOT EXISTS (SELECT 1 FROM user_branch ub\r\n" +
        "                      WHERE ub.user_id = @UserId AND NOT ub.is_deleted)\r\n" +
        $"       OR EXISTS (SELECT 1 FROM user_branch ub\r\n" +
        $"                  WHERE ub.user_id = @UserId AND ub.branch_id = {alias}.branch_id\r\n" +
        "                    AND NOT ub.is_deleted))";

    /// <summary>Parties: code, name, name_ar, TRN, with the CUSTOMER/SUPPLIER/BOTH kind,
    /// name_ar and TRN as subtitle. A BOTH row links to the customers route when the
    /// caller can see sales, otherwise to the suppliers route.
    /// Active parties only (owner requirement 2026-10-21).</summary>
    private static string PartySource(string kindList, string bothRoute) =>
        "(SELECT 'party'::text AS kind,\r\n" +
        "        p.id::text AS id,\r\n" +
        "        p.code AS code,\r\n" +
        "        p.name AS title,\r\n" +
        "        NULLIF(concat_ws(' · ',\r\n" +
        "          CASE p.kind WHEN 'SUPPLIER' THEN 'Supplier'\r\n" +
        "                      WHEN 'CUSTOMER' THEN 'Customer'\r\n" +
        "                      ELSE 'Customer / Supplier' END,\r\n" +
        "          NULLIF(p.name_ar, ''),\r\n" +
        "          CASE WHEN NULLIF(p.trn, '') IS NULL THEN NULL ELSE 'TRN ' || p.trn END), '') AS subtitle,\r\n" +
        $"        (CASE p.kind WHEN 'SUPPLIER' THEN '{SuppliersRoute}'\r\n" +
        $"                     WHEN 'CUSTOMER' THEN '{CustomersRoute}'\r\n" +
        $"                     ELSE '{bothRoute}' END)::text AS route,\r\n" +
        "        CASE\r\n" +
        "          WHEN lower(p.code) = @Q OR lower(coalesce(p.trn, '')) = @Q THEN 0\r\n" +
        "          WHEN lower(p.code) LIKE @QPrefix\r\n" +
        "            OR lower(p.name) LIKE @QPrefix\r\n" +
        "            OR lower(coalesce(p.name_ar, '')) LIKE @QPrefix\r\n" +
        "            OR lower(coalesce(p.trn, '')) LIKE @QPrefix THEN 1\r\n" +
        "          ELSE 2\r\n" +
        "        END AS rk,\r\n" +
        "        2 AS kord\r\n" +
        " FROM party p\r\n" +
        " WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.is_active   -- owner requirement 2026-10-21: an inactive master is left out of the search\r\n" +
        $"   AND p.kind IN ({kindList})\r\n" +
        "   AND (lower(p.code) LIKE @QContains\r\n" +
        "     OR lower(p.name) LIKE @QContains\r\n" +
        "     OR lower(coalesce(p.name_ar, '')) LIKE @QContains\r\n" +
        "     OR lower(coalesce(p.trn, '')) LIKE @QContains)\r\n" +
        " ORDER BY rk, p.is_active DESC, p.name\r\n" +
        " LIMIT @Limit)";

    /// <summary>Transactional documents of the allowed families (doc.doc_type), matched
    /// by document number or party name. Search returns the family's list route, not a
    /// detail endpoint.</summary>
    private static string DocSource(string typeList, string branchPredicate) =>
        "(SELECT 'doc'::text AS kind,\r\n" +
        "        d.id::text AS id,\r\n" +
        "        d.doc_no AS code,\r\n" +
        "        coalesce(NULLIF(pt.name, ''), d.doc_type) AS title,\r\n" +
        "        concat_ws(' · ', d.doc_type, to_char(d.doc_date, 'DD-MM-YYYY'), d.status) AS subtitle,\r\n" +
        $"        ({DocRouteCase()})::text AS route,\r\n" +
        "        CASE\r\n" +
        "          WHEN lower(d.doc_no) = @Q THEN 0\r\n" +
        "          WHEN lower(d.doc_no) LIKE @QPrefix\r\n" +
        "            OR lower(coalesce(pt.name, '')) LIKE @QPrefix THEN 1\r\n" +
        "          ELSE 2\r\n" +
        "        END AS rk,\r\n" +
        "        3 AS kord\r\n" +
        " FROM doc d\r\n" +
        " LEFT JOIN party pt ON pt.id = d.party_id AND NOT pt.is_deleted\r\n" +
        " WHERE d.company_id = @CompanyId AND NOT d.is_deleted\r\n" +
        $"   AND d.doc_type IN ({typeList})\r\n" +
        "   AND (lower(d.doc_no) LIKE @QContains\r\n" +
        "     OR lower(coalesce(pt.name, '')) LIKE @QContains\r\n" +
        "     OR lower(coalesce(pt.name_ar, '')) LIKE @QContains)" + branchPredicate + "\r\n" +
        " ORDER BY rk, d.doc_date DESC, d.doc_no DESC\r\n" +
        " LIMIT @Limit)";

    /// <summary>
    /// Produces one WHEN per DocRoutes entry in array order, e.g. CASE d.doc_type WHEN 'SQ' THEN
    /// '/sales/quotations' ... ELSE '/reports' END.
    /// </summary>
    private static string DocRouteCase() =>
        "CASE d.doc_type" + string.Concat(DocRoutes.Select(r =>
            $" WHEN '{r.Type}' THEN '{r.Route}'")) + $" ELSE '{DocFallbackRoute}' END";

    /// <summary>Employees: code, name, name_ar, designation title (owner requirement
    /// 2026-10-21).</summary>
    private static string EmployeeSource(string branchPredicate) =>
        "(SELECT 'employee'::text AS kind,\r\n" +
        "        e.id::text AS id,\r\n" +
        "        e.code AS code,\r\n" +
        "        e.name AS title,\r\n" +
        "        NULLIF(concat_ws(' · ', NULLIF(dg.title, ''), NULLIF(e.name_ar, '')), '') AS subtitle,\r\n" +
        "        '/employees'::text AS route,\r\n" +
        "        CASE\r\n" +
        "          WHEN lower(e.code) = @Q THEN 0\r\n" +
        "          WHEN lower(e.code) LIKE @QPrefix\r\n" +
        "            OR lower(e.name) LIKE @QPrefix\r\n" +
        "            OR lower(coalesce(e.name_ar, '')) LIKE @QPrefix THEN 1\r\n" +
        "          ELSE 2\r\n" +
        "        END AS rk,\r\n" +
        "        5 AS kord\r\n" +
        " FROM employee e\r\n" +
        " LEFT JOIN designation dg ON dg.id = e.designation_id AND NOT dg.is_deleted\r\n" +
        " WHERE e.company_id = @CompanyId AND NOT e.is_deleted AND e.is_active   -- owner requirement 2026-10-21: an inactive master is left out of the search\r\n" +
        "   AND (lower(e.code) LIKE @QContains\r\n" +
        "     OR lower(e.name) LIKE @QContains\r\n" +
        $"     OR lower(coalesce(e.name_ar, '')) LIKE @QContains){branchPredicate}\r\n" +
        " ORDER BY rk, e.is_active DESC, e.name\r\n" +
        " LIMIT @Limit)";

    /// <summary>Makes backslash, percent and underscore match literally under LIKE's default
    /// backslash escape.</summary>
    private static string EscapeLike(string s) =>
        s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>Whether role permissions are wired and whether a user_branch table exists,
    /// decided in one round-trip.</summary>
    private sealed record SearchContext(bool PermsWired, bool HasUserBranch);
}
