/*
 * Serves five read-only report endpoints. Each one checks an entitlement feature, validates the
 * required from/to dates and any filters, resolves the company and its effective branch codes,
 * runs one PostgreSQL query through Dapper, and returns the rows wrapped as { rows }. Dates are
 * bound as yyyy-MM-dd text from Iso and cast with ::date inside the SQL. A null branch-code array
 * means no branch restriction; otherwise a row is kept only when its branch's code is in the
 * array. The group summary and GL ledger also carry an opening position built from entries dated
 * before from, while the stock, VAT and PDC queries read only the inclusive period.
 */
using Dapper;

namespace Talroria.Edge.Api;

// Time-range report datasets over the GL, stock, VAT and PDC ledgers.
// All reads are read-only.
internal static partial class ReportsApi
{
    /// <summary>
    /// Builds a trial-balance style tree from the top-level accounts down, giving opening, period
    /// and closing debit/credit for each account. A group row carries the sum of its non-group
    /// descendants, and each net is split into a Dr or Cr column by sign. Example: opening_net -300
    /// gives openingDr 0 and openingCr 300. With period debit 500 and credit 100, the closing net
    /// is -300 + 500 - 100 = 100, so closingDr is 100 and closingCr is 0.
    /// </summary>
    public static async Task<IResult> GroupSummaryAsync(string? from, string? to, string? root,
        Contracts.IEntitlements ent, Npgsql.NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The feature gate runs before any validation, so a caller without the feature gets the
        // gate response even when the dates are invalid.
        var gate = ApiErrors.FeatureGate(ent, Contracts.MobileVocab.ReportFeature);
        if (gate is not null) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        // A blank root means no root filter; otherwise the value is trimmed and upper-cased, so
        // "asset " matches ASSET in AccountRoots.
        var rootFilter = string.IsNullOrWhiteSpace(root) ? null : root.Trim().ToUpperInvariant();
        if (rootFilter is not null && !AccountRoots.Contains(rootFilter))
            return ApiErrors.Validation("root must be ASSET, LIABILITY, EQUITY, INCOME, or EXPENSE.");

        // The company id binds into the gl_entry, account and branch filters, so ledger lines,
        // accounts and branches from other companies do not enter the sums.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Branch codes are resolved on the same open connection; a non-null err is returned
        // unchanged and no report query runs.
        var (codes, err) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (err is not null) return err;

        //  - leaf: per-account flows summed over gl_entry WHERE NOT is_deleted,
        //          split opening (< From) vs period (From..To), scoped to
        //          lines whose header doc is in an allowed branch
        //  - anc:  each account paired with all its descendants, grouped by ancestor
        // Group rows are the SUM of their leaves' flows.
        const string sql = """
WITH RECURSIVE
leaf AS (
    SELECT g.account_id,
           SUM(CASE WHEN d.doc_date < @From::date THEN g.debit - g.credit ELSE 0 END) AS opening_net,
           SUM(CASE WHEN d.doc_date BETWEEN @From::date AND @To::date THEN g.debit ELSE 0 END) AS period_dr,
           SUM(CASE WHEN d.doc_date BETWEEN @From::date AND @To::date THEN g.credit ELSE 0 END) AS period_cr
    FROM gl_entry g
    JOIN doc d ON d.id = g.doc_id
    WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
      AND d.doc_date <= @To::date
      AND (@BranchCodes::text[] IS NULL
           OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
    GROUP BY g.account_id
),
anc AS (
    SELECT a.id AS anc_id, a.id AS node_id, 0 AS depth
    FROM account a
    WHERE a.company_id = @CompanyId AND NOT a.is_deleted
    UNION ALL
    SELECT p.anc_id, c.id, p.depth + 1
    FROM anc p
    JOIN account c ON c.parent_id = p.node_id AND c.company_id = @CompanyId AND NOT c.is_deleted
    WHERE p.depth < 20
),
node_agg AS (
    SELECT anc.anc_id AS account_id,
           SUM(l.opening_net) AS opening_net,
           SUM(l.period_dr)   AS period_dr,
           SUM(l.period_cr)   AS period_cr
    FROM anc
    JOIN account lf ON lf.id = anc.node_id AND NOT lf.is_group
    JOIN leaf l ON l.account_id = lf.id
    GROUP BY anc.anc_id
),
walk AS (
    SELECT a.id, a.code, a.name, a.is_group, a.root, 1 AS level, ARRAY[a.code] AS path
    FROM account a
    WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND a.parent_id IS NULL
    UNION ALL
    SELECT c.id, c.code, c.name, c.is_group, c.root, w.level + 1, w.path || c.code
    FROM walk w
    JOIN account c ON c.parent_id = w.id AND c.company_id = @CompanyId AND NOT c.is_deleted
    WHERE w.level < 20
)
SELECT w.code AS "code", w.name AS "name", w.level AS "level",
       w.is_group AS "isGroup", w.root AS "root",
       GREATEST(COALESCE(na.opening_net, 0), 0)  AS "openingDr",
       GREATEST(-COALESCE(na.opening_net, 0), 0) AS "openingCr",
       COALESCE(na.period_dr, 0) AS "debit",
       COALESCE(na.period_cr, 0) AS "credit",
       GREATEST(COALESCE(na.opening_net,0) + COALESCE(na.period_dr,0) - COALESCE(na.period_cr,0), 0)  AS "closingDr",
       GREATEST(-(COALESCE(na.opening_net,0) + COALESCE(na.period_dr,0) - COALESCE(na.period_cr,0)), 0) AS "closingCr"
FROM walk w
LEFT JOIN node_agg na ON na.account_id = w.id
WHERE (@Root IS NULL OR w.root = @Root)
  AND (COALESCE(na.opening_net,0) <> 0 OR COALESCE(na.period_dr,0) <> 0 OR COALESCE(na.period_cr,0) <> 0)
ORDER BY w.path
""";

        // Dates bind as yyyy-MM-dd text and are cast ::date server-side.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = Iso(fromDate),
            To = Iso(toDate),
            Root = rootFilter,
            BranchCodes = codes
        }, cancellationToken: ct));
        // Rows are ordered by the array of codes from the top-level account, so each parent comes
        // before its children and siblings sort by code. Walking stops at level 20. Any account
        // whose opening and period flows are all zero is dropped, groups included. The root filter
        // tests each row's own root after the sums are formed.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Lists GL lines per account for the period. When an account's net before from is nonzero, a
    /// synthetic OB opening row comes first, and the running balance continues from it. Example: an
    /// opening net of 1000 gives an OB row with debit 1000 and balance 1000; a later debit of 300
    /// shows 1300, and a credit of 500 after that shows 800.
    /// </summary>
    public static async Task<IResult> GlLedgerAsync(string? from, string? to, string? root,
        string? account, string? costCenter, string? jobCenter, string? projectCenter,
        Contracts.IEntitlements ent, Npgsql.NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Contracts.MobileVocab.ReportFeature);
        if (gate is not null) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var rootFilter = string.IsNullOrWhiteSpace(root) ? null : root.Trim().ToUpperInvariant();
        if (rootFilter is not null && !AccountRoots.Contains(rootFilter))
            return ApiErrors.Validation("root must be ASSET, LIABILITY, EQUITY, INCOME, or EXPENSE.");

        // Each optional filter is trimmed and upper-cased, and the SQL compares it with UPPER of
        // the stored code, so matching ignores case. A blank filter becomes null and drops its
        // condition.
        var accountFilter = string.IsNullOrWhiteSpace(account) ? null : account.Trim().ToUpperInvariant();
        var costCenterFilter = string.IsNullOrWhiteSpace(costCenter) ? null : costCenter.Trim().ToUpperInvariant();
        var jobCenterFilter = string.IsNullOrWhiteSpace(jobCenter) ? null : jobCenter.Trim().ToUpperInvariant();
        var projectCenterFilter = string.IsNullOrWhiteSpace(projectCenter) ? null : projectCenter.Trim().ToUpperInvariant();

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (codes, err) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (err is not null) return err;

        // Dates flow as text and cast server-side — see the GroupSummaryAsync
        // binding note above.
        const string sql = """
WITH entries AS (
    SELECT g.account_id, a.code AS account_code, a.name AS account_name, a.root AS root,
           COALESCE(a.account_type, '') AS account_type,
           d.doc_date, d.doc_type, d.doc_no, g.entry_no, g.row_version,
           COALESCE(p.code, '') AS party_code, COALESCE(p.name, '') AS party_name,
           COALESCE(g.narration, '') AS narration, g.debit, g.credit,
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
               ORDER BY e.doc_date, e.doc_no, e.entry_no, e.row_version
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
           account_code AS s_code, 0 AS s_ob, @From::date AS s_date, '' AS s_no, 0 AS s_eno, 0::bigint AS s_rv
    FROM opening
    UNION ALL
    SELECT account_code, account_name, root, account_type,
           doc_date::text, doc_type, doc_no,
           party_code, party_name, narration,
           cost_center_code, job_center_code, project_center_code,
           debit, credit, balance,
           account_code, 1, doc_date, doc_no, entry_no, row_version
    FROM running
    WHERE NOT is_opening
)
SELECT account_code AS "accountCode", account_name AS "accountName", root AS "root",
       account_type AS "accountType", date AS "date", doc_type AS "docType", doc_no AS "docNo",
       party_code AS "partyCode", party_name AS "partyName", narration AS "narration",
       NULLIF(cost_center_code, '') AS "costCenterCode",
       NULLIF(job_center_code, '') AS "jobCenterCode",
       NULLIF(project_center_code, '') AS "projectCenterCode",
       debit AS "debit", credit AS "credit", balance AS "balance"
FROM labeled
ORDER BY s_code, s_ob, s_date, s_no, s_eno, s_rv
""";
        // All filters, branch included, apply before the running balance and the opening sum.
        // Balances therefore reflect only the filtered lines, for example a single cost center's
        // share of an account.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = Iso(fromDate),
            To = Iso(toDate),
            Root = rootFilter,
            Account = accountFilter,
            CostCenter = costCenterFilter,
            JobCenter = jobCenterFilter,
            ProjectCenter = projectCenterFilter,
            BranchCodes = codes
        }, cancellationToken: ct));
        // Within each account the opening row sorts first, since its sort flag is 0 against 1 for
        // period lines. Period lines then follow by date, doc number, entry number and row
        // version, which is the same order the running balance uses.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Lists stock ledger rows whose document date falls in from..to inclusive, optionally narrowed
    /// by doc types and direction, with no opening row. Balance quantity, value and moving average
    /// are read as stored on each row, not recomputed here.
    /// </summary>
    public static async Task<IResult> StockMovementAsync(string? from, string? to, string? types,
        string? direction, Contracts.IEntitlements ent, Npgsql.NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Contracts.MobileVocab.StockFeature);
        if (gate is not null) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // When the CSV check fails the request is rejected; an empty docTypes array adds no type
        // condition below.
        if (!TryCsvAllowed(types, DocTypes, out var docTypes))
            return ApiErrors.Validation("types contains an unsupported doc type.");
        // A blank direction defaults to ALL. IN keeps rows with qty_in > 0 and OUT keeps rows with
        // qty_out > 0; ALL adds neither condition.
        var dir = string.IsNullOrWhiteSpace(direction) ? "ALL" : direction!.Trim().ToUpperInvariant();
        if (dir is not ("ALL" or "IN" or "OUT"))
            return ApiErrors.Validation("direction must be ALL, IN, or OUT.");

        var companyId = await scope.CompanyIdAsync(ct);
        // The WHERE clause is assembled only from fixed fragments joined with AND, and every value
        // stays a bound parameter. The interpolated SQL text therefore varies only by which
        // fragments are present.
        var where = new List<string>
        {
            "s.company_id = @CompanyId", "NOT s.is_deleted", "NOT d.is_deleted",
            "d.doc_date BETWEEN @From::date AND @To::date"
        };
        if (docTypes.Length > 0) where.Add("d.doc_type = ANY(@DocTypes)");
        if (dir == "IN") where.Add("s.qty_in > 0");
        if (dir == "OUT") where.Add("s.qty_out > 0");

        await using var conn = await db.OpenConnectionAsync(ct);
        var (codes, err) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (err is not null) return err;
        // Branch scope here follows the warehouse's branch, not the document's. When codes is null
        // the fragment is left out, and BranchCodes binds as null without being referenced.
        if (codes is not null)
            where.Add("w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[]))");

        var sql = $"""
SELECT d.doc_date::text AS "date", d.doc_type AS "docType", d.doc_no AS "docNo",
       i.code AS "itemCode", i.name AS "itemName", w.code AS "warehouseCode",
       COALESCE(r.code, '') AS "rackCode", s.qty_in AS "qtyIn", s.qty_out AS "qtyOut",
       s.qty_in - s.qty_out AS "movementQty", s.rate AS "rate",
       s.value_delta AS "valueDelta", s.balance_qty AS "balanceQty",
       s.balance_value AS "balanceValue", s.mavg_after AS "mavgAfter",
       CASE WHEN s.is_reversal THEN 'REVERSAL' ELSE 'POSTED' END AS "status"
FROM stock_ledger s
JOIN doc d ON d.id = s.doc_id
JOIN item i ON i.id = s.item_id
JOIN warehouse w ON w.id = s.warehouse_id
LEFT JOIN rack r ON r.id = s.rack_id
WHERE {string.Join(" AND ", where)}
ORDER BY d.doc_date, d.doc_no, i.code, w.code, s.row_version
""";
        // movementQty is qty_in minus qty_out, so in 0 and out 5 gives -5. status reads REVERSAL
        // when is_reversal is set and POSTED otherwise.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = Iso(fromDate),
            To = Iso(toDate),
            DocTypes = docTypes,
            BranchCodes = codes
        }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Lists VAT entries whose document date falls in from..to inclusive. Party code, name and TRN
    /// come from the document header's party, and the box comes from each entry's vat201_box.
    /// </summary>
    public static async Task<IResult> VatLedgerAsync(string? from, string? to, string? direction,
        Contracts.IEntitlements ent, Npgsql.NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Contracts.MobileVocab.VatFeature);
        if (gate is not null) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // A blank direction means both directions. Otherwise only INPUT or OUTPUT is accepted, and
        // after upper-casing it is compared exactly with v.direction.
        var dir = string.IsNullOrWhiteSpace(direction) ? null : direction!.Trim().ToUpperInvariant();
        if (dir is not null && dir is not ("INPUT" or "OUTPUT"))
            return ApiErrors.Validation("direction must be INPUT or OUTPUT.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (codes, err) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (err is not null) return err;

        const string sql = """
SELECT d.doc_date::text AS "date", d.doc_type AS "docType", d.doc_no AS "docNo",
       COALESCE(p.code, '') AS "partyCode", COALESCE(p.name, '') AS "partyName",
       COALESCE(p.trn, '') AS "partyTrn", v.direction AS "direction",
       v.vat201_box AS "box", COALESCE(t.code, '') AS "taxCode",
       v.taxable AS "taxable", v.vat AS "vat",
       CASE WHEN v.return_id IS NULL THEN 'OPEN' ELSE 'FILED' END AS "status"
FROM vat_entry v
JOIN doc d ON d.id = v.doc_id
LEFT JOIN party p ON p.id = d.party_id
LEFT JOIN tax_code t ON t.id = v.tax_code_id
WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND NOT d.is_deleted
  AND d.doc_date BETWEEN @From::date AND @To::date
  AND (@Direction IS NULL OR v.direction = @Direction)
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
ORDER BY d.doc_date, d.doc_no, v.direction, v.vat201_box
""";
        // status is FILED once an entry has a return_id and OPEN while it has none. Rows sort by
        // date, doc number, direction and box.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = Iso(fromDate),
            To = Iso(toDate),
            Direction = dir,
            BranchCodes = codes
        }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Lists post-dated cheques whose due date, not any document date, falls in from..to inclusive,
    /// with source and clearance document references and lifecycle timestamps.
    /// </summary>
    public static async Task<IResult> PdcLedgerAsync(string? from, string? to, string? direction,
        string? status, Contracts.IEntitlements ent, Npgsql.NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Contracts.MobileVocab.ReportFeature);
        if (gate is not null) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // direction and status are comma lists checked against PdcDirections and PdcStatuses. An
        // empty resulting array adds no condition, so both filters are optional.
        if (!TryCsvAllowed(direction, PdcDirections, out var directions))
            return ApiErrors.Validation("direction contains an unsupported PDC direction.");
        if (!TryCsvAllowed(status, PdcStatuses, out var statuses))
            return ApiErrors.Validation("status contains an unsupported PDC status.");

        var companyId = await scope.CompanyIdAsync(ct);
        var where = new List<string>
        {
            "pdc.company_id = @CompanyId", "NOT pdc.is_deleted",
            "pdc.due_date BETWEEN @From::date AND @To::date"
        };
        if (directions.Length > 0) where.Add("pdc.direction = ANY(@Directions)");
        if (statuses.Length > 0) where.Add("pdc.status = ANY(@Statuses)");

        await using var conn = await db.OpenConnectionAsync(ct);
        var (codes, err) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (err is not null) return err;
        // The branch comes from the source document, falling back to the clearance document. A
        // cheque linked to neither gives NULL and is excluded whenever branch codes are in force.
        if (codes is not null)
            where.Add("COALESCE(src.branch_id, clr.branch_id) IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[]))");

        var sql = $"""
SELECT pdc.direction AS "direction", pdc.status AS "status", pdc.due_date::text AS "dueDate",
       pdc.cheque_no AS "chequeNo", COALESCE(p.code, '') AS "partyCode",
       COALESCE(p.name, '') AS "partyName", COALESCE(pdc.bank, '') AS "bank",
       pdc.amount AS "amount", COALESCE(src.doc_type, '') AS "sourceDocType",
       COALESCE(src.doc_no, '') AS "sourceDocNo",
       COALESCE(clr.doc_type, '') AS "clearanceDocType",
       COALESCE(clr.doc_no, '') AS "clearanceDocNo", pdc.deposited_at::text AS "depositedAt",
       pdc.cleared_at::text AS "clearedAt",
       pdc.bounced_at::text AS "bouncedAt", pdc.cancelled_at::text AS "cancelledAt",
       COALESCE(pdc.notes, '') AS "notes"
FROM pdc
LEFT JOIN party p ON p.id = pdc.party_id
LEFT JOIN doc src ON src.id = pdc.doc_id
LEFT JOIN doc clr ON clr.id = pdc.clearance_doc_id
WHERE {string.Join(" AND ", where)}
ORDER BY pdc.due_date, pdc.direction, pdc.cheque_no
""";
        // A missing party, bank, notes or document reference comes back as an empty string, while
        // an unset deposited, cleared, bounced or cancelled time comes back null. Rows sort by due
        // date, direction and cheque number.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = Iso(fromDate),
            To = Iso(toDate),
            Directions = directions,
            Statuses = statuses,
            BranchCodes = codes
        }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }
}
