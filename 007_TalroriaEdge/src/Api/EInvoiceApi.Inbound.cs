/*
 * Imports a supplier's e-invoice XML as a draft purchase invoice. The handler checks the feature
 * gate and company settings, parses the XML, and builds an idempotency key from the SHA-256 of the
 * raw text, so uploading the same XML again returns the earlier draft. Inside one serializable
 * transaction it resolves the supplier, a default branch and warehouse, and then each line's item,
 * unit and tax. For each line it computes rounded totals and tries to match an open GRN line. It
 * then writes the doc header, lines, GRN links, an INBOUND queue row and an archive entry, and
 * commits only after all of these succeed.
 */
using Dapper;
using Talroria.Contracts;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using System.Data;
using System.Data.Common;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class EInvoiceApi
{
    /// <summary>
    /// Any lookup that fails returns a validation result before commit, so a partly resolved
    /// invoice writes nothing.
    /// </summary>
    private static async Task<IResult> ReceiveSupplierInvoice(
        NpgsqlDataSource db, RequestScope scope, IEntitlements ent, EInvoiceInboundImportRequest req, CancellationToken ct)
    {
        // The gate helper yields a ready error result when the feature is off, and null when it is
        // on.
        if (ApiErrors.FeatureGate(ent, Feature.UaeEInvoice) is { } gate) return gate;
        if (req is null || string.IsNullOrWhiteSpace(req.Xml)) return ApiErrors.Validation("xml is required.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var settings = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled || !settings.ReceiveSupplierInvoices)
            return ApiErrors.Validation(
                "Inbound supplier e-invoices are disabled in Settings > UAE E-Invoicing.");

        InboundInvoice parsed;
        // Only InvalidOperationException is turned into a validation message. Other parser
        // exceptions propagate.
        try { parsed = ParseInboundInvoice(req.Xml); }
        catch (InvalidOperationException ex) { return ApiErrors.Validation(ex.Message); }
        var xmlHash = Sha256(req.Xml);
        // The key combines the company id (32 hex digits, no hyphens) with the hash of the exact
        // XML text. Any change in whitespace gives a new key and a new draft.
        var idempotencyKey = $"einvoice-in:{companyId:N}:{xmlHash}";

        // Because the duplicate check and the inserts run in the same serializable transaction,
        // two concurrent imports of one XML cannot both pass the check and commit.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // This finds the earlier import through the queue row written further down. The invoice
        // number comes from the top-level invoiceNo in that row's validation JSON, falling back to
        // the draft's doc_no.
        var existing = await conn.QuerySingleOrDefaultAsync<InboundExisting>(new CommandDefinition(
            """
SELECT q.id AS QueueId, d.id AS DraftDocId, d.doc_no AS DraftDocNo,
       p.code AS SupplierCode, p.name AS SupplierName, q.invoice_uuid AS InvoiceUuid,
       COALESCE((q.validation->>'invoiceNo'), d.doc_no) AS InvoiceNo
FROM einvoice_queue q
JOIN doc d ON d.id = q.doc_id AND d.company_id = q.company_id
JOIN party p ON p.id = d.party_id
WHERE q.company_id = @CompanyId AND q.idempotency_key = @IdempotencyKey
  AND q.direction = 'INBOUND' AND NOT q.is_deleted
""",
            new { CompanyId = companyId, IdempotencyKey = idempotencyKey }, tx,
            cancellationToken: ct));
        if (existing is not null)
        {
            // The transaction is committed only to close it; nothing was written. Both line counts
            // come from the new parse, because the earlier match count is not reread.
            await tx.CommitAsync(ct);
            return Results.Ok(new EInvoiceInboundImportResultDto(
                existing.QueueId, existing.DraftDocId, existing.DraftDocNo, existing.SupplierCode,
                existing.SupplierName, existing.InvoiceNo, existing.InvoiceUuid,
                parsed.Lines.Count, parsed.Lines.Count,
                new() { "XML was already imported; existing draft returned." }));
        }

        var supplier = await ResolveInboundSupplierAsync(
            conn, tx, companyId, req.SupplierCode, parsed, ct);
        if (supplier is null)
            return ApiErrors.Validation(
                "Supplier could not be matched by supplierCode, TRN/TIN, or legal name.");

        // This picks the active branch with the lowest code. If no branch exists, the draft is
        // saved with a null branch_id.
        var defaultBranch = await conn.QuerySingleOrDefaultAsync<DefaultBranch>(new CommandDefinition(
            """
SELECT b.id AS BranchId, b.default_warehouse_id AS WarehouseId
FROM branch b
WHERE b.company_id = @CompanyId AND b.is_active AND NOT b.is_deleted
ORDER BY b.code
LIMIT 1
""", new { CompanyId = companyId }, tx, cancellationToken: ct));
        // The branch's default warehouse is used first, then the lowest-coded active warehouse in
        // the company.
        var defaultWarehouse = defaultBranch?.WarehouseId
            ?? await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
SELECT id FROM warehouse
WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
ORDER BY code
LIMIT 1
""", new { CompanyId = companyId }, tx, cancellationToken: ct));
        if (defaultWarehouse is null) return ApiErrors.Validation("no active warehouse exists in this company.");

        var resolved = new List<InboundResolvedLine>();
        var notes = new List<string>();
        decimal subtotal = 0m; decimal vatTotal = 0m;
        var linkedGrn = new HashSet<Guid>();
        // Lines are resolved in XML order, and the first unresolved item, unit or tax aborts the
        // whole import.
        for (var i = 0; i < parsed.Lines.Count; i++)
        {
            var line = parsed.Lines[i];
            var item = await ResolveInboundItemAsync(
                conn, tx, companyId, line.ItemCode, line.Description, ct);
            if (item is null) return ApiErrors.Validation(
                $"line {line.LineNo}: item '{line.ItemCode ?? line.Description}' was not found.");
            // The item's base unit is passed as the fallback when the XML gives no usable unit
            // code.
            var uom = await ResolveInboundUomAsync(conn, tx, line.UnitCode, item.BaseUomId, ct);
            if (uom is null) return ApiErrors.Validation(
                $"line {line.LineNo}: unit '{line.UnitCode}' was not found.");
            var tax = await ResolveInboundTaxAsync(
                conn, tx, line.TaxRate, line.TaxCategoryCode, item.VatCodeId, ct);
            if (tax is null) return ApiErrors.Validation(
                $"line {line.LineNo}: tax category/rate could not be matched.");
            // Example: qty 2 at rate 10.50 gives 21.00, and a 5% tax gives 1.05 VAT. Each line is
            // rounded before summing, so the header totals equal the sum of the stored line
            // values.
            var lineTotal = MoneyMath.Round2(line.Qty * line.Rate);
            var vat = MoneyMath.Round2(lineTotal * tax.Rate / 100m);
            subtotal += lineTotal; vatTotal += vat;

            // GRN matching uses the supplier, the item and the quantity. A line with no match is
            // still imported, and the miss is only noted.
            var grn = await MatchOpenGrnLineAsync(
                conn, tx, companyId, supplier.Id, item.Id, line.Qty, ct);
            if (grn is null)
                notes.Add($"line {line.LineNo}: no open GRN line found for {item.Code}; draft line remains independent.");
            else linkedGrn.Add(grn.SourceDocId);
            // Line numbers are renumbered 1..n rather than taken from the XML. The stored line
            // total includes VAT.
            resolved.Add(new InboundResolvedLine(
                i + 1, item, line.Description, line.Qty, uom.Id, uom.Factor, line.Rate,
                tax.Id, vat, lineTotal + vat, grn?.SourceLineId));
        }
        var grand = subtotal + vatTotal;
        var docId = Guid.NewGuid();
        // The GUID suffix keeps each draft number unique until a real number is assigned.
        var docNo = $"DRAFT-IN-{Guid.NewGuid():N}";
        // The UUID from the XML is used when present; otherwise a new one is generated.
        var invoiceUuid = parsed.InvoiceUuid ?? Guid.NewGuid();
        // This JSON goes into doc.extra and keeps the supplier's own invoice number and issue
        // date.
        var validation = System.Text.Json.JsonSerializer.Serialize(new
        {
            inboundEInvoice = new
            {
                invoiceNo = parsed.InvoiceNo,
                issueDate = parsed.IssueDate,
                profile = "PINT_AE_INBOUND"
            }
        }, JsonOpts);
        // The header is a 'PI' in DRAFT at fx_rate 1. ref_doc_id is set only when exactly one
        // distinct GRN was matched; with several, the links live only in doc_source_link. The date
        // is the XML issue date or today, as yyyy-MM-dd cast to date.
        await conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO doc
  (id, company_id, branch_id, doc_type, doc_no, doc_date, status, party_id,
   warehouse_id, currency, fx_rate, ref_doc_id, subtotal, taxable, vat_total,
   grand_total, notes, extra, updated_by)
VALUES
  (@Id, @CompanyId, @BranchId, 'PI', @DocNo, @DocDate::date, 'DRAFT', @PartyId,
   @WarehouseId, @Currency, 1, @RefDocId, @Subtotal, @Taxable, @VatTotal,
   @GrandTotal, @Notes, @Extra::jsonb, @UserId)
""",
            new
            {
                Id = docId, CompanyId = companyId, BranchId = defaultBranch?.BranchId,
                DocNo = docNo, DocDate = parsed.IssueDate ?? DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd"),
                PartyId = supplier.Id, WarehouseId = defaultWarehouse,
                Currency = parsed.Currency, RefDocId = linkedGrn.Count == 1 ? linkedGrn.Single() : (Guid?)null,
                Subtotal = subtotal, Taxable = subtotal, VatTotal = vatTotal, GrandTotal = grand,
                Notes = "Imported supplier e-invoice " + parsed.InvoiceNo,
                Extra = validation,
                UserId = userId
            }, tx, cancellationToken: ct));
        // Every line takes the single default warehouse chosen above, and discount is stored as
        // zero.
        foreach (var line in resolved)
            await conn.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO doc_line
  (doc_id, line_no, item_id, description, qty, uom_id, factor, rate,
   disc_pct, tax_code_id, vat_amt, line_total, warehouse_id, ref_line_id, extra, updated_by)
VALUES
  (@DocId, @LineNo, @ItemId, @Description, @Qty, @UomId, @Factor, @Rate,
   0, @TaxCodeId, @VatAmt, @LineTotal, @WarehouseId, @RefLineId, '{}'::jsonb, @UserId)
""",
                new
                {
                    DocId = docId, line.LineNo, ItemId = line.Item.Id, line.Description,
                    line.Qty, line.UomId, line.Factor, line.Rate, line.TaxCodeId,
                    line.VatAmt, line.LineTotal, WarehouseId = defaultWarehouse,
                    line.RefLineId, UserId = userId
                }, tx, cancellationToken: ct));
        // Each distinct matched GRN document gets one link row. ON CONFLICT keeps a repeated link
        // from failing the transaction.
        foreach (var sourceId in linkedGrn)
            await conn.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO doc_source_link (doc_id, source_doc_id, updated_by)
VALUES (@DocId, @SourceDocId, @UserId)
ON CONFLICT (doc_id, source_doc_id) DO NOTHING
""", new { DocId = docId, SourceDocId = sourceId, UserId = userId }, tx, cancellationToken: ct));

        var queueId = Guid.NewGuid();
        // This row, parked and already ACCEPTED, carries the idempotency key that the duplicate
        // check searches for. Its top-level invoiceNo feeds that query's result. The ASP code
        // falls back to 'INBOUND' when settings have none.
        await conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO einvoice_queue
  (id, company_id, doc_id, direction, invoice_uuid, asp_code, mode, status,
   idempotency_key, payload_hash, validation, updated_by)
VALUES
  (@Id, @CompanyId, @DocId, 'INBOUND', @InvoiceUuid, @AspCode, 'PARK', 'ACCEPTED',
   @IdempotencyKey, @PayloadHash, @Validation::jsonb, @UserId)
""",
            new
            {
                Id = queueId, CompanyId = companyId, DocId = docId, InvoiceUuid = invoiceUuid,
                AspCode = string.IsNullOrWhiteSpace(settings.Asp?.Code) ? "INBOUND" : settings.Asp.Code,
                IdempotencyKey = idempotencyKey,
                PayloadHash = xmlHash,
                Validation = System.Text.Json.JsonSerializer.Serialize(new
                {
                    status = "PASS",
                    profile = "PINT_AE_INBOUND",
                    invoiceNo = parsed.InvoiceNo,
                    matchedLines = resolved.Count(x => x.RefLineId is not null)
                }, JsonOpts),
                UserId = userId
            }, tx, cancellationToken: ct));
        // The raw XML and its hash are archived inside the same transaction, tied to the new doc
        // and queue row.
        await EnsureInboundArchiveAsync(
            conn, tx, companyId, docId, userId, queueId, req.Xml, xmlHash, ct);
        await tx.CommitAsync(ct);
        // The matched count is the number of lines linked to a GRN line, and the notes list each
        // line left unmatched.
        return Results.Ok(new EInvoiceInboundImportResultDto(
            queueId, docId, docNo, supplier.Code, supplier.Name, parsed.InvoiceNo,
            invoiceUuid, resolved.Count, resolved.Count(x => x.RefLineId is not null), notes));
    }
    /// <summary>
    /// Item lookup result. BaseUomId and VatCodeId serve as fallbacks when the XML line gives no
    /// unit or tax.
    /// </summary>
    private sealed record InboundItem(Guid Id, string Code, string Name, Guid BaseUomId, Guid? VatCodeId);
    /// <summary>
    /// WarehouseId is nullable because a branch may have no default warehouse.
    /// </summary>
    private sealed record DefaultBranch(Guid BranchId, Guid? WarehouseId);
    /// <summary>
    /// LineNo is the renumbered position, LineTotal includes VAT, and RefLineId is the matched GRN
    /// line or null.
    /// </summary>
    private sealed record InboundResolvedLine(int LineNo, InboundItem Item, string Description,
        decimal Qty, Guid UomId, decimal Factor, decimal Rate, Guid TaxCodeId,
        decimal VatAmt, decimal LineTotal, Guid? RefLineId);
}
