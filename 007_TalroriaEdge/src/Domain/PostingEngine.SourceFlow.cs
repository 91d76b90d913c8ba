/*
 * Validates which source documents a new draft may draw from, words the error shown when a source
 * line has too little left, and recomputes the flowStatus stored in each source document's extra
 * JSON. A status refresh starts at one document, derives its status from line quantities and
 * consumption rows according to its doc type, writes it, and then moves on to the documents that
 * document itself drew from, so a change ripples up a chain such as DN to SO. Every database
 * helper runs on the caller's connection and transaction, so its reads and writes belong to the
 * caller's unit of work. The line-extra helpers read JSON metadata on calculated lines either
 * strictly, throwing BAD_LINE_EXTRA, or leniently, falling back to a default.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Throws SOURCE_MULTI unless the set of source documents (id to doc type) is allowed for the
    /// target type. Zero or one source always passes. Several sources pass in three fixed cases: SI
    /// drawn only from DNs, PI drawn only from GRNs, and SI or PFI drawn only from JC/AWV with at
    /// most one JC.
    /// </summary>
    private static void EnforceSourceMultiplicity(
        string targetType,
        IReadOnlyDictionary<Guid, string> sourceDocs,
        IReadOnlySet<string>? multiOk = null,
        bool mixedOk = false)
    {
        if (sourceDocs.Count <= 1) return;
        // Because && binds tighter than ||, each of the three cases is tested on its own. The JC
        // rule caps JCs at one, so two AWVs with no JC also pass.
        if ((targetType == "SI" && sourceDocs.Values.All(t => t == "DN")) ||
            targetType == "PI" && sourceDocs.Values.All(t => t == "GRN") ||
            ((targetType is "SI" or "PFI") && sourceDocs.Values.All(
                t => t is "JC" or "AWV") && sourceDocs.Values.Count(
                t => t == "JC") <= 1))
            return;
        // Optional per-caller allowance, keyed as "SourceType>TargetType". For example, target SO
        // from two SQs passes when multiOk holds "SQ>SO". Mixed source types are rejected here
        // unless mixedOk is set, even if every type is allowed.
        if (multiOk is not null)
        {
            var groups = sourceDocs.Values.GroupBy(t => t).ToList();
            if ((groups.Count == 1 || mixedOk) && groups.All(g =>
                    g.Count() == 1 || multiOk.Contains(g.Key + ">" + targetType) ||
                    (g.Key == "DN" && targetType == "SI") ||
                    (g.Key == "GRN" && targetType == "PI"))) return;
        }
        throw new TalroriaPostingException("SOURCE_MULTI",
            targetType + " cannot source from multiple documents in one draft; " +
            "multi-source is allowed only for SI from DNs and PI from GRNs, or SI/PFI from one job card plus its additional work vouchers.");
    }

    /// <summary>
    /// Returns false only when extra.updateStock is JSON false or a string that trims to "false" in
    /// any case. A null or blank extra, a missing property, true, numbers and malformed JSON all
    /// mean the stock is updated.
    /// </summary>
    private static bool UpdatesStockFromExtra(string? extra)
    {
        if (string.IsNullOrWhiteSpace(extra)) return true;
        try
        {
            using var doc = JsonDocument.Parse(extra);
            if (!doc.RootElement.TryGetProperty("updateStock", out var prop)) return true;
            return prop.ValueKind switch
            {
                JsonValueKind.False => false,
                // Stored as `false`; tolerate "false" strings from any loose client.
                JsonValueKind.String => !string.Equals(prop.GetString()?.Trim(), "false",
                    StringComparison.OrdinalIgnoreCase),
                _ => true // true / anything else → normal behaviour
            };
        }
        catch (JsonException)
        {
            return true;
        }
    }

    /// <summary>
    /// Picks the word used in the shortfall message for a source-to-target pair. For example, (GRN,
    /// PI) gives "un-invoiced", and any pair not listed gives "open".
    /// </summary>
    private static string SourceBalanceLabel(string sourceType, string targetType) =>
        (sourceType, targetType) switch
        {
            ("SO" or "SQ", "DN") => "un-delivered",
            ("PO", "GRN") => "un-received",
            ("GRN", "PI") => "un-invoiced",
            ("DN" or "JC" or "AWV", "SI") => "un-invoiced",
            ("SI", "SR") => "un-returned",
            ("PI", "PR") => "un-returned",
            _ => "open"
        };

    /// <summary>
    /// Builds the text explaining why a source line cannot supply more. It lists each live
    /// SUBMITTED or AMENDED target document that consumed from the line, with that document's
    /// summed quantity. For example, remaining 2.5 with one consumer PI-7 at 3 gives "only 2.5
    /// available (3 consumed by PI-7)".
    /// </summary>
    private static async Task<string> SourceBalanceMessageAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid sourceLineId,
        decimal remaining, string balanceLabel, CancellationToken ct)
    {
        const string sql = """
            SELECT d.doc_no AS DocNo, d.doc_type AS DocType, SUM(c.qty) AS Qty
            FROM doc_line_consumption c
            JOIN doc d ON d.id = c.target_doc_id AND NOT d.is_deleted
            WHERE c.source_line_id = @SourceLineId
              AND NOT c.is_deleted
              AND d.status IN ('SUBMITTED', 'AMENDED')
            GROUP BY d.id, d.doc_no, d.doc_type, d.doc_date
            ORDER BY d.doc_date, d.doc_no
            """;
        // Grouping by d.id means two documents that share a doc_no still appear as separate
        // entries. The results come in date order, then number order.
        var children = (await conn.QueryAsync<ConsumptionChildRow>(
            new CommandDefinition(sql, new { SourceLineId = sourceLineId }, tx,
                cancellationToken: ct))).AsList();
        // With no consumers to name, the balance label explains the shortfall instead, e.g. "only
        // 2.5 remaining un-invoiced".
        if (children.Count == 0)
            return $"only {QtyText(remaining)} remaining {balanceLabel}";

        var details = string.Join(", ", children.Select(c =>
            $"{QtyText(c.Qty)} consumed by {c.DocNo}"));
        return $"only {QtyText(remaining)} available ({details})";
    }

    /// <summary>
    /// Invariant culture and at most four decimals with trailing zeros dropped: 2.5000 becomes
    /// "2.5", 3 becomes "3", and 1.23456 becomes "1.2346".
    /// </summary>
    private static string QtyText(decimal qty) => qty.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Entry point for a status refresh. It starts with an empty visited set, which the recursive
    /// overload uses to stop on cycles in the consumption graph.
    /// </summary>
    private static async Task RefreshSourceFlowStatusAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid sourceDocId, Guid userId, CancellationToken ct)
    {
        await RefreshSourceFlowStatusAsync(conn, tx, sourceDocId, userId, new HashSet<Guid>(), ct);
    }

    private static async Task RefreshSourceFlowStatusAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid sourceDocId, Guid userId,
        HashSet<Guid> visited, CancellationToken ct)
    {
        // Each document is processed once per refresh, so a document reachable along two paths, or
        // a cycle, causes no repeat writes or endless recursion.
        if (!visited.Add(sourceDocId)) return;

        // The LEFT JOIN keeps a document that has no live lines, giving LineCount 0. A missing or
        // soft-deleted document returns no row.
        const string statsSql = """
            SELECT d.doc_type AS DocType, COUNT(l.id) AS LineCount,
                   COALESCE(SUM(l.qty), 0) AS Qty,
                   COALESCE(SUM(l.consumed_qty), 0) AS ConsumedQty
            FROM doc d
            LEFT JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
            WHERE d.id = @DocId AND NOT d.is_deleted
            GROUP BY d.doc_type
            """;
        var stats = await conn.QuerySingleOrDefaultAsync<FlowStatusRow>(
            new CommandDefinition(statsSql, new { DocId = sourceDocId }, tx, cancellationToken: ct));
        if (stats is null || stats.LineCount == 0) return;

        // These are document-level totals, not checks per line. For example, lines of qty 5 and 3
        // with consumed 5 and 0 give 5 < 8, so a DN becomes "Partially Invoiced".
        var anyConsumed = stats.ConsumedQty > 0m;
        var allConsumed = stats.ConsumedQty >= stats.Qty;
        // SQ, SO, PO, JC and AWV need extra queries. DN/GRN and SI/PI use only the totals. Any
        // other doc type yields null, and nothing is written for it.
        var flowStatus = stats.DocType switch
        {
            "SQ" => await QuoteFlowStatusAsync(conn, tx, sourceDocId, anyConsumed, ct),
            "SO" => await OrderFlowStatusAsync(conn, tx, sourceDocId, "SO", "DN", "SI", ct),
            "PO" => await OrderFlowStatusAsync(conn, tx, sourceDocId, "PO", "GRN", "PI", ct),
            "DN" or "GRN" => allConsumed ? "Invoiced" : anyConsumed ? "Partially Invoiced" : "Open",
            "SI" or "PI" => allConsumed ? "Returned" : anyConsumed ? "Partially Returned" : "Open",
            "JC" or "AWV" => await JobFlowStatusAsync(conn, tx, sourceDocId, stats.DocType, ct),
            _ => null
        };
        if (flowStatus is null) return;

        // jsonb_set with create = true adds or replaces the flowStatus key. COALESCE turns a null
        // extra into an empty object first, so the first status can be written.
        await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE doc
                SET extra = jsonb_set(COALESCE(extra, '{}'::jsonb), '{flowStatus}', to_jsonb(@FlowStatus::text), true),
                    updated_by = @UserId
                WHERE id = @DocId
                """,
            new { DocId = sourceDocId, FlowStatus = flowStatus, UserId = userId },
            tx, cancellationToken: ct));

        // Selects the documents this one was drawn from, meaning the rows where it is the target.
        // For example, refreshing a DN next refreshes its SO, whose status counts invoicing done
        // through that DN.
        const string childSql = """
            SELECT DISTINCT source_doc_id
            FROM doc_line_consumption
            WHERE target_doc_id = @TargetDocId AND NOT is_deleted
            """;
        var childIds = (await conn.QueryAsync<Guid>(
            new CommandDefinition(childSql, new { TargetDocId = sourceDocId }, tx,
                cancellationToken: ct))).AsList();
        foreach (var childId in childIds)
            await RefreshSourceFlowStatusAsync(conn, tx, childId, userId, visited, ct);
    }

    /// <summary>
    /// The status is computed per billable line of this document within its garage job. A JC is its
    /// own job. Other types use garage_job_id, and a document with no job stays "Open".
    /// QuerySingleAsync requires the document row to exist.
    /// </summary>
    private static async Task<string?> JobFlowStatusAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid docId, string docType, CancellationToken ct)
    {
        const string jobSql = """
            SELECT company_id AS CompanyId, CASE WHEN doc_type = 'JC' THEN id ELSE garage_job_id END AS JobId FROM doc WHERE id = @DocId
            """;
        var (companyId, maybeJobId) = await conn.QuerySingleAsync<(Guid CompanyId, Guid? JobId)>(
            new CommandDefinition(jobSql, new { DocId = docId }, tx, cancellationToken: ct));
        if (maybeJobId is not { } jobId) return "Open";

        var states = await JobLineStates.LoadAsync(conn, tx, companyId, jobId, ct);
        // Only lines of this document and type count. Non-billable lines are ignored, so a
        // document with only non-billable lines reports "Open".
        var lines = states.Where(l => l.DocId == docId && l.DocType == docType && l.Billable).ToList();
        if (lines.Count == 0) return "Open";
        if (lines.All(l => l.ConsumedQty >= l.Qty)) return "Invoiced";
        return lines.Any(l => l.ConsumedQty > 0m) ? "Partially Invoiced" : "Open";
    }

    /// <summary>
    /// A quote is "Won" as soon as any of its quantity is consumed, or when any live
    /// doc_source_link names it as a source, even if no line quantity has been taken yet.
    /// </summary>
    private static async Task<string> QuoteFlowStatusAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, bool anyConsumed, CancellationToken ct)
    {
        if (anyConsumed) return "Won";
        var hasSource = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
                SELECT EXISTS (
                    SELECT 1
                    FROM doc_source_link
                    WHERE source_doc_id = @DocId AND NOT is_deleted
                )
                """, new { DocId = docId }, tx, cancellationToken: ct));
        return hasSource ? "Won" : "Open";
    }

    /// <summary>
    /// Status for an order (SO or PO) per order line. Relations are tagged as
    /// "Order-&gt;Fulfilment", for example "SO-&gt;DN". An invoice made straight from the order
    /// counts as both fulfilled and invoiced. Invoicing done through a fulfilment document is
    /// traced back to the order line by way of fulfilment_lines.
    /// </summary>
    private static async Task<string> OrderFlowStatusAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, string orderType,
        string fulfilmentType, string invoiceType, CancellationToken ct)
    {
        const string sql = """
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
            """;
        var rows = (await conn.QueryAsync<OrderFlowLineRow>(new CommandDefinition(sql, new
        {
            DocId = docId,
            OrderToFulfilment = $"{orderType}->{fulfilmentType}",
            OrderToInvoice = $"{orderType}->{invoiceType}",
            FulfilmentToInvoice = $"{fulfilmentType}->{invoiceType}"
        }, tx, cancellationToken: ct))).AsList();
        // An order with no live lines is "Open".
        if (rows.Count == 0) return "Open";
        var any = rows.Any(r => r.FulfilledQty > 0m || r.InvoicedQty > 0m);
        // "Completed" requires every line to be fully fulfilled and fully invoiced. For example,
        // an SO line of 10 delivered on a DN of 10 with an SI of 6 from that DN gives fulfilled 10
        // and invoiced 6, which is "Partial".
        var all = rows.All(r => r.FulfilledQty >= r.OrderedQty && r.InvoicedQty >= r.OrderedQty);
        return all ? "Completed" : any ? "Partial" : "Open";
    }

    /// <summary>
    /// Next GL entry_no for a document: max+1, so historical entry_nos are never reused.
    /// </summary>
    private static async Task<int> NextEntryNoAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct)
    {
        // Numbering is per doc_id. COALESCE turns "no entries yet" into 0, so a document's first
        // entry is 1.
        const string sql = "SELECT COALESCE(MAX(entry_no), 0) FROM gl_entry WHERE doc_id = @DocId";
        var max = await conn.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, new { DocId = docId }, tx, cancellationToken: ct));
        return max + 1;
    }

    /// <summary>
    /// Loads the header and takes a row lock on the doc row only (FOR UPDATE OF d), held until the
    /// transaction ends, so another transaction locking the same document waits. Throws
    /// DOC_NOT_FOUND for a missing or soft-deleted document.
    /// </summary>
    private static async Task<DocHeader> LoadDocForUpdateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct)
    {
        // A missing or empty discountAfterTax becomes 0. Decimals default to 2 when the currency
        // row is absent or deleted. The emirate code uses the party's trimmed code when it is
        // non-empty, otherwise the company's.
        const string sql = """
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
            """;
        var doc = await conn.QuerySingleOrDefaultAsync<DocHeader>(
            new CommandDefinition(sql, new { DocId = docId, DefaultDecimals = MoneyMath.DefaultDecimals }, tx, cancellationToken: ct));
        return doc ?? throw new TalroriaPostingException("DOC_NOT_FOUND", $"Document {docId} not found.");
    }

    private static async Task<List<LineData>> LoadLinesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct)
    {
        // The LEFT JOINs keep lines that have no item or tax code, with the item and tax fields
        // left null. Lines come back in line_no order, and soft-deleted lines are excluded.
        const string sql = """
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
            """;
        var lines = await conn.QueryAsync<LineData>(
            new CommandDefinition(sql, new { DocId = docId }, tx, cancellationToken: ct));
        return lines.AsList();
    }

    private static async Task<IReadOnlyList<PaymentLeg>> LoadPaymentsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct)
    {
        // Returns only live payment legs, in no fixed order. A document with no legs gives an
        // empty list.
        const string sql = """
            SELECT mode AS Mode, amount AS Amount, mode_id AS ModeId FROM doc_payment WHERE doc_id = @DocId AND NOT is_deleted
            """;
        var legs = await conn.QueryAsync<PaymentLeg>(
            new CommandDefinition(sql, new { DocId = docId }, tx, cancellationToken: ct));
        return legs.AsList();
    }

    /// <summary>
    /// Strict read. The property must be a JSON string that parses as a Guid. A number, a missing
    /// key or a blank extra raises BAD_LINE_EXTRA that names the line number and the doc type.
    /// </summary>
    private static Guid RequiredGuidExtra(CalcLine line, string property, string docType)
    {
        using var extra = ParseLineExtra(line, docType);
        if (extra.RootElement.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String
            && Guid.TryParse(value.GetString(), out var id))
            return id;
        throw new TalroriaPostingException("BAD_LINE_EXTRA",
            $"Line {line.LineNo}: {docType} requires extra.{property}.");
    }

    /// <summary>
    /// Strict read of a non-blank string, returned trimmed. A value that is only whitespace is
    /// rejected just like a missing one.
    /// </summary>
    private static string RequiredStringExtra(CalcLine line, string property, string docType)
    {
        using var extra = ParseLineExtra(line, docType);
        if (extra.RootElement.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString()))
            return value.GetString()!.Trim();
        throw new TalroriaPostingException("BAD_LINE_EXTRA",
            $"Line {line.LineNo}: {docType} requires extra.{property}.");
    }

    /// <summary>
    /// Lenient read: only a literal JSON true counts as set. The string "true", a missing key, a
    /// blank or malformed extra, and a root that is not an object all give false, so parsing never
    /// throws here.
    /// </summary>
    private static bool LineExtraFlag(CalcLine line, string property)
    {
        if (string.IsNullOrWhiteSpace(line.Extra)) return false;
        try
        {
            using var extra = JsonDocument.Parse(line.Extra);
            return extra.RootElement.ValueKind == JsonValueKind.Object &&
                   extra.RootElement.TryGetProperty(property, out var value) &&
                   value.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Shared strict parser. The caller owns the returned JsonDocument and must dispose it, as the
    /// callers above do with using. A blank extra and invalid JSON both become BAD_LINE_EXTRA, the
    /// latter with the parser's message.
    /// </summary>
    private static JsonDocument ParseLineExtra(CalcLine line, string docType)
    {
        if (string.IsNullOrWhiteSpace(line.Extra))
            throw new TalroriaPostingException("BAD_LINE_EXTRA",
                $"Line {line.LineNo}: {docType} requires line extra metadata.");
        try { return JsonDocument.Parse(line.Extra); }
        catch (JsonException ex)
        {
            throw new TalroriaPostingException("BAD_LINE_EXTRA",
                $"Line {line.LineNo}: {docType} line extra is not valid JSON: {ex.Message}");
        }
    }
}
