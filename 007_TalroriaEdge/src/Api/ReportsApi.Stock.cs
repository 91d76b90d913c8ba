/*
 * Reports stock on hand for each stock item and warehouse of the current company by summing
 * stock_ledger rows, after a feature check. If either asOf or from is given, it builds a dated
 * movement report ending at asOf. Otherwise it returns current balances from all undeleted ledger
 * rows. Both paths limit warehouses to the branch codes from EffectiveBranchCodesAsync, where a
 * null array means no branch filter. Each row carries the item's latest moving-average cost, or 0
 * if there is none; all-zero rows are dropped, and rows are ordered by item code, then warehouse
 * code.
 */
using Dapper;
using Npgsql;
using Talroria.Edge;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    public static async Task<IResult> StockAsync(Talroria.Contracts.IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? asOf = null, string? from = null)
    {
        // The feature gate runs before any database work, and its denial result is returned
        // unchanged.
        if (ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.StockValue) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        // Either parameter alone selects the dated report, and the missing bound takes a fallback.
        if (!string.IsNullOrWhiteSpace(asOf) || !string.IsNullOrWhiteSpace(from))
        {
            // DateOnly.MinValue is the fallback for from, so with only asOf given, opening holds
            // only opening-stock documents and every other dated row counts as inward or outward.
            if (!TryDate(from, DateOnly.MinValue, out var fromDate))
                return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
            // The local date is read only on this path, as the fallback for asOf.
            var today = await LocalTodayAsync(db, scope, ct);
            if (!TryDate(asOf, today, out var asOfDate))
                return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
            await using var movementConn = await db.OpenConnectionAsync(ct);
            var (movementCodes, movementDenial) = await EffectiveBranchCodesAsync(movementConn, companyId, scope, null, ct);
            // A non-null denial ends the request before the ledger is queried.
            if (movementDenial != null) return movementDenial;
            // Opening covers rows dated before From plus opening-stock documents of any date,
            // while inward and outward cover only other rows from From through AsOf inclusive.
            // Closing sums every row up to AsOf, so closing quantity equals opening plus inward
            // minus outward: for example, 10 + 5 − 3 = 12. latest_cost keeps one row per item,
            // across all warehouses, with the latest posted_at, and row_version breaks ties.
            var movementRows = await movementConn.QueryAsync(
                $"""
                WITH movements AS (
                    SELECT s.item_id, s.warehouse_id,
                           SUM(CASE WHEN d.doc_date < @From::date OR {OpeningStock.IsOpeningSql("d")} THEN s.qty_in - s.qty_out ELSE 0 END) AS opening_qty,
                           SUM(CASE WHEN d.doc_date < @From::date OR {OpeningStock.IsOpeningSql("d")} THEN s.value_delta ELSE 0 END)        AS opening_value,
                           SUM(CASE WHEN d.doc_date BETWEEN @From::date AND @AsOf::date AND NOT {OpeningStock.IsOpeningSql("d")} THEN s.qty_in  ELSE 0 END) AS inward_qty,
                           SUM(CASE WHEN d.doc_date BETWEEN @From::date AND @AsOf::date AND NOT {OpeningStock.IsOpeningSql("d")} THEN s.qty_out ELSE 0 END) AS outward_qty,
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
                JOIN item i      ON i.id = m.item_id AND i.item_type = 'STOCK'
                JOIN warehouse w ON w.id = m.warehouse_id
                LEFT JOIN latest_cost lc ON lc.item_id = m.item_id
                WHERE (@BranchCodes::text[] IS NULL
                       OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                  AND (m.opening_qty <> 0 OR m.opening_value <> 0 OR m.inward_qty <> 0
                       OR m.outward_qty <> 0 OR m.closing_qty <> 0 OR m.closing_value <> 0)
                ORDER BY i.code, w.code
                """, new { CompanyId = companyId, From = Iso(fromDate), AsOf = Iso(asOfDate), BranchCodes = movementCodes },
                cancellationToken: ct);
            // The dated rows are wrapped in an object under rows, unlike the undated path, which
            // returns a bare list.
            return Results.Ok(new { rows = ReportRows(movementRows) });
        }
        await using var conn = await db.OpenConnectionAsync(ct);
        var (codes, denial) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (denial != null) return denial;
        // With no join to doc, this sums every undeleted ledger row regardless of document date or
        // document deletion. Dapper maps the column aliases onto StockBalanceDto properties by
        // name.
        var rows = (await conn.QueryAsync<Talroria.Contracts.StockBalanceDto>(
            """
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
            JOIN item i      ON i.id = b.item_id AND i.item_type = 'STOCK'
            JOIN warehouse w ON w.id = b.warehouse_id
            LEFT JOIN latest_cost lc ON lc.item_id = b.item_id
            WHERE (@BranchCodes::text[] IS NULL
                   OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
              AND (b.balance_qty <> 0 OR b.balance_value <> 0)
            ORDER BY i.code, w.code
            """, new { CompanyId = companyId, BranchCodes = codes },
            cancellationToken: ct)).AsList();
        return Results.Ok(rows);
    }
}
