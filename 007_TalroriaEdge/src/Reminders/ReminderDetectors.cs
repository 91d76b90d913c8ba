/*
 * Builds reminder findings for one company, one kind at a time, and each finding carries an id,
 * title, message, link, optional document id and optional branch. DetectAsync picks the detector
 * from the kind string. Overdue invoices come from ExceptionEngineApi's overdue_ar detection and
 * are then enriched by a second query. Orders, low stock, batch expiry and post-dated cheques each
 * run one Dapper query and turn its rows into text. Dates go to SQL as ISO strings cast with
 * ::date, and figures are formatted with the invariant culture, so the texts do not depend on the
 * server locale.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reminders;

/// <summary>The set of reminder findings, per reminder kind.
/// Overdue invoices reuse the operations exception engine; the other kinds are reminder-specific queries.</summary>
public static class ReminderDetectors
{
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Puts the currency code before two grouped decimals, e.g. 1234.5 with "USD" gives "USD
    /// 1,234.50".
    /// </summary>
    private static string Money(decimal v, string ccy) => ccy + " " + v.ToString("N2", CultureInfo.InvariantCulture);
    /// <summary>
    /// Shows up to four decimals and drops trailing zeros, e.g. 12.5000 gives "12.5" and 3 gives
    /// "3".
    /// </summary>
    private static string Qty(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Only exactly 1 takes the singular: 1 gives "1 day", 0 gives "0 days", and -1 gives "-1
    /// days", which is why PdcAsync negates past-due counts first.
    /// </summary>
    private static string Plural(int n, string one, string many) => n == 1 ? $"{n} {one}" : $"{n} {many}";

    /// <summary>
    /// Kinds must match exactly, and any other string yields a finished empty list. Low stock
    /// ignores days and today, since it is not a window check.
    /// </summary>
    public static Task<List<ReminderFinding>> DetectAsync(NpgsqlConnection conn, Guid companyId, string kind, int days,
        DateOnly today, string baseCurrency, CancellationToken ct) => kind switch
    {
        "reminder.invoice-overdue" => InvoicesAsync(conn, companyId, days, today, baseCurrency, ct),
        "reminder.sales-order-overdue" => OrdersAsync(conn, companyId, "SO", days, today, ct),
        "reminder.purchase-order-overdue" => OrdersAsync(conn, companyId, "PO", days, today, ct),
        "reminder.low-stock" => LowStockAsync(conn, companyId, ct),
        "reminder.expiry" => ExpiryAsync(conn, companyId, days, today, ct),
        "reminder.pdc-due" => PdcAsync(conn, companyId, days, today, baseCurrency, ct),
        _ => Task.FromResult(new List<ReminderFinding>()),
    };

    // ---- from the operations exception engine --------------------------------------------------------

    /// <summary>Overdue invoices, reusing <see cref="ExceptionEngineApi"/>'s overdue_ar detection so the daily
    /// reminder and the exceptions report agree on which invoices they mean.</summary>
    private static async Task<List<ReminderFinding>> InvoicesAsync(NpgsqlConnection conn, Guid companyId, int days,
        DateOnly today, string ccy, CancellationToken ct)
    {
        // Each engine finding carries an amount and a JSON detail. Findings without a document id
        // are dropped on the next line.
        var found = await ExceptionEngineApi.DetectAsync(conn, companyId, "overdue_ar", days, today, ct);
        var ids = found.Where(f => f.DocId.HasValue).Select(f => f.DocId!.Value).ToArray();
        // Returns early so that ANY(@Ids) is never run with an empty array.
        if (ids.Length == 0) return [];
        // The lookup filters only by id, so the company scope comes from the engine's findings.
        var docs = (await conn.QueryAsync<DocRef>(new CommandDefinition("""
            SELECT d.id AS Id, d.doc_no AS DocNo, d.branch_id AS BranchId, COALESCE(p.name, '') AS Party
            FROM doc d LEFT JOIN party p ON p.id = d.party_id
            WHERE d.id = ANY(@Ids)
            """, new { Ids = ids }, cancellationToken: ct))).ToDictionary(d => d.Id);
        var work = new List<ReminderFinding>();
        // Most overdue first. The JSON detail is parsed once here for sorting and again below for
        // the text.
        foreach (var f in found.OrderByDescending(f => OverdueDays(f.DetailJson)))
        {
            // Skips findings whose document did not come back from the lookup.
            if (f.DocId is not { } id || !docs.TryGetValue(id, out var doc)) continue;
            var overdueDays = OverdueDays(f.DetailJson);
            // The party prefix is left out when the name is empty. For example, 3 days and 250 in
            // USD gives "overdue by 3 days, USD 250.00 still open."
            work.Add(new ReminderFinding(id.ToString(), $"Invoice {doc.DocNo} is overdue",
                $"{(doc.Party.Length > 0 ? doc.Party + ": " : "")}overdue by {Plural(overdueDays, "day", "days")}, {Money(f.Amount, ccy)} still open.",
                $"/sales/invoices?doc={id}", id, doc.BranchId));
        }
        return work;
    }

    /// <summary>
    /// Reads the integer daysOverdue from the detail root. It falls back to 0 when the property is
    /// missing, is not an Int32, or the JSON fails to parse.
    /// </summary>
    private static int OverdueDays(string detailJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(detailJson);
            return doc.RootElement.TryGetProperty("daysOverdue", out var d) && d.TryGetInt32(out var n) ? n : 0;
        }
        catch (JsonException) { return 0; }
    }

    // ---- reminder-specific ------------------------------------------------------------------------------

    /// <summary>Sales or purchase orders whose expected date lies more than the window in the past, that are submitted
    /// or amended, not closed, and still have a line that is not fully consumed. The lifecycle is the row's own
    /// (<c>doc.status</c>).</summary>
    private static async Task<List<ReminderFinding>> OrdersAsync(NpgsqlConnection conn, Guid companyId, string type,
        int days, DateOnly today, CancellationToken ct)
    {
        // date minus integer gives a date, and date minus date gives whole days. With days 3 on
        // the 10th, an order expected on the 6th qualifies (4 days late), while one expected on
        // the 7th does not. A missing wf.closed flag counts as open. The EXISTS clause needs at
        // least one live line with quantity left over.
        const string Sql = """
            SELECT d.id AS Id, d.doc_no AS DocNo, d.branch_id AS BranchId, COALESCE(p.name, '') AS Party,
                   d.expected_date::text AS Expected, (@Today::date - d.expected_date) AS LateDays
            FROM doc d LEFT JOIN party p ON p.id = d.party_id
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type = @Type
              AND d.status IN ('SUBMITTED', 'AMENDED')
              AND d.expected_date IS NOT NULL AND d.expected_date < @Today::date - @Days
              AND NOT COALESCE((d.extra->'wf'->>'closed')::boolean, false)
              AND EXISTS (SELECT 1 FROM doc_line l WHERE l.doc_id = d.id AND NOT l.is_deleted AND l.qty > l.consumed_qty)
            ORDER BY d.expected_date, d.doc_no
            """;
        var rows = await conn.QueryAsync<OrderRow>(new CommandDefinition(Sql,
            new { CompanyId = companyId, Type = type, Today = Iso(today), Days = days }, cancellationToken: ct));
        // Any type other than "SO" gets the purchase wording and route.
        var noun = type == "SO" ? "Sales order" : "Purchase order";
        var verb = type == "SO" ? "delivery" : "receipt";
        var route = type == "SO" ? "/sales/orders" : "/purchase/orders";
        // LateDays is always greater than the window, because of the strict comparison in the
        // query.
        return rows.Select(r => new ReminderFinding(r.Id.ToString(), $"{noun} {r.DocNo} is overdue",
            $"{(r.Party.Length > 0 ? r.Party + ": " : "")}{verb} was expected {r.Expected}, {Plural(r.LateDays, "day", "days")} ago, and is not complete.",
            $"{route}?doc={r.Id}", r.Id, r.BranchId)).ToList();
    }

    /// <summary>Active stock items whose on-hand balance sits below their minimum stock
    /// (one figure per item across branches).</summary>
    private static async Task<List<ReminderFinding>> LowStockAsync(NpgsqlConnection conn, Guid companyId,
        CancellationToken ct)
    {
        // The balance is summed across all warehouses. Items without ledger rows count as 0 on
        // hand through the left join. Requiring a minimum above 0 keeps the ORDER BY ratio from
        // dividing by zero, and it sorts 2 of 10 (0.2) ahead of 5 of 10 (0.5).
        const string Sql = """
            WITH bal AS (
                SELECT s.item_id, SUM(s.qty_in - s.qty_out) AS total_qty
                FROM stock_ledger s
                WHERE s.company_id = @CompanyId AND NOT s.is_deleted
                GROUP BY s.item_id
            )
            SELECT i.id AS Id, i.code AS Code, i.name AS Name, COALESCE(bal.total_qty, 0) AS OnHand, i.minimum_stock AS Minimum
            FROM item i LEFT JOIN bal ON bal.item_id = i.id
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND i.is_active AND i.item_type = 'STOCK'
              AND i.minimum_stock IS NOT NULL AND i.minimum_stock > 0
              AND COALESCE(bal.total_qty, 0) < i.minimum_stock
            ORDER BY (COALESCE(bal.total_qty, 0) / i.minimum_stock), i.code
            """;
        var rows = await conn.QueryAsync<StockRow>(new CommandDefinition(Sql, new { CompanyId = companyId }, cancellationToken: ct));
        // Trim removes the trailing space when the name is empty. No document or branch is
        // attached because the figure spans all branches.
        return rows.Select(r => new ReminderFinding(r.Id.ToString(), ("Low stock: " + r.Code + " " + r.Name).Trim(),
            Qty(r.OnHand) + " on hand, below the minimum of " + Qty(r.Minimum) + ".",
            "/reports?report=stock-status", null, null)).ToList();
    }

    /// <summary>Batches with a remaining balance that expire within the window.
    /// One figure per item, branch and batch.</summary>
    private static async Task<List<ReminderFinding>> ExpiryAsync(NpgsqlConnection conn, Guid companyId, int days,
        DateOnly today, CancellationToken ct)
    {
        // Balances are grouped per item, branch, batch and expiry through the ledger's document
        // line. The HAVING threshold treats tiny leftovers as empty. There is no lower bound on
        // the date, so batches that have already expired stay listed. StockItems.Sql adds a
        // predicate on the alias i.
        var Sql = "SELECT i.id AS ItemId, i.code AS Code, i.name AS Name, b.batch_no AS Batch, b.expiry_date::text AS Expiry,\r\n" +
                  "       (b.expiry_date - @Today::date) AS DaysLeft, b.branch_id AS BranchId, b.balance_qty AS Qty\r\n" +
                  "FROM (\r\n" +
                  "    SELECT s.item_id, w.branch_id, l.batch_no, l.expiry_date, SUM(s.qty_in - s.qty_out) AS balance_qty\r\n" +
                  "    FROM stock_ledger s\r\n" +
                  "    JOIN doc_line l ON l.id = s.doc_line_id\r\n" +
                  "    JOIN warehouse w ON w.id = s.warehouse_id\r\n" +
                  "    WHERE s.company_id = @CompanyId AND NOT s.is_deleted\r\n" +
                  "      AND l.batch_no IS NOT NULL AND l.expiry_date IS NOT NULL\r\n" +
                  "    GROUP BY s.item_id, w.branch_id, l.batch_no, l.expiry_date\r\n" +
                  "    HAVING SUM(s.qty_in - s.qty_out) > 0.0005\r\n" +
                  ") b\r\n" +
                  "JOIN item i ON i.id = b.item_id\r\n" +
                  $"WHERE {StockItems.Sql("i")} AND b.expiry_date <= @Today::date + @Days\r\n" +
                  "ORDER BY b.expiry_date, i.code";
        var rows = await conn.QueryAsync<BatchRow>(new CommandDefinition(Sql,
            new { CompanyId = companyId, Today = Iso(today), Days = days }, cancellationToken: ct));
        // A negative DaysLeft switches to the "Expired" title and text. A batch expiring today
        // reads "Expiring" with "(0 days left)".
        return rows.Select(r => new ReminderFinding($"{r.ItemId}:{r.Batch}:{r.BranchId}",
            r.DaysLeft < 0 ? "Expired: " + r.Code + " batch " + r.Batch : "Expiring: " + r.Code + " batch " + r.Batch,
            r.DaysLeft < 0
                ? $"{r.Name}: {Qty(r.Qty)} still on hand, expired on {r.Expiry}."
                : $"{r.Name}: {Qty(r.Qty)} on hand, expires on {r.Expiry} ({Plural(r.DaysLeft, "day", "days")} left).",
            "/reports?report=batch-expiry", null, r.BranchId)).ToList();
    }

    /// <summary>Registered or deposited post-dated cheques falling due inside the window.</summary>
    private static async Task<List<ReminderFinding>> PdcAsync(NpgsqlConnection conn, Guid companyId, int days,
        DateOnly today, string ccy, CancellationToken ct)
    {
        // Only an upper bound on the due date, so overdue cheques keep appearing. The branch comes
        // from the linked document and is null when there is none.
        const string Sql = """
            SELECT c.id AS Id, c.direction AS Direction, c.cheque_no AS ChequeNo, c.due_date::text AS DueDate,
                   (c.due_date - @Today::date) AS DaysLeft, c.amount AS Amount, COALESCE(p.name, '') AS Party, d.branch_id AS BranchId
            FROM pdc c
            LEFT JOIN party p ON p.id = c.party_id
            LEFT JOIN doc d ON d.id = c.doc_id
            WHERE c.company_id = @CompanyId AND NOT c.is_deleted AND c.status IN ('REGISTERED', 'DEPOSITED')
              AND c.due_date <= @Today::date + @Days
            ORDER BY c.due_date, c.cheque_no
            """;
        var rows = await conn.QueryAsync<PdcRow>(new CommandDefinition(Sql,
            new { CompanyId = companyId, Today = Iso(today), Days = days }, cancellationToken: ct));
        return rows.Select(r =>
        {
            // Any direction other than "RECEIVED" is worded as issued.
            var received = r.Direction == "RECEIVED";
            // DaysLeft -2 gives "was due <date>, 2 days ago", 0 gives "is due today", and 5 gives
            // "is due <date> (in 5 days)".
            var when = r.DaysLeft < 0 ? $"was due {r.DueDate}, {Plural(-r.DaysLeft, "day", "days")} ago"
                     : r.DaysLeft == 0 ? "is due today"
                     : $"is due {r.DueDate} (in {Plural(r.DaysLeft, "day", "days")})";
            var who = r.Party.Length == 0 ? "" : (received ? " from " + r.Party : " to " + r.Party);
            // Only past-due cheques are titled overdue. A cheque due today still "falls due".
            return new ReminderFinding(r.Id.ToString(), $"Cheque {r.ChequeNo}{who} {(r.DaysLeft < 0 ? "is overdue" : "falls due")}",
                $"{Money(r.Amount, ccy)} {(received ? "received" : "issued")} cheque {when}.",
                "/accounting/pdc", null, r.BranchId);
        }).ToList();
    }

    /// <summary>
    /// Dapper fills these by matching property names to the SQL column aliases, so renaming either
    /// side breaks the mapping.
    /// </summary>
    private sealed class DocRef { public Guid Id { get; set; } public string DocNo { get; set; } = ""; public string Party { get; set; } = ""; public Guid? BranchId { get; set; } }
    /// <summary>
    /// LateDays receives the integer from the date subtraction in the order query.
    /// </summary>
    private sealed class OrderRow { public Guid Id { get; set; } public string DocNo { get; set; } = ""; public string Party { get; set; } = ""; public string Expected { get; set; } = ""; public int LateDays { get; set; } public Guid? BranchId { get; set; } }
    private sealed class StockRow { public Guid Id { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = ""; public decimal OnHand { get; set; } public decimal Minimum { get; set; } }
    /// <summary>
    /// DaysLeft is negative for batches already past expiry.
    /// </summary>
    private sealed class BatchRow { public Guid ItemId { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = ""; public string Batch { get; set; } = ""; public string Expiry { get; set; } = ""; public int DaysLeft { get; set; } public Guid? BranchId { get; set; } public decimal Qty { get; set; } }
    private sealed class PdcRow { public Guid Id { get; set; } public string Direction { get; set; } = ""; public string ChequeNo { get; set; } = ""; public string DueDate { get; set; } = ""; public int DaysLeft { get; set; } public decimal Amount { get; set; } public string Party { get; set; } = ""; public Guid? BranchId { get; set; } }
}
