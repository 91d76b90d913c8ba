/*
 * Serves tenant-scoped read-only reports over PostgreSQL: shift sales, payroll, master listings,
 * pending orders and bill-wise outstanding invoices. Each handler checks its feature entitlement
 * first, then validates its query arguments, then resolves the company, opens a connection and
 * asks EffectiveBranchCodesAsync for the branches the request may see. A null code array means no
 * branch limit, and a returned gate result is sent back as is. Each handler runs one Dapper query.
 * Most results are wrapped as { rows } through ReportRows, except the pending-orders report, which
 * returns its typed rows as a bare list.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Report endpoints: the pos-shifts and payroll reports, the master listings,
/// the pending-orders report and the outstanding-billwise report.
/// </summary>
internal static partial class ReportsApi
{
    /// <summary>
    /// Lists the shifts opened between from and to, both inclusive, with each shift's cash-up
    /// figures and its POS sales split by payment mode. Both dates are required and are checked
    /// before any database work.
    /// </summary>
    public static async Task<IResult> PosShiftsReportAsync(
        string? from, string? to, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The entitlement check comes before argument validation, so a company without the feature
        // gets the gate response even when its dates are malformed.
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } gate)
        {
            return gate;
        }
        if (!TryRequiredDate(from, out var fromDate))
        {
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        }
        if (!TryRequiredDate(to, out var toDate))
        {
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        }
        // The company id is resolved before the connection is opened. The same id limits the
        // shifts, the branch lookup and the joined docs to one company.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Null is passed as the requested branch, so the filter comes only from what the request's
        // scope allows. Any non-null gate ends the request before the report query runs.
        var (codes, branchGate) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchGate is not null)
        {
            return branchGate;
        }
        // A shift's sales are POS docs whose extra->>'shiftId' matches the shift id as text. The
        // lateral aggregate always yields one row, so shifts with no sales still appear with zero
        // totals. Payments are summed per doc first, so COUNT and SUM(grand_total) count each doc
        // once. A doc with no payments still counts once. Only CASH,
        // CARD and BANK modes are split out. Other modes add to no column.
        var rows = await conn.QueryAsync(new CommandDefinition(
            @"SELECT s.terminal AS ""terminal"", s.opened_at::text AS ""openedAt"", s.closed_at::text AS ""closedAt"",
       CASE WHEN s.closed_at IS NULL THEN 'OPEN' ELSE 'CLOSED' END AS ""status"",
       s.opening_float AS ""openingFloat"", COALESCE(s.declared_cash, 0) AS ""declaredCash"",
       COALESCE(s.counted_cash, 0) AS ""countedCash"", COALESCE(s.over_short, 0) AS ""overShort"",
       COALESCE(agg.sale_count, 0) AS ""saleCount"", COALESCE(agg.gross_sales, 0) AS ""grossSales"",
       COALESCE(agg.cash_total, 0) AS ""cashTotal"", COALESCE(agg.card_total, 0) AS ""cardTotal"",
       COALESCE(agg.bank_total, 0) AS ""bankTotal""
FROM pos_shift s
LEFT JOIN LATERAL (
    SELECT COUNT(*) AS sale_count, COALESCE(SUM(d.grand_total), 0) AS gross_sales,
           COALESCE(SUM(pay.cash_amt), 0) AS cash_total,
           COALESCE(SUM(pay.card_amt), 0) AS card_total,
           COALESCE(SUM(pay.bank_amt), 0) AS bank_total
    FROM doc d
    CROSS JOIN LATERAL (
        SELECT SUM(CASE WHEN dp.mode = 'CASH' THEN dp.amount ELSE 0 END) AS cash_amt,
               SUM(CASE WHEN dp.mode = 'CARD' THEN dp.amount ELSE 0 END) AS card_amt,
               SUM(CASE WHEN dp.mode = 'BANK' THEN dp.amount ELSE 0 END) AS bank_amt
        FROM doc_payment dp WHERE dp.doc_id = d.id AND NOT dp.is_deleted
    ) pay
    WHERE d.company_id = s.company_id AND d.doc_type = 'POS' AND NOT d.is_deleted
      AND d.extra->>'shiftId' = s.id::text
) agg ON true
WHERE s.company_id = @CompanyId AND NOT s.is_deleted
  AND s.opened_at::date BETWEEN @From::date AND @To::date
  AND (@BranchCodes::text[] IS NULL
       OR s.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
ORDER BY s.opened_at DESC, s.terminal",
            new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), BranchCodes = codes },
            cancellationToken: ct));
        // Example: a shift has doc A with a grand total of 50, paid CASH 20 and CARD 30, and doc B
        // with a grand total of 30 and no payments. That shift reports saleCount 2, grossSales 80,
        // cashTotal 20, cardTotal 30 and bankTotal 0.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// Lists payslip lines joined to their payroll run and employee, newest period first, then by
    /// employee code. Period is optional; without it, every run the branch filter allows is
    /// returned.
    /// </summary>
    public static async Task<IResult> PayrollReportAsync(
        string? period, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Tax) is { } gate)
        {
            return gate;
        }
        // A null or all-whitespace period becomes a null filter, and the SQL reads @Period IS NULL
        // as "all periods". Otherwise the trimmed text is what gets compared.
        var periodFilter = string.IsNullOrWhiteSpace(period) ? null : period.Trim();
        // Only the shape is tested: exactly seven characters with '-' at index 4. The value is
        // then matched against r.period as exact text.
        if (periodFilter is not null && (periodFilter.Length != 7 || periodFilter[4] != '-'))
        {
            return ApiErrors.Validation("period must be YYYY-MM.");
        }
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (codes, branchGate) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchGate is not null)
        {
            return branchGate;
        }
        // A run's branch is a LEFT JOIN, so a run with no branch shows an empty branchCode. When
        // the branch filter is active, such a run is left out, because a null b.code never equals
        // ANY of the codes. Deleted payslips and deleted employees drop out through the inner
        // joins.
        var rows = await conn.QueryAsync(new CommandDefinition(
            @"SELECT r.period AS ""period"", r.status AS ""status"", COALESCE(b.code, '') AS ""branchCode"",
       e.code AS ""employeeCode"", e.name AS ""employeeName"", COALESCE(e.iban, '') AS ""iban"",
       ps.gross AS ""gross"", ps.deductions AS ""deductions"", ps.net AS ""net"",
       ps.wps_included AS ""wpsIncluded""
FROM payroll_run r
JOIN payslip ps ON ps.run_id = r.id AND NOT ps.is_deleted
JOIN employee e ON e.id = ps.employee_id AND NOT e.is_deleted
LEFT JOIN branch b ON b.id = r.branch_id
WHERE r.company_id = @CompanyId AND NOT r.is_deleted
  AND (@Period IS NULL OR r.period = @Period)
  AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
ORDER BY r.period DESC, e.code",
            new { CompanyId = companyId, Period = periodFilter, BranchCodes = codes },
            cancellationToken: ct));
        // Rows are returned in query order and wrapped the same way as the other report endpoints.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    // Master listing query per entity key.
    public static async Task<IResult> MasterListAsync(
        string? entity, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // This endpoint uses the masters entitlement, the same one that gates the pending-orders
        // report.
        if (ApiErrors.FeatureGate(ent, Feature.Masters) is { } gate)
        {
            return gate;
        }
        // The entity key is trimmed and lower-cased, so " Items " and "ITEMS" both select the
        // items query. A null entity yields a null key and is rejected just below.
        var key = entity?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(key))
        {
            return ApiErrors.Validation("entity is required.");
        }
        // Each query is chosen by the key as a fixed SQL string; only the company id is bound as a
        // parameter.
        var companyId = await scope.CompanyIdAsync(ct);
        // Unknown keys map to an empty string, which is turned into a validation error before a
        // connection is opened. The tax-codes and uoms queries have no company condition, so the
        // bound CompanyId goes unused for them. Lookup names joined with LEFT JOIN fall back to ''
        // when missing. Payment modes use an inner join to account, so a mode without a matching
        // account row is not listed.
        var sql = key switch
        {
            "items" =>
                @"SELECT i.code AS ""code"", i.name AS ""name"", COALESCE(g.name, '') AS ""groupName"",
       COALESCE(b.name, '') AS ""brandName"", COALESCE(c.name, '') AS ""categoryName"",
       COALESCE(u.code, '') AS ""baseUom"", i.item_type AS ""type"", i.is_active AS ""active""
FROM item i
LEFT JOIN item_group g ON g.id = i.group_id
LEFT JOIN item_brand b ON b.id = i.brand_id
LEFT JOIN item_category c ON c.id = i.category_id
LEFT JOIN uom u ON u.id = i.base_uom
WHERE i.company_id = @CompanyId AND NOT i.is_deleted
ORDER BY i.code",
            "parties" =>
                @"SELECT kind AS ""kind"", code AS ""code"", name AS ""name"", COALESCE(trn, '') AS ""trn"",
       type AS ""type"", COALESCE(phone, '') AS ""phone"", COALESCE(email, '') AS ""email"",
       credit_limit AS ""creditLimit"", credit_days AS ""creditDays"", is_active AS ""active""
FROM party WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY kind, code",
            "accounts" =>
                @"SELECT code AS ""code"", name AS ""name"", root AS ""root"", COALESCE(account_type, '') AS ""accountType"",
       is_group AS ""isGroup"", is_system AS ""system"", is_active AS ""active""
FROM account WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "warehouses" =>
                @"SELECT w.code AS ""code"", w.name AS ""name"", COALESCE(b.code, '') AS ""branchCode"",
       w.type AS ""type"", w.allow_negative AS ""allowNegative"", w.rack_enabled AS ""rackEnabled"", w.is_active AS ""active""
FROM warehouse w LEFT JOIN branch b ON b.id = w.branch_id
WHERE w.company_id = @CompanyId AND NOT w.is_deleted ORDER BY w.code",
            "tax-codes" =>
                @"SELECT code AS ""code"", name AS ""name"", rate AS ""rate"", kind AS ""kind"",
       vat_box_sale AS ""saleBox"", vat_box_purchase AS ""purchaseBox"", is_active AS ""active""
FROM tax_code WHERE NOT is_deleted ORDER BY code",
            "payment-modes" =>
                @"SELECT pm.code AS ""code"", pm.name AS ""name"", pm.kind AS ""kind"", a.code AS ""accountCode"",
       pm.opens_drawer AS ""opensDrawer"", pm.requires_ref AS ""requiresRef"", pm.is_active AS ""active""
FROM payment_mode pm JOIN account a ON a.id = pm.account_id
WHERE pm.company_id = @CompanyId AND NOT pm.is_deleted ORDER BY pm.display_order, pm.code",
            "employees" =>
                @"SELECT e.code AS ""code"", e.name AS ""name"", COALESCE(d.name, '') AS ""department"",
       COALESCE(des.title, '') AS ""designation"", COALESCE(e.emirates_id, '') AS ""emiratesId"",
       COALESCE(e.iban, '') AS ""iban"", e.basic AS ""basic"", e.is_active AS ""active""
FROM employee e
LEFT JOIN department d ON d.id = e.department_id
LEFT JOIN designation des ON des.id = e.designation_id
WHERE e.company_id = @CompanyId AND NOT e.is_deleted ORDER BY e.code",
            "groups" =>
                @"SELECT code AS ""code"", name AS ""name"", is_active AS ""active""
FROM item_group WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "brands" =>
                @"SELECT code AS ""code"", name AS ""name"", is_active AS ""active""
FROM item_brand WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "categories" =>
                @"SELECT code AS ""code"", name AS ""name"", display_order AS ""displayOrder"", show_in_pos AS ""showInPos"", is_active AS ""active""
FROM item_category WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY display_order, code",
            "uoms" =>
                @"SELECT code AS ""code"", name AS ""name"", allow_decimals AS ""allowDecimals"", decimals AS ""decimals"", is_active AS ""active""
FROM uom WHERE NOT is_deleted ORDER BY code",
            "departments" =>
                @"SELECT code AS ""code"", name AS ""name"", is_active AS ""active""
FROM department WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "designations" =>
                @"SELECT code AS ""code"", title AS ""name"", COALESCE(department, '') AS ""department"",
       COALESCE(grade, '') AS ""grade"", salary_min AS ""salaryMin"", salary_max AS ""salaryMax"", is_active AS ""active""
FROM designation WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "cost-centers" =>
                @"SELECT code AS ""code"", name AS ""name"", is_active AS ""active""
FROM cost_center WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "job-centers" =>
                @"SELECT code AS ""code"", name AS ""name"", is_active AS ""active""
FROM job_center WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "project-centers" =>
                @"SELECT code AS ""code"", name AS ""name"", is_active AS ""active""
FROM project_center WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "payment-terms" =>
                @"SELECT code AS ""code"", name AS ""name"", days AS ""days"", is_default AS ""default"", is_active AS ""active""
FROM payment_term WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY days, code",
            _ => "",
        };
        // The empty string is the marker for an unmatched key. Any new entity needs its own
        // non-empty arm in the switch above, or it will be rejected here.
        if (sql == "")
        {
            return ApiErrors.Validation("unsupported master entity.");
        }
        // The connection is opened only after the key has been validated, so a bad entity costs no
        // database round trip.
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync(new CommandDefinition(
            sql, new { CompanyId = companyId }, cancellationToken: ct));
        // Column aliases are quoted camelCase, so the listed field names keep that casing.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    // Pending sales/purchase orders, one row per order line with its open
    // balance, limited to the signed-in user's branches.
    public static async Task<IResult> PendingOrdersAsync(
        string? side, string? lpo, string? party, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Side, LPO and party are optional filters; each one left blank widens the report.
        if (ApiErrors.FeatureGate(ent, Feature.Masters) is { } gate)
        {
            return gate;
        }
        // Side is upper-cased before the check, so "sales" is accepted. Any value other than SALES
        // or PURCHASE is rejected, while null means both sides.
        var sideFilter = string.IsNullOrWhiteSpace(side) ? null : side.Trim().ToUpperInvariant();
        if (sideFilter is not (null or "SALES" or "PURCHASE"))
        {
            return ApiErrors.Validation("side must be SALES or PURCHASE.");
        }
        // The LPO text is wrapped in % for a substring match. ILIKE makes it case-insensitive, and
        // it is tested against both lpo_no and location, so one search term finds either.
        var lpoFilter = string.IsNullOrWhiteSpace(lpo) ? null : "%" + lpo.Trim() + "%";
        // The party code is upper-cased here and compared with UPPER(p.code), which makes the
        // match case-insensitive but still exact.
        var partyFilter = string.IsNullOrWhiteSpace(party) ? null : party.Trim().ToUpperInvariant();
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // This report also takes its branches only from the request scope, since no explicit
        // branch is passed.
        var (codes, branchGate) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchGate is not null)
        {
            return branchGate;
        }
        // Only SO and PO docs in SUBMITTED or AMENDED status are read. Lines are grouped per doc
        // and per item plus effective description, so two lines of the same item with the same
        // text on one order become one row. Quantities are multiplied by factor into base units.
        // The processed quantity is capped at the ordered quantity, and the balance never goes
        // below zero. Example: qty 10, consumed 12, factor 6 gives ordered 60, processed 60 and
        // balance 0, and the row is dropped by balance_qty > 0. Balance value is prorated: ordered
        // value 1000 over 120 base units with 30 outstanding gives 250. A zero ordered quantity
        // yields a balance value of 0 instead of a division error.
        var rows = await conn.QueryAsync<PendingOrderRowDto>(new CommandDefinition(
            @"WITH source AS (
  SELECT d.id AS doc_id,
         CASE WHEN d.doc_type = 'SO' THEN 'SALES' ELSE 'PURCHASE' END AS side,
         d.doc_no, d.doc_date::text AS doc_date, d.due_date::text AS due_date,
         p.code AS party_code, p.name AS party_name,
         d.lpo_no, d.lpo_date::text AS lpo_date, d.location, l.item_id,
         COALESCE(i.code, '') AS item_code,
         COALESCE(l.description, i.name, '') AS item_name,
         SUM(l.qty * l.factor) AS ordered_qty,
         -- consumed_qty is in the LINE's own unit, exactly like qty (the engine
         -- compares them directly), so both are scaled by factor to base units here.
         SUM(LEAST(l.consumed_qty, l.qty) * l.factor) AS processed_qty,
         SUM(GREATEST(l.qty - l.consumed_qty, 0) * l.factor) AS balance_qty,
         SUM(l.line_total) AS ordered_value
  FROM doc d
  JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
  LEFT JOIN item i ON i.id = l.item_id
  LEFT JOIN party p ON p.id = d.party_id
  WHERE d.company_id = @CompanyId
    AND d.doc_type IN ('SO', 'PO')
    AND d.status IN ('SUBMITTED', 'AMENDED')
    AND NOT d.is_deleted
    AND (@Side IS NULL OR (CASE WHEN d.doc_type = 'SO' THEN 'SALES' ELSE 'PURCHASE' END) = @Side)
    AND (@Lpo IS NULL OR d.lpo_no ILIKE @Lpo OR d.location ILIKE @Lpo)
    AND (@Party IS NULL OR UPPER(p.code) = @Party)
    AND (@BranchCodes::text[] IS NULL
         OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
  GROUP BY d.id, d.doc_type, d.doc_no, d.doc_date, d.due_date, p.code, p.name,
           d.lpo_no, d.lpo_date, d.location,
           l.item_id, i.code, COALESCE(l.description, i.name, '')
),
balanced AS (
  SELECT s.side, s.doc_no, s.doc_date, s.due_date, s.party_code, s.party_name,
         s.lpo_no, s.lpo_date, s.location,
         s.item_code, s.item_name, s.ordered_qty,
         s.processed_qty,
         s.balance_qty,
         s.ordered_value,
         CASE WHEN s.ordered_qty = 0 THEN 0
              ELSE s.ordered_value * s.balance_qty / s.ordered_qty
         END AS balance_value
  FROM source s
)
SELECT side AS Side, doc_no AS DocNo, doc_date AS Date, due_date AS DueDate,
       party_name AS PartyName, party_code AS PartyCode,
       lpo_no AS LpoNo, lpo_date AS LpoDate, location AS Location,
       item_code AS ItemCode, item_name AS ItemName,
       ordered_qty AS OrderedQty, processed_qty AS ProcessedQty, balance_qty AS BalanceQty,
       ordered_value AS OrderedValue, balance_value AS BalanceValue,
       CASE WHEN balance_qty <= 0 THEN 'Closed' ELSE 'Pending' END AS Status
FROM balanced
WHERE balance_qty > 0
ORDER BY due_date NULLS LAST, doc_date, doc_no, item_code",
            new { CompanyId = companyId, Side = sideFilter, Lpo = lpoFilter, Party = partyFilter,
                  BranchCodes = codes },
            cancellationToken: ct));
        // Dapper maps each column alias to the PendingOrderRowDto property of the same name. The
        // list is returned directly, not inside a rows wrapper.
        return Results.Ok(rows.AsList());
    }

    // Open invoices as of a date, one row per invoice. Outstanding is the
    // invoice's own receivable/payable GL less the GL entries posted against it.
    public static async Task<IResult> OutstandingBillwiseAsync(
        string? kind, string? asOf, string? party, string? branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Bill-wise outstanding shares the tax entitlement with the payroll report.
        if (ApiErrors.FeatureGate(ent, Feature.Tax) is { } gate)
        {
            return gate;
        }
        // Kind is required. A null kind leaves side null, which fails the pattern and gets the
        // validation error.
        var side = kind?.Trim().ToUpperInvariant();
        if (side is not ("AR" or "AP"))
        {
            return ApiErrors.Validation("kind must be 'AR' or 'AP'.");
        }
        // The company's local date is fetched before parsing, and TryDate receives it together
        // with the raw asOf text.
        var today = await LocalTodayAsync(db, scope, ct);
        if (!TryDate(asOf, today, out var asOfDate))
        {
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        }
        // The party filter works as in the pending-orders report: trimmed, upper-cased, and exact
        // against UPPER(p.code).
        var partyFilter = string.IsNullOrWhiteSpace(party) ? null : party.Trim().ToUpperInvariant();
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Unlike the other reports, the caller's branch argument is passed on here, so the helper
        // may narrow or refuse it against the request's scope.
        var (codes, branchGate) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchGate is not null)
        {
            return branchGate;
        }

        // Both kinds: bucket by days since the due date, fall back to the
        // invoice date when due is null.
        var sql = side == "AR"
            ? @"SELECT d.doc_no AS ""docNo"", d.doc_date::text AS ""date"", d.due_date::text AS ""dueDate"",
       p.name AS ""partyName"", COALESCE(p.code,'') AS ""partyCode"",
       COALESCE(br.code,'') AS ""branchCode"",
       d.grand_total AS ""grandTotal"", (d.grand_total - t.outstanding) AS ""received"",
       t.outstanding AS ""balance"",
       GREATEST(@AsOf::date - COALESCE(d.due_date, d.doc_date), 0) AS ""daysOverdue"",
       CASE WHEN (@AsOf::date - COALESCE(d.due_date, d.doc_date)) <= 30 THEN '0-30'
            WHEN (@AsOf::date - COALESCE(d.due_date, d.doc_date)) <= 60 THEN '31-60'
            WHEN (@AsOf::date - COALESCE(d.due_date, d.doc_date)) <= 90 THEN '61-90'
            ELSE '90+' END AS ""bucket"",
       d.lpo_no AS ""lpoNo"", d.lpo_date::text AS ""lpoDate"", d.notes AS ""remarks""
FROM doc d
JOIN party p ON p.id = d.party_id
LEFT JOIN branch br ON br.id = d.branch_id
CROSS JOIN LATERAL (
    SELECT COALESCE((SELECT SUM(g0.debit - g0.credit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Receivable' AND NOT g0.is_deleted), 0) - COALESCE((
        SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
        WHERE g.against_doc_id = d.id AND a.account_type = 'Receivable' AND NOT g.is_deleted
          AND NOT EXISTS (SELECT 1 FROM doc pd WHERE pd.id = g.doc_id AND pd.doc_date > @AsOf::date)), 0) AS outstanding
) t
WHERE d.company_id = @CompanyId AND d.doc_type = 'SI' AND d.party_id IS NOT NULL
  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
  AND d.doc_date <= @AsOf::date
  AND (@Party IS NULL OR UPPER(p.code) = @Party)
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
  AND t.outstanding > 0.005
ORDER BY p.name, d.doc_date, d.doc_no"
            : @"SELECT d.doc_no AS ""docNo"", d.doc_date::text AS ""date"", d.due_date::text AS ""dueDate"",
       p.name AS ""partyName"", COALESCE(p.code,'') AS ""partyCode"",
       COALESCE(br.code,'') AS ""branchCode"",
       d.grand_total AS ""grandTotal"", (d.grand_total - t.outstanding) AS ""paid"",
       t.outstanding AS ""balance"",
       GREATEST(@AsOf::date - COALESCE(d.due_date, d.doc_date), 0) AS ""daysOverdue"",
       CASE WHEN (@AsOf::date - COALESCE(d.due_date, d.doc_date)) <= 30 THEN '0-30'
            WHEN (@AsOf::date - COALESCE(d.due_date, d.doc_date)) <= 60 THEN '31-60'
            WHEN (@AsOf::date - COALESCE(d.due_date, d.doc_date)) <= 90 THEN '61-90'
            ELSE '90+' END AS ""bucket"",
       d.lpo_no AS ""lpoNo"", d.lpo_date::text AS ""lpoDate"", d.notes AS ""remarks"",
       NULLIF(d.extra->>'supplierInvoiceNo','') AS ""reference""
FROM doc d
JOIN party p ON p.id = d.party_id
LEFT JOIN branch br ON br.id = d.branch_id
CROSS JOIN LATERAL (
    SELECT COALESCE((SELECT SUM(g0.credit - g0.debit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Payable' AND NOT g0.is_deleted), 0) - COALESCE((
        SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
        WHERE g.against_doc_id = d.id AND a.account_type = 'Payable' AND NOT g.is_deleted
          AND NOT EXISTS (SELECT 1 FROM doc pd WHERE pd.id = g.doc_id AND pd.doc_date > @AsOf::date)), 0) AS outstanding
) t
WHERE d.company_id = @CompanyId AND d.doc_type = 'PI' AND d.party_id IS NOT NULL
  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
  AND d.doc_date <= @AsOf::date
  AND (@Party IS NULL OR UPPER(p.code) = @Party)
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
  AND t.outstanding > 0.005
ORDER BY p.name, d.doc_date, d.doc_no";
        // AR reads SI docs against Receivable accounts, and AP reads PI docs against Payable
        // accounts with the signs reversed. Outstanding is the invoice's own entries on those
        // accounts minus the entries posted against it, counting a settlement only when its doc is
        // not dated after asOf. Example: an invoice posts a 1000 receivable debit. A 400 receipt
        // dated before asOf and a 600 receipt dated after it leave outstanding 600 and received
        // 400. Balances of 0.005 or less are treated as settled. Days overdue count from the due
        // date, or from the doc date when there is none, floored at 0. Not-yet-due invoices fall
        // in '0-30', and 45 days lands in '31-60'.
        var rows = await conn.QueryAsync(new CommandDefinition(sql,
            new { CompanyId = companyId, AsOf = Iso(asOfDate), Party = partyFilter, BranchCodes = codes },
            cancellationToken: ct));
        // The AP branch adds a reference column taken from the supplier invoice number, with empty
        // text turned into null. It names the settled amount "paid" where AR names it "received".
        return Results.Ok(new { rows = ReportRows(rows) });
    }
}
