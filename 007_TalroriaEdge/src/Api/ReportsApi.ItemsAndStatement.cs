/*
 * Serves four read-only report endpoints, each running one or two PostgreSQL queries through
 * Dapper on a single pooled connection and returning JSON of the form { rows }. Every handler
 * follows the same order: check the tier gate, validate and normalise the query values, resolve
 * the company id, open the connection, then resolve the user's effective branch codes. Only after
 * those steps does it query, always filtering by company and by those branch codes. The three
 * stock reports hand the Dapper rows to ReportRows. The account statement builds its own row list,
 * puts an opening-balance row first and passes the list through ShapeLedgerRowsAsync.
 */
namespace Talroria.Edge.Api;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;

using Talroria.Contracts;
using Talroria.Edge.Reports;

/// <summary>
/// /api/reports/* — the read-only business reports: reorder / low stock, item velocity (with Days of Cover), the
/// serial-unit register, and a customer/supplier account statement. Every report returns its rows (dotted camelCase
/// keys) wrapped as { rows }. Every report is scoped to the user's effective branch codes.
/// </summary>
internal static partial class ReportsApi
{
    /// <summary>
    /// GET /api/reports/reorder-list — every stock item whose balance in the warehouse is at or below its reorder_level, with
    /// the last saved purchase's rate/supplier and the preferred supplier/price beside it. Each row: itemCode/itemName/
    /// warehouseCode/balanceQty/reorderLevel/reorderQty/lastSupplierName/lastRate/preferredSupplierName/preferredSupplierPrice.
    /// Entitled to: Advanced. Query: warehouse, search.
    /// </summary>
    public static async Task<IResult> ReorderAsync(
        string? warehouse, string? search,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Advanced tier.
        if (ApiErrors.FeatureGate(ent, Feature.Advanced) is { } gated) return gated;

        // A blank or whitespace value becomes null, which turns the warehouse predicate off in the
        // SQL. Otherwise the value is trimmed and upper-cased before the SQL compares it with
        // w.code by plain equality, so " wh1 " and "WH1" both match a code stored as WH1.
        var warehouseFilter = string.IsNullOrWhiteSpace(warehouse) ? null : warehouse!.Trim().ToUpperInvariant();
        // When @Search is not null, the SQL keeps an item only if every word in this array occurs
        // somewhere in the lower-cased item code and name joined by a space. A word that is
        // missing from both drops the row, so words combine as AND.
        string[] searchFilter = WordQuery.WordsParam(search);

        // The company id is fetched before the connection opens, and it is bound into every
        // company_id and branch lookup in the query.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The branch lookup has to run on the open connection before the report query. The null
        // fourth argument is passed the same way by all four reports here.
        var (branchCodes, scopeErr) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        // A scope error returns before any report SQL runs. Otherwise branchCodes is either null,
        // which leaves @BranchCodes::text[] IS NULL true so no branch limit applies, or the list
        // of codes that the SQL matches against branch.code.
        if (scopeErr != null) return scopeErr;

        // warehouse scope: the warehouse's OWN ledger balance (balance_qty on a ledger row is item-wide — a warehouse's
        // stock is its summed qty_in-qty_out). Warehouse and limited-user branch scope intersect.
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT i.code AS "itemCode", i.name AS "itemName", w.code AS "warehouseCode",
                   bal.balance_qty AS "balanceQty", i.reorder_level AS "reorderLevel",
                   i.reorder_qty AS "reorderQty",
                   COALESCE(last.party_name, '') AS "lastSupplierName", COALESCE(last.rate, 0) AS "lastRate",
                   COALESCE(pref.name, '') AS "preferredSupplierName", pref.price AS "preferredSupplierPrice"
            FROM (
                -- the warehouse's OWN balance: balance_qty on the ledger row is item-wide (see StockStatusAsync)
                SELECT s.item_id, s.warehouse_id, SUM(s.qty_in - s.qty_out) AS balance_qty
                FROM stock_ledger s
                WHERE s.company_id = @CompanyId AND NOT s.is_deleted
                GROUP BY s.item_id, s.warehouse_id
            ) bal
            JOIN item i ON i.id = bal.item_id AND NOT i.is_deleted AND i.item_type = 'STOCK'
            JOIN warehouse w ON w.id = bal.warehouse_id
            LEFT JOIN LATERAL (
                SELECT p.name AS party_name, l.rate
                FROM doc_line l JOIN doc d ON d.id = l.doc_id LEFT JOIN party p ON p.id = d.party_id
                WHERE l.item_id = i.id AND d.company_id = @CompanyId AND d.doc_type IN ('PI', 'GRN')
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted AND NOT l.is_deleted
                ORDER BY d.doc_date DESC, d.doc_no DESC LIMIT 1
            ) last ON true
            LEFT JOIN LATERAL (
                -- w36: the supplier the owner marked preferred on the item master (Suppliers tab)
                SELECT pp.name, s.price FROM item_supplier s JOIN party pp ON pp.id = s.party_id
                WHERE s.item_id = i.id AND s.is_preferred AND NOT s.is_deleted AND NOT pp.is_deleted LIMIT 1
            ) pref ON true
            WHERE i.reorder_level IS NOT NULL AND bal.balance_qty <= i.reorder_level
              AND (@Warehouse IS NULL OR w.code = @Warehouse)
              AND (@BranchCodes::text[] IS NULL
                   OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
              AND (@Search::text[] IS NULL OR NOT EXISTS (SELECT 1 FROM unnest(@Search::text[]) AS ws(w) WHERE strpos(lower(concat_ws(' ', i.code, i.name)), ws.w) = 0))
            ORDER BY i.code, w.code
            """,
            new { CompanyId = companyId, Warehouse = warehouseFilter, Search = searchFilter, BranchCodes = branchCodes },
            cancellationToken: ct));

        // The SQL yields one row per item and warehouse pair whose summed qty_in - qty_out is at
        // or below a non-null reorder_level. An item that is low in two warehouses therefore
        // appears twice. With no saved PI or GRN the row shows an empty lastSupplierName and a
        // lastRate of 0. With no preferred supplier, preferredSupplierPrice stays null.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// GET /api/reports/item-velocity — one row per active stock item with movement in [from..to] or a balance, with the net
    /// quantity issued (SI/POS/DN, net of sales returns), the stock on hand and its value, Days of Cover (balance ÷ the
    /// period's daily-average sales; null when nothing was sold) and the last sale date. Entitled to: Advanced.
    /// Query (required): from, to. Also: warehouse.
    /// </summary>
    public static async Task<IResult> ItemVelocityAsync(
        string? from, string? to, string? warehouse,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Advanced tier (as ReorderAsync).
        if (ApiErrors.FeatureGate(ent, Feature.Advanced) is { } gated) return gated;

        // Unlike the serial register, both bounds are required here, because periodDays is derived
        // from them. A missing or malformed date returns a validation error before any database
        // work.
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        var warehouseFilter = string.IsNullOrWhiteSpace(warehouse) ? null : warehouse!.Trim().ToUpperInvariant();
        // The day count is inclusive: a from and to on the same day give 1, and a 30-day span
        // gives 30. Math.Max keeps it at least 1, so the SQL division by @PeriodDays::numeric
        // never divides by zero. Worked example: 60 sold over 30 days is 2 a day, and a balance of
        // 45 gives daysOfCover 45 / 2 = 22.5, rounded to one decimal.
        var periodDays = Math.Max(toDate.DayNumber - fromDate.DayNumber + 1, 1);

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Branch codes limit both the movement subquery and the balance subquery through the
        // warehouse's branch_id, so soldQty and balanceQty always describe the same set of
        // warehouses.
        var (branchCodes, scopeErr) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (scopeErr != null) return scopeErr;

        // "Sold" = net issue qty_out - qty_in across SI, POS, DN and SR in the period — an amend's reversal row cancels
        // the original row it replaces and a Sales Return nets the sale; the last-sold date ignores reversal rows.
        // Balance sums the in-scope warehouses' own ledger rows (balance_qty on a row is item-wide).
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT i.code AS "itemCode", i.name AS "itemName",
                   COALESCE(mv.sold_qty, 0) AS "soldQty", COALESCE(bal.balance_qty, 0) AS "balanceQty",
                   CASE WHEN COALESCE(mv.sold_qty, 0) <= 0 THEN NULL
                        ELSE ROUND(COALESCE(bal.balance_qty, 0) / (mv.sold_qty / @PeriodDays::numeric), 1)
                   END AS "daysOfCover",
                   mv.last_sold_on::text AS "lastSoldOn",
                   COALESCE(bal.balance_value, 0) AS "balanceValue",
                   COALESCE(@Warehouse, '') AS "warehouseCode"
            FROM item i
            LEFT JOIN (
                SELECT s.item_id,
                       -- net issue (qty_out - qty_in): an amend's reversal row cancels the original row it replaces, a return nets the sale,
                       -- and a Delivery Note counts (an invoice raised from it posts no stock of its own)
                       SUM(CASE WHEN d.doc_type IN ('SI', 'POS', 'DN', 'SR') THEN s.qty_out - s.qty_in ELSE 0 END) AS sold_qty,
                       MAX(CASE WHEN d.doc_type IN ('SI', 'POS', 'DN') AND NOT s.is_reversal THEN d.doc_date END) AS last_sold_on
                FROM stock_ledger s
                JOIN doc d ON d.id = s.doc_id
                JOIN warehouse w ON w.id = s.warehouse_id
                WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND NOT d.is_deleted
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_date BETWEEN @From::date AND @To::date
                  AND (@Warehouse IS NULL OR w.code = @Warehouse)
                  AND (@BranchCodes::text[] IS NULL
                       OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                GROUP BY s.item_id
            ) mv ON mv.item_id = i.id
            LEFT JOIN (
                -- Σ over the in-scope warehouses' own ledger rows (balance_qty/balance_value on a row are item-wide)
                SELECT s.item_id, SUM(s.qty_in - s.qty_out) AS balance_qty, SUM(s.value_delta) AS balance_value
                FROM stock_ledger s
                JOIN warehouse w ON w.id = s.warehouse_id
                WHERE s.company_id = @CompanyId AND NOT s.is_deleted
                  AND (@Warehouse IS NULL OR w.code = @Warehouse)
                  AND (@BranchCodes::text[] IS NULL
                       OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                GROUP BY s.item_id
            ) bal ON bal.item_id = i.id
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND i.item_type = 'STOCK'
              AND (mv.sold_qty IS NOT NULL OR bal.balance_qty IS NOT NULL)
            ORDER BY COALESCE(mv.sold_qty, 0) DESC, i.code
            """,
            new
            {
                CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), Warehouse = warehouseFilter,
                PeriodDays = periodDays, BranchCodes = branchCodes
            },
            cancellationToken: ct));

        // The SQL sorts rows by net sold quantity, highest first, then by code. Net sold can be
        // negative when returns exceed issues, and then daysOfCover is null, as it is at zero.
        // balanceQty and balanceValue sum the in-scope ledger rows with no date bound, so they are
        // not limited to the [from..to] window. warehouseCode only echoes the filter, or is empty
        // when no filter was given.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// GET /api/reports/serial-register — serial units, newest activity first. Each row: serialNo/itemCode/itemName/status/
    /// warehouseCode/inDocNo/outDocNo/ageDays/warrantyEnd — inDocNo/outDocNo are the doc that first received / last issued
    /// the unit (by doc_line.serial_nos); ageDays is days since the last movement (a no-history unit since its
    /// updated_at). Entitled to: Advanced. Query: status, from, to, warehouse, search.
    /// </summary>
    public static async Task<IResult> SerialRegisterAsync(
        string? status, string? from, string? to, string? warehouse, string? search,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Advanced tier (as ReorderAsync).
        if (ApiErrors.FeatureGate(ent, Feature.Advanced) is { } gated) return gated;

        // The status filter is upper-cased and compared with su.status by exact equality. A blank
        // value disables the filter.
        var statusFilter = string.IsNullOrWhiteSpace(status) ? null : status!.Trim().ToUpperInvariant();
        // Unlike TryRequiredDate, TryDate takes a fallback bound: DateOnly.MinValue here and
        // DateOnly.MaxValue for to, so the date window can be open on either side.
        if (!TryDate(from, DateOnly.MinValue, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(to, DateOnly.MaxValue, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        var warehouseFilter = string.IsNullOrWhiteSpace(warehouse) ? null : warehouse!.Trim().ToUpperInvariant();
        // Search words here are matched against the serial number as well as the item code and
        // name, with the same every-word rule as the reorder list.
        string[] searchFilter = WordQuery.WordsParam(search);

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, scopeErr) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (scopeErr != null) return scopeErr;

        // ageDays counts against the company's local today (not the DB server's)
        var today = await LocalTodayAsync(db, scope, ct);
        // ageDays subtracts an anchor date from @Today: the latest SI/DN/POS date if there is one,
        // else the earliest GRN/PI/ADJ/OST/IMR date, else su.updated_at's date. For example, a
        // unit last issued 12 days before today gets 12. The same anchor drives the from/to
        // window. Units with no document at all sort after the rest. A unit with no warehouse has
        // a null w.code and branch_id, so a warehouse filter or a branch list excludes it.
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT su.serial_no AS "serialNo", i.code AS "itemCode", i.name AS "itemName",
                   su.status AS "status", COALESCE(w.code, '') AS "warehouseCode",
                   COALESCE(inb.doc_no, '') AS "inDocNo", COALESCE(outb.doc_no, '') AS "outDocNo",
                   (@Today::date - COALESCE(outb.doc_date, inb.doc_date, su.updated_at::date)) AS "ageDays",
                   su.warranty_end::text AS "warrantyEnd"
            FROM serial_unit su
            JOIN item i ON i.id = su.item_id
            LEFT JOIN warehouse w ON w.id = su.warehouse_id
            LEFT JOIN LATERAL (
                SELECT d.doc_no, d.doc_date FROM doc_line l JOIN doc d ON d.id = l.doc_id
                WHERE su.serial_no = ANY(l.serial_nos) AND d.company_id = @CompanyId AND d.doc_type IN ('GRN', 'PI', 'ADJ', 'OST', 'IMR')
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
                ORDER BY d.doc_date ASC, d.doc_no ASC LIMIT 1
            ) inb ON true
            LEFT JOIN LATERAL (
                SELECT d.doc_no, d.doc_date FROM doc_line l JOIN doc d ON d.id = l.doc_id
                WHERE su.serial_no = ANY(l.serial_nos) AND d.company_id = @CompanyId AND d.doc_type IN ('SI', 'DN', 'POS')
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
                ORDER BY d.doc_date DESC, d.doc_no DESC LIMIT 1
            ) outb ON true
            WHERE su.company_id = @CompanyId AND NOT su.is_deleted
              AND (@Status IS NULL OR su.status = @Status)
              AND (@Warehouse IS NULL OR w.code = @Warehouse)
              AND (@BranchCodes::text[] IS NULL
                   OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
              AND (@Search::text[] IS NULL OR NOT EXISTS (SELECT 1 FROM unnest(@Search::text[]) AS ws(w) WHERE strpos(lower(concat_ws(' ', su.serial_no, i.code, i.name)), ws.w) = 0))
              AND COALESCE(outb.doc_date, inb.doc_date, su.updated_at::date) BETWEEN @From::date AND @To::date
            ORDER BY COALESCE(outb.doc_date, inb.doc_date) DESC NULLS LAST, su.serial_no
            """,
            new
            {
                CompanyId = companyId, Status = statusFilter, Warehouse = warehouseFilter,
                Search = searchFilter, From = Iso(fromDate), To = Iso(toDate),
                BranchCodes = branchCodes, Today = today.ToDateTime(TimeOnly.MinValue)
            },
            cancellationToken: ct));

        // Rows reach the caller in the SQL's order, by the most recent in or out document date and
        // then serial number, wrapped the same way as the other stock reports.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>
    /// GET /api/reports/account-statement — one customer or supplier account over [from..to]: the opening balance
    /// (net debit-credit before from) as a first running row, then each saved ledger row of the account in that window
    /// with a running balance from the opening. Each statement row: date/docNo/docType/partyName/narration/debit/credit/
    /// balance, plus glId/docId/postedAt/isReversal/accountId — every real voucher row carries its gl_entry id and doc id
    /// so the portal can open the source doc. accountId = the account code the statement was asked for.
    /// Query (required): account (code), from, to. Optional history — passed to AmendTrail.Wants (see ShapeLedgerRowsAsync).
    /// </summary>
    public static async Task<IResult> AccountStatementAsync(
        string? account, string? from, string? to,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        string? history = null)
    {
        // This report is gated on the Accounts feature, not Advanced, so a tier without Advanced
        // can still reach it.
        if (ApiErrors.FeatureGate(ent, Feature.Accounts) is { } gated) return gated;
        // The account is checked before the dates, so a request missing several values reports the
        // account first.
        if (string.IsNullOrWhiteSpace(account)) return ApiErrors.Validation("account is required.");
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // The code is trimmed and upper-cased, and both queries compare it with UPPER(a.code), so
        // the match ignores case: "ar-01" finds an account stored as AR-01.
        var accountCode = account!.Trim().ToUpperInvariant();

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The same branch list filters both the opening sum and the window rows, through
        // doc.branch_id rather than a warehouse. This keeps the opening row and the running
        // balances consistent with each other.
        var (branchCodes, scopeErr) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (scopeErr != null) return scopeErr;

        // a limited user's statement is the chosen branch's postings only (doc.branch_id) — voucher-scoped, so the
        // opening balance is too; null branchCodes (admin / branchScope:all) leaves both queries unfiltered
        var opening = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(g.debit - g.credit), 0) FROM gl_entry g
            JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND UPPER(a.code) = @Account
              AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date < @From::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            """,
            new { CompanyId = companyId, Account = accountCode, From = Iso(fromDate), BranchCodes = branchCodes },
            cancellationToken: ct));

        // ORDER BY leads with doc_date then doc_no, then doc_id/entry_no/row_version as the tie-break so rows sharing a
        // doc_no order deterministically; balance is a window running sum in that order
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT d.doc_date::text AS "date", d.doc_no AS "docNo", d.doc_type AS "docType",
                   COALESCE(p.name, '') AS "partyName", COALESCE(g.narration, '') AS "narration",
                   g.debit AS "debit", g.credit AS "credit",
                   @Opening + SUM(g.debit - g.credit) OVER (
                       ORDER BY d.doc_date, d.doc_no, d.id, g.entry_no, g.row_version
                   ) AS "balance",
                   g.id AS "glId", d.id AS "docId", g.posted_at AS "postedAt", g.is_reversal AS "isReversal", g.account_id AS "accountId"
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            LEFT JOIN party p ON p.id = g.party_id
            WHERE g.company_id = @CompanyId AND UPPER(a.code) = @Account
              AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            ORDER BY d.doc_date, d.doc_no, d.id, g.entry_no, g.row_version
            """,
            new { CompanyId = companyId, Account = accountCode, From = Iso(fromDate), To = Iso(toDate), Opening = opening, BranchCodes = branchCodes },
            cancellationToken: ct));

        // Untyped Dapper rows implement IDictionary<string, object>, so each row is cast to that
        // interface here to read it by column name.
        var list = rows.Cast<IDictionary<string, object?>>().ToList();

        // The opening row always comes first, even when the window has no postings, so an empty
        // period still returns a single row carrying the opening balance.
        var shaped = new List<Dictionary<string, object?>>
        {
            new()
            {
                // The opening's sign picks its column. An opening of 150 shows debit 150 and
                // credit 0. An opening of -80 shows debit 0 and credit 80. In both cases balance
                // carries the signed value, and the first real row's balance is that opening plus
                // its own debit minus credit.
                ["date"] = Iso(fromDate), ["docNo"] = "OB", ["docType"] = "", ["partyName"] = "",
                ["narration"] = "Opening balance",
                ["debit"] = opening > 0 ? opening : 0m, ["credit"] = opening < 0 ? -opening : 0m, ["balance"] = opening,
                // the opening row has no gl entry, no doc
                ["glId"] = null, ["docId"] = null, ["postedAt"] = null, ["isReversal"] = false, ["accountId"] = accountCode
            }
        };
        // Each Dapper row is copied into a fresh Dictionary so it can be changed alongside the
        // opening row. The SQL's accountId column holds g.account_id, and the loop below
        // overwrites it on every row, including the opening row, with the requested code.
        shaped.AddRange(list.Select(r => r.ToDictionary(kv => kv.Key, kv => kv.Value)));
        // every row reports the account code this statement was asked for
        foreach (var r in shaped)
            r["accountId"] = accountCode;

        // The whole list, opening row included, goes to ShapeLedgerRowsAsync together with the
        // flag that AmendTrail.Wants derives from the optional history value. The list it returns
        // replaces the original.
        shaped = await ShapeLedgerRowsAsync(conn, companyId, shaped, Reports.AmendTrail.Wants(history), ct);

        // The shaped dictionaries are returned as they are, without going through ReportRows as
        // the stock reports do, so their keys are the aliases written here and in the SQL.
        return Results.Ok(new { rows = shaped });
    }
}
