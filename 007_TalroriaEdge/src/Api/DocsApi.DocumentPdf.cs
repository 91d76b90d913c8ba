/*
 * Produces a document's PDF and validates one inventory line of a document being submitted. For
 * the PDF, the handler loads the document header within the caller's company. It then checks
 * branch access and the subscription feature, and picks a DOCUMENT print design. The design is
 * filled with the shared template payload and rendered. Line preparation checks the request fields
 * and loads the item inside the caller's transaction. It then resolves the unit ratio and returns
 * either a prepared line or an error result, never both.
 */
using System.Data.Common;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talroria.Edge.Security;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// The server's own PDF copy of a document. The design is the exact <c>?templateId=</c> when one
    /// is given, a party or branch assignment when one applies, or otherwise the default DOCUMENT
    /// design for the document's type. The data is filled by
    /// <see cref="Talroria.Edge.Printing.TemplatePayload.BuildAsync"/>, the same payload the designer's
    /// preview uses.
    /// </summary>
    public static async Task<IResult> DocumentPdfAsync(RequestScope scope, CancellationToken ct,
        NpgsqlDataSource db, Guid id, IEntitlements ent,
        [FromQuery] Guid? templateId = null, [FromQuery] string? format = null,
        [FromQuery] string? lang = null)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The company filter makes another company's document look the same as a missing one, so
        // both return NotFound.
        var head = await conn.QuerySingleOrDefaultAsync<PdfHeadRow>(new CommandDefinition(
            """
            SELECT d.doc_no AS DocNo, d.doc_type AS Type, d.branch_id AS BranchId, d.extra->>'source' AS Source, d.extra->>'reason' AS Reason
            FROM doc d
            WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted
            """,
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head is null)
            return ApiErrors.NotFound($"Document {id} not found.");

        // A non-null result is the denial response and is returned unchanged; access is checked
        // against the document's own branch.
        if (RequireDocAccess(user, head.Type, "view", head.BranchId) is { } brGate) return brGate;

        // Feature gate (the subscription ceiling): a downgraded company is stopped here.
        var gate = ApiErrors.FeatureGate(ent, FeatureFor(head.Type));
        if (gate is not null) return gate;

        // An adjusting journal prints the ADJ design, never the manual JV one.
        var type = head.Type == "JV" && string.Equals(head.Source, "ADJUSTMENT", StringComparison.OrdinalIgnoreCase)
            ? "ADJ"
            : head.Type;

        // An explicit ?templateId=, a ?format= or an Arabic ?lang= skips the party/branch lookup.
        if (!templateId.HasValue && string.IsNullOrWhiteSpace(format)
                && !string.Equals(lang, "ar", StringComparison.OrdinalIgnoreCase))
        {
            // Only a party or branch assignment overrides the choice. Any other source leaves
            // templateId null, so the query below falls back to the default design for the type.
            var res = await TemplatesApi.ResolveForDocAsync(conn, companyId, id, type, null, false, null, user?.UserId, ct: ct);
            if (res.Source is "party" or "branch") templateId = res.TemplateId;
        }

        // A DOCUMENT design: the exact template asked for, or the default one for this document's type.
        var row = await conn.QuerySingleOrDefaultAsync<(string LayoutText, bool Shared)?>(new CommandDefinition(
            "SELECT layout::text, (company_id IS NULL) FROM print_template " +
            "WHERE kind = 'DOCUMENT' AND NOT is_deleted AND (company_id = @CompanyId OR company_id IS NULL) " +
            "  AND ((@TemplateId IS NOT NULL AND id = @TemplateId) " +
            "       OR (@TemplateId IS NULL AND doc_type = @DocType)) " +
            "ORDER BY is_default DESC, company_id NULLS LAST LIMIT 1",
            new { CompanyId = companyId, TemplateId = templateId, DocType = type }, cancellationToken: ct));
        // With an explicit id, doc_type is not matched. Without one, defaults sort first and the
        // company's own designs sort before shared ones (NULLS LAST). For example, if both a
        // company default and a shared default exist, the company's default wins. The Shared flag
        // is passed to the theming step.
        var design = row is { } found
            ? await Talroria.Edge.Printing.BrandTheme.ApplyAsync(conn, companyId, found.LayoutText, found.Shared, ct)
            : null;
        if (string.IsNullOrWhiteSpace(design))
            return ApiErrors.Validation($"No print template is available for {type} - create one in Designers > Documents.");

        // The same TemplatePayload the designer's Preview uses - the two can't drift.
        var data = await Talroria.Edge.Printing.TemplatePayload.BuildAsync(conn, companyId, id, ct, true, false, null);
        // A null payload is reported as NotFound, just like a missing header.
        if (data is null)
            return ApiErrors.NotFound($"Document {id} not found.");

        try
        {
            // Parsing sits inside the try, so malformed template JSON becomes the validation error
            // below rather than a server error.
            using var tpl = System.Text.Json.JsonDocument.Parse(design);
            byte[] pdf = await Talroria.Edge.Printing.TemplatePdf.RenderAsync(tpl.RootElement, data, ct);
            // Characters that are invalid in file names are replaced, so "INV/001" becomes
            // "INV_001".
            var cleanNo = string.Join("_", head.DocNo.Split(Path.GetInvalidFileNameChars()));
            // The label comes from the stored type, except for adjusting journals, which get their
            // own name.
            var label = type == "ADJ" && head.Type == "JV" ? "Adjustment Journal" : DocTypeNames.NameOf(head.Type);
            return Results.File(pdf, "application/pdf", $"{label} {cleanNo}.pdf");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation was rethrown above, so only real rendering failures reach here. Only
            // the exception type name is shown to the caller.
            return ApiErrors.Validation(
                $"The PDF could not be produced from this template ({ex.GetType().Name}). " +
                "Print it from the browser instead, or check the template in Designers > Documents.");
        }
    }

    /// <summary>Materialise an inventory line's item and UOM ratio: active STOCK items only,
    /// with the UOM resolved against the item's own units.</summary>
    private static async Task<(PreparedInventoryLine Line, IResult? Error)> PrepareInventoryLineAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocSubmitLine req, int index, Guid companyId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.ItemCode))
            return (null!, ApiErrors.Validation($"lines[{index}].itemCode is required."));
        // This pattern rejects a missing quantity as well as zero or negative values. A missing
        // rate passes and becomes 0 when the line is built.
        if (req.Qty is not > 0) return (null!, ApiErrors.Validation($"lines[{index}].qty must be greater than zero."));
        if (req.Rate < 0) return (null!, ApiErrors.Validation($"lines[{index}].rate cannot be negative."));

        // FieldLimits.Line returns an error message, or null when the values are within limits.
        var lineBad = FieldLimits.Line($"lines[{index}]", req.Qty, req.Rate);
        if (lineBad is not null) return (null!, ApiErrors.Validation(lineBad));

        // The code is compared upper-cased after normalisation. Inactive items are allowed only
        // when the session setting talroria.allow_inactive is 'ALL'; an unset setting reads as
        // empty. The inner joins mean an item without a base unit or tax code is reported as not
        // found. The RCM category falls back to the item group's.
        var item = await conn.QuerySingleOrDefaultAsync<ItemRow>(new CommandDefinition(
            """
            SELECT i.id AS Id, i.code AS Code, i.item_type AS ItemType,
                   i.name AS Name,
                   i.base_uom AS BaseUomId, bu.code AS BaseUomCode,
                   i.sales_uom AS SalesUomId, su.code AS SalesUomCode,
                   i.purchase_uom AS PurchaseUomId, pu.code AS PurchaseUomCode,
                   COALESCE(i.standard_cost, 0) AS StandardCost, i.vat_code_id AS VatCodeId,
                   i.track_serial AS TrackSerial,
                   COALESCE(i.rcm_category_id, ig.rcm_category_id) AS RcmCategoryId,
                   t.code AS VatCode, t.rate AS TaxRate, t.kind AS VatKind
            FROM item i
            JOIN uom bu ON bu.id = i.base_uom
            JOIN tax_code t ON t.id = i.vat_code_id
            LEFT JOIN item_group ig ON ig.id = i.group_id
            LEFT JOIN uom su ON su.id = i.sales_uom
            LEFT JOIN uom pu ON pu.id = i.purchase_uom
            WHERE i.company_id = @CompanyId AND UPPER(i.code) = @Code
              AND (i.is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT i.is_deleted
            """, new { CompanyId = companyId, Code = NormalizePostingCodeOrNull(req.ItemCode) }, tx, cancellationToken: ct));

        if (item is null)
            return (null!, ApiErrors.Validation($"itemCode '{req.ItemCode!.Trim()}' was not found or is inactive."));

        // Items of any type other than STOCK are rejected here, after the lookup, so the error can
        // name the item's actual type.
        if (item.ItemType != "STOCK")
            return (null!, ApiErrors.Validation(
                $"itemCode '{item.Code}' is {item.ItemType}; inventory transactions require STOCK items."));

        var uoms = await ResolveLineUomAsync(conn, tx, item, req.UomCode, false, ct);

        // An error from unit resolution is passed through unchanged.
        if (uoms.Error is not null) return (null!, uoms.Error);

        // The description takes the first non-null of Description, Narration and Remarks, and
        // becomes null if blank. Qty! cannot fail because qty was validated above.
        return (new PreparedInventoryLine(0, item, NullIfBlank(req.Description ?? req.Narration ?? req.Remarks),
                req.Qty, uoms.UomId, uoms.Factor, req.Rate ?? 0, Guid.Empty, "{}"), null);
    }
}
