using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    /// <summary>
    /// Lists posted documents in date and number order, each with its ledger narration. Branch
    /// scope comes from the caller's effective branches.
    /// </summary>
    public static async Task<IResult> DaybookAsync(string from, string to, string? types,
        Talroria.Contracts.IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Reports);
        if (gate is not null) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        if (!TryCsvAllowed(types, DocTypes, out var docTypes)) return ApiErrors.Validation("types contains an unsupported doc type.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A null branch list means no branch restriction. A non-null failure is returned to the
        // caller as is.
        var (branchCodes, failure) = await EffectiveBranchCodesAsync(conn, companyId, scope, requestedBranch: null, ct);
        if (failure is not null) return failure;
        var hideGaragePrices = await HideGaragePricesAsync(scope, ct);
        // Only posted documents are listed (submitted, amended or cancelled), so drafts never
        // appear. The narration joins each live ledger line as "Dr/Cr account amount", with debits
        // first and then in entry order. A document with no ledger lines gets an empty narration
        // rather than NULL.
        const string sql = """
            SELECT d.doc_no AS DocNo, d.doc_type AS Type, d.doc_date::text AS Date,
                   p.name AS Party, __GRAND__ AS GrandTotal, d.status AS Status,
                   COALESCE(gln.narration, '') AS Narration
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN LATERAL (
                SELECT string_agg(
                    (CASE WHEN g.debit > 0 THEN 'Dr ' ELSE 'Cr ' END) || ga.name || ' ' ||
                    TRIM(TO_CHAR(CASE WHEN g.debit > 0 THEN g.debit ELSE g.credit END, 'FM999999999990.00')),
                    '; ' ORDER BY g.debit DESC, g.entry_no
                ) AS narration
                FROM gl_entry g
                JOIN account ga ON ga.id = g.account_id
                WHERE g.doc_id = d.id AND NOT g.is_deleted
            ) gln ON TRUE
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted
              AND d.status IN ('SUBMITTED', 'AMENDED', 'CANCELLED')
              AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@DocTypes::text[] IS NULL OR d.doc_type = ANY(@DocTypes))
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            ORDER BY d.doc_date, d.doc_no
            """;
        // The grand total placeholder is replaced with the garage guard. Hidden garage totals read
        // as 0 here, not NULL, so the typed row keeps a number. An empty types list is sent as
        // NULL so the ANY filter is skipped.
        var rows = await conn.QueryAsync<Talroria.Contracts.DaybookRowDto>(new CommandDefinition(
            sql.Replace("__GRAND__", GarageMoney("d.grand_total", "0")),
            new
            {
                CompanyId = companyId,
                From = Iso(fromDate),
                To = Iso(toDate),
                DocTypes = docTypes.Length == 0 ? null : docTypes,
                BranchCodes = branchCodes,
                HideGaragePrices = hideGaragePrices,
            }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>SQL expression switching a garage money column to the hidden value when the caller
    /// must not see garage prices (HideGaragePrices=true, bound as @HideGaragePrices).</summary>
    private static string GarageMoney(string expr, string hidden = "NULL") =>
        $"CASE WHEN @HideGaragePrices AND d.doc_type IN ('JC','AWV') THEN {hidden} ELSE {expr} END";

    /// <summary>
    /// Lists document lines with item, tax and discount details. Cost and profit are included only
    /// for callers allowed to see cost.
    /// </summary>
    public static async Task<IResult> DocLinesAsync(
        string from,
        string to,
        string? types,
        string? status,
        string? party,
        Talroria.Contracts.IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Reporting);
        if (gate is not null) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        if (!TryCsvAllowed(types, DocTypes, out var docTypes)) return ApiErrors.Validation("types contains an unsupported doc type.");
        if (!TryCsvAllowed(status, DocStatuses, out var statuses)) return ApiErrors.Validation("status contains an unsupported document status.");

        var companyId = await scope.CompanyIdAsync(ct);
        // Deleted lines are excluded even on live documents.
        var where = new List<string>
        {
            "d.company_id = @CompanyId",
            "NOT d.is_deleted",
            "NOT l.is_deleted",
            "d.doc_date BETWEEN @From::date AND @To::date",
        };
        if (docTypes.Length > 0) where.Add("d.doc_type = ANY(@DocTypes)");
        if (statuses.Length > 0) where.Add("d.status = ANY(@Statuses)");
        var partyFilter = string.IsNullOrWhiteSpace(party) ? null : party.Trim().ToUpperInvariant();
        if (partyFilter is not null) where.Add("UPPER(p.code) = @Party");
        var canSeeCost = await ReportSecurity.CanSeeCostAsync(scope, ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, failure) = await EffectiveBranchCodesAsync(conn, companyId, scope, requestedBranch: null, ct);
        if (failure is not null) return failure;
        if (branchCodes is not null)
            where.Add("d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[]))");

        // Gross profit is the line total minus cost times base quantity. For example, 3 boxes with
        // factor 12 at a cost of 0.50 against a line total of 30 gives 30 - 18 = 12. Profit is
        // computed only for SI, POS and SR, and it stays visible on garage types even when their
        // prices are hidden. Cost is also nulled under the garage price rule.
        var sql = $"""
            SELECT d.doc_no AS "docNo", d.doc_type AS "docType", d.doc_date::text AS "date",
                   d.status AS "status", COALESCE(p.code, '') AS "partyCode", COALESCE(p.name, '') AS "partyName",
                   l.line_no AS "lineNo", COALESCE(i.code, '') AS "itemCode",
                   COALESCE(l.description, i.name, '') AS "itemName", COALESCE(u.code, '') AS "uom",
                   COALESCE(cat.name, '') AS "category", COALESCE(br.name, '') AS "brand",
                   COALESCE(i.hs_code, '') AS "hsCode",
                   l.qty AS "qty", l.factor AS "factor", l.qty * l.factor AS "baseQty",
                   {GarageMoney("l.rate", "NULL")} AS "rate", {GarageMoney("l.disc_pct", "NULL")} AS "discountPercent",
                   {GarageMoney("l.disc_amt", "NULL")} AS "discountAmount",
                   COALESCE(dr.code, '') AS "discountRuleCode",
                   COALESCE(dr.name, '') AS "discountRuleName",
                   COALESCE(l.extra->>'discountDetailId', '') AS "discountDetailId",
                   COALESCE(l.extra->>'discountReason', '') AS "discountReason",
                   COALESCE(t.code, '') AS "taxCode", {GarageMoney("l.vat_amt", "NULL")} AS "vatAmount",
                   {GarageMoney("l.line_total", "NULL")} AS "lineTotal",
                   COALESCE(w.code, '') AS "warehouseCode", COALESCE(l.batch_no, '') AS "batchNo",
                   l.expiry_date::text AS "expiryDate",
                   CASE WHEN @CanSeeCost AND NOT (@HideGaragePrices AND d.doc_type IN ('JC','AWV'))
                        THEN COALESCE(l.cost_at_post, 0) ELSE NULL END AS "costAtPost",
                   CASE WHEN @CanSeeCost AND d.doc_type IN ('SI','POS','SR')
                        THEN l.line_total - (COALESCE(l.cost_at_post, 0) * l.qty * l.factor)
                        ELSE NULL END AS "grossProfit"
            FROM doc_line l
            JOIN doc d ON d.id = l.doc_id
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN item i ON i.id = l.item_id
            LEFT JOIN item_category cat ON cat.id = i.category_id
            LEFT JOIN item_brand br ON br.id = i.brand_id
            LEFT JOIN uom u ON u.id = l.uom_id
            LEFT JOIN discount_rule dr ON dr.id = l.discount_rule_id
            LEFT JOIN tax_code t ON t.id = l.tax_code_id
            LEFT JOIN warehouse w ON w.id = l.warehouse_id
            WHERE {string.Join(" AND ", where)}
            ORDER BY d.doc_date, d.doc_type, d.doc_no, l.line_no
            """;
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = Iso(fromDate),
            To = Iso(toDate),
            DocTypes = docTypes,
            Statuses = statuses,
            Party = partyFilter,
            BranchCodes = branchCodes,
            CanSeeCost = canSeeCost,
            HideGaragePrices = await HideGaragePricesAsync(scope, ct),
        }, cancellationToken: ct));
        return Results.Ok(new { data = ReportRows(rows) });
    }
}
