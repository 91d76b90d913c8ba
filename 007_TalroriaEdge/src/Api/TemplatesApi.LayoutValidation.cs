/*
 * Checks a print template's band layout JSON before it is saved, and reports the page count and
 * page size of a PDF background. ValidateLayout walks the layout in a fixed order: page flags and
 * size, then the page background, the per-paper-size variants, orientation, margins, gutter,
 * stationery, the background placement, the watermark, the styles and finally each band with its
 * elements. Each check returns at the first failure, and the message names the JSON path. The
 * helpers in this class follow the same contract: a reason string, or null to continue. The
 * callers stop at the first non-null result, so only one problem is reported per save attempt.
 * Nothing is stored between calls; every check only reads the JsonElement it is given.
 * InspectPdfAsync is separate and works the same way: it decodes a data URI, loads one page and
 * turns its point size into millimetres.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Printing;
using ZXing;
using ZXing.Common;

namespace Talroria.Edge.Api;

/// <summary>
/// The <b>company report templates</b> API.
/// A template's <c>layout</c> is the band model; this part holds its save-time checks and
/// the PDF background inspection.
/// </summary>
public static partial class TemplatesApi
{
    /// <summary>One-scan check of the text-flow properties of an element.</summary>
    private static string BadTextFlow(JsonElement el, string at)
    {
        // Keys that are absent always pass, and the first bad key in this order decides the
        // message. The at prefix is the element's path, so an at of bands[0].elements[2] with a
        // string wrap gives "bands[0].elements[2].wrap must be true or false."
        foreach (var b in new[] { "wrap", "justify", "hideWhenZero" })
            if (el.TryGetProperty(b, out var j) && j.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return $"{at}.{b} must be true or false.";
        // A JSON null, a number or any string outside the five names fails here. The comparison is
        // case-sensitive, so "Clip" is refused.
        if (el.TryGetProperty("overflow", out var ov) && (ov.ValueKind != JsonValueKind.String || ov.GetString() is not ("visible" or "clip" or "ellipsis" or "shrink" or "grow")))
            return $"{at}.overflow must be visible, clip, ellipsis, shrink or grow.";
        // Both bounds are inclusive: 0.8 and 3 pass, while 0.79 and 3.01 are rejected.
        if (el.TryGetProperty("lineSpacing", out var ls) && (ls.ValueKind != JsonValueKind.Number || ls.GetDouble() < 0.8 || ls.GetDouble() > 3))
            return $"{at}.lineSpacing must be a number from 0.8 to 3.";
        if (el.TryGetProperty("textCase", out var tcv) && (tcv.ValueKind != JsonValueKind.String || tcv.GetString() is not ("upper" or "lower" or "title")))
            return $"{at}.textCase must be upper, lower or title.";
        if (el.TryGetProperty("collapse", out var coll) && coll.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return $"{at}.collapse must be true or false.";
        if (el.TryGetProperty("collapseH", out var ch) && (ch.ValueKind != JsonValueKind.Number || ch.GetDouble() < 0 || ch.GetDouble() > 500))
            return $"{at}.collapseH must be a number from 0 to 500 (mm).";
        if (el.TryGetProperty("flowGap", out var fg) && (fg.ValueKind != JsonValueKind.Number || fg.GetDouble() < 0 || fg.GetDouble() > 100))
            return $"{at}.flowGap must be a number from 0 to 100 (mm).";
        // Panel corner radius, inset and the stretch family.
        if (el.TryGetProperty("radius", out var rad) && (rad.ValueKind != JsonValueKind.Number || rad.GetDouble() < 0 || rad.GetDouble() > 50))
            return $"{at}.radius must be a number from 0 to 50 (mm).";
        if (el.TryGetProperty("inset", out var ins) && (ins.ValueKind != JsonValueKind.Number || ins.GetDouble() < 0 || ins.GetDouble() > 100))
            return $"{at}.inset must be a number from 0 to 100 (mm).";
        if (el.TryGetProperty("stretch", out var st) && st.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return $"{at}.stretch must be true or false.";
        if (el.TryGetProperty("maxH", out var mh) && (mh.ValueKind != JsonValueKind.Number || mh.GetDouble() < 0 || mh.GetDouble() > 5000))
            return $"{at}.maxH must be a number from 0 to 5000 (mm).";
        // Length counts UTF-16 code units, so characters outside the Basic Multilingual Plane
        // count as two toward the limit of 100.
        if (el.TryGetProperty("nullText", out var nt) && (nt.ValueKind != JsonValueKind.String || (nt.GetString()?.Length ?? 0) > 100))
            return $"{at}.nullText must be text of at most 100 characters.";
        return null;
    }

    /// <summary>One-scan appearance checks for a body element or a style — the presentation layer of the model.</summary>
    private static string BadAppearance(JsonElement owner, string path)
    {
        // Every colour key goes through BadColor with the same path prefix. The loop returns on
        // the first key it rejects, so later colours are not looked at once one fails.
        foreach (var key in new[] { "textColor", "fillColor", "headerFillColor", "headerTextColor", "groupHeaderFillColor",
            "groupHeaderTextColor", "zebraFillColor", "headerSubColor", "detailSubColor" })
        {
            var b = BadColor(owner, key, path);
            if (b != null) return b;
        }
        // The border is checked only after all the colours pass, which keeps the reported reason
        // stable for a given input.
        var bad = BadBorder(owner, path);
        if (bad != null) return bad;
        // Padding has a lower bound of zero but no upper bound. GetDecimal reads the value as a
        // decimal.
        if (owner.TryGetProperty("padding", out var pd) && (pd.ValueKind != JsonValueKind.Number || pd.GetDecimal() < 0))
            return $"{path}.padding must be a non-negative number (mm).";
        // A missing or null string becomes "", which is not in VAligns. Membership uses ordinal
        // comparison, so it is case-sensitive.
        if (owner.TryGetProperty("valign", out var va) && (va.ValueKind != JsonValueKind.String || !VAligns.Contains(va.GetString() ?? "", StringComparer.Ordinal)))
            return $"{path}.valign must be top, middle or bottom.";
        // Only the type of styleRef is checked here. Whether a style with that name exists in
        // layout.styles is not checked.
        if (owner.TryGetProperty("styleRef", out var sr) && sr.ValueKind != JsonValueKind.String)
            return $"{path}.styleRef must be a string naming a layout style.";
        return null;
    }

    /// <summary>
    /// Deep, save-time check of a band <c>layout</c>. Mirrors the renderer's own element/band
    /// vocabulary; unknown keys stay ignored (forward compatibility), present ones must be sane.
    /// Returns a rejection reason, or null when the layout is acceptable.
    /// </summary>
    public static string? ValidateLayout(System.Text.Json.JsonElement layout)
    {
        // Anything other than an object, including null or an array, is refused before any
        // property is read.
        if (layout.ValueKind != System.Text.Json.JsonValueKind.Object)
            return "layout must be a JSON object (band model, blueprint §11.1).";

        if (layout.TryGetProperty("mono", out var mono)
            && mono.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
            return "layout.mono must be true or false.";
        // pageSize is the only required key at this level. Every other top-level property may be
        // omitted.
        if (!layout.TryGetProperty("pageSize", out var psz))
            return "layout.pageSize is required ('A4', '80MM' or {w,h,unit:'mm'}).";
        if (psz.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var named = psz.GetString();
            // Named sizes are case-sensitive, so "a4" is rejected.
            if (named is not ("A4" or "80MM"))
                return $"layout.pageSize '{named}' unknown — 'A4', '80MM' or {{w,h,unit:'mm'}}.";
        }
        else if (psz.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // Short-circuit evaluation means h is read only after w has passed. A missing w
            // therefore gives the same message as a bad h.
            if (!psz.TryGetProperty("w", out var w) || w.ValueKind != System.Text.Json.JsonValueKind.Number
                || w.GetDecimal() <= 0
                || !psz.TryGetProperty("h", out var h) || h.ValueKind != System.Text.Json.JsonValueKind.Number
                || h.GetDecimal() <= 0)
                return "layout.pageSize custom size needs positive numeric w and h (mm).";
            // When no unit is given, the numbers are taken as millimetres.
            var unit = "mm";
            if (psz.TryGetProperty("unit", out var u))
            {
                if (u.ValueKind != System.Text.Json.JsonValueKind.String || u.GetString() is not ("mm" or "cm" or "in"))
                    return "layout.pageSize.unit must be 'mm', 'cm' or 'in'.";
                unit = u.GetString()!;
            }
            // w and h are read again here because the variables from the condition above are not
            // in scope. The values passed through PageFurniture.ToMm with the unit must each land
            // between 10 and 3000 inclusive.
            var wMm = PageFurniture.ToMm((double)psz.GetProperty("w").GetDecimal(), unit);
            var hMm = PageFurniture.ToMm((double)psz.GetProperty("h").GetDecimal(), unit);
            if (wMm < 10 || wMm > 3000 || hMm < 10 || hMm > 3000)
                return "layout.pageSize must be between 10 mm and 3000 mm on each side.";
        }
        else return "layout.pageSize must be 'A4', '80MM' or {w,h,unit:'mm'}.";
        // fitHeight and rtl must be real JSON booleans. The strings "true" and "false" are
        // rejected.
        if (layout.TryGetProperty("fitHeight", out var fh)
            && fh.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
            return "layout.fitHeight must be true or false.";
        if (layout.TryGetProperty("rtl", out var rtlv)
            && rtlv.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
            return "layout.rtl must be a boolean.";
        {
            // The page background colour, image and source are checked in a block of their own.
            // The variable names inside it cannot clash with names used later in the method.
            var pbgBad = BadColor(layout, "pageBackground", "layout");
            if (pbgBad != null) return pbgBad;
            // An explicit null clears the image and passes. Any non-string value becomes "" and
            // fails the prefix test below.
            if (layout.TryGetProperty("pageBackgroundImage", out var pbi)
                && pbi.ValueKind != System.Text.Json.JsonValueKind.Null)
            {
                var dataUrl = pbi.ValueKind == System.Text.Json.JsonValueKind.String ? pbi.GetString() ?? "" : "";
                // Only the data URI prefix is tested, ignoring case. The base64 payload is not
                // decoded here.
                if (!(dataUrl.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase)
                      || dataUrl.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase)
                      || dataUrl.StartsWith("data:image/jpg;base64,", StringComparison.OrdinalIgnoreCase)))
                    return "layout.pageBackgroundImage must be a PNG or JPEG picture (data: URI).";
                // The limit counts characters of the whole URI. Base64 carries 3 bytes in 4
                // characters, so 2,500,000 characters hold about 1,875,000 bytes, which is where
                // the "about 1.8 MB" in the message comes from.
                if (dataUrl.Length > 2_500_000)
                    return "layout.pageBackgroundImage is too large — keep the picture under about 1.8 MB.";
            }
            var bgsrcBad = BadBackgroundSource(layout, "layout"); if (bgsrcBad != null) return bgsrcBad;
        }
        // backgroundVariants — an alternative background per paper size. Each variant carries its own
        // picture or PDF, its own source, fit and transform.
        if (layout.TryGetProperty("backgroundVariants", out var bvArr))
        {
            if (bvArr.ValueKind != System.Text.Json.JsonValueKind.Array)
                return "layout.backgroundVariants must be a list.";
            // More than 12 entries are refused before any single variant is inspected.
            if (bvArr.GetArrayLength() > 12)
                return "layout.backgroundVariants can hold up to 12 paper sizes.";
            var i = 0;
            // The seen set ignores case, so "a4" after "A4" counts as a duplicate paper size.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in bvArr.EnumerateArray())
            {
                // i is incremented as the path is built, so every message, including an early one,
                // carries the index of the current entry.
                var at = $"layout.backgroundVariants[{i++}]";
                if (v.ValueKind != System.Text.Json.JsonValueKind.Object)
                    return at + " must be an object.";
                // A named format, a roll in millimetres, or a custom size; anything else is refused at save.
                var paper = v.TryGetProperty("paper", out var pp) && pp.ValueKind == System.Text.Json.JsonValueKind.String
                            ? pp.GetString()!.Trim() : "";
                // After trimming, the whole string must match. roll80 and roll110 pass, roll8
                // fails (two or three digits are needed), and 100x150 passes because each side
                // takes two to four digits.
                if (!Regex.IsMatch(paper, @"^(A3|A4|A5|A6|B5|Letter|Legal|roll[0-9]{2,3}|[0-9]{2,4}x[0-9]{2,4})$", RegexOptions.IgnoreCase))
                    return at + ".paper must be A3, A4, A5, A6, B5, Letter, Legal, a roll such as roll80, or a size such as 100x150 (mm).";
                if (!seen.Add(paper)) return $"{at}: there is already a background for {paper}.";
                // The variant's source is checked before the art, so a bad source is reported even
                // when the picture and the PDF are both missing.
                var bvSrc = BadBackgroundSource(v, at);
                if (bvSrc != null) return bvSrc;
                // A variant needs a non-empty string in pageBackgroundImage or pageBackgroundPdf.
                // A null, an empty string or a non-string value in both fails.
                var hasArt = (v.TryGetProperty("pageBackgroundImage", out var bvImg) && bvImg.ValueKind == System.Text.Json.JsonValueKind.String && bvImg.GetString()!.Length > 0)
                          || (v.TryGetProperty("pageBackgroundPdf", out var bvPdf) && bvPdf.ValueKind == System.Text.Json.JsonValueKind.String && bvPdf.GetString()!.Length > 0);
                if (!hasArt) return $"{at} needs a picture or a PDF.";
                if (v.TryGetProperty("background", out var bvBg))
                {
                    if (bvBg.ValueKind != System.Text.Json.JsonValueKind.Object) return at + ".background must be an object.";
                    if (bvBg.TryGetProperty("fit", out var bf) && (bf.ValueKind != System.Text.Json.JsonValueKind.String
                        || bf.GetString() is not ("stretch" or "contain" or "cover" or "center" or "tile")))
                        return at + ".background.fit must be stretch, contain, cover, center or tile.";
                    // These are the same placement ranges as layout.background. Each value is read
                    // as a decimal and compared as a double, and both bounds are inclusive: scale
                    // 5 passes, scale 4.9 fails.
                    foreach (var (nm, lo, hi) in new[] { ("x", -1000d, 1000d), ("y", -1000d, 1000d), ("scale", 5d, 400d), ("opacity", 0d, 100d) })
                        if (bvBg.TryGetProperty(nm, out var bn) && (bn.ValueKind != System.Text.Json.JsonValueKind.Number || (double)bn.GetDecimal() < lo || (double)bn.GetDecimal() > hi))
                            return $"{at}.background.{nm} must be a number from {lo} to {hi}.";
                }
            }
        }
        if (layout.TryGetProperty("orientation", out var ornt)
            && (ornt.ValueKind != JsonValueKind.String
                || ornt.GetString() is not ("portrait" or "landscape")))
            return "layout.orientation must be 'portrait' or 'landscape'.";
        if (layout.TryGetProperty("margins", out var mg))
        {
            if (mg.ValueKind != JsonValueKind.Object) return "layout.margins must be an object.";
            // Only the sides that are present are checked. Margins have no upper bound here.
            foreach (var side in new[] { "top", "right", "bottom", "left" })
                if (mg.TryGetProperty(side, out var mv)
                    && (mv.ValueKind != JsonValueKind.Number || mv.GetDecimal() < 0))
                    return $"layout.margins.{side} must be a non-negative number (mm).";
        }
        if (layout.TryGetProperty("gutter", out var gt)
            && (gt.ValueKind != JsonValueKind.Number || gt.GetDecimal() < 0 || gt.GetDecimal() > 100))
            return "layout.gutter must be a number from 0 to 100 (mm).";
        if (layout.TryGetProperty("stationery", out var stat)
            && (stat.ValueKind != JsonValueKind.String || stat.GetString() is not ("company" or "none")))
            return "layout.stationery must be 'company' or 'none'.";
        // Unlike the watermark, a null background is not allowed: any non-object value is
        // rejected.
        if (layout.TryGetProperty("background", out var bg))
        {
            if (bg.ValueKind != JsonValueKind.Object) return "layout.background must be an object.";
            if (bg.TryGetProperty("fit", out var bfit)
                && (bfit.ValueKind != JsonValueKind.String
                    || bfit.GetString() is not ("stretch" or "contain" or "cover" or "center" or "tile")))
                return "layout.background.fit must be stretch, contain, cover, center or tile.";
            // pages takes the same three values as the watermark's pages, ordinal and
            // case-sensitive.
            if (bg.TryGetProperty("pages", out var bpg)
                && (bpg.ValueKind != JsonValueKind.String
                    || bpg.GetString() is not ("all" or "first" or "notFirst")))
                return "layout.background.pages must be all, first or notFirst.";
            var bgCond = BadCondition(bg, "layout.background"); if (bgCond != null) return bgCond;
            foreach (var (name, lo, hi) in new[] { ("x", -1000d, 1000d), ("y", -1000d, 1000d), ("scale", 5d, 400d), ("opacity", 0d, 100d) })
                if (bg.TryGetProperty(name, out var bn)
                    && (bn.ValueKind != JsonValueKind.Number || (double)bn.GetDecimal() < lo || (double)bn.GetDecimal() > hi))
                    return $"layout.background.{name} must be a number from {lo} to {hi}.";
        }
        // A null watermark passes and is not inspected further.
        if (layout.TryGetProperty("watermark", out var wm) && wm.ValueKind != System.Text.Json.JsonValueKind.Null)
        {
            if (wm.ValueKind != JsonValueKind.Object) return "layout.watermark must be an object.";
            if (wm.TryGetProperty("text", out var wt)
                && (wt.ValueKind != JsonValueKind.String || (wt.GetString() ?? "").Length > 80))
                return "layout.watermark.text must be text of at most 80 characters.";
            if (wm.TryGetProperty("binding", out var wbd)
                && (wbd.ValueKind != JsonValueKind.String || (wbd.GetString() ?? "").Length > 60))
                return "layout.watermark.binding must be a dictionary path.";
            // Only text fields of the document dictionary are accepted; image paths are not.
            var wbdVal = wbd.ValueKind == JsonValueKind.String ? wbd.GetString() : null;
            // The path must appear in TemplateDictionary.DocumentScalarPaths and must not be one
            // that IsImagePath accepts.
            if (!string.IsNullOrEmpty(wbdVal) &&
                (!TemplateDictionary.DocumentScalarPaths.Contains(wbdVal) || TemplateDictionary.IsImagePath(wbdVal)))
                return "layout.watermark.binding must be a text field of the document dictionary (for example doc.watermark or doc.paymentStatus).";
            if (wm.TryGetProperty("pages", out var wpg)
                && (wpg.ValueKind != JsonValueKind.String
                    || wpg.GetString() is not ("all" or "first" or "notFirst")))
                return "layout.watermark.pages must be all, first or notFirst.";
            // opacity starts at 1 here, unlike 0 for the background. A watermark with opacity 0 is
            // therefore refused.
            foreach (var (name, lo, hi) in new[] { ("size", 8d, 400d), ("angle", -90d, 90d), ("opacity", 1d, 100d) })
                if (wm.TryGetProperty(name, out var wn)
                    && (wn.ValueKind != JsonValueKind.Number || (double)wn.GetDecimal() < lo || (double)wn.GetDecimal() > hi))
                    return $"layout.watermark.{name} must be a number from {lo} to {hi}.";
            var wmColor = BadColor(wm, "color", "layout.watermark"); if (wmColor != null) return wmColor;
            var wmCond = BadCondition(wm, "layout.watermark"); if (wmCond != null) return wmCond;
        }
        if (layout.TryGetProperty("styles", out var styArr))
        {
            if (styArr.ValueKind != JsonValueKind.Array) return "layout.styles must be an array.";
            var si = 0;
            // si advances only after a style passes. Because every failure returns, each message
            // still carries the index of the failing style.
            foreach (var s in styArr.EnumerateArray())
            {
                if (s.ValueKind != JsonValueKind.Object) return $"layout.styles[{si}] must be an object.";
                // The name must contain at least one non-whitespace character. Whether two styles
                // share a name is not checked here.
                if (!s.TryGetProperty("name", out var nm) || nm.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(nm.GetString()))
                    return $"layout.styles[{si}].name is required.";
                var bad = BadAppearance(s, $"layout.styles[{si}]");
                if (bad != null) return bad;
                si++;
            }
        }
        // A missing bands key and a non-array value give the same message. An empty array passes,
        // and the method then returns null.
        if (!layout.TryGetProperty("bands", out var bands) || bands.ValueKind != JsonValueKind.Array)
            return "layout.bands must be an array.";

        var bi = 0;
        foreach (var b in bands.EnumerateArray())
        {
            if (b.ValueKind != JsonValueKind.Object) return $"bands[{bi}] must be an object.";
            var kind = b.TryGetProperty("kind", out var kk) && kk.ValueKind == JsonValueKind.String
                ? kk.GetString() : null;
            // When kind is missing or not a string, it is null and appears as '' in the message.
            // Matching against BandKinds is case-sensitive.
            if (kind == null || !BandKinds.Contains(kind, StringComparer.Ordinal))
                return $"bands[{bi}].kind '{kind}' unknown — header, table, summary or footer.";
            // For JSON numbers, TryGetDouble fails only for values outside the double range. The
            // range test then limits the height to 0 to 5000 inclusive.
            if (b.TryGetProperty("height", out var hh)
                && (hh.ValueKind != JsonValueKind.Number || !hh.TryGetDouble(out var hv)
                    || hv < 0 || hv > 5000))
                return $"bands[{bi}].height must be a number from 0 to 5000 (mm).";
            {
                // The fill colour and the visibleWhen condition sit in their own block, so their
                // locals stay separate from the later band checks.
                var fcBad = BadColor(b, "fillColor", $"bands[{bi}]"); if (fcBad != null) return fcBad;
                var condBad = BadCondition(b, "visibleWhen", $"bands[{bi}]"); if (condBad != null) return condBad;
            }
            if (b.TryGetProperty("marginTop", out var mt)
                && (mt.ValueKind != JsonValueKind.Number || !mt.TryGetDouble(out var mtv)
                    || mtv < 0 || mtv > 500))
                return $"bands[{bi}].marginTop must be a number from 0 to 500 (mm).";
            if (b.TryGetProperty("minHeight", out var mnh)
                && (mnh.ValueKind != JsonValueKind.Number || !mnh.TryGetDouble(out var mnv)
                    || mnv < 0 || mnv > 5000))
                return $"bands[{bi}].minHeight must be a number from 0 to 5000 (mm).";
            // Each layout flag must be a real JSON boolean. The first flag that is not decides the
            // message.
            foreach (var flag in new[] { "printAtBottom", "pageBreakBefore", "pageBreakAfter",
                                         "repeatOnEveryPage", "differentFirstPage" })
                if (b.TryGetProperty(flag, out var fg)
                    && fg.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return $"bands[{bi}].{flag} must be a boolean.";
            if (b.TryGetProperty("elements", out var els))
            {
                if (els.ValueKind != JsonValueKind.Array) return $"bands[{bi}].elements must be an array.";
                var ei = 0;
                foreach (var el in els.EnumerateArray())
                {
                    // ValidateElement receives both indexes so its messages can name the band and
                    // the element. The first element it rejects ends the whole layout check.
                    var reason = ValidateElement(el, bi, ei);
                    if (reason != null) return reason;
                    ei++;
                }
            }
            bi++;
        }
        return null;
    }

    /// <summary>
    /// Read-only diagnostic for a PDF background — the page count and the chosen page's size in millimetres.
    /// </summary>
    public static IResult InspectPdfAsync(InspectPdfRequest req)
    {
        // The data string is trimmed before decoding, and a null Data is passed on as null. When
        // FromDataUri yields nothing, the result carries a failure flag and a prompt instead of an
        // error status.
        var bytes = PdfLetterhead.FromDataUri(req.Data?.Trim());
        if (bytes == null)
            return Results.Ok(new InspectPdfResult(false, "Choose a PDF file.", 0, 0, 0));
        // Page numbers below 1, and a missing page, all become page 1. For example, 0, -3 and null
        // each load the first page.
        var page = Math.Max(1, req.Page ?? 1);
        // When Load returns null, the reason it wrote to why is passed back unchanged with zero
        // counts and sizes.
        var form = PdfLetterhead.Load(bytes, page, out var why);
        // Both outcomes answer 200 OK, and the first constructor argument tells success from
        // failure. Points become millimetres as pt / 72 × 25.4, rounded to one decimal: 595.28 ×
        // 841.89 pt gives 210.0 × 297.0 mm.
        return Results.Ok(form == null
            ? new InspectPdfResult(false, why, 0, 0, 0)
            : new InspectPdfResult(
                true, null, form.PageCount,
                Math.Round(form.WidthPt / 72.0 * 25.4, 1),
                Math.Round(form.HeightPt / 72.0 * 25.4, 1)));
    }

    /// <summary>Deep check of the <c>formatOptions</c> of a template value.</summary>
    private static string? BadFormatOptions(JsonElement parent, string at)
    {
        // A template value without formatOptions passes at once.
        if (!parent.TryGetProperty("formatOptions", out var fo)) return null;
        if (fo.ValueKind != JsonValueKind.Object) return $"{at}.formatOptions must be an object.";
        // An explicit null for decimals is accepted and skips the range check.
        if (fo.TryGetProperty("decimals", out var dc) && dc.ValueKind != JsonValueKind.Null)
        {
            if (dc.ValueKind != JsonValueKind.Number) return $"{at}.formatOptions.decimals must be a number.";
            var dd = dc.GetDouble();
            // The value must be a whole number from 0 to 4 inclusive. 2 and 2.0 pass because Floor
            // leaves them unchanged, 2.5 fails, and 5 fails the upper bound.
            if (dd < 0 || dd > 4 || dd != Math.Floor(dd))
                return $"{at}.formatOptions.decimals must be a whole number from 0 to 4 (money storage is numeric(18,4)).";
        }
        // The three switches share one rule: each must be a JSON boolean if it is present.
        foreach (var bflag in new[] { "grouping", "showCurrency", "includeTime" })
            if (fo.TryGetProperty(bflag, out var bv) && bv.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return $"{at}.formatOptions.{bflag} must be true or false.";
        // The same pattern is used for currencyPosition, negativeStyle and datePattern. A null
        // becomes "", which fails membership in the allowed list, and the matching is
        // case-sensitive.
        if (fo.TryGetProperty("currencyPosition", out var cp)
            && (cp.ValueKind != JsonValueKind.String || !CurrencyPositions.Contains(cp.GetString() ?? "", StringComparer.Ordinal)))
            return $"{at}.formatOptions.currencyPosition must be prefix or suffix.";
        if (fo.TryGetProperty("negativeStyle", out var ns)
            && (ns.ValueKind != JsonValueKind.String || !NegativeStyles.Contains(ns.GetString() ?? "", StringComparer.Ordinal)))
            return $"{at}.formatOptions.negativeStyle must be minus or parens.";
        if (fo.TryGetProperty("datePattern", out var dp)
            && (dp.ValueKind != JsonValueKind.String || !DatePatterns.Contains(dp.GetString() ?? "", StringComparer.Ordinal)))
            return $"{at}.formatOptions.datePattern must be company, dd/MM/yyyy, dd-MM-yyyy, dd.MM.yyyy, yyyy-MM-dd or MM/dd/yyyy.";
        return null;
    }
}
