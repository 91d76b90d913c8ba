/*
 * Works out and stores the flow status of a document after later documents have consumed its
 * lines, then repeats this for every document it drew from, all inside the caller's transaction.
 * Each status comes from live doc_line and doc_line_consumption rows and is written into the
 * flowStatus key of doc.extra. The rest of the code loads a document's header, lines and payment
 * legs for posting, picks the next gl_entry number, and reads required or optional values from
 * line and document extra JSON. Every bad value found there is reported as a
 * TalroriaPostingException with a short code.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Domain;

/// <summary>
/// The Talroria posting engine: turn a saved document into balanced stock_txn / gl_entry
/// rows and maintain stock_balance, in one transaction (docs/spec/03 — Posting engine).
/// Handles sales and purchase documents, credit/debit notes, transfers, stock
/// adjustments and journals — posting / cancelling / amending.
/// </summary>
public sealed partial class PostingEngine : IPostingEngine
{
    // Flow status on a source once a downstream doc consumes it (spec 03 — Document flow):
    // 'Completed' only when fully fulfilled AND invoiced.
    private static async Task RefreshSourceFlowStatusAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid sourceDocId, Guid userId, CancellationToken ct)
        => await RefreshSourceFlowStatusAsync(conn, tx, sourceDocId, userId, new HashSet<Guid>(), ct);

    /// <summary>
    /// Recursive worker for the refresh. After writing this document's status it walks to every
    /// document this one consumed from, so refreshing an invoice also updates the delivery note and
    /// then the order behind it. The same visited set and transaction are passed down the whole
    /// chain.
    /// </summary>
    private static async Task RefreshSourceFlowStatusAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid sourceDocId, Guid userId,
        HashSet<Guid> visited, CancellationToken ct)
    {
        // Add returns false for a document already seen, which stops a loop in the consumption
        // graph and skips repeat work when two paths reach the same upstream document.
        if (!visited.Add(sourceDocId))
        {
            return;
        }

        // Aggregates over live lines only. Because of the LEFT JOIN a document with no live lines
        // still returns one row with LineCount 0, since COUNT(l.id) skips nulls. A missing or
        // deleted document returns no row.
        var src = await conn.QuerySingleOrDefaultAsync<FlowStatusRow>(new CommandDefinition(
            """
            SELECT d.doc_type AS DocType, COUNT(l.id) AS LineCount,
                   COALESCE(SUM(l.qty), 0) AS Qty,
                   COALESCE(SUM(l.consumed_qty), 0) AS ConsumedQty
            FROM doc d
            LEFT JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
            WHERE d.id = @DocId AND NOT d.is_deleted
            GROUP BY d.doc_type
            """, new { DocId = sourceDocId }, transaction: tx, cancellationToken: ct));
        // Missing documents and documents without live lines keep their stored status, and their
        // predecessors are not visited from here.
        if (src is null || src.LineCount == 0)
        {
            return;
        }

        // These compare document totals, not single lines. Lines of 10 and 5 consumed 12 and 3
        // give 15 against 15, so the document counts as fully consumed. Line quantities summing to
        // 0 also count as fully consumed.
        var anyConsumed = src.ConsumedQty > 0m;
        var fullyConsumed = src.ConsumedQty >= src.Qty;
        // Orders and jobs get their own per-line rules below. Delivery notes and goods receipts
        // read consumption as invoicing, and invoices read it as returns.
        string? status = src.DocType switch
        {
            "SQ" => await QuoteFlowStatusAsync(conn, tx, sourceDocId, anyConsumed, ct),
            "SO" => await OrderFlowStatusAsync(conn, tx, sourceDocId, "SO", "DN", "SI", ct),
            "PO" => await OrderFlowStatusAsync(conn, tx, sourceDocId, "PO", "GRN", "PI", ct),
            "DN" or "GRN" => fullyConsumed ? "Invoiced" : anyConsumed ? "Partially Invoiced" : "Open",
            "SI" or "PI" => fullyConsumed ? "Returned" : anyConsumed ? "Partially Returned" : "Open",
            "JC" or "AWV" => await JobFlowStatusAsync(conn, tx, sourceDocId, src.DocType, ct),
            _ => null
        };
        // A null status means the document type has no flow status, so nothing is written and the
        // recursion stops here.
        if (status is null)
        {
            return;
        }

        // COALESCE turns a null extra into an empty object before jsonb_set, and create_missing
        // true adds the flowStatus key if it is absent. Other keys in extra are left as they are.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE doc
            SET extra = jsonb_set(COALESCE(extra, '{}'::jsonb), '{flowStatus}', to_jsonb(@FlowStatus::text), true),
                updated_by = @UserId
            WHERE id = @DocId
            """, new { DocId = sourceDocId, FlowStatus = status, UserId = userId },
            transaction: tx, cancellationToken: ct));

        // Upstream documents are those whose lines this document consumed. DISTINCT visits each of
        // them once even when many lines link to it.
        var predecessors = await conn.QueryAsync<Guid>(new CommandDefinition(
            """
            SELECT DISTINCT source_doc_id
            FROM doc_line_consumption
            WHERE target_doc_id = @TargetDocId AND NOT is_deleted
            """, new { TargetDocId = sourceDocId }, transaction: tx, cancellationToken: ct));
        foreach (var predecessor in predecessors.AsList())
        {
            await RefreshSourceFlowStatusAsync(conn, tx, predecessor, userId, visited, ct);
        }
    }

    /// <summary>
    /// Job status for a job card or an AWV document. It looks at the billable lines this document
    /// contributed to the job and measures how far each has been consumed. QuerySingleAsync throws
    /// when the doc row does not exist.
    /// </summary>
    private static async Task<string?> JobFlowStatusAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, string docType, CancellationToken ct)
    {
        // For JC: docId=jobId, so jobId=docId directly
        var (companyId, jobIdNullable) = await conn.QuerySingleAsync<(Guid CompanyId, Guid? JobId)>(new CommandDefinition(
            """
            SELECT company_id AS CompanyId, CASE WHEN doc_type = 'JC' THEN id ELSE garage_job_id END AS JobId FROM doc WHERE id = @DocId
            """, new { DocId = docId }, transaction: tx, cancellationToken: ct));

        // An AWV document with no garage job linked stays Open.
        if (jobIdNullable == null) return "Open";
        var jobId = jobIdNullable.Value;

        // Line states are loaded for the whole job. They are then narrowed to billable lines that
        // belong to this document and carry this document type.
        var lines = await JobLineStates.LoadAsync(conn, tx, companyId, jobId, ct);
        var thisDocLines = lines.Where(l => l.DocId == docId && l.DocType == docType && l.Billable).ToList();
        // A document with no billable lines on the job stays Open.
        if (!thisDocLines.Any()) return "Open";

        // Checked line by line. With lines of 2 and 3 consumed 2 and 1, the first test fails and
        // the next one returns Partially Invoiced.
        var allInvoiced = thisDocLines.All(l => l.ConsumedQty >= l.Qty);
        if (allInvoiced) return "Invoiced";

        var anyInvoiced = thisDocLines.Any(l => l.ConsumedQty > 0);
        if (anyInvoiced) return "Partially Invoiced";

        return "Open";
    }

    /// <summary>
    /// A quote is <c>Won</c> once any of its lines has been consumed, or once another
    /// document has been raised from it; otherwise it is <c>Open</c>.
    /// Recomputed from scratch each call.
    /// </summary>
    private static async Task<string?> QuoteFlowStatusAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, bool anyConsumed, CancellationToken ct)
    {
        if (anyConsumed)
        {
            return "Won";
        }

        // No consumption — a document raised from the quote still makes it Won.
        var hasSource = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (
                SELECT 1
                FROM doc_source_link
                WHERE source_doc_id = @DocId AND NOT is_deleted
            )
            """, new { DocId = docId }, transaction: tx, cancellationToken: ct));
        // Any live source link naming this quote as its source counts, even when no quantity was
        // consumed.
        return hasSource ? "Won" : "Open";
    }

    /// <summary>
    /// Order status from per-line quantities. The relation names are built from the three type
    /// codes, so a sales order looks for SO-&gt;DN, SO-&gt;SI and DN-&gt;SI consumption rows.
    /// </summary>
    private static async Task<string?> OrderFlowStatusAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, string orderType,
        string fulfilmentType, string invoiceType, CancellationToken ct)
    {
        // Fulfilment is what went straight to delivery notes or receipts, plus what was invoiced
        // straight from the order. Invoicing is what was invoiced straight from the order, plus
        // what was invoiced from lines that fulfilled this order. For example, an order line of 10
        // fully delivered, with 6 of that delivery invoiced, gives Fulfilled 10 and Invoiced 6.
        var rows = (await conn.QueryAsync<OrderFlowLineRow>(new CommandDefinition(
            """
            WITH order_lines AS (
                SELECT id, qty
                FROM doc_line
                WHERE doc_id = @DocId AND NOT is_deleted
            ),
            direct_fulfilment AS (
                SELECT c.source_line_id, SUM(c.qty) AS qty
                FROM doc_line_consumption c
                WHERE c.source_doc_id = @DocId
                  AND c.relation = @OrderToFulfilment
                  AND NOT c.is_deleted
                GROUP BY c.source_line_id
            ),
            direct_invoice AS (
                SELECT c.source_line_id, SUM(c.qty) AS qty
                FROM doc_line_consumption c
                WHERE c.source_doc_id = @DocId
                  AND c.relation = @OrderToInvoice
                  AND NOT c.is_deleted
                GROUP BY c.source_line_id
            ),
            fulfilment_lines AS (
                SELECT c.source_line_id AS order_line_id, c.target_line_id AS fulfilment_line_id
                FROM doc_line_consumption c
                WHERE c.source_doc_id = @DocId
                  AND c.relation = @OrderToFulfilment
                  AND NOT c.is_deleted
            ),
            invoiced_from_fulfilment AS (
                SELECT fl.order_line_id AS source_line_id, SUM(c.qty) AS qty
                FROM fulfilment_lines fl
                JOIN doc_line_consumption c ON c.source_line_id = fl.fulfilment_line_id
                  AND c.relation = @FulfilmentToInvoice
                  AND NOT c.is_deleted
                GROUP BY fl.order_line_id
            )
            SELECT ol.qty AS OrderedQty,
                   COALESCE(df.qty, 0) + COALESCE(di.qty, 0) AS FulfilledQty,
                   COALESCE(dfi.qty, 0) + COALESCE(di.qty, 0) AS InvoicedQty
            FROM order_lines ol
            LEFT JOIN direct_fulfilment df ON df.source_line_id = ol.id
            LEFT JOIN direct_invoice di ON di.source_line_id = ol.id
            LEFT JOIN invoiced_from_fulfilment dfi ON dfi.source_line_id = ol.id
            """,
            new
            {
                DocId = docId,
                OrderToFulfilment = orderType + "->" + fulfilmentType,
                OrderToInvoice = orderType + "->" + invoiceType,
                FulfilmentToInvoice = fulfilmentType + "->" + invoiceType
            },
            transaction: tx, cancellationToken: ct))).AsList();

        // An order with no live lines stays Open.
        if (rows.Count == 0)
        {
            return "Open";
        }

        var anyProgress = rows.Any(static r => r.FulfilledQty > 0m || r.InvoicedQty > 0m);
        // Completed needs every line fulfilled and invoiced to at least its ordered quantity. The
        // 10/10/6 line above makes the order Partial.
        var fullyComplete = rows.All(static r => r.FulfilledQty >= r.OrderedQty && r.InvoicedQty >= r.OrderedQty);

        return fullyComplete
            ? "Completed"
            : anyProgress
                ? "Partial"
                : "Open";
    }

    /// <summary>
    /// Entry numbers are counted per document, one more than the highest already stored. A document
    /// with no gl_entry rows starts at 1.
    /// </summary>
    private static async Task<int> NextEntryNoAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct) =>
        1 + await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COALESCE(MAX(entry_no), 0) FROM gl_entry WHERE doc_id = @DocId",
            new { DocId = docId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Reads the header with a row lock on the doc table only; company, party and currency rows are
    /// joined but not locked. The lock holds until the transaction ends. A missing currency row
    /// falls back to 2 decimals. EmirateCode uses the party's trimmed code and falls back to the
    /// company's when the party code is blank. A missing or empty discountAfterTax reads as 0, and
    /// a missing or deleted document throws DOC_NOT_FOUND.
    /// </summary>
    private static async Task<DocHeader> LoadDocForUpdateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct) =>
        await conn.QuerySingleOrDefaultAsync<DocHeader>(new CommandDefinition(
            """
            SELECT d.id AS Id, d.company_id AS CompanyId, d.branch_id AS BranchId, d.doc_type AS DocType,
                   d.doc_no AS DocNo, d.doc_date AS DocDate, d.status AS Status, d.amend_seq AS AmendSeq,
                   d.party_id AS PartyId, d.warehouse_id AS WarehouseId, d.doc_discount AS DocDiscount,
                   COALESCE(NULLIF(d.extra->>'discountAfterTax', ''), '0')::numeric AS DiscountAfterTax,
                   d.rounding AS Rounding, d.ref_doc_id AS RefDocId, d.currency AS Currency,
                   d.fx_rate AS FxRate, c.base_currency AS BaseCurrency, d.extra::text AS Extra,
                   d.garage_job_id AS ServiceOrderId,
                   COALESCE(dc.decimals, @DefaultDecimals)::int AS DocDecimals,
                   COALESCE(bc.decimals, @DefaultDecimals)::int AS BaseDecimals,
                   COALESCE(NULLIF(TRIM(p.emirate_code), ''), NULLIF(TRIM(c.emirate_code), '')) AS EmirateCode
            FROM doc d
            JOIN company c ON c.id = d.company_id
            LEFT JOIN party p ON p.id = d.party_id AND NOT p.is_deleted
            LEFT JOIN currency dc ON dc.code = d.currency        AND NOT dc.is_deleted
            LEFT JOIN currency bc ON bc.code = c.base_currency   AND NOT bc.is_deleted
            WHERE d.id = @DocId AND NOT d.is_deleted
            FOR UPDATE OF d
            """, new { DocId = docId, DefaultDecimals = 2 }, transaction: tx,
            cancellationToken: ct))
        ?? throw new TalroriaPostingException("DOC_NOT_FOUND", $"Document {docId} not found.");

    /// <summary>
    /// Lines come back in line_no order. The LEFT JOINs keep lines that have no item or tax code,
    /// leaving those columns null, while TrackSerial falls back to false.
    /// </summary>
    private static async Task<List<LineData>> LoadLinesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct) =>
        (await conn.QueryAsync<LineData>(new CommandDefinition(
            """
            SELECT l.id AS LineId, l.line_no AS LineNo, l.item_id AS ItemId, l.qty AS Qty,
                   l.factor AS Factor, l.rate AS Rate, l.disc_pct AS DiscPct, l.disc_amt AS DiscAmt,
                   l.tax_code_id AS TaxCodeId, l.warehouse_id AS WarehouseId, l.rack_id AS RackId,
                    l.ref_line_id AS RefLineId, l.rcm_category_id AS RcmCategoryId,
                    l.extra::text AS Extra, l.serial_nos AS SerialNos,
                    i.item_type AS ItemType, i.cost_method AS CostMethod, COALESCE(i.track_serial, false) AS TrackSerial,
                    t.rate AS TaxRate, t.kind AS TaxKind,
                    t.vat_box_sale AS BoxSale, t.vat_box_purchase AS BoxPurchase
            FROM doc_line l
            LEFT JOIN item i ON i.id = l.item_id
            LEFT JOIN tax_code t ON t.id = l.tax_code_id
            WHERE l.doc_id = @DocId AND NOT l.is_deleted
            ORDER BY l.line_no
            """, new { DocId = docId }, transaction: tx, cancellationToken: ct))).AsList();

    /// <summary>
    /// Only live payment legs are returned, in no set order.
    /// </summary>
    private static async Task<IReadOnlyList<PaymentLeg>> LoadPaymentsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct) =>
        (await conn.QueryAsync<PaymentLeg>(new CommandDefinition(
            "SELECT mode AS Mode, amount AS Amount, mode_id AS ModeId FROM doc_payment WHERE doc_id = @DocId AND NOT is_deleted",
            new { DocId = docId }, transaction: tx, cancellationToken: ct))).AsList();

    /// <summary>
    /// The property must be a JSON string that parses as a Guid. A missing property, a number or
    /// malformed text all give BAD_LINE_EXTRA.
    /// </summary>
    private static Guid RequiredGuidExtra(CalcLine line, string property, string docType)
    {
        using var document = ParseLineExtra(line, docType);
        if (document.RootElement.TryGetProperty(property, out var element)
            && element.ValueKind == JsonValueKind.String
            && Guid.TryParse(element.GetString(), out var id))
        {
            return id;
        }

        throw new TalroriaPostingException("BAD_LINE_EXTRA", $"Line {line.LineNo}: {docType} requires extra.{property}.");
    }

    /// <summary>
    /// Whitespace-only text counts as missing. Accepted values are returned trimmed.
    /// </summary>
    private static string RequiredStringExtra(CalcLine line, string property, string docType)
    {
        using var document = ParseLineExtra(line, docType);
        if (document.RootElement.TryGetProperty(property, out var element)
            && element.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(element.GetString()))
        {
            return element.GetString()!.Trim();
        }

        throw new TalroriaPostingException("BAD_LINE_EXTRA", $"Line {line.LineNo}: {docType} requires extra.{property}.");
    }

    /// <summary>
    /// The caller owns the returned JsonDocument and must dispose it, as both callers do with
    /// using. Blank extra and invalid JSON both give BAD_LINE_EXTRA, so callers see one error code.
    /// </summary>
    private static JsonDocument ParseLineExtra(CalcLine line, string docType)
    {
        if (string.IsNullOrWhiteSpace(line.Extra))
        {
            throw new TalroriaPostingException("BAD_LINE_EXTRA", $"Line {line.LineNo}: {docType} requires line extra metadata.");
        }

        try
        {
            return JsonDocument.Parse(line.Extra);
        }
        catch (JsonException ex)
        {
            throw new TalroriaPostingException("BAD_LINE_EXTRA", $"Line {line.LineNo}: {docType} line extra is not valid JSON: {ex.Message}");
        }
    }

    /// <summary>
    /// Blank extra, an absent key or a JSON null all give null, and so does a blank string. Any
    /// other non-string value throws BAD_DOC_EXTRA. A value of " ae-du " comes back as "AE-DU".
    /// </summary>
    private static string? OptionalDocStringExtra(string? extraJson, string property, string docType)
    {
        if (string.IsNullOrWhiteSpace(extraJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(extraJson);
            if (!document.RootElement.TryGetProperty(property, out var element)
                || element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                return null;
            }
            if (element.ValueKind != JsonValueKind.String)
            {
                throw new TalroriaPostingException("BAD_DOC_EXTRA", $"{docType} extra.{property} must be a string.");
            }
            var raw = element.GetString();
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim().ToUpperInvariant();
        }
        catch (JsonException ex)
        {
            throw new TalroriaPostingException("BAD_DOC_EXTRA", $"{docType} extra is not valid JSON: {ex.Message}");
        }
    }

    /// <summary>
    /// Accepts a JSON number, or a string parsed with the invariant culture and
    /// NumberStyles.Number, so "1,250.50" reads as 1250.50. Blank extra, an absent key or null give
    /// 0.
    /// </summary>
    private static decimal OptionalNonNegativeDecimalExtra(string? extraJson, string property, string docType)
    {
        if (string.IsNullOrWhiteSpace(extraJson))
        {
            return 0m;
        }

        try
        {
            using var document = JsonDocument.Parse(extraJson);
            if (!document.RootElement.TryGetProperty(property, out var element)
                || element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                return 0m;
            }
            decimal value;
            if (element.ValueKind == JsonValueKind.Number)
            {
                value = element.GetDecimal();
            }
            else if (element.ValueKind == JsonValueKind.String
                     && decimal.TryParse(element.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
            {
                value = parsed;
            }
            else
            {
                throw new TalroriaPostingException("BAD_DOC_EXTRA", $"{docType} extra.{property} must be a non-negative number.");
            }
            // The sign is checked before rounding, so -0.00001 is rejected rather than rounded to
            // zero.
            if (value < 0m)
            {
                throw new TalroriaPostingException("BAD_DOC_EXTRA", $"{docType} extra.{property} cannot be negative.");
            }
            return MoneyMath.Round4(value);
        }
        catch (JsonException ex)
        {
            throw new TalroriaPostingException("BAD_DOC_EXTRA", $"{docType} extra is not valid JSON: {ex.Message}");
        }
    }

    /// <summary>
    /// Mutable with a parameterless constructor so Dapper can fill it by column alias. DocNo starts
    /// as an empty string, not null.
    /// </summary>
    private sealed class AdvanceStateRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public decimal PostedNet { get; set; }
        public decimal AppliedNet { get; set; }
    }

    /// <summary>
    /// Same shape rules as AdvanceStateRow. Box, RcmCategoryId and EmirateCode stay nullable, while
    /// Direction defaults to an empty string.
    /// </summary>
    private sealed class AdvanceVatGroup
    {
        public string Direction { get; set; } = "";
        public Guid TaxCodeId { get; set; }
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
        public short? Box { get; set; }
        public Guid? RcmCategoryId { get; set; }
        public string? EmirateCode { get; set; }
    }

    private sealed partial record AssetPurchaseExtra(string FixedAssetAccountCode, decimal Taxable, decimal Vat);

    private sealed record AdjustPick(Guid DocId, decimal Amount, string AccountType);
}
