using System.Collections.Concurrent;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The sample builder, the sample-document list, the PDF preview and the two row shapes that the split TemplatesApi files call; moved here from the older one-file copy TemplatesApi.10.cs, which stays out of the build (README).
/// </summary>
public static partial class TemplatesApi
{

    /// <summary>
    /// Snapshot of the locked row that the write paths decide on. OwnerCompanyId null marks a stock
    /// template.
    /// </summary>
    private sealed class Existing
    {
        public Guid Id { get; set; }
        public Guid? OwnerCompanyId { get; set; }
        public string Kind { get; set; } = "";
        public string? DocType { get; set; }
        public string Name { get; set; } = "";
        public int Version { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>Shared SELECT: kind/name normalised, "Standard" templates flagged, default resolved.</summary>
    private sealed class Row
    {
        public Guid Id { get; set; }
        public string Kind { get; set; } = "";
        public string? DocType { get; set; }
        public string Name { get; set; } = "";
        public bool IsDefault { get; set; }
        public int Version { get; set; }
        public string LayoutJson { get; set; } = "{}";
        public bool IsSystem { get; set; }
        public bool OverridesStandard { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
    }

    /// <summary>GET /api/v1/templates/sample-documents?docType=&amp;q= — recent documents of the
    /// chosen type for the Insert-field picker's sample chooser — but only documents the
    /// caller's branch scope covers.</summary>
    public static async Task<IResult> SampleDocumentsAsync(
        string? docType, string? q, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users,
        CancellationToken ct)
    {
        var docTypeNorm = docType?.Trim().ToUpperInvariant();
        // Upper-cased before the printable check, so "si" matches SI.
        if (string.IsNullOrWhiteSpace(docTypeNorm) || !TemplateDictionary.IsPrintable(docTypeNorm))
            return ApiErrors.Validation("docType must be a printable document type.");

        Guid companyId = await scope.CompanyIdAsync(ct);
        var user = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Only submitted or amended documents, newest first, at most 15. The filter text is
        // matched case-insensitively against the document number or the party name, and a blank
        // text is sent as null so the filter is off.
        var rows = await conn.QueryAsync<TemplateSampleDocDto>(new CommandDefinition("""
            SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_date::text AS Date, p.name AS PartyName,
                   d.grand_total AS GrandTotal, d.status AS Status
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            WHERE d.company_id = @CompanyId AND d.doc_type = @DocType AND NOT d.is_deleted
              AND d.status IN ('SUBMITTED', 'AMENDED')
              AND (@Q IS NULL OR d.doc_no ILIKE '%' || @Q || '%' OR p.name ILIKE '%' || @Q || '%')
              AND (@AllBranches OR d.branch_id IS NULL OR d.branch_id = ANY(@Branches))
            ORDER BY d.doc_date DESC, d.doc_no DESC
            LIMIT 15
            """,
            new { CompanyId = companyId, DocType = docTypeNorm, Q = string.IsNullOrWhiteSpace(q) ? null : q.Trim(),
                  AllBranches = user?.EffectiveAllBranches ?? true, Branches = user?.AllowedBranchIds.ToArray() ?? [] },
            cancellationToken: ct));
        return Results.Ok(rows.ToList());
    }

    /// <summary>
    /// POST /api/v1/templates/preview-pdf — renders a layout JSON against sample or real data when it
    /// passes structural validation, else 422 with the validator's problems.
    /// </summary>
    public static async Task<IResult> PreviewPdfAsync(
        TemplatePreviewRequest req, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        var kind = string.IsNullOrWhiteSpace(req.Kind) ? "DOCUMENT" : req.Kind.Trim().ToUpperInvariant();
        var docType = string.IsNullOrWhiteSpace(req.DocType)
            ? (kind == "LABEL" ? "ITEM" : "SI")
            : req.DocType.Trim().ToUpperInvariant();
        if (ValidateTemplateDocType(kind, kind == "LABEL" ? null : docType) is { } typeErr) return ApiErrors.Validation(typeErr);
        // The layout is checked before any database work, so an invalid layout costs no queries
        // and returns 422 with every problem listed.
        if (Reject(kind, kind == "LABEL" ? null : docType, req.Layout) is { } reject) return reject;

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Images ride on the editor-preview path too: the preview must show the real letterhead.
        var (sampleDict, _, _, _) = await BuildSampleAsync(
            conn, user, companyId, kind, docType, req.DocId, user is null || user.Has("designers.view"), ct, includeImages: true);
        // Goes through the same serialisation as the sample endpoint, so the preview renders
        // exactly the keys the designer saw.
        var data = TemplateData.FromJson(JsonSerializer.SerializeToElement(sampleDict, WebJson));

        byte[] pdf;
        // Cancellation is excluded from the filter, so an aborted request stays aborted instead of
        // turning into a 422. Only the exception type name reaches the client, never its message.
        try { pdf = await TemplatePdf.RenderAsync(req.Layout, data, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A layout that validates but can't be rendered surfaces as a readable validation
            // error here, not a truncated PDF stream.
            return ApiErrors.Validation("The preview PDF couldn't be produced from this layout. " +
                $"Undo your last change, or save a copy and try again. ({ex.GetType().Name})");
        }

        return Results.File(pdf, "application/pdf", fileDownloadName: "template-preview.pdf");
    }

    /// <summary>Builds the designer's sample values — the same resolution both template endpoints use, so
    /// the preview sample and the picker can never tell different stories. With real data allowed, a
    /// document of the template's doc type is used (the given docId, or the most recent one in the
    /// caller's branch scope); otherwise the generated sample over the company's own details.</summary>
    private static async Task<(IReadOnlyDictionary<string, object?> Sample, string Source, Guid? SampleDocId, string? SampleDocNo)> BuildSampleAsync(
        NpgsqlConnection conn, TalroriaUser? user, Guid companyId, string kind, string docType, Guid? docId, bool mayUseRealData, CancellationToken ct, bool includeImages = false)
    {
        // The company's own details come from the printing company's records, never the built-in fixture.
        var company = await TemplatePayload.CompanyBlockAsync(conn, companyId, includeImages, ct);

        // Labels never use documents. An item takes the place of a document as the real data.
        if (kind == "LABEL")
        {
            // Prefer the most recently updated active item that HAS a barcode (primary first), falling
            // back to any active item, then the generated sample. If the chosen item has no barcode
            // row, the label keeps the sample's barcode.
            var item = mayUseRealData ? await conn.QuerySingleOrDefaultAsync<(string Code, string Name, string? NameAr, string? Barcode)?>(new CommandDefinition("""
                SELECT i.code, i.name, i.name_ar, bc.barcode
                FROM item i
                LEFT JOIN LATERAL (
                    SELECT barcode FROM item_barcode ib
                    WHERE ib.item_id = i.id AND NOT ib.is_deleted
                    ORDER BY ib.is_primary DESC, ib.updated_at DESC
                    LIMIT 1) bc ON true
                WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND i.is_active
                ORDER BY (bc.barcode IS NOT NULL) DESC, i.updated_at DESC
                LIMIT 1
                """, new { CompanyId = companyId }, cancellationToken: ct)) : null;
            var labelSample = new Dictionary<string, object?>(
                TemplateSamples.Generate("LABEL", null, company, AmountWordsStyle.International), StringComparer.Ordinal);
            if (item is not null)
            {
                // Copies the generated item block, so fields the query does not return, such as
                // the price, keep their sample values.
                var itemSample = new Dictionary<string, object?>((IReadOnlyDictionary<string, object?>)labelSample["item"]!, StringComparer.Ordinal)
                {
                    ["code"] = item.Value.Code, ["name"] = item.Value.Name, ["nameAr"] = item.Value.NameAr ?? "",
                };
                // A blank barcode keeps the sample's barcode, so the barcode element still has
                // something to render.
                if (!string.IsNullOrWhiteSpace(item.Value.Barcode)) itemSample["barcode"] = item.Value.Barcode;
                labelSample["item"] = itemSample;
                // Labels report source "document" with the item code standing in as the document
                // number, and no document id.
                return (labelSample, "document", null, item.Value.Code);
            }
            return (labelSample, "generated", null, null);
        }

        // A real document of this type, when one is reachable in the caller's branch scope.
        if (mayUseRealData)
        {
            // Without a user every branch is allowed, matching SampleDocumentsAsync.
            var allBranches = user?.EffectiveAllBranches ?? true;
            var branchIds = user?.AllowedBranchIds.ToArray() ?? [];
            (Guid Id, string DocNo)? doc = docId is { } forced
                ? await conn.QuerySingleOrDefaultAsync<(Guid, string)?>(new CommandDefinition("""
                    SELECT d.id, d.doc_no FROM doc d
                    WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type = @DocType
                      AND (@AllBranches OR d.branch_id IS NULL OR d.branch_id = ANY(@Branches))
                    """, new { Id = forced, CompanyId = companyId, DocType = docType, AllBranches = allBranches, Branches = branchIds }, cancellationToken: ct))
                : await conn.QuerySingleOrDefaultAsync<(Guid, string)?>(new CommandDefinition("""
                    SELECT d.id, d.doc_no FROM doc d
                    WHERE d.company_id = @CompanyId AND d.doc_type = @DocType AND NOT d.is_deleted
                      AND d.status IN ('SUBMITTED', 'AMENDED')
                      AND (@AllBranches OR d.branch_id IS NULL OR d.branch_id = ANY(@Branches))
                    ORDER BY d.doc_date DESC, d.doc_no DESC
                    LIMIT 1
                    """, new { CompanyId = companyId, DocType = docType, AllBranches = allBranches, Branches = branchIds }, cancellationToken: ct));
            if (doc is not null)
            {
                // Job cards and AWV documents redact prices for users the garage rules don't allow to see them.
                var cannotSeePrices = (string.Equals(docType, "JC", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(docType, "AWV", StringComparison.OrdinalIgnoreCase))
                    && !Garage.GarageAccess.CanSeePrices(user);
                var payload = await TemplatePayload.BuildAsync(conn, companyId, doc.Value.Id, ct, includeImages, cannotSeePrices);
                // A null payload falls through to the generated sample, the same as when no
                // document is found.
                if (payload is not null)
                    return (payload.ToPayload(includeImages), "document", doc.Value.Id, doc.Value.DocNo);
            }
        }

        // The generated sample over the company's details, in the company's amount-in-words style.
        var style = await TemplatePayload.AmountWordsStyleAsync(conn, companyId, ct);
        // Copied into an ordinal dictionary so the custom block can be added without changing what
        // TemplateSamples returned.
        var sample = new Dictionary<string, object?>(
            TemplateSamples.Generate("DOCUMENT", docType, company, style), StringComparer.Ordinal);

        // The company's own document-level custom fields: the designer's sample values come from
        // their declared types, so a Yes/No custom field previews as Yes/No, a date as a date.
        var customDescriptors = await CustomFieldsApi.ForScopeAsync(conn, companyId, "DOCUMENT", docType, ct);
        // The custom key is only added when fields exist. A company without custom fields has no
        // custom entry at all.
        if (customDescriptors.Count > 0)
            sample["custom"] = customDescriptors.ToDictionary(
                d => d.FieldKey, d => TemplateSamples.SampleForType(d.DataType, d.Options), StringComparer.Ordinal);
        return (sample, "generated", null, null);
    }
}
