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
        var (branchCodes, failure) = await EffectiveBranchCodesAsync(conn, companyId, scope, branchCode: null, ct);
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
    /// Prices are hidden when the current user fails the garage price check, and this applies only
    /// to JC and AWV documents.
    /// </summary>
    private static async Task<bool> HideGaragePricesAsync(RequestScope scope, CancellationToken ct) =>
        !GarageAccess.CanSeePrices(await scope.UserAsync(ct));

    /// <summary>
    /// Builds a register of documents filtered by date, type, status, LPO or location text, and
    /// party code, with collection status on sales invoices. The filters are only optional SQL
    /// fragments joined with AND. All user input is bound as parameters, so none of it is spliced
    /// into the SQL text.
    /// </summary>
    public static async Task<IResult> DocsRegisterAsync(
        string from,
        string to,
        string? types,
        string? status,
        string? lpo,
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
        var where = new List<string>
        {
            "d.company_id = @CompanyId",
            "NOT d.is_deleted",
            "d.doc_date BETWEEN @From::date AND @To::date",
        };
        if (docTypes.Length > 0) where.Add("d.doc_type = ANY(@DocTypes)");
        if (statuses.Length > 0) where.Add("d.status = ANY(@Statuses)");
        // The LPO value is wrapped as a contains-pattern, so "123" matches any LPO number or
        // location containing 123, ignoring case. Any % or _ in the input still act as wildcards.
        var lpoFilter = string.IsNullOrWhiteSpace(lpo) ? null : $"%{lpo.Trim()}%";
        if (lpoFilter is not null) where.Add("(d.lpo_no ILIKE @Lpo OR d.location ILIKE @Lpo)");
        // The party code is compared case-insensitively. The input is trimmed and uppercased here,
        // and the column is uppercased in SQL.
        var partyFilter = string.IsNullOrWhiteSpace(party) ? null : party.Trim().ToUpperInvariant();
        if (partyFilter is not null) where.Add("UPPER(p.code) = @Party");

        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, failure) = await EffectiveBranchCodesAsync(conn, companyId, scope, branchCode: null, ct);
        if (failure is not null) return failure;
        // The branch restriction is added only when the caller is limited to specific branches.
        if (branchCodes is not null)
            where.Add("d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[]))");

        // The collection columns come from a lateral subquery that returns a row only for SI
        // documents. Other types therefore get NULL for received, balance and daysOverdue. The
        // balance is the receivable posted by the document itself, minus receivable credits posted
        // against it by later documents. Days overdue counts from the due date, or from the
        // document date when there is no due date, and never goes below zero.
        var sql = $"""
            SELECT d.doc_no AS "docNo", d.doc_type AS "docType", d.doc_date::text AS "date",
                   d.status AS "status", COALESCE(b.code, '') AS "branchCode",
                   COALESCE(p.code, '') AS "partyCode", COALESCE(p.name, '') AS "partyName",
                   COALESCE(p.trn, '') AS "trn",
                   COALESCE(w.code, '') AS "warehouseCode", d.currency AS "currency",
                   {GarageMoney("d.subtotal", "NULL")} AS "subtotal", {GarageMoney("d.doc_discount", "NULL")} AS "discount",
                   {GarageMoney("d.taxable", "NULL")} AS "taxable", {GarageMoney("d.vat_total", "NULL")} AS "vatTotal",
                   {GarageMoney("d.rounding", "NULL")} AS "rounding", {GarageMoney("d.grand_total", "NULL")} AS "grandTotal",
                   COALESCE(ref.doc_no, '') AS "refDocNo", COALESCE(d.lpo_no, '') AS "lpoNo",
                   d.lpo_date::text AS "lpoDate", COALESCE(d.location, '') AS "location",
                   COALESCE(d.extra->>'shiftId', '') AS "shiftId",
                   COALESCE(sm.name, '') AS "salesmanName",
                   d.due_date::text AS "dueDate", coll.received AS "received", coll.balance AS "balance",
                   coll.daysOverdue AS "daysOverdue"
            FROM doc d
            LEFT JOIN branch b ON b.id = d.branch_id
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN warehouse w ON w.id = d.warehouse_id
            LEFT JOIN doc ref ON ref.id = d.ref_doc_id
            LEFT JOIN employee sm ON sm.id = d.salesman_id AND NOT sm.is_deleted
            LEFT JOIN LATERAL (
                SELECT t.balance, d.grand_total - t.balance AS received,
                       GREATEST(@Today::date - COALESCE(d.due_date, d.doc_date), 0) AS daysOverdue
                FROM (
                    SELECT COALESCE((SELECT SUM(g0.debit - g0.credit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Receivable' AND NOT g0.is_deleted), 0) - COALESCE((
                        SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                        WHERE g.against_doc_id = d.id AND a.account_type = 'Receivable' AND NOT g.is_deleted), 0) AS balance
                    WHERE d.doc_type = 'SI'
                ) t
            ) coll ON TRUE
            WHERE {string.Join(" AND ", where)}
            ORDER BY d.doc_date, d.doc_type, d.doc_no
            """;
        // Today is the scope's local date, used as the reference for days overdue.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = Iso(fromDate),
            To = Iso(toDate),
            DocTypes = docTypes,
            Statuses = statuses,
            Lpo = lpoFilter,
            Party = partyFilter,
            BranchCodes = branchCodes,
            HideGaragePrices = await HideGaragePricesAsync(scope, ct),
            Today = (await LocalTodayAsync(db, scope, ct)).ToDateTime(TimeOnly.MinValue),
        }, cancellationToken: ct));
        return Results.Ok(new { data = ReportRows(rows) });
    }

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
        var (branchCodes, failure) = await EffectiveBranchCodesAsync(conn, companyId, scope, branchCode: null, ct);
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

    /// <summary>
    /// Lists sales invoices by salesman, with paid and outstanding amounts, filtered by status,
    /// salesman code, party code and LPO or location text.
    /// </summary>
    public static async Task<IResult> SalesBySalesmanAsync(
        string from,
        string to,
        string? status,
        string? salesman,
        string? party,
        string? lpo,
        Talroria.Contracts.IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // This report never applies the garage price guard, although garage types cannot appear
        // here anyway because it is limited to SI.
        var gate = ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Reporting);
        if (gate is not null) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        if (!TryCsvAllowed(status, DocStatuses, out var statuses)) return ApiErrors.Validation("status contains an unsupported document status.");

        var companyId = await scope.CompanyIdAsync(ct);
        var where = new List<string>
        {
            "d.company_id = @CompanyId",
            "d.doc_type = 'SI'",
            "NOT d.is_deleted",
            "d.doc_date BETWEEN @From::date AND @To::date",
        };
        if (statuses.Length > 0) where.Add("d.status = ANY(@Statuses)");
        var salesmanFilter = string.IsNullOrWhiteSpace(salesman) ? null : salesman.Trim().ToUpperInvariant();
        if (salesmanFilter is not null) where.Add("UPPER(sm.code) = @Salesman");
        var partyFilter = string.IsNullOrWhiteSpace(party) ? null : party.Trim().ToUpperInvariant();
        if (partyFilter is not null) where.Add("UPPER(p.code) = @Party");
        var lpoFilter = string.IsNullOrWhiteSpace(lpo) ? null : $"%{lpo.Trim()}%";
        if (lpoFilter is not null) where.Add("(d.lpo_no ILIKE @Lpo OR d.location ILIKE @Lpo)");

        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, failure) = await EffectiveBranchCodesAsync(conn, companyId, scope, branchCode: null, ct);
        if (failure is not null) return failure;
        if (branchCodes is not null)
            where.Add("d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[]))");

        // Only sales invoices are listed. Paid is grand total minus the open receivable balance.
        // With CROSS JOIN LATERAL every invoice keeps exactly one balance row, even when it has no
        // receivable entries, in which case the balance is 0 and paid equals the total. Rows are
        // grouped by salesman name, and unassigned invoices sort last.
        var sql = $"""
            SELECT 'SI' AS "docType", d.doc_no AS "docNo", d.doc_date::text AS "date", d.status AS "status",
                   COALESCE(sm.code, '') AS "salesmanCode", COALESCE(sm.name, 'Unassigned') AS "salesmanName",
                   COALESCE(p.code, '') AS "partyCode", COALESCE(p.name, '') AS "partyName",
                   COALESCE(d.lpo_no, '') AS "lpoNo", d.lpo_date::text AS "lpoDate",
                   COALESCE(b.code, '') AS "branchCode",
                   d.grand_total AS "totalAmount", (d.grand_total - t.balance) AS "paidAmount", t.balance AS "balance",
                   COALESCE(d.notes, '') AS "narration"
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN employee sm ON sm.id = d.salesman_id AND NOT sm.is_deleted
            LEFT JOIN branch b ON b.id = d.branch_id
            CROSS JOIN LATERAL (
                SELECT COALESCE((SELECT SUM(g0.debit - g0.credit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Receivable' AND NOT g0.is_deleted), 0) - COALESCE((
                    SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                    WHERE g.against_doc_id = d.id AND a.account_type = 'Receivable' AND NOT g.is_deleted), 0) AS balance
            ) t
            WHERE {string.Join(" AND ", where)}
            ORDER BY sm.name NULLS LAST, d.doc_date, d.doc_no
            """;
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = Iso(fromDate),
            To = Iso(toDate),
            Statuses = statuses,
            Salesman = salesmanFilter,
            Party = partyFilter,
            Lpo = lpoFilter,
            BranchCodes = branchCodes,
        }, cancellationToken: ct));
        return Results.Ok(new { data = ReportRows(rows) });
    }
}
