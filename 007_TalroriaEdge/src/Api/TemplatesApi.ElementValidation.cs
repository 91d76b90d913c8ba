/*
 * Validates the JSON of a document layout one element at a time and seeds the stock templates into
 * each database once. ValidateElement is the entry for each element: it checks position, size and
 * rotation, then hands fonts, text flow, pictures, conditions, rules and formats to the helper
 * checks. For tables it also checks the grouping and sort settings and every column. The first
 * failing check returns a message naming the JSON path, and null means the element passed. Seeding
 * uses a double check around an in-process gate plus a PostgreSQL advisory lock, so only one
 * caller per database runs SeedStockTemplatesAsync, and only a successful run is remembered.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Edge.Printing;
namespace Talroria.Edge.Api
{
    // -----------------------------------------------------------------
    //  Document designer templates: validation of the layout JSON before
    //  it is stored, and seeding of the stock templates. An unknown
    //  element kind or an invalid property is a 400, not a silently
    //  wrong document.
    // -----------------------------------------------------------------
    public static partial class TemplatesApi
    {
        // -------------------------------------------------------------
        //  Background validation for the whole layout or a cell: reject bad
        //  picture data, bad page numbers and oversized payloads before they
        //  enter the published layout JSON.
        // -------------------------------------------------------------
        private static string? BadBackgroundSource(JsonElement owner, string at)
        {
            // A null picture counts as no picture. A value of any other JSON kind becomes an empty
            // string here and passes the prefix test.
            if (owner.TryGetProperty("pageBackgroundImage", out var img)
                && img.ValueKind != JsonValueKind.Null)
            {
                var imgStr = img.ValueKind == JsonValueKind.String ? img.GetString() ?? "" : "";
                // The MIME prefix is compared case-insensitively, so "DATA:IMAGE/PNG;BASE64," is
                // accepted. Only PNG and JPEG (under either jpeg or jpg) pass.
                if (imgStr.Length > 0
                    && !imgStr.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase)
                    && !imgStr.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase)
                    && !imgStr.StartsWith("data:image/jpg;base64,", StringComparison.OrdinalIgnoreCase))
                    return $"{at}.pageBackgroundImage must be a PNG or JPEG picture (data: URI).";
                // The limit counts base64 characters, not bytes. Base64 stores 3 bytes in 4
                // characters, so 2,500,000 characters is about 1,875,000 decoded bytes, which is
                // where the "about 1.8 MB" in the message comes from.
                if (imgStr.Length > 2_500_000)
                    return $"{at}.pageBackgroundImage is too large - keep the picture under about 1.8 MB.";
            }
            // The whole layout names its start page backgroundPdfPage, while a cell uses pdfPage.
            // So `at` doubles as the switch and must be exactly "layout" for the top level.
            var pageProperty = at == "layout" ? "backgroundPdfPage" : "pdfPage";
            // The page is checked whenever the property is present, even if there is no PDF. A
            // value of 2.5 fails TryGetInt32 and 0 fails the range, so both are rejected.
            if (owner.TryGetProperty(pageProperty, out var pg)
                && (pg.ValueKind != JsonValueKind.Number || !pg.TryGetInt32(out var pgN) || pgN < 1 || pgN > 500))
                return $"{at}.{pageProperty} must be a page number from 1 to 500.";
            if (owner.TryGetProperty("pageBackgroundPdf", out var bgPdf)
                && bgPdf.ValueKind != JsonValueKind.Null)
            {
                var bgPdfStr = bgPdf.ValueKind == JsonValueKind.String ? bgPdf.GetString() ?? "" : "";
                // An empty PDF string ends the whole check with success. This is safe to do here
                // only because the picture and page checks have already run.
                if (bgPdfStr.Length == 0) return null;
                // The limit is in base64 characters: 2,900,000 characters decode to about
                // 2,175,000 bytes.
                if (bgPdfStr.Length > 2_900_000)
                    return $"{at}.pageBackgroundPdf is larger than 2 MB. Export only the letterhead page.";
                var pdfBytes = PdfLetterhead.FromDataUri(bgPdfStr);
                if (pdfBytes == null)
                    return $"{at}.pageBackgroundPdf must be a PDF file (data:application/pdf;base64).";
                // By this point the page property, if present, has already passed the check above,
                // so it is a whole number from 1 to 500. When it is absent, the first page is
                // used.
                var startPage = owner.TryGetProperty(pageProperty, out var startPage1)
                    && startPage1.TryGetInt32(out var startPage2)
                    ? startPage2
                    : 1;
                // The PDF is actually loaded from the chosen page, so a bad or too-short file
                // fails at publish time with the loader's own error text.
                var letterhead = PdfLetterhead.Load(pdfBytes, startPage, out var letterheadError);
                if (letterhead == null)
                    return $"{at}.pageBackgroundPdf: {letterheadError}";
            }
            return null;
        }

        // -------------------------------------------------------------
        //  Picture validation for an element and for a table column:
        //  fit (stretch/contain/cover or left/center/right — reject anything
        //  else), rounded (bool or a number 0–50 = corner radius mm) and
        //  placeholder (bool). ImageH 4–40 mm when given. Called from
        //  ValidateElement for every element and every table column, so a
        //  typo is a 400 on publish, never a silently wrong layout.
        // -------------------------------------------------------------
        private static string? BadPicture(JsonElement el, string at)
        {
            // The comparison is exact and case-sensitive, so "Contain" or " cover" is rejected.
            if (el.TryGetProperty("fit", out var fit)
                && (fit.ValueKind != JsonValueKind.String
                    || (fit.GetString() != "stretch" && fit.GetString() != "contain" && fit.GetString() != "cover"
                        && fit.GetString() != "left" && fit.GetString() != "center" && fit.GetString() != "right")))
                return $"{at}.fit must be stretch, contain or cover (or left, center or right: the picture keeps its own shape, anchored on that side of its box).";
            // Booleans are accepted as they are. Any other kind must be a number from 0 to 50
            // inclusive, for example 3.5 passes and -1 or 60 fail.
            if (el.TryGetProperty("rounded", out var rd)
                && rd.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                && (rd.ValueKind != JsonValueKind.Number
                    || !(rd.GetDouble() >= 0d && rd.GetDouble() <= 50d)))
                return $"{at}.rounded must be true, false or a corner size from 0 to 50 (mm).";
            if (el.TryGetProperty("placeholder", out var ph)
                && ph.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return $"{at}.placeholder must be true or false.";
            // Any picture height that is present must be a number. A value of 4 or 40 passes, and
            // 3.9 or 41 fails.
            if (el.TryGetProperty("imageH", out var imH))
                if (imH.ValueKind != JsonValueKind.Number || imH.GetDouble() < 4 || imH.GetDouble() > 40)
                    return $"{at}.imageH must be a picture height from 4 to 40 (mm).";
            return null;
        }

        // -------------------------------------------------------------
        //  An unknown kind / invalid property / invalid formula is a 400,
        //  not a silently wrong layout. Returns the message or null when
        //  the element passes.
        // -------------------------------------------------------------
        private static string? ValidateElement(JsonElement el, int bi, int ei)
        {
            // This path prefix, for example "bands[2].elements[5]", starts every message so the
            // designer can point at the offending element.
            var at = $"bands[{bi}].elements[{ei}]";
            if (el.ValueKind != JsonValueKind.Object) return $"{at} must be an object.";
            var kindName = el.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String
                ? kind.GetString()
                : null;
            // A missing or non-string kind prints as '' in the message. The match is ordinal, so
            // "Text" is not accepted.
            if (kindName == null || !ElementKinds.Contains(kindName, StringComparer.Ordinal))
                return $"{at}.kind '{kindName}' unknown — text, field, table, image, barcode, line or box.";
            // Returns an empty string both when the property is absent and when it passes. Any
            // non-empty result is the error to report.
            string Num(string n)
            {
                if (!el.TryGetProperty(n, out var p)) return "";
                if (p.ValueKind != JsonValueKind.Number)
                    return $"{at}.{n} must be a number (mm).";
                // The finite-number check guards the range test that follows, because NaN would
                // compare false against both bounds.
                if (!p.TryGetDouble(out var numVal) || double.IsNaN(numVal) || double.IsInfinity(numVal))
                    return $"{at}.{n} must be a finite number (mm).";
                bool isSize = n == "w" || n == "h";
                // Width and height must be 0 to 5000, while x and y may be negative down to -1000
                // so an element can start off the page. For example, x = -20 passes but w = -20
                // fails.
                if (isSize ? numVal < 0 || numVal > 5000 : numVal < -1000 || numVal > 5000)
                    return n == "w" || n == "h"
                        ? $"{at}.{n} must be between 0 and 5000 mm (it is {numVal:0.##})."
                        : $"{at}.{n} must be between -1000 and 5000 mm (it is {numVal:0.##}).";
                return "";
            }
            // Coordinates are checked in the fixed order x, y, w, h, and the first bad one is
            // reported.
            foreach (var n in new[] { "x", "y", "w", "h" }) { var m = Num(n); if (m.Length > 0) return m; }
            // Rotation must be a whole number. 90.0 can pass if TryGetInt32 reads it as an
            // integer, but 45 or 90.5 fail.
            if (el.TryGetProperty("rotation", out var rot)
                && (rot.ValueKind != JsonValueKind.Number || !rot.TryGetInt32(out var rotVal)
                    || rotVal is not (0 or 90 or 180 or 270)))
                return $"{at}.rotation must be 0, 90, 180 or 270 (degrees clockwise).";
            if (el.TryGetProperty("binding", out var b) && b.ValueKind != JsonValueKind.String)
                return $"{at}.binding must be a dot-path string into the data dictionary.";
            if (el.TryGetProperty("formula", out var fm))
            {
                if (fm.ValueKind != JsonValueKind.String) return $"{at}.formula must be an expression written as text.";
                // The formula is parsed with a null second argument, and any diagnostic text is
                // appended to the message.
                var err = TemplateExpr.Diagnose(fm.GetString()!, null);
                if (err != null) return $"{at}.formula '{fm.GetString()}' is not a valid formula. {err}";
            }
            if (el.TryGetProperty("barcodeType", out var bt))
                if (bt.ValueKind != JsonValueKind.String || !BarcodeTypes.Contains(bt.GetString()!, StringComparer.Ordinal))
                    return $"{at}.barcodeType must be CODE128, EAN13, CODE39, EAN8, UPCA, UPCE, DATAMATRIX or QR.";
            if (el.TryGetProperty("format", out var fmt))
                if (fmt.ValueKind != JsonValueKind.String || !Formats.Contains(fmt.GetString()!, StringComparer.Ordinal))
                    return $"{at}.format must be money, qty, number, percent or date.";
            // Each helper returns null on success, so the pattern match only takes the branch when
            // there is an error message.
            if (BadFormatOptions(el, at) is { } decimalsError) return decimalsError;
            if (el.TryGetProperty("align", out var al))
                if (al.ValueKind != JsonValueKind.String || !Aligns.Contains(al.GetString()!, StringComparer.Ordinal))
                    return $"{at}.align must be left, center or right.";
            if (BadFont(el, at) is { } fontError) return fontError;
            if (BadTextFlow(el, at) is { } flowError) return flowError;
            if (BadPicture(el, at) is { } pictError) return pictError;
            if (el.TryGetProperty("hideWhenBlank", out var hb)
                && hb.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return $"{at}.hideWhenBlank must be a boolean.";
            if (BadCondition(el, "visibleWhen", at) is { } visError) return visError;
            if (BadRules(el, "rules", at) is { } rulesError) return rulesError;
            // Every table-only key is checked here, and any of them may be left out.
            if (kindName == "table")
            {
                // The repeated table's own layout switches and the grouping props.
                // Every key is optional.
                if (el.TryGetProperty("grid", out var grid)
                    && (grid.ValueKind != JsonValueKind.String || grid.GetString() is not ("full" or "rows" or "none")))
                    return $"{at}.grid must be full, rows or none.";
                // All five spacing and size keys share one range, from 0 to 500 inclusive.
                foreach (var key in new[] { "cellPad", "rowPad", "headerFontSize", "headerHeight", "keepBelowMm" })
                    if (el.TryGetProperty(key, out var num)
                        && (num.ValueKind != JsonValueKind.Number || num.GetDouble() < 0 || num.GetDouble() > 500))
                        return $"{at}.{key} must be a number from 0 to 500.";
                // This quick pass over the columns skips non-object entries; the full column loop
                // below rejects them. Because of the else, firstLineBold is only checked when
                // hideZero is absent or valid.
                if (el.TryGetProperty("columns", out var cols) && cols.ValueKind == JsonValueKind.Array)
                    foreach (var col in cols.EnumerateArray())
                        if (col.ValueKind == JsonValueKind.Object
                            && col.TryGetProperty("hideZero", out var hz)
                            && hz.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                            return $"{at}.columns[].hideZero must be true or false.";
                        else if (col.ValueKind == JsonValueKind.Object
                            && col.TryGetProperty("firstLineBold", out var flb)
                            && flb.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                            return $"{at}.columns[].firstLineBold must be true or false.";
                if (el.TryGetProperty("hideWhenEmpty", out var hwe)
                    && hwe.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return $"{at}.hideWhenEmpty must be true or false.";
                // One line repeats across N equal-width columns.
                if (el.TryGetProperty("columnsAcross", out var caj))
                    if (caj.ValueKind != JsonValueKind.Number || !caj.TryGetInt32(out var caN) || caN < 1 || caN > 4)
                        return $"{at}.columnsAcross must be a whole number from 1 to 4.";
                if (BadRules(el, "rowRules", at) is { } rowRulesError) return rowRulesError;
                if (BadCondition(el, "rowFilter", at) is { } rowFilterError) return rowFilterError;
                if (el.TryGetProperty("sortBy", out var sortBy))
                {
                    // The length limit is checked before the entries, so a list of six valid
                    // entries is still rejected.
                    if (sortBy.ValueKind != JsonValueKind.Array || sortBy.GetArrayLength() > 5)
                        return $"{at}.sortBy must be a list of at most 5 {{field, dir}} entries.";
                    // Each entry needs a non-blank field. dir may be left out, but if given it
                    // must be exactly "asc" or "desc".
                    foreach (var s in sortBy.EnumerateArray())
                        if (s.ValueKind != JsonValueKind.Object || !s.TryGetProperty("field", out var sf)
                            || sf.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(sf.GetString()))
                            return $"{at}.sortBy entries need a field name.";
                        else if (s.TryGetProperty("dir", out var sd) && (sd.ValueKind != JsonValueKind.String
                            || sd.GetString() is not ("asc" or "desc")))
                            return $"{at}.sortBy dir must be asc or desc.";
                }
                foreach (var key in new[] { "groupBy", "groupLabel", "groupSortBy" })
                    if (el.TryGetProperty(key, out var gk) && gk.ValueKind != JsonValueKind.String)
                        return $"{at}.{key} must be a string (a line field name / a label).";
                foreach (var key in new[] { "groupRtl", "resetSerialPerGroup", "groupPageBreak", "grandSummary", "carryForward" })
                    if (el.TryGetProperty(key, out var gb) && gb.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        return $"{at}.{key} must be true or false.";
            }
            // Only table columns are validated in full here. A non-array columns value is rejected
            // at this point, because the earlier pass only looked at arrays.
            if (kindName == "table" && el.TryGetProperty("columns", out var cs))
            {
                if (cs.ValueKind != JsonValueKind.Array) return $"{at}.columns must be an array.";
                // The column index is used only for error paths. It advances at the end of each
                // iteration, and any error returns before that.
                var ci = 0;
                foreach (var col in cs.EnumerateArray())
                {
                    if (col.ValueKind != JsonValueKind.Object) return $"{at}.columns[{ci}] must be an object.";
                    // A picture cell carries the same picture props as a kind=image
                    // element (fit / rounded / placeholder / imageH), checked with
                    // the SAME rules BadPicture uses for image elements.
                    if (col.TryGetProperty("kind", out var colKind)
                        && (colKind.ValueKind != JsonValueKind.String || colKind.GetString() != "image"))
                        return $"{at}.columns[{ci}].kind can only be image.";
                    // Picture settings are checked on every column, whether or not the column is
                    // an image.
                    if (BadPicture(col, $"{at}.columns[{ci}]") is { } colPictError) return colPictError;
                    var hasBinding = col.TryGetProperty("binding", out var cb) && cb.ValueKind == JsonValueKind.String;
                    var hasFormula = col.TryGetProperty("formula", out var cf) && cf.ValueKind == JsonValueKind.String;
                    // A column with only a non-string binding still counts as having no binding
                    // and gets this message first, unless it also has a string formula.
                    if (!hasBinding && !hasFormula) return $"{at}.columns[{ci}] needs a binding (line field) or a formula.";
                    // This check is reached only when a string formula made the column pass the
                    // test above.
                    if (col.TryGetProperty("binding", out var cbk) && cbk.ValueKind != JsonValueKind.String)
                        return $"{at}.columns[{ci}].binding must be a line field name.";
                    if (hasFormula)
                    {
                        var err = TemplateExpr.Diagnose(cf.GetString()!, null);
                        if (err != null) return $"{at}.columns[{ci}].formula is not a valid formula. {err}";
                    }
                    if (col.TryGetProperty("w", out var w) && (w.ValueKind != JsonValueKind.Number || w.GetDouble() < 0))
                        return $"{at}.columns[{ci}].w must be a non-negative number (mm).";
                    if (col.TryGetProperty("format", out var f) && (f.ValueKind != JsonValueKind.String
                        || !Formats.Contains(f.GetString()!, StringComparer.Ordinal)))
                        return $"{at}.columns[{ci}].format must be money, qty, number, percent or date.";
                    // The column's own format options, same validation as an element's.
                    if (BadFormatOptions(col, $"{at}.columns[{ci}]") is { } colDecimalsError) return colDecimalsError;
                    if (col.TryGetProperty("summary", out var s) && (s.ValueKind != JsonValueKind.String
                        || !Summaries.Contains(s.GetString()!, StringComparer.Ordinal)))
                        return $"{at}.columns[{ci}].summary must be sum, count, avg, min, max or none.";
                    // The column's appearance is checked last, after its content and format.
                    if (BadAppearance(col, $"{at}.columns[{ci}]") is { } colAppError) return colAppError;
                    ci++;
                }
            }
            // The element's own appearance is checked after all table columns, so a column error
            // is reported before an element appearance error.
            return BadAppearance(el, at);
        }

        /// <summary>
        /// The seeded-database set is keyed by the data source's connection string, so two sources
        /// with the same string share one entry.
        /// </summary>
        private static string SeedKey(NpgsqlDataSource db)=>db.ConnectionString;
        /// <summary>
        /// Clearing the set makes the next EnsureStockTemplatesAsync call for every database go
        /// through the gate and the advisory lock again.
        /// </summary>
        internal static void ForgetStockTemplateSeed(){_seededDbs.Clear();}
        internal static async Task EnsureStockTemplatesAsync(NpgsqlDataSource db, CancellationToken ct)
        {
            var seedKey=SeedKey(db);
            // Fast path without waiting: once a database is marked, later calls return at once.
            if(_seededDbs.ContainsKey(seedKey))return;
            await _seedGate.WaitAsync(ct);
            try
            {
                // Checked again inside the gate, because another caller may have finished seeding
                // while this one waited.
                if(_seededDbs.ContainsKey(seedKey))return;
                await using var conn=await db.OpenConnectionAsync(ct);
                // This is a session-level PostgreSQL advisory lock held on this connection. It
                // makes other processes using the same database wait, which the in-process gate
                // cannot do.
                await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_lock(@Key)",new{Key=SeedLockKey},cancellationToken:ct));
                // The database is marked only after seeding succeeds, so after an exception the
                // next call tries again.
                try{await SeedStockTemplatesAsync(conn,ct);_seededDbs[seedKey]=true;}
                finally{await conn.ExecuteAsync("SELECT pg_advisory_unlock(@Key)",new{Key=SeedLockKey});}
            }
            finally{_seedGate.Release();}
        }
        private static void WarmStockTemplates(IEndpointRouteBuilder api)
        {
            // When no data source is registered, warming is skipped, and seeding then happens on
            // the first call to EnsureStockTemplatesAsync.
            var db=api.ServiceProvider.GetService<NpgsqlDataSource>();if(db==null)return;
            // Seeding starts in the background without being awaited, so startup does not wait for
            // it. Any exception is dropped, the database stays unmarked, and a later
            // EnsureStockTemplatesAsync call seeds it again.
            _=Task.Run(async()=>{try{await EnsureStockTemplatesAsync(db,CancellationToken.None);}catch(Exception){}});
        }
    }
}
