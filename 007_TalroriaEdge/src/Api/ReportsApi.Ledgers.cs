/*
 * Builds three date-range reports for the caller's company and returns each as a JSON row list
 * under "data": a general ledger, a stock movement list and a VAT ledger. Each endpoint first
 * checks its licensed feature and parses the required from and to dates. It then resolves the
 * company, opens one connection, asks EffectiveBranchCodesAsync for the branch codes the user may
 * see, and runs a single SQL query limited to those branches. ReportRows turns the result into
 * dictionaries. General ledger rows then pass through ShapeLedgerRowsAsync for the amended-voucher
 * trail and garage references on that same connection, and VAT rows go through ShapeVatRowsAsync
 * with the history flag.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Reports;

namespace Talroria.Edge.Api;

/// <summary>
/// GL ledger, stock movement and VAT ledger reports.
/// </summary>
internal static partial class ReportsApi
{
    /// <summary>
    /// Returns one opening-balance row per account whose balance before from is nonzero, followed
    /// by that account's entries dated from through to. Each entry carries a running balance, and
    /// accounts are sorted by code.
    /// </summary>
    public static async Task<IResult> GlLedgerAsync(string from, string to, string? root, string? account, string? costCenter, string? jobCenter, string? projectCenter, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? branch = null, string? history = null)
    {
        // Each early return happens before any connection is opened, so a gated or malformed
        // request does no database work.
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gate) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // Root, account and center filters are trimmed and upper-cased, and a blank value becomes
        // null, which the query reads as no filter. Account and center codes are compared with
        // UPPER of the stored code, so those matches ignore case.
        var rootFilter = string.IsNullOrWhiteSpace(root) ? null : root.Trim().ToUpperInvariant();
        if (rootFilter is not null && !AccountRoots.Contains(rootFilter)) return ApiErrors.Validation("root must be ASSET, LIABILITY, EQUITY, INCOME, or EXPENSE.");
        var accountFilter = string.IsNullOrWhiteSpace(account) ? null : account.Trim().ToUpperInvariant();
        var costCenterFilter = string.IsNullOrWhiteSpace(costCenter) ? null : costCenter.Trim().ToUpperInvariant();
        var jobCenterFilter = string.IsNullOrWhiteSpace(jobCenter) ? null : jobCenter.Trim().ToUpperInvariant();
        var projectCenterFilter = string.IsNullOrWhiteSpace(projectCenter) ? null : projectCenter.Trim().ToUpperInvariant();
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A null pool means no branch restriction, because the query tests @BranchCodes IS NULL. A
        // non-null branchDenied result is returned as it is.
        var (pool, branchDenied) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchDenied is not null) return branchDenied;
        // The entries CTE reads everything up to to, including rows before from, so the window in
        // running already carries the opening amount into the first in-range row. The opening CTE
        // sums only the pre-from rows and drops accounts whose sum is zero. In labeled, the
        // opening row gets s_ob 0 and entries get 1, so it sorts ahead of the account's entries.
        // Its sign picks the side: an opening of -250 shows debit 0, credit 250 and balance -250.
        // The final sort keys follow the window's order, so the printed balances read
        // cumulatively.
        var rows = await conn.QueryAsync(new CommandDefinition(
            @$"WITH entries AS (
    SELECT g.account_id, a.code AS account_code, a.name AS account_name, a.root AS root,
           COALESCE(a.account_type, '') AS account_type,
           d.doc_date, {OpeningStock.DisplayTypeSql("d")} AS doc_type, d.doc_no, g.entry_no, g.row_version,
           g.id AS gl_id, d.id AS doc_id, g.posted_at, g.is_reversal,
           COALESCE(p.code, '') AS party_code, COALESCE(p.name, '') AS party_name,
           COALESCE({DocTypeNames.NarrationSql("g.narration")}, '') AS narration, g.debit, g.credit,
           COALESCE(cc.code, '') AS cost_center_code,
           COALESCE(jc.code, '') AS job_center_code,
           COALESCE(pc.code, '') AS project_center_code,
           (d.doc_date < @From::date) AS is_opening
    FROM gl_entry g
    JOIN account a ON a.id = g.account_id
    JOIN doc d ON d.id = g.doc_id
    LEFT JOIN party p ON p.id = g.party_id
    LEFT JOIN cost_center cc ON cc.id = g.cost_center_id
    LEFT JOIN job_center jc ON jc.id = g.job_center_id
    LEFT JOIN project_center pc ON pc.id = g.project_center_id
    WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
      AND d.doc_date <= @To::date
      AND (@Root IS NULL OR a.root = @Root)
      AND (@Account IS NULL OR UPPER(a.code) = @Account)
      AND (@CostCenter IS NULL OR UPPER(cc.code) = @CostCenter)
      AND (@JobCenter IS NULL OR UPPER(jc.code) = @JobCenter)
      AND (@ProjectCenter IS NULL OR UPPER(pc.code) = @ProjectCenter)
      AND (@BranchCodes::text[] IS NULL
           OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
),
running AS (
    SELECT e.*,
           SUM(e.debit - e.credit) OVER (
               PARTITION BY e.account_id
               ORDER BY e.doc_date, e.doc_no, e.doc_id, e.entry_no, e.row_version
           ) AS balance
    FROM entries e
),
opening AS (
    SELECT e.account_id, e.account_code, e.account_name, e.root,
           COALESCE(SUM(e.debit - e.credit), 0) AS opening
    FROM entries e
    WHERE e.is_opening
    GROUP BY e.account_id, e.account_code, e.account_name, e.root
    HAVING COALESCE(SUM(e.debit - e.credit), 0) <> 0
),
labeled AS (
    SELECT account_code, account_name, root, '' AS account_type,
           @From AS date, '' AS doc_type, 'OB' AS doc_no,
           '' AS party_code, '' AS party_name, 'Opening balance' AS narration,
           '' AS cost_center_code, '' AS job_center_code, '' AS project_center_code,
           CASE WHEN opening > 0 THEN opening ELSE 0 END AS debit,
           CASE WHEN opening < 0 THEN -opening ELSE 0 END AS credit,
           opening AS balance,
           account_id, NULL::uuid AS gl_id, NULL::uuid AS doc_id, NULL::timestamptz AS posted_at, false AS is_reversal,
           account_code AS s_code, 0 AS s_ob, @From::date AS s_date, '' AS s_no, 0 AS s_eno, 0::bigint AS s_rv
    FROM opening
    UNION ALL
    SELECT account_code, account_name, root, account_type,
           doc_date::text, doc_type, doc_no,
           party_code, party_name, narration,
           cost_center_code, job_center_code, project_center_code,
           debit, credit, balance,
           account_id, gl_id, doc_id, posted_at, is_reversal,
           account_code, 1, doc_date, doc_no, entry_no, row_version
    FROM running
    WHERE NOT is_opening
)
SELECT account_code AS ""accountCode"", account_name AS ""accountName"", root AS ""root"",
       account_type AS ""accountType"", date AS ""date"", doc_type AS ""docType"", doc_no AS ""docNo"",
       party_code AS ""partyCode"", party_name AS ""partyName"", narration AS ""narration"",
       NULLIF(cost_center_code, '') AS ""costCenterCode"",
       NULLIF(job_center_code, '') AS ""jobCenterCode"",
       NULLIF(project_center_code, '') AS ""projectCenterCode"",
       debit AS ""debit"", credit AS ""credit"", balance AS ""balance"",
       account_id AS ""accountId"", gl_id AS ""glId"", doc_id AS ""docId"", posted_at AS ""postedAt"", is_reversal AS ""isReversal""
FROM labeled
ORDER BY s_code, s_ob, s_date, s_no, doc_id, s_eno, s_rv",
            new
            {
                CompanyId = companyId,
                From = Iso(fromDate),
                To = Iso(toDate),
                Root = rootFilter,
                Account = accountFilter,
                CostCenter = costCenterFilter,
                JobCenter = jobCenterFilter,
                ProjectCenter = projectCenterFilter,
                BranchCodes = pool,
            }, cancellationToken: ct));
        // AmendTrail.Wants reads the history value. The connection must still be open here because
        // shaping runs further queries on it.
        return Results.Ok(new { data = await ShapeLedgerRowsAsync(conn, companyId, ReportRows(rows), AmendTrail.Wants(history), ct) });
    }

    /// <summary>Expands General Ledger rows through the amended-voucher trail. Each
    /// data row yields the trail items shaped for it (collapsed items show zero
    /// debit and credit); when the earlier versions are hidden and any trail facts
    /// exist, the running balance per account is recomputed from the shown amounts,
    /// starting at the opening balance row. Every row gets its garage reference and
    /// posting tags.</summary>
    internal static async Task<List<Dictionary<string, object?>>> ShapeLedgerRowsAsync(NpgsqlConnection conn, Guid companyId, List<Dictionary<string, object?>> source, bool history, CancellationToken ct)
    {
        // Only rows with a docId are data rows; opening rows have a null docId. dataAt maps the
        // n-th trail row back to its position in source.
        var dataAt = new List<int>();
        for (var i = 0; i < source.Count; i++) if (source[i]["docId"] is Guid) dataAt.Add(i);
        // Each trail row carries the signed amount debit minus credit. postedAt is cast to
        // DateTime, so every data row must have one.
        var trail = dataAt.Select(i => new AmendTrail.Row((Guid)source[i]["docId"]!, (DateTime)source[i]["postedAt"]!, source[i]["isReversal"] as bool?, Convert.ToString(source[i]["accountId"], CultureInfo.InvariantCulture) ?? "", Convert.ToDecimal(source[i]["debit"]) - Convert.ToDecimal(source[i]["credit"]), 0m)).ToList();
        var facts = await AmendTrail.LoadAsync(conn, trail.Select(r => r.DocId), ct);
        var items = AmendTrail.Shape(trail, facts, history);
        var refs = await GarageDocRefs.ForDocsAsync(conn, companyId, dataAt.Select(i => (Guid)source[i]["docId"]!), ct);
        // Items refer to their trail row by index, which is the same counter as dataIndex below. A
        // data row may get no items or several.
        var byRow = items.ToLookup(it => it.Row);
        var result = new List<Dictionary<string, object?>>(source.Count);
        var running = new Dictionary<string, decimal>();
        // Balances are recomputed only when earlier versions are hidden and trail facts exist;
        // otherwise the SQL running balance is kept.
        var narrowed = !history && facts.Count > 0;
        // dataIndex advances only on data rows, which keeps it aligned with the trail built from
        // dataAt.
        for (int i = 0, dataIndex = 0; i < source.Count; i++)
        {
            var line = source[i];
            var accountKey = Convert.ToString(line["accountId"], CultureInfo.InvariantCulture) ?? "";
            if (line["docId"] is not Guid)
            {
                // Rows arrive grouped by account with the opening row first, so this resets the
                // running total for that account. An account with no opening row starts from zero.
                if (narrowed) running[accountKey] = Convert.ToDecimal(line["balance"]);
                result.Add(FinishLedgerRow(new Dictionary<string, object?>(line), new GarageDocRefs.Refs(null, null, null), "", 0, "", null));
                continue;
            }
            foreach (var item in byRow[dataIndex])
            {
                // Each item gets its own copy, because one source row can yield several output
                // rows and FinishLedgerRow changes the dictionary it is given.
                var shown = new Dictionary<string, object?>(line);
                if (item.Collapsed) { shown["debit"] = 0m; shown["credit"] = 0m; }
                if (narrowed)
                {
                    // For example, an opening of 100 followed by a collapsed debit of 40 and a
                    // shown credit of 15 yields balances of 100 and then 85.
                    running[accountKey] = (running.TryGetValue(accountKey, out var prior) ? prior : 0m) + Convert.ToDecimal(shown["debit"]) - Convert.ToDecimal(shown["credit"]);
                    shown["balance"] = running[accountKey];
                }
                // The was field holds WasA only for collapsed items; shown items get null.
                result.Add(FinishLedgerRow(shown, GarageDocRefs.Of(refs, (Guid)line["docId"]!), item.Posting, item.Seq, item.No, item.Collapsed ? item.WasA : null));
            }
            dataIndex++;
        }
        return result;
    }

    /// <summary>Removes the internal key fields from a result row and adds the
    /// garage reference and posting trail fields.</summary>
    private static Dictionary<string, object?> FinishLedgerRow(Dictionary<string, object?> line, GarageDocRefs.Refs tag, string posting, int seq, string no, decimal? was)
    {
        // Changes and returns the same dictionary. The removed keys are the ones
        // ShapeLedgerRowsAsync needs for its trail and garage lookups.
        foreach (var key in new[] { "accountId", "glId", "docId", "postedAt", "isReversal" }) line.Remove(key);
        line["jobNo"] = tag.JobNo; line["plate"] = tag.Plate; line["vin"] = tag.Vin;
        line["posting"] = posting; line["postingSeq"] = seq; line["postingNo"] = no; line["was"] = was;
        return line;
    }

    /// <summary>
    /// Lists stock movements for STOCK items with a running quantity and value per item. The
    /// balances count every movement up to to, while the shown rows are limited to from through to
    /// and to the type and direction filters.
    /// </summary>
    public static async Task<IResult> StockMovementAsync(string from, string to, string? types, string? direction, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? warehouse = null)
    {
        if (ApiErrors.FeatureGate(ent, Feature.StockTracking) is { } gate) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // A missing or empty types list gives an empty array, which means all types. Any value
        // outside DocTypes rejects the request.
        if (!TryCsvAllowed(types, DocTypes, out var docTypes)) return ApiErrors.Validation("types contains an unsupported doc type.");
        var dir = string.IsNullOrWhiteSpace(direction) ? "ALL" : direction.Trim().ToUpperInvariant();
        if (dir is not ("ALL" or "IN" or "OUT")) return ApiErrors.Validation("direction must be ALL, IN, or OUT.");
        var warehouseFilter = string.IsNullOrWhiteSpace(warehouse) ? null : warehouse.Trim().ToUpperInvariant();
        var companyId = await scope.CompanyIdAsync(ct);
        // ledgerWhere limits the rows the running window sees, while shownWhere filters only after
        // the window runs. So type, direction and the from date never change balances. For
        // example, a receipt of 10 before from and an issue of 3 in range show balanceQty 7 on the
        // issue.
        var ledgerWhere = new List<string> { "s.company_id = @CompanyId", "NOT s.is_deleted", "NOT d.is_deleted", "d.doc_date <= @To::date", "(@Warehouse::text IS NULL OR w.code = @Warehouse)" };
        var shownWhere = new List<string> { "doc_date >= @From::date" };
        // type_match is a column computed inside led, so the type filter applies to output rows
        // only.
        if (docTypes.Length > 0) shownWhere.Add("type_match");
        if (dir == "IN") shownWhere.Add("qty_in > 0");
        if (dir == "OUT") shownWhere.Add("qty_out > 0");
        await using var conn = await db.OpenConnectionAsync(ct);
        var (pool, branchDenied) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchDenied is not null) return branchDenied;
        // The branch clause is added only when a pool exists, and it tests the warehouse's branch
        // rather than the document's.
        if (pool is not null) ledgerWhere.Add("w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[]))");
        // With no type filter the column is the literal true. Otherwise it is the fragment
        // DocTypeFilterSql builds for d, used with the DocTypes parameter.
        var typeMatch = docTypes.Length > 0 ? DocTypeFilterSql("d") : "true";
        // The window partitions by item only. Without a warehouse filter the balances run across
        // all visible warehouses; with one, the warehouse clause in ledgerWhere confines them to
        // it. ROWS up to the current row makes each balance include that row, and the outer sort
        // repeats the window's order keys.
        var rows = await conn.QueryAsync(new CommandDefinition(
            @$"WITH led AS (
    SELECT s.id AS ledger_id, s.doc_id, d.doc_date, {OpeningStock.DisplayTypeSql("d")} AS doc_type, {DocTypeNames.Sql("d")} AS doc_type_name, {OpeningStock.RankSql("d")} AS open_rank, d.doc_no, s.posted_at, s.row_version,
           i.code AS item_code, i.name AS item_name, w.code AS warehouse_code, COALESCE(r.code, '') AS rack_code,
           s.qty_in, s.qty_out, s.rate, s.value_delta, s.mavg_after, s.is_reversal,
           {typeMatch} AS type_match,
           SUM(s.qty_in - s.qty_out) OVER run AS run_qty,
           SUM(s.value_delta) OVER run AS run_value
    FROM stock_ledger s
    JOIN doc d ON d.id = s.doc_id
    JOIN item i ON i.id = s.item_id AND i.item_type = 'STOCK'
    JOIN warehouse w ON w.id = s.warehouse_id
    LEFT JOIN rack r ON r.id = s.rack_id
    WHERE {string.Join(" AND ", ledgerWhere)}
    WINDOW run AS (PARTITION BY s.item_id ORDER BY d.doc_date, {OpeningStock.RankSql("d")}, s.posted_at, s.row_version
                   ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW)
)
SELECT doc_date::text AS ""date"", doc_type AS ""docType"", doc_type_name AS ""docTypeName"", doc_no AS ""docNo"", doc_id AS ""docId"", ledger_id AS ""ledgerId"",
       item_code AS ""itemCode"", item_name AS ""itemName"", warehouse_code AS ""warehouseCode"",
       rack_code AS ""rackCode"", qty_in AS ""qtyIn"", qty_out AS ""qtyOut"",
       qty_in - qty_out AS ""movementQty"", rate AS ""rate"",
       value_delta AS ""valueDelta"", run_qty AS ""balanceQty"",
       run_value AS ""balanceValue"", mavg_after AS ""mavgAfter"",
       CASE WHEN is_reversal THEN 'REVERSAL' ELSE 'POSTED' END AS ""status""
FROM led
WHERE {string.Join(" AND ", shownWhere)}
ORDER BY doc_date, open_rank, posted_at, row_version",
            new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), DocTypes = docTypes, Warehouse = warehouseFilter, BranchCodes = pool }, cancellationToken: ct));
        return Results.Ok(new { data = ReportRows(rows) });
    }

    /// <summary>
    /// Lists VAT entries whose document date falls between from and to, both included, with no
    /// opening row and no running total.
    /// </summary>
    public static async Task<IResult> VatLedgerAsync(string from, string to, string? direction, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? history = null)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Vat) is { } gate) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // Direction is optional. When given, it must be INPUT or OUTPUT and is compared
        // upper-cased with v.direction.
        var dir = string.IsNullOrWhiteSpace(direction) ? null : direction.Trim().ToUpperInvariant();
        if (dir is not null && dir is not ("INPUT" or "OUTPUT")) return ApiErrors.Validation("direction must be INPUT or OUTPUT.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (pool, branchDenied) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchDenied is not null) return branchDenied;
        // status becomes FILED once the entry has a return_id. rowKey joins direction, tax code
        // id, box, emirate code and rcm category id with '|'. Each part is coalesced to an empty
        // string, so every part keeps its position even when a value is missing, because concat_ws
        // would otherwise skip nulls.
        var rows = await conn.QueryAsync(new CommandDefinition(
            @"SELECT d.doc_date::text AS ""date"", d.doc_type AS ""docType"", d.doc_no AS ""docNo"",
       COALESCE(p.code, '') AS ""partyCode"", COALESCE(p.name, '') AS ""partyName"",
       COALESCE(p.trn, '') AS ""partyTrn"", v.direction AS ""direction"",
       v.vat201_box AS ""box"", COALESCE(t.code, '') AS ""taxCode"",
       v.taxable AS ""taxable"", v.vat AS ""vat"",
       CASE WHEN v.return_id IS NULL THEN 'OPEN' ELSE 'FILED' END AS ""status"",
       d.id AS ""docId"", v.posted_at AS ""postedAt"",
       concat_ws('|', v.direction, COALESCE(v.tax_code_id::text, ''), COALESCE(v.vat201_box::text, ''), COALESCE(v.emirate_code, ''), COALESCE(v.rcm_category_id::text, '')) AS ""rowKey""
FROM vat_entry v
JOIN doc d ON d.id = v.doc_id
LEFT JOIN party p ON p.id = d.party_id
LEFT JOIN tax_code t ON t.id = v.tax_code_id
WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND NOT d.is_deleted
  AND d.doc_date BETWEEN @From::date AND @To::date
  AND (@Direction IS NULL OR v.direction = @Direction)
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
ORDER BY d.doc_date, d.doc_no, d.id, v.posted_at, v.direction, v.vat201_box, v.row_version",
            new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), Direction = dir, BranchCodes = pool }, cancellationToken: ct));
        // Shaping runs on the still-open connection with the history flag read by
        // AmendTrail.Wants.
        return Results.Ok(new { data = await ShapeVatRowsAsync(conn, companyId, ReportRows(rows), AmendTrail.Wants(history), ct) });
    }

}
