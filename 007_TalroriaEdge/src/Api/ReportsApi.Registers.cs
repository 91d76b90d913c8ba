/*
 * Serves four accounting report endpoints: party aging, a day book, a document register and a
 * document-line register. Each one checks a feature entitlement, validates its query strings, and
 * resolves the company and branch scope on a single opened connection. It then builds one SQL text
 * and runs it through Dapper with an anonymous parameter object. Price and cost hiding happen
 * inside the SQL through the @HideGaragePrices and @CanSeeCost flags, so any query that embeds
 * GarageMoney must also send HideGaragePrices. The aging report and day book return typed rows,
 * while both registers return dictionary rows, and the document register adds totals from
 * RegisterTotals.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    // Receivable/payable aging per party, in buckets of the requested number of days.
    public static async Task<IResult> AgingAsync(
        string? kind,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct,
        string? asOf = null,
        int? bucket = null)
    {
        // The entitlement check comes before any parsing or database work, so a company without
        // the feature gets the gate result even when its input is invalid.
        if (ApiErrors.FeatureGate(ent, Feature.ReportsBasic) is { } gate)
            return gate;
        // The kind is trimmed and upper-cased, so " ar " becomes "AR". A null kind stays null and
        // fails the pattern check below.
        var k = kind?.Trim().ToUpperInvariant();
        if (k is not ("AR" or "AP"))
            return ApiErrors.Validation("kind must be 'AR' or 'AP'.");
        // Today is fetched first because TryDate takes it, and the historical flag below compares
        // the parsed date against it.
        var today = await LocalTodayAsync(db, scope, ct);
        if (!TryDate(asOf, today, out var asOfDate))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        // The bucket defaults to 30 days. Only 7, 15, 30 or 60 pass, so every bucket boundary in
        // the SQL is a multiple of one of these.
        var bucketSize = bucket ?? 30;
        if (bucketSize is not (7 or 15 or 30 or 60))
            return ApiErrors.Validation("bucket must be 7, 15, 30 or 60 days.");
        // When the date is today, AsOf is sent as null and the SQL's COALESCE falls back to
        // @Today, so both paths age against the same date.
        var historical = asOfDate != today;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A non-null Error ends the request. Null Codes means no branch restriction, which the SQL
        // reads as @BranchCodes IS NULL.
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, ct: ct);
        if (branchScope.Error is not null)
            return branchScope.Error;
        var Branches = branchScope.Codes;
        // Age is the as-of date minus the due date, or the document date when there is no due
        // date. Items with an absolute balance of 0.005 or less are dropped. The column aliases
        // keep their 30-day labels whatever N is. For example, with N = 15, an item aged 20 days
        // falls in BETWEEN 16 AND 30 and lands in B31To60. An item aged 0 or less, not yet due,
        // lands in NotDue. Each item falls in exactly one bucket, so Total equals the sum of the
        // five buckets.
        string Sql = $"""
            WITH {PartyLedgerSql.OpenItemsCte(k == "AR", "oi")}
            SELECT p.id AS PartyId, p.code AS PartyCode, p.name AS PartyName,
                   SUM(CASE WHEN t.age <= 0 THEN t.outstanding ELSE 0 END)                           AS NotDue,
                   SUM(CASE WHEN t.age BETWEEN 1 AND @N THEN t.outstanding ELSE 0 END)               AS B0To30,
                   SUM(CASE WHEN t.age BETWEEN @N + 1 AND 2 * @N THEN t.outstanding ELSE 0 END)      AS B31To60,
                   SUM(CASE WHEN t.age BETWEEN 2 * @N + 1 AND 3 * @N THEN t.outstanding ELSE 0 END)  AS B61To90,
                   SUM(CASE WHEN t.age > 3 * @N THEN t.outstanding ELSE 0 END)                       AS Over90,
                   SUM(t.outstanding)                                                                AS Total
            FROM (
                SELECT oi.party_id,
                       (COALESCE(@AsOf::date, @Today::date) - COALESCE(d.due_date, d.doc_date)) AS age,
                       oi.balance AS outstanding
                FROM oi
                JOIN doc d ON d.id = oi.item_id
                WHERE ABS(oi.balance) > 0.005
                  AND (@BranchCodes::text[] IS NULL
                       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            ) t
            JOIN party p ON p.id = t.party_id
            GROUP BY p.id, p.code, p.name
            ORDER BY p.code
            """;
        // Dapper maps the SQL aliases onto AgingRowDto by name. AsOf is sent as an ISO string and
        // cast with ::date, and Today is sent as midnight of the local date.
        var rows = (await conn.QueryAsync<AgingRowDto>(new CommandDefinition(
            Sql,
            new
            {
                CompanyId = companyId,
                BranchCodes = Branches,
                N = bucketSize,
                AsOf = historical ? Iso(asOfDate) : null,
                Historical = historical,
                Today = today.ToDateTime(TimeOnly.MinValue)
            },
            cancellationToken: ct))).AsList();
        // The report total is the sum of the per-party totals. The response echoes the kind, the
        // bucket size and the as-of date that were actually used.
        return Results.Ok(new AgingDto(k, rows, rows.Sum(r => r.Total), bucketSize, Iso(asOfDate)));
    }

    // Day book: posted and cancelled documents with a narration built from their GL debits/credits.
    public static async Task<IResult> DaybookAsync(
        string? from,
        string? to,
        string? types,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct,
        string? branch = null)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ReportsBasic) is { } gate)
            return gate;
        // Both dates are required and there is no default. The order of from and to is not
        // checked, and a from date after the to date makes the BETWEEN match no rows.
        if (!TryRequiredDate(from, out var fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate))
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // Types are checked against DocTypes. An empty or missing list gives an empty array, which
        // is sent as null at the query so the type filter is skipped.
        if (!TryCsvAllowed(types, DocTypes, out var docTypes))
            return ApiErrors.Validation("types contains an unsupported doc type.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Only the day book passes a requested branch into EffectiveBranchCodesAsync. The other
        // reports use the caller's scope alone.
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchScope.Error is not null)
            return branchScope.Error;
        var Branches = branchScope.Codes;
        // This flag becomes @HideGaragePrices, which the GarageMoney expression in the SQL reads.
        var hideGaragePrices = await HideGaragePricesAsync(scope, ct);
        // A hidden grand total shows as 0 here rather than NULL. For each document, the lateral
        // subquery sums debits and credits per account and skips sums under 0.005. It then joins
        // them with "; ", debits first, debits largest first, and everything else by first entry
        // number; credits tie on the NULL second key and fall back to that entry order. For
        // example: "Dr Cash 1,050.00; Cr Sales 1,000.00; Cr VAT 50.00". A cancelled document with
        // no GL rows gets the fixed reversal text instead. Drafts never appear because of the
        // status filter, and types are matched on the display type, not the raw doc_type.
        string Sql = $"""
            SELECT d.doc_no AS DocNo, {Domain.OpeningStock.DisplayTypeSql("d")} AS Type, d.doc_date::text AS Date,
                   p.name AS Party, {GarageMoney("d.grand_total", "0")} AS GrandTotal, d.status AS Status,
                   CASE WHEN gln.narration IS NULL AND d.status = 'CANCELLED' THEN 'Cancelled - posting reversed'
                        ELSE COALESCE(gln.narration, '') END AS Narration
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN LATERAL (
                SELECT string_agg(
                    n.side || ' ' || n.name || ' ' || TRIM(TO_CHAR(n.amt, 'FM999,999,999,990.00')),
                    '; ' ORDER BY (n.side = 'Dr') DESC, CASE WHEN n.side = 'Dr' THEN -n.amt END, n.first_entry
                ) AS narration
                FROM (
                    SELECT 'Dr' AS side, ga.name AS name, SUM(g.debit) AS amt, MIN(g.entry_no) AS first_entry
                    FROM gl_entry g JOIN account ga ON ga.id = g.account_id
                    WHERE g.doc_id = d.id AND NOT g.is_deleted
                    GROUP BY g.account_id, ga.name
                    HAVING ABS(SUM(g.debit)) >= 0.005
                    UNION ALL
                    SELECT 'Cr', ga.name, SUM(g.credit), MIN(g.entry_no)
                    FROM gl_entry g JOIN account ga ON ga.id = g.account_id
                    WHERE g.doc_id = d.id AND NOT g.is_deleted
                    GROUP BY g.account_id, ga.name
                    HAVING ABS(SUM(g.credit)) >= 0.005
                ) n
            ) gln ON TRUE
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted
              AND d.status IN ('SUBMITTED', 'AMENDED', 'CANCELLED')
              AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@DocTypes::text[] IS NULL OR {Domain.OpeningStock.DisplayTypeSql("d")} = ANY(@DocTypes))
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            ORDER BY d.doc_date, d.doc_no
            """;
        // An empty type list is sent as null so the SQL's IS NULL branch turns the filter off.
        var rows = await conn.QueryAsync<DaybookRowDto>(new CommandDefinition(
            Sql,
            new
            {
                CompanyId = companyId,
                From = Iso(fromDate),
                To = Iso(toDate),
                DocTypes = docTypes.Length == 0 ? null : docTypes,
                BranchCodes = Branches,
                HideGaragePrices = hideGaragePrices
            },
            cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    private static async Task<bool> HideGaragePricesAsync(RequestScope scope, CancellationToken ct)
    {
        // The current user is loaded per call, and the result is the negation of the garage
        // price-visibility check.
        var user = await scope.UserAsync(ct);
        return !Garage.GarageAccess.CanSeePrices(user);
    }

    // Transaction register: one row per document with collection status for sales invoices.
    public static async Task<IResult> DocsRegisterAsync(
        string? from,
        string? to,
        string? types,
        string? status,
        string? lpo,
        string? party,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // This report needs StandardReports rather than ReportsBasic.
        if (ApiErrors.FeatureGate(ent, Feature.StandardReports) is { } gate)
            return gate;
        if (!TryRequiredDate(from, out var fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate))
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        if (!TryCsvAllowed(types, DocTypes, out var docTypes))
            return ApiErrors.Validation("types contains an unsupported doc type.");
        if (!TryCsvAllowed(status, DocStatuses, out var statuses))
            return ApiErrors.Validation("status contains an unsupported document status.");

        var companyId = await scope.CompanyIdAsync(ct);
        // These three conditions always apply. The optional filters are appended below and joined
        // with AND inside the SQL, while the parameter object always carries every value.
        var where = new List<string>
        {
            "d.company_id = @CompanyId",
            "NOT d.is_deleted",
            "d.doc_date BETWEEN @From::date AND @To::date"
        };
        if (docTypes.Length != 0)
            where.Add(DocTypeFilterSql("d"));
        if (statuses.Length != 0)
            where.Add("d.status = ANY(@Statuses)");
        // The LPO text is wrapped for a substring match, so "4512" becomes "%4512%". ILIKE makes
        // the match case-insensitive against either the LPO number or the location.
        var lpoFilter = string.IsNullOrWhiteSpace(lpo) ? null : "%" + lpo.Trim() + "%";
        if (lpoFilter is not null)
            where.Add("(d.lpo_no ILIKE @Lpo OR d.location ILIKE @Lpo)");
        // The party code must match exactly, but both sides are upper-cased, so "c001" matches
        // "C001".
        string? partyFilter = string.IsNullOrWhiteSpace(party) ? null : party.Trim().ToUpperInvariant();
        if (partyFilter is not null)
            where.Add("UPPER(p.code) = @Party");

        await using var conn = await db.OpenConnectionAsync(ct);
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, ct: ct);
        if (branchScope.Error is not null)
            return branchScope.Error;
        var Branches = branchScope.Codes;
        // The branch clause is added only when a restriction exists. Null codes leave all branches
        // visible.
        if (Branches is not null)
            where.Add("d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[]))");

        // Aliases are quoted so PostgreSQL keeps their camelCase, which becomes the dictionary
        // keys. The coll subquery returns a row only for SI documents, so every other type gets
        // NULL received, balance and daysOverdue. Balance is the invoice's own receivable debit
        // minus credit, less the net receivable credits posted against it. For example, a base
        // total of 1,000 with 600 settled against it gives balance 400 and received 600. Received
        // is floored at 0 and forced to 0 unless the status is SUBMITTED or AMENDED. daysOverdue
        // is today minus the due or document date, floored at 0.
        string Sql = $"""
            SELECT d.doc_no AS "docNo", {Domain.OpeningStock.DisplayTypeSql("d")} AS "docType", d.doc_date::text AS "date",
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
                SELECT t.balance, CASE WHEN d.status IN ('SUBMITTED', 'AMENDED') THEN GREATEST({Domain.MoneyMath.BaseDocTotalSql("d", "grand_total")} - t.balance, 0) ELSE 0 END AS received,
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
        // Untyped QueryAsync returns dynamic rows. The price flag and local today are awaited
        // while the parameter object is being built.
        var rows = await conn.QueryAsync(new CommandDefinition(
            Sql,
            new
            {
                CompanyId = companyId,
                From = Iso(fromDate),
                To = Iso(toDate),
                DocTypes = docTypes,
                Statuses = statuses,
                Lpo = lpoFilter,
                Party = partyFilter,
                BranchCodes = Branches,
                HideGaragePrices = await HideGaragePricesAsync(scope, ct),
                Today = (await LocalTodayAsync(db, scope, ct)).ToDateTime(TimeOnly.MinValue)
            },
            cancellationToken: ct));
        // The totals are computed from the same dictionaries that are returned, so masked NULL
        // money values reach RegisterTotals as they are.
        var list = ReportRows(rows);
        return Results.Ok(new { rows = list, totals = RegisterTotals(list) });
    }

    /// <summary>
    /// Only SUBMITTED and AMENDED rows feed the document count and the money totals. Drafts and
    /// cancelled rows are only counted, so the caller can see what was left out.
    /// </summary>
    internal static object RegisterTotals(List<Dictionary<string, object?>> list)
    {
        // For example, five rows with three submitted, one draft and one cancelled give documents
        // 3, leftOutDrafts 1 and leftOutCancelled 1.
        var live = list.Where(r => RowStatus(r) is "SUBMITTED" or "AMENDED").ToList();
        return new
        {
            documents = live.Count,
            subtotal = N(live, "subtotal"),
            discount = N(live, "discount"),
            taxable = N(live, "taxable"),
            vatTotal = N(live, "vatTotal"),
            rounding = N(live, "rounding"),
            grandTotal = N(live, "grandTotal"),
            received = N(live, "received"),
            balance = N(live, "balance"),
            leftOutDrafts = list.Count(r => RowStatus(r) == "DRAFT"),
            leftOutCancelled = list.Count(r => RowStatus(r) == "CANCELLED")
        };
    }

    // Written from RegisterTotals, their only caller: the sum of one money column over the rows, and a row's status.
    private static decimal N(List<Dictionary<string, object?>> rows, string key) =>
        rows.Sum(r => r.TryGetValue(key, out var v) && v is not null ? Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture) : 0m);

    private static string? RowStatus(Dictionary<string, object?> row) =>
        row.TryGetValue("status", out var v) ? v?.ToString() : null;

    // Line-level register: one row per document line, with cost valued as of the requested point.
    public static async Task<IResult> DocLinesAsync(
        string? from,
        string? to,
        string? types,
        string? status,
        string? party,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct,
        string? costAsOf = null)
    {
        if (ApiErrors.FeatureGate(ent, Feature.StandardReports) is { } gate)
            return gate;
        if (!TryRequiredDate(from, out var fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate))
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        if (!TryCsvAllowed(types, DocTypes, out var docTypes))
            return ApiErrors.Validation("types contains an unsupported doc type.");
        if (!TryCsvAllowed(status, DocStatuses, out var statuses))
            return ApiErrors.Validation("status contains an unsupported document status.");
        // CostTrueUpApi.TryCostAsOf parses the cost point and supplies its own error text, which
        // is returned as the validation message.
        if (!CostTrueUpApi.TryCostAsOf(costAsOf, out var costAsOfAt, out var costError))
            return ApiErrors.Validation(costError!);

        var companyId = await scope.CompanyIdAsync(ct);
        // Unlike the document register, this list also excludes deleted lines, because rows come
        // from doc_line joined to doc.
        var where = new List<string>
        {
            "d.company_id = @CompanyId",
            "NOT d.is_deleted",
            "NOT l.is_deleted",
            "d.doc_date BETWEEN @From::date AND @To::date"
        };
        if (docTypes.Length != 0)
            where.Add(Domain.OpeningStock.DisplayTypeSql("d") + " = ANY(@DocTypes)");
        if (statuses.Length != 0)
            where.Add("d.status = ANY(@Statuses)");
        string? partyFilter = string.IsNullOrWhiteSpace(party) ? null : party.Trim().ToUpperInvariant();
        if (partyFilter is not null)
            where.Add("UPPER(p.code) = @Party");
        // The cost permission is resolved once here and sent as @CanSeeCost, which gates both cost
        // columns in the SQL.
        var canSeeCost = await ReportSecurity.CanSeeCostAsync(scope, ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, ct: ct);
        if (branchScope.Error is not null)
            return branchScope.Error;
        var Branches = branchScope.Codes;
        if (Branches is not null)
            where.Add("d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[]))");

        // baseQty is qty times factor. costAtPost needs the cost permission and must not be a
        // masked garage document. grossProfit is computed only for SI, POS and SR, which are never
        // JC or AWV, as the line total minus unit cost times base quantity. For example, a line
        // total of 250 with unit cost 40, qty 5 and factor 1 gives 250 − 200 = 50.
        string Sql = $"""
            SELECT d.doc_no AS "docNo", {Domain.OpeningStock.DisplayTypeSql("d")} AS "docType", d.doc_date::text AS "date",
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
                        THEN {CostTrueUpApi.AsOfUnitCostSql("l")} ELSE NULL END AS "costAtPost",
                   CASE WHEN @CanSeeCost AND d.doc_type IN ('SI','POS','SR')
                        THEN l.line_total - ({CostTrueUpApi.AsOfUnitCostSql("l")} * l.qty * l.factor)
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
        // CostAsOf carries the parsed costAsOf value alongside the cost and price flags.
        var rows = await conn.QueryAsync(new CommandDefinition(
            Sql,
            new
            {
                CompanyId = companyId,
                From = Iso(fromDate),
                To = Iso(toDate),
                DocTypes = docTypes,
                Statuses = statuses,
                Party = partyFilter,
                BranchCodes = Branches,
                CanSeeCost = canSeeCost,
                CostAsOf = costAsOfAt,
                HideGaragePrices = await HideGaragePricesAsync(scope, ct)
            },
            cancellationToken: ct));
        // Unlike the document register, line rows are returned without a totals object.
        return Results.Ok(new { rows = ReportRows(rows) });
    }
}
