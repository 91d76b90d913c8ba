/*
 * Builds the data the template editor preview binds to and tags it with its source: "document"
 * when real data fed it, "generated" when it is only samples. Label previews begin with generated
 * sample data, add item-scope custom fields and active text variables, then overwrite the item
 * block with a real active item when real data is allowed. Document previews try a requested or
 * latest visible document through TemplatePayload.BuildAsync. Any miss, or no permission for real
 * data, falls through to generated document samples enriched with document, party and item custom
 * fields and active variables.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Print-template editor: per-kind variable catalogue with dummy values, a
/// payload preview that uses the same dictionary/decorator pipeline as the
/// real renderer, and a sample PDF for the designer to view.
/// </summary>
public static partial class TemplatesApi
{
    /// <summary>
    /// One template's full dummy-data payload + optional source label — what
    /// the editor preview binds to, mirroring the real renderer's dictionary.
    /// For a label, the best item with a barcode is used. For a document,
    /// the requested document is used when one is given and visible to the
    /// user; otherwise the most recent submitted or amended branch-visible
    /// document of the type is used.
    /// Falls back to dummy data with no source when no document qualifies.
    /// </summary>
    /// <param name="docId">Document the preview should use; when null the
    /// latest matching document is taken.</param>
    /// <param name="includeImages">Pass the editor's current save-time
    /// setting (existing template OR the new-template default) so the
    /// preview's data shape matches what the renderer will actually be
    /// called with — otherwise the iframe can show an Office-`image`
    /// variable resolving to null when the editor is showing in `images:
    /// "link"` mode while the saved default seeds `images.enabled: true`
    /// for Office output.</param>
    private static async Task<(IReadOnlyDictionary<string, object?> Data, string? Source, Guid? DocId, string? DocNo)>
        PayloadAsync(NpgsqlConnection conn, Guid companyId, string kind, string? docType, Guid? docId, bool mayUseRealData, TalroriaUser? user,
                     bool includeImages, CancellationToken ct)
    {
        // Loaded once before the branch, so the label samples, the real-item path and the document
        // samples all share one company block.
        var item = await TemplatePayload.CompanyBlockAsync(conn, companyId, includeImages, ct);

        if (kind == "LABEL")
        {
            (string Code, string Name, string? NameAr, string? Barcode)? one = null;
            // When real data is not allowed, one stays null and the label preview is pure sample
            // data.
            if (mayUseRealData)
            {
                // Prefer an active item that has a barcode, taking its primary barcode
                // first; the item image is only added when images are included.
                one = await conn.QuerySingleOrDefaultAsync<(string Code, string Name, string? NameAr, string? Barcode)?>(
                    new CommandDefinition(
                        """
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
                        """,
                        new { CompanyId = companyId }, cancellationToken: ct));
            }
            // Copied into an ordinal dictionary so keys can be added or overwritten. Label samples
            // always use the International amount-words style, while the document fallback reads
            // the company's own style.
            var data = new Dictionary<string, object?>(
                TemplateSamples.Generate("LABEL", null, item, AmountWordsStyle.International), StringComparer.Ordinal);
            // The "custom" key is set only when at least one field exists, so templates see no
            // such key otherwise. Duplicate field keys would make ToDictionary throw.
            var customs = await CustomFieldsApi.ForScopeAsync(conn, companyId, "ITEM", null, ct);
            if (customs.Count > 0)
                data["custom"] = customs.ToDictionary(d => d.FieldKey,
                    d => TemplateSamples.SampleForType(d.DataType, d.Options), StringComparer.Ordinal);
            var extras = await LoadExtrasAsync(conn, companyId, "LABEL", null, ct);
            // Inactive variables are dropped, but "vars" is always present, even as an empty
            // dictionary.
            data["vars"] = extras.Vars.Where(v => v.IsActive)
                .ToDictionary(v => v.Key, v => v.Value, StringComparer.Ordinal);
            if (one is { } row)
            {
                // Relies on the label sample holding an "item" entry of this dictionary type; a
                // missing key or another type would throw here. Only code, name and nameAr are
                // replaced, and other sample item fields stay.
                var itemData = new Dictionary<string, object?>((IReadOnlyDictionary<string, object?>)data["item"]!, StringComparer.Ordinal)
                {
                    ["code"] = row.Code,
                    ["name"] = row.Name,
                    ["nameAr"] = row.NameAr ?? "",
                };
                // A blank barcode leaves the sample barcode in place, so barcode elements still
                // have a value.
                if (!string.IsNullOrWhiteSpace(row.Barcode)) itemData["barcode"] = row.Barcode;
                if (includeImages)
                {
                    // The earlier query returns only the code, so the id is read again by code,
                    // and LIMIT 1 picks one row if codes repeat.
                    var itemId = await conn.ExecuteScalarAsync<Guid?>(
                        new CommandDefinition("SELECT id FROM item WHERE company_id = @C AND NOT is_deleted AND code = @Code LIMIT 1",
                            new { C = companyId, Code = row.Code }, cancellationToken: ct));
                    // The image is set only when MainAsync returns an entry for this id; otherwise
                    // whatever the sample item held stays.
                    if (itemId is { } _id && (await ItemPictures.MainAsync(conn, companyId, new[] { _id }, true, ct)).TryGetValue(_id, out var dataUri))
                        itemData["image"] = dataUri;
                }
                data["item"] = itemData;
                // A real label item reports "document" as its source, no document id, and the item
                // code in the DocNo slot.
                return (data, "document", null, row.Code);
            }
            return (data, "generated", null, null);
        }
        else if (mayUseRealData)
        {
            // When allBranches is true the ANY filter is bypassed; documents with no branch are
            // visible either way.
            var allBranches = user?.EffectiveAllBranches ?? true;
            var branches = (user?.AllowedBranchIds ?? []).ToArray();

            // A requested id is checked for company, type, deletion and branch but not status. The
            // latest-document query also requires SUBMITTED or AMENDED and takes the newest
            // doc_date, then doc_no. A requested id that fails its checks yields null and drops
            // straight to samples, not to the latest document.
            var q = docId is { } requestedId
                ? await conn.QuerySingleOrDefaultAsync<(Guid Id, string DocNo)?>(new CommandDefinition(
                    "SELECT d.id, d.doc_no FROM doc d\r\nWHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type = @DocType\r\n  AND (@AllBranches OR d.branch_id IS NULL OR d.branch_id = ANY(@Branches))",
                    new
                    {
                        Id = requestedId,
                        CompanyId = companyId,
                        DocType = docType,
                        AllBranches = allBranches,
                        Branches = branches
                    }, cancellationToken: ct))
                : await conn.QuerySingleOrDefaultAsync<(Guid Id, string DocNo)?>(new CommandDefinition(
                    "SELECT d.id, d.doc_no FROM doc d\r\nWHERE d.company_id = @CompanyId AND d.doc_type = @DocType AND NOT d.is_deleted\r\n  AND d.status IN ('SUBMITTED', 'AMENDED')\r\n  AND (@AllBranches OR d.branch_id IS NULL OR d.branch_id = ANY(@Branches))\r\nORDER BY d.doc_date DESC, d.doc_no DESC\r\nLIMIT 1",
                    new { CompanyId = companyId, DocType = docType, AllBranches = allBranches, Branches = branches }, cancellationToken: ct));
            if (q is { } latestDoc)
            {
                // Price hiding applies only to JC and AWV types, matched case-insensitively. For
                // example, "jc" for a user whom GarageAccess denies prices gives hidePrices true,
                // while "INV" never hides prices here.
                var canSeePrices = string.Equals(docType, "JC", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(docType, "AWV", StringComparison.OrdinalIgnoreCase);
                var hidePrices = canSeePrices && !GarageAccess.CanSeePrices(user);
                var data = await TemplatePayload.BuildAsync(conn, companyId, latestDoc.Id, ct,
                    includeImages: includeImages, maskAmounts: hidePrices);
                // A null payload from BuildAsync also falls through to the generated samples
                // below.
                if (data is not null)
                    return (data.ToPayload(includeImages), "document", latestDoc.Id, latestDoc.DocNo);
            }
        }

        // Unlike the label path, the document fallback uses the company's configured amount-words
        // style.
        var wordsStyle = await TemplatePayload.AmountWordsStyleAsync(conn, companyId, ct);
        var raw = new Dictionary<string, object?>(TemplateSamples.Generate("DOCUMENT", docType, item, wordsStyle),
            StringComparer.Ordinal);
        var customs2 = await CustomFieldsApi.ForScopeAsync(conn, companyId, "DOCUMENT", docType, ct);
        if (customs2.Count > 0)
            raw["custom"] = customs2.ToDictionary(d => d.FieldKey,
                d => TemplateSamples.SampleForType(d.DataType, d.Options), StringComparer.Ordinal);
        var extras2 = await LoadExtrasAsync(conn, companyId, "DOCUMENT", docType, ct);
        // Party custom fields get sample values keyed by FieldKey, and the key is set only when
        // such fields exist.
        if (extras2.Party.Count > 0)
            raw["partyCustom"] = extras2.Party.ToDictionary(d => d.FieldKey,
                d => TemplateSamples.SampleForType(d.DataType, d.Options), StringComparer.Ordinal);
        raw["vars"] = extras2.Vars.Where(v => v.IsActive)
            .ToDictionary(v => v.Key, v => v.Value, StringComparer.Ordinal);
        // Item custom fields are added only when they exist and the sample "lines" entry has this
        // exact shape; otherwise lines are left unchanged.
        if (extras2.Item.Count > 0 && raw.TryGetValue("lines", out var lv) && lv is IEnumerable<IReadOnlyDictionary<string, object?>> lines)
        {
            raw["lines"] = lines.Select(l =>
            {
                // Each line is copied before itemCustom is added, and each line gets its own
                // freshly built itemCustom dictionary.
                var d = new Dictionary<string, object?>(l);
                d["itemCustom"] = extras2.Item.ToDictionary(f => f.FieldKey,
                    f => TemplateSamples.SampleForType(f.DataType, f.Options), StringComparer.Ordinal);
                return (IReadOnlyDictionary<string, object?>)d;
            }).ToList();
        }
        // Generated payloads carry no document id or number.
        return (raw, "generated", null, null);
    }
}
