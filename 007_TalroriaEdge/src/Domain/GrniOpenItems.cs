/*
 * Lists goods-receipt quantities still awaiting a supplier invoice and ties their values to the
 * balance of the account typed GoodsReceivedNotInvoiced. LoadAsync first reads the base currency's
 * decimal places. It then loads the non-zero account balance per document into a dictionary keyed
 * by document id, and loads the receipt lines that still hold stock. Receipts are walked one at a
 * time: lines of unaccrued receipts are reported with their value as not accrued, while accrued
 * receipts spread their account balance over their open lines. Each balance that is used is
 * removed from the dictionary, and whatever is left is reported at the end as document-level rows.
 * The supplier and branch filters are applied the same way in both queries, so the two result sets
 * cover the same documents.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// The exception report: every goods receipt of the company that has not been matched to a
/// purchase invoice in full, each line judged against the GRNI clearing account.
/// </summary>
public static class GrniOpenItems
{
    public static async Task<IReadOnlyList<GrniOpenItem>> LoadAsync(
        NpgsqlConnection conn, Guid companyId, DateOnly today, string? supplierCode,
        string[]? branchCodes, CancellationToken ct)
    {
        // Falls back to 2 decimals when the company row or its currency's decimals are missing.
        var decimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            """
            SELECT cu.decimals FROM company c JOIN currency cu ON cu.code = c.base_currency
            WHERE c.id = @CompanyId
            """, new { CompanyId = companyId }, cancellationToken: ct)) ?? 2;
        // A blank supplier means no filter; otherwise the code is trimmed and upper-cased to match
        // UPPER(p.code) in both queries. A null branchCodes array likewise disables the branch
        // filter.
        var party = string.IsNullOrWhiteSpace(supplierCode) ? null : supplierCode!.Trim().ToUpperInvariant();

        // The balance of GRNI per receipt (the credit minus the debit, collectives resolved onto
        // the receipt they belong to).
        var balances = (await conn.QueryAsync<BalanceRow>(new CommandDefinition(
            """
            SELECT d.id AS DocId, d.doc_type AS DocType, d.doc_no AS DocNo, d.doc_date AS DocDate,
                   p.code AS SupplierCode, p.name AS SupplierName, b.code AS BranchCode, x.balance AS Balance
            FROM (
              SELECT COALESCE(g.against_doc_id, g.doc_id) AS doc_id, SUM(g.credit - g.debit) AS balance
              FROM gl_entry g JOIN account a ON a.id = g.account_id
              WHERE g.company_id = @CompanyId AND a.account_type = @Type AND NOT g.is_deleted
              GROUP BY COALESCE(g.against_doc_id, g.doc_id)
              HAVING SUM(g.credit - g.debit) <> 0
            ) x
            JOIN doc d ON d.id = x.doc_id
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN branch b ON b.id = d.branch_id
            WHERE (@Party IS NULL OR UPPER(p.code) = @Party)
              AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
            """,
            new { CompanyId = companyId, Type = "GoodsReceivedNotInvoiced",
                  Party = party, BranchCodes = branchCodes }, cancellationToken: ct))).ToDictionary(r => r.DocId);

        // Every submitted goods receipt line that still holds stock.
        var rows = (await conn.QueryAsync<LineRow>(new CommandDefinition(
            """
            SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_date AS DocDate,
                   COALESCE((d.extra->>'grniAccrued')::boolean, false) AS Accrued,
                   p.code AS SupplierCode, p.name AS SupplierName, b.code AS BranchCode,
                   l.line_no AS LineNo, i.code AS ItemCode, COALESCE(l.description, i.name) AS ItemName, w.code AS WarehouseCode,
                   l.qty AS Qty, l.consumed_qty AS ConsumedQty, l.factor AS Factor,
                   COALESCE(s.qty, 0) AS StockQty, COALESCE(s.value, 0) AS StockValue
            FROM doc d
            JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
            LEFT JOIN item i ON i.id = l.item_id
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN branch b ON b.id = d.branch_id
            LEFT JOIN LATERAL (
              -- the receipt's LATEST posting of the line (an amended receipt reposts it)
              SELECT sl.warehouse_id, SUM(sl.qty_in - sl.qty_out) AS qty, SUM(sl.value_delta) AS value
              FROM stock_ledger sl
              WHERE sl.doc_line_id = l.id AND NOT sl.is_deleted AND NOT sl.is_reversal
                AND sl.posted_at = (SELECT MAX(z.posted_at) FROM stock_ledger z WHERE z.doc_line_id = l.id AND NOT z.is_deleted AND NOT z.is_reversal)
              GROUP BY sl.warehouse_id
              ORDER BY SUM(sl.qty_in - sl.qty_out) DESC
              LIMIT 1
            ) s ON true
            LEFT JOIN warehouse w ON w.id = s.warehouse_id
            WHERE d.company_id = @CompanyId AND d.doc_type = 'GRN' AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND COALESCE(s.qty, 0) > 0
              AND (@Party IS NULL OR UPPER(p.code) = @Party)
              AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))
            ORDER BY d.doc_date, d.doc_no, l.line_no
            """,
            new { CompanyId = companyId, Party = party, BranchCodes = branchCodes }, cancellationToken: ct))).AsList();

        // Whole days from the document date to today, clamped at 0 for future-dated documents; a
        // receipt dated 7 March is 3 days old on 10 March.
        int Age(DateTime d) => Math.Max(0, today.DayNumber - DateOnly.FromDateTime(d).DayNumber);
        GrniOpenItem Line(string kind, LineRow l, decimal received, decimal invoiced,
            decimal pending, decimal value, decimal notAccrued) =>
            new(kind, l.DocId, "GRN", l.DocNo, l.DocDate, Age(l.DocDate), l.SupplierCode, l.SupplierName, l.BranchCode,
                l.LineNo, l.ItemCode, l.ItemName, l.WarehouseCode, received, invoiced, pending, value, notAccrued);

        var items = new List<GrniOpenItem>();
        // GroupBy keeps the order in which keys first appear, so receipts come out in the query's
        // date, number and line order.
        foreach (var doc in rows.GroupBy(l => l.DocId))
        {
            // Accrued, supplier and branch are document columns, so any line of the group can
            // serve as the head.
            var head = doc.First();
            // Per line: the receipt part still unbilled, and that part valued at the receipt's own weighted rate.
            var open = new List<(LineRow Line, decimal Received, decimal Invoiced, decimal Pending, decimal Value)>();
            foreach (var l in doc)
            {
                // Quantities are multiplied by Factor. With Qty 10, ConsumedQty 4 and Factor 12,
                // received is 120, invoiced 48 and pending 72. If ConsumedQty exceeds Qty,
                // invoiced is capped at received, pending is 0 and the line is skipped.
                var received = l.Qty * l.Factor;
                var invoiced = Math.Min(l.ConsumedQty, l.Qty) * l.Factor;
                var pending = Math.Max(0m, l.Qty - l.ConsumedQty) * l.Factor;
                if (pending <= 0) continue;
                // The rate comes from the line's latest stock posting: StockValue 600 over
                // StockQty 120 gives 5, and 5 × 72 pending gives 360, rounded to the currency's
                // decimals.
                var value = l.StockQty > 0 ? MoneyMath.Round(l.StockValue / l.StockQty * pending, decimals) : 0m;
                open.Add((l, received, invoiced, pending, value));
            }

            // On a receipt that is not accrued nothing is reconcilable.
            if (!head.Accrued)
            {
                // For these rows the value column is 0 and the computed value goes into the
                // not-accrued column. Any account balance of such a receipt stays in the
                // dictionary and is reported by the final loop.
                foreach (var o in open)
                    items.Add(Line("NOT_ACCRUED", o.Line, o.Received, o.Invoiced, o.Pending, 0m, o.Value));
                continue;
            }

            // Remove both fetches the balance and consumes it, so the final loop does not report
            // this receipt a second time. A receipt with no balance row gets 0 and produces no
            // rows.
            var balance = balances.Remove(head.DocId, out var bal) ? bal.Balance : 0m;
            if (balance == 0) continue;

            // Every line is fully invoiced, yet the account still holds a balance, so the whole
            // balance is reported as one row with line number 0.
            if (open.Count == 0)
            {
                if (balance != 0)
                    items.Add(new GrniOpenItem("ACCRUED", head.DocId, "GRN", head.DocNo, head.DocDate, Age(head.DocDate),
                        head.SupplierCode, head.SupplierName, head.BranchCode, 0, null,
                        "Balance left on a fully invoiced receipt", null, 0, 0, 0, balance, 0));
                continue;
            }

            // The balance wins over the line math: the books must tie to the account.
            var gap = balance - open.Sum(o => o.Value);
            for (var i = 0; i < open.Count; i++)
            {
                var o = open[i];
                items.Add(Line("ACCRUED", o.Line, o.Received, o.Invoiced, o.Pending,
                    i == open.Count - 1 ? o.Value + gap : o.Value, 0));
            }
        }

        // What is left of the balance belongs to no open receipt line. It has to show either way.
        foreach (var b in balances.Values.OrderBy(r => r.DocDate).ThenBy(r => r.DocNo))
        {
            // Leftover balances belong to receipts without open stock lines in the line query, or
            // to other document types posting to the account. The latter are labelled MANUAL.
            items.Add(new GrniOpenItem(b.DocType == "GRN" ? "ACCRUED" : "MANUAL", b.DocId, b.DocType, b.DocNo, b.DocDate, Age(b.DocDate),
                b.SupplierCode, b.SupplierName, b.BranchCode, 0, null,
                b.DocType == "GRN" ? "Balance left on the receipt" : "Entry on the GRNI account",
                null, 0, 0, 0, b.Balance, 0));
        }

        return items;
    }

    /// <summary>
    /// Dapper fills these properties by matching the SQL column aliases, so renaming a property
    /// requires renaming its alias too.
    /// </summary>
    private sealed class LineRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public DateTime DocDate { get; set; }
        public bool Accrued { get; set; }
        public string? SupplierCode { get; set; }
        public string? SupplierName { get; set; }
        public string? BranchCode { get; set; }
        public int LineNo { get; set; }
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public string? WarehouseCode { get; set; }
        public decimal Qty { get; set; }
        public decimal ConsumedQty { get; set; }
        public decimal Factor { get; set; }
        public decimal StockQty { get; set; }
        public decimal StockValue { get; set; }
    }

    /// <summary>
    /// One row per document carrying a non-zero balance. Collective entries are summed onto the
    /// document they point at through against_doc_id.
    /// </summary>
    private sealed class BalanceRow
    {
        public Guid DocId { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public DateTime DocDate { get; set; }
        public string? SupplierCode { get; set; }
        public string? SupplierName { get; set; }
        public string? BranchCode { get; set; }
        public decimal Balance { get; set; }
    }
}
