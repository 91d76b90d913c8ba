/*
 * Turns a JSON page layout and a TemplateData source into PDF bytes by drawing on a PdfCanvas.
 * Layout measures are in millimetres; they are converted to points, with y counted up from the
 * bottom of the page. RenderAsync first fetches and decodes every image the layout refers to.
 * Render then lays out the pages in RenderCore, and runs it twice when the layout text mentions a
 * page-total keyword, so the second pass knows the page count. RenderCore sorts bands into four
 * groups and passes a page-break callback down through DrawBand to DrawElement and DrawTablePaged,
 * which call it when content would pass the flow bottom. RenderCore also sets
 * data.HideCompanyIdentity, which DrawElement later reads.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ZXing;
using ZXing.Common;
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

public static class TemplatePdf
{
    /// <summary>
    /// Points per millimetre, about 2.8346. Every layout measure is kept in mm and multiplied by
    /// this only when it is handed to the canvas.
    /// </summary>
    const double MmToPt = 72.0 / 25.4;

    /// <summary>
    /// Key for the page background image in the image map. It starts with a NUL character, while
    /// binding keys from ImageKey start with "@".
    /// </summary>
    const string PageBackgroundImageKey = "\0page-background";

    /// <summary>
    /// Upper bound on the lines WrapCell returns for one text. Long values stop after this many
    /// lines instead of growing a cell without limit.
    /// </summary>
    const int MaxWrapLines = 60;

    /// <summary>
    /// Tokens longer than this are cut before SplitToFit binary-searches them, which bounds how
    /// much text each width measurement covers.
    /// </summary>
    const int MaxTokenChars = 2000;

    /// <summary>
    /// Example: an A4 width of 210 mm becomes about 595.3 pt.
    /// </summary>
    static double Pt(double mm) => mm * MmToPt;

    /// <summary>
    /// Images are fetched and decoded before layout starts, so the synchronous Render never waits
    /// on I/O.
    /// </summary>
    public static async Task<byte[]> RenderAsync(JsonElement layout, TemplateData data, CancellationToken ct = default)
    {
        var images = await ResolveImagesAsync(layout, data, ct);
        return Render(layout, data, images);
    }

    /// <summary>
    /// When images is null, no image, stationery or page background is drawn. Image elements then
    /// fall through to DrawImage with a null image.
    /// </summary>
    public static byte[] Render(JsonElement layout, TemplateData data,
        IReadOnlyDictionary<string, EmbeddableImage?>? images = null)
    {
        // The timestamp is taken once, so both passes of a two-pass render print the same
        // generation time.
        var genAt = DateTimeOffset.Now;

        // Only layouts that seem to show a page total pay for two passes. The first pass renders
        // with a total of 1 just to count pages.
        if (LayoutUsesPageTotal(layout))
        {
            RenderCore(layout, data, images, new TemplateExpr.ExprContext(1, 1, genAt), out var pagesAfterFirstPass);
            // The second pass gets the first pass's page count, so expressions showing the total
            // print the real number. Only this canvas is built.
            var twoPass = RenderCore(layout, data, images, new TemplateExpr.ExprContext(1, pagesAfterFirstPass, genAt), out _);
            return twoPass.Build();
        }

        return RenderCore(layout, data, images, new TemplateExpr.ExprContext(1, 1, genAt), out _).Build();
    }

    /// <summary>
    /// A plain substring search over the whole raw JSON, ignoring case. Any text containing
    /// "PAGES", including a literal label, turns on the two-pass render.
    /// </summary>
    private static bool LayoutUsesPageTotal(JsonElement layout)
    {
        var raw = layout.GetRawText();
        return raw.IndexOf("PAGES", StringComparison.OrdinalIgnoreCase) >= 0
            || raw.IndexOf("TOTALPAGES", StringComparison.OrdinalIgnoreCase) >= 0
            || raw.IndexOf("PAGECOUNT", StringComparison.OrdinalIgnoreCase) >= 0
            || raw.IndexOf("PAGEOF", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Lays out every band onto a new canvas and reports how many pages it used through pageCount.
    /// Its local functions share pageIndex, mTop and the canvas, so the order of the calls below
    /// matters.
    /// </summary>
    private static PdfCanvas RenderCore(
        JsonElement layout,
        TemplateData data,
        IReadOnlyDictionary<string, EmbeddableImage?>? images,
        TemplateExpr.ExprContext baseCtx,
        out int pageCount)
    {
        var page = PageSize(layout);
        var canvas = new PdfCanvas(page.WidthPt, page.HeightPt);
        // Optional solid colour painted under everything else on each page.
        var pageBg = Hex(layout, "pageBackground");

        // The right margin is not used here. The gutter widens the left margin, and a negative
        // gutter is treated as 0.
        var (mTopBase, _, mBottom, mLeftBase) = Margins(layout);
        double mLeft = mLeftBase + Math.Max(0, Num(layout, "gutter") ?? 0);
        var stat = PageFurniture.ReadStationery(layout, data);
        // Set on the shared data object, so DrawElement skips company-identity elements for the
        // rest of this render.
        data.HideCompanyIdentity = stat.Active && stat.HideIdentity;
        EmbeddableImage? hdrImg = null, ftrImg = null;
        // These keys match the ones ResolveImagesAsync writes, including the leading space.
        images?.TryGetValue(" stationery-header", out hdrImg);
        images?.TryGetValue(" stationery-footer", out ftrImg);
        // When stationery is active and has a header image, the height comes from ImageHeightMm
        // using the header setting, the image and the page width in mm. Otherwise HeaderMm
        // reserves that space, and inactive stationery reserves none.
        double hdrMm = !stat.Active ? 0 : stat.HasHeader ? PageFurniture.ImageHeightMm(stat.HeaderMm, hdrImg, page.WidthPt / MmToPt) : stat.HeaderMm;
        double ftrMm = !stat.Active ? 0 : stat.HasFooter ? PageFurniture.ImageHeightMm(stat.FooterMm, ftrImg, page.WidthPt / MmToPt) : stat.FooterMm;
        // The header repeats on every page unless HeaderPages is exactly "first".
        bool hdrAllPages = stat.HeaderPages != "first";

        // The top margin of page p is the larger of the base margin and the header height plus 2
        // mm. Example: base 10 mm with a 30 mm header on every page gives 32 mm.
        double mTopOf(int p) => Math.Max(mTopBase, (hdrMm > 0 && (p == 0 || hdrAllPages) ? hdrMm + 2 : 0));
        double mTop = mTopOf(0);
        var bgSettings = PageFurniture.ReadBackground(layout);
        var wmPages = PageFurniture.WatermarkPages(layout);

        // Lowest y in mm that content may reach. It leaves room for the larger of the bottom
        // margin and the footer image plus 2 mm. Example: an A4 height of 297 mm, a 10 mm margin
        // and a 20 mm footer give 275 mm.
        double contentBottomMm = page.HeightPt / MmToPt - Math.Max(mBottom, ftrMm > 0 ? ftrMm + 2 : 0);

        var allBands = new List<JsonElement>();
        if (layout.TryGetProperty("bands", out var bandsEl) && bandsEl.ValueKind == JsonValueKind.Array)
            allBands.AddRange(bandsEl.EnumerateArray());

        // The two flags split the bands into four disjoint lists: repeated at the top, repeated as
        // running footers, pinned once at the bottom, and normal flow. Each band lands in exactly
        // one list.
        var topRepeat = allBands.Where(b => Bool(b, "repeatOnEveryPage") == true
                                            && Bool(b, "printAtBottom") != true).ToList();
        var runningFooter = allBands.Where(b => Bool(b, "repeatOnEveryPage") == true
                                                && Bool(b, "printAtBottom") == true).ToList();
        var bottomPinned = allBands.Where(b => Bool(b, "printAtBottom") == true
                                               && Bool(b, "repeatOnEveryPage") != true).ToList();
        var flow = allBands.Where(b => Bool(b, "repeatOnEveryPage") != true
                                       && Bool(b, "printAtBottom") != true).ToList();

        // Running footers sit directly above contentBottomMm, so flowing content must stop this
        // much higher.
        double runningFooterH = runningFooter.Sum(b => Num(b, "height")
            ?? DefaultBandMm(Str(b, "kind") ?? "footer"));
        double flowBottomMm = contentBottomMm - runningFooterH;

        // Zero-based index of the page being drawn, shared by every closure below. Ctx turns it
        // into a one-based page number for expressions.
        int pageIndex = 0;

        TemplateExpr.ExprContext Ctx() => baseCtx with { Page = pageIndex + 1 };

        // Stacks the running footers upward from the flow bottom. The band limit is
        // double.MaxValue and the break callback returns the current top, so a footer is not moved
        // to a new page for lack of room.
        void DrawRunningFooters()
        {
            double t = contentBottomMm - runningFooterH;
            foreach (var b in runningFooter)
                t += DrawBand(canvas, b, t, mLeft, page, data, images, double.MaxValue, () => t, Ctx());
        }

        // Paints one page's furniture in stacking order: fill, background image, stationery header
        // and footer, watermark. It then draws the top bands and running footers, and returns the
        // y where flowing content may start.
        double StartPage()
        {
            // Recomputed on every page because the stationery header may reserve space only on the
            // first page.
            mTop = mTopOf(pageIndex);
            if (pageBg != null) canvas.FillRect(0, 0, page.WidthPt, page.HeightPt, pageBg.Value);
            if (images != null && images.TryGetValue(PageBackgroundImageKey, out var bg)
                && bg != null && PageFurniture.AppliesTo(bgSettings.Pages, pageIndex))
                PageFurniture.DrawBackground(canvas, page.WidthPt, page.HeightPt, bgSettings, bg);
            if (hdrImg != null && stat.HasHeader && (pageIndex == 0 || hdrAllPages))
                PageFurniture.DrawStationeryImage(canvas, hdrImg, page.WidthPt, page.HeightPt, hdrMm, true);
            if (ftrImg != null && stat.HasFooter)
                PageFurniture.DrawStationeryImage(canvas, ftrImg, page.WidthPt, page.HeightPt, ftrMm, false);
            if (wmPages != null && PageFurniture.AppliesTo(wmPages, pageIndex))
                PageFurniture.DrawWatermark(canvas, layout, page.WidthPt, page.HeightPt);
            double t = mTop;
            foreach (var b in topRepeat)
            {
                // Bands flagged differentFirstPage are left off page 1 and repeat from page 2
                // onward.
                if (pageIndex == 0 && Bool(b, "differentFirstPage") == true) continue;
                // Top bands never start a page themselves: their break callback only returns the
                // current top, so a repeating band that does not fit is drawn clipped.
                t += DrawBand(canvas, b, t, mLeft, page, data, images, flowBottomMm, () => t, Ctx());
            }
            DrawRunningFooters();
            return t;
        }

        // The break callback handed to flowing content. It advances the shared index before the
        // canvas opens a page, so StartPage sees the new page number.
        double NewPage()
        {
            pageIndex++;
            canvas.NewPage();
            return StartPage();
        }

        // Estimates how much space follows this band: the flow bands after it up to the next
        // forced page break. If no break comes first, it adds the bottom-pinned bands too.
        // DrawBand passes this to its first table, so the last row is not left stranded above
        // content that cannot fit.
        double flowAdvance(JsonElement band)
        {
            int idx = flow.IndexOf(band);
            // A band not found in flow reserves nothing.
            if (idx < 0) return 0;
            double est = 0;
            for (int j = idx + 1; j < flow.Count; j++)
            {
                if (Bool(flow[j], "pageBreakBefore") == true) return est;
                est += EstimateBandMm(flow[j], data);
                if (Bool(flow[j], "pageBreakAfter") == true) return est;
            }
            return est + bottomPinned.Sum(b => Num(b, "height")
                ?? DefaultBandMm(Str(b, "kind") ?? "footer"));
        }

        double topMm = StartPage();
        bool prevForcedBreak = false;
        foreach (var band in flow)
        {
            // A forced break is honoured only when topMm has moved past this page's top margin, so
            // a break never yields a page with no flow content.
            if (prevForcedBreak || Bool(band, "pageBreakBefore") == true)
            {
                if (topMm > mTop + 0.01) topMm = NewPage();
            }

            prevForcedBreak = false;
            // DrawBand returns the distance from the old top to just below the band. Adding it
            // keeps topMm right even when the band moved to a new page.
            topMm += DrawBand(canvas, band, topMm, mLeft, page, data, images,
                              flowBottomMm, NewPage, Ctx(), flowAdvance(band));

            if (Bool(band, "pageBreakAfter") == true) prevForcedBreak = true;
        }

        if (bottomPinned.Count > 0)
        {
            double totalH = bottomPinned.Sum(b => Num(b, "height") ?? DefaultBandMm(Str(b, "kind") ?? "footer"));
            // Pinned bands are kept together. If their total height no longer fits below the flow,
            // they all move to a new page.
            if (topMm + totalH > flowBottomMm) topMm = NewPage();
            // The pinned stack is placed so its last band ends exactly at the flow bottom, not
            // directly after the flow.
            double t = flowBottomMm - totalH;
            foreach (var b in bottomPinned)
                t += DrawBand(canvas, b, t, mLeft, page, data, images, flowBottomMm, NewPage, Ctx());
        }

        // pageIndex is zero-based, so the page count is one more.
        pageCount = pageIndex + 1;
        return canvas;
    }

    /// <summary>
    /// Rough height of a flow band, used only by flowAdvance. For a band with a table, the first
    /// table element decides the result from its row count. Example: 9 pt gives rows of about 5.375
    /// mm, so 10 rows without groupBy give (10+1+0+1)×5.375 = 64.5 mm.
    /// </summary>
    static double EstimateBandMm(JsonElement band, TemplateData data)
    {
        if (band.TryGetProperty("elements", out var elsEst) && elsEst.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in elsEst.EnumerateArray())
            {
                if (Str(e, "kind") != "table") continue;
                double fontPt = NumIn(e, "font", "size") ?? 9;
                double rowMm = PtToMm(fontPt) + 2.2;
                int rows = data.TableRows(Str(e, "binding")).Count;
                bool gbE = Str(e, "groupBy") is { Length: > 0 };
                // With groupBy, up to four groups are guessed, each adding a header row and a
                // subtotal row.
                int subRows = gbE ? Math.Min(rows, 4) * 2  : 0;
                return (rows + 1 + subRows + 1) * rowMm;
            }
        }
        return Num(band, "height") ?? DefaultBandMm(Str(band, "kind") ?? "footer");
    }

    /// <summary>
    /// Draws one band with its top at topMm and returns how far the caller's y should advance,
    /// which can include page breaks. The value is measured from the original topMm, so after a
    /// break it equals newTop + height − oldTop.
    /// </summary>
    static double DrawBand(PdfCanvas c, JsonElement band, double topMm,
                              double marginLeftMm, Page page, TemplateData data,
                              IReadOnlyDictionary<string, EmbeddableImage?>? images,
                              double contentBottomMm, Func<double> nextPage,
                              TemplateExpr.ExprContext ctx, double tailMm = 0)
    {
        string kind = Str(band, "kind") ?? "footer";
        double heightMm = Num(band, "height") ?? DefaultBandMm(kind);

        // A hidden band takes no space at all.
        if (Str(band, "visibleWhen") is { Length: > 0 } bandVis
            && !TemplateExpr.EvalTruthy(bandVis, data, ctx))
            return 0;

        // Only visible table elements are collected. Their presence decides whether the band keeps
        // a fixed height or grows with its rows.
        var tables = new List<JsonElement>();
        if (band.TryGetProperty("elements", out var elsEarly)
            && elsEarly.ValueKind == JsonValueKind.Array)
            foreach (var e in elsEarly.EnumerateArray())
                if (Str(e, "kind") == "table"
                    && (Str(e, "visibleWhen") is not { Length: > 0 } tv
                        || TemplateExpr.EvalTruthy(tv, data, ctx)))
                    tables.Add(e);

        if (tables.Count == 0)
        {
            double startTopMm = topMm;
            // A fixed-height band that would cross the bottom moves whole to the next page. A band
            // at y 0 is drawn where it is.
            if (topMm + heightMm > contentBottomMm + 0.01 && topMm > 0) topMm = nextPage();
            if (Hex(band, "fillColor") is { } fill)
                c.FillRect(0, page.HeightPt - Pt(topMm + heightMm), page.WidthPt, Pt(heightMm), fill);
            if (band.TryGetProperty("elements", out var els) && els.ValueKind == JsonValueKind.Array)
                foreach (var el in els.EnumerateArray())
                    DrawElement(c, el, topMm, marginLeftMm, page, data, images, ctx);
            // Example: a 20 mm band at 270 mm with a 275 mm bottom moves to a page starting at 40
            // mm. It returns 40+20−270 = −210, so the caller's 270 becomes 60.
            return topMm + heightMm - startTopMm;
        }

        // In a table band, the fill and the non-table elements use the band's nominal height at
        // its first page position. Only the tables flow across pages.
        if (Hex(band, "fillColor") is { } bandFill)
            c.FillRect(0, page.HeightPt - Pt(topMm + heightMm), page.WidthPt, Pt(heightMm), bandFill);
        foreach (var el in band.GetProperty("elements").EnumerateArray())
            if (Str(el, "kind") != "table")
                DrawElement(c, el, topMm, marginLeftMm, page, data, images, ctx);

        // Only the first table receives the tail reserve. Each later table starts where the
        // previous one ended, plus its own y offset.
        JsonElement? tableEl = tables[0];
        double tableTop0 = topMm + (Num(tableEl.Value, "y") ?? 0);
        double endMm = DrawTablePaged(c, tableEl.Value, tableTop0, marginLeftMm, page, data,
                                      contentBottomMm, nextPage, ctx, tailMm);
        for (int k = 1; k < tables.Count; k++)
            endMm = DrawTablePaged(c, tables[k], endMm + (Num(tables[k], "y") ?? 0), marginLeftMm, page, data,
                                   contentBottomMm, nextPage, ctx, 0);
        return endMm - topMm;
    }

    /// <summary>
    /// Draws one element relative to its band's top and returns the element's bottom offset within
    /// the band (y plus its height). Hidden elements return only y.
    /// </summary>
    static double DrawElement(PdfCanvas c, JsonElement el, double bandTopMm, double marginLeftMm,
                              Page page, TemplateData data,
                              IReadOnlyDictionary<string, EmbeddableImage?>? images,
                              TemplateExpr.ExprContext ctx)
    {
        // Elements marked as company identity are skipped while stationery hides the identity.
        if (data.HideCompanyIdentity && PageFurniture.IsCompanyIdentity(el))
            return Num(el, "y") ?? 0;

        string kind = Str(el, "kind") ?? "text";

        if (Str(el, "visibleWhen") is { Length: > 0 } vis
            && !TemplateExpr.EvalTruthy(vis, data, ctx))
            return Num(el, "y") ?? 0;

        // Conditional rules produce a changed copy of the element. Every property read below this
        // line sees the rule result.
        if (el.TryGetProperty("rules", out var rulesEl) && rulesEl.ValueKind == JsonValueKind.Array)
            el = ConditionalFormat.Apply(el, rulesEl, data, ctx);

        // Defaults: x 0 and width 40 mm. Height stays null when absent, because text decides its
        // own line height.
        double x = (Num(el, "x") ?? 0) + marginLeftMm;
        double y = Num(el, "y") ?? 0;
        double w = Num(el, "w") ?? 40;
        double? h = Num(el, "h");
        double absTopMm = bandTopMm + y;

        switch (kind)
        {
            case "line":
            {
                Rgb col = Hex(BorderOf(el), "color") ?? Hex(el, "textColor") ?? Rgb.Black;
                // Widths are in mm and converted to points, at least 0.35 pt. The 0.26 mm default
                // is about 0.74 pt.
                double lw = Math.Max(0.35, (Num(BorderOf(el), "width") ?? 0.26) * MmToPt);
                double yp = page.HeightPt - Pt(absTopMm);
                c.StrokeLine(Pt(x), yp, Pt(x + w), yp, col, lw, DashOf(BorderOf(el), lw));
                return y + 1;
            }
            case "box":
            {
                double bh = h ?? 10;
                DrawFillAndBorder(c, el, x, absTopMm, w, bh, page, defaultFullBorder: true);
                return y + bh;
            }
            case "table":
                // A table placed as an element has no bottom limit, and its break callback returns
                // its own top, so it does not paginate for lack of room.
                return DrawTablePaged(c, el, absTopMm, marginLeftMm, page, data,
                                      double.MaxValue, () => absTopMm, ctx) - bandTopMm;
                    case "image":
                        {
                            double ih = h ?? 15;
                            string? key = ImageKey(el);
                            // With hideWhenBlank, a binding that resolves to blank text, or a
                            // blank literal source, reserves the image's space but draws nothing.
                            if (Bool(el, "hideWhenBlank") == true)
                            {
                                string? candidate = key is { } k && k.StartsWith("@", StringComparison.Ordinal)
                                    ? data.Resolve(k[1..])?.ToString()
                                    : key;
                                if (string.IsNullOrWhiteSpace(candidate)) return y + ih;
                            }
                            if (Hex(el, "fillColor") is { } iFill)
                                c.FillRect(Pt(x), page.HeightPt - Pt(absTopMm + ih), Pt(w), Pt(ih), iFill);
                            var img = key != null && images != null && images.TryGetValue(key, out var im) ? im : null;
                            if (img != null)
                            {
                                var fit = Str(el, "fit");
                                // With any fit value, the image is scaled to fit inside w×h while
                                // keeping its aspect ratio. "right" and "center" shift it
                                // horizontally, and "center" also centres it vertically. Example:
                                // a 200×100 image in a 40×15 mm box scales by 0.15 to 30×15 mm;
                                // centred, it starts at x+5.
                                if (fit is { Length: > 0 } && img.Width > 0 && img.Height > 0)
                                {
                                    double scale = Math.Min(w / img.Width, ih / img.Height);
                                    double iw = img.Width * scale, ih2 = img.Height * scale;
                                    double ix = fit switch { "right" => x + w - iw, "center" => x + (w - iw) / 2, _ => x };
                                    double iy = fit == "center" ? absTopMm + (ih - ih2) / 2 : absTopMm;
                                    c.DrawImage(Pt(ix), page.HeightPt - Pt(iy + ih2), Pt(iw), Pt(ih2), img);
                                    return y + ih;
                                }
                            }
                            // With no fit, or an image with no size, the image is stretched to
                            // fill the whole box.
                            c.DrawImage(Pt(x), page.HeightPt - Pt(absTopMm + ih), Pt(w), Pt(ih), img);
                            return y + ih;
                        }
                    case "barcode":
                        {
                            double bh = h ?? 12;
                            // When no barcode can be drawn, the box outline is drawn in its place
                            // so the position stays visible.
                            if (!TryDrawBarcode(c, el, data, ctx, x, absTopMm, w, bh, page))
                                DrawFillAndBorder(c, el, x, absTopMm, w, bh, page, defaultFullBorder: true);
                            return y + bh;
                        }
        }

        // Text height defaults to the font size times 1.4, turned into mm.
        double lineH = h ?? LineHeightMm(el);

        // A blank bound field with hideWhenBlank reserves its height and draws neither fill,
        // border nor text.
        if (kind == "field" && Bool(el, "hideWhenBlank") == true
            && Str(el, "binding") is { Length: > 0 } hideBind
            && FormatValue(data.Resolve(hideBind), Str(el, "format"), data.MoneyDecimals).Length == 0)
            return y + lineH;

        DrawFillAndBorder(c, el, x, absTopMm, w, lineH, page, defaultFullBorder: false);

        string text = ResolveText(el, data, ctx);
        if (text.Length > 0)
        {
            Rgb col = Hex(el, "textColor") ?? Rgb.Black;
            // A top-level fontSize overrides font.size, which defaults to 10 pt. Text is bold when
            // font.weight is 600 or more.
            double sizePt = Num(el, "fontSize") ?? NumIn(el, "font", "size") ?? 10;
            double bodyW = w;
            bool bodyBold = (NumIn(el, "font", "weight") ?? 400) >= 600;
            string align = Str(el, "align") ?? "left";
            // Padding is applied on the left and top and taken twice off the usable width.
            double padL = Num(el, "padding") ?? 0;
            double ascentMm = PtToMm(sizePt);

            // With an explicit height, text that wraps to several lines is clipped to the lines
            // that fit. Example: at 10 pt a line step is 12.5 pt ≈ 4.41 mm, so h = 10 gives
            // floor(2.27+0.15) = 2 lines.
            if (h is { } boxH && (kind is "text" or "field"))
            {
                bool rtl = Bool(el, "rtl") == true;
                var wrapped = WrapCell(c, text, bodyW - 2 * padL, sizePt, rtl);
                if (wrapped.Count > 1)
                {
                    double dy = PtToMm(sizePt * 1.25);
                    int cap = Math.Max(1, (int)Math.Floor(h.Value / dy + 0.15));
                    bool pr = BidiText.IsRtlParagraph(text, rtl);
                    for (int ln = 0; ln < Math.Min(wrapped.Count, cap); ln++)
                        c.Text(Pt(x + padL), page.HeightPt - Pt(absTopMm + padL + ascentMm * 0.8 + ln * dy), Pt(bodyW - 2 * padL),
                               wrapped[ln], sizePt, col, bodyBold, align, pr, wrap: false);
                    return y + lineH;
                }
            }

            // The baseline sits below the box top by a fraction of the font's size in mm, picked
            // by valign. Top uses 0.8 of it, below the padding.
            double baselineAbsMm = (Str(el, "valign") ?? "top") switch
            {
                "middle" => absTopMm + lineH / 2 + ascentMm * 0.32,
                "bottom" => absTopMm + lineH - padL - ascentMm * 0.25,
                _ => absTopMm + padL + ascentMm * 0.8
            };

            {
                bool pdfTextRtl = Bool(el, "rtl") == true;
                double innerW = bodyW - 2 * padL;
                double textWMm = PtToMm(c.TextWidthPt(text, sizePt, false, false, true) * (bodyBold ? 1.05 : 1.0));
                // Manual wrapping starts only for explicit newlines, or when the text is wider
                // than its box and would also run to within 3 mm of the page's right edge. Text
                // that overflows its box but stays on the page is drawn on one line.
                bool pdfTextDrift = x + padL + textWMm > PtToMm(page.WidthPt) - 3;
                bool needsWrap = text.Contains('\n') || (textWMm > innerW + 0.01 && pdfTextDrift);
                // Boxes narrower than 3 mm are never wrapped by hand.
                if (!needsWrap || innerW < 3)
                    c.Text(Pt(x + padL), page.HeightPt - Pt(baselineAbsMm), Pt(bodyW - 2 * padL), text,
                        sizePt, col, bodyBold, align,
                        pdfTextRtl, wrap: true);
                else
                {
                    // WrapCell subtracts 2 mm itself, so 2 is added back. For bold text, 5% of the
                    // width is taken off because bold glyphs measure wider than the regular width
                    // used by WrapCell.
                    var wrapped = WrapCell(c, text, innerW + 2 - (bodyBold ? innerW * 0.05 : 0), sizePt);
                    double dy = PtToMm(sizePt * 1.25);
                    var valign = Str(el, "valign") ?? "top";
                    // Middle and bottom alignment move the first baseline up so the whole wrapped
                    // block keeps the chosen alignment.
                    double offset = valign switch { "middle" => (wrapped.Count - 1) * dy / 2, "bottom" => (wrapped.Count - 1) * dy, _ => 0.0 };
                    for (int ln = 0; ln < wrapped.Count; ln++)
                        c.Text(Pt(x + padL), page.HeightPt - Pt(baselineAbsMm - offset + ln * dy), Pt(innerW),
                            wrapped[ln], sizePt, col, bodyBold, align, pdfTextRtl, wrap: true);
                }

                // A non-empty textAr string is drawn right-to-left one line step below the main
                // text's first baseline, inside the same box.
                if (kind == "text" && Str(el, "textAr") is { Length: > 0 } translit)
                    c.Text(Pt(x + padL), page.HeightPt - Pt(baselineAbsMm + PtToMm(sizePt * 1.25)), Pt(bodyW - 2 * padL),
                           translit, sizePt, col, bodyBold, align,
                           true, wrap: true);
            }
        }

        return y + lineH;
    }

    /// <summary>
    /// Returns false when nothing was drawn: the payload is blank, the matrix is empty, or encoding
    /// threw.
    /// </summary>
    static bool TryDrawBarcode(PdfCanvas c, JsonElement el, TemplateData data, TemplateExpr.ExprContext ctx,
        double xMm, double topMm, double wMm, double hMm, Page page)
    {
        string payload = ResolveText(el, data, ctx);
        if (string.IsNullOrWhiteSpace(payload)) return false;
        // Unknown or missing type names fall back to Code 128.
        string typeName = (Str(el, "barcodeType") ?? "CODE128").ToUpperInvariant();
        BarcodeFormat format = typeName switch
        {
            "QR" => BarcodeFormat.QR_CODE,
            "EAN13" => BarcodeFormat.EAN_13,
            "EAN8" => BarcodeFormat.EAN_8,
            "CODE39" => BarcodeFormat.CODE_39,
            "UPCA" => BarcodeFormat.UPC_A,
            "UPCE" => BarcodeFormat.UPC_E,
            "DATAMATRIX" => BarcodeFormat.DATA_MATRIX,
            _ => BarcodeFormat.CODE_128
        };
        bool square = format == BarcodeFormat.QR_CODE || format == BarcodeFormat.DATA_MATRIX;
        try
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = format,
                Options = new EncodingOptions { Margin = square ? 1 : 6, Height = square ? 0 : 1, Width = 0, PureBarcode = true }
            };
            var matrix = writer.Encode(payload);
            int cols = matrix.Width, rows = matrix.Height;
            if (cols <= 0 || rows <= 0) return false;
            double cellW = wMm / cols, cellH = hMm / rows;
            double offX = 0, offY = 0;
            if (square)
            {
                // Square codes keep square modules and are centred in the box. Example: a 23×23
                // matrix in 30×20 mm uses 20/23 ≈ 0.87 mm modules, offset 5 mm from the left.
                cellW = cellH = Math.Min(cellW, cellH);
                offX = (wMm - cellW * cols) / 2;
                offY = (hMm - cellH * rows) / 2;
            }
            for (int r = 0; r < rows; r++)
            for (int cIdx = 0; cIdx < cols; cIdx++)
                if (matrix[cIdx, r])
                    c.FillRect(Pt(xMm + offX + cIdx * cellW), page.HeightPt - Pt(topMm + offY + (r + 1) * cellH),
                               Pt(cellW), Pt(cellH), Rgb.Black);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Paints an optional fill, then whichever border sides the element's border object turns on,
    /// using its colour, width and dash style.
    /// </summary>
    static void DrawFillAndBorder(PdfCanvas c, JsonElement el, double xMm, double topMm, double wMm, double hMm,
                                  Page page, bool defaultFullBorder)
    {
        double yBottom = page.HeightPt - Pt(topMm + hMm);
        if (Hex(el, "fillColor") is { } fill) c.FillRect(Pt(xMm), yBottom, Pt(wMm), Pt(hMm), fill);

        var border = BorderOf(el);
        Rgb bCol = Hex(border, "color") ?? Rgb.Black;
        double bW = Math.Max(0.35, (Num(border, "width") ?? 0.26) * MmToPt);
        double left = Pt(xMm), right = Pt(xMm + wMm), bottom = yBottom, top = yBottom + Pt(hMm);

        bool t = Bool(border, "top") == true, r = Bool(border, "right") == true;
        bool bo = Bool(border, "bottom") == true, l = Bool(border, "left") == true;
        // Boxes and barcodes with no sides chosen get all four sides. Text elements get none.
        if (!(t || r || bo || l) && defaultFullBorder) t = r = bo = l = true;
        if (!(t || r || bo || l)) return;

        double[]? dash = DashOf(border, bW);
        if (t) c.StrokeLine(left, top, right, top, bCol, bW, dash);
        if (bo) c.StrokeLine(left, bottom, right, bottom, bCol, bW, dash);
        if (l) c.StrokeLine(left, bottom, left, top, bCol, bW, dash);
        if (r) c.StrokeLine(right, bottom, right, top, bCol, bW, dash);
    }

    /// <summary>
    /// Dash lengths scale with the line width but have a floor. Example: a 0.74 pt line gives a
    /// 2.95 pt dash and a 2.21 pt gap when dashed.
    /// </summary>
    static double[]? DashOf(JsonElement styled, double widthPt) => Str(styled, "style") switch
    {
        "dashed" => new[] { Math.Max(1.6, widthPt * 4), Math.Max(1.2, widthPt * 3) },
        "dotted" => new[] { widthPt, Math.Max(1.0, widthPt * 2.4) },
        _ => null
    };

    /// <summary>
    /// Draws a bound table from topMm and returns the y just below its last row. Room is checked
    /// before every row, header, group and summary. On overflow it calls nextPage and repeats the
    /// header, plus carry rows and the open group label when those apply.
    /// </summary>
    static double DrawTablePaged(PdfCanvas c, JsonElement el, double topMm, double marginLeftMm,
                                 Page page, TemplateData data, double contentBottomMm, Func<double> nextPage,
                                 TemplateExpr.ExprContext ctx, double tailReserveMm = 0)
    {
        double xMm = (Num(el, "x") ?? 0) + marginLeftMm;
        // Without an explicit width, the table reaches to 5 mm before the page's right edge.
        double wMm = Num(el, "w") ?? (page.WidthPt / MmToPt - xMm - 5);
        var cols = el.TryGetProperty("columns", out var colsEl) && colsEl.ValueKind == JsonValueKind.Array
            ? colsEl.EnumerateArray().ToList()
            : new List<JsonElement>();
        // A table with no columns draws nothing and takes 6 mm.
        if (cols.Count == 0) return topMm + 6;

        // Rows are filtered and sorted first. tableData exposes those rows as the current lines,
        // so summaries aggregate only what is shown.
        var rows = ConditionalFormat.FilterAndSort(el, data.TableRows(Str(el, "binding")), data, ctx);
        var tableData = data.WithCurrentRows(rows);
        JsonElement? rowRules = el.TryGetProperty("rowRules", out var rrEl) && rrEl.ValueKind == JsonValueKind.Array ? rrEl : null;
        Rgb gridColor = Hex(BorderOf(el), "color") ?? Hex(el, "textColor") ?? Rgb.Black;
        double gridW = Math.Max(0.35, (Num(BorderOf(el), "width") ?? 0.26) * MmToPt);
        var tableHeaderFill = Hex(el, "headerFillColor");
        var tableHeaderText = Hex(el, "headerTextColor") ?? Hex(el, "textColor") ?? Rgb.Black;
        double size = NumIn(el, "font", "size") ?? 9;
        // Row height is the font size in mm plus 2.2 mm. Each wrapped line adds 1.18 times the
        // font size.
        double rowH = PtToMm(size) + 2.2;
        double lineStepMm = PtToMm(size) * 1.18;

        // Column widths are scaled so they add up to the table width. Example: widths 20 and 30 in
        // a 100 mm table become 40 and 60.
        double[] widths = cols.Select(cc => Num(cc, "w") ?? (wMm / cols.Count)).ToArray();
        double total = widths.Sum();
        if (total > 0) for (int i = 0; i < widths.Length; i++) widths[i] = widths[i] / total * wMm;

        static Cell headerCell(JsonElement cc, Rgb? tableFill, Rgb tableText)
        {
            string name = Str(cc, "header") ?? Str(cc, "binding") ?? "";
            var fallFill = Hex(cc, "headerFillColor") ?? tableFill;
            var fallText = Hex(cc, "headerTextColor") ?? tableText;
            return new Cell(name, fallFill, fallText, Str(cc, "align") ?? "left", true);
        }

        // columnsAcross is clamped to 1..4. Each copy of the column set gets a fraction of every
        // width, and headers repeat across the copies.
        int across = (int)Math.Clamp(Num(el, "columnsAcross") ?? 1, 1, 4);
        if (across > 1)
            for (int i = 0; i < widths.Length; i++) widths[i] /= across;
        double[] fullWidths = across == 1 ? widths : Enumerable.Repeat(widths, across).SelectMany(x => x).ToArray();

        var headerAll = cols.Select(cc => headerCell(cc, tableHeaderFill, tableHeaderText)).ToList();
        var headerCols = across == 1 ? headerAll : Enumerable.Repeat(headerAll, across).SelectMany(x => x).ToList();

        double y = topMm;
        bool hasSummaryRow = cols.Any(HasSummary);

        string? openGroup = null;
        bool openGroupRtl = false;
        // After a page break inside a group, the group label is repeated with " (cont.)" under the
        // header, forced so it cannot trigger another break.
        void DrawHeader()
        {
            DrawRow(c, xMm, y, fullWidths, rowH, page, gridColor, gridW, headerCols, size);
            y += rowH;
            if (openGroup is not null) DrawGroupHeader(openGroup + " (cont.)", openGroupRtl, force: true);
        }

        // Rows drawn so far, in order. Carried-forward totals are summed from this list.
        var rowsSoFar = new List<IReadOnlyDictionary<string, object>>();

        // Carry rows appear only when carryForward is set and at least one column sums.
        bool carry = Bool(el, "carryForward") == true
                     && cols.Any(cc => string.Equals(Str(cc, "summary"), "sum", StringComparison.OrdinalIgnoreCase));

        // Sum columns show the running total of rowsSoFar. The label goes in the first column when
        // that column does not sum.
        void DrawCarryForwardRow(string label)
        {
            var scope = SubData(tableData, rowsSoFar);
            bool first = true;
            var cells = cols.Select(cc =>
            {
                string v = Str(cc, "summary")?.ToLowerInvariant() switch
                {
                    "sum" => ColumnAggregate(cc, "sum", scope, ctx),
                    _ => first ? label : ""
                };
                first = false;
                var fill = Hex(cc, "fillColor");
                var text = Hex(cc, "textColor") ?? Rgb.Black;
                return new Cell(v, fill, text, Str(cc, "align") ?? "left", true);
            }).ToList();
            DrawRow(c, xMm, y, widths, rowH, page, gridColor, gridW, cells, size);
            y += rowH;
        }

        // Ends the page with the carried total, opens the next page, then repeats the header and
        // the brought-forward total.
        void BreakToNextPage()
        {
            if (carry && rowsSoFar.Count > 0) DrawCarryForwardRow("Carried forward");
            y = nextPage();
            DrawHeader();
            if (carry && rowsSoFar.Count > 0) DrawCarryForwardRow("Brought forward");
        }

        void EnsureRoom()
        {
            // When carrying totals, a second row's height is kept free so the "Carried forward"
            // row still fits on the page.
            if (y + rowH + (carry ? rowH : 0) > contentBottomMm + 0.01) BreakToNextPage();
        }

        // Draws one summary row aggregated over scope. Columns without a summary show their
        // summaryLabel, and blank cells fill the extra across copies.
        void DrawGrandSummary(TemplateData scope)
        {
            EnsureRoom();
            var cells = cols.Select(cc =>
            {
                string v = !HasSummary(cc) ? (Str(cc, "summaryLabel") ?? "")
                         : ColumnAggregate(cc, Str(cc, "summary"), scope, ctx);
                var fill = Hex(cc, "fillColor");
                var text = Hex(cc, "textColor") ?? Rgb.Black;
                return new Cell(v, fill, text, Str(cc, "align") ?? "left", true);
            }).ToList();
            for (int k = 1; k < across; k++)
                cells.AddRange(cols.Select(cc =>
                    new Cell("", null, Rgb.Black, Str(cc, "align") ?? "left", true)));
            DrawRow(c, xMm, y, fullWidths, rowH, page, gridColor, gridW, cells, size);
            y += rowH;
        }

        void DrawGroupHeader(string label, bool rtl, bool force = false)
        {
            // An unforced group header needs room for itself, one row and, when summaries exist, a
            // subtotal row. If that room is missing it moves to a new page, unless it is at the
            // table's starting y.
            if (!force && (y + rowH * (hasSummaryRow ? 3 : 2) > contentBottomMm + 0.01) && y > topMm + 0.01)
                BreakToNextPage();
            else if (!force) EnsureRoom();
            var fill = Hex(el, "groupHeaderFillColor") ?? tableHeaderFill;
            if (fill != null)
                c.FillRect(Pt(xMm), page.HeightPt - Pt(y + rowH), Pt(wMm), Pt(rowH), fill.Value);
            c.StrokeRect(Pt(xMm), page.HeightPt - Pt(y + rowH), Pt(wMm), Pt(rowH), gridColor, gridW);
            var col = Hex(el, "groupHeaderTextColor") ?? Hex(el, "textColor") ?? Rgb.Black;
            c.Text(Pt(xMm + 1.5), page.HeightPt - Pt(y + rowH - 1.4), Pt(wMm - 3), label, size, col, true,
                   rtl ? "right" : "left", rtl, wrap: true);
            y += rowH;
        }

        DrawHeader();
        int rowNo = 0;

        // Three layouts follow: multi-column chunks, grouped rows with subtotals, or plain rows.
        // Multi-column chunks take precedence over groupBy.
        string? gField = Str(el, "groupBy");
        if (across > 1)
        {
            for (int i = 0; i < rows.Count; i += across)
                DrawRowChunkWrapped(rows.Skip(i).Take(across).ToList(), i + 1);
        }
        else if (gField is { Length: > 0 })
        {
            string? groupLabel = Str(el, "groupLabel");
            bool groupRtl = Bool(el, "groupRtl") == true;
            bool reset = Bool(el, "resetSerialPerGroup") == true;
            bool pgBreak = Bool(el, "groupPageBreak") == true;
            string? sortField = Str(el, "groupSortBy");
            // With groupSortBy, rows are sorted by that key and then gathered per group. LINQ
            // GroupBy keeps first-appearance order, so groups follow their first row's sort key.
            // Otherwise rows are ordered by group key, and OrderBy is stable.
            var ordered = (sortField is { Length: > 0 }
                ? rows.OrderBy(r => GroupSortKey(r, sortField), StringComparer.Ordinal)
                    .GroupBy(r => GroupKey(r, gField)).SelectMany(g => g)
                : rows.OrderBy(r => GroupKey(r, gField), StringComparer.Ordinal)).ToList();
            // The grand summary is on unless grandSummary is explicitly false, and only when some
            // column summarises.
            bool topLevelGrand = Bool(el, "grandSummary") != false && hasSummaryRow;
            string? currentKey = null;
            var groupRows = new List<IReadOnlyDictionary<string, object>>();
            for (int i = 0; i < ordered.Count; i++)
            {
                var row = ordered[i];
                string key = GroupKey(row, gField);
                // On a group change: close the previous group's subtotal, clear the continued
                // label, optionally start a new page, reset numbering if asked, then open the new
                // group.
                if (key != currentKey)
                {
                    if (currentKey is not null && hasSummaryRow) DrawGrandSummary(SubData(tableData, groupRows));
                    openGroup = null;
                    if (pgBreak && currentKey is not null && y > topMm + 0.01)
                    {
                        y = nextPage();
                        DrawHeader();
                    }
                    currentKey = key;
                    groupRows = new List<IReadOnlyDictionary<string, object>>();
                    if (reset) rowNo = 0;
                    string label = groupLabel is { Length: > 0 } ? $"{groupLabel} {key}" : key;
                    DrawGroupHeader(label, groupRtl, force: false);
                    openGroup = label;
                    openGroupRtl = groupRtl;
                }
                rowNo++;
                // The last row of a group must leave room for its subtotal. The very last row also
                // reserves the tail space and the grand summary row.
                bool lastOfGroup = (i == ordered.Count - 1 || GroupKey(ordered[i + 1], gField) != key);
                double extraNeeded = (lastOfGroup && hasSummaryRow ? rowH : 0)
                                     + (i == ordered.Count - 1 ? tailReserveMm + (topLevelGrand ? rowH : 0) : 0);
                DrawRowChunk([row], rowNo, extraNeeded);
                groupRows.Add(row);
            }
            if (currentKey is not null && hasSummaryRow)
                DrawGrandSummary(SubData(tableData, groupRows));
        }
        else
        {
            for (int i = 0; i < rows.Count; i++)
            {
                rowNo++;
                DrawRowChunk([rows[i]], rowNo, i == rows.Count - 1
                              ? tailReserveMm + (hasSummaryRow ? rowH : 0) : 0);
            }
        }

        if (hasSummaryRow)
        {
            // The grand summary is skipped only for grouped tables whose grandSummary is
            // explicitly false.
            bool topGrand = gField is { Length: > 0 } && Bool(el, "grandSummary") == false;
            if (!topGrand)
                DrawGrandSummary(tableData);
        }


        // Draws one logical row. Every cell is wrapped first, so the row height fits the tallest
        // cell before deciding on a page break.
        void DrawRowChunk(List<IReadOnlyDictionary<string, object>> chunk, int firstRn, double extraBelowMm = 0)
        {
            var preparedCells = new List<WrapCellSpec>(cols.Count);
            int lineCount = 1;
            for (int i = 0; i < cols.Count; i++)
            {
                var col = cols[i];
                string text = ResolveCell(col, chunk[0], firstRn, tableData, ctx);
                bool cellRtl = Bool(col, "rtl") == true;
                var wrapped = WrapCell(c, text, widths[i], size, cellRtl);
                if (wrapped.Count > lineCount) lineCount = wrapped.Count;
                var fill = Hex(col, "fillColor");
                var text2 = Hex(col, "textColor") ?? Rgb.Black;
                bool hasRules = col.TryGetProperty("rules", out var rulesEl) && rulesEl.ValueKind == JsonValueKind.Array;
                if (rowRules.HasValue || hasRules)
                {
                    var scope = RowScope(tableData, chunk[0]);
                    var cctx = ctx with { Row = firstRn };
                    // Row rules are applied before column rules, so a column rule can override
                    // colours set by a row rule.
                    if (rowRules.HasValue) ConditionalFormat.Colours(rowRules.Value, scope, cctx, ref fill, ref text2);
                    if (hasRules) ConditionalFormat.Colours(rulesEl, scope, cctx, ref fill, ref text2);
                }
                preparedCells.Add(new WrapCellSpec(wrapped, fill, text2, Str(col, "align") ?? "left", cellRtl,
                    BidiText.IsRtlParagraph(text, cellRtl)));
            }
            // Example: at 9 pt, rowH is 5.375 mm and the line step is 3.75 mm, so a cell wrapping
            // to three lines makes a 12.87 mm row.
            double thisRowH = rowH + (lineCount - 1) * lineStepMm;
            // No break happens at the table's starting y, so a row taller than the page is drawn
            // there rather than pushing blank pages.
            if (y + thisRowH + (carry ? rowH : 0) > contentBottomMm + 0.01 && y > topMm + 0.01)
                BreakToNextPage();
            else if (extraBelowMm > 0 && y + thisRowH + extraBelowMm > contentBottomMm + 0.01
                     && y > topMm + 0.01 && extraBelowMm < contentBottomMm * 0.9)
                BreakToNextPage();
            DrawWrappedRow(c, xMm, y, widths, thisRowH, page, gridColor, gridW, preparedCells, size, lineStepMm);
            y += thisRowH;
            rowsSoFar.Add(chunk[0]);
        }

        // Lays up to `across` data rows side by side in one physical row. Missing slots in the
        // last chunk get empty cells, and numbering continues with firstRn + k.
        void DrawRowChunkWrapped(List<IReadOnlyDictionary<string, object>> chunk, int firstRn)
        {
            int totalSlots = cols.Count * across;
            var preparedCells = new List<WrapCellSpec>(totalSlots);
            int lineCount = 1;
            for (int k = 0; k < across; k++)
            {
                for (int i = 0; i < cols.Count; i++)
                {
                    var col = cols[i];
                    if (k >= chunk.Count)
                    {
                        preparedCells.Add(new WrapCellSpec(new List<string> { "" }, null, Rgb.Black, "left", false, false));
                        continue;
                    }
                    string text = ResolveCell(col, chunk[k], firstRn + k, tableData, ctx);
                    var wrapped = WrapCell(c, text, widths[i], size);
                    if (wrapped.Count > lineCount) lineCount = wrapped.Count;
                    var colFill = Hex(col, "fillColor");
                    var colText = Hex(col, "textColor") ?? Rgb.Black;
                    preparedCells.Add(new WrapCellSpec(wrapped, colFill, colText, Str(col, "align") ?? "left", Bool(col, "rtl") == true));
                }
            }
            double thisRowH = rowH + (lineCount - 1) * lineStepMm;
            if (y + thisRowH > contentBottomMm + 0.01 && y > topMm + 0.01)
            {
                y = nextPage();
                DrawHeader();
            }
            DrawWrappedRow(c, xMm, y, fullWidths, thisRowH, page, gridColor, gridW, preparedCells, size, lineStepMm);
            y += thisRowH;
            rowsSoFar.AddRange(chunk);
        }

        return y;
    }

    /// <summary>
    /// Groups are compared by value formatted with 2 decimals. A missing field gives "", so such
    /// rows form one group.
    /// </summary>
    private static string GroupKey(IReadOnlyDictionary<string, object> row, string field)
        => row.TryGetValue(field, out var v) ? FormatValue(v, null, 2) : "";

    static string GroupSortKey(IReadOnlyDictionary<string, object> row, string field)
    {
        // Missing or null values sort first as "". Non-numeric values sort by their text. A
        // leading "-" sorts before digits, so negative numbers come before zero and positive ones.
        if (!row.TryGetValue(field, out var v) || v is null) return "";
        if (!TryDec(v, out var n))
            return FormatValue(v, null, 2);
        // Numbers are zero-padded to 12 integer digits, so ordinal string order matches numeric
        // order. For example, 9 becomes "000000000009", which sorts before "000000000010".
        if (n >= 0) return n.ToString("000000000000.####", CultureInfo.InvariantCulture);
        // Negative numbers complement each digit of a fixed-width magnitude, so larger magnitudes sort first.
        return "-" + new string((-n).ToString("000000000000.0000", CultureInfo.InvariantCulture)
            .Select(ch => ch is >= '0' and <= '9' ? (char)('9' - ch + '0') : ch).ToArray());
    }

    /// <summary>
    /// Same outer data, with the given rows as the lines that aggregates read.
    /// </summary>
    private static TemplateData SubData(TemplateData outer, IReadOnlyList<IReadOnlyDictionary<string, object>> rows)
        => outer.WithCurrentRows(rows);

    private static bool HasSummary(JsonElement col)
    {
        string? op = Str(col, "summary");
        return op is { Length: > 0 } && !string.Equals(op, "none", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Computes a column summary over data.Lines and formats it with the column's format. Example:
    /// values 2, 4 and 9 give avg 5 and max 9.
    /// </summary>
    private static string ColumnAggregate(JsonElement col, string kind, TemplateData data, TemplateExpr.ExprContext ctx)
    {
        // Count is the number of lines, whatever the column holds.
        if (string.Equals(kind, "count", StringComparison.OrdinalIgnoreCase))
            return data.Lines.Count.ToString(CultureInfo.InvariantCulture);

        string? binding = Str(col, "binding");
        string? formula = Str(col, "formula");
        var values = new List<decimal>();
        int r = 0;
        foreach (var row in data.Lines)
        {
            r++;
            if (formula is { Length: > 0 })
            {
                var scope = RowScope(data, row);
                // Formulas are evaluated per row with a one-based row number. Results that do not
                // parse as decimals are left out of the aggregate.
                string raw = TemplateExpr.Eval(formula, scope, ctx with { Row = r });
                if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                    values.Add(d);
            }
            else if (binding is { Length: > 0 } && row.TryGetValue(binding, out var v) && v is not null
                     && TryDec(v, out var d))
                values.Add(d);
        }

        // Avg, min and max of an empty set give 0. An unknown kind falls back to sum.
        decimal result = kind.ToLowerInvariant() switch
        {
            "sum" => values.Sum(),
            "avg" or "average" => values.Count == 0 ? 0 : values.Sum() / values.Count,
            "min" => values.Count == 0 ? 0 : values.Min(),
            "max" => values.Count == 0 ? 0 : values.Max(),
            _ => values.Sum()
        };

        return FormatValue(result, Str(col, "format"), data.MoneyDecimals, FormatOpts.From(col),
            data.Resolve("doc.currency") as string, data);
    }

    /// <summary>
    /// A formula takes precedence over a binding. A missing binding yields null, which formats as
    /// "".
    /// </summary>
    static string ResolveCell(JsonElement col, IReadOnlyDictionary<string, object> row,
                                  int rowNo, TemplateData outer, TemplateExpr.ExprContext ctx)
    {
        string? formula = Str(col, "formula");
        if (formula is { Length: > 0 })
        {
            var rowData = RowScope(outer, row);
            string evaluated = TemplateExpr.Eval(formula, rowData, ctx with { Row = rowNo });
            return FormatComputed(evaluated, Str(col, "format"), outer.MoneyDecimals, FormatOpts.From(col),
                outer.Resolve("doc.currency") as string, outer);
        }
        string binding = Str(col, "binding") ?? "";
        object? raw = row.TryGetValue(binding, out var v) ? v : null;
        return FormatValue(raw, Str(col, "format"), outer.MoneyDecimals, FormatOpts.From(col),
            outer.Resolve("doc.currency") as string, outer);
    }

    /// <summary>
    /// Copies the document root and overlays the row's fields, so row keys win over root keys of
    /// the same name.
    /// </summary>
    private static TemplateData RowScope(TemplateData outer, IReadOnlyDictionary<string, object> row)
    {
        var root = new Dictionary<string, object>(outer.Root, StringComparer.Ordinal);
        foreach (var kv in row) root[kv.Key] = kv.Value;
        return new TemplateData(root, outer.Lines, outer.Tables);
    }

    /// <summary>
    /// Formula results come back as text. Only the numeric formats parse and reformat them, and
    /// anything that does not parse is returned as is.
    /// </summary>
    private static string FormatComputed(string result, string? format, int moneyDecimals = 2,
        FormatOpts opts = default, string? currencyCode = null, TemplateData? data = null)
    {
        if ((format is "money" or "qty" or "number" or "percent")
            && decimal.TryParse(result, NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
            return FormatValue(d, format, moneyDecimals, opts, currencyCode, data);
        return result;
    }

    /// <summary>
    /// Draws single-line cells. Each text baseline sits 1.4 mm above the row bottom, inset 1 mm on
    /// each side. widths must have at least as many entries as cells.
    /// </summary>
    static void DrawRow(PdfCanvas c, double xMm, double topMm, double[] widths, double rowH,
                        Page page, Rgb gridColor, double gridW, List<Cell> cells, double size)
    {
        double x = xMm;
        double yBottom = page.HeightPt - Pt(topMm + rowH);
        for (int i = 0; i < cells.Count; i++)
        {
            double w = widths[i];
            if (cells[i].Fill is { } f) c.FillRect(Pt(x), yBottom, Pt(w), Pt(rowH), f);
            c.StrokeRect(Pt(x), yBottom, Pt(w), Pt(rowH), gridColor, gridW);
            double textMm = topMm + rowH - 1.4;
            c.Text(Pt(x + 1), page.HeightPt - Pt(textMm), Pt(w - 2), cells[i].Text, size,
                   cells[i].Colour, cells[i].Bold, cells[i].Align, false, wrap: true);
            x += w;
        }
    }
    readonly record struct Cell(string Text, Rgb? Fill, Rgb Colour, string Align, bool Bold);
    readonly record struct WrapCellSpec(List<string> Lines, Rgb? Fill, Rgb Colour, string Align,
                                        bool Rtl, bool ParagraphRtl = false);

    static void DrawWrappedRow(PdfCanvas c, double xMm, double topMm, double[] widths, double rowH,
        Page page, Rgb gridColor, double gridW, List<WrapCellSpec> cells, double size, double lineStep)
    {
        double x = xMm;
        double yBottom = page.HeightPt - Pt(topMm + rowH);
        // The first line's baseline is one font height plus 0.8 mm below the row top. Later lines
        // step down by lineStep.
        double firstTextMm = topMm + PtToMm(size) + 0.8;
        for (int i = 0; i < cells.Count; i++)
        {
            double w = widths[i];
            if (cells[i].Fill is { } f) c.FillRect(Pt(x), yBottom, Pt(w), Pt(rowH), f);
            c.StrokeRect(Pt(x), yBottom, Pt(w), Pt(rowH), gridColor, gridW);
            var lines = cells[i].Lines;
            for (int ln = 0; ln < lines.Count; ln++)
                c.Text(Pt(x + 1), page.HeightPt - Pt(firstTextMm + ln * lineStep), Pt(w - 2), lines[ln],
                    size, cells[i].Colour, false, cells[i].Align, cells[i].ParagraphRtl, wrap: false);
            x += w;
        }
    }

    /// <summary>
    /// Greedy word wrap against the width minus 2 mm of inset, never below 1 mm. Empty text gives
    /// one empty line. Each newline starts a new paragraph, so blank lines are kept. Runs of spaces
    /// collapse because empty words are dropped.
    /// </summary>
    static List<string> WrapCell(PdfCanvas c, string text, double widthMm, double sizePt, bool rtl = false)
    {
        double maxPt = Pt(Math.Max(1, widthMm - 2));
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text)) { lines.Add(""); return lines; }

        bool pr = BidiText.IsRtlParagraph(text, rtl);

        foreach (var para in text.Replace("\r", "").Split('\n'))
        {
            if (lines.Count >= MaxWrapLines) break;
            string current = "";
            foreach (var word in SplitToFit(c, para.Split(' ', StringSplitOptions.RemoveEmptyEntries), maxPt, sizePt, pr))
            {
                if (lines.Count >= MaxWrapLines) break;
                string candidate = current.Length == 0 ? word : current + " " + word;
                // The first word of a line is always taken, because SplitToFit has already cut
                // words that are too wide.
                if (current.Length == 0 || c.TextWidthPt(candidate, sizePt, pr) <= maxPt) current = candidate;
                else { lines.Add(current); current = word; }
            }
            if (lines.Count < MaxWrapLines) lines.Add(current);
        }
        if (lines.Count == 0) lines.Add("");
        return lines.Count <= MaxWrapLines ? lines : lines.GetRange(0, MaxWrapLines);
    }

    /// <summary>
    /// Yields each token, cutting any that is too wide into the longest prefixes that fit. A single
    /// character is never cut further, so the loop always makes progress.
    /// </summary>
    private static IEnumerable<string> SplitToFit(PdfCanvas c, IEnumerable<string> tokens, double maxPt, double sizePt, bool rtl = false)
    {
        foreach (var t0 in tokens)
        {
            string t = t0;
            if (t.Length > MaxTokenChars)
                t = t.Substring(0, char.IsHighSurrogate(t[MaxTokenChars - 1]) ? MaxTokenChars - 1 : MaxTokenChars);
            bool Fits(string s) => c.TextWidthPt(s, sizePt, rtl) <= maxPt;
            if (t.Length <= 1 || Fits(t)) { yield return t; continue; }
            string rest = t;
            while (rest.Length > 1 && !Fits(rest))
            {
                // Binary search for the longest prefix of rest that fits, between 1 and
                // rest.Length − 1 characters.
                int lo = 1, hi = rest.Length - 1;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (Fits(rest.Substring(0, mid))) lo = mid; else hi = mid - 1;
                }
                int cut = lo;
                // The cut moves back one character rather than split a surrogate pair.
                if (cut > 1 && char.IsHighSurrogate(rest[cut - 1])) cut--;
                yield return rest.Substring(0, cut);
                rest = rest.Substring(cut);
            }
            yield return rest;
        }
    }

    /// <summary>
    /// Text comes from a formula if given, else from a binding, else the literal text. A bound
    /// value with a literal text becomes "label: value", for example "Total: 12.50", and the label
    /// is dropped when the value is blank.
    /// </summary>
    private static string ResolveText(JsonElement el, TemplateData data, TemplateExpr.ExprContext ctx)
    {
        string? formula = Str(el, "formula");
        if (formula is { Length: > 0 })
            return TemplateExpr.Eval(formula, data, ctx);

        string? binding = Str(el, "binding");
        if (binding is { Length: > 0 })
        {
            object? raw = data.Resolve(binding);
            string s = FormatValue(raw, Str(el, "format"), data.MoneyDecimals, FormatOpts.From(el),
                data.Resolve("doc.currency") as string, data);
            string? labelled = Str(el, "text");
            return labelled is { Length: > 0 } && s.Length > 0 ? labelled + ": " + s : s;
        }
        return Str(el, "text") ?? "";
    }

    /// <summary>
    /// Per-element number and date options read from a formatOptions object. Any is true only when
    /// that object exists, so default options leave dates unformatted.
    /// </summary>
    internal readonly record struct FormatOpts(int? Decimals, bool? Grouping, bool? ShowCurrency, string? CurrencyPosition,
        string? NegativeStyle, string? DatePattern, bool? IncludeTime)
    {
        public bool Any { get; init; }

        public static FormatOpts From(JsonElement parent)
        {
            if (parent.ValueKind != JsonValueKind.Object
                || !parent.TryGetProperty("formatOptions", out var fo)
                || fo.ValueKind != JsonValueKind.Object)
                return default;

            return new FormatOpts(
                Num(fo, "decimals") is { } dec ? (int)dec : null,
                Bool(fo, "grouping"),
                Bool(fo, "showCurrency"),
                Str(fo, "currencyPosition"),
                Str(fo, "negativeStyle"),
                Str(fo, "datePattern"),
                Bool(fo, "includeTime")) { Any = true };
        }
    }

    internal static string FormatValue(object? raw, string? format,
        int moneyDecimals = 2, FormatOpts opts = default,
        string? currencyCode = null, TemplateData? data = null)
    {
        // Null formats as an empty string for every format.
        if (raw is null) return "";

        // Numeric formats apply only to values TryDec can read as decimals. Other values fall
        // through to their plain text.
        if ((format is "money" or "qty" or "number" or "percent") && TryDec(raw, out var n))
            return FormatNumeric(n, format, moneyDecimals, opts, currencyCode);

        if (format == "date")
        {
            if (!opts.Any) return raw as string ?? raw.ToString() ?? "";
            return FormatDateValue(raw, opts, data);
        }

        return raw as string ?? raw.ToString() ?? "";
    }

    private static string FormatNumeric(decimal n, string kind, int moneyDecimals,
        FormatOpts opts, string? currencyCode)
    {
        // Grouping separators are on by default for every kind except qty.
        bool useGrouping = opts.Grouping ?? kind != "qty";

        string core;
        // Quantities without explicit decimals show up to three, with trailing zeros trimmed.
        // Example: 1234.5 becomes "1,234.5".
        if (opts.Decimals is null && kind == "qty")
        {
            string p = useGrouping ? "#,##0.###" : "0.###";
            core = Math.Abs(n).ToString(p, CultureInfo.InvariantCulture);
        }
        else
        {
            var dec = Talroria.Edge.Domain.MoneyMath.NormalizeDecimals(opts.Decimals ?? kind switch { "money" => moneyDecimals, "qty" => 3, _ => 2 });
            string p = (useGrouping ? "#,##0" : "0") + (dec == 0 ? "" : "." + new string('0', dec));
            core = Math.Abs(n).ToString(p, CultureInfo.InvariantCulture);
        }

        // The percent sign is appended to the number as given, without multiplying by 100.
        // Example: 12.5 becomes "12.50%".
        if (kind == "percent") core += "%";
        if (kind == "money" && opts.ShowCurrency == true && !string.IsNullOrWhiteSpace(currencyCode))
            core = (opts.CurrencyPosition ?? "prefix") == "suffix"
                ? core + " " + currencyCode
                : currencyCode + " " + core;

        // The sign wraps the whole text, currency included. Example: −1234.5 in money with a
        // prefixed code gives "-USD 1,234.50", or "(USD 1,234.50)" with the parens style.
        if (n < 0)
            core = (opts.NegativeStyle ?? "minus") == "parens" ? "(" + core + ")" : "-" + core;
        return core;
    }

    private static string FormatDateValue(object raw, FormatOpts opts, TemplateData? data)
    {
        // Accepts DateTime, DateOnly at midnight, or a string the invariant culture can parse.
        // Anything else is shown as its text.
        DateTime? d = raw switch
        {
            DateTime dt => dt,
            DateOnly das => das.ToDateTime(TimeOnly.MinValue),
            string s when DateTime.TryParse(s, CultureInfo.InvariantCulture,
                                            DateTimeStyles.None, out var p) => p,
            _ => null
        };
        if (d is null) return raw as string ?? raw.ToString() ?? "";

        // An explicit pattern other than "company" wins. Otherwise the company format is used,
        // then the display default. Any pattern not in the allowed list falls back to dd/MM/yyyy.
        string? requested = opts.DatePattern is { Length: > 0 } dp && dp != "company"
            ? dp
            : data?.CompanyDateFormat ?? DisplaySettingsDto.Defaults.DateFormat;
        string dateText = d.Value.ToString(
            DisplaySettingsDto.Allowed.Contains(requested ?? "") ? requested! : "dd/MM/yyyy",
            CultureInfo.InvariantCulture);

        // The time is appended in 24-hour HH:mm form.
        return opts.IncludeTime == true ? $"{dateText} {d.Value:HH:mm}" : dateText;
    }

    /// <summary>
    /// Reads common numeric types directly. A JSON number goes through GetDecimal, and anything
    /// else goes through an invariant-culture parse of its text.
    /// </summary>
    private static bool TryDec(object? raw, out decimal d)
    {
        switch (raw)
        {
            case decimal dd: d = dd; return true;
            case double dbl: d = (decimal)dbl; return true;
            case int i: d = i; return true;
            case long l: d = l; return true;
            case JsonElement j when j.ValueKind == JsonValueKind.Number: d = j.GetDecimal(); return true;
            default: return decimal.TryParse(raw!.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d);
        }
    }

    /// <summary>
    /// The image map key: "@" plus the binding for bound images, otherwise the literal text as a
    /// source, or null when neither exists. Rendering and prefetching both use this function, so
    /// their keys match.
    /// </summary>
    private static string? ImageKey(JsonElement el)
    {
        if (Str(el, "binding") is { Length: > 0 } b) return "@" + b;
        string? t = Str(el, "text");
        return t is { Length: > 0 } ? t : null;
    }

    /// <summary>
    /// Fetches and decodes the stationery header and footer, the page background and every band
    /// image. Each is awaited in turn, and each distinct key is fetched once.
    /// </summary>
    private static async Task<Dictionary<string, EmbeddableImage?>> ResolveImagesAsync(
        JsonElement layout, TemplateData data, CancellationToken ct)
    {
        var map = new Dictionary<string, EmbeddableImage?>();

        var stat = PageFurniture.ReadStationery(layout, data);
        if (stat.Active && stat.HasHeader
            && data.Resolve("company.headerImage")?.ToString() is { Length: > 0 } hImg)
        {
            var bytes = await ImageEmbed.ResolveBytesAsync(hImg, ct);
            // A failed fetch is stored as null. The key counts as resolved, and drawing finds no
            // image for it.
            map[" stationery-header"] = bytes is null ? null : ImageEmbed.Decode(bytes);
        }
        if (stat.Active && stat.HasFooter
            && data.Resolve("company.footerImage")?.ToString() is { Length: > 0 } fImg)
        {
            var bytes = await ImageEmbed.ResolveBytesAsync(fImg, ct);
            map[" stationery-footer"] = bytes is null ? null : ImageEmbed.Decode(bytes);
        }

        if (Str(layout, "pageBackgroundImage") is { Length: > 0 } bgImg)
        {
            var bytes = await ImageEmbed.ResolveBytesAsync(bgImg, ct);
            map[PageBackgroundImageKey] = bytes is null ? null : ImageEmbed.Decode(bytes);
        }

        if (!layout.TryGetProperty("bands", out var bands) || bands.ValueKind != JsonValueKind.Array)
            return map;

        foreach (var band in bands.EnumerateArray())
        {
            if (!band.TryGetProperty("elements", out var els) || els.ValueKind != JsonValueKind.Array) continue;
            foreach (var el in els.EnumerateArray())
            {
                if (Str(el, "kind") != "image") continue;
                string? key = ImageKey(el);
                if (key == null || map.ContainsKey(key)) continue;
                // Bound keys are resolved against the data now. Literal keys are used directly as
                // the source.
                string? src = key.StartsWith("@", StringComparison.Ordinal)
                    ? data.Resolve(key[1..])?.ToString()
                    : key;
                var bytes = await ImageEmbed.ResolveBytesAsync(src, ct);
                map[key] = bytes is null ? null : ImageEmbed.Decode(bytes);
            }
        }

        return map;
    }

    /// <summary>
    /// The string "80MM" gives an 80 × 297 mm page. Any other string, or no pageSize at all, gives
    /// A4 (210 × 297 mm). An object gives w and h converted from its unit, defaulting to A4.
    /// </summary>
    private static Page PageSize(JsonElement layout)
    {
        if (layout.TryGetProperty("pageSize", out var ps))
        {
            if (ps.ValueKind == JsonValueKind.String)
                return ps.GetString() == "80MM" ? Orient(layout, 80, 297) : Orient(layout, 210, 297);

            if (ps.ValueKind == JsonValueKind.Object)
            {
                double w = Num(ps, "w") ?? 210, h = Num(ps, "h") ?? 297;
                return Orient(layout, PageFurniture.ToMm(w, Str(ps, "unit")), PageFurniture.ToMm(h, Str(ps, "unit")));
            }
        }
        return Orient(layout, 210, 297);
    }

    private static Page Orient(JsonElement layout, double wMm, double hMm)
    {
        // Landscape swaps width and height before they are turned into points.
        if (Str(layout, "orientation") == "landscape") (wMm, hMm) = (hMm, wMm);
        return new Page(Pt(wMm), Pt(hMm));
    }

    /// <summary>Page margins (mm): top, right, bottom, left.</summary>
    private static (double top, double right, double bottom, double left) Margins(JsonElement layout)
    {
        // Missing sides, or a missing margins object, count as 0 mm.
        if (layout.TryGetProperty("margins", out var m) && m.ValueKind == JsonValueKind.Object)
            return (Num(m, "top") ?? 0, Num(m, "right") ?? 0, Num(m, "bottom") ?? 0, Num(m, "left") ?? 0);
        return (0, 0, 0, 0);
    }

    /// <summary>
    /// Fallback heights in mm for bands without an explicit height. Table bands default to 0
    /// because their rows decide their height.
    /// </summary>
    private static double DefaultBandMm(string kind) => kind switch
    {
        "header" => 40,
        "table" => 0,
        "summary" => 30,
        "footer" => 15,
        _ => 20
    };

    private static double PtToMm(double pt) => pt / MmToPt;

    /// <summary>
    /// Example: the default 10 pt is about 3.53 mm, so a line is about 4.94 mm tall.
    /// </summary>
    private static double LineHeightMm(JsonElement el) => PtToMm(NumIn(el, "font", "size") ?? 10) * 1.4;

    /// <summary>
    /// A missing border returns an undefined JsonElement. The readers below all give null for it,
    /// so border defaults apply.
    /// </summary>
    private static JsonElement BorderOf(JsonElement el) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty("border", out var b) ? b : default;

    /// <summary>
    /// This reader and the ones below return null unless e is an object and the property has the
    /// expected JSON kind. A wrongly typed value therefore acts as absent.
    /// </summary>
    private static string? Str(JsonElement e, string prop) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static double? Num(JsonElement e, string prop) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : null;

    private static double? NumIn(JsonElement e, string obj, string prop) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(obj, out var o) && o.ValueKind == JsonValueKind.Object
            ? Num(o, prop) : null;

    private static bool? Bool(JsonElement e, string prop) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) &&
        v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;

    private static Rgb? Hex(JsonElement e, string prop) => Rgb.Parse(Str(e, prop));

    /// <summary>
    /// Page size in points, after orientation has been applied.
    /// </summary>
    private readonly record struct Page(double WidthPt, double HeightPt);
}
