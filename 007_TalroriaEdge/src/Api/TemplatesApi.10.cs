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
/// The print-template designer contract (blueprint §13.2): create / list / get / update / delete
/// print layouts of both kinds — document layouts and barcode-label layouts — and the
/// preview workers: validate a layout, render it against data, and help build the payload.
/// Layouts are stored as the band-model JSON of blueprint §11.1/§11.2; all validation lives in
/// <see cref="TemplateValidator"/> so the contract is testable in isolation.
/// </summary>
public static class TemplatesApi
{
    /// <summary>Advisory-lock key that makes the first seed and library-version bump one-at-a-time across instances.</summary>
    private const long SeedLockKey = 0x5A45_5954_4F00_0011;

    /// <summary>The <c>app_setting</c> key the shipped template library's version is recorded under.</summary>
    private const string TemplateLibraryKey = "print.templates.library";

    /// <summary>
    /// Identifies the exact stock-template library this build ships (blueprint §13.2 template
    /// versioning). Bump it with any change to a seeded layout below — the first request against
    /// a database still on the old value then updates the untouched stock templates in place.
    /// <c>5</c> repaired form fields printing their author comments when a layout was opened,
    /// saved and activated.
    /// </summary>
    internal const string LibraryVersion = "5-g17";

    /// <summary>The name the product's bilingual office Tax Invoice is sold under (QA-3).</summary>
    private const string UaeTaxInvoiceName = "Tax Invoice A4 · UAE VAT (bilingual)";

    /// <summary>
    /// The default Tax Invoice laid out to what an auditor will accept: every number
    /// the row-head warns about has a named, labelled place on the page — supplier and UAE TRN,
    /// the invoice number and date, the PO reference, the customer, TRN and address, location,
    /// supply date, the prepaid amount or foreign currency, each line's rate/taxable/VAT
    /// breakdown, and the tax-code or reverse-charge statement that explains a zero-rated line.
    /// It was written against the sample payload (which now carries every such column), so
    /// nothing here points at a key the shipped payload doesn't supply.
    /// </summary>
    private const string DefaultSiTemplate = """
        {
          "pageSize": "A4",
          "bands": [
            { "kind": "header", "height": 66, "elements": [
              { "kind": "field", "binding": "company.name",   "x": 10, "y": 4,  "w": 90, "font": { "size": 15, "weight": 800 } },
              { "kind": "field", "binding": "company.nameAr", "x": 110, "y": 4, "w": 90, "rtl": true, "align": "right", "font": { "size": 12, "weight": 700 } },
              { "kind": "field", "binding": "company.trn",    "x": 10, "y": 12, "w": 90, "font": { "size": 9 } },
              { "kind": "field", "binding": "company.address","x": 10, "y": 17, "w": 110, "font": { "size": 9 } },
              { "kind": "text",  "text": "TAX INVOICE", "textAr": "فاتورة ضريبية", "x": 65, "y": 26, "w": 80, "align": "center", "font": { "size": 16, "weight": 800 } },
              { "kind": "barcode", "barcodeType": "QR", "binding": "doc.docNo", "x": 175, "y": 4, "w": 25, "h": 25 },
              { "kind": "field", "binding": "doc.docNo", "x": 10, "y": 38, "w": 60, "text": "Invoice No", "font": { "size": 10, "weight": 700 } },
              { "kind": "field", "binding": "doc.date",  "x": 75, "y": 38, "w": 45, "text": "Date", "format": "date", "font": { "size": 10 } },
              { "kind": "field", "binding": "doc.lpoNo", "x": 125, "y": 38, "w": 35, "text": "LPO", "font": { "size": 9 } },
              { "kind": "field", "binding": "doc.lpoDate", "x": 162, "y": 38, "w": 38, "text": "LPO Date", "format": "date", "font": { "size": 9 } },
              { "kind": "field", "binding": "party.name","x": 10, "y": 45, "w": 100, "text": "Bill To", "font": { "size": 10, "weight": 700 } },
              { "kind": "field", "binding": "party.trn", "x": 115, "y": 45, "w": 85, "text": "TRN", "font": { "size": 10 } },
              { "kind": "field", "binding": "party.address", "x": 10, "y": 50, "w": 100, "font": { "size": 8 } },
              { "kind": "field", "binding": "doc.location", "x": 10, "y": 56, "w": 60, "text": "Location", "font": { "size": 8 } },
              { "kind": "field", "binding": "doc.supplyDate", "x": 72, "y": 56, "w": 55, "text": "Supply Date", "format": "date", "hideWhenBlank": true, "font": { "size": 8 } },
              { "kind": "field", "binding": "doc.fxNote", "x": 130, "y": 56, "w": 70, "hideWhenBlank": true, "align": "right", "font": { "size": 8 } },
              { "kind": "line", "x": 10, "y": 63, "w": 190 }
            ]},
            { "kind": "table", "elements": [
              { "kind": "table", "binding": "lines[]", "x": 10, "y": 0, "w": 190, "columns": [
                { "header": "Item",    "headerAr": "الصنف",    "binding": "description", "w": 62 },
                { "header": "Qty",     "headerAr": "الكمية",   "binding": "qty",       "w": 16, "format": "qty",   "align": "right" },
                { "header": "Rate",    "headerAr": "السعر",    "binding": "rate",      "w": 24, "format": "money", "align": "right" },
                { "header": "Taxable", "headerAr": "الخاضع",   "binding": "taxable",   "w": 26, "format": "money", "align": "right" },
                { "header": "VAT %",   "headerAr": "النسبة",   "binding": "vatRate",   "w": 12, "align": "right" },
                { "header": "VAT",     "headerAr": "الضريبة",  "binding": "vatAmt",    "w": 24, "format": "money", "align": "right" },
                { "header": "Total",   "headerAr": "الإجمالي", "binding": "lineTotal", "w": 26, "format": "money", "align": "right" }
              ]}
            ]},
            { "kind": "summary", "height": 42, "elements": [
              { "kind": "text",  "text": "Subtotal",    "x": 120, "y": 2,  "w": 35, "font": { "size": 10 } },
              { "kind": "field", "binding": "totals.subtotal",   "x": 158, "y": 2,  "w": 42, "format": "money", "align": "right", "font": { "size": 10 } },
              { "kind": "text",  "text": "Taxable",     "x": 120, "y": 9,  "w": 35, "font": { "size": 10 } },
              { "kind": "field", "binding": "totals.taxable",    "x": 158, "y": 9,  "w": 42, "format": "money", "align": "right", "font": { "size": 10 } },
              { "kind": "text",  "text": "VAT",         "x": 120, "y": 16, "w": 35, "font": { "size": 10 } },
              { "kind": "field", "binding": "totals.vatTotal",   "x": 158, "y": 16, "w": 42, "format": "money", "align": "right", "font": { "size": 10 } },
              { "kind": "text",  "text": "Grand Total", "x": 120, "y": 24, "w": 38, "font": { "size": 11, "weight": 800 } },
              { "kind": "field", "binding": "totals.grandTotal", "x": 158, "y": 24, "w": 42, "format": "money", "align": "right", "font": { "size": 12, "weight": 800 } },
              { "kind": "text",  "formula": "AmountInWords(totals.grandTotal, 'en')", "x": 10, "y": 2, "w": 105, "font": { "size": 9 } },
              { "kind": "text",  "formula": "AmountInWords(totals.grandTotal, 'ar')", "x": 10, "y": 12, "w": 105, "rtl": true, "align": "right", "font": { "size": 9 } }
            ]},
            { "kind": "footer", "height": 24, "elements": [
              { "kind": "line",  "x": 10, "y": 1, "w": 190 },
              { "kind": "field", "binding": "company.bankDetails", "x": 10, "y": 4, "w": 120, "font": { "size": 8 } },
              { "kind": "field", "binding": "doc.notes", "x": 135, "y": 4, "w": 65, "font": { "size": 8 } },
              { "kind": "field", "binding": "doc.rcmStatement", "x": 10, "y": 11, "w": 190, "font": { "size": 8, "weight": 700 } },
              { "kind": "field", "binding": "doc.rcmStatementAr", "x": 10, "y": 17, "w": 190, "rtl": true, "align": "right", "font": { "size": 8, "weight": 700 } }
            ]}
          ]
        }
        """;

    /// <summary>
    /// The default barcode-label layout — company name, item name, the barcode, the code and the
    /// price, in the band model.
    /// </summary>
    private const string DefaultItemLabel = """
        {
          "pageSize": { "w": 40, "h": 25, "unit": "mm" },
          "bands": [
            { "kind": "header", "height": 25, "elements": [
              { "kind": "field", "binding": "company.name", "x": 1, "y": 0.5, "w": 38, "font": { "size": 5, "weight": 800 } },
              { "kind": "field", "binding": "item.name",    "x": 1, "y": 4,   "w": 38, "font": { "size": 7, "weight": 700 } },
              { "kind": "barcode", "barcodeType": "CODE128", "binding": "item.barcode", "x": 3, "y": 10, "w": 34, "h": 8 },
              { "kind": "field", "binding": "item.code",  "x": 1, "y": 19.5, "w": 20, "font": { "size": 5 } },
              { "kind": "field", "binding": "item.price", "x": 21, "y": 19,  "w": 18, "format": "money", "align": "right", "font": { "size": 8, "weight": 800 } }
            ]}
          ]
        }
        """;

    /// <summary>
    /// Fixed paths such as /templates/sample and the {id:guid} routes can coexist: the guid
    /// constraint keeps a literal segment from being read as an id.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaTemplates(this IEndpointRouteBuilder api)
    {
        api.MapGet("/templates", ListAsync);
        api.MapGet("/templates/dictionary", DictionaryAsync);
        api.MapGet("/templates/sample-documents", SampleDocumentsAsync);
        api.MapGet("/templates/sample", SampleAsync);
        api.MapPost("/templates/validate", ValidateAsync);
        api.MapPost("/templates/preview-pdf", PreviewPdfAsync);
        api.MapGet("/templates/{id:guid}", GetAsync);
        api.MapPost("/templates", CreateAsync);
        api.MapPut("/templates/{id:guid}", UpdateAsync);
        api.MapDelete("/templates/{id:guid}", DeleteAsync);
        api.MapPost("/templates/{id:guid}/set-default", SetDefaultAsync);
        // Version history routes share this route group.
        TemplateVersionsApi.MapTalroriaTemplateVersions(api);

        // Warm the shipped template library once at startup, in the background. First install
        // and upgrade both pick up the sample designs WITHOUT anyone opening the designer first —
        // nobody should ever see an empty template list because their first visit preceded the seed.
        WarmStockTemplates(api);
        return api;
    }

    /// <summary>
    /// Builds the shared SELECT. IsDefault is the effective default, not the raw column: once the
    /// company has a default of its own for a (kind, docType), every stock row of that pair reports
    /// false, so the list never shows two defaults. Example: a stock SI with is_default true and a
    /// company SI with is_default true give false for the stock row and true for the company row.
    /// OverridesStandard and the shadow filter compare names exactly, case included, while
    /// NameTakenAsync compares them case-insensitively.
    /// </summary>
    private static string SelectRow(bool hideShadowed) => """
        SELECT t.id AS Id, t.kind AS Kind, t.doc_type AS DocType, t.name AS Name,
               CASE WHEN EXISTS (
                        SELECT 1 FROM print_template d
                        WHERE d.company_id = @CompanyId AND d.kind = t.kind
                          AND d.doc_type IS NOT DISTINCT FROM t.doc_type
                          AND d.is_default AND NOT d.is_deleted)
                    THEN (t.company_id IS NOT NULL AND t.is_default)
                    ELSE t.is_default END AS IsDefault,
               t.version AS Version, t.layout::text AS LayoutJson,
               (t.company_id IS NULL) AS IsSystem,
               (t.company_id IS NOT NULL AND EXISTS (
                        SELECT 1 FROM print_template s
                        WHERE s.company_id IS NULL AND s.kind = t.kind
                          AND s.doc_type IS NOT DISTINCT FROM t.doc_type
                          AND s.name = t.name AND NOT s.is_deleted)) AS OverridesStandard,
               t.updated_at AS UpdatedAt
        FROM print_template t
        WHERE NOT t.is_deleted AND (t.company_id IS NULL OR t.company_id = @CompanyId)
        """ + (hideShadowed ? """

          AND NOT (t.company_id IS NULL AND EXISTS (
                        SELECT 1 FROM print_template o
                        WHERE o.company_id = @CompanyId AND o.kind = t.kind
                          AND o.doc_type IS NOT DISTINCT FROM t.doc_type
                          AND o.name = t.name AND NOT o.is_deleted))
        """ : "");

    /// <summary>GET /api/v1/templates?kind=&amp;docType= — both stock (company NULL) and this company's
    /// templates. When a stock template was edited or duplicated into this company, the stock one is
    /// hidden behind this company's copy instead of appearing twice.</summary>
    public static async Task<IResult> ListAsync(
        string? kind, string? docType,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        string? kindFilter = null;
        if (!string.IsNullOrWhiteSpace(kind))
        {
            // kind is upper-cased before the check, so "label" and " Label " are accepted the same
            // as "LABEL".
            kindFilter = kind.Trim().ToUpperInvariant();
            if (kindFilter is not ("DOCUMENT" or "LABEL"))
                return ApiErrors.Validation("kind must be DOCUMENT or LABEL.");
        }
        // docType is only normalised here, not checked against the catalogue. An unknown type just
        // yields an empty list, and because a filter is set, no re-seed follows.
        string? docTypeFilter = string.IsNullOrWhiteSpace(docType) ? null : docType.Trim().ToUpperInvariant();

        Guid companyId = await scope.CompanyIdAsync(ct);
        // Seeding runs before the SELECT, so the first listing on a fresh database already
        // contains the stock rows.
        await EnsureStockTemplatesAsync(db, ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The extra filters reuse the already-normalised values. The ORDER BY uses the IsDefault
        // alias, so the effective default of each doc type comes first within that doc type.
        var sql = SelectRow(hideShadowed: true)
                + (kindFilter is null ? "" : "\n  AND t.kind = @Kind")
                + (docTypeFilter is null ? "" : "\n  AND t.doc_type = @DocType")
                + "\nORDER BY t.kind, t.doc_type NULLS LAST, IsDefault DESC, t.name";
        var rows = (await conn.QueryAsync<Row>(new CommandDefinition(sql,
            new { CompanyId = companyId, Kind = kindFilter, DocType = docTypeFilter }, cancellationToken: ct))).AsList();
        // Only an unfiltered empty list triggers the retry. A filtered query can be legitimately
        // empty, and clearing the cache on every empty filter would re-run the seed each time.
        if (rows.Count == 0 && kindFilter is null && docTypeFilter is null)
        {
            // The company's library appears empty. That can be either a genuinely new company or
            // a cached "already seeded" flag predating an empty seed (the only way the library
            // ever emptied was an operator wipe, which ForgetStockTemplateSeed now repairs too) —
            // so force a real look at the table before believing it.
            ForgetStockTemplateSeed();
            await EnsureStockTemplatesAsync(db, ct);
            rows = (await conn.QueryAsync<Row>(new CommandDefinition(sql,
                new { CompanyId = companyId, Kind = kindFilter, DocType = docTypeFilter }, cancellationToken: ct))).AsList();
        }
        return Results.Ok(rows.Select(r => new TemplateRowDto(
            r.Id, r.Kind, r.DocType, r.Name, r.IsDefault, r.Version, r.IsSystem, r.OverridesStandard, r.UpdatedAt)).ToList());
    }

    /// <summary>GET /api/v1/templates/{id} — one template (owned by this company, or a stock one).</summary>
    public static async Task<IResult> GetAsync(
        Guid id, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        Guid companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            SelectRow(hideShadowed: false) + "\n  AND t.id = @Id",
            new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        // Deleted rows, other companies' rows and unknown ids all give the same 404. An id owned
        // by another company is never confirmed to exist.
        if (row is null) return Gone(id);
        // Branding is merged into stock layouts only, and only on the way out: the stored stock
        // row keeps its unbranded layout, and company-owned layouts are returned exactly as saved.
        if (row.IsSystem && !string.IsNullOrWhiteSpace(row.LayoutJson))
            row.LayoutJson = await BrandTheme.ApplyAsync(conn, companyId, row.LayoutJson, resolveImages: true, ct);
        return Results.Ok(ToDto(row));
    }

    /// <summary>POST /api/v1/templates — new layout. Non-default when another default already exists for
    /// the same company + kind + docType (UX-02 — never silently demote the existing default); two saves
    /// of the same name are blocked unless one of them is a Standard template being overridden (UX-04).</summary>
    public static async Task<IResult> CreateAsync(
        CreateTemplateRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Kind is checked first because the feature gate and the docType rules both depend on it.
        var kindNorm = req.Kind?.Trim().ToUpperInvariant();
        if (kindNorm is not ("DOCUMENT" or "LABEL"))
            return ApiErrors.Validation("kind must be DOCUMENT or LABEL.");
        // The feature gate comes before any further validation, so a company without the feature
        // is refused without being told what else is wrong.
        if (ApiErrors.FeatureGate(ent, FeatureFor(kindNorm)) is { } gate) return gate;
        if (string.IsNullOrWhiteSpace(req.Name))
            return ApiErrors.Validation("Give the template a name before saving.");

        var docTypeNorm = string.IsNullOrWhiteSpace(req.DocType) ? null : req.DocType.Trim().ToUpperInvariant();
        if (ValidateTemplateDocType(kindNorm, docTypeNorm) is { } typeErr)
            return ApiErrors.Validation(typeErr);
        // Structural validation runs before the transaction opens. Custom keys are not passed, so
        // custom-field references are not checked on this path.
        if (Reject(kindNorm, docTypeNorm, req.Layout) is { } reject) return reject;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // A layout's identity is (kind, docType, name) WITHIN the company — and, as of SQL-04, the
        // database guarantees it too: the partial unique index print_template_name_uq backstops
        // this application check. The target list shows designs by this name;
        // two different layouts can't share one without the reader checking the drawing to tell
        // them apart before printing. Editing a name collides the same way.
        if (await NameTakenAsync(conn, tx, companyId, kindNorm, docTypeNorm, req.Name, excludeId: null, ct))
            return NameTaken(req.Name);

        // is_default is the company's pick among its OWN layouts for a doc type; setting it here
        // clears the company's previous default for the same kind + docType first.
        if (req.IsDefault) await ClearDefaultsAsync(conn, tx, companyId, kindNorm, docTypeNorm, userId, ct);

        // New layouts always start at version 1; every later save adds one. The name is stored
        // trimmed, and the name check used the trimmed name too.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version, updated_by)
            VALUES (@CompanyId, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1, @UserId)
            RETURNING id
            """,
            new { CompanyId = companyId, DocType = docTypeNorm, Kind = kindNorm,
                  Name = req.Name.Trim(), Layout = req.Layout.GetRawText(), req.IsDefault, UserId = userId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        // Re-read after commit, outside the transaction, so IsDefault and OverridesStandard come
        // back exactly as the list would show them.
        var row = await conn.QuerySingleAsync<Row>(new CommandDefinition(
            SelectRow(false) + "\n  AND t.id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        return Results.Created($"/api/v1/templates/{id}", ToDto(row));
    }

    /// <summary>PUT /api/v1/templates/{id} — replaces layout (+ name) with optimistic concurrency on
    /// (id, version) (UX-01). A Standard template is never edited in place: saving it creates this
    /// company's own copy (UX-03), or re-saves the copy the company already has under that name.</summary>
    public static async Task<IResult> UpdateAsync(
        Guid id, UpdateTemplateRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.Name))
            return ApiErrors.Validation("Give the template a name before saving.");

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // FOR UPDATE serialises concurrent saves of the same template: the second save's
        // ExpectedVersion is then checked against the version the first one left behind.
        var cur = await conn.QuerySingleOrDefaultAsync<Existing>(new CommandDefinition("""
            SELECT id AS Id, company_id AS OwnerCompanyId, kind AS Kind, doc_type AS DocType, name AS Name,
                   version AS Version, is_default AS IsDefault
            FROM print_template
            WHERE id = @Id AND NOT is_deleted AND (company_id IS NULL OR company_id = @CompanyId)
            FOR UPDATE
            """, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        // The row is looked up before the gate, so an unknown id gets a 404 whatever the company's
        // features.
        if (cur is null) return Gone(id);
        if (ApiErrors.FeatureGate(ent, FeatureFor(cur.Kind)) is { } gate) return gate;
        // The layout is validated against the stored kind and docType, never values from the
        // request, so an update cannot move a template to another doc type.
        if (Reject(cur.Kind, cur.DocType, req.Layout) is { } reject) return reject;

        var newName = req.Name.Trim();
        Guid savedId;
        // A stock row is never updated in place. Every save of a stock template lands on a company
        // row.
        if (cur.OwnerCompanyId is null)
        {
            // A Standard template. If THIS company already has its own layout with the same
            // (kind, docType, name), saving the Standard under that name IS re-saving that layout,
            // not duplicating it: the database's name-uniqueness index (SQL-04) counts a company's
            // copies of a Standard too, so re-inserting the same name would be refused.
            bool sameName = string.Equals(newName, cur.Name, StringComparison.OrdinalIgnoreCase);
            // The company's own row under the stock template's name, if one exists. Only looked up
            // when the name is unchanged.
            var ownCopy = sameName ? await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                SELECT id FROM print_template
                WHERE company_id = @CompanyId AND kind = @Kind AND doc_type IS NOT DISTINCT FROM @DocType
                  AND lower(name) = lower(@Name) AND NOT is_deleted
                """, new { CompanyId = companyId, Kind = cur.Kind, DocType = cur.DocType, Name = newName },
                tx, cancellationToken: ct)) : (Guid?)null;
            if (ownCopy is { } copyId)
            {
                // Re-saving the company's existing copy, which keeps its existing name and default
                // flag. A caller who sent ExpectedVersion loaded the Standard, not the copy saved
                // since, so the save is refused rather than overwrite it.
                if (req.ExpectedVersion is { } sv)
                    return Conflict(newName, await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                        "SELECT version FROM print_template WHERE id = @Id", new { Id = copyId }, tx, cancellationToken: ct)), sv);
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE print_template SET layout = @Layout::jsonb, version = version + 1, updated_by = @UserId WHERE id = @Id",
                    new { Id = copyId, Layout = req.Layout.GetRawText(), UserId = userId }, tx, cancellationToken: ct));
                savedId = copyId;
            }
            else
            {
                // Skipped when the name is unchanged: NameTakenAsync would find the stock row
                // itself and refuse every plain save of a stock template.
                if (!sameName && await NameTakenAsync(conn, tx, companyId, cur.Kind, cur.DocType, newName, null, ct))
                    return NameTaken(newName);
                // Editing a Standard creates a NEW company layout; it takes over as the company
                // default only as a copy of the SAME name of a default Standard, and only while the
                // company has no default of its own — a renamed copy sits beside the Standard.
                bool makeDefault = sameName && cur.IsDefault && !await CompanyHasDefaultAsync(conn, tx, companyId, cur.Kind, cur.DocType, ct);
                // Cleared even though makeDefault implies the company has no default. The insert
                // then runs against a guaranteed-empty default slot.
                if (makeDefault) await ClearDefaultsAsync(conn, tx, companyId, cur.Kind, cur.DocType, userId, ct);
                savedId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                    INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version, updated_by)
                    VALUES (@CompanyId, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1, @UserId)
                    RETURNING id
                    """,
                    new { CompanyId = companyId, DocType = cur.DocType, Kind = cur.Kind, Name = newName,
                          Layout = req.Layout.GetRawText(), IsDefault = makeDefault, UserId = userId }, tx, cancellationToken: ct));
            }
        }
        else
        {
            // A missing ExpectedVersion skips the check, so the last writer wins. A mismatch
            // returns 409 and the transaction is rolled back on dispose.
            if (req.ExpectedVersion is { } expected && expected != cur.Version)
                return Conflict(cur.Name, cur.Version, expected);
            // Renaming to another name of this template's own would silently turn one of the two
            // into a same-name twin; and a name change can also collide with Standards.
            bool renamed = !string.Equals(newName, cur.Name, StringComparison.OrdinalIgnoreCase);
            // Passing id as excludeId stops the template from colliding with its own row.
            if (renamed && await NameTakenAsync(conn, tx, companyId, cur.Kind, cur.DocType, newName, id, ct))
                return NameTaken(newName);
            // version = version + 1 happens inside the lock, so two serialised saves give versions
            // 2 and 3, never two saves at 2.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE print_template
                SET name = @Name, layout = @Layout::jsonb, version = version + 1, updated_by = @UserId
                WHERE id = @Id AND NOT is_deleted
                """, new { Id = id, Name = newName, Layout = req.Layout.GetRawText(), UserId = userId }, tx, cancellationToken: ct));
            savedId = id;
        }

        await tx.CommitAsync(ct);
        // Reads back savedId, which for a stock save is the company copy's id, not the id in the
        // route.
        var row = await conn.QuerySingleAsync<Row>(new CommandDefinition(
            SelectRow(false) + "\n  AND t.id = @Id", new { CompanyId = companyId, Id = savedId }, cancellationToken: ct));
        return Results.Ok(ToDto(row));
    }

    /// <summary>DELETE /api/v1/templates/{id} — removes one of this company's own templates (never a
    /// Standard). If a Standard with the deleted template's (kind, docType, name) exists, it is
    /// reported so the designer can offer a one-step restore.</summary>
    public static async Task<IResult> DeleteAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var cur = await conn.QuerySingleOrDefaultAsync<Existing>(new CommandDefinition("""
            SELECT id AS Id, company_id AS OwnerCompanyId, kind AS Kind, doc_type AS DocType, name AS Name,
                   version AS Version, is_default AS IsDefault
            FROM print_template
            WHERE id = @Id AND NOT is_deleted AND (company_id IS NULL OR company_id = @CompanyId)
            FOR UPDATE
            """, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (cur is null) return Gone(id);
        if (ApiErrors.FeatureGate(ent, FeatureFor(cur.Kind)) is { } gate) return gate;
        // Stock rows are refused before any write. The 409 tells the designer to copy instead of
        // retrying.
        if (cur.OwnerCompanyId is null)
            return ApiErrors.Conflict("TEMPLATE_STANDARD",
                "This is a standard template that ships with Talroria, so it can't be deleted. Open it and save to make your own copy, or use Duplicate.");

        // Soft delete, and the default flag is cleared in the same statement. A deleted row
        // therefore never keeps the company's default slot, and the stock default shows through
        // again.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE print_template SET is_deleted = true, is_default = false, updated_by = @UserId WHERE id = @Id",
            new { Id = id, UserId = userId }, tx, cancellationToken: ct));

        // (kind, docType, name) is the Standard's identity; the one the deleted copy shadowed is reported.
        var standardId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM print_template
            WHERE company_id IS NULL AND kind = @Kind AND doc_type IS NOT DISTINCT FROM @DocType
              AND name = @Name AND NOT is_deleted
            """, new { Kind = cur.Kind, DocType = cur.DocType, Name = cur.Name }, tx, cancellationToken: ct));

        await tx.CommitAsync(ct);
        // Returns standardId null when there is nothing to restore.
        return Results.Ok(new DeleteTemplateResultDto(id, standardId is not null, standardId));
    }

    /// <summary>
    /// POST /api/v1/templates/{id}/set-default — make this layout the company's pick for its
    /// kind + docType (UX-02). Standard templates are copied into the company first: the stock
    /// catalogue is read-only, and "this one is the default" has to mean "prints use this one".
    /// </summary>
    public static async Task<IResult> SetDefaultAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var cur = await conn.QuerySingleOrDefaultAsync<Existing>(new CommandDefinition("""
            SELECT id AS Id, company_id AS OwnerCompanyId, kind AS Kind, doc_type AS DocType, name AS Name,
                   version AS Version, is_default AS IsDefault
            FROM print_template
            WHERE id = @Id AND NOT is_deleted AND (company_id IS NULL OR company_id = @CompanyId)
            FOR UPDATE
            """, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (cur is null) return Gone(id);
        if (ApiErrors.FeatureGate(ent, FeatureFor(cur.Kind)) is { } gate) return gate;

        var targetId = id;
        // Setting a stock template as default always ends on a company row (an existing copy, or
        // one made now) unless the stock row already is the effective default.
        if (cur.OwnerCompanyId is null)
        {
            // A Standard. If the company already owns a copy under the same name, that copy becomes
            // the default — never a duplicate, which the SQL-04 name-uniqueness index would refuse.
            var ownCopy = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                SELECT id FROM print_template
                WHERE company_id = @CompanyId AND kind = @Kind AND doc_type IS NOT DISTINCT FROM @DocType
                  AND lower(name) = lower(@Name) AND NOT is_deleted
                """, new { CompanyId = companyId, Kind = cur.Kind, DocType = cur.DocType, Name = cur.Name }, tx, cancellationToken: ct));
            if (ownCopy is not null)
            {
                targetId = ownCopy.Value;
            }
            else
            {
                // A Standard that already is the effective default (the company has none of its own)
                // needs no copy. Otherwise the copy is created non-default and becomes the default
                // below, in the same transaction.
                var wasDefault = cur.IsDefault;
                // A stock row flagged default only wins while the company has no default of its
                // own. If the company has one, the stock row is treated as a plain peer and is
                // copied below.
                if (wasDefault && await CompanyHasDefaultAsync(conn, tx, companyId, cur.Kind, cur.DocType, ct))
                    wasDefault = false; // the company already has its pick; this one stays a peer
                if (wasDefault)
                {
                    // Nothing was written, and committing just ends the transaction. The reply is
                    // the stock row as the list would show it.
                    await tx.CommitAsync(ct);
                    var current = await LoadAsync(conn, companyId, id, ct);
                    return Results.Ok(ToDto(current));
                }
                // The copy is inserted non-default. The clear-then-set below marks it, so there is
                // one path for existing and new rows alike.
                targetId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                    INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version, updated_by)
                    SELECT @CompanyId, doc_type, kind, name, layout, false, 1, @UserId
                    FROM print_template WHERE id = @Id
                    RETURNING id
                    """, new { CompanyId = companyId, UserId = userId, Id = id }, tx, cancellationToken: ct));
            }
        }

        // The old default is cleared before the new one is set. The reverse order would
        // momentarily hold two defaults and trip the unique default index.
        await ClearDefaultsAsync(conn, tx, companyId, cur.Kind, cur.DocType, userId, ct);
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE print_template SET is_default = true, updated_by = @UserId WHERE id = @Id",
            new { Id = targetId, UserId = userId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        // Loaded after commit, without the transaction, so the reply reflects the committed
        // default.
        var row = await LoadAsync(conn, companyId, targetId, ct);
        return Results.Ok(ToDto(row));
    }

    /// <summary>
    /// POST /api/v1/templates/validate — the designer calls this as a template is built.
    /// Structural problems are severity <c>error</c>; the save path refuses on those.
    /// </summary>
    public static async Task<IResult> ValidateAsync(
        ValidateTemplateRequest req, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Validation has no side effects and needs no feature gate. It still resolves the company
        // so custom-field references can be checked.
        var kind = req.Kind?.Trim().ToUpperInvariant();
        if (kind is not ("DOCUMENT" or "LABEL")) return ApiErrors.Validation("kind must be DOCUMENT or LABEL.");
        var docType = string.IsNullOrWhiteSpace(req.DocType) ? null : req.DocType.Trim().ToUpperInvariant();
        if (ValidateTemplateDocType(kind, docType) is { } typeErr) return ApiErrors.Validation(typeErr);
        var customKeys = await CustomKeysAsync(db, scope, kind, docType, ct);
        var problems = TemplateValidator.Validate(kind, docType, req.Layout, customKeys);
        // Valid means no error-severity problems. Warnings still come back in the list, but they
        // do not make the layout invalid.
        return Results.Ok(new TemplateValidationDto(!problems.Any(p => p.Severity == "error"), problems));
    }

    /// <summary>The custom field keys the printing company defines for this kind + docType — so a
    /// layout's {{ custom.* }} references are checked (UX-19). Empty when there are none.</summary>
    private static async Task<IReadOnlySet<string>> CustomKeysAsync(
        NpgsqlDataSource db, RequestScope scope, string kind, string? docType, CancellationToken ct)
    {
        // Any failure, such as the company not resolving or a database error, yields an empty set.
        // Validation then still answers, just without company custom keys.
        try
        {
            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Labels draw their custom fields from the ITEM scope with no docType. Documents use
            // the DOCUMENT scope for the given docType.
            IReadOnlyList<CustomFieldDto> fields = kind == "LABEL"
                ? await CustomFieldsApi.ForScopeAsync(conn, companyId, "ITEM", null, ct)
                : await CustomFieldsApi.ForScopeAsync(conn, companyId, "DOCUMENT", docType, ct);
            // Ordinal, so a key's case has to match the template reference exactly.
            return fields.Select(d => d.FieldKey).ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception) { return new HashSet<string>(StringComparer.Ordinal); }
    }

    /// <summary>
    /// GET /api/v1/templates/dictionary?kind=&amp;docType=&amp;docId= — the data the designer's
    /// Insert-field picker offers, in template paths: each doc field with a sample value, the item
    /// fields for a label, and the company's custom fields. When <paramref name="docId"/>
    /// matches the editing docType, values come from that real document rather than the
    /// generated sample (UX-28).
    /// </summary>
    public static async Task<IResult> DictionaryAsync(
        string? kind, string? docType, Guid? docId, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users,
        CancellationToken ct)
    {
        // Unlike list and create, a blank kind defaults to DOCUMENT, and a blank docType to SI or,
        // for labels, ITEM.
        var kindNorm = string.IsNullOrWhiteSpace(kind) ? "DOCUMENT" : kind.Trim().ToUpperInvariant();
        if (kindNorm is not ("DOCUMENT" or "LABEL")) return ApiErrors.Validation("kind must be DOCUMENT or LABEL.");
        var docTypeNorm = string.IsNullOrWhiteSpace(docType)
            ? (kindNorm == "LABEL" ? "ITEM" : "SI")
            : docType.Trim().ToUpperInvariant();
        // For labels the docType ITEM is a default used to build the sample, not a template
        // docType, so the check is given null.
        if (ValidateTemplateDocType(kindNorm, kindNorm == "LABEL" ? null : docTypeNorm) is { } typeErr)
            return ApiErrors.Validation(typeErr);

        Guid companyId = await scope.CompanyIdAsync(ct);
        var user = await users.GetAsync(ct);
        // No user context means real documents are allowed. Otherwise the designers.view
        // permission is required.
        bool mayUseRealData = user is null || user.Has("designers.view");
        await using var conn = await db.OpenConnectionAsync(ct);
        var (sample, source, sampleDocId, sampleDocNo) = await BuildSampleAsync(
            conn, user, companyId, kindNorm, docTypeNorm, docId, mayUseRealData, ct);
        var customFields = kindNorm == "LABEL"
            ? await CustomFieldsApi.ForScopeAsync(conn, companyId, "ITEM", null, ct)
            : await CustomFieldsApi.ForScopeAsync(conn, companyId, "DOCUMENT", docTypeNorm, ct);
        var dict = TemplateDictionaryBuilder.Build(kindNorm,
            kindNorm == "LABEL" ? null : docTypeNorm, sample, source, sampleDocId, sampleDocNo, customFields);
        // A null dictionary means the builder did not know the docType, even though it passed the
        // check above.
        return dict is null
            ? ApiErrors.Validation($"'{docTypeNorm}' is not a printable document type.")
            : Results.Ok(dict);
    }

    /// <summary>
    /// GET /api/v1/templates/sample?kind=&amp;docType=&amp;docId= — the designer preview's
    /// sample values in API shape — the exact same key set the PDF payload carries, so the
    /// preview and the printed paper cannot drift apart.
    /// </summary>
    public static async Task<IResult> SampleAsync(
        string? kind, string? docType, Guid? docId, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users,
        CancellationToken ct)
    {
        var kindNorm = string.IsNullOrWhiteSpace(kind) ? "DOCUMENT" : kind.Trim().ToUpperInvariant();
        var docTypeNorm = string.IsNullOrWhiteSpace(docType)
            ? (kindNorm == "LABEL" ? "ITEM" : "SI")
            : docType.Trim().ToUpperInvariant();
        // Same catalogue gate the dictionary endpoint applies.
        if (ValidateTemplateDocType(kindNorm, kindNorm == "LABEL" ? null : docTypeNorm) is { } typeErr)
            return ApiErrors.Validation(typeErr);

        Guid companyId = await scope.CompanyIdAsync(ct);
        var user = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (sample, source, sampleDocId, sampleDocNo) = await BuildSampleAsync(
            conn, user, companyId, kindNorm, docTypeNorm, docId, mayUseRealData: user is null || user.Has("designers.view"), ct);
        // Web defaults serialise with camelCase names, the same shape PreviewPdfAsync hands to the
        // renderer.
        var payload = JsonSerializer.SerializeToElement(sample, WebJson);
        return Results.Ok(new TemplateSampleDto(source, sampleDocId, sampleDocNo, payload));
    }

    /* ------------------------------------------------------------ helpers */

    private static Feature FeatureFor(string kind) =>
        kind == "LABEL" ? Feature.printing_labels : Feature.printing_documents;

    /// <summary>
    /// The doc type a print template is written for (blueprint §11.2.3, QA-3). A DOCUMENT
    /// layout is for a SPECIFIC document type with a print profile. A LABEL's doc type is
    /// optional and otherwise one of the label doc types (ITEM).
    /// Returns the rejection message, or null when the pairing is acceptable.
    /// </summary>
    internal static string? ValidateTemplateDocType(string kind, string? docType)
    {
        // DOCUMENT requires a docType that has a print profile. An empty value gets its own
        // message, separate from an unknown one.
        if (kind == "DOCUMENT")
        {
            if (string.IsNullOrWhiteSpace(docType))
                return "Choose which document this template is for (for example Tax Invoice).";
            return DocProfiles.For(docType) is not null
                ? null
                : $"'{docType}' is not a document type that can be printed with a template.";
        }

        if (kind == "LABEL")
        {
            // A label may have no docType at all. Given one, it must be listed exactly: the
            // comparison is ordinal and callers pass it upper-cased.
            if (string.IsNullOrWhiteSpace(docType)) return null;
            return LabelDocTypes.Contains(docType, StringComparer.Ordinal)
                ? null
                : $"'{docType}' is not a supported label type.";
        }

        // Reached only for a kind other than the two above. Callers that normalise kind can still
        // land here if they skip their own check.
        return "kind must be DOCUMENT or LABEL.";
    }

    /// <summary>
    /// Returns null when the layout has no error-severity problems. Warnings alone never block a
    /// save.
    /// </summary>
    private static IResult? Reject(string kind, string? docType, JsonElement layout, IReadOnlySet<string>? customKeys = null)
    {
        var problems = TemplateValidator.Validate(kind, docType, layout, customKeys);
        var errors = problems.Where(p => p.Severity == "error").ToList();
        if (errors.Count == 0) return null;
        // The first error is named in the message; "problems" carries every finding for a proper inspector.
        var first = errors[0];
        // Example: three errors read "(and 2 more problems)", two read "(and 1 more problem)", one
        // adds nothing.
        var more = errors.Count > 1 ? $" (and {errors.Count - 1} more problem{(errors.Count == 2 ? "" : "s")})" : "";
        // 422 with the full problems list, warnings included, so the designer can mark every place
        // at once.
        return Results.Json(new TemplateProblemsError("VALIDATION", $"{first.Where}: {first.Message}{more}", problems),
            statusCode: StatusCodes.Status422UnprocessableEntity);
    }

    /// <summary>
    /// 404 with a code of its own, so the designer can tell a vanished template from a bad route.
    /// </summary>
    private static IResult Gone(Guid id) => Results.Json(new ApiError(
        "TEMPLATE_GONE", "This template no longer exists — someone may have deleted it. Reload the list and choose another."),
        statusCode: StatusCodes.Status404NotFound);

    private static IResult NameTaken(string name) => Results.Json(new ApiError(
        "VALIDATION", $"A template called \"{name.Trim()}\" already exists for this document. Choose a different name."),
        statusCode: StatusCodes.Status422UnprocessableEntity);

    /// <summary>
    /// Reports both versions, the caller's stale one and the current one, so the message can say
    /// which save overtook which.
    /// </summary>
    private static IResult Conflict(string name, int currentVersion, int expected) => Results.Json(new ApiError(
        "TEMPLATE_CHANGED", $"Someone else saved \"{name}\" (now version {currentVersion}) while you were editing version {expected}. " +
                            "Reload to see their changes, or use Save as copy to keep yours."),
        statusCode: StatusCodes.Status409Conflict);

    /// <summary>
    /// Is a layout with this (kind, docType, name) already visible to the caller's company? The check the
    /// name-uniqueness index enforces for real (SQL-04) — answered first, so the caller gets a
    /// readable 422 instead of a violation it would have to decode. Names match case-insensitively.
    /// excludeId lets an edit rename a template without colliding with itself.
    /// </summary>
    private static Task<bool> NameTakenAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        string kind, string? docType, string name, Guid? excludeId, CancellationToken ct)
        => conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (
              SELECT 1 FROM print_template t
              WHERE NOT t.is_deleted AND (t.company_id IS NULL OR t.company_id = @CompanyId)
                AND t.kind = @Kind AND t.doc_type IS NOT DISTINCT FROM @DocType
                AND lower(t.name) = lower(@Name) AND (@ExcludeId IS NULL OR t.id <> @ExcludeId))
            """, new { CompanyId = companyId, Kind = kind, DocType = docType, Name = name.Trim(), ExcludeId = excludeId },
            tx, cancellationToken: ct));

    /// <summary>
    /// The company's own rows only. A stock default never counts here.
    /// </summary>
    private static Task<bool> CompanyHasDefaultAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string kind, string? docType, CancellationToken ct)
        => conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (
              SELECT 1 FROM print_template
              WHERE company_id = @CompanyId AND kind = @Kind AND doc_type IS NOT DISTINCT FROM @DocType
                AND is_default AND NOT is_deleted)
            """, new { CompanyId = companyId, Kind = kind, DocType = docType }, tx, cancellationToken: ct));

    /// <summary>Clears the company's default flag for (kind, docType) — the default unique index
    /// then guarantees exactly one default for the company's (kind, docType).</summary>
    private static Task<int> ClearDefaultsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string kind, string? docType, Guid userId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition("""
            UPDATE print_template
            SET is_default = false, updated_by = @UserId
            WHERE kind = @Kind AND doc_type IS NOT DISTINCT FROM @DocType
              AND is_default AND NOT is_deleted
              AND company_id = @CompanyId
            """, new { CompanyId = companyId, Kind = kind, DocType = docType, UserId = userId },
            tx, cancellationToken: ct));

    /// <summary>
    /// Runs without a transaction, so it must be called after commit to see the new state. It
    /// throws if the row is gone.
    /// </summary>
    private static async Task<Row> LoadAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
        => await conn.QuerySingleAsync<Row>(new CommandDefinition(
            SelectRow(false) + "\n  AND t.id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));

    private static TemplateDto ToDto(Row r)
    {
        // Clone is required: the root element belongs to the parsed document, which this using
        // disposes on return.
        using var doc = JsonDocument.Parse(r.LayoutJson);
        return new TemplateDto(r.Id, r.Kind, r.DocType, r.Name, doc.RootElement.Clone(), r.IsDefault, r.Version,
            r.IsSystem, r.OverridesStandard, r.UpdatedAt);
    }
    /// <summary>
    /// All of these lists are matched ordinally, so "Header" or "money " is rejected.
    /// </summary>
    private static readonly string[] BandKinds = ["header", "table", "summary", "footer"];
    private static readonly string[] ElementKinds = ["text", "field", "table", "image", "barcode", "line", "box"];
    private static readonly string[] Formulas = ["AmountInWords", "Sum", "Format", "If"];
    private static readonly string[] BarcodeTypes = ["CODE128", "EAN13", "CODE39", "EAN8", "UPCA", "UPCE", "DATAMATRIX", "QR"];
    /// <summary>LABEL doc types (ITEM = barcode label).</summary>
    private static readonly string[] LabelDocTypes = ["ITEM"];
    private static readonly string[] Formats = ["money", "qty", "date", "number", "percent"];
    private static readonly string[] NegativeStyles = ["minus", "parens"];
    private static readonly string[] CurrencyPositions = ["prefix", "suffix"];
    private static readonly string[] DatePatterns = ["company", "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "MM/dd/yyyy"];
    private static readonly string[] Summaries = ["sum", "count", "avg", "min", "max", "none"];
    private static readonly string[] Aligns = ["left", "center", "right"];
    private static readonly string[] VAligns = ["top", "middle", "bottom"];
    private static readonly string[] BorderStyles = ["solid", "dashed", "dotted"];
    /// <summary>
    /// Three or six hex digits after '#'. Example: "#0af" and "#00AAFF" pass; "#00AAFF80" and
    /// "00AAFF" fail.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HexColorRe = new(@"^#([0-9A-Fa-f]{3}|[0-9A-Fa-f]{6})$",
        System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>A template condition must compile under the server's expression grammar; `path`
    /// locates the offence in the message.</summary>
    private static string? BadCondition(JsonElement owner, string prop, string path)
    {
        // An absent or null condition means none. An empty or whitespace string is also accepted
        // without parsing.
        if (!owner.TryGetProperty(prop, out var e) || e.ValueKind == JsonValueKind.Null) return null;
        if (e.ValueKind != JsonValueKind.String) return $"{path}.{prop} must be an expression (text).";
        var s = e.GetString() ?? "";
        // Length is checked before the parser runs, so very long input never reaches it.
        if (s.Length > 2000) return $"{path}.{prop} is too long.";
        if (s.Trim().Length > 0)
        {
            var reason = TemplateExpr.Diagnose(s);
            if (reason is not null) return $"{path}.{prop} is not a valid expression. {reason}";
        }
        return null;
    }

    /// <summary>rules[] (blueprint §11.3): at most 10; {when, textColor?, fillColor?, bold?}.</summary>
    private static string? BadRules(JsonElement owner, string prop, string path)
    {
        if (!owner.TryGetProperty(prop, out var e) || e.ValueKind == JsonValueKind.Null) return null;
        // An array of 11 rules fails with the same message as a non-array.
        if (e.ValueKind != JsonValueKind.Array || e.GetArrayLength() > 10) return $"{path}.{prop} must be a list of at most 10 rules.";
        var i = 0;
        foreach (var r in e.EnumerateArray())
        {
            var at = $"{path}.{prop}[{i++}]";
            if (r.ValueKind != JsonValueKind.Object) return $"{at} must be an object.";
            // A rule without a condition is unconditional — that is `appearance`, not a rule.
            if (!r.TryGetProperty("when", out var w) || w.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(w.GetString()))
                return $"{at}.when needs a condition.";
            if (BadCondition(r, "when", at) is { } bw) return bw;
            if (BadColor(r, "textColor", at) is { } bt) return bt;
            if (BadColor(r, "fillColor", at) is { } bf) return bf;
            if (r.TryGetProperty("bold", out var b) && b.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return $"{at}.bold must be true or false.";
        }
        return null;
    }

    /// <summary>Colours are #RGB or #RRGGBB.</summary>
    private static string? BadColor(JsonElement owner, string prop, string path)
    {
        // Any present value has to be a string; a JSON null fails here, unlike in BadCondition.
        if (!owner.TryGetProperty(prop, out var e)) return null;
        if (e.ValueKind != JsonValueKind.String || !HexColorRe.IsMatch(e.GetString() ?? ""))
            return $"{path}.{prop} must be a hex colour (#RGB or #RRGGBB).";
        return null;
    }

    private static string? BadBorder(JsonElement owner, string path)
    {
        if (!owner.TryGetProperty("border", out var b)) return null;
        if (b.ValueKind != JsonValueKind.Object) return $"{path}.border must be an object.";
        foreach (var side in new[] { "top", "right", "bottom", "left" })
            if (b.TryGetProperty(side, out var s) && s.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return $"{path}.border.{side} must be a boolean.";
        if (BadColor(b, "color", path + ".border") is { } bc) return bc;
        // GetDecimal throws for numbers outside decimal range, so such a value surfaces as an
        // exception, not a message.
        if (b.TryGetProperty("width", out var w) && (w.ValueKind != JsonValueKind.Number || w.GetDecimal() < 0m))
            return $"{path}.border.width must be a non-negative number (mm).";
        if (b.TryGetProperty("style", out var s2) && (s2.ValueKind != JsonValueKind.String ||
                !BorderStyles.Contains(s2.GetString() ?? "", StringComparer.Ordinal)))
            return $"{path}.border.style must be solid, dashed or dotted.";
        return null;
    }

    /// <summary>Shared appearance checks: colours, border, padding, valign, styleRef.</summary>
    private static string? BadAppearance(JsonElement owner, string path)
    {
        foreach (var p in new[] { "textColor", "fillColor", "headerFillColor", "headerTextColor", "groupHeaderFillColor", "groupHeaderTextColor" })
            if (BadColor(owner, p, path) is { } bad) return bad;
        if (BadBorder(owner, path) is { } bb) return bb;
        // Padding is one number in mm for every side, not a per-side object.
        if (owner.TryGetProperty("padding", out var pad) && (pad.ValueKind != JsonValueKind.Number || pad.GetDecimal() < 0m))
            return $"{path}.padding must be a non-negative number (mm).";
        if (owner.TryGetProperty("valign", out var va) && (va.ValueKind != JsonValueKind.String ||
                !VAligns.Contains(va.GetString() ?? "", StringComparer.Ordinal)))
            return $"{path}.valign must be top, middle or bottom.";
        if (owner.TryGetProperty("styleRef", out var sr) && sr.ValueKind != JsonValueKind.String)
            return $"{path}.styleRef must be a string naming a layout style.";
        return null;
    }

    /// <summary>Structural validation of the band model (blueprint §11.1). Returns an error message or null.</summary>
    public static string? ValidateLayout(JsonElement layout)
    {
        // Checks run in a fixed order and return the first failure. A layout with several faults
        // reports only the earliest one.
        if (layout.ValueKind != JsonValueKind.Object) return "layout must be a JSON object (band model, blueprint §11.1).";

        if (layout.TryGetProperty("mono", out var mono) && mono.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return "layout.mono must be true or false.";

        // pageSize is required: saving a layout with no page size would "succeed" and then not print.
        if (!layout.TryGetProperty("pageSize", out var ps))
            return "layout.pageSize is required ('A4', '80MM' or {w,h,unit:'mm'}).";
        if (ps.ValueKind == JsonValueKind.String)
        {
            // Exact-case comparison: "a4" and "80mm" are rejected.
            var v = ps.GetString(); if (v != "A4" && v != "80MM") return $"layout.pageSize '{v}' unknown — 'A4', '80MM' or {{w,h,unit:'mm'}}.";
        }
        else if (ps.ValueKind == JsonValueKind.Object)
        {
            // Requires w and h to be positive numbers before the unit is read, so a zero or
            // negative size fails in any unit.
            if (!ps.TryGetProperty("w", out var pw) || pw.ValueKind != JsonValueKind.Number || pw.GetDecimal() <= 0m ||
                !ps.TryGetProperty("h", out var ph) || ph.ValueKind != JsonValueKind.Number || ph.GetDecimal() <= 0m)
                return "layout.pageSize custom size needs positive numeric w and h (mm).";
            var u = "mm";
            if (ps.TryGetProperty("unit", out var pu))
            {
                if (pu.ValueKind != JsonValueKind.String || pu.GetString() is not ("mm" or "cm" or "in"))
                    return "layout.pageSize.unit must be 'mm', 'cm' or 'in'.";
                u = pu.GetString()!;
            }
            // Convert before bounding, so the limits stay unit-naïve (10..3000 mm either way).
            var wMm = (double)PageFurniture.ToMm((double)ps.GetProperty("w").GetDecimal(), u);
            var hMm = (double)PageFurniture.ToMm((double)ps.GetProperty("h").GetDecimal(), u);
            if (wMm is < 10 or > 3000 || hMm is < 10 or > 3000)
                return "layout.pageSize must be between 10 mm and 3000 mm on each side.";
        }
        else return "layout.pageSize must be 'A4', '80MM' or {w,h,unit:'mm'}.";

        // Layout-level direction.
        if (layout.TryGetProperty("rtl", out var rtl) && rtl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return "layout.rtl must be a boolean.";

        if (BadColor(layout, "pageBackground", "layout") is { } pbg) return pbg;

        // Embedded page-background picture: an operator's letterhead or
        // paper scan rides inside the layout as a data URI, so the file is part of the saved
        // template rather than being fetched from wherever it happened to live on one machine.
        if (layout.TryGetProperty("pageBackgroundImage", out var pbi) && pbi.ValueKind != JsonValueKind.Null)
        {
            // A non-string value becomes empty and fails the prefix test with the same message.
            var data = pbi.ValueKind == JsonValueKind.String ? pbi.GetString() ?? "" : "";
            if (!data.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase) &&
                !data.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase) &&
                !data.StartsWith("data:image/jpg;base64,", StringComparison.OrdinalIgnoreCase))
                return "layout.pageBackgroundImage must be a PNG or JPEG picture (data: URI).";
            // A base64 character is ~0.75 bytes; keep one picture well inside the 2 MB JSON body.
            if (data.Length > 2_500_000) return "layout.pageBackgroundImage is too large — keep the picture under about 1.8 MB.";
        }

        if (layout.TryGetProperty("orientation", out var o) && (o.ValueKind != JsonValueKind.String ||
                o.GetString() is not ("portrait" or "landscape")))
            return "layout.orientation must be 'portrait' or 'landscape'.";
        if (layout.TryGetProperty("margins", out var m))
        {
            if (m.ValueKind != JsonValueKind.Object) return "layout.margins must be an object.";
            foreach (var s in new[] { "top", "right", "bottom", "left" })
                if (m.TryGetProperty(s, out var v) && (v.ValueKind != JsonValueKind.Number || v.GetDecimal() < 0m))
                    return $"layout.margins.{s} must be a non-negative number (mm).";
        }
        // Rejects values outside 0 to 100 as well as non-numbers.
        if (layout.TryGetProperty("gutter", out var gu) && (gu.ValueKind != JsonValueKind.Number || gu.GetDecimal() < 0m || gu.GetDecimal() > 100m))
            return "layout.gutter must be a number from 0 to 100 (mm).";
        if (layout.TryGetProperty("stationery", out var sy) && (sy.ValueKind != JsonValueKind.String ||
                sy.GetString() is not ("company" or "none")))
            return "layout.stationery must be 'company' or 'none'.";
        if (layout.TryGetProperty("background", out var bg))
        {
            if (bg.ValueKind != JsonValueKind.Object) return "layout.background must be an object.";
            if (bg.TryGetProperty("fit", out var fit) && (fit.ValueKind != JsonValueKind.String ||
                    fit.GetString() is not ("stretch" or "contain" or "cover" or "center" or "tile")))
                return "layout.background.fit must be stretch, contain, cover, center or tile.";
            if (bg.TryGetProperty("pages", out var bgp) && (bgp.ValueKind != JsonValueKind.String ||
                    bgp.GetString() is not ("all" or "first" or "notFirst")))
                return "layout.background.pages must be all, first or notFirst.";
            // Each tuple is (property, lowest, highest), inclusive at both ends.
            foreach (var (p, lo, hi) in new[] { ("x", -1000.0, 1000.0), ("y", -1000.0, 1000.0), ("scale", 5.0, 400.0), ("opacity", 0.0, 100.0) })
                if (bg.TryGetProperty(p, out var v) && (v.ValueKind != JsonValueKind.Number || (double)v.GetDecimal() < lo || (double)v.GetDecimal() > hi))
                    return $"layout.background.{p} must be a number from {lo} to {hi}.";
        }
        if (layout.TryGetProperty("watermark", out var wm) && wm.ValueKind != JsonValueKind.Null)
        {
            if (wm.ValueKind != JsonValueKind.Object) return "layout.watermark must be an object.";
            if (wm.TryGetProperty("text", out var wt) && (wt.ValueKind != JsonValueKind.String || (wt.GetString() ?? "").Length > 80))
                return "layout.watermark.text must be text of at most 80 characters.";
            if (wm.TryGetProperty("pages", out var wp) && (wp.ValueKind != JsonValueKind.String ||
                    wp.GetString() is not ("all" or "first" or "notFirst")))
                return "layout.watermark.pages must be all, first or notFirst.";
            // Watermark opacity starts at 1, unlike the background's 0, so a watermark can never
            // be fully transparent.
            foreach (var (p, lo, hi) in new[] { ("size", 8.0, 400.0), ("angle", -90.0, 90.0), ("opacity", 1.0, 100.0) })
                if (wm.TryGetProperty(p, out var v) && (v.ValueKind != JsonValueKind.Number || (double)v.GetDecimal() < lo || (double)v.GetDecimal() > hi))
                    return $"layout.watermark.{p} must be a number from {lo} to {hi}.";
            if (BadColor(wm, "color", "layout.watermark") is { } wc) return wc;
        }

        if (layout.TryGetProperty("styles", out var sv))
        {
            if (sv.ValueKind != JsonValueKind.Array) return "layout.styles must be an array.";
            var sidx = 0;
            foreach (var s in sv.EnumerateArray())
            {
                if (s.ValueKind != JsonValueKind.Object) return $"layout.styles[{sidx}] must be an object.";
                if (!s.TryGetProperty("name", out var sn) || sn.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(sn.GetString()))
                    return $"layout.styles[{sidx}].name is required.";
                if (BadAppearance(s, $"layout.styles[{sidx}]") is { } bad) return bad;
                sidx++;
            }
        }
        // bands is required even though other top-level fields are optional. An empty array
        // passes.
        if (!layout.TryGetProperty("bands", out var bands) || bands.ValueKind != JsonValueKind.Array)
            return "layout.bands must be an array.";

        var idx = 0;
        foreach (var b in bands.EnumerateArray())
        {
            if (b.ValueKind != JsonValueKind.Object) return $"bands[{idx}] must be an object.";
            // A missing or non-string kind shows as '' in the message.
            var kind = b.TryGetProperty("kind", out var kv) && kv.ValueKind == JsonValueKind.String ? kv.GetString() : null;
            if (kind is null || !BandKinds.Contains(kind, StringComparer.Ordinal))
                return $"bands[{idx}].kind '{kind}' unknown — header, table, summary or footer.";
            // Height is inclusive 0 to 5000, and 0 is allowed.
            if (b.TryGetProperty("height", out var bh) &&
                (bh.ValueKind != JsonValueKind.Number || !bh.TryGetDouble(out var bhv) || bhv is < 0 or > 5000))
                return $"bands[{idx}].height must be a number from 0 to 5000 (mm).";
            if (BadColor(b, "fillColor", $"bands[{idx}]") is { } bbg) return bbg;
            if (BadCondition(b, "visibleWhen", $"bands[{idx}]") is { } bvw) return bvw;
            // These flags are only type-checked here; whether they fit together is not.
            foreach (var bp in new[] { "printAtBottom", "pageBreakBefore", "pageBreakAfter", "repeatOnEveryPage", "differentFirstPage" })
                if (b.TryGetProperty(bp, out var bv) && bv.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return $"bands[{idx}].{bp} must be a boolean.";
            // elements is optional; a band without it passes.
            if (b.TryGetProperty("elements", out var els))
            {
                if (els.ValueKind != JsonValueKind.Array) return $"bands[{idx}].elements must be an array.";
                var eidx = 0;
                foreach (var el in els.EnumerateArray())
                {
                    // The first invalid element stops the walk, so its index in the message is
                    // exact.
                    if (ValidateElement(el, idx, eidx) is { } err) return err;
                    eidx++;
                }
            }
            idx++;
        }
        return null;
    }

    private static string? BadFormatOptions(JsonElement parent, string at)
    {
        if (!parent.TryGetProperty("formatOptions", out var fo)) return null;
        if (fo.ValueKind != JsonValueKind.Object) return $"{at}.formatOptions must be an object.";
        // A null decimals means no override and is skipped.
        if (fo.TryGetProperty("decimals", out var dec) && dec.ValueKind != JsonValueKind.Null)
        {
            if (dec.ValueKind != JsonValueKind.Number) return $"{at}.formatOptions.decimals must be a number.";
            var d = dec.GetDouble();
            // Example: 2 passes; 2.5 and 5 fail, since the value must be a whole number within 0
            // to 4.
            if (d < 0 || d > 4 || d != Math.Floor(d)) return $"{at}.formatOptions.decimals must be a whole number from 0 to 4 (money storage is numeric(18,4)).";
        }
        foreach (var p in new[] { "grouping", "showCurrency", "includeTime" })
            if (fo.TryGetProperty(p, out var v) && v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return $"{at}.formatOptions.{p} must be true or false.";
        if (fo.TryGetProperty("currencyPosition", out var cp) && (cp.ValueKind != JsonValueKind.String || !CurrencyPositions.Contains(cp.GetString() ?? "", StringComparer.Ordinal)))
            return $"{at}.formatOptions.currencyPosition must be prefix or suffix.";
        if (fo.TryGetProperty("negativeStyle", out var ns) && (ns.ValueKind != JsonValueKind.String || !NegativeStyles.Contains(ns.GetString() ?? "", StringComparer.Ordinal)))
            return $"{at}.formatOptions.negativeStyle must be minus or parens.";
        if (fo.TryGetProperty("datePattern", out var dp) && (dp.ValueKind != JsonValueKind.String || !DatePatterns.Contains(dp.GetString() ?? "", StringComparer.Ordinal)))
            return $"{at}.formatOptions.datePattern must be company, dd/MM/yyyy, dd-MM-yyyy, dd.MM.yyyy, yyyy-MM-dd or MM/dd/yyyy.";
        return null;
    }

    private static string? ValidateElement(JsonElement el, int bi, int ei)
    {
        var at = $"bands[{bi}].elements[{ei}]";
        if (el.ValueKind != JsonValueKind.Object) return $"{at} must be an object.";
        // Unknown kinds fail before any property is read, so later checks can rely on a known
        // kind.
        var kind = el.TryGetProperty("kind", out var kv) && kv.ValueKind == JsonValueKind.String ? kv.GetString() : null;
        if (kind is null || !ElementKinds.Contains(kind, StringComparer.Ordinal)) return $"{at}.kind '{kind}' unknown — text, field, table, image, barcode, line or box.";
        foreach (var p in new[] { "x", "y", "w", "h" })
            if (el.TryGetProperty(p, out var v))
            {
                if (v.ValueKind != JsonValueKind.Number) return $"{at}.{p} must be a number (mm).";
                // Absurd geometry renders as an empty page, so it is refused up front.
                if (!v.TryGetDouble(out var m) || double.IsNaN(m) || double.IsInfinity(m))
                    return $"{at}.{p} must be a finite number (mm).";
                // Positions may start 1000 mm before the band; sizes may not be negative. Both
                // stop at 5000.
                if (p is "w" or "h" ? (m < 0 || m > 5000) : (m < -1000 || m > 5000))
                    return p is "w" or "h"
                        ? $"{at}.{p} must be between 0 and 5000 mm (it is {m:0.##})."
                        : $"{at}.{p} must be between -1000 and 5000 mm (it is {m:0.##}).";
            }
        // Only the type is checked here; whether the path exists is left to TemplateValidator.
        if (el.TryGetProperty("binding", out var bind) && bind.ValueKind != JsonValueKind.String)
            return $"{at}.binding must be a dot-path string into the data dictionary.";
        // A formula is checked by the same parser the renderer runs, so a template can't
        // save cleanly and then leak raw formula text at print time.
        if (el.TryGetProperty("formula", out var form))
        {
            // Any non-string formula, including null, is rejected. An empty string goes to the
            // parser.
            var f = form.ValueKind == JsonValueKind.String ? form.GetString() : null;
            if (f is null) return $"{at}.formula must be an expression written as text.";
            var reason = TemplateExpr.Diagnose(f);
            if (reason is not null) return $"{at}.formula '{f}' is not a valid formula. {reason}";
        }
        if (el.TryGetProperty("barcodeType", out var bt) && (bt.ValueKind != JsonValueKind.String || !BarcodeTypes.Contains(bt.GetString() ?? "", StringComparer.Ordinal)))
            return $"{at}.barcodeType must be CODE128, EAN13, CODE39, EAN8, UPCA, UPCE, DATAMATRIX or QR.";
        if (el.TryGetProperty("format", out var fmt) && (fmt.ValueKind != JsonValueKind.String || !Formats.Contains(fmt.GetString() ?? "", StringComparer.Ordinal)))
            return $"{at}.format must be money, qty, number, percent or date.";
        if (BadFormatOptions(el, at) is { } bfo) return bfo;
        if (el.TryGetProperty("align", out var align) && (align.ValueKind != JsonValueKind.String || !Aligns.Contains(align.GetString() ?? "", StringComparer.Ordinal)))
            return $"{at}.align must be left, center or right.";
        if (el.TryGetProperty("hideWhenBlank", out var hwb) && hwb.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return $"{at}.hideWhenBlank must be a boolean.";
        // Conditions on any element kind (blueprint §11.3).
        if (BadCondition(el, "visibleWhen", at) is { } bvw2) return bvw2;
        if (BadRules(el, "rules", at) is { } brl) return brl;
        // Table-only settings are checked only on table elements; on other kinds they are ignored.
        if (kind == "table")
        {
            // Repeated groups: how many cells one detail row holds (1–4).
            if (el.TryGetProperty("columnsAcross", out var across) &&
                (across.ValueKind != JsonValueKind.Number || !across.TryGetInt32(out var ca) || ca is < 1 or > 4))
                return $"{at}.columnsAcross must be a whole number from 1 to 4.";
            if (BadRules(el, "rowRules", at) is { } brr) return brr;
            if (BadCondition(el, "rowFilter", at) is { } brf) return brf;
            // Sorting: entries {field, dir}. Must at least be a list of objects with a field.
            if (el.TryGetProperty("sortBy", out var sb))
            {
                // At most five sort keys. The dir is optional, but if present it must be asc or
                // desc.
                if (sb.ValueKind != JsonValueKind.Array || sb.GetArrayLength() > 5) return $"{at}.sortBy must be a list of at most 5 {{field, dir}} entries.";
                foreach (var srt in sb.EnumerateArray())
                {
                    if (srt.ValueKind != JsonValueKind.Object || !srt.TryGetProperty("field", out var f) || f.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(f.GetString()))
                        return $"{at}.sortBy entries need a field name.";
                    if (srt.TryGetProperty("dir", out var d) && (d.ValueKind != JsonValueKind.String || d.GetString() is not ("asc" or "desc")))
                        return $"{at}.sortBy dir must be asc or desc.";
                }
            }
            // Grouping settings (blueprint §11.1): the columns, the level titles and the booleans.
            foreach (var p in new[] { "groupBy", "groupLabel", "groupSortBy" })
                if (el.TryGetProperty(p, out var gp) && gp.ValueKind != JsonValueKind.String) return $"{at}.{p} must be a string (a line field name / a label).";
            foreach (var p in new[] { "groupRtl", "resetSerialPerGroup", "groupPageBreak", "grandSummary", "carryForward" })
                if (el.TryGetProperty(p, out var gb) && gb.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return $"{at}.{p} must be true or false.";
        }
        if (kind == "table" && el.TryGetProperty("columns", out var cols))
        {
            if (cols.ValueKind != JsonValueKind.Array) return $"{at}.columns must be an array.";
            var ci = 0;
            foreach (var col in cols.EnumerateArray())
            {
                if (col.ValueKind != JsonValueKind.Object) return $"{at}.columns[{ci}] must be an object.";
                // A column needs a string binding, a string formula, or both. Neither is an error.
                var hasBinding = col.TryGetProperty("binding", out var cb) && cb.ValueKind == JsonValueKind.String;
                var hasFormula = col.TryGetProperty("formula", out var cf) && cf.ValueKind == JsonValueKind.String;
                if (!hasBinding && !hasFormula) return $"{at}.columns[{ci}] needs a binding (line field) or a formula.";
                // A column that has a formula may still carry a binding, but it has to be a
                // string.
                if (col.TryGetProperty("binding", out var cbind) && cbind.ValueKind != JsonValueKind.String) return $"{at}.columns[{ci}].binding must be a line field name.";
                if (hasFormula)
                {
                    // Column formulas run per row against the line's values —
                    // checked by the same parser the renderer uses.
                    var reason = TemplateExpr.Diagnose(cf.GetString() ?? "");
                    if (reason is not null) return $"{at}.columns[{ci}].formula is not a valid formula. {reason}";
                }
                // Zero width is allowed. Negative is not.
                if (col.TryGetProperty("w", out var cw) && (cw.ValueKind != JsonValueKind.Number || cw.GetDouble() < 0)) return $"{at}.columns[{ci}].w must be a non-negative number (mm).";
                if (col.TryGetProperty("format", out var cfmt) && (cfmt.ValueKind != JsonValueKind.String || !Formats.Contains(cfmt.GetString() ?? "", StringComparer.Ordinal)))
                    return $"{at}.columns[{ci}].format must be money, qty, number, percent or date.";
                if (BadFormatOptions(col, $"{at}.columns[{ci}]") is { } cfo) return cfo;
                if (col.TryGetProperty("summary", out var csum) && (csum.ValueKind != JsonValueKind.String || !Summaries.Contains(csum.GetString() ?? "", StringComparer.Ordinal)))
                    return $"{at}.columns[{ci}].summary must be sum, count, avg, min, max or none.";
                if (BadAppearance(col, $"{at}.columns[{ci}]") is { } bcol) return bcol;
                ci++;
            }
        }
        // Appearance is checked last, after every kind-specific rule.
        return BadAppearance(el, at);
    }
    /// <summary>Serializes concurrent seed requests so a burst of opens cannot insert the stock set repeatedly.</summary>
    private static readonly SemaphoreSlim _seedGate = new(1, 1);

    /// <summary>The databases whose stock library is known to be present once this process has checked.</summary>
    private static readonly ConcurrentDictionary<string, bool> _seededDbs = new();

    /// <summary>Forgets that the stock library has been checked, so the next request seeds afresh.</summary>
    internal static void ForgetStockTemplateSeed() => _seededDbs.Clear();

    /// <summary>
    /// Makes sure the stock library is present in this database. It is called on the request path,
    /// so after the first success in a process it costs one dictionary lookup. A failed seed leaves
    /// the key unset, so the next call tries again.
    /// </summary>
    internal static async Task EnsureStockTemplatesAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        string seedKey = SeedKey(db);
        // Cheap per-process fast path: a database already checked in this process needs nothing
        // more, so normal requests stay a dictionary read.
        if (_seededDbs.ContainsKey(seedKey)) return;

        // The in-process gate is taken before the database lock, so only one connection per
        // process ever waits on the advisory lock.
        await _seedGate.WaitAsync(ct);
        try
        {
            // Checked again inside the gate: a request that queued behind a running seed must
            // return here and not seed a second time.
            if (_seededDbs.ContainsKey(seedKey)) return;
            await using var conn = await db.OpenConnectionAsync(ct);
            // One instance at a time across the whole fleet: every server that boots runs
            // this against the same database, so the seed has to serialise there too.
            await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_lock(@Key)", new { Key = SeedLockKey }, cancellationToken: ct));
            try
            {
                await SeedStockTemplatesAsync(conn, ct);
                // Recorded only after the seed completed. An exception skips this line and the
                // database is checked again next time.
                _seededDbs[seedKey] = true;
            }
            finally
            {
                // CancellationToken.None is deliberate: a cancelled request must still release the
                // lock, or the pooled connection would keep blocking seeds in every other
                // instance.
                await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_unlock(@Key)", new { Key = SeedLockKey },
                    cancellationToken: CancellationToken.None));
            }
        }
        finally { _seedGate.Release(); }
    }

    /// <summary>The per-database key the seed gate is recorded under — the database, not the process.</summary>
    private static string SeedKey(NpgsqlDataSource db) => db.ConnectionString;

    /// <summary>
    /// Kicks the stock-template seed off once, in the background, as soon as the server maps its
    /// API, instead of waiting for the first visit to the Print templates screen.
    /// </summary>
    private static void WarmStockTemplates(IEndpointRouteBuilder api)
    {
        // A missing data source means there is nothing to warm. GetService returns null instead of
        // throwing.
        var db = api.ServiceProvider.GetService<NpgsqlDataSource>();
        if (db is null) return; // test wiring without a database

        // Fire-and-forget: mapping must not wait for the database. Any exception is caught inside
        // the task, so it cannot surface as an unobserved task fault.
        _ = Task.Run(async () =>
        {
            // CancellationToken.None, because nothing owns this background run. A failure leaves
            // the process flag unset, so the first request seeds instead.
            try { await EnsureStockTemplatesAsync(db, CancellationToken.None); }
            catch (Exception) { /* best effort — the first request seeds instead */ }
        });
    }

    /// <summary>
    /// Runs under the advisory lock. Every statement is written to be re-runnable: inserts skip
    /// rows that already exist, and layout refreshes touch only untouched stock rows. A partial
    /// failure can therefore simply be repeated.
    /// </summary>
    private static async Task SeedStockTemplatesAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        // Every stock template inserts only when no un-deleted template with that
        // (docType, kind, name) already exists — so the batch is idempotent and named stock
        // defaults never duplicate.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version)
            SELECT NULL, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1
            WHERE NOT EXISTS (
                SELECT 1 FROM print_template
                WHERE doc_type = @DocType AND kind = @Kind AND name = @Name AND NOT is_deleted)
            """, new
        {
            DocType = "SI", Kind = "DOCUMENT", Name = UaeTaxInvoiceName,
            Layout = DefaultSiProfessionalTemplate, IsDefault = false
        }, cancellationToken: ct));
        // Demotes the older stock SI default, but only once the renamed UAE invoice row exists.
        // Otherwise a failed insert above would leave SI with no default at all.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE print_template SET is_default = false
            WHERE company_id IS NULL AND kind = 'DOCUMENT' AND doc_type = 'SI' AND NOT is_deleted
              AND is_default AND name = 'Tax Invoice A4 (bilingual)'
              AND EXISTS (
                SELECT 1 FROM print_template n
                WHERE n.kind = 'DOCUMENT' AND n.doc_type = 'SI' AND NOT n.is_deleted AND n.name = @Name)
            """, new { Name = UaeTaxInvoiceName }, cancellationToken: ct));
        // Promotes the stock UAE invoice only when no stock SI default exists. A company's own
        // SI default neither stops this promotion nor is touched. Running it twice is harmless.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE print_template t SET is_default = true
            WHERE t.company_id IS NULL AND t.kind = 'DOCUMENT' AND t.doc_type = 'SI' AND NOT t.is_deleted
              AND t.name = @Name
              AND NOT EXISTS (
                SELECT 1 FROM print_template d
                WHERE d.company_id IS NULL AND d.kind = 'DOCUMENT' AND d.doc_type = 'SI' AND NOT d.is_deleted AND d.is_default)
            """, new { Name = UaeTaxInvoiceName }, cancellationToken: ct));
        // Refresh the stock UAE tax invoice's layout as long as nobody has customised it.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE print_template
            SET layout = @Layout::jsonb
            WHERE company_id IS NULL AND doc_type = 'SI' AND kind = 'DOCUMENT'
              AND name = @Name AND NOT is_deleted
              AND (version = 1 OR updated_by IS NULL)
              AND layout::text IS DISTINCT FROM @Layout
            """, new { Layout = DefaultSiProfessionalTemplate, Name = UaeTaxInvoiceName },
            cancellationToken: ct));

        // Re-seed the WHOLE library when this build's library version differs from the one the
        // database was last seeded with (blueprint §13.2) — so a layout improvement shipped in an
        // update reaches databases that already had stock templates, without losing anyone's edits:
        //   1. INSERT the current stock set, skipping any (name,docType,kind) that now exists.
        //   2. UPDATE each CURRENT stock template's layout in place, only when nobody has
        //      customised it (version = 1 or never updated by a user).
        // The advisory lock makes bump-then-update happen once when several instances boot at
        // once; afterwards the recorded version is current and this block is skipped entirely.
        var recordedVersion = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value->>'v' FROM app_setting WHERE company_id IS NULL AND key = @Key AND NOT is_deleted",
            new { Key = TemplateLibraryKey }, cancellationToken: ct));
        // Compared ordinally, so any difference in the string triggers the re-seed, including a
        // change of case. A missing app_setting row reads as null, which differs from
        // LibraryVersion, so a fresh database takes this path too.
        if (!string.Equals(recordedVersion, LibraryVersion, StringComparison.Ordinal))
        {
            // Each stock layout is inserted, then its layout is refreshed. The UPDATE is limited
            // to rows that are still at version 1 or were never saved by a user, so company edits
            // and user-touched stock rows are left alone. The IS DISTINCT FROM test skips rows
            // whose text already matches.
            foreach (var (profile, format, name, layout) in TemplateFactory.Seeded())
            {
                // The NOT EXISTS has no company filter: a deleted stock row does not block
                // re-insertion, but any live row of the same (docType, kind, name) does, including
                // a company's own copy.
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version)
                    SELECT NULL, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1
                    WHERE NOT EXISTS (
                        SELECT 1 FROM print_template
                        WHERE doc_type = @DocType AND kind = @Kind AND name = @Name AND NOT is_deleted)
                    """, new { DocType = profile.DocType, Kind = "DOCUMENT", Name = name, Layout = layout, IsDefault = false }, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE print_template
                    SET layout = @Layout::jsonb
                    WHERE company_id IS NULL AND doc_type = @DocType AND kind = @Kind
                      AND name = @Name AND NOT is_deleted
                      AND (version = 1 OR updated_by IS NULL)
                      AND layout::text IS DISTINCT FROM @Layout
                    """, new { DocType = profile.DocType, Kind = "DOCUMENT", Name = name, Layout = layout },
                    cancellationToken: ct));
            }
            // Section profiles get their own stock layouts the same way.
            foreach (var (profile, _, name, layout) in TemplateFactory.SeededSections())
            {
                // The same insert-then-refresh pair as above, applied to the section-profile
                // layouts.
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version)
                    SELECT NULL, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1
                    WHERE NOT EXISTS (
                        SELECT 1 FROM print_template
                        WHERE doc_type = @DocType AND kind = @Kind AND name = @Name AND NOT is_deleted)
                    """, new { DocType = profile.DocType, Kind = "DOCUMENT", Name = name, Layout = layout, IsDefault = false }, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE print_template
                    SET layout = @Layout::jsonb
                    WHERE company_id IS NULL AND doc_type = @DocType AND kind = @Kind
                      AND name = @Name AND NOT is_deleted
                      AND (version = 1 OR updated_by IS NULL)
                      AND layout::text IS DISTINCT FROM @Layout
                    """, new { DocType = profile.DocType, Kind = "DOCUMENT", Name = name, Layout = layout },
                    cancellationToken: ct));
            }
            // The hand-designed document sheets are seeded the same way.
            foreach (var (profile, name, layout) in GarageThermalLayout.Seeded())
            {
                // The same insert-then-refresh pair, applied to the hand-designed sheets.
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version)
                    SELECT NULL, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1
                    WHERE NOT EXISTS (
                        SELECT 1 FROM print_template
                        WHERE doc_type = @DocType AND kind = @Kind AND name = @Name AND NOT is_deleted)
                    """, new { DocType = profile.DocType, Kind = "DOCUMENT", Name = name, Layout = layout, IsDefault = false }, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE print_template
                    SET layout = @Layout::jsonb
                    WHERE company_id IS NULL AND doc_type = @DocType AND kind = @Kind
                      AND name = @Name AND NOT is_deleted
                      AND (version = 1 OR updated_by IS NULL)
                      AND layout::text IS DISTINCT FROM @Layout
                    """, new { DocType = profile.DocType, Kind = "DOCUMENT", Name = name, Layout = layout }, cancellationToken: ct));
            }
            // The insurance tax invoice is a second stock SI layout next to the regular one, so an
            // operator can activate either style.
            var insuranceLayout = TemplateFactory.BuildInsuranceInvoice();
            // Inserted non-default, so it sits beside the regular SI default and never replaces
            // it.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version)
                SELECT NULL, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1
                WHERE NOT EXISTS (
                    SELECT 1 FROM print_template
                    WHERE doc_type = @DocType AND kind = @Kind AND name = @Name AND NOT is_deleted)
                """, new { DocType = "SI", Kind = "DOCUMENT",
                           Name = "Tax Invoice — Insurance (A4)",
                           Layout = insuranceLayout, IsDefault = false }, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE print_template
                SET layout = @Layout::jsonb
                WHERE company_id IS NULL AND doc_type = 'SI' AND kind = 'DOCUMENT'
                  AND name = @Name AND NOT is_deleted
                  AND (version = 1 OR updated_by IS NULL)
                  AND layout::text IS DISTINCT FROM @Layout
                """, new { Name = "Tax Invoice — Insurance (A4)", Layout = insuranceLayout },
                cancellationToken: ct));
            // Where a doc type has no stock default yet, its "· A4 · Classic" stock layout becomes
            // it; companies' own defaults play no part.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE print_template t SET is_default = true
                WHERE t.company_id IS NULL AND t.kind = 'DOCUMENT' AND NOT t.is_deleted
                  AND t.name LIKE '%· A4 · Classic'
                  AND NOT EXISTS (
                    SELECT 1 FROM print_template d
                    WHERE d.company_id IS NULL AND d.kind = 'DOCUMENT' AND d.doc_type = t.doc_type
                      AND NOT d.is_deleted AND d.is_default)
                """, cancellationToken: ct));
            // The version is written last. If any step above throws, nothing is recorded and the
            // whole block runs again on the next seed. ON CONFLICT also revives a soft-deleted
            // setting row.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO app_setting (company_id, key, value)
                VALUES (NULL, @Key, jsonb_build_object('v', @Version))
                ON CONFLICT (company_id, key) DO UPDATE
                SET value = EXCLUDED.value, is_deleted = false
                """, new { Key = TemplateLibraryKey, Version = LibraryVersion }, cancellationToken: ct));
        }

        // The stock barcode-label template, default for item labels.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version)
            SELECT NULL, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1
            WHERE NOT EXISTS (
                SELECT 1 FROM print_template
                WHERE doc_type = @DocType AND kind = @Kind AND name = @Name AND NOT is_deleted)
            """, new { DocType = "ITEM", Kind = "LABEL", Name = "Barcode Label 40×25",
                       Layout = DefaultItemLabel, IsDefault = true }, cancellationToken: ct));
    }

    /// <summary>The stock UAE tax invoice: the SI profile on the detailed A4 paper format.</summary>
    private static string DefaultSiProfessionalTemplate =>
        TemplateFactory.Build(DocProfiles.For("SI"), PaperFormats.All.Single(f => f.Id == "a4-detailed"));
}
