/*
 * Reads typed options from a document's JSON extra, matches purchase-invoice lines to
 * goods-received lines, clears each receipt's received-not-invoiced balance and pushes the
 * unmatched rest onto stock or variance, and prepares year-end closing vouchers. Every method runs
 * on the caller's connection and transaction, so its reads and writes commit or roll back together
 * with the posting. SettleGrniAsync changes entries of the caller's clears list in place before
 * spreading the remainder, so callers see the adjusted Clear values afterwards.
 * PrepareYearEndAsync takes a per-company lock, checks the close header, date and accounts, then
 * rewrites the document's extra with the generated voucher lines.
 */
using System.Data;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// A string property on doc.extra, trimmed and upper-cased, or null when
    /// absent or empty. A present value must be a JSON string; anything else
    /// is rejected.
    /// </summary>
    private static string? OptionalDocStringExtra(string extraJson, string property, string docType)
    {
        // A blank extra means no option is set, so null is returned without parsing.
        if (string.IsNullOrWhiteSpace(extraJson)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(extraJson);
            // An explicit JSON null is treated the same as a missing property.
            if (!doc.RootElement.TryGetProperty(property, out var el)
                || el.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null)
                return null;
            // Numbers, booleans, arrays and objects are rejected rather than converted to text.
            if (el.ValueKind != System.Text.Json.JsonValueKind.String)
                throw new TalroriaPostingException("BAD_DOC_EXTRA",
                    $"{docType} extra.{property} must be a string.");
            var text = el.GetString();
            // For example " usd " gives "USD" and "   " gives null; invariant upper-casing keeps
            // the result independent of the server's culture.
            return string.IsNullOrWhiteSpace(text) ? null : text!.Trim().ToUpperInvariant();
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Malformed JSON is reported under the same BAD_DOC_EXTRA code as a wrongly typed
            // value.
            throw new TalroriaPostingException("BAD_DOC_EXTRA", $"{docType} extra is not valid JSON: {ex.Message}");
        }
    }

    /// <summary>
    /// A non-negative decimal property on <c>extra</c> (a JSON number or a
    /// numeric string), rounded to four places, or zero when absent.
    /// Negative values are rejected.
    /// </summary>
    private static decimal OptionalNonNegativeDecimalExtra(string extraJson, string property, string docType)
    {
        // A blank extra yields zero, the same as a missing property.
        if (string.IsNullOrWhiteSpace(extraJson)) return 0m;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(extraJson);
            if (!doc.RootElement.TryGetProperty(property, out var el)
                || el.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null)
                return 0m;
            decimal v;
            if (el.ValueKind == System.Text.Json.JsonValueKind.Number)
                v = el.GetDecimal();
            else if (el.ValueKind == System.Text.Json.JsonValueKind.String
                     && decimal.TryParse(el.GetString(),
                         System.Globalization.NumberStyles.Number,
                         System.Globalization.CultureInfo.InvariantCulture, out v))
            { /* parsed */ }
            else
                throw new TalroriaPostingException("BAD_DOC_EXTRA",
                    $"{docType} extra.{property} must be a non-negative number.");
            // The sign is checked on the unrounded value, so -0.00001 is rejected even though it
            // would round to zero.
            if (v < 0m)
                throw new TalroriaPostingException("BAD_DOC_EXTRA",
                    $"{docType} extra.{property} cannot be negative.");
            // For example 12.34567 is returned as 12.3457.
            return MoneyMath.Round4(v);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new TalroriaPostingException("BAD_DOC_EXTRA", $"{docType} extra is not valid JSON: {ex.Message}");
        }
    }

    /// <summary>
    /// The Received-goods (GRN) line this invoice line settles — its explicit
    /// refLineId, else, when the document refers to a GRN, that GRN's first
    /// line carrying the same item. Null otherwise.
    /// </summary>
    private static async Task<Guid?> ReceiptLineForAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        DocHeader doc, CalcLine line, string refDocType, CancellationToken ct)
    {
        // An explicit reference wins and is not checked against the document's referenced GRN
        // here.
        if (line.RefLineId is { } explicitRef) return explicitRef;
        // Without a GRN reference on the header or an item on the line there is nothing to match
        // on, so the line settles no receipt.
        if (refDocType != "GRN" || doc.RefDocId is not { } grn || line.ItemId is not { } item) return null;
        // The lowest line number wins, so when a GRN holds the same item on several lines, every
        // unlinked invoice line for that item maps to the first one; deleted lines are skipped.
        const string sql =
            "SELECT id FROM doc_line WHERE doc_id = @Grn AND item_id = @Item AND NOT is_deleted " +
            "ORDER BY line_no LIMIT 1";
        // When no row matches, the scalar comes back null and so does the result.
        return await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            sql, new { Grn = grn, Item = item }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// A Received-goods line: its GRN, number and party, whether the GRN was
    /// accrued, and the warehouse, quantity and value of its latest stock
    /// posting. Null when the line is not on a GRN.
    /// </summary>
    private static async Task<ReceiptLine?> LoadReceiptLineAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid grnLineId, CancellationToken ct)
    {
        // The join keeps only GRN documents, so a line on any other document type yields no header
        // and the method returns null; a missing grniAccrued flag reads as false.
        const string head =
            "SELECT d.id, d.doc_no, d.party_id, COALESCE((d.extra->>'grniAccrued')::boolean, false) " +
            "FROM doc_line l JOIN doc d ON d.id = l.doc_id " +
            "WHERE l.id = @Line AND d.doc_type = 'GRN'";
        var h = await conn.QuerySingleOrDefaultAsync<(Guid GrnId, string GrnNo, Guid? PartyId, bool Accrued)?>(
            new CommandDefinition(head, new { Line = grnLineId }, transaction: tx, cancellationToken: ct));
        if (h is null) return null;

        // Only rows at the line's latest non-reversal posting time are summed, so earlier postings
        // of the same line are not added in; if that posting spans several warehouses, only the
        // one with the largest quantity is returned.
        const string valuation =
            "SELECT warehouse_id, SUM(qty_in - qty_out), SUM(value_delta) " +
            "FROM stock_ledger " +
            "WHERE doc_line_id = @Line AND NOT is_deleted AND NOT is_reversal " +
            "  AND posted_at = (SELECT MAX(posted_at) FROM stock_ledger WHERE doc_line_id = @Line AND NOT is_deleted AND NOT is_reversal) " +
            "GROUP BY warehouse_id ORDER BY SUM(qty_in - qty_out) DESC LIMIT 1";
        var v = await conn.QuerySingleOrDefaultAsync<(Guid Wh, decimal Qty, decimal Value)?>(
            new CommandDefinition(valuation, new { Line = grnLineId }, transaction: tx, cancellationToken: ct));
        // A receipt line with no stock postings comes back with a null warehouse and zero quantity
        // and value.
        return new ReceiptLine(h.Value.GrnId, h.Value.GrnNo, h.Value.PartyId, h.Value.Accrued,
            v?.Wh, v?.Qty ?? 0m, v?.Value ?? 0m);
    }

    /// <summary>
    /// Clears the Received-goods-not-invoiced balance the invoice lines
    /// reconcile to, one leg per receipt. When a receipt is fully billed
    /// (this invoice included), its last line's clearing is adjusted so the
    /// receipt's whole outstanding GRNI balance is cleared. What each
    /// item/warehouse group billed beyond what it cleared is spread onto the
    /// received stock, the rest going to variance.
    /// </summary>
    private async Task<(List<GrniLeg> Legs, decimal ToStock, decimal ToVariance)> SettleGrniAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        List<GrniClear> clears,
        List<(CalcLine Line, Guid ItemId, Guid Wh, StockMove Move)> stockRows,
        Dictionary<Guid, decimal> costAtPost,
        Dictionary<Guid, CostingEngine.ItemBalance> balances,
        Dictionary<(Guid Item, Guid Wh), List<CostingEngine.CostLayer>> layerCache,
        List<LandedPending> landedPending,
        CancellationToken ct)
    {
        var legs = new List<GrniLeg>();
        // Groups are built before the loop, so replacing entries in clears below does not change
        // which records each receipt group holds.
        foreach (var receipt in clears.GroupBy(c => c.GrnDocId).ToList())
        {
            // Sorting by line number makes mine[^1] the highest-numbered invoice line for this
            // receipt, the one that absorbs any shortfall.
            var mine = receipt.OrderBy(c => c.Line.LineNo).ToList();
            var cleared = mine.Sum(c => c.Clear);
            // received is each GRN line's quantity at its latest posting; billed is qty × factor
            // over submitted or amended purchase invoices plus this invoice whatever its status,
            // matched by explicit ref line or by header reference and item. Billing more than was
            // received also counts as fully billed.
            const string fullyBilledSql = """
WITH grn_lines AS (
  SELECT l.id, l.item_id,
         (SELECT COALESCE(SUM(s.qty_in - s.qty_out), 0) FROM stock_ledger s
          WHERE s.doc_line_id = l.id AND NOT s.is_deleted AND NOT s.is_reversal
            AND s.posted_at = (SELECT MAX(z.posted_at) FROM stock_ledger z
                               WHERE z.doc_line_id = l.id AND NOT z.is_deleted AND NOT z.is_reversal)) AS received
  FROM doc_line l WHERE l.doc_id = @Grn AND NOT l.is_deleted
),
billed AS (
  SELECT COALESCE(SUM(pl.qty * pl.factor), 0) AS qty
  FROM doc_line pl JOIN doc p ON p.id = pl.doc_id
  WHERE p.doc_type = 'PI' AND NOT p.is_deleted AND NOT pl.is_deleted
    AND (p.status IN ('SUBMITTED', 'AMENDED') OR p.id = @This)
    AND (pl.ref_line_id IN (SELECT id FROM grn_lines)
         OR (pl.ref_line_id IS NULL AND p.ref_doc_id = @Grn AND pl.item_id IN (SELECT item_id FROM grn_lines)))
)
SELECT (SELECT qty FROM billed) >= (SELECT COALESCE(SUM(received), 0) FROM grn_lines)
""";
            var fullyBilled = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                fullyBilledSql, new { Grn = receipt.Key, This = doc.Id }, transaction: tx, cancellationToken: ct));
            // Partly billed receipts clear exactly the summed Clear values; only a fully billed
            // receipt is trued up to its ledger balance.
            if (fullyBilled)
            {
                var outstandingBalance = await GrniOutstandingAsync(
                    conn, tx, doc.CompanyId, receipt.Key, ct);
                // For example, outstanding 1000 and cleared 998.50 give a shortfall of 1.50 added
                // to the last line, so the leg clears 1000; a negative shortfall lowers it
                // instead.
                var shortfall = outstandingBalance - cleared;
                if (shortfall != 0m)
                {
                    var last = mine[^1];
                    // The record is replaced in both mine and clears, so the second pass sees a
                    // Clear that is higher by the shortfall and that line's unmatched amount drops
                    // by the same sum.
                    mine[^1] = last with { Clear = last.Clear + shortfall };
                    var i = clears.IndexOf(last);
                    clears[i] = mine[^1];
                    cleared += shortfall;
                }
            }
            // One leg per receipt; party and GRN number come from its lowest-numbered line.
            legs.Add(new GrniLeg(
                receipt.Key,
                mine[0].GrnPartyId,
                cleared,
                $"Received not invoiced {mine[0].GrnNo}"));
        }

        // Per item, warehouse and cost method: the invoiced net not matched by
        // GRNI clearing is spread onto the received stock; what cannot be
        // absorbed there is variance.
        var toStock = 0m;
        var toVariance = 0m;
        // Grouping runs over the adjusted clears, by item, warehouse and cost method.
        foreach (var grp in clears.GroupBy(c => (c.ItemId, c.WarehouseId, c.CostMethod)).ToList())
        {
            // The unmatched amount is invoiced net minus cleared: net 1050 against a clearing of
            // 1000 leaves 50 to spread, and a cheaper invoice gives a negative amount.
            var unmatched = grp.Sum(c => c.Line.Net - c.Clear);
            if (unmatched == 0m) continue;
            // The lowest-numbered line of the group serves as the basis line for the spread.
            var basis = grp.OrderBy(c => c.Line.LineNo).First().Line;
            var grn = new ReceivedGroup(
                grp.Key.ItemId,
                grp.Key.WarehouseId,
                grp.Key.CostMethod,
                basis,
                unmatched,
                grp.Sum(c => c.Line.BaseQty),
                grp.Select(c => c.GrnLineId).Distinct().ToList(),
                grp.Select(c => c.GrnDocId).Distinct().ToList());
            // The returned figure is the part that could not be absorbed by the received stock;
            // with 50 unmatched and 20 returned, 30 goes to stock and 20 to variance.
            var variance = await SpreadOnReceivedGoodsAsync(conn, tx,
                doc, grn, stockRows, costAtPost, balances, layerCache, landedPending, ct,
                false);
            toStock += unmatched - variance;
            toVariance += variance;
        }

        return (legs, toStock, toVariance);
    }

    /// <summary>
    /// What is still outstanding on one receipt: the credit − debit balance
    /// on goods-received-not-invoiced accounts booked by or against it.
    /// </summary>
    private static Task<decimal> GrniOutstandingAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid grnDocId, CancellationToken ct)
    {
        // Credit minus debit is positive while the receipt is still owed; it counts entries the
        // GRN booked itself with no against document plus entries other documents booked against
        // it.
        const string sql =
            "SELECT COALESCE(SUM(g.credit - g.debit), 0) " +
            "FROM gl_entry g JOIN account a ON a.id = g.account_id " +
            "WHERE g.company_id = @CompanyId AND a.account_type = @Type AND NOT g.is_deleted " +
            "  AND (g.against_doc_id = @Grn OR (g.doc_id = @Grn AND g.against_doc_id IS NULL))";
        return conn.ExecuteScalarAsync<decimal>(new CommandDefinition(sql,
            new { CompanyId = companyId, Type = "GoodsReceivedNotInvoiced", Grn = grnDocId },
            transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Only the "YEC" document type counts as a year-end close.
    /// </summary>
    internal static bool IsYearEndClose(string docType) => docType == "YEC";


    private static async Task EnsureYearEndSeriesAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid userId, CancellationToken ct)
    {
        // Creates a company-wide YEC series (branch null, reset per fiscal year) only when none
        // exists, so repeated calls leave an existing series unchanged.
        const string sql = """
INSERT INTO numbering_series (company_id, branch_id, doc_type, prefix, pad, next_no, fiscal_reset, period_kind)
SELECT @CompanyId, NULL, 'YEC', 'YEC-', 5, 1, true, 'FY'
WHERE NOT EXISTS (SELECT 1 FROM numbering_series n WHERE n.company_id = @CompanyId AND n.doc_type = 'YEC' AND n.branch_id IS NULL)
""";
        await conn.ExecuteAsync(new CommandDefinition(sql, new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));
    }

    private async Task PrepareYearEndAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        DocHeader doc, CancellationToken ct)
    {
        // Closing vouchers are accepted only when the document's rate is the identity, that is in
        // base currency.
        var fx = Fx(doc);
        if (!fx.IsIdentity)
            throw new TalroriaPostingException("YEC_FCY", "A year-end close is posted in the company's base currency (" + doc.BaseCurrency + ").");

        // The transaction-scoped advisory lock is keyed on the company, so two year-end postings
        // for one company run one after the other, and the lock is released at commit or rollback.
        await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_xact_lock(hashtextextended(@Key, 0))",
            new { Key = "year-end:" + doc.CompanyId.ToString("N") }, transaction: tx, cancellationToken: ct));

        // A missing or unparsable close id in extra means the voucher did not come from a year-end
        // close and is rejected.
        var idText = ExtraString(doc.Extra, "yearEndCloseId");
        if (!Guid.TryParse(idText, out var closeId))
            throw new TalroriaPostingException("YEC_HEADER", "A closing voucher can only be created by Year-end close.");
        var header =
            (await conn.QueryAsync<(Guid FiscalYearId, Guid ResultAccountId, string Status)>(
                new CommandDefinition("SELECT fiscal_year_id, retained_earnings_account_id, status FROM year_end_close\r\nWHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                    new { Id = closeId, CompanyId = doc.CompanyId }, transaction: tx, cancellationToken: ct))).AsList();
        if (header.Count == 0) throw new TalroriaPostingException("YEC_HEADER", "The year-end close this voucher belongs to was not found.");
        // Only a close in POSTED status may post its voucher; any other status is refused.
        if (header[0].Status != "POSTED") throw new TalroriaPostingException("YEC_HEADER", "This year-end close has been reversed; its vouchers cannot be posted again.");

        var fy = await YearEndPlanner.LoadFiscalYearAsync(conn, tx, doc.CompanyId, header[0].FiscalYearId, ct);
        var endsOn = DateOnly.FromDateTime(fy.Ends);
        // Only the date part is compared, so any time of day on the fiscal year's last day is
        // accepted.
        if (DateOnly.FromDateTime(doc.DocDate) != endsOn)
            throw new TalroriaPostingException("YEC_DATE", $"The closing voucher of {fy.Name} is dated its last day ({endsOn:yyyy-MM-dd}), not {doc.DocDate:yyyy-MM-dd}.");

        var byCode = await _gl.LoadAccountsByCodeAsync(conn, tx, doc.CompanyId, ct);
        var result = await conn.QuerySingleAsync<(string Code, string Name)>(
            new CommandDefinition("SELECT code, name FROM account WHERE id = @Id", new { Id = header[0].ResultAccountId }, transaction: tx, cancellationToken: ct));
        // The retained-earnings account must be among the accounts the ledger loader returns by
        // code, or the close stops.
        if (!byCode.ContainsKey(result.Code))
            throw new TalroriaPostingException("YEC_RE_ACCOUNT", $"Retained-earnings account {result.Code} {result.Name} is no longer an active posting account.");

        // Plans are built for every branch and this document's branch is picked; no plan for it
        // means nothing to close.
        var branchPlans = await YearEndPlanner.PlanAsync(conn, tx, doc.CompanyId,
            DateOnly.FromDateTime(fy.Starts), endsOn, doc.BaseDecimals, ct);
        var plan = branchPlans.FirstOrDefault(p => p.BranchId == doc.BranchId);
        if (plan is null)
            throw new TalroriaPostingException("YEC_NOTHING", "Nothing to close for this branch in " + fy.Name + ": every income and expense account is already at zero.");

        var voucherLines = new JsonArray();
        foreach (var line in plan.Lines)
        {
            if (!byCode.ContainsKey(line.AccountCode))
                throw new TalroriaPostingException("YEC_ACCOUNT", $"Account {line.AccountCode} {line.AccountName} holds a balance for {fy.Name} but is no longer an active posting account. Reactivate it, then close the year.");
            // Each account line carries the opposite side of its net: Net 500 becomes a credit of
            // 500, Net -300 a debit of 300.
            voucherLines.Add(Line(line.AccountCode, line.Net < 0 ? -line.Net : 0m, line.Net > 0 ? line.Net : 0m,
                $"Close {line.AccountName} - {fy.Name}", line));
        }
        // Groups are sorted by their dimension codes so the result lines come in a stable order.
        foreach (var resultGroup in plan.Lines.GroupBy(l => (l.CostCenterCode, l.JobCenterCode, l.ProjectCenterCode))
                     .OrderBy(g => g.Key.CostCenterCode)
                     .ThenBy(g => g.Key.JobCenterCode)
                     .ThenBy(g => g.Key.ProjectCenterCode))
        {
            var net = resultGroup.Sum(l => l.Net);
            if (net == 0m) continue;
            // The result account takes the group's summed net on the other side, so each dimension
            // set balances on its own: nets 500 and -300 give credit 500, debit 300 and a result
            // debit of 200.
            voucherLines.Add(Line(result.Code, net > 0 ? net : 0m, net < 0 ? -net : 0m,
                $"Result of {fy.Name} to retained earnings", resultGroup.First()));
        }

        // Existing extra keys, such as the close id, are kept; a blank extra starts from an empty
        // object and the generated keys overwrite any earlier values.
        var voucherExtra = JsonNode.Parse(string.IsNullOrWhiteSpace(doc.Extra) ? "{}" : doc.Extra)?.AsObject() ?? new JsonObject();
        voucherExtra["lines"] = voucherLines;
        voucherExtra["fiscalYearId"] = fy.Id.ToString();
        voucherExtra["fiscalYear"] = fy.Name;
        voucherExtra["netResult"] = plan.NetResult;
        voucherExtra["income"] = plan.Income;
        voucherExtra["expense"] = plan.Expense;
        // The in-memory header and the stored row are updated in the same transaction so both
        // carry the same generated lines.
        doc.Extra = voucherExtra.ToJsonString();

        await conn.ExecuteAsync(new CommandDefinition("UPDATE doc SET extra = @Extra::jsonb WHERE id = @Id",
            new { Extra = doc.Extra, Id = doc.Id }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Dimension codes are written only when non-blank, so absent dimensions are left out of the
    /// line rather than stored as empty strings.
    /// </summary>
    private static JsonObject Line(string code, decimal debit, decimal credit, string narration, YecLine dims)
    {
        var line = new JsonObject
        {
            ["accountCode"] = code, ["debit"] = debit, ["credit"] = credit, ["narration"] = narration
        };
        if (!string.IsNullOrWhiteSpace(dims.CostCenterCode)) line["costCenterCode"] = dims.CostCenterCode;
        if (!string.IsNullOrWhiteSpace(dims.JobCenterCode)) line["jobCenterCode"] = dims.JobCenterCode;
        if (!string.IsNullOrWhiteSpace(dims.ProjectCenterCode)) line["projectCenterCode"] = dims.ProjectCenterCode;
        return line;
    }
}
