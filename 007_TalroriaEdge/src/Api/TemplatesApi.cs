/*
 * Registers the template management routes and implements export, clone and assignment listing
 * over the print_template tables. Each handler resolves the caller's company from RequestScope
 * before any query runs. Export and clone read one row through SelectRow(false) filtered by id.
 * When that row is a system template, they first pass its layout through BrandTheme.ApplyAsync so
 * the result carries the company's theme. Export wraps the layout in a versioned envelope of the
 * shape CheckEnvelope accepts, and CheckEnvelope hands the layout to LooksExecutable for a
 * recursive walk. Clone picks a name with FreeNameAsync on one connection, closes it, then passes
 * the themed layout to CreateAsync.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api
{
    /// <summary>
    /// The print-template API: export, copy, import validation and the per-doc-type assignments of the
    /// template rows. A template is a JSON layout.
    /// </summary>
    public static partial class TemplatesApi
    {
        /// <summary>The version tag of the baked template library.</summary>
        internal const string LibraryVersion = "5-g19";
        private const string TemplateLibraryKey = "print.templates.library";
        private const long SeedLockKey = 6504703455444074513L; // arbitrary, fixed
        private const string UaeTaxInvoiceName = "Tax Invoice A4 · UAE VAT (bilingual)";
        /// <summary>The baked default for the A4 tax invoice: company and party header, line table, totals
        /// with the amount in words (EN + AR), and a footer with bank details, notes and the RCM statement.</summary>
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

        /// <summary>The baked default for the item barcode label — a 40 x 25 mm label: company name in 5pt,
        /// item name, a CODE128 barcode, the item code, and the price.</summary>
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
        /// Binds each route to its handler; the {id:guid} constraint means a non-GUID id never
        /// matches these routes, so the handlers always receive a parsed Guid.
        /// </summary>
        internal static void MapManagement(IEndpointRouteBuilder api)
        {
            api.MapGet("/templates/{id:guid}/export", ExportAsync);
            api.MapPost("/templates/import", ImportAsync);
            api.MapPost("/templates/{id:guid}/clone", CloneAsync);
            api.MapGet("/templates/assignments", ListAssignmentsAsync);
            api.MapPut("/templates/assignments", PutAssignmentAsync);
            api.MapDelete("/templates/assignments/{id:guid}", DeleteAssignmentAsync);
            api.MapGet("/templates/my-paper", GetMyPaperAsync);
            api.MapPut("/templates/my-paper", PutMyPaperAsync);
        }

        // ---- export / import (.talroria-template.json) --------------
        // Export is the row's layout wrapped in an envelope; `schema` and `schemaVersion` gate the import.

        public const string ExportSchema = "talroria.print-template";
        /// <summary>
        /// Files declaring a version from 1 up to this value pass CheckEnvelope; raising it keeps
        /// older files importable, while files from a higher version are refused.
        /// </summary>
        public const int ExportSchemaVersion = 1;
        // The largest template file accepted: 4 MB.
        private const int ImportMaxBytes = 4_194_304;

        /// <summary>
        /// Builds the download for one template that the SelectRow(false) query returns for the
        /// caller's company; an id the query does not return yields Gone(id) instead of a file.
        /// </summary>
        public static async Task<IResult> ExportAsync(Guid id, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        {
            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The id filter is appended to SelectRow's text, so the anonymous object must supply
            // both the CompanyId and the Id parameters.
            var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
                SelectRow(false) + "\n  AND t.id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
            if (row is null) return Gone(id);
            // A system template is exported with the company's brand theme applied.
            if (row.IsSystem && !string.IsNullOrWhiteSpace(row.LayoutJson))
                row.LayoutJson = await Talroria.Edge.Printing.BrandTheme.ApplyAsync(conn, companyId, row.LayoutJson, true, ct);
            // The layout is embedded as a parsed JSON node, not as an escaped string, so the file
            // nests the layout object directly; this is the shape CheckEnvelope reads back under
            // "layout". A LayoutJson that is not valid JSON makes Parse throw here.
            var doc = new System.Text.Json.Nodes.JsonObject
            {
                ["schema"] = ExportSchema,
                ["schemaVersion"] = ExportSchemaVersion,
                ["dictionaryVersion"] = 6,
                ["kind"] = row.Kind,
                ["docType"] = row.DocType,
                ["name"] = row.Name,
                ["exportedAt"] = DateTimeOffset.UtcNow.ToString("O"),
                ["layout"] = System.Text.Json.Nodes.JsonNode.Parse(row.LayoutJson),
            };
            // Serialized with indentation straight to UTF-8 bytes, which Results.File sends as the
            // response body.
            var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(doc,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // Characters not allowed in a file name are replaced for the download name.
            var safe = string.Join("_", row.Name.Split(Path.GetInvalidFileNameChars()));
            // Example: a name "Invoice/Credit" splits on '/' and is rejoined as "Invoice_Credit",
            // which then gets the template-file extension appended for the download name.
            return Results.File(bytes, "application/json", $"{safe}.talroria-template.json");
        }

        /// <summary>The template file's gate — `schema`, `schemaVersion`, size and layout — plus the script
        /// guard over the layout. Returns the reason it won't parse (null = it will).</summary>
        internal static string? CheckEnvelope(System.Text.Json.JsonElement file)
        {
            // Checks run in a fixed order and the first failure's message is returned, so a file
            // that fails several checks reports only the earliest one.
            if (file.ValueKind != System.Text.Json.JsonValueKind.Object)
                return "This is not a Talroria template file (it must be a JSON object).";
            // The raw JSON text of the whole element is measured against ImportMaxBytes; the
            // message divides by 1,048,576, so 4,194,304 prints as 4 MB.
            if (file.GetRawText().Length > ImportMaxBytes)
                return $"The template file is too large (limit {ImportMaxBytes / 1_048_576} MB).";
            // The schema must be a string exactly equal to ExportSchema; a missing property, a
            // non-string value or any other text all give the same message.
            if (!file.TryGetProperty("schema", out var schema) || schema.ValueKind != System.Text.Json.JsonValueKind.String
                || schema.GetString() != ExportSchema)
                return $"This is not a Talroria template file (schema must be \"{ExportSchema}\").";
            // TryGetInt32 rejects fractional or out-of-range numbers such as 1.5, and such a file
            // is then reported as having no schemaVersion.
            if (!file.TryGetProperty("schemaVersion", out var sv) || sv.ValueKind != System.Text.Json.JsonValueKind.Number
                || !sv.TryGetInt32(out var version))
                return "The template file has no schemaVersion.";
            // With ExportSchemaVersion at 1, only version 1 passes; 0 or 2 returns the update
            // message naming both numbers.
            if (version is < 1 or > ExportSchemaVersion)
                return $"The template file is schema version {version}; this Talroria reads version {ExportSchemaVersion}. Update Talroria or re-export the template.";
            // Only an object layout goes on to the script walk; an array, string or missing layout
            // is refused here.
            if (!file.TryGetProperty("layout", out var layout) || layout.ValueKind != System.Text.Json.JsonValueKind.Object)
                return "The template file has no layout.";
            // A template is layout JSON only; script or markup anywhere in it is refused.
            return LooksExecutable(layout);
        }

        /// <summary>A script/event-handler key or a script/markup string anywhere in a template layout.
        /// Closed set; unknown keys and unrelated strings pass.</summary>
        internal static string? LooksExecutable(System.Text.Json.JsonElement el, string path = "layout")
        {
            // Walks the element depth-first and returns the first hit, with a path such as
            // layout.bands[0].elements[3].text so the message points at the offending spot; null
            // means the whole subtree passed.
            switch (el.ValueKind)
            {
                case System.Text.Json.JsonValueKind.String:
                    // GetString returns null only for a Null-kind element, so on a String-kind
                    // element the null-forgiving operator holds.
                    var text = el.GetString()!;
                    // Substring tests ignore case, so "<SCRIPT" or "JavaScript:" is caught
                    // anywhere inside a longer string, for example a text element's caption.
                    if (text.Contains("<script", StringComparison.OrdinalIgnoreCase)
                        || text.Contains("javascript:", StringComparison.OrdinalIgnoreCase)
                        || text.Contains("onerror=", StringComparison.OrdinalIgnoreCase)
                        || text.Contains("<iframe", StringComparison.OrdinalIgnoreCase)
                        || text.Contains("<object", StringComparison.OrdinalIgnoreCase))
                        return $"The template file contains script or markup at {path}, which is not allowed in a template.";
                    return null;
                case System.Text.Json.JsonValueKind.Object:
                    foreach (var prop in el.EnumerateObject())
                    {
                        var key = prop.Name;
                        // Key names are refused before the value is inspected, so a "code" entry
                        // fails even when its value is empty.
                        if (key is "script" or "code" or "eval" or "onclick" or "onload" or "js")
                            return $"The template file has a \"{prop.Name}\" entry at {path}; templates cannot carry scripts.";
                        // Child paths extend the parent's path with the property name, e.g. layout
                        // becomes layout.bands.
                        if (LooksExecutable(prop.Value, $"{path}.{prop.Name}") is { } hit) return hit;
                    }
                    return null;
                case System.Text.Json.JsonValueKind.Array:
                    { var i = 0;
                      // Array items get their zero-based index appended, e.g. layout.bands[2]; the
                      // counter only advances when the element is walked.
                      foreach (var item in el.EnumerateArray())
                          if (LooksExecutable(item, $"{path}[{i++}]") is { } hit) return hit;
                      return null; }
                // Numbers, booleans and null carry no text and always pass.
                default: return null;
            }
        }

        /// <summary>PostgreSQL text cannot hold NUL characters; an imported name loses them.</summary>
        private static string PgSafe(string value) => value.Replace("\0", "");

        /// <summary>A free template name for (kind, docType). Live company templates and global templates
        /// reserve a name; a taken name gets the suffix, then a numbered suffix.</summary>
        private static async Task<string> FreeNameAsync(NpgsqlConnection conn, Guid companyId, string kind, string docType, string wanted, CancellationToken ct, string suffix = "imported")
        {
            // The first candidate is the wanted name itself; every later candidate is built from
            // the original wanted text, not the previous candidate, so suffixes never stack.
            var name = PgSafe(wanted);
            for (var i = 1; i < 200; i++)
            {
                // Names compare case-insensitively, and doc_type uses IS NOT DISTINCT FROM so two
                // null doc types collide; deleted rows free their names, while global rows with a
                // null company block the name for every company.
                var taken = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    """
                    SELECT EXISTS (SELECT 1 FROM print_template t WHERE NOT t.is_deleted AND (t.company_id IS NULL OR t.company_id = @CompanyId)
                      AND t.kind = @Kind AND t.doc_type IS NOT DISTINCT FROM @DocType AND lower(t.name) = lower(@Name))
                    """,
                    new { CompanyId = companyId, Kind = kind, DocType = docType, Name = name }, cancellationToken: ct));
                if (!taken) return name;
                // Trace with wanted "Invoice" and suffix "copy": the loop checks Invoice, then
                // Invoice (copy), then Invoice (copy 2), and so on, with Invoice (copy 198) as the
                // last candidate checked.
                name = PgSafe(i == 1 ? $"{wanted} ({suffix})" : $"{wanted} ({suffix} {i})");
            }
            // After 199 taken candidates the name gets six hex characters from a new GUID, and
            // that name is returned without a further existence check.
            return PgSafe($"{wanted} ({suffix} {Guid.NewGuid().ToString("N").Substring(0, 6)})");
        }
        #region Clone
        /// <summary>
        /// Copies a template under a free name: the source is read and themed as in export, then
        /// saved as a new row through CreateAsync, whose result is returned unchanged.
        /// </summary>
        public static async Task<IResult> CloneAsync(Guid id, CloneTemplateRequest req,
            IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        {
            var companyId = await scope.CompanyIdAsync(ct);
            // Declared outside the block so the values survive after the first connection is
            // disposed.
            Row? source;
            string name;
            {
                // Conn disposed here so CreateAsync's own conn later is not concurrent with a still-open one.
                await using var conn = await db.OpenConnectionAsync(ct);
                source = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
                    SelectRow(false) + "\n  AND t.id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
                if (source is null) return Gone(id);
                if (source.IsSystem && !string.IsNullOrWhiteSpace(source.LayoutJson))
                    source.LayoutJson = await Talroria.Edge.Printing.BrandTheme.ApplyAsync(conn, companyId, source.LayoutJson, true, ct);
                // A blank or missing requested name falls back to the source's name, a given name
                // is trimmed, and the "copy" suffix is applied when the name is taken.
                name = await FreeNameAsync(conn, companyId, source.Kind, source.DocType,
                    string.IsNullOrWhiteSpace(req?.Name) ? source.Name : req!.Name.Trim(), ct, "copy");
            }
            {
                // The layout string is reparsed for the create request; Clone gives the request a
                // root element independent of this JsonDocument, which is disposed when the block
                // ends.
                using var lay = System.Text.Json.JsonDocument.Parse(source.LayoutJson);
                return await CreateAsync(new Talroria.Contracts.CreateTemplateRequest(
                    source.Kind, source.DocType, name, lay.RootElement.Clone(), false),
                    ent, db, scope, ct);
            }
        }
        #endregion

        // ---- assignments: which template each document type prints with, per scope ----------

        public static async Task<IResult> ListAssignmentsAsync(string? docType, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        {
            // Lists every live assignment of the caller's company; a docType of " si " is
            // normalized to "SI", while a blank or null docType takes the @DocType IS NULL branch
            // and matches all doc types.
            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The inner join drops assignments whose template row is absent; the two left joins
            // fill ScopeName from a party or a branch depending on the scope, and any other scope
            // gets an empty string.
            var rows = await conn.QueryAsync<AssignmentDto>(new CommandDefinition(
                """
                SELECT a.id AS Id, a.doc_type AS DocType, a.scope AS Scope, a.scope_id AS ScopeId,
                       COALESCE(p.name, b.name, '') AS ScopeName, a.template_id AS TemplateId, t.name AS TemplateName
                FROM print_template_assignment a
                JOIN print_template t ON t.id = a.template_id
                LEFT JOIN party p ON a.scope = 'PARTY' AND p.id = a.scope_id
                LEFT JOIN branch b ON a.scope = 'BRANCH' AND b.id = a.scope_id
                WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND (@DocType IS NULL OR a.doc_type = @DocType)
                ORDER BY a.doc_type, a.scope, ScopeName
                """,
                new { CompanyId = companyId, DocType = string.IsNullOrWhiteSpace(docType) ? null : docType.Trim().ToUpperInvariant() }, cancellationToken: ct));
            // The rows are materialized into a list so the response serializes them as one JSON
            // array.
            return Results.Ok(rows.ToList());
        }
    }
}
