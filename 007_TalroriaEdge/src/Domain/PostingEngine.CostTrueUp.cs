/*
 * Keeps the cost true-up ledger in step when stock documents are returned or reversed.
 * TrueUpReturnValueAsync values a sales return from the open provisional slices of the origin sale
 * line and books RETURN rows against those slices. Before a document is reversed,
 * CostTrueUpBeforeReverseAsync collects the submitted CTU documents tied to it. It refuses if a
 * return hangs off their sales, and otherwise cancels each CTU through CancelCtuAsync. After the
 * reversal, CostTrueUpAfterReverseAsync writes offsetting rows so that the document's ledger rows
 * net to zero. All statements run on the caller's connection and transaction.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Returns the cost value of a returned quantity, or null when no origin sale line can be found
    /// or that line has no open quantity left.
    /// </summary>
    private async Task<decimal?> TrueUpReturnValueAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid? originLineId, Guid? originDocId, Guid itemId, decimal returnQty, IReadOnlyList<string>? returnedSerials, DateTime ts, Guid userId, CancellationToken ct)
    {
        var lineId = originLineId;
        // An explicit origin line takes precedence; otherwise the first live line on the origin
        // document for this item, by line_no, is used.
        if (lineId is null && originDocId is Guid d)
            lineId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM doc_line WHERE doc_id = @Origin AND item_id = @ItemId AND NOT is_deleted ORDER BY line_no LIMIT 1",
                new { Origin = d, ItemId = itemId }, transaction: tx, cancellationToken: ct));
        if (lineId is null) return null;

        // Serial numbers are trimmed and upper-cased and then matched against upper(serial_no), so
        // the lookup ignores case. Unmatched numbers simply yield no id.
        var serialIds = returnedSerials is { Count: > 0 }
            ? (await conn.QueryAsync<Guid>(new CommandDefinition(
                "SELECT id FROM serial_unit WHERE company_id = @C AND upper(serial_no) = ANY(@S) AND NOT is_deleted",
                new { C = doc.CompanyId, S = returnedSerials.Select(s => s.Trim().ToUpperInvariant()).ToArray() },
                transaction: tx, cancellationToken: ct))).ToArray()
            : Array.Empty<Guid>();

        // Open slices are the ledger rows for the sale line, netted per warehouse and serial unit,
        // that still have positive quantity. Slices for the returned serial units sort first, so
        // they are consumed before the others.
        var open = (await conn.QueryAsync<OpenSlice>(new CommandDefinition(
            """
            SELECT sale_doc_line_id AS SaleDocLineId, sale_doc_id AS SaleDocId, item_id AS ItemId, warehouse_id AS WarehouseId,
                   serial_unit_id AS SerialUnitId, SUM(qty_delta) AS OpenQty, SUM(prov_value_delta) AS OpenProv,
                   MAX(prov_rate) AS ProvRate, MAX(line_base_qty) AS LineBaseQty
            FROM cost_trueup_ledger WHERE sale_doc_line_id = @LineId AND NOT is_deleted
            GROUP BY sale_doc_line_id, sale_doc_id, item_id, warehouse_id, serial_unit_id
            HAVING SUM(qty_delta) > 0
            ORDER BY COALESCE(serial_unit_id = ANY(@Units), false) DESC, serial_unit_id NULLS FIRST
            """, new { LineId = lineId, Units = serialIds }, transaction: tx, cancellationToken: ct))).AsList();
        if (open.Count == 0) return null;

        var hdrCost = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "SELECT cost_at_post FROM doc_line WHERE id = @LineId", new { LineId = lineId }, transaction: tx, cancellationToken: ct)) ?? 0m;
        // restRate prices quantity beyond the open slices at whatever value the line still holds
        // outside them. Example: cost_at_post 10, line base 5, open slices of 3 units holding 36
        // give (Round4(10*5) - 36) / (5 - 3) = 7. When nothing lies outside the slices, the posted
        // cost is used instead.
        var lineBase = open.Max(o => o.LineBaseQty);
        var totalOpen = open.Sum(o => o.OpenQty);
        var totalOpenProv = open.Sum(o => o.OpenProv);
        var restRate = lineBase > totalOpen ? MoneyMath.Round4((MoneyMath.Round4(hdrCost * lineBase) - totalOpenProv) / (lineBase - totalOpen)) : hdrCost;

        // Slices are consumed in query order until the return quantity is used up.
        var left = returnQty;
        decimal value = 0m;
        foreach (var row in open)
        {
            if (left <= 0) break;
            var take = Math.Min(row.OpenQty, left);
            // A fully taken slice gives up its whole provisional value, so no rounding remainder
            // is left behind. A partial take is prorated; for example, 1 of 3 units holding 36
            // gives 12.
            var prov = take >= row.OpenQty ? row.OpenProv : MoneyMath.Round4(row.OpenProv * take / row.OpenQty);
            // The RETURN row cancels the taken quantity and value with zero cost effect and
            // carries this return document's id.
            await InsertTrueUpRowAsync(conn, tx, doc.CompanyId, "RETURN", row.ItemId, row.WarehouseId,
                row.SaleDocId, row.SaleDocLineId, null, null,
                null, doc.Id, row.SerialUnitId, -take, row.ProvRate, null, -prov, null, 0m, row.LineBaseQty, false, ts, userId, ct);
            value += prov;
            left -= take;
        }
        // With the example above, a return of 4 takes 3 units for 36 and values the last unit at
        // 7, for a total of 43.
        if (left > 0) value += MoneyMath.Round4(left * restRate);
        return value;
    }
    /// <summary>
    /// Applies only to receipt-like types (GRN, PI, ADJ, OST) and sale-like types (SI, POS, DN,
    /// ADJ). ADJ takes both paths.
    /// </summary>
    private async Task CostTrueUpBeforeReverseAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid userId, DateTime ts,
                                              Dictionary<Guid, CostingEngine.ItemBalance> balances, CancellationToken ct)
    {
        if (doc.DocType is not ("GRN" or "ADJ" or "OST" or "POS" or "PI" or "SI" or "DN")) return;
        var ctus = new List<(Guid Id, string DocNo, DateTime DocDate)>();
        // For receipts, the CTUs are those that reference this document directly, newest posting
        // first.
        if (doc.DocType is "GRN" or "PI" or "ADJ" or "OST")
            ctus.AddRange(await conn.QueryAsync<(Guid Id, string DocNo, DateTime DocDate)>(new CommandDefinition(
                """
                SELECT id AS Id, doc_no AS DocNo, doc_date AS DocDate FROM doc
                WHERE company_id = @CompanyId AND doc_type = 'CTU' AND ref_doc_id = @DocId AND status = 'SUBMITTED' AND NOT is_deleted
                ORDER BY posted_at DESC, doc_no DESC
                """, new { CompanyId = doc.CompanyId, DocId = doc.Id }, transaction: tx, cancellationToken: ct)));
        // For sales, the CTUs are those whose SETTLE rows settle this sale. posted_at is in the
        // select list because PostgreSQL requires ORDER BY expressions to appear in the select
        // list of a SELECT DISTINCT. CTUs already found on the receipt path are skipped.
        if (doc.DocType is "SI" or "POS" or "DN" or "ADJ")
            foreach (var c in await conn.QueryAsync<(Guid Id, string DocNo, DateTime DocDate)>(new CommandDefinition(
                 """
                 SELECT DISTINCT c.id AS Id, c.doc_no AS DocNo, c.doc_date AS DocDate, c.posted_at FROM doc c
                 JOIN cost_trueup_ledger t ON t.ctu_doc_id = c.id
                 WHERE c.company_id = @CompanyId AND c.doc_type = 'CTU' AND c.status = 'SUBMITTED' AND NOT c.is_deleted
                   AND t.sale_doc_id = @DocId AND t.kind = 'SETTLE'
                 ORDER BY c.posted_at DESC, c.doc_no DESC
                 """, new { CompanyId = doc.CompanyId, DocId = doc.Id }, transaction: tx, cancellationToken: ct)))
                if (!ctus.Any(x => x.Id == c.Id)) ctus.Add(c);
        if (ctus.Count == 0) return;

        // Cancelling is refused while any live sales return (SR) references a sale settled by one
        // of these CTUs. The message names the lowest such document number.
        var chainDoc = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT r.doc_no FROM doc r
            WHERE r.company_id = @CompanyId AND r.doc_type = 'SR' AND r.status IN ('SUBMITTED', 'AMENDED') AND NOT r.is_deleted
              AND r.ref_doc_id IN (SELECT sale_doc_id FROM cost_trueup_ledger WHERE ctu_doc_id = ANY(@Ctus))
            ORDER BY r.doc_no LIMIT 1
            """, new { CompanyId = doc.CompanyId, Ctus = ctus.Select(c => c.Id).ToArray() },
            transaction: tx, cancellationToken: ct));
        if (chainDoc is not null)
            throw new TalroriaPostingException("CHAIN_CHILDREN",
                $"{doc.DocNo} has a cost true-up whose sale was returned on {chainDoc}. Cancel the return first.");

        // Every CTU receives the same balances dictionary, so the item balances passed to
        // BalanceAsync are shared across the cancellations.
        foreach (var c in ctus)
            await CancelCtuAsync(conn, tx, doc, c.Id, c.DocNo, c.DocDate, userId, ts, balances, ct);
    }
    /// <summary>
    /// trigger is the document being reversed. It supplies the company and the text of the error
    /// message, and it decides the serial-unit update.
    /// </summary>
    private async Task CancelCtuAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader trigger, Guid ctuId, string ctuNo, DateTime ctuDate,
                                Guid userId, DateTime ts, Dictionary<Guid, CostingEngine.ItemBalance> balances, CancellationToken ct)
    {
        // The year counts as closed only when at least one live fiscal year covers the CTU date
        // and none of those years is open. A date covered by no fiscal year passes this check.
        var closedYear = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (SELECT 1 FROM fiscal_year WHERE company_id = @CompanyId AND starts <= @Date AND ends >= @Date AND NOT is_deleted)
               AND NOT EXISTS (SELECT 1 FROM fiscal_year WHERE company_id = @CompanyId AND starts <= @Date AND ends >= @Date AND NOT is_closed AND NOT is_deleted)
            """, new { CompanyId = trigger.CompanyId, Date = ctuDate }, transaction: tx, cancellationToken: ct));
        // Any filed VAT return whose period covers the CTU date, as judged by PeriodCovers, blocks
        // the cancellation.
        var filed = false;
        foreach (var period in await conn.QueryAsync<string>(new CommandDefinition(
                     "SELECT period FROM vat_return WHERE company_id = @CompanyId AND status = 'FILED' AND NOT is_deleted",
                     new { CompanyId = trigger.CompanyId }, transaction: tx, cancellationToken: ct)))
            if (PeriodCovers(period, ctuDate)) { filed = true; break; }
        var locked = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value->>'booksLockedUpTo' FROM app_setting WHERE company_id = @CompanyId AND key = 'posting.controls' AND NOT is_deleted",
            new { CompanyId = trigger.CompanyId }, transaction: tx, cancellationToken: ct));
        // A lock date that is missing or not in yyyy-MM-dd form means no lock. Otherwise any CTU
        // dated on or before the lock date is blocked.
        var isLocked = DateTime.TryParseExact(locked, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                           System.Globalization.DateTimeStyles.None, out var lockDate) && ctuDate.Date <= lockDate.Date;
        // When several checks fail, the message names the filed VAT period first, then the lock,
        // then the closed year.
        if (closedYear || filed || isLocked)
            throw new TalroriaPostingException("PERIOD_CLOSED",
                $"{trigger.DocNo} cannot be cancelled or amended: its cost true-up {ctuNo} is dated {ctuDate:yyyy-MM-dd}, in a " +
                $"{(filed ? "filed VAT" : isLocked ? "locked" : "closed")} period. Reopen the period first.");

        var ctu = await LoadDocForUpdateAsync(conn, tx, ctuId, ct);
        // Nets the CTU's SETTLE rows per item, warehouse, sale line, receipt line and serial unit,
        // and drops groups whose quantity and effect are both zero.
        var rows = (await conn.QueryAsync<TrueUpNetRow>(new CommandDefinition(
            """
            SELECT item_id AS ItemId, warehouse_id AS WarehouseId, sale_doc_id AS SaleDocId, sale_doc_line_id AS SaleLineId,
                   receipt_doc_id AS ReceiptDocId, receipt_doc_line_id AS ReceiptLineId, serial_unit_id AS SerialUnitId,
                   SUM(qty_delta) AS Qty, SUM(prov_value_delta) AS Prov, SUM(COALESCE(actual_value, 0)) AS Actual,
                   SUM(cost_effect) AS Effect, MAX(prov_rate) AS ProvRate, MAX(actual_rate) AS ActualRate, MAX(line_base_qty) AS LineBaseQty
            FROM cost_trueup_ledger
            WHERE ctu_doc_id = @CtuId AND kind = 'SETTLE' AND NOT is_deleted
            GROUP BY item_id, warehouse_id, sale_doc_id, sale_doc_line_id, receipt_doc_id, receipt_doc_line_id, serial_unit_id
            HAVING SUM(qty_delta) <> 0 OR SUM(cost_effect) <> 0
            """, new { CtuId = ctuId }, transaction: tx, cancellationToken: ct))).AsList();

        // CTUs whose Extra source is COST_TRUEUP_LANDED get no settlement reversal on the item
        // balance. Their other rows are still reversed below.
        var isLanded = string.Equals(ExtraString(ctu.Extra, "source"), "COST_TRUEUP_LANDED", StringComparison.Ordinal);
        foreach (var r in rows.Where(x => x.Effect != 0 && !isLanded))
        {
            var b = await BalanceAsync(balances, conn, tx, trigger.CompanyId, r.ItemId, ct);
            // Each settlement is undone by applying the negated effect and quantity to the item
            // balance. This expects every row with a non-zero effect to carry a receipt document
            // id; a missing one throws.
            var applied = _costing.ApplySettlementReversal(b, -r.Effect, -r.Qty, r.ActualRate.GetValueOrDefault(), r.ReceiptDocId!.Value);
            await InsertStockRowAsync(conn, tx, ctu, null, r.ItemId, r.WarehouseId, null, applied, true, ts, userId, ct);
        }
        await InsertReversalsAsync(conn, tx, ctu, userId, ts, balances, ct, true);

        // Each net SETTLE group gets an exactly opposite SETTLE row, so the CTU's ledger sums to
        // zero.
        foreach (var r in rows)
        {
            await InsertTrueUpRowAsync(conn, tx, trigger.CompanyId, "SETTLE", r.ItemId, r.WarehouseId, r.SaleDocId, r.SaleLineId,
                r.ReceiptDocId, r.ReceiptLineId, ctuId, null, r.SerialUnitId, -r.Qty, r.ProvRate, r.ActualRate, -r.Prov, -r.Actual, -r.Effect,
                r.LineBaseQty, true, ts, userId, ct);
            // When a receipt-type document triggers the cancellation, units that are still SOLD
            // are marked provisional_sale again.
            if (r.SerialUnitId is Guid unit && trigger.DocType is "GRN" or "PI" or "ADJ" or "OST")
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE serial_unit SET provisional_sale = true, updated_by = @UserId WHERE id = @Unit AND status = 'SOLD' AND NOT is_deleted",
                    new { Unit = unit, UserId = userId }, transaction: tx, cancellationToken: ct));
        }
        // Each sale line's cost is refreshed once, with the negated total effect of all of its
        // groups.
        foreach (var g in rows.GroupBy(n => n.SaleLineId))
            await RefreshSaleLineCostAsync(conn, tx, g.Key, -g.Sum(o => o.Effect), ts, userId, ct);
        await conn.ExecuteAsync(new CommandDefinition("UPDATE doc SET status = 'CANCELLED', updated_by = @UserId WHERE id = @Id",
            new { Id = ctuId, UserId = userId }, transaction: tx, cancellationToken: ct));
    }
    /// <summary>
    /// A sales return (SR) offsets only its own RETURN rows. A sale-type document offsets every
    /// live row for its sale, whatever the kind, and the offsets are written as OPEN rows.
    /// </summary>
    private async Task CostTrueUpAfterReverseAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid userId, DateTime ts, CancellationToken ct)
    {
        if (doc.DocType is not ("SI" or "POS" or "DN" or "SR" or "ADJ")) return;
        var isReturn = doc.DocType == "SR";
        var rows = (await conn.QueryAsync<TrueUpNetRow>(new CommandDefinition(isReturn
            ? """
              SELECT item_id AS ItemId, warehouse_id AS WarehouseId, sale_doc_id AS SaleDocId, sale_doc_line_id AS SaleLineId,
                     serial_unit_id AS SerialUnitId, SUM(qty_delta) AS Qty, SUM(prov_value_delta) AS Prov,
                     MAX(prov_rate) AS ProvRate, MAX(line_base_qty) AS LineBaseQty, SUM(cost_effect) AS Effect
              FROM cost_trueup_ledger WHERE return_doc_id = @DocId AND kind = 'RETURN' AND NOT is_deleted
              GROUP BY item_id, warehouse_id, sale_doc_id, sale_doc_line_id, serial_unit_id
              HAVING SUM(qty_delta) <> 0 OR SUM(prov_value_delta) <> 0
              """
            : """
              SELECT item_id AS ItemId, warehouse_id AS WarehouseId, sale_doc_id AS SaleDocId, sale_doc_line_id AS SaleLineId,
                     serial_unit_id AS SerialUnitId, SUM(qty_delta) AS Qty, SUM(prov_value_delta) AS Prov,
                     MAX(prov_rate) AS ProvRate, MAX(line_base_qty) AS LineBaseQty, SUM(cost_effect) AS Effect
              FROM cost_trueup_ledger WHERE sale_doc_id = @DocId AND NOT is_deleted
              GROUP BY item_id, warehouse_id, sale_doc_id, sale_doc_line_id, serial_unit_id
              HAVING SUM(qty_delta) <> 0 OR SUM(prov_value_delta) <> 0 OR SUM(cost_effect) <> 0
              """, new { DocId = doc.Id }, transaction: tx, cancellationToken: ct))).AsList();

        foreach (var r in rows)
            await InsertTrueUpRowAsync(conn, tx, doc.CompanyId, isReturn ? "RETURN" : "OPEN", r.ItemId, r.WarehouseId,
                r.SaleDocId, r.SaleLineId, null, null,
                null, isReturn ? doc.Id : null, r.SerialUnitId, -r.Qty, r.ProvRate, null, -r.Prov, null, -r.Effect,
                r.LineBaseQty, true, ts, userId, ct);
    }
}
