/*
 * Installs the shared stock print templates (rows with company_id NULL) on one open Npgsql
 * connection through a fixed sequence of Dapper statements, each of which can be re-run without
 * harm. The professional A4 SI tax invoice is handled on every call: it is inserted, may take over
 * the default flag from the bilingual invoice, and is refreshed. The full document library
 * (generated, section, thermal and insurance layouts, then missing defaults) is upserted only when
 * the version stored in app_setting differs from LibraryVersion. Label templates follow the same
 * marker pattern under their own key. The static lists and helpers after the method complete the
 * partial class.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;

namespace Talroria.Edge.Api;

public static partial class TemplatesApi
{
    /// <summary>
    /// The statements run in a fixed order on conn and none is given a transaction. Each write
    /// stands alone, and cancelling ct can stop the sequence partway. Because the version markers
    /// are written last, a run that stops early is repeated in full on a later call.
    /// </summary>
    private static async Task SeedStockTemplatesAsync(Npgsql.NpgsqlConnection conn, CancellationToken ct)
    {
        // This inserts the row only when no non-deleted row has the same doc_type, kind and name.
        // The check does not filter on company_id, so a company copy with that name also blocks
        // it. A soft-deleted row does not block it, so a fresh row replaces it. New rows start at
        // version 1 and are not default.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version)\r\n" +
            "SELECT NULL, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1\r\n" +
            "WHERE NOT EXISTS (\r\n" +
            "    SELECT 1 FROM print_template\r\n" +
            "    WHERE doc_type = @DocType AND kind = @Kind AND name = @Name AND NOT is_deleted)",
            new { DocType = "SI", Kind = "DOCUMENT", Name = UaeTaxInvoiceName, Layout = DefaultSiProfessionalTemplate, IsDefault = false },
            cancellationToken: ct));
        // This clears the default flag from the stock bilingual SI invoice only once a non-deleted
        // row named UaeTaxInvoiceName exists. After the insert above, that is normally always true.
        // Only the stock row is cleared; a company row with that name keeps its default flag.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE print_template SET is_default = false\r\n" +
            "WHERE company_id IS NULL AND kind = 'DOCUMENT' AND doc_type = 'SI' AND NOT is_deleted\r\n" +
            "  AND is_default AND name = 'Tax Invoice A4 (bilingual)'\r\n" +
            "  AND EXISTS (\r\n    SELECT 1 FROM print_template n\r\n" +
            "    WHERE n.kind = 'DOCUMENT' AND n.doc_type = 'SI' AND NOT n.is_deleted AND n.name = @Name)",
            new { Name = UaeTaxInvoiceName }, cancellationToken: ct));
        // This must run after the demotion above. For example, if the bilingual invoice was the
        // only stock SI default, it has just been cleared, this check finds no stock default, and
        // the stock row named UaeTaxInvoiceName is flagged. If any other stock SI template is
        // already default, nothing changes; company rows and company defaults play no part.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE print_template t SET is_default = true\r\n" +
            "WHERE t.company_id IS NULL AND t.kind = 'DOCUMENT' AND t.doc_type = 'SI' AND NOT t.is_deleted\r\n" +
            "  AND t.name = @Name\r\n" +
            "  AND NOT EXISTS (\r\n    SELECT 1 FROM print_template d\r\n" +
            "    WHERE d.company_id IS NULL AND d.kind = 'DOCUMENT' AND d.doc_type = 'SI' AND NOT d.is_deleted AND d.is_default)",
            new { Name = UaeTaxInvoiceName }, cancellationToken: ct));
        // Only shared rows that look unedited are rewritten: version still 1, or no updated_by.
        // The IS DISTINCT FROM test against the parameter text skips the write when the stored
        // text already equals it.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE print_template\r\n" +
            "SET layout = @Layout::jsonb\r\n" +
            "WHERE company_id IS NULL AND doc_type = 'SI' AND kind = 'DOCUMENT'\r\n" +
            "  AND name = @Name AND NOT is_deleted\r\n" +
            "  AND (version = 1 OR updated_by IS NULL)\r\n" +
            "  AND layout::text IS DISTINCT FROM @Layout",
            new { Layout = DefaultSiProfessionalTemplate, Name = UaeTaxInvoiceName }, cancellationToken: ct));

        // The result is null when the setting row is missing, soft-deleted, or has no 'v' key.
        var libVer = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value->>'v' FROM app_setting WHERE company_id IS NULL AND key = @Key AND NOT is_deleted",
            new { Key = TemplateLibraryKey }, cancellationToken: ct));
        // The comparison is ordinal, and null never equals LibraryVersion. A fresh database
        // therefore always runs the full library batch once.
        if (!string.Equals(libVer, LibraryVersion, StringComparison.Ordinal))
        {
            // Upsert every stock template per (DocType+Kind+Name): new-in-version templates are
            // added, existing ones have their CONTENT refreshed. Customer-edited rows (version>1
            // and updated_by set) are never overwritten; company copies are untouched. The
            // default-flag reconciliation below runs after this loop.
            foreach (var (profile, _, name, layout) in Printing.TemplateFactory.Seeded())
            {
                // The second tuple element is ignored, and DocType comes from the profile. The
                // insert uses the same any-company, non-deleted name check as the SI insert at the
                // top of the method.
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version)\r\n" +
                    "SELECT NULL, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1\r\n" +
                    "WHERE NOT EXISTS (\r\n    SELECT 1 FROM print_template\r\n" +
                    "    WHERE doc_type = @DocType AND kind = @Kind AND name = @Name AND NOT is_deleted)",
                    new { profile.DocType, Kind = "DOCUMENT", Name = name, Layout = layout, IsDefault = false }, cancellationToken: ct));
                // This runs after the insert, so a row that was just inserted is compared against
                // the same layout text and normally skipped. Only older unedited shared rows
                // receive the new content.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE print_template\r\n" +
                    "SET layout = @Layout::jsonb\r\n" +
                    "WHERE company_id IS NULL AND doc_type = @DocType AND kind = @Kind\r\n" +
                    "  AND name = @Name AND NOT is_deleted\r\n" +
                    "  AND (version = 1 OR updated_by IS NULL)\r\n" +
                    "  AND layout::text IS DISTINCT FROM @Layout",
                    new { profile.DocType, Kind = "DOCUMENT", Name = name, Layout = layout }, cancellationToken: ct));
            }

            // Section-source stock templates, same insert-then-refresh rule.
            foreach (var (profile, _, sName, sLayout) in Printing.TemplateFactory.SeededSections())
            {
                // Section layouts are looked up by doc type, kind and name in the same table as
                // the other document templates. A section name that matches an existing template
                // therefore blocks this insert.
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version)\r\n" +
                    "SELECT NULL, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1\r\n" +
                    "WHERE NOT EXISTS (\r\n    SELECT 1 FROM print_template\r\n" +
                    "    WHERE doc_type = @DocType AND kind = @Kind AND name = @Name AND NOT is_deleted)",
                    new { profile.DocType, Kind = "DOCUMENT", Name = sName, Layout = sLayout, IsDefault = false }, cancellationToken: ct));
                // Unedited shared section rows whose stored layout text differs from sLayout are
                // overwritten here.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE print_template\r\n" +
                    "SET layout = @Layout::jsonb\r\n" +
                    "WHERE company_id IS NULL AND doc_type = @DocType AND kind = @Kind\r\n" +
                    "  AND name = @Name AND NOT is_deleted\r\n" +
                    "  AND (version = 1 OR updated_by IS NULL)\r\n" +
                    "  AND layout::text IS DISTINCT FROM @Layout",
                    new { profile.DocType, Kind = "DOCUMENT", Name = sName, Layout = sLayout }, cancellationToken: ct));
            }

            // Upsert the GarageThermalLayout templates per DocType (same content-refresh rule
            // as TemplateFactory.Seeded above)...
            foreach (var (profile, name, gLayout) in Printing.GarageThermalLayout.Seeded())
            {
                // GarageThermalLayout.Seeded yields three-element tuples with the name second,
                // unlike the four-element tuples from TemplateFactory.
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version)\r\n" +
                    "SELECT NULL, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1\r\n" +
                    "WHERE NOT EXISTS (\r\n    SELECT 1 FROM print_template\r\n" +
                    "    WHERE doc_type = @DocType AND kind = @Kind AND name = @Name AND NOT is_deleted)",
                    new { profile.DocType, Kind = "DOCUMENT", Name = name, Layout = gLayout, IsDefault = false }, cancellationToken: ct));
                // This uses the same unedited-shared-row condition as the other refreshes.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE print_template\r\n" +
                    "SET layout = @Layout::jsonb\r\n" +
                    "WHERE company_id IS NULL AND doc_type = @DocType AND kind = @Kind\r\n" +
                    "  AND name = @Name AND NOT is_deleted\r\n" +
                    "  AND (version = 1 OR updated_by IS NULL)\r\n" +
                    "  AND layout::text IS DISTINCT FROM @Layout",
                    new { profile.DocType, Kind = "DOCUMENT", Name = name, Layout = gLayout }, cancellationToken: ct));
            }

            // ...then the dedicated insurance tax invoice layout (SI), upserted by exact name.
            var insuranceLayout = Printing.TemplateFactory.BuildInsuranceInvoice();
            // The insurance name is a literal repeated in the update below, and both copies must
            // match exactly. The row is never made default here. It gains the flag later only if
            // its name happens to end in "· A4 · Classic".
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version)\r\nSELECT NULL, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1\r\nWHERE NOT EXISTS (\r\n    SELECT 1 FROM print_template\r\n    WHERE doc_type = @DocType AND kind = @Kind AND name = @Name AND NOT is_deleted)",
                new { DocType = "SI", Kind = "DOCUMENT", Name = "Tax Invoice — Insurance (A4)", Layout = insuranceLayout, IsDefault = false }, cancellationToken: ct));
            // Refresh it when its layout differs and it is not customer-edited
            // (version = 1 OR updated_by IS NULL).
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE print_template\r\nSET layout = @Layout::jsonb\r\nWHERE company_id IS NULL AND doc_type = 'SI' AND kind = 'DOCUMENT'\r\n  AND name = @Name AND NOT is_deleted\r\n  AND (version = 1 OR updated_by IS NULL)\r\n  AND layout::text IS DISTINCT FROM @Layout",
                new { Name = "Tax Invoice — Insurance (A4)", Layout = insuranceLayout }, cancellationToken: ct));
            // Default: mark a stock "...· A4 · Classic" DOCUMENT template as default ONLY where
            // its document type has no stock default; never changes an existing default, and a
            // company's own default neither blocks it nor is touched.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE print_template t SET is_default = true\r\n" +
                "WHERE t.company_id IS NULL AND t.kind = 'DOCUMENT' AND NOT t.is_deleted\r\n" +
                "  AND t.name LIKE '%· A4 · Classic'\r\n" +
                "  AND NOT EXISTS (\r\n    SELECT 1 FROM print_template d\r\n" +
                "    WHERE d.company_id IS NULL AND d.kind = 'DOCUMENT' AND d.doc_type = t.doc_type\r\n" +
                "      AND NOT d.is_deleted AND d.is_default)",
                cancellationToken: ct));

            // Library version is written LAST: if any statement above faults, the next request
            // re-runs the whole batch (every write is idempotent) instead of marking it applied.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO app_setting (company_id, key, value)\r\n" +
                "VALUES (NULL, @Key, jsonb_build_object('v', @Version))\r\n" +
                "ON CONFLICT (company_id, key) DO UPDATE\r\nSET value = EXCLUDED.value, is_deleted = false",
                new { Key = TemplateLibraryKey, Version = LibraryVersion }, cancellationToken: ct));
        }

        // Barcode/shelf-label templates (ITEM/LABEL), independent of the document library above.
        // The insert runs every time and only adds a missing template by name.
        const string labelsKey = "print.templates.labels";
        // On a fresh database this returns null, which turns replaceLabels on.
        var labelsVersion = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value->>'v' FROM app_setting WHERE company_id IS NULL AND key = @Key AND NOT is_deleted",
            new { Key = labelsKey }, cancellationToken: ct));
        // Until the labels version reads 2, the stock label rows get the layouts below
        // (version bumped, undeleted).
        bool replaceLabels = !string.Equals(labelsVersion, "2", StringComparison.Ordinal);
        // Layout coordinates are in millimetres inside a single header band that fills the whole
        // page. On the 40×25 label, the code field spans x 1 to 20 and the price spans x 20 to 39,
        // meeting edge to edge within the 40 mm width. On the 50×30 label, price sits in x 1 to 31
        // and MRP in x 32 to 49. Only the barcode label is seeded as default.
        foreach (var (name, layout, isDefault) in new (string Name, string Layout, bool IsDefault)[]
        {
            // Barcode (40x25): item identity + barcode + price only — no UOM/pack/MRP (that detail is the Shelf Label's job).
            ("Barcode Label 40×25",
"{\r\n" +
"  \"pageSize\": { \"w\": 40, \"h\": 25, \"unit\": \"mm\" },\r\n" +
"  \"bands\": [\r\n" +
"    { \"kind\": \"header\", \"height\": 25, \"elements\": [\r\n" +
"      { \"kind\": \"field\", \"binding\": \"company.name\", \"x\": 1, \"y\": 0.4, \"w\": 38, \"h\": 2.6, \"wrap\": false, \"overflow\": \"ellipsis\", \"font\": { \"size\": 5, \"weight\": 800 } },\r\n" +
"      { \"kind\": \"field\", \"binding\": \"item.name\", \"x\": 1, \"y\": 3.0, \"w\": 38, \"h\": 6.2, \"wrap\": true, \"overflow\": \"shrink\", \"font\": { \"size\": 6.5, \"weight\": 700 } },\r\n" +
             "      { \"kind\": \"barcode\", \"barcodeType\": \"CODE128\", \"binding\": \"item.barcode\", \"x\": 3, \"y\": 9.8, \"w\": 34, \"h\": 8 },\r\n" +
             // Code (left bottom) and price (right bottom) share the last row.
"      { \"kind\": \"field\", \"binding\": \"item.code\", \"x\": 1, \"y\": 19.2, \"w\": 19, \"h\": 3.2, \"wrap\": false, \"overflow\": \"ellipsis\", \"font\": { \"size\": 5 } },\r\n" +
"      { \"kind\": \"field\", \"binding\": \"item.price\", \"format\": \"money\", \"align\": \"right\", \"x\": 20, \"y\": 18.6, \"w\": 19, \"h\": 5, \"wrap\": false, \"overflow\": \"shrink\", \"font\": { \"size\": 8, \"weight\": 800 } }\r\n" +
"    ]}\r\n  ]\r\n}", true),
            // Shelf Label (50x30): a richer pre-made price tag for full-size labels.
            ("Shelf Label 50×30",
"{\r\n" +
"  \"pageSize\": { \"w\": 50, \"h\": 30, \"unit\": \"mm\" },\r\n" +
"  \"bands\": [\r\n" +
"    { \"kind\": \"header\", \"height\": 30, \"elements\": [\r\n" +
             "      { \"kind\": \"field\", \"binding\": \"item.name\", \"x\": 1, \"y\": 0.6, \"w\": 48, \"h\": 7.6, \"wrap\": true, \"overflow\": \"shrink\", \"font\": { \"size\": 8, \"weight\": 700 } },\r\n" +
"      { \"kind\": \"field\", \"binding\": \"item.brand\", \"x\": 1, \"y\": 8.4, \"w\": 30, \"h\": 3.2, \"wrap\": false, \"overflow\": \"ellipsis\", \"hideWhenBlank\": true, \"font\": { \"size\": 5.5 } },\r\n" +
"      { \"kind\": \"field\", \"binding\": \"item.unit\", \"align\": \"right\", \"x\": 32, \"y\": 8.4, \"w\": 17, \"h\": 3.2, \"wrap\": false, \"overflow\": \"ellipsis\", \"hideWhenBlank\": true, \"font\": { \"size\": 5.5 } },\r\n" +
"      { \"kind\": \"field\", \"binding\": \"item.price\", \"format\": \"money\", \"x\": 1, \"y\": 11.6, \"w\": 30, \"h\": 8.6, \"wrap\": false, \"overflow\": \"shrink\", \"valign\": \"middle\", \"font\": { \"size\": 20, \"weight\": 800 } },\r\n" +
"      { \"kind\": \"text\", \"text\": \"MRP\", \"align\": \"right\", \"x\": 32, \"y\": 12.0, \"w\": 17, \"h\": 2.6, \"wrap\": false, \"overflow\": \"clip\", \"font\": { \"size\": 5 } },\r\n" +
"      { \"kind\": \"field\", \"binding\": \"item.mrp\", \"format\": \"money\", \"align\": \"right\", \"x\": 32, \"y\": 14.4, \"w\": 17, \"h\": 4, \"wrap\": false, \"overflow\": \"shrink\", \"hideWhenBlank\": true, \"font\": { \"size\": 7 } },\r\n" +
"      { \"kind\": \"barcode\", \"barcodeType\": \"CODE128\", \"binding\": \"item.barcode\", \"x\": 4, \"y\": 20.6, \"w\": 42, \"h\": 6 },\r\n" +
"      { \"kind\": \"field\", \"binding\": \"item.code\", \"align\": \"center\", \"x\": 1, \"y\": 26.9, \"w\": 48, \"h\": 2.8, \"wrap\": false, \"overflow\": \"ellipsis\", \"font\": { \"size\": 5 } }\r\n" +
"    ]}\r\n  ]\r\n}", false)
        })
        {
            // This update also matches soft-deleted stock label rows. It restores them, increments
            // their version and sets the new layout, but leaves is_default unchanged. Edits to
            // stock label rows are overwritten, because no version or updated_by check applies
            // here.
            if (replaceLabels)
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE print_template SET layout = @Layout::jsonb, version = version + 1, is_deleted = false\r\n" +
                    "WHERE company_id IS NULL AND doc_type = 'ITEM' AND kind = 'LABEL' AND name = @Name",
                    new { Layout = layout, Name = name }, cancellationToken: ct));
            // This runs after the update, so a row the update restored is found by NOT EXISTS and
            // is not inserted a second time. Reversing the two steps would insert a new row and
            // then also undelete the old one.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version)\r\n" +
                "SELECT NULL, 'ITEM', 'LABEL', @Name, @Layout::jsonb, @IsDefault, 1\r\n" +
                "WHERE NOT EXISTS (\r\n    SELECT 1 FROM print_template\r\n" +
                "    WHERE doc_type = 'ITEM' AND kind = 'LABEL' AND name = @Name AND NOT is_deleted)",
                new { Layout = layout, Name = name, IsDefault = isDefault }, cancellationToken: ct));
        }
        // The marker stores "2" as a JSON string. value->>'v' then reads back exactly "2", so the
        // ordinal check sets replaceLabels to false on the next pass.
        if (replaceLabels) // v2 marker last: a fault above re-runs the idempotent batch next pass
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO app_setting (company_id, key, value)\r\n" +
                "VALUES (NULL, @Key, jsonb_build_object('v', @Version))\r\n" +
                "ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, is_deleted = false",
                new { Key = labelsKey, Version = "2" }, cancellationToken: ct));
    }

    // The professional A4 (Detailed) Tax Invoice layout seeded for SI.
    private static string DefaultSiProfessionalTemplate =>
        Printing.TemplateFactory.Build(Printing.DocProfiles.For("SI"), Printing.PaperFormats.All.Single(f => f.Id == "a4-detailed"));

    private static readonly IReadOnlyList<string> Papers = ["a4", "a5", "roll80", "roll58"];
    /// <summary>
    /// JsonSerializerDefaults.Web uses camelCase property names and case-insensitive matching when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    private static readonly string[] LabelDocTypes = ["ITEM"];
    /// <summary>
    /// Every band kind in the seeded label JSON ("header") appears in this list.
    /// </summary>
    private static readonly string[] BandKinds = ["header", "table", "summary", "footer"];
    /// <summary>
    /// The seeded labels use only the element kinds "text", "field" and "barcode" from this list.
    /// </summary>
    private static readonly string[] ElementKinds = ["text", "field", "table", "image", "barcode", "line", "box"];
    private static readonly string[] Formulas = ["AmountInWords", "Sum", "Format", "If"];
    /// <summary>
    /// Both seeded labels use "CODE128", which is the first entry.
    /// </summary>
    private static readonly string[] BarcodeTypes = ["CODE128", "EAN13", "CODE39", "EAN8", "UPCA", "UPCE", "DATAMATRIX", "QR"];
    /// <summary>
    /// Both price fields and the MRP field in the seeded labels use "money" from this list.
    /// </summary>
    private static readonly string[] Formats = ["money", "qty", "date", "number", "percent"];
    private static readonly string[] NegativeStyles = ["minus", "parens"];
    private static readonly string[] CurrencyPositions = ["prefix", "suffix"];
    private static readonly string[] DatePatterns = ["company", "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "MM/dd/yyyy"];
    private static readonly string[] Summaries = ["sum", "count", "avg", "min", "max", "none"];
    /// <summary>
    /// The seeded labels use "right" and "center" here, and "middle" from VAligns below.
    /// </summary>
    private static readonly string[] Aligns = ["left", "center", "right"];
    private static readonly string[] VAligns = ["top", "middle", "bottom"];
    private static readonly string[] BorderStyles = ["solid", "dashed", "dotted"];
    /// <summary>
    /// This accepts three or six hex digits after "#", in either case. For example, "#fff" and
    /// "#1A2b3C" match, while "#ffff", "fff" and "#ggg" do not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HexColorRe =
        new("^#([0-9A-Fa-f]{3}|[0-9A-Fa-f]{6})$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// An initial count of 1 and a maximum of 1 let at most one caller hold the gate at a time.
    /// </summary>
    private static readonly SemaphoreSlim _seedGate = new(1, 1);
    /// <summary>
    /// This concurrent dictionary can be read and written from several threads without extra
    /// locking.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _seededDbs = new();

    /// <summary>
    /// Strings of 120 characters or fewer come back unchanged. Longer ones are cut to the first
    /// 120, so a 150-character string loses its last 30. A null argument throws on s.Length.
    /// </summary>
    internal static string Trunc(string s) => s.Length <= 120 ? s : s[..120];
    /// <summary>
    /// The match is ordinal and case-sensitive. "Invoice · 80 mm Receipt" returns true, while
    /// "Invoice · 80 MM receipt" and "80 mm Receipt (copy)" return false.
    /// </summary>
    internal static bool IsGarageThermalDefaultName(string name) => name.EndsWith("80 mm Receipt", StringComparison.Ordinal);

    /// <summary>
    /// File is held as a raw JsonElement, and Name defaults to null when omitted.
    /// </summary>
    public sealed record ImportTemplateRequest(JsonElement File, string? Name = null);

    /// <summary>
    /// Name is optional and defaults to null.
    /// </summary>
    public sealed record CloneTemplateRequest(string? Name = null);

    public sealed partial record AssignmentDto(Guid Id, string DocType, string Scope, Guid ScopeId, string ScopeName, Guid TemplateId, string TemplateName);
}
