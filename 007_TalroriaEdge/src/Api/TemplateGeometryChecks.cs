/*
 * Scans a template's layout JSON and appends advice warnings to the caller's problem list. Run
 * reads the page size and margins once, then walks each band. RectOf turns each element into a
 * millimetre box and a dynamic flag. That box feeds the off-page and band-overflow checks, then a
 * pairwise overlap pass that uses Ink to narrow text and fields to their estimated printed width.
 * After the bands it checks the total band height and stops on an empty template. For non-label
 * kinds it then passes the layout to CheckRequired.
 */
using System.Text.Json;
using Talroria.Contracts;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

/// <summary>
/// Advice-only layout lints: an element that runs off the page, an
/// element that reaches below its band, fixed bands taller than the
/// printable height, two elements printed on top of each other, and
/// fields a document must show. Each says, in business words, how to
/// fix it.
///
/// These are warnings, not errors: a template with a warning still
/// prints and still drafts.
///
/// Everything is millimetres after PageFurniture conversion.
/// </summary>
internal static class TemplateGeometryChecks
{
    /// <summary>mm of slack before complaining, so rounding in the editor
    /// does not litter the template with warnings.</summary>
    private const double Tol = 0.6;

    /// <summary>
    /// kind is only compared, case-insensitively, against LABEL, and docType is used only by the
    /// required-field check. Problems are appended, so entries already in the list stay.
    /// </summary>
    public static void Run(string kind, string? docType, JsonElement layout, List<TemplateProblemDto> problems)
    {
        if (!layout.TryGetProperty("bands", out var bandsEl) || bandsEl.ValueKind != JsonValueKind.Array)
            return; // LayoutRules already said what is wrong with the root

        // Labels take x as already page-relative, with no left margin added. They skip the
        // zero-margin and required-field checks, and they always get the band-height total check.
        var receiptLike = string.Equals(kind, "LABEL", StringComparison.OrdinalIgnoreCase);
        var (pageW, pageH) = PageMm(layout);
        // A missing margins object, or a missing side, reads as 0, so a layout with no margins at
        // all counts as zero margins below.
        var (mTop, mRight, mBottom, mLeft) = Margins(layout);

        // Only a real page gets "0mm margins is a problem".
        if (pageW >= 100 && !receiptLike && mTop <= 0 && mRight <= 0 && mBottom <= 0 && mLeft <= 0)
        {
            // The width test keeps 80 mm rolls out. An A4 page, 210 mm wide, with all four margins
            // 0 or absent gets this warning.
            problems.Add(new TemplateProblemDto("warning", "layout.margins", "The page",
                "The page margins are 0, so anything near the edge is cut off by most printers.",
                "Set the margins to about 10 mm in Page setup."));
        }

        var bands = bandsEl.EnumerateArray().ToList();
        var totalElements = 0;
        for (var bandIndex = 0; bandIndex < bands.Count; bandIndex++)
        {
            var band = bands[bandIndex];
            var bandKind = Str(band, "kind") ?? "band";
            // Only the message text changes here; the raw kind still drives every check.
            var bandName = bandKind == "table" ? "detail table" : bandKind;

            var elements = band.TryGetProperty("elements", out var elsEl) && elsEl.ValueKind == JsonValueKind.Array
                ? elsEl.EnumerateArray().ToList()
                : new List<JsonElement>();
            totalElements += elements.Count;

            // Null when the band has no numeric height, which turns off the band-overflow check
            // for every element in that band.
            var bandHeight = Num(band, "height");

            // Each element's box is kept with its index, so the overlap pass can compare pairs
            // without reading the geometry again.
            var rows = new List<(int i, JsonElement el, double x, double y, double w, double h, bool dyn)>();
            for (int i = 0; i < elements.Count; i++)
            {
                var el = elements[i];
                var elKind = Str(el, "kind") ?? "field";
                var rect = RectOf(el, elKind, out var dyn);
                rows.Add((i, el, rect.x, rect.y, rect.w, rect.h, dyn));
                // Indexes in this text are 1-based, while path keeps 0-based ones, giving for
                // example Band 2 (detail table), field 3 "doc.docNo".
                var where = $"Band {bandIndex + 1} ({bandName}), {Label(elKind).ToLowerInvariant()} {i + 1}{Hint(el)}";
                var path = $"bands[{bandIndex}].elements[{i}]";

                // Off page left / right. A line may span the full page width.
                var start = rect.x + (receiptLike ? 0 : mLeft);
                var end = start + rect.w;
                // && binds tighter than ||, so a line is exempt only from the right-edge test, and
                // a line starting left of the page is still flagged. On A4 with a 10 mm left
                // margin, x 170 and w 40 give start 180 and end 220 > 210.6, so it warns.
                if (start < -Tol || end > pageW + Tol && elKind != "line")
                {
                    problems.Add(new TemplateProblemDto(
                        "warning", path, where,
                        start < -Tol
                            ? "This element starts to the left of the page and will be cut off."
                            : $"This element reaches {end:0.#} mm across but the page is only {pageW:0.#} mm wide, so it will be cut off.",
                        "Move it inside the page or make it narrower."));
                }

                // Fixed-height band: a static body below it prints over the
                // next band. Anything below the last band is not this rule.
                if (bandHeight is { } bh
                    && !dyn
                    && bandKind != "table"
                    && elKind != "line" && elKind != "box"
                    && rect.y + rect.h > bh + Tol
                    && bandIndex < bands.Count - 1)
                {
                    // A 20 mm band holding an element at y 15 with h 8 ends at 23 > 20.6, so this
                    // reports 3 mm below the band.
                    problems.Add(new TemplateProblemDto(
                        "warning", path, where,
                        $"This element ends {rect.y + rect.h - bh:0.#} mm below its band ({bandName}, {bh:0.#} mm high), so it prints over the next band.",
                        "Make the band taller (Layout tab > Band height) or move the element up."));
                }
            }

            // Element on top of element, measured on the ink of text rather
            // than its box. At most six per band.
            var reported = 0;
            // Each pair is visited once, with j > i, and reported on the earlier element. The cap
            // counts only pairs that pass every filter, and both loop tests stop on it.
            for (var i = 0; i < rows.Count && reported < 6; i++)
            {
                for (var j = i + 1; j < rows.Count && reported < 6; j++)
                {
                    var a = rows[i];
                    var b = rows[j];
                    // Dynamic elements can move or vanish at print time, so their design position
                    // is not compared.
                    if (a.dyn || b.dyn || !Printable(a.el) || !Printable(b.el))
                        continue;

                    var (aX, aW) = Ink(a.el, a.x, a.w);
                    var (bX, bW) = Ink(b.el, b.x, b.w);
                    // Negative when the spans are apart, which the Tol test below then rejects.
                    var overlapX = Math.Min(aX + aW, bX + bW) - Math.Max(aX, bX);
                    var overlapY = Math.Min(a.y + a.h, b.y + b.h) - Math.Max(a.y, b.y);

                    var aKind = Str(a.el, "kind");
                    var bKind = Str(b.el, "kind");
                    // Images, and any element with an overflow setting of any value, are never
                    // compared for overlap.
                    if (aKind == "image" || bKind == "image"
                        || Str(a.el, "overflow") != null || Str(b.el, "overflow") != null)
                        continue;

                    // Two texts must share 70% of the narrower ink width, other pairs 40%, and
                    // height always needs 40% of the shorter box. Boxes at x 10 and x 25, each 20
                    // wide, overlap by 5 mm, below 0.4 × 20 = 8, so no warning.
                    var share = aKind == "text" && bKind == "text" ? 0.7 : 0.4;
                    if (overlapX <= Tol || overlapY <= Tol
                        || overlapX < share * Math.Min(aW, bW)
                        || overlapY < 0.4 * Math.Min(a.h, b.h))
                        continue;

                    reported++;
                    problems.Add(new TemplateProblemDto(
                        "warning",
                        $"bands[{bandIndex}].elements[{a.i}]",
                        $"Band {bandIndex + 1} ({bandName}), {Label(aKind ?? "field").ToLowerInvariant()} {a.i + 1}{Hint(a.el)}",
                        $"This overlaps {Label(bKind ?? "field").ToLowerInvariant()} {b.i + 1}{Hint(b.el)}; the two print on top of each other.",
                        "Drag one of them apart, or use Align / Distribute."));
                }
            }
        }

        // Table bands are left out of the sum, and a band without a numeric height adds 0.
        var bandsHeight = bands.Where(b => Str(b, "kind") != "table").Sum(b => Num(b, "height") ?? 0);
        var printable = pageH - mTop - mBottom;
        // Only labels or pages under 150 mm tall are checked. A 100 mm page with 5 mm top and
        // bottom margins leaves 90 mm; bands of 50 and 45 mm total 95 > 90.6, so it warns.
        if (pageH > 0 && (receiptLike || pageH < 150) && bandsHeight > printable + Tol)
        {
            problems.Add(new TemplateProblemDto(
                "warning", "layout.bands", "The page",
                $"The header, summary and footer bands add up to {bandsHeight:0.#} mm but only {printable:0.#} mm of the page is printable, so it spills onto a second page.",
                "Make the bands shorter (Layout tab > Band height) or the margins smaller."));
        }

        if (totalElements == 0)
        {
            problems.Add(new TemplateProblemDto(
                "warning", "layout", "The template",
                "The template has nothing on it yet, so it prints a blank page.",
                "Drag fields from the Field list onto the page, or start from a stock layout."));
            // Returning here means an empty template gets this single warning rather than also one
            // per missing required field.
            return;
        }

        if (!receiptLike)
            CheckRequired(docType, layout, bands, problems);
    }

    // Fields a document of this type must show, matched on the bindings
    // anywhere in the layout.
    private static void CheckRequired(string? docType, JsonElement layout, List<JsonElement> bands, List<TemplateProblemDto> problems)
    {
        var profile = docType == null ? null : DocProfiles.For(docType);
        // An unknown document type has no profile, so nothing is required. Reports carry no
        // mandatory fields (labels have no document profile at all).
        if (profile is null || profile.Family is DocFamily.Report)
            return;

        // Has searches the whole serialized layout as plain text. A path counts wherever it
        // appears: in a binding, in literal text, or as the start of a longer path.
        var raw = layout.GetRawText();
        bool Has(string path) => raw.Contains(path, StringComparison.Ordinal);

        // Looks for a table element inside any band, not for a band whose kind is table.
        var hasTable = bands.Any(b =>
            b.TryGetProperty("elements", out var els) && els.ValueKind == JsonValueKind.Array
            && els.EnumerateArray().Any(x => Str(x, "kind") == "table"));

        void Missing(string what, string hint) =>
            problems.Add(new TemplateProblemDto("warning", "layout", "The template", "Missing " + what + ".", hint));

        if (!Has("doc.docNo"))
            Missing("the document number", "A " + profile.TitleEn.ToLowerInvariant() + " must show its number. Add Document number (doc.docNo) from the Field list.");
        if (!Has("company.name"))
            Missing("your company name", "Add Company > Name from the Field list, or the logo.");
        if (profile.HasLines && !hasTable)
            Missing("the line items table", "Add a Table bound to Line items (lines[]) in the detail band.");

        // Beyond TRN and date, the customer name is required only when the profile has a party
        // label, and the VAT total only when it has VAT.
        if (profile.CarriesTaxParticulars)
        {
            if (!Has("company.trn"))
                Missing("your TRN", "A tax invoice must show the supplier TRN (UAE VAT law). Add Company > TRN.");
            if (!Has("doc.date"))
                Missing("the invoice date", "A tax invoice must show its date. Add Document date.");
            if (profile.PartyLabel != null && !Has("party.name"))
                Missing("the customer name", "A tax invoice must name the customer. Add Party > Name.");
            if (profile.HasVat && !Has("totals.vatTotal"))
                Missing("the VAT total", "A tax invoice must show the total VAT. Add Totals > VAT total.");
        }

        // Journal documents are excluded even when they carry money and lines.
        if (profile.HasMoney && profile.HasLines && profile.Family != DocFamily.Journal && !Has("totals.grandTotal"))
            Missing("the grand total", "Add Totals > Grand total to the summary band.");
    }

    // Boxes, lines, tables and hidden elements are not judged for overlap.
    private static bool Printable(JsonElement el)
    {
        var kind = Str(el, "kind") ?? "field";
        if (kind is "box" or "line" or "table")
            return false;
        // Only a JSON true hides; a string "true" or a number does not.
        if (el.TryGetProperty("hidden", out var hidden) && hidden.ValueKind == JsonValueKind.True)
            return false;
        return true;
    }

    // The element's box in mm; dynamic when it can grow, collapse or hide.
    private static (double x, double y, double w, double h) RectOf(JsonElement el, string kind, out bool dynamic)
    {
        dynamic = false;
        // Any of these keys set to true or a number marks the element dynamic; false, strings and
        // other types do not.
        foreach (var key in new[] { "collapse", "flowGap", "maxH" })
        {
            if (el.TryGetProperty(key, out var v)
                && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.Number))
                dynamic = true;
        }
        if (Str(el, "overflow") == "grow")
            dynamic = true;
        var visibleWhen = Str(el, "visibleWhen");
        if (!string.IsNullOrEmpty(visibleWhen))
            dynamic = true;

        var x = Num(el, "x") ?? 0;
        var y = Num(el, "y") ?? 0;
        var w = Num(el, "w") ?? (kind == "line" ? 0 : 40);
        // Text defaults to the font size in mm (1 pt = 0.3528 mm) times 1.25, with a 3.5 mm floor.
        // The 10 pt default gives 4.41 mm.
        var h = Num(el, "h") ?? kind switch
        {
            "barcode" => 12d,
            "image" => 15d,
            "line" => 0.3,
            _ => Math.Max(3.5, FontPt(el) * 0.3528 * 1.25)
        };

        var rotation = el.TryGetProperty("rotation", out var rot) && rot.ValueKind == JsonValueKind.Number
                       && rot.TryGetInt32(out var r) ? r : 0;
        // Quarter turns swap width and height about the box centre. x 10, y 5, w 40, h 4 gives
        // centre (30, 7), then w 4, h 40, x 28, y −13. Any other angle keeps the unrotated box.
        if (rotation is 90 or 270)
        {
            var cx = x + w / 2;
            var cy = y + h / 2;
            (w, h) = (h, w);
            x = cx - w / 2;
            y = cy - h / 2;
        }
        return (x, y, w, h);
    }

    // Horizontal extent of the ink of a text or field, estimated from its
    // length and font size and placed by its alignment.
    private static (double x, double w) Ink(JsonElement el, double x, double w)
    {
        var kind = Str(el, "kind") ?? "field";
        if (kind is not ("text" or "field"))
            return (x, w);

        var rotation = el.TryGetProperty("rotation", out var rot) && rot.ValueKind == JsonValueKind.Number
                       && rot.TryGetInt32(out var r) ? r : 0;
        // Rotated text keeps its full box, since a character-count width does not apply across it.
        if (rotation is 90 or 270)
            return (x, w);

        // Each character is taken as half the font size wide, and a field counts as 22 characters.
        // Text "Total" at 10 pt gives 5 × 3.528 × 0.5 = 8.82 mm; right-aligned in a 40 mm box it
        // starts at x + 31.18. Ink is never wider than the box.
        var chars = kind == "text" ? Math.Max(1, (Str(el, "text") ?? "").Length) : 22;
        var ink = Math.Min(w, chars * FontPt(el) * 0.3528 * 0.5);
        // A missing or unrecognised alignment places the ink at the left edge.
        return Str(el, "align") switch
        {
            "right" => (x + w - ink, ink),
            "center" => (x + (w - ink) / 2, ink),
            _ => (x, ink)
        };
    }

    private static double FontPt(JsonElement el)
    {
        if (!el.TryGetProperty("font", out var font) || font.ValueKind != JsonValueKind.Object
            || !font.TryGetProperty("size", out var size) || size.ValueKind != JsonValueKind.Number)
            return 10;
        return size.GetDouble();
    }

    private static (double w, double h) PageMm(JsonElement layout)
    {
        // Defaults to A4 portrait; a string page size other than 80MM leaves the default.
        double w = 210, h = 297;
        if (layout.TryGetProperty("pageSize", out var ps))
        {
            if (ps.ValueKind == JsonValueKind.String)
            {
                if (ps.GetString() == "80MM")
                {
                    w = 80;
                    h = 297;
                }
            }
            else if (ps.ValueKind == JsonValueKind.Object)
            {
                var unit = Str(ps, "unit");
                // A missing w or h falls back to the A4 figure before unit conversion.
                w = PageFurniture.ToMm(Num(ps, "w") ?? 210, unit);
                h = PageFurniture.ToMm(Num(ps, "h") ?? 297, unit);
            }
        }
        // The swap runs after the size is chosen, so 80MM in landscape becomes 297 × 80.
        if (Str(layout, "orientation") == "landscape")
            (w, h) = (h, w);
        return (w, h);
    }

    private static (double top, double right, double bottom, double left) Margins(JsonElement layout)
    {
        if (!layout.TryGetProperty("margins", out var m) || m.ValueKind != JsonValueKind.Object)
            return (0, 0, 0, 0);
        return (Num(m, "top") ?? 0, Num(m, "right") ?? 0, Num(m, "bottom") ?? 0, Num(m, "left") ?? 0);
    }

    private static string Label(string kind) => kind switch
    {
        "text" => "Text",
        "field" => "Field",
        "table" => "Table",
        "image" => "Image",
        "barcode" => "Barcode",
        "line" => "Line",
        "box" => "Box",
        _ => "Element"
    };

    private static string Hint(JsonElement el)
    {
        var hint = Str(el, "binding");
        if (hint == null)
        {
            var text = Str(el, "text");
            hint = !string.IsNullOrEmpty(text)
                ? text.Length > 24 ? text.Substring(0, 24) + "..." : text
                : null;
        }
        // The binding wins over text. A 30-character text shows its first 24 characters plus
        // "...", and an element with neither shows no hint.
        return hint != null ? " \"" + hint + "\"" : "";
    }

    private static string? Str(JsonElement el, string p)
    {
        // Returns null for non-object elements, missing keys and non-string values, so callers can
        // chain ?? defaults and skip type checks.
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(p, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    private static double? Num(JsonElement el, string p)
    {
        // Null also when the number does not fit a double, so every numeric read falls back the
        // same way.
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(p, out var v)
            || v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var d))
            return null;
        return d;
    }
}
