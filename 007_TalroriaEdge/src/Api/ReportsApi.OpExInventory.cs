/*
 * Serves an inventory report for the caller's company from the stock ledger, but only when the
 * inventory mirror feature is enabled. If either date parameter is present, it returns a movement
 * report for each item and warehouse: the opening balance before the start date, the inward and
 * outward quantities within the range, the closing balance up to the end date, and the item's
 * latest moving-average cost. Without dates, it returns current balances with the same cost. Both
 * paths first resolve the effective branch codes on the opened connection, filter warehouses by
 * them, and drop rows whose figures are all zero.
 */
using Dapper;
using Npgsql;
using Microsoft.AspNetCore.Http;
using Talroria.Contracts;
using Talroria.Edge;
namespace Talroria.Edge.Api;


static partial class ReportsApi
{
    public static async Task<IResult?> OpExInventoryAsync(string? asOf, string? from, IEntitlements ent, RequestScope scope, NpgsqlDataSource db, CancellationToken ct)
    {
        // The feature check runs before any database work, and a non-null gate result becomes the
        // response unchanged.
        if (ApiErrors.FeatureGate(ent, Feature.InventoryMirror) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);

        DateOnly fromDate, toDate;
        // Supplying either date selects the dated movement report, and each date is then parsed by
        // TryDate with its own fallback value.
        if (!string.IsNullOrWhiteSpace(asOf) || !string.IsNullOrWhiteSpace(from))
        {
            // The fallback for from is DateOnly.MinValue, so no document falls before it: the
            // opening columns come out zero and the whole history up to asOf counts as inward or
            // outward.
            if (!TryDate(from, DateOnly.MinValue, out fromDate))
                return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
            // The company's local today is looked up only on this branch and serves as the asOf
            // fallback.
            if (!TryDate(asOf, await LocalTodayAsync(db, scope, ct), out toDate))
                return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");

            await using var conn = await db.OpenConnectionAsync(ct);
            // A non-null error result from the branch lookup is returned as the response, and a
            // null codes array makes the SQL branch filter let every warehouse through.
            if (await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct) is var (codes, codesResult)
                && codesResult is not null) return codesResult;
            // Rows before from feed the opening columns, rows from from to asOf inclusive feed
            // inward and outward, and every row up to asOf feeds closing. For example, with from
            // on the 10th and asOf on the 20th, a row dated the 5th adds to opening and closing,
            // while a row dated the 15th adds to inward or outward and to closing. The latest cost
            // per item, across all warehouses, is taken from the row with the newest posted_at,
            // with row_version breaking ties, or 0 if there is none.
            var rows = await conn.QueryAsync(
                new CommandDefinition("""
                    WITH movements AS (
                        SELECT s.item_id, s.warehouse_id,
                               SUM(CASE WHEN d.doc_date < @From::date THEN s.qty_in - s.qty_out ELSE 0 END) AS opening_qty,
                               SUM(CASE WHEN d.doc_date < @From::date THEN s.value_delta ELSE 0 END)        AS opening_value,
                               SUM(CASE WHEN d.doc_date BETWEEN @From::date AND @AsOf::date THEN s.qty_in  ELSE 0 END) AS inward_qty,
                               SUM(CASE WHEN d.doc_date BETWEEN @From::date AND @AsOf::date THEN s.qty_out ELSE 0 END) AS outward_qty,
                               SUM(s.qty_in - s.qty_out) AS closing_qty,
                               SUM(s.value_delta)        AS closing_value
                        FROM stock_ledger s
                        JOIN doc d ON d.id = s.doc_id AND NOT d.is_deleted
                        WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND d.doc_date <= @AsOf::date
                        GROUP BY s.item_id, s.warehouse_id
                    ),
                    latest_cost AS (
                        SELECT DISTINCT ON (s.item_id) s.item_id, s.mavg_after
                        FROM stock_ledger s
                        JOIN doc d ON d.id = s.doc_id AND NOT d.is_deleted
                        WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND d.doc_date <= @AsOf::date
                        ORDER BY s.item_id, s.posted_at DESC, s.row_version DESC
                    )
                    SELECT i.code AS "itemCode", i.name AS "itemName", w.code AS "warehouseCode",
                           m.opening_qty AS "openingQty", m.opening_value AS "openingValue",
                           m.inward_qty AS "inwardQty", m.outward_qty AS "outwardQty",
                           m.closing_qty AS "closingQty", m.closing_value AS "closingValue",
                           COALESCE(lc.mavg_after, 0) AS "mavg"
                    FROM movements m
                    JOIN item i      ON i.id = m.item_id
                    JOIN warehouse w ON w.id = m.warehouse_id
                    LEFT JOIN latest_cost lc ON lc.item_id = m.item_id
                    WHERE (@BranchCodes::text[] IS NULL
                           OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                      AND (m.opening_qty <> 0 OR m.opening_value <> 0 OR m.inward_qty <> 0
                           OR m.outward_qty <> 0 OR m.closing_qty <> 0 OR m.closing_value <> 0)
                    ORDER BY i.code, w.code
                    """,
                    new { CompanyId = companyId, From = Iso(fromDate), AsOf = Iso(toDate), BranchCodes = codes }, cancellationToken: ct));
            // These rows are untyped, with quoted camelCase aliases, and they are passed through
            // ReportRows and wrapped in a rows object, unlike the bare list the other branch
            // returns.
            return Results.Ok(new { rows = ReportRows(rows) });
        }
        else
        {
            // The undated report has no date bound and reads only stock_ledger's own deletion
            // flag, without joining doc.
            await using var conn = await db.OpenConnectionAsync(ct);
            if (await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct) is var (codes, codesResult)
                && codesResult is not null) return codesResult;
            // The unquoted aliases map onto StockBalanceDto members by name.
            var rows = await conn.QueryAsync<StockBalanceDto>(
                new CommandDefinition("""
                    WITH balances AS (
                        SELECT s.item_id, s.warehouse_id,
                               SUM(s.qty_in - s.qty_out) AS balance_qty,
                               SUM(s.value_delta) AS balance_value
                        FROM stock_ledger s
                        WHERE s.company_id = @CompanyId AND NOT s.is_deleted
                        GROUP BY s.item_id, s.warehouse_id
                    ),
                    latest_cost AS (
                        SELECT DISTINCT ON (s.item_id)
                               s.item_id, s.mavg_after
                        FROM stock_ledger s
                        WHERE s.company_id = @CompanyId AND NOT s.is_deleted
                        ORDER BY s.item_id, s.posted_at DESC, s.row_version DESC
                    )
                    SELECT i.code AS ItemCode, i.name AS ItemName, w.code AS WarehouseCode,
                           b.balance_qty AS BalanceQty, b.balance_value AS BalanceValue,
                           COALESCE(lc.mavg_after, 0) AS Mavg
                    FROM balances b
                    JOIN item i      ON i.id = b.item_id
                    JOIN warehouse w ON w.id = b.warehouse_id
                    LEFT JOIN latest_cost lc ON lc.item_id = b.item_id
                    WHERE (@BranchCodes::text[] IS NULL
                           OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                      AND (b.balance_qty <> 0 OR b.balance_value <> 0)
                    ORDER BY i.code, w.code
                    """,
                    new { CompanyId = companyId, BranchCodes = codes }, cancellationToken: ct));

            return Results.Ok(rows.AsList());
        }
    }
}
