/*
 * Interprets a JSON layout, measured in millimetres from the top of the page, against TemplateData
 * and drives a PdfCanvas, converting each position to bottom-up points as it draws. RenderCore is
 * the one layout engine: it sorts bands into repeating heads, running foots, bottom-pinned bands
 * and flowing bands, and gives every draw call a nextPage callback that starts a page, repaints
 * the page furniture and returns the new cursor. DrawBand places elements, using PlanPush to move
 * the neighbours of growing or collapsed text, and passes tables to DrawTablePagedCore, which
 * splits rows across pages. ResolveImagesAsync must fill the image map before drawing. Trace runs
 * the same engine with trace lists attached.
 */
using System.Globalization;
using System.Text.Json;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Printing;

/// <summary>
/// Renders a document-template layout to PDF with PdfCanvas.
/// Layout units are mm, top-down as in the designer; bands are laid out in order
/// and pushed across page breaks.
/// </summary>
public static partial class TemplatePdf
{
  /// <summary>
  /// Points per millimetre (72 points per inch, 25.4 mm per inch); every layout value is in mm and
  /// is multiplied by this just before it reaches the canvas.
  /// </summary>
  const double MmToPt = 2.834645669291339;
  const string PageBackgroundImageKey = "\0page-background";
  /// <summary>
  /// Upper bound on the lines WrapCell returns for one cell or text box, so very long text cannot
  /// grow a row without limit.
  /// </summary>
  const int MaxWrapLines = 60;
  /// <summary>
  /// Longest single word SplitToFit will measure; longer tokens are cut to this many characters
  /// before the binary-search split.
  /// </summary>
  const int MaxTokenChars = 2000;

  /// <summary>
  /// Per-thread state for the table currently being drawn, set and restored by DrawTablePaged so
  /// that a nested table draw returns the outer values afterwards; concurrent renders on different
  /// threads do not see each other's values.
  /// </summary>
  [ThreadStatic] static IReadOnlyDictionary<string, EmbeddableImage?>? _cellImages;
  [ThreadStatic] static string? _tableFamily;
  [ThreadStatic] static SubStyle _tableSub;

  static double Pt(double mm) => mm * MmToPt;

  /// <summary>
  /// Loads every image the layout refers to, then renders synchronously; the image map is the only
  /// async part of the work.
  /// </summary>
  public static async Task<byte[]> RenderAsync(JsonElement layout, TemplateData data,
    CancellationToken ct = default)
  {
    var images = await ResolveImagesAsync(layout, data, ct);
    return Render(layout, data, images);
  }

  /// <summary>
  /// Returns finished PDF bytes. The images argument must already be keyed the way
  /// ResolveImagesAsync builds it; a null map draws pictures as empty or placeholder boxes.
  /// </summary>
  public static byte[] Render(JsonElement layout, TemplateData data,
    IReadOnlyDictionary<string, EmbeddableImage?>? images = null,
    List<DrawTrace>? trace = null)
  {
    // Taken once so that both passes, and every page in them, show the same clock value.
    var now = DateTimeOffset.Now;
    // ── pass 1 only when something on the page reads the page total ──
    if (LayoutUsesPageTotal(layout))
    {
      // Counting pass: the document is laid out with a page total of 1 only to learn how many
      // pages it takes; its canvas is thrown away and it is given no trace list, so nothing is
      // recorded twice.
      RenderCore(layout, data, images, new TemplateExpr.ExprContext(1, 1, now), out var total);
      // Real pass with the counted total, e.g. a 3-page result makes "page x of y" read 1/3, 2/3,
      // 3/3. This only holds while text that reads the total does not change the page count.
      var c2 = RenderCore(layout, data, images, new TemplateExpr.ExprContext(1, total, now), out _, trace);
      return c2.Build();
    }
    return RenderCore(layout, data, images, new TemplateExpr.ExprContext(1, 1, now), out _, trace).Build();
  }

  /// <summary>Interpret the layout WITHOUT drawing it — the exact band / push /
  /// page logic, every element's point recorded into a trace instead of PDF
  /// operators. The same code that prints decides where the design canvas
  /// places things.</summary>
  public static TraceResult Trace(JsonElement layout, TemplateData data,
    IReadOnlyDictionary<string, EmbeddableImage?>? images = null)
  {
    // items gets the canvas Trace records (the painted output); linked gets the Extra records,
    // which line and barcode elements add with extra detail such as the barcode value and type.
    var items = new List<DrawTrace>();
    var linked = new List<DrawTrace>();
    // A single pass with a page total of 1, so expressions that read the total see 1 in the
    // designer trace.
    var c = RenderCore(layout, data, images,
      new TemplateExpr.ExprContext(1, 1, DateTimeOffset.Now), out var pages, items, linked);
    var size = PageSize(layout);
    var paint = items.Where(t => t.Kind != "barcode");          // barcodes ride in Extra, not paint
    // The canvas works in points; everything handed back to the designer is divided back into mm,
    // including the height of a last page trimmed by fitHeight.
    return new TraceResult(size.WidthPt / MmToPt, size.HeightPt / MmToPt,
      c.FittedHeightPt / MmToPt, pages,
      paint.Concat(linked).ToList(), c.Images.ToList());
  }

  /// <summary>Resolves a layout's embedded images and traces the layout — in one
  /// call, for the design canvas.</summary>
  public static async Task<TraceResult> TraceAsync(JsonElement layout, TemplateData data,
    CancellationToken ct = default)
  {
    var images = await ResolveImagesAsync(layout, data, ct);
    return Trace(layout, data, images);
  }

  public sealed record TraceResult(double WidthMm, double HeightMm, double FittedHeightMm, int Pages,
    IReadOnlyList<DrawTrace> Items, IReadOnlyList<EmbeddableImage> Images);

  /// <summary>
  /// Cheap text search over the raw JSON that decides whether Render needs its counting pass. Any
  /// of these words anywhere in the layout, even in a label, triggers two passes; that only costs
  /// time, not correctness.
  /// </summary>
  static bool LayoutUsesPageTotal(JsonElement layout)
  {
    var raw = layout.GetRawText();
    return raw.IndexOf("PAGES", StringComparison.OrdinalIgnoreCase) >= 0
      || raw.IndexOf("TOTALPAGES", StringComparison.OrdinalIgnoreCase) >= 0
      || raw.IndexOf("PAGECOUNT", StringComparison.OrdinalIgnoreCase) >= 0
      || raw.IndexOf("PAGEOF", StringComparison.OrdinalIgnoreCase) >= 0;
  }

  /// <summary>
  /// Lays out the whole document on one canvas and reports the page count. Local functions share
  /// the cursor state: pageIndex is the zero-based page, mTop the body top for that page, and
  /// NextPage is the only place that moves to a new page. trace and extra are handed to the canvas
  /// as recorders and are null for plain rendering.
  /// </summary>
  static PdfCanvas RenderCore(JsonElement layout, TemplateData data,
    IReadOnlyDictionary<string, EmbeddableImage?>? images, TemplateExpr.ExprContext baseCtx,
    out int pageCount, List<DrawTrace>? trace = null, List<DrawTrace>? extra = null)
  {
    var page = PageSize(layout);
    var canvas = new PdfCanvas(page.WidthPt, page.HeightPt) { Trace = trace, Extra = extra };
    var pageBg = Hex(layout, "pageBackground");
    // The right margin is read but not used here; table widths default to the page edge minus a
    // fixed 5 mm instead.
    var (mTopBase, _, mBottom, mLeft0) = Margins(layout);
    // Gutter: extra space on the binding edge, added to the left margin.
    var mLeft = mLeft0 + Math.Max(0, Num(layout, "gutter") ?? 0);

    // Reserved zones: header = top, footer = bottom. Margins grow to keep body
    // content out of the zones.
    var stat = PageFurniture.ReadStationery(layout, data);
    // Written onto the shared data object, so element drawing and flow planning later in the
    // render read the same flag to skip company-identity elements.
    data.HideCompanyIdentity = stat.Active && stat.HideIdentity;
    EmbeddableImage? hdrImg = null, ftrImg = null;
    images?.TryGetValue(" stationery-header", out hdrImg);
    images?.TryGetValue(" stationery-footer", out ftrImg);
    double pageWidthMm = page.WidthPt / MmToPt;
    // With a header image, the reserved height comes from the image scaled to the page width;
    // without one, HeaderMm still reserves blank space. An inactive stationery setting reserves
    // nothing.
    var hdrMm = !stat.Active ? 0 : stat.HasHeader ? PageFurniture.ImageHeightMm(stat.HeaderMm, hdrImg, pageWidthMm) : stat.HeaderMm;
    var ftrMm = !stat.Active ? 0 : stat.HasFooter ? PageFurniture.ImageHeightMm(stat.FooterMm, ftrImg, pageWidthMm) : stat.FooterMm;
    var hdrAllPages = stat.HeaderPages != "first";   // anything but "first" repeats
    // The foot of the body is the larger of the bottom margin and the footer zone plus 2 mm, e.g.
    // mBottom 10 and a 20 mm footer image give 22 mm.
    var footerReserve = Math.Max(mBottom, ftrMm > 0 ? ftrMm + 2 : 0);

    // Top edge for the current page: zones own the entire area inside them.
    double PageTop(int p) => Math.Max(mTopBase, (hdrMm > 0 && (p == 0 || hdrAllPages)) ? hdrMm + 2 : 0);
    // Example: top margin 10 and a 30 mm header give 32 on the first page, and 32 on later pages
    // too unless the header is set to the first page only, in which case they use 10.
    var mTop = PageTop(0);
    // Background settings come from whichever background PageFurniture picks for this page size;
    // the matching image was loaded under PageBackgroundImageKey.
    var bgSettings = PageFurniture.ReadBackgroundSettings(PageFurniture.PickBackground(layout, page.WidthPt / MmToPt, page.HeightPt / MmToPt).Settings);
    var wmPages = PageFurniture.WatermarkPages(layout);

    // Lowest y, in mm from the top, that body content may reach before the footer reserve.
    var contentBottomMm = page.HeightPt / MmToPt - footerReserve;
    var bands = new List<JsonElement>();
    if (layout.TryGetProperty("bands", out var arr) && arr.ValueKind == JsonValueKind.Array)
      bands.AddRange(arr.EnumerateArray());
    // The two flags split the bands into four disjoint lists, each keeping its order in the
    // layout.
    var topRepeat = bands.Where(b => (Bool(b, "repeatOnEveryPage") ?? false) && !(Bool(b, "printAtBottom") ?? false)).ToList();
    var runningFooter = bands.Where(b => (Bool(b, "repeatOnEveryPage") ?? false) && (Bool(b, "printAtBottom") ?? false)).ToList();
    // Page-pinned, but not on every page — one pinned to the bottom that does not repeat
    // sits after the content on the last page only.
    var bottomPinned = bands.Where(b => (Bool(b, "printAtBottom") ?? false) && !(Bool(b, "repeatOnEveryPage") ?? false)).ToList();
    // Everything else flows in list order.
    var flow = bands.Where(b => !(Bool(b, "repeatOnEveryPage") ?? false) && !(Bool(b, "printAtBottom") ?? false)).ToList();
    // Running foots stack directly above the footer reserve, so flowing content must stop above
    // their total height; a band without a height uses the default for its kind, which is 15 mm
    // for a footer.
    double runningFooterH = runningFooter.Sum(b => Num(b, "height") ?? DefaultBandMm(Str(b, "kind") ?? "footer"));
    var flowBottomMm = contentBottomMm - runningFooterH;

    int pageIndex = 0;
    // Reads pageIndex when called, so each band drawn after NextPage evaluates its expressions
    // with the new page number.
    TemplateExpr.ExprContext NewCtx() => baseCtx with { Page = pageIndex + 1 };

    // BeginPage paints everything page-level — fill, background, zones, watermark,
    // repeating heads and page foots — the same way on the first page and on every
    // continuation.
    double BeginPage()
    {
      // Computed again on every page, because the header zone may apply only to the first page.
      mTop = PageTop(pageIndex);
      if (pageBg is { } bg) canvas.FillRect(0, 0, page.WidthPt, page.HeightPt, bg);
      if (images != null && images.TryGetValue(PageBackgroundImageKey, out var bgImg) && bgImg != null
        && PageFurniture.AppliesTo(bgSettings.Pages, pageIndex)
        && LayerVisible(layout, "background", data, NewCtx()))
        PageFurniture.DrawBackground(canvas, page.WidthPt, page.HeightPt, bgSettings, bgImg);
      if (hdrImg != null && stat.HasHeader && (pageIndex == 0 || hdrAllPages))
        PageFurniture.DrawStationeryImage(canvas, hdrImg, page.WidthPt, page.HeightPt, hdrMm, atTop: true);
      if (ftrImg != null && stat.HasFooter)
        PageFurniture.DrawStationeryImage(canvas, ftrImg, page.WidthPt, page.HeightPt, ftrMm, atTop: false);
      if (wmPages != null && PageFurniture.AppliesTo(wmPages, pageIndex)
        && LayerVisible(layout, "watermark", data, NewCtx()))
        PageFurniture.DrawWatermark(canvas, layout, page.WidthPt, page.HeightPt, data);
      // Repeated heads stack from the top of the body; the value returned is where flowing content
      // starts on this page.
      var y = mTop;
      foreach (var b in topRepeat)
      {
        // A head marked differentFirstPage is left off the first page only.
        if (pageIndex == 0 && (Bool(b, "differentFirstPage") ?? false)) continue;
        // A head never starts a page itself (the new page would draw the heads again, without
        // end): its break callback returns the current y, so a head that does not fit is clipped.
        y += DrawBand(canvas, b, y, mLeft, page, data, images, flowBottomMm, () => y, NewCtx(), 0, allowPush: true);
      }
      DrawRunningFooter();
      return y;
    }
    // Page foot: the repeating bottom bands, just above the footer reserve on
    // every page, drawn before the content of that page.
    void DrawRunningFooter()
    {
      // The running foot is drawn during BeginPage, before the page's content, at a fixed place.
      // An unlimited bottom and a callback that just returns the current y mean it never starts a
      // new page.
      var y = contentBottomMm - runningFooterH;
      foreach (var b in runningFooter)
        y += DrawBand(canvas, b, y, mLeft, page, data, images, double.MaxValue, () => y, NewCtx());
    }
    // pageIndex must go up before BeginPage, because PageTop, NewCtx and the first-page checks in
    // BeginPage all read it.
    double NextPage() { pageIndex++; canvas.NewPage(); return BeginPage(); }

    // Height that should stay with this band's table at its end: the estimated heights of the
    // following flow bands up to the next forced break or keepApart band. A following band with
    // pageBreakAfter is counted and then stops the sum. If the end of the list is reached,
    // bottom-pinned bands are added, since they must fit on the last page too.
    double BandKeepTail(JsonElement band)
    {
      int i = flow.IndexOf(band); if (i < 0) return 0;
      double tail = 0;
      for (int j = i + 1; j < flow.Count; j++) { if (Bool(flow[j], "pageBreakBefore") ?? false) return tail; if (Bool(flow[j], "keepApart") ?? false) return tail; tail += EstimateBandMm(flow[j], data); if (Bool(flow[j], "pageBreakAfter") ?? false) return tail; }
      return tail + bottomPinned.Sum(b => Num(b, "height") ?? DefaultBandMm(Str(b, "kind") ?? "footer"));
    }

    double y = BeginPage();
    // A band marked pageBreakAfter sends the next one to a fresh page; no break
    // when the current page is still empty.
    bool forceNextNewPage = false;
    foreach (var band in flow)
    {
      if (forceNextNewPage || (Bool(band, "pageBreakBefore") ?? false))
      {
        // Only breaks when the cursor has moved past the top of the body, so a forced break right
        // after a page start adds no blank page. Repeated heads already move the cursor, so a page
        // that holds only heads counts as not empty.
        if (y > mTop + 0.01) y = NextPage();
      }
      forceNextNewPage = false;
      // DrawBand returns how far the cursor moved, which can be negative when the band moved to a
      // new page, so adding it puts y just below the band on whichever page it ended.
      y += DrawBand(canvas, band, y, mLeft, page, data, images, flowBottomMm, NextPage, NewCtx(), BandKeepTail(band), allowPush: true);
      if (Bool(band, "pageBreakAfter") ?? false)
        forceNextNewPage = true;
    }
    // Page-pinned bands sit above their foot on the last page if room; else own page.
    if (bottomPinned.Count > 0)
    {
      // Bottom-pinned bands are stacked as one block that ends at the bottom of the flow area,
      // e.g. 30 mm of pinned bands end at flowBottomMm and start 30 mm above it.
      var needPin = bottomPinned.Sum(b => Num(b, "height") ?? DefaultBandMm(Str(b, "kind") ?? "footer"));
      // If the flow content already reaches into that block, the block goes to a fresh page by
      // itself, still pinned to the bottom.
      if (y + needPin > flowBottomMm) y = NextPage();
      var py = flowBottomMm - needPin;
      foreach (var b in bottomPinned)
        py += DrawBand(canvas, b, py, mLeft, page, data, images, flowBottomMm, NextPage, NewCtx());
      y = Math.Max(y, py);
    }
    // Trims the last page to the content plus 5 mm, in points; it only applies when fitHeight is
    // literally true.
    if (Bool(layout, "fitHeight") == true) canvas.FitLastPage(Pt(y + 5));
    // pageIndex is zero-based, so the page count is one more.
    pageCount = pageIndex + 1;
    return canvas;
  }

  /// One band's content height: its table estimated from row count (so the bands
  /// BELOW it lay out correctly), or its fixed height.
  static double EstimateBandMm(JsonElement band, TemplateData data)
  {
    if (band.TryGetProperty("elements", out var els) && els.ValueKind == JsonValueKind.Array)
      foreach (var el in els.EnumerateArray())
        if (Str(el, "kind") == "table")
        {
          var rowH = PtToMm(NumIn(el, "font", "size") ?? 9) + 2.2;
          var rows = data.TableRows(Str(el, "binding")).Count;
          var groups = Str(el, "groupBy") is { Length: > 0 } ? Math.Min(rows, 4) * 2 : 0;   // section header + subtotal (estimate: few groups)
          return (rows + 1 + groups + 1) * rowH;      // header + rows + groups + summary
        }
    return Num(band, "height") ?? DefaultBandMm(Str(band, "kind") ?? "footer");
  }

  /// A page layer (background / watermark) is skipped when its `visibleWhen`
  /// expression is false.
  static bool LayerVisible(JsonElement layout, string layer, TemplateData data, TemplateExpr.ExprContext ctx)
  {
    if (layout.TryGetProperty(layer, out var o) && o.ValueKind == JsonValueKind.Object
      && Str(o, "visibleWhen") is { Length: > 0 } expr)
      return TemplateExpr.EvalTruthy(expr, data, ctx);
    return true;
  }

  /// Draws one band at topMm and returns how far it advanced the page cursor.
  static double DrawBand(PdfCanvas c, JsonElement band, double topMm, double marginLeftMm, Page page,
    TemplateData data, IReadOnlyDictionary<string, EmbeddableImage?>? images, double contentBottomMm,
    Func<double> nextPage, TemplateExpr.ExprContext ctx, double tailMm = 0, bool allowPush = false)
  {
    var kind = Str(band, "kind") ?? "footer";
    var startMm = topMm;
    var heightMm = Num(band, "height") ?? DefaultBandMm(kind);
    var marginTopMm = Num(band, "marginTop") ?? 0;
    if (Str(band, "visibleWhen") is { Length: > 0 } vis && !TemplateExpr.EvalTruthy(vis, data, ctx))
      return 0;

    // Only tables that will actually draw are collected: visibleWhen true and, when hideWhenEmpty
    // is set, at least one bound row.
    var tables = new List<JsonElement>();
    if (band.TryGetProperty("elements", out var els) && els.ValueKind == JsonValueKind.Array)
      foreach (var el in els.EnumerateArray())
      {
        if (Str(el, "kind") != "table") continue;
        if (Str(el, "visibleWhen") is { Length: > 0 } tv && !TemplateExpr.EvalTruthy(tv, data, ctx)) continue;
        if ((Bool(el, "hideWhenEmpty") ?? false) && data.TableRows(Str(el, "binding")).Count == 0) continue;
        tables.Add(el);
      }

    // The top margin is only added when the band has something to take up space.
    if (marginTopMm > 0 && (tables.Count > 0 || heightMm > 0)) topMm += marginTopMm;

    if (tables.Count == 0)
    {
      double[]? offsets = null;
      // Only flowing and repeated-head bands plan push; running foots and bottom-pinned bands are
      // drawn at their authored height.
      if (allowPush && els.ValueKind == JsonValueKind.Array)
      {
        offsets = PlanPush(c, els.EnumerateArray().ToList(), heightMm, data, ctx, out var extraMm);
        // A collapse can make extraMm negative, so the band may shrink, but never below zero.
        heightMm = Math.Max(0, heightMm + extraMm);
      }
      // The band moves as a whole to the next page if it will not fit. A band starting at 0 is
      // drawn where it is, because there is no page top to gain.
      if (topMm + heightMm > contentBottomMm + 0.01 && topMm > 0) topMm = nextPage();
      if (Hex(band, "fillColor") is { } fill)
        c.FillRect(0, page.HeightPt - Pt(topMm + heightMm), page.WidthPt, Pt(heightMm), fill);
      if (els.ValueKind == JsonValueKind.Array)
      {
        // i counts every element, including hidden tables that are skipped here, so it stays
        // aligned with the offsets PlanPush returned for the same full list.
        int i = 0;
        foreach (var el in els.EnumerateArray())
        {
          if (Str(el, "kind") != "table")
            DrawElement(c, el, topMm + (offsets == null ? 0 : offsets[i]), marginLeftMm, page, data, images, ctx, heightMm);
          i++;
        }
      }
      return topMm - startMm + heightMm;
    }

    // Tables grow the band: the other elements draw first, then the tables page on.
    var others = els.EnumerateArray().Where(el => Str(el, "kind") != "table").ToList();
    double[]? pushed = null;
    var minMm = Num(band, "minHeight") ?? 0;
    if (allowPush && others.Count > 0)
    {
      // With tables present, the band's own height, or minHeight when there is none, is the base
      // that push growth is added to.
      pushed = PlanPush(c, others, Num(band, "height") ?? minMm, data, ctx, out var extra);
      minMm = Math.Max(0, (Num(band, "height") ?? minMm) + extra);
    }
    // Keeps the non-table elements together: if their reserved height will not fit, the band
    // starts on a new page before anything is drawn.
    if (minMm > 0 && topMm + minMm > contentBottomMm + 0.01 && topMm > 0) topMm = nextPage();
    if (Hex(band, "fillColor") is { } bandFill)
      c.FillRect(0, page.HeightPt - Pt(topMm + heightMm), page.WidthPt, Pt(heightMm), bandFill);
    for (int i = 0; i < others.Count; i++)
      DrawElement(c, others[i], topMm + (pushed == null ? 0 : pushed[i]), marginLeftMm, page, data, images, ctx, minMm);
    // Only the first table receives tailMm, so its last rows keep room for the bands that follow.
    // Later tables start below the previous table's end, offset by their own y.
    var endMm = DrawTablePaged(c, tables[0], topMm + (Num(tables[0], "y") ?? 0), marginLeftMm, page, data,
      contentBottomMm, nextPage, ctx, tailMm, images);
    for (int t = 1; t < tables.Count; t++)
      endMm = DrawTablePaged(c, tables[t], endMm + (Num(tables[t], "y") ?? 0), marginLeftMm, page, data,
        contentBottomMm, nextPage, ctx, 0, images);
    var usedMm = endMm - topMm;
    // A table that crossed pages ends above where it started on the first page, so the negative
    // usedMm is passed through as the cursor change. Otherwise the band takes at least its
    // minHeight.
    return topMm - startMm + (usedMm >= 0 ? Math.Max(usedMm, minMm) : usedMm);
  }

  /// <summary>
  /// Applies only to field elements with a binding. hideWhenBlank hides when the formatted value is
  /// empty; hideWhenZero hides when the raw value reads as a number equal to zero.
  /// </summary>
  static bool HiddenWhenEmpty(JsonElement el, string kind, TemplateData data)
  {
    if (kind != "field" || Str(el, "binding") is not { Length: > 0 } binding) return false;
    if ((Bool(el, "hideWhenBlank") ?? false)
      && FormatValue(data.Resolve(binding), Str(el, "format"), data.MoneyDecimals).Length == 0)
      return true;
    if ((Bool(el, "hideWhenZero") ?? false) && data.Resolve(binding) is { } value
      && TryDec(value, out var d) && d == 0)
      return true;
    return false;
  }

  /// <summary>
  /// Order matters: the nullText fallback is applied before the text case, so the fallback text is
  /// cased too.
  /// </summary>
  static string DisplayText(JsonElement el, TemplateData data, TemplateExpr.ExprContext ctx)
  {
    var text = ResolveText(el, data, ctx);
    if (text.Length == 0 && Str(el, "nullText") is { Length: > 0 } nullText) text = nullText;
    return TextFlow.ApplyCase(text, Str(el, "textCase"));
  }

  /// <summary>
  /// Returns null when the element does not use text flow, which sends DrawElementCore to the
  /// simple text path. The width callback adds 5% for bold so that flow measures the same way the
  /// drawing paths do; a missing box height is one line and a missing width 40 mm.
  /// </summary>
  static FlowPrep? PrepareFlow(PdfCanvas c, JsonElement el, TemplateData data, TemplateExpr.ExprContext ctx)
  {
    if (!TextFlow.IsActive(el)) return null;
    var text = DisplayText(el, data, ctx);
    var opts = TextFlow.Read(el);
    var sizePt = Num(el, "fontSize") ?? NumIn(el, "font", "size") ?? 10;
    var bold = (NumIn(el, "font", "weight") ?? 400) >= 600;
    var fontObj = el.TryGetProperty("font", out var f) && f.ValueKind == JsonValueKind.Object ? f : default;
    bool FontFlag(string k) => fontObj.ValueKind == JsonValueKind.Object && (Bool(fontObj, k) ?? false);
    var style = new TextStyle(bold, FontFlag("italic"), FontFlag("underline"), FontFlag("strike"), Str(fontObj, "family"));
    var pad = Num(el, "padding") ?? 0;
    var boxH = Num(el, "h") ?? LineHeightMm(el);
    var boxW = Num(el, "w") ?? 40;
    var flow = TextFlow.Layout(text, boxW, boxH, pad, sizePt, opts,
      (s, sz) => c.TextWidthPt(s, sz, style, false, true) * (bold ? 1.05 : 1));
    return new FlowPrep(text, Hex(el, "textColor") ?? Rgb.Black, style, pad, opts, flow);
  }

  /// Per-element vertical offsets when growing text or collapsed elements push
  /// their neighbours; null when nothing moves. bandExtra is how much the band grows.
  static double[]? PlanPush(PdfCanvas c, IReadOnlyList<JsonElement> list, double bandHeightMm, TemplateData data,
    TemplateExpr.ExprContext ctx, out double bandExtra)
  {
    bandExtra = 0;
    int n = list.Count;
    var xs = new double[n];
    var ws = new double[n];
    var ys = new double[n];
    var hs = new double[n];
    var growth = new double[n];
    var gaps = new double?[n];
    bool any = false, gapsOrCollapse = false;
    for (int i = 0; i < n; i++)
    {
      var el = list[i];
      var kind = Str(el, "kind") ?? "text";
      xs[i] = Num(el, "x") ?? 0;
      ws[i] = Num(el, "w") ?? 40;
      ys[i] = Num(el, "y") ?? 0;
      // Height defaults by kind match the sizes DrawElementCore falls back to, so planned and
      // drawn boxes agree.
      hs[i] = Num(el, "h") ?? kind switch
      {
        "line" => 0d,
        "image" => 15d,
        "barcode" => 12d,
        "box" => 10d,
        _ => LineHeightMm(el),
      };
      // A flowGap counts as a change on its own even if nothing grows, and it switches the
      // band-extra calculation to the slack-keeping form below.
      if (Num(el, "flowGap") is { } gap) { gaps[i] = gap; any = true; gapsOrCollapse = true; }
      var collapse = Bool(el, "collapse") ?? false;
      var grow = (kind == "text" || kind == "field") && Str(el, "overflow") == "grow";
      if (!collapse && !grow) continue;
      // Collapse only matters when the element is hidden; a visible collapsible element takes its
      // normal space.
      if (IsHiddenForFlow(el, kind, data, ctx))
      {
        if (collapse)
        {
          // A hidden element gives back its collapseH if it has one, otherwise its full height.
          growth[i] = -(Num(el, "collapseH") ?? hs[i]);
          any = true;
          gapsOrCollapse = true;
        }
      }
      else if (grow)
      {
        // Conditional rules run first so that growth is measured with the style that will actually
        // be drawn.
        var styled = el.TryGetProperty("rules", out var rules) && rules.ValueKind == JsonValueKind.Array
          ? ConditionalFormat.Apply(el, rules, data, ctx) : el;
        if (PrepareFlow(c, styled, data, ctx) is { } prep && prep.Flow.GrowthMm > 0.0001)
        {
          growth[i] = prep.Flow.GrowthMm;
          any = true;
        }
      }
    }
    if (!any) return null;
    var offsets = TextFlow.PushFlow(xs, ws, ys, hs, growth, gaps);
    // Simple case: the band grows by however far the lowest pushed element passes the band height.
    // bandExtra starts at 0 and only a Max is taken, so the band never shrinks here.
    if (!gapsOrCollapse)
    {
      for (int i = 0; i < n; i++)
        bandExtra = Math.Max(bandExtra, ys[i] + hs[i] + offsets[i] + growth[i] - bandHeightMm);
      return offsets;
    }
    // Keeps the authored empty space below the lowest element, which lets the band shrink.
    // Example: band 30, lowest element ends at 25 (slack 5); hiding an 8 mm element moves the
    // bottom to 17, so bandExtra = 17 + 5 − 30 = −8.
    double authoredBottom = 0, pushedBottom = 0;
    for (int i = 0; i < n; i++)
    {
      authoredBottom = Math.Max(authoredBottom, ys[i] + hs[i]);
      pushedBottom = Math.Max(pushedBottom, ys[i] + offsets[i] + Math.Max(0, hs[i] + growth[i]));
    }
    var slack = Math.Max(0, bandHeightMm - authoredBottom);
    bandExtra = pushedBottom + slack - bandHeightMm;
    return offsets;
  }

  /// <summary>
  /// Same hide rules as DrawElementCore, applied in the same order, so an element planned as
  /// collapsed is also skipped when drawn.
  /// </summary>
  static bool IsHiddenForFlow(JsonElement el, string kind, TemplateData data, TemplateExpr.ExprContext ctx)
  {
    if (data.HideCompanyIdentity && PageFurniture.IsCompanyIdentity(el)) return true;
    if (Str(el, "visibleWhen") is { Length: > 0 } vis && !TemplateExpr.EvalTruthy(vis, data, ctx)) return true;
    var styled = el.TryGetProperty("rules", out var rules) && rules.ValueKind == JsonValueKind.Array
      ? ConditionalFormat.Apply(el, rules, data, ctx) : el;
    if (HiddenWhenEmpty(styled, kind, data)) return true;
    if (kind == "image" && (Bool(el, "hideWhenBlank") ?? false))
    {
      var key = ImageKey(el);
      // "@" keys resolve through the data, and literal keys are their own source; a blank result
      // counts as hidden.
      var src = key != null && key.StartsWith("@", StringComparison.Ordinal) ? data.Resolve(key[1..])?.ToString() : key;
      return string.IsNullOrWhiteSpace(src);
    }
    return false;
  }

  /// <summary>
  /// Draws a layout prepared by PrepareFlow inside the box it measured and returns the bottom of
  /// the element relative to the band. Baselines follow the single-line rules in DrawElementCore,
  /// raised by the height of the extra lines for middle or bottom alignment.
  /// </summary>
  static double DrawFlowText(PdfCanvas c, JsonElement el, FlowPrep p, double xMm, double absTopMm, double wMm,
    double yMm, Page page)
  {
    var f = p.Flow;
    var boxH = f.BoxHeightMm;
    DrawFillAndBorder(c, el, xMm, absTopMm, wMm, boxH, page, false);
    var align = Str(el, "align") ?? "left";
    var rtl = Bool(el, "rtl") ?? false;
    var sizeMm = PtToMm(f.SizePt);
    int lineCount = f.Lines.Count;
    var blockMm = (lineCount - 1) * f.StepMm;
    var baseline = (Str(el, "valign") ?? "top") switch
    {
      "middle" => absTopMm + boxH / 2 + sizeMm * 0.32 - blockMm / 2,
      "bottom" => absTopMm + boxH - p.Pad - sizeMm * 0.25 - blockMm,
      _ => absTopMm + p.Pad + sizeMm * 0.8,
    };
    var leftPt = Pt(xMm + p.Pad);
    var innerMm = wMm - 2 * p.Pad;
    // When flow asks for clipping, lines outside the box are cut at the box edge; the scope is
    // closed once after the loop.
    if (f.Clip)
      c.BeginScope(1, (Pt(xMm), page.HeightPt - Pt(absTopMm + boxH), Pt(wMm), Pt(boxH)));
    for (int i = 0; i < lineCount; i++)
    {
      var line = f.Lines[i];
      if (line.Length == 0) continue;
      var yPt = page.HeightPt - Pt(baseline + i * f.StepMm);
      // Justify spreads words across the full width, but never on the last line of a paragraph or
      // on a line containing Arabic.
      var justify = p.Opts.Justify && p.Opts.Wrap && !f.ParagraphEnd[i] && !TextFlow.HasArabic(line);
      var words = justify ? line.Split(' ', StringSplitOptions.RemoveEmptyEntries) : null;
      if (words != null && words.Length >= 2)
      {
        var wordWidths = words.Select(w => c.TextWidthPt(w, f.SizePt, p.Style, false, true) * (p.Style.Bold ? 1.05 : 1)).ToArray();
        // The even gap between words, e.g. 150 pt of inner width with words totalling 120 pt over
        // 4 words gives 10 pt gaps; a negative gap is clamped to 0 so words never overlap.
        var gapPt = (Pt(innerMm) - wordWidths.Sum()) / (words.Length - 1);
        var x = leftPt;
        for (int k = 0; k < words.Length; k++)
        {
          c.Text(x, yPt, wordWidths[k] + 1, words[k], f.SizePt, p.Color, p.Style, "left", rtl, true);
          x += wordWidths[k] + Math.Max(0, gapPt);
        }
      }
      else
        c.Text(leftPt, yPt, Pt(innerMm), line, f.SizePt, p.Color, p.Style, align, rtl, true);
    }
    if (f.Clip) c.EndScope();
    return yMm + boxH;
  }

  static double DrawElement(PdfCanvas c, JsonElement el, double bandTopMm, double marginLeftMm, Page page,
    TemplateData data, IReadOnlyDictionary<string, EmbeddableImage?>? images, TemplateExpr.ExprContext ctx,
    double? bandHeightMm = null)
  {
    // Only whole quarter turns are honoured, and tables never rotate; any other angle draws
    // upright.
    var rotation = el.ValueKind == JsonValueKind.Object && el.TryGetProperty("rotation", out var r)
      && r.ValueKind == JsonValueKind.Number && r.TryGetInt32(out var deg) ? deg : 0;
    if (rotation is not (90 or 180 or 270) || Str(el, "kind") == "table")
      return DrawElementCore(c, el, bandTopMm, marginLeftMm, page, data, images, ctx, bandHeightMm);

    // Rotate about the element's centre.
    var wMm = Num(el, "w") ?? 40;
    // The rotation centre needs the same box the element will draw in; without h, images, barcodes
    // and boxes use their drawn default heights, and other elements about 1.3 line heights of the
    // font (0.3528 mm per point), but at least 4.5 mm.
    var hMm = Num(el, "h") ?? Str(el, "kind") switch
    {
      "image" => 15d,
      "barcode" => 12d,
      "box" => 10d,
      _ => Math.Max(4.5, FontSizeOf(el) * 0.3528 * 1.3),
    };
    var cx = Pt((Num(el, "x") ?? 0) + marginLeftMm + wMm / 2);
    var cy = page.HeightPt - Pt(bandTopMm + (Num(el, "y") ?? 0) + hMm / 2);
    // The scope holds the rotation; finally closes it even if drawing throws, so later elements
    // are not left rotated.
    c.BeginScope(1, null);
    c.RotateClockwiseAbout(cx, cy, rotation);
    try
    {
      return DrawElementCore(c, el, bandTopMm, marginLeftMm, page, data, images, ctx, bandHeightMm);
    }
    finally
    {
      c.EndScope();
    }
  }

  static double FontSizeOf(JsonElement el)
  {
    if (el.TryGetProperty("font", out var font) && font.ValueKind == JsonValueKind.Object
      && font.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number)
      return size.GetDouble();
    return 10;
  }

  /// <summary>
  /// Returns the element's bottom in mm relative to the band top; a hidden element returns its own
  /// y, so it ends where it starts. Rules are applied before position and size are read, so rules
  /// may change them.
  /// </summary>
  static double DrawElementCore(PdfCanvas c, JsonElement el, double bandTopMm, double marginLeftMm, Page page,
    TemplateData data, IReadOnlyDictionary<string, EmbeddableImage?>? images, TemplateExpr.ExprContext ctx,
    double? bandHeightMm = null)
  {
    var kind = Str(el, "kind") ?? "text";
    if (data.HideCompanyIdentity && PageFurniture.IsCompanyIdentity(el)) return Num(el, "y") ?? 0;
    if (Str(el, "visibleWhen") is { Length: > 0 } vis && !TemplateExpr.EvalTruthy(vis, data, ctx))
      return Num(el, "y") ?? 0;
    if (el.TryGetProperty("rules", out var rules) && rules.ValueKind == JsonValueKind.Array)
      el = ConditionalFormat.Apply(el, rules, data, ctx);
    var x = (Num(el, "x") ?? 0) + marginLeftMm;
    var y = Num(el, "y") ?? 0;
    var w = Num(el, "w") ?? 40;
    var h = Num(el, "h");
    var absTopMm = bandTopMm + y;

    switch (kind)
    {
      case "line":
      {
        var lineColour = Hex(BorderOf(el), "color") ?? Hex(el, "textColor") ?? Rgb.Black;
        // Border width is given in mm and converted to points, with a 0.35 pt minimum; the default
        // of 0.26 mm is about 0.74 pt.
        var widthPt = Math.Max(0.35, (Num(BorderOf(el), "width") ?? 0.26) * MmToPt);
        var yPt = page.HeightPt - Pt(absTopMm);
        // Lines appear only in the Extra trace, carrying their start point and length.
        c.Extra?.Add(new DrawTrace(c.PageIndex, "line", Pt(x), yPt, Pt(w), 0, "", 0, false, ""));
        c.StrokeLine(Pt(x), yPt, Pt(x + w), yPt, lineColour, widthPt, DashOf(BorderOf(el), widthPt));
        return y + 1;
      }
      case "box":
      {
        var boxH = h ?? 10;
        // A stretched box grows to the band's bottom, less its inset, e.g. band 30, y 5, inset 2
        // gives 23 mm, but it never shrinks below its own h.
        if ((Bool(el, "stretch") ?? false) && bandHeightMm is { } bandH)
          boxH = Math.Max(boxH, bandH - y - (Num(el, "inset") ?? 0));
        DrawFillAndBorder(c, el, x, absTopMm, w, boxH, page, true);
        return y + boxH;
      }
      case "table":
        // A table placed as a plain element never pages: the bottom is unlimited and the callback
        // returns the same top.
        return DrawTablePaged(c, el, absTopMm, marginLeftMm, page, data, double.MaxValue, () => absTopMm, ctx, 0, images) - bandTopMm;
      case "image":
      {
        var imgH = h ?? 15;
        var key = ImageKey(el);
        if (Bool(el, "hideWhenBlank") ?? false)
        {
          var src = key != null && key.StartsWith("@", StringComparison.Ordinal) ? data.Resolve(key[1..])?.ToString() : key;
          // A blank picture still takes up its height, so the elements below keep their places.
          if (string.IsNullOrWhiteSpace(src)) return y + imgH;
        }
        if (Hex(el, "fillColor") is { } imgFill)
          c.FillRect(Pt(x), page.HeightPt - Pt(absTopMm + imgH), Pt(w), Pt(imgH), imgFill);
        var img = key != null && images != null && images.TryGetValue(key, out var found) ? found : null;
        var fit = img != null ? Str(el, "fit") : null;
        if (img != null && (fit is "left" or "center" or "right") && img.Width > 0 && img.Height > 0)
        {
          // Scales to fit inside the box while keeping the aspect ratio, e.g. a 200×100 image in a
          // 40×15 mm box gives scale min(0.2, 0.15) = 0.15, so it draws 30×15 mm, shifted 5 mm
          // right when centred.
          var scale = Math.Min(w / img.Width, imgH / img.Height);
          var drawW = img.Width * scale;
          var drawH = img.Height * scale;
          var left = fit switch
          {
            "right" => x + w - drawW,
            "center" => x + (w - drawW) / 2,
            _ => x,
          };
          var top = fit == "center" ? absTopMm + (imgH - drawH) / 2 : absTopMm;
          c.DrawImage(Pt(left), page.HeightPt - Pt(top + drawH), Pt(drawW), Pt(drawH), img);
          return y + imgH;
        }
        // Every other fit, and a missing image, goes to PictureDraw; the placeholder default
        // depends on whether the binding is an item picture.
        var placeholder = Bool(el, "placeholder") ?? PictureDraw.IsItemPicture(Str(el, "binding"));
        PictureDraw.Draw(c, Pt(x), page.HeightPt - Pt(absTopMm + imgH), Pt(w), Pt(imgH), img, Str(el, "fit"),
          PictureDraw.RadiusPt(el), placeholder);
        return y + imgH;
      }
      case "barcode":
      {
        var codeH = h ?? 12;
        // A barcode that cannot be encoded still shows its outline, so its position stays visible.
        if (!TryDrawBarcode(c, el, data, ctx, x, absTopMm, w, codeH, page))
          DrawFillAndBorder(c, el, x, absTopMm, w, codeH, page, true);
        // The plain trace gets the barcode rectangle; Extra also carries the encoded text and the
        // upper-case type.
        c.Trace?.Add(new DrawTrace(c.PageIndex, "barcode", Pt(x), page.HeightPt - Pt(absTopMm + codeH), Pt(w), Pt(codeH), "", 0, false, ""));
        c.Extra?.Add(new DrawTrace(c.PageIndex, "barcode", Pt(x), page.HeightPt - Pt(absTopMm + codeH), Pt(w), Pt(codeH),
          ResolveText(el, data, ctx), 0, false, (Str(el, "barcodeType") ?? "CODE128").ToUpperInvariant()));
        return y + codeH;
      }
    }

    var textBoxH = h ?? LineHeightMm(el);
    // Hidden fields keep their box height; collapsing the space is left to PlanPush.
    if (HiddenWhenEmpty(el, kind, data)) return y + textBoxH;
    var isText = kind == "text" || kind == "field";
    if (isText && PrepareFlow(c, el, data, ctx) is { } prep)
      return DrawFlowText(c, el, prep, x, absTopMm, w, y, page);
    DrawFillAndBorder(c, el, x, absTopMm, w, textBoxH, page, false);
    var text = DisplayText(el, data, ctx);
    if (text.Length > 0)
    {
      var colour = Hex(el, "textColor") ?? Rgb.Black;
      var sizePt = Num(el, "fontSize") ?? NumIn(el, "font", "size") ?? 10;
      var bold = (NumIn(el, "font", "weight") ?? 400) >= 600;
      var fontObj = el.TryGetProperty("font", out var fo) && fo.ValueKind == JsonValueKind.Object ? fo : default;
      bool FontFlag(string k) => fontObj.ValueKind == JsonValueKind.Object && (Bool(fontObj, k) ?? false);
      var style = new TextStyle(bold, FontFlag("italic"), FontFlag("underline"), FontFlag("strike"), Str(fontObj, "family"));
      var align = Str(el, "align") ?? "left";
      var pad = Num(el, "padding") ?? 0;
      var sizeMm = PtToMm(sizePt);
      // A fixed-height text/field box wraps into as many lines as fit.
      if (h.HasValue && isText)
      {
        var cellRtl = Bool(el, "rtl") ?? false;
        var lines = WrapCell(c, text, w - 2 * pad, sizePt, cellRtl);
        if (lines.Count > 1)
        {
          var stepMm = PtToMm(sizePt * 1.25);
          // Example: h 10 mm and 10 pt text give a step of 12.5 pt ≈ 4.41 mm; 10/4.41 + 0.15 ≈
          // 2.42, so 2 lines are drawn. The 0.15 lets a line that almost fits still be drawn, and
          // at least one line always is.
          var fitLines = Math.Max(1, (int)Math.Floor(h.Value / stepMm + 0.15));
          var paraRtl = BidiText.IsRtlParagraph(text, cellRtl);
          for (int i = 0; i < Math.Min(lines.Count, fitLines); i++)
            c.Text(Pt(x + pad), page.HeightPt - Pt(absTopMm + pad + sizeMm * 0.8 + i * stepMm), Pt(w - 2 * pad),
              lines[i], sizePt, colour, style, align, paraRtl, false);
          return y + textBoxH;
        }
      }
      var baseline = (Str(el, "valign") ?? "top") switch
      {
        "middle" => absTopMm + textBoxH / 2 + sizeMm * 0.32,
        "bottom" => absTopMm + textBoxH - pad - sizeMm * 0.25,
        _ => absTopMm + pad + sizeMm * 0.8,
      };
      var rtl = Bool(el, "rtl") ?? false;
      var innerMm = w - 2 * pad;
      var textMm = PtToMm(c.TextWidthPt(text, sizePt, style, false, true) * (bold ? 1.05 : 1));
      var pastPage = x + pad + textMm > PtToMm(page.WidthPt) - 3;
      // Without a fixed height, text wraps only at explicit newlines or when it is wider than its
      // box and would also run past 3 mm from the page's right edge; text that overflows its box
      // but stays on the page is drawn on one line.
      var wrap = text.Contains('\n') || (textMm > innerMm + 0.01 && pastPage);
      // Boxes narrower than 3 mm are never wrapped.
      if (!wrap || innerMm < 3)
        c.Text(Pt(x + pad), page.HeightPt - Pt(baseline), Pt(w - 2 * pad), text, sizePt, colour, style, align, rtl, true);
      else
      {
        // WrapCell takes 2 mm off the width it is given, so this hands it innerMm + 2, less 5% for
        // bold to match the wider bold measurement.
        var lines = WrapCell(c, text, innerMm + 2 - (bold ? innerMm * 0.05 : 0), sizePt, false);
        var stepMm = sizeMm * 1.25;
        var lift = (Str(el, "valign") ?? "top") switch
        {
          "middle" => (lines.Count - 1) * stepMm / 2,
          "bottom" => (lines.Count - 1) * stepMm,
          _ => 0d,
        };
        for (int i = 0; i < lines.Count; i++)
          c.Text(Pt(x + pad), page.HeightPt - Pt(baseline - lift + i * stepMm), Pt(innerMm), lines[i],
            sizePt, colour, style, align, rtl, true);
      }
      // A second, right-to-left text line is drawn one line step below the first.
      if (kind == "text" && Str(el, "textAr") is { Length: > 0 } textAr)
        c.Text(Pt(x + pad), page.HeightPt - Pt(baseline + PtToMm(sizePt * 1.25)), Pt(w - 2 * pad), textAr,
          sizePt, colour, style, align, true, true);
    }
    return y + textBoxH;
  }

  /// <summary>
  /// Returns false for empty input or anything the encoder rejects, e.g. letters in an EAN code,
  /// and the caller then draws the outline box instead. Any exception is caught here and reported
  /// as false.
  /// </summary>
  static bool TryDrawBarcode(PdfCanvas c, JsonElement el, TemplateData data, TemplateExpr.ExprContext ctx,
    double xMm, double topMm, double wMm, double hMm, Page page)
  {
    var value = ResolveText(el, data, ctx);
    if (string.IsNullOrWhiteSpace(value)) return false;
    // Unknown or missing types fall back to Code 128.
    var format = (Str(el, "barcodeType") ?? "CODE128").ToUpperInvariant() switch
    {
      "QR" => ZXing.BarcodeFormat.QR_CODE,
      "EAN13" => ZXing.BarcodeFormat.EAN_13,
      "EAN8" => ZXing.BarcodeFormat.EAN_8,
      "CODE39" => ZXing.BarcodeFormat.CODE_39,
      "UPCA" => ZXing.BarcodeFormat.UPC_A,
      "UPCE" => ZXing.BarcodeFormat.UPC_E,
      "DATAMATRIX" => ZXing.BarcodeFormat.DATA_MATRIX,
      _ => ZXing.BarcodeFormat.CODE_128,
    };
    var square = format == ZXing.BarcodeFormat.QR_CODE || format == ZXing.BarcodeFormat.DATA_MATRIX;
    try
    {
      // A width or height of 0 lets ZXing produce its smallest matrix; one-dimensional codes ask
      // for a single row, which is then stretched to the element height.
      var writer = new ZXing.BarcodeWriterPixelData
      {
        Format = format,
        Options = new ZXing.Common.EncodingOptions
        {
          Margin = square ? 1 : 6,
          Height = square ? 0 : 1,
          Width = 0,
          PureBarcode = true,
        },
      };
      var matrix = writer.Encode(value);
      int cols = matrix.Width, rows = matrix.Height;
      if (cols <= 0 || rows <= 0) return false;
      double moduleW = wMm / cols, moduleH = hMm / rows, offsetX = 0, offsetY = 0;
      if (square)
      {
        // Two-dimensional codes keep square modules and are centred, e.g. a 25-module QR in a
        // 20×30 mm box uses 0.8 mm modules and is offset 5 mm down.
        moduleW = moduleH = Math.Min(moduleW, moduleH);
        offsetX = (wMm - moduleW * cols) / 2;
        offsetY = (hMm - moduleH * rows) / 2;
      }
      for (int r = 0; r < rows; r++)
        for (int col = 0; col < cols; col++)
          if (matrix[col, r])
            c.FillRect(Pt(xMm + offsetX + col * moduleW), page.HeightPt - Pt(topMm + offsetY + (r + 1) * moduleH),
              Pt(moduleW), Pt(moduleH), Rgb.Black);
      return true;
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// defaultFullBorder draws all four sides when the element sets none (boxes and barcode
  /// fallbacks); text elements only draw the sides they set.
  /// </summary>
  static void DrawFillAndBorder(PdfCanvas c, JsonElement el, double xMm, double topMm, double wMm, double hMm,
    Page page, bool defaultFullBorder)
  {
    var bottomPt = page.HeightPt - Pt(topMm + hMm);
    // A rounded box is filled and stroked as one shape; it is only stroked when at least one side
    // flag is set, and then on all sides.
    if (Num(el, "radius") is { } radius && radius > 0)
    {
      var rb = BorderOf(el);
      var stroked = (Bool(rb, "top") ?? false) || (Bool(rb, "right") ?? false)
        || (Bool(rb, "bottom") ?? false) || (Bool(rb, "left") ?? false);
      c.RoundRect(Pt(xMm), bottomPt, Pt(wMm), Pt(hMm), Pt(radius), Hex(el, "fillColor"),
        stroked ? Hex(rb, "color") ?? Rgb.Black : (Rgb?)null,
        Math.Max(0.35, (Num(rb, "width") ?? 0.26) * MmToPt));
      return;
    }
    if (Hex(el, "fillColor") is { } fill)
      c.FillRect(Pt(xMm), bottomPt, Pt(wMm), Pt(hMm), fill);
    var border = BorderOf(el);
    var colour = Hex(border, "color") ?? Rgb.Black;
    var widthPt = Math.Max(0.35, (Num(border, "width") ?? 0.26) * MmToPt);
    double left = Pt(xMm), right = Pt(xMm + wMm), bottom = bottomPt, top = bottomPt + Pt(hMm);
    bool t = Bool(border, "top") ?? false;
    bool r = Bool(border, "right") ?? false;
    bool b = Bool(border, "bottom") ?? false;
    bool l = Bool(border, "left") ?? false;
    var any = t || r || b || l;
    if (!any && defaultFullBorder) t = r = b = l = any = true;
    if (!any) return;
    var dash = DashOf(border, widthPt);
    if (t) c.StrokeLine(left, top, right, top, colour, widthPt, dash);
    if (b) c.StrokeLine(left, bottom, right, bottom, colour, widthPt, dash);
    if (l) c.StrokeLine(left, bottom, left, top, colour, widthPt, dash);
    if (r) c.StrokeLine(right, bottom, right, top, colour, widthPt, dash);
  }

  /// <summary>
  /// Dash lengths follow the line width with minimums, e.g. a 0.74 pt line gives dashes of about
  /// 2.95 on / 2.21 off, or dots of 0.74 on / 1.77 off.
  /// </summary>
  static double[]? DashOf(JsonElement styled, double widthPt) => Str(styled, "style") switch
  {
    "dashed" => new[] { Math.Max(1.6, widthPt * 4), Math.Max(1.2, widthPt * 3) },
    "dotted" => new[] { widthPt, Math.Max(1, widthPt * 2.4) },
    _ => null,
  };

  /// <summary>
  /// Sets the per-thread table state for this table and restores the previous values in finally, so
  /// a table drawn during another table leaves the outer table's state as it was.
  /// </summary>
  static double DrawTablePaged(PdfCanvas c, JsonElement el, double topMm, double marginLeftMm, Page page,
    TemplateData data, double contentBottomMm, Func<double> nextPage, TemplateExpr.ExprContext ctx,
    double tailReserveMm = 0, IReadOnlyDictionary<string, EmbeddableImage?>? images = null)
  {
    var prevFamily = _tableFamily;
    var prevSub = _tableSub;
    var prevImages = _cellImages;
    _cellImages = images;
    _tableFamily = el.TryGetProperty("font", out var font) && font.ValueKind == JsonValueKind.Object ? Str(font, "family") : null;
    _tableSub = new SubStyle(Hex(el, "headerSubColor"), Hex(el, "detailSubColor"));
    try
    {
      return DrawTablePagedCore(c, el, topMm, marginLeftMm, page, data, contentBottomMm, nextPage, ctx, tailReserveMm);
    }
    finally
    {
      _tableFamily = prevFamily;
      _tableSub = prevSub;
      _cellImages = prevImages;
    }
  }

  /// <summary>
  /// Returns the cursor after the table, which may be on a later page. Every page break inside goes
  /// through nextPage, and the rows printed so far are tracked for the carry-forward rows.
  /// </summary>
  static double DrawTablePagedCore(PdfCanvas c, JsonElement el, double topMm, double marginLeftMm, Page page,
    TemplateData data, double contentBottomMm, Func<double> nextPage, TemplateExpr.ExprContext ctx,
    double tailReserveMm = 0)
  {
    var xMm = (Num(el, "x") ?? 0) + marginLeftMm;
    var wMm = Num(el, "w") ?? page.WidthPt / MmToPt - xMm - 5;
    // Without columns a fixed 6 mm is taken.
    if (!el.TryGetProperty("columns", out var colsEl) || colsEl.ValueKind != JsonValueKind.Array) return topMm + 6;
    var cols = colsEl.EnumerateArray().ToList();
    if (cols.Count == 0) return topMm + 6;
    var tableRows = ConditionalFormat.FilterAndSort(el, data.TableRows(Str(el, "binding")), data, ctx);
    // Filtered, sorted rows become the current rows, so formulas and summaries only see what is
    // printed.
    var tableData = data.WithCurrentRows(tableRows);
    // hideZero columns drop out when every row would print blank.
    if (tableRows.Count > 0)
    {
      // A hideZero column drops out only when every row resolves to an empty string and it has no
      // summary; if that would remove every column, all columns are kept.
      var shown = cols.Where(cc => !(Bool(cc, "hideZero") ?? false) || HasSummary(cc)
        || tableRows.Select((r, i) => ResolveCell(cc, r, i + 1, tableData, ctx)).Any(s => s.Length > 0)).ToList();
      if (shown.Count > 0) cols = shown;
    }
    JsonElement? rowRules = el.TryGetProperty("rowRules", out var rr) && rr.ValueKind == JsonValueKind.Array ? rr : null;
    var gridColor = Hex(BorderOf(el), "color") ?? Hex(el, "textColor") ?? Rgb.Black;
    var gridW = Math.Max(0.35, (Num(BorderOf(el), "width") ?? 0.26) * MmToPt);
    var tableHeaderFill = Hex(el, "headerFillColor");
    var tableHeaderText = Hex(el, "headerTextColor") ?? Hex(el, "textColor") ?? Rgb.Black;
    var size = NumIn(el, "font", "size") ?? 9;
    var gridMode = Str(el, "grid") ?? "full";
    var zebra = Hex(el, "zebraFillColor");
    var cellPad = Num(el, "cellPad") ?? 1;
    var rowH = PtToMm(size) + (Num(el, "rowPad") ?? 2.2);
    var headerSize = Num(el, "headerFontSize") ?? size;
    var noHeader = Bool(el, "noHeader") ?? false;
    var headerH = noHeader ? 0d : Num(el, "headerHeight") ?? PtToMm(headerSize) + (Num(el, "rowPad") ?? 2.2);
    var keepBelowMm = Num(el, "keepBelowMm") ?? 0;
    var lineStepMm = PtToMm(size) * 1.18;
    // Column widths are scaled to fill the table width, e.g. 20/30/50 at 180 mm become 36/54/90
    // mm; a column without w gets an equal share before scaling.
    var widths = cols.Select(cc => Num(cc, "w") ?? wMm / cols.Count).ToArray();
    var totalW = widths.Sum();
    if (totalW > 0)
      for (int i = 0; i < widths.Length; i++)
        widths[i] = widths[i] / totalW * wMm;
    // Up to 4 records side by side: each column shrinks to 1/across, and the header and width list
    // repeat across times.
    var across = (int)Math.Clamp(Num(el, "columnsAcross") ?? 1, 1, 4);
    if (across > 1)
      for (int i = 0; i < widths.Length; i++)
        widths[i] /= across;
    var fullWidths = across == 1 ? widths : Enumerable.Repeat(widths, across).SelectMany(ws => ws).ToArray();
    var headerCells = cols.Select(cc => new Cell(Str(cc, "header") ?? Str(cc, "binding") ?? "",
      Hex(cc, "headerFillColor") ?? tableHeaderFill, Hex(cc, "headerTextColor") ?? tableHeaderText,
      Str(cc, "align") ?? "left", true)).ToList();
    var headerAll = across == 1 ? headerCells : Enumerable.Repeat(headerCells, across).SelectMany(hc => hc).ToList();
    var y = topMm;
    var hasSummaryRow = cols.Any(HasSummary);
    string? openGroup = null;
    var openGroupRtl = false;
    // Carry rows only appear when a column sums; rowsSoFar feeds their running totals.
    var carry = (Bool(el, "carryForward") ?? false)
      && cols.Any(cc => string.Equals(Str(cc, "summary"), "sum", StringComparison.OrdinalIgnoreCase));
    var rowsSoFar = new List<IReadOnlyDictionary<string, object?>>();
    var dataRowIndex = 0;

    // On a continuation page a group that is still open repeats its header, marked "(cont.)";
    // force skips the room check so it cannot trigger another break.
    void DrawHeader()
    {
      if (!noHeader)
      {
        DrawRow(c, xMm, y, fullWidths, headerH, page, gridColor, gridW, headerAll, headerSize, gridMode, cellPad);
        y += headerH;
      }
      if (openGroup != null) DrawGroupHeader(openGroup + " (cont.)", openGroupRtl, true);
    }

    // Running total of the rows so far, at the foot and head of a page break.
    void DrawCarryRow(string label)
    {
      // The running total covers every data row drawn so far. The first column shows the label
      // unless it is itself a sum column.
      var scope = SubData(tableData, rowsSoFar);
      var cells = cols.Select((cc, i) => new Cell(
        string.Equals(Str(cc, "summary"), "sum", StringComparison.OrdinalIgnoreCase)
          ? ColumnAggregate(cc, "sum", scope, ctx) : i == 0 ? label : "",
        Hex(cc, "fillColor"), Hex(cc, "textColor") ?? Rgb.Black, Str(cc, "align") ?? "left", true)).ToList();
      DrawRow(c, xMm, y, widths, rowH, page, gridColor, gridW, cells, size, gridMode, cellPad);
      y += rowH;
    }

    // Order on a break: "Carried forward" at the foot of the old page, then the new page, the
    // repeated header, and "Brought forward" at the top.
    void BreakPage()
    {
      if (carry && rowsSoFar.Count > 0) DrawCarryRow("Carried forward");
      y = nextPage();
      DrawHeader();
      if (carry && rowsSoFar.Count > 0) DrawCarryRow("Brought forward");
    }

    void EnsureRowRoom()
    {
      // With carry on, an extra row is kept free so the carried-forward row always fits below the
      // last data row.
      if (y + rowH + (carry ? rowH : 0) > contentBottomMm + 0.01) BreakPage();
    }

    void DrawSummary(TemplateData scope)
    {
      EnsureRowRoom();
      var cells = cols.Select(cc => new Cell(
        HasSummary(cc) ? ColumnAggregate(cc, Str(cc, "summary")!, scope, ctx) : Str(cc, "summaryLabel") ?? "",
        Hex(cc, "fillColor"), Hex(cc, "textColor") ?? Rgb.Black, Str(cc, "align") ?? "left", true)).ToList();
      // In multi-record mode only the first set of columns carries the summary; the other sets are
      // padded with blank cells.
      for (int i = 1; i < across; i++)
        cells.AddRange(cols.Select(cc => new Cell("", null, Rgb.Black, Str(cc, "align") ?? "left", true)));
      DrawRow(c, xMm, y, fullWidths, rowH, page, gridColor, gridW, cells, size, gridMode, cellPad);
      y += rowH;
    }

    void DrawGroupHeader(string label, bool rtl, bool force = false)
    {
      // A group header never sits alone at the page foot.
      if (!force && y + rowH * (hasSummaryRow ? 3 : 2) > contentBottomMm + 0.01 && y > topMm + 0.01)
        BreakPage();
      else if (!force)
        EnsureRowRoom();
      if ((Hex(el, "groupHeaderFillColor") ?? tableHeaderFill) is { } fill)
        c.FillRect(Pt(xMm), page.HeightPt - Pt(y + rowH), Pt(wMm), Pt(rowH), fill);
      c.StrokeRect(Pt(xMm), page.HeightPt - Pt(y + rowH), Pt(wMm), Pt(rowH), gridColor, gridW);
      var textColour = Hex(el, "groupHeaderTextColor") ?? Hex(el, "textColor") ?? Rgb.Black;
      c.Text(Pt(xMm + 1.5), page.HeightPt - Pt(y + rowH - 1.4), Pt(wMm - 3), label, size, textColour, true,
        rtl ? "right" : "left", rtl, true);
      y += rowH;
    }

    (List<WrapCellSpec> Cells, double Height) MeasureRow(IReadOnlyDictionary<string, object?> row, int rn)
    {
      var cells = new List<WrapCellSpec>(cols.Count);
      int maxLines = 1;
      // Measures one row: each cell's wrapped lines plus the tallest line count decide the row
      // height, and colours from row and column rules are worked out here as well.
      for (int i = 0; i < cols.Count; i++)
      {
        var cc = cols[i];
        if (Str(cc, "kind") == "image")
        {
          var picH = Math.Clamp(Num(cc, "imageH") ?? 12, 4, 40);
          var binding = Str(cc, "binding");
          var src = binding != null && row.TryGetValue(binding, out var v) ? v as string : null;
          EmbeddableImage? img = null;
          if (src != null) _cellImages?.TryGetValue(src, out img);
          // Picture cells add line steps until the picture plus 1.6 mm fits, e.g. a 12 mm picture
          // with 5.38 mm rows and 3.75 mm steps needs ceil(2.2)+1 = 4 lines, giving a row of about
          // 16.6 mm.
          if (picH + 1.6 > rowH + (maxLines - 1) * lineStepMm)
            maxLines = Math.Max(maxLines, (int)Math.Ceiling((picH + 1.6 - rowH) / lineStepMm) + 1);
          var placeholder = Bool(cc, "placeholder") ?? PictureDraw.IsItemPicture(Str(cc, "binding"));
          cells.Add(new WrapCellSpec(new List<string> { "" }, Hex(cc, "fillColor"), Rgb.Black,
            Str(cc, "align") ?? "center", false, false, 0,
            new CellPic(img, Str(cc, "fit") ?? "contain", PictureDraw.RadiusPt(cc), placeholder)));
          continue;
        }
        var text = ResolveCell(cc, row, rn, tableData, ctx);
        var rtl = Bool(cc, "rtl") ?? false;
        int firstLines = 0;
        List<string> lines;
        // With firstLineBold and a newline, the text up to the first newline wraps at 94% width
        // (room for bold) and firstLines counts those lines; without a newline the whole text
        // wraps at 94% and counts as the first lines.
        if ((Bool(cc, "firstLineBold") ?? false) && text.Contains('\n'))
        {
          var nl = text.IndexOf('\n');
          lines = WrapCell(c, text.Substring(0, nl), widths[i] * 0.94, size, rtl);
          firstLines = lines.Count;
          lines.AddRange(WrapCell(c, text[(nl + 1)..], widths[i], size, rtl));
        }
        else
        {
          lines = WrapCell(c, text, widths[i], size, rtl);
          if (Bool(cc, "firstLineBold") ?? false)
          {
            lines = WrapCell(c, text, widths[i] * 0.94, size, rtl);
            firstLines = lines.Count;
          }
        }
        if (lines.Count > maxLines) maxLines = lines.Count;
        var fill = Hex(cc, "fillColor");
        var colour = Hex(cc, "textColor") ?? Rgb.Black;
        var hasRules = cc.TryGetProperty("rules", out var rules) && rules.ValueKind == JsonValueKind.Array;
        if (rowRules.HasValue || hasRules)
        {
          var scope = RowScope(tableData, row);
          var rowCtx = ctx with { Row = rn };
          // Table-level row rules run first and column rules after them, so a column rule wins
          // where both set a colour.
          if (rowRules is { } tableRules) ConditionalFormat.Colours(tableRules, scope, rowCtx, ref fill, ref colour);
          if (hasRules) ConditionalFormat.Colours(rules, scope, rowCtx, ref fill, ref colour);
        }
        var paraRtl = BidiText.IsRtlParagraph(text, rtl);
        var align = Str(cc, "align") ?? ((Bool(cc, "autoDir") ?? false) && paraRtl ? "right" : "left");
        cells.Add(new WrapCellSpec(lines, fill, colour, align, rtl, paraRtl, firstLines));
      }
      return (cells, rowH + (maxLines - 1) * lineStepMm);
    }

    void DrawDataRow(IReadOnlyDictionary<string, object?> row, int rn, double extraBelowMm = 0)
    {
      var (cells, rowHeight) = MeasureRow(row, rn);
      // Moves to a new page when the row, plus a carry row if carry is on, passes the bottom, but
      // never for the first row at the table top, which would only leave an empty page.
      if (y + rowHeight + (carry ? rowH : 0) > contentBottomMm + 0.01 && y > topMm + 0.01)
        BreakPage();
      else if (extraBelowMm > 0 && y + rowHeight + extraBelowMm > contentBottomMm + 0.01 && y > topMm + 0.01
        && extraBelowMm < contentBottomMm * 0.9)
        BreakPage();
      // Zebra counts data rows only, so group headers and carry rows do not change the stripe
      // pattern; a cell's own or rule fill takes priority.
      if (zebra is { } stripe && dataRowIndex % 2 == 1)
        for (int i = 0; i < cells.Count; i++)
          if (!cells[i].Fill.HasValue)
            cells[i] = cells[i] with { Fill = stripe };
      DrawWrappedRow(c, xMm, y, widths, rowHeight, page, gridColor, gridW, cells, size, lineStepMm, gridMode, cellPad);
      y += rowHeight;
      rowsSoFar.Add(row);
      dataRowIndex++;
    }

    // Several records side by side in one printed row.
    void DrawAcrossRow(List<IReadOnlyDictionary<string, object?>> chunk, int firstRn)
    {
      var cells = new List<WrapCellSpec>(cols.Count * across);
      int maxLines = 1;
      for (int a = 0; a < across; a++)
        for (int i = 0; i < cols.Count; i++)
        {
          var cc = cols[i];
          // The last chunk may be short; the missing records become blank cells so the grid stays
          // complete.
          if (a >= chunk.Count)
          {
            cells.Add(new WrapCellSpec(new List<string> { "" }, null, Rgb.Black, "left", false));
            continue;
          }
          var lines = WrapCell(c, ResolveCell(cc, chunk[a], firstRn + a, tableData, ctx), widths[i], size, false);
          if (lines.Count > maxLines) maxLines = lines.Count;
          cells.Add(new WrapCellSpec(lines, Hex(cc, "fillColor"), Hex(cc, "textColor") ?? Rgb.Black,
            Str(cc, "align") ?? "left", Bool(cc, "rtl") ?? false));
        }
      var rowHeight = rowH + (maxLines - 1) * lineStepMm;
      // Multi-record rows break without carry rows.
      if (y + rowHeight > contentBottomMm + 0.01 && y > topMm + 0.01)
      {
        y = nextPage();
        DrawHeader();
      }
      DrawWrappedRow(c, xMm, y, fullWidths, rowHeight, page, gridColor, gridW, cells, size, lineStepMm, gridMode, cellPad);
      y += rowHeight;
      rowsSoFar.AddRange(chunk);
    }

    DrawHeader();
    var serial = 0;
    var groupBy = Str(el, "groupBy");
    if (across > 1)
    {
      for (int start = 0; start < tableRows.Count; start += across)
        DrawAcrossRow(tableRows.Skip(start).Take(across).ToList(), start + 1);
    }
    else if (groupBy is { Length: > 0 })
    {
      var groupLabel = Str(el, "groupLabel");
      var groupRtl = Bool(el, "groupRtl") ?? false;
      var resetSerial = Bool(el, "resetSerialPerGroup") ?? false;
      var groupPageBreak = Bool(el, "groupPageBreak") ?? false;
      var sortField = Str(el, "groupSortBy");
      // Rows are ordered by the ordinal order of the formatted group key (or the sort field) so
      // equal keys are next to each other; OrderBy is stable, so rows within a group keep their
      // filtered order.
      var ordered = (sortField is { Length: > 0 }
        ? tableRows.OrderBy(r => GroupSortKey(r, sortField), StringComparer.Ordinal)
            .GroupBy(r => GroupKey(r, groupBy)).SelectMany(g => g)
        : tableRows.OrderBy(r => GroupKey(r, groupBy), StringComparer.Ordinal)).ToList();
      var grandSummary = hasSummaryRow && Bool(el, "grandSummary") != false;
      string? currentKey = null;
      var groupRows = new List<IReadOnlyDictionary<string, object?>>();

      void CloseGroup()
      {
        if (currentKey != null && hasSummaryRow) DrawSummary(SubData(tableData, groupRows));
      }

      for (int i = 0; i < ordered.Count; i++)
      {
        var row = ordered[i];
        var key = GroupKey(row, groupBy);
        if (key != currentKey)
        {
          // The previous group's subtotal is drawn before the next header; openGroup is cleared
          // first so a break during the new header does not repeat the old label as "(cont.)".
          CloseGroup();
          openGroup = null;
          if (groupPageBreak && currentKey != null && y > topMm + 0.01)
          {
            y = nextPage();
            DrawHeader();
          }
          currentKey = key;
          groupRows = new List<IReadOnlyDictionary<string, object?>>();
          if (resetSerial) serial = 0;
          var label = groupLabel is { Length: > 0 } ? groupLabel + " " + key : key;
          DrawGroupHeader(label, groupRtl);
          openGroup = label;
          openGroupRtl = groupRtl;
        }
        serial++;
        var lastInGroup = i == ordered.Count - 1 || GroupKey(ordered[i + 1], groupBy) != key;
        // The last row of a group keeps room for its subtotal, and the table's last row also keeps
        // room for the following bands and the grand total.
        var reserve = (lastInGroup && hasSummaryRow ? rowH : 0)
          + (i == ordered.Count - 1 ? tailReserveMm + (grandSummary ? rowH : 0) : 0);
        DrawDataRow(row, serial, reserve);
        groupRows.Add(row);
      }
      CloseGroup();
    }
    else
    {
      // keepBelowMm: the last rows move to the next page together with what follows them.
      var checkAt = keepBelowMm > 0 ? Math.Max(0, tableRows.Count - 2) : int.MaxValue;
      for (int i = 0; i < tableRows.Count; i++)
      {
        serial++;
        if (i == checkAt)
        {
          double restMm = 0;
          for (int k = i; k < tableRows.Count; k++)
            restMm += MeasureRow(tableRows[k], k + 1).Height;
          if (y + restMm + keepBelowMm > contentBottomMm + 0.01 && y > topMm + headerH + 0.01)
            BreakPage();
        }
        DrawDataRow(tableRows[i], serial,
          i == tableRows.Count - 1 ? tailReserveMm + (hasSummaryRow ? rowH : 0) : 0);
      }
    }
    // The grand summary is skipped only for grouped tables that set grandSummary to false;
    // otherwise it always uses all filtered rows.
    if (hasSummaryRow && !(groupBy is { Length: > 0 } && Bool(el, "grandSummary") == false))
      DrawSummary(tableData);
    return y;
  }

  static string GroupKey(IReadOnlyDictionary<string, object?> row, string fieldName)
    => row.TryGetValue(fieldName, out var value) ? FormatValue(value, null) : "";

  /// <summary>
  /// Numbers are zero-padded to 12 integer digits so ordinal string order matches numeric order,
  /// e.g. 5 becomes "000000000005" and 12.5 becomes "000000000012.5"; missing or null values sort
  /// first as "".
  /// </summary>
  static string GroupSortKey(IReadOnlyDictionary<string, object?> row, string fieldName)
  {
    if (!row.TryGetValue(fieldName, out var value) || value == null) return "";
    if (!TryDec(value, out var d)) return FormatValue(value, null);
    if (d >= 0) return d.ToString("000000000000.####", CultureInfo.InvariantCulture);
    // Negative numbers complement each digit of a fixed-width magnitude, so larger magnitudes sort first.
    return "-" + new string((-d).ToString("000000000000.0000", CultureInfo.InvariantCulture)
      .Select(ch => ch is >= '0' and <= '9' ? (char)('9' - ch + '0') : ch).ToArray());
  }

  static TemplateData SubData(TemplateData outer, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows)
    => outer.WithCurrentRows(rows);

  static bool HasSummary(JsonElement col)
    => Str(col, "summary") is { Length: > 0 } s && !string.Equals(s, "none", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// count is the number of current rows. Other kinds collect the numbers from the formula
  /// (evaluated per row, with the row number set) or the binding, skipping values that are not
  /// numbers; avg, min and max of nothing give 0, and any other kind sums.
  /// </summary>
  static string ColumnAggregate(JsonElement col, string kind, TemplateData data, TemplateExpr.ExprContext ctx)
  {
    if (string.Equals(kind, "count", StringComparison.OrdinalIgnoreCase))
      return data.Lines.Count.ToString(CultureInfo.InvariantCulture);
    var binding = Str(col, "binding");
    var formula = Str(col, "formula");
    var values = new List<decimal>();
    int rowNo = 0;
    foreach (var line in data.Lines)
    {
      rowNo++;
      if (formula is { Length: > 0 })
      {
        var result = TemplateExpr.Eval(formula, RowScope(data, line), ctx with { Row = rowNo });
        if (decimal.TryParse(result, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
          values.Add(parsed);
      }
      else if (binding is { Length: > 0 } && line.TryGetValue(binding, out var raw) && raw != null
        && TryDec(raw, out var d))
        values.Add(d);
    }
    var total = kind.ToLowerInvariant() switch
    {
      "avg" or "average" => values.Count == 0 ? 0 : values.Sum() / values.Count,
      "min" => values.Count == 0 ? 0 : values.Min(),
      "max" => values.Count == 0 ? 0 : values.Max(),
      _ => values.Sum(),
    };
    return FormatValue(total, Str(col, "format"), data.MoneyDecimals, FormatOpts.From(col),
      data.Resolve("doc.currency") as string, data);
  }

  static string ResolveCell(JsonElement col, IReadOnlyDictionary<string, object?> row, int rowNo, TemplateData outer,
    TemplateExpr.ExprContext ctx)
  {
    // Picture columns have no text; their image is found in MeasureRow.
    if (Str(col, "kind") == "image") return "";
    if (Str(col, "formula") is { Length: > 0 } formula)
    {
      var result = TemplateExpr.Eval(formula, RowScope(outer, row), ctx with { Row = rowNo });
      return FormatComputed(result, Str(col, "format"), outer.MoneyDecimals, FormatOpts.From(col),
        outer.Resolve("doc.currency") as string, outer);
    }
    var raw = row.TryGetValue(Str(col, "binding") ?? "", out var value) ? value : null;
    // hideZero blanks a cell whose raw value reads as zero, which is also what lets the column
    // drop out when every row is blank.
    if ((Bool(col, "hideZero") ?? false) && raw != null && TryDec(raw, out var d) && d == 0) return "";
    return FormatValue(raw, Str(col, "format"), outer.MoneyDecimals, FormatOpts.From(col),
      outer.Resolve("doc.currency") as string, outer);
  }

  /// The document's root scope with the row's fields laid over it.
  static TemplateData RowScope(TemplateData outer, IReadOnlyDictionary<string, object?> row)
  {
    // Row fields replace root values with the same name, so a formula sees the row's value first
    // and the document's values otherwise.
    var merged = new Dictionary<string, object?>(outer.Root, StringComparer.Ordinal);
    foreach (var kv in row) merged[kv.Key] = kv.Value;
    return new TemplateData(merged, outer.Lines, outer.Tables);
  }

  static string FormatComputed(string result, string? format, int moneyDecimals = 2, FormatOpts opts = default,
    string? currencyCode = null, TemplateData? data = null)
  {
    // Formula results arrive as text; for numeric formats they are parsed back so they format like
    // bound numbers, and anything else is returned as it is.
    if ((format is "money" or "qty" or "number" or "percent")
      && decimal.TryParse(result, NumberStyles.Any, CultureInfo.InvariantCulture, out var n))
      return FormatValue(n, format, moneyDecimals, opts, currencyCode, data);
    return result;
  }

  /// <summary>
  /// Greedy word wrap inside widthMm minus 2 mm, at least 1 mm. Empty text gives one empty line so
  /// every cell has a height; carriage returns are dropped, each newline starts a paragraph, and
  /// runs of spaces collapse.
  /// </summary>
  static List<string> WrapCell(PdfCanvas c, string text, double widthMm, double sizePt, bool rtl = false)
  {
    var maxPt = Pt(Math.Max(1, widthMm - 2));
    var lines = new List<string>();
    if (string.IsNullOrEmpty(text))
    {
      lines.Add("");
      return lines;
    }
    rtl = BidiText.IsRtlParagraph(text, rtl);
    foreach (var para in text.Replace("\r", "").Split('\n'))
    {
      if (lines.Count >= MaxWrapLines) break;
      var line = "";
      foreach (var word in SplitToFit(c, para.Split(' ', StringSplitOptions.RemoveEmptyEntries), maxPt, sizePt, rtl))
      {
        if (lines.Count >= MaxWrapLines) break;
        var candidate = line.Length == 0 ? word : line + " " + word;
        // The first word on a line is always taken, because SplitToFit has already cut words
        // longer than the line.
        if (line.Length == 0 || c.TextWidthPt(candidate, sizePt, rtl, false, false) <= maxPt)
          line = candidate;
        else
        {
          lines.Add(line);
          line = word;
        }
      }
      if (lines.Count < MaxWrapLines) lines.Add(line);
    }
    if (lines.Count == 0) lines.Add("");
    // At most MaxWrapLines lines are returned; text past that is not shown.
    return lines.Count <= MaxWrapLines ? lines : lines.GetRange(0, MaxWrapLines);
  }

  /// Words of one paragraph, each one longer than the line cut into pieces that fit.
  static IEnumerable<string> SplitToFit(PdfCanvas c, IEnumerable<string> tokens, double maxPt, double sizePt,
    bool rtl = false)
  {
    bool Fits(string s) => c.TextWidthPt(s, sizePt, rtl, false, false) <= maxPt;
    foreach (var token in tokens)
    {
      var rest = token;
      if (rest.Length > MaxTokenChars)
        rest = rest.Substring(0, char.IsHighSurrogate(rest[MaxTokenChars - 1]) ? MaxTokenChars - 1 : MaxTokenChars);
      // Binary search for the longest prefix that fits, e.g. a 20-character token that fits at 12
      // gives a 12-character piece and the rest is tried again. lo never drops below 1, so the
      // loop always moves forward; a single character wider than the line is returned alone.
      while (rest.Length > 1 && !Fits(rest))
      {
        int lo = 1, hi = rest.Length - 1;
        while (lo < hi)
        {
          var mid = (lo + hi + 1) / 2;
          if (Fits(rest.Substring(0, mid))) lo = mid;
          else hi = mid - 1;
        }
        var cut = lo;
        // Steps back one character so a surrogate pair is never split across pieces.
        if (cut > 1 && char.IsHighSurrogate(rest[cut - 1])) cut--;
        yield return rest.Substring(0, cut);
        rest = rest.Substring(cut);
      }
      yield return rest;
    }
  }

  static string ResolveText(JsonElement el, TemplateData data, TemplateExpr.ExprContext ctx)
  {
    // Priority: formula, then binding, then literal text. With a binding, a non-empty "text"
    // becomes a "Label: value" prefix, shown only when the value is not empty.
    if (Str(el, "formula") is { Length: > 0 } formula) return TemplateExpr.Eval(formula, data, ctx);
    if (Str(el, "binding") is { Length: > 0 } binding)
    {
      var value = FormatValue(data.Resolve(binding), Str(el, "format"), data.MoneyDecimals, FormatOpts.From(el),
        data.Resolve("doc.currency") as string, data);
      return Str(el, "text") is { Length: > 0 } label && value.Length > 0 ? label + ": " + value : value;
    }
    return Interpolate(Str(el, "text") ?? "", el, data);
  }

  static string Interpolate(string text, JsonElement el, TemplateData data)
  {
    if (!TextPlaceholders.Has(text)) return text;
    return TextPlaceholders.Apply(text, (path, fmt) =>
    {
      // Placeholder paths not on the allowed list, and values that are null, print as empty.
      if (!TextPlaceholders.IsAllowedPath(path, path.StartsWith("item.", StringComparison.Ordinal))) return "";
      var value = data.Resolve(path);
      if (value == null) return "";
      var format = fmt ?? TemplateDictionary.FormatOfPath(path);
      // A date format turns on Any so that FormatValue applies date formatting; other formats use
      // the default options.
      return FormatValue(value, format, data.MoneyDecimals,
        format == "date" ? new FormatOpts { Any = true } : default,
        data.Resolve("doc.currency") as string, data);
    });
  }

  internal static string FormatValue(object? raw, string? format, int moneyDecimals = 2, FormatOpts opts = default,
    string? currencyCode = null, TemplateData? data = null)
  {
    if (raw == null) return "";
    // Numeric formats apply only when the value reads as a number; otherwise it falls through and
    // prints as plain text.
    if ((format is "money" or "qty" or "number" or "percent") && TryDec(raw, out var n))
      return FormatNumeric(n, format, moneyDecimals, opts, currencyCode);
    if (format == "date" && opts.Any) return FormatDateValue(raw, opts, data);
    return raw as string ?? raw.ToString() ?? "";
  }

  static string FormatNumeric(decimal n, string kind, int moneyDecimals, FormatOpts opts, string? currencyCode)
  {
    // Grouping is on by default except for quantities.
    var grouping = opts.Grouping ?? kind != "qty";
    string s;
    // A quantity without explicit decimals shows up to 3 and trims trailing zeros, e.g. 1234.5
    // prints "1234.5".
    if (!opts.Decimals.HasValue && kind == "qty")
      s = Math.Abs(n).ToString(grouping ? "#,##0.###" : "0.###", CultureInfo.InvariantCulture);
    else
    {
      var defaultDecimals = kind switch
      {
        "money" => moneyDecimals,
        "qty" => 3,
        _ => 2,
      };
      var decimals = MoneyMath.NormalizeDecimals(opts.Decimals ?? defaultDecimals);
      var pattern = (grouping ? "#,##0" : "0") + (decimals == 0 ? "" : "." + new string('0', decimals));
      // The absolute value is formatted first and the sign added last, so -1234.5 as money with a
      // prefixed currency reads "-USD 1,234.50", or "(USD 1,234.50)" in parens style.
      s = Math.Abs(n).ToString(pattern, CultureInfo.InvariantCulture);
    }
    if (kind == "percent") s += "%";
    if (kind == "money" && (opts.ShowCurrency ?? false) && !string.IsNullOrWhiteSpace(currencyCode))
      s = (opts.CurrencyPosition ?? "prefix") == "suffix" ? s + " " + currencyCode : currencyCode + " " + s;
    if (n < 0)
      s = (opts.NegativeStyle ?? "minus") == "parens" ? "(" + s + ")" : "-" + s;
    return s;
  }

  static string FormatDateValue(object raw, FormatOpts opts, TemplateData? data)
  {
    DateTime? when = raw switch
    {
      DateTime dt => dt,
      DateOnly d => d.ToDateTime(TimeOnly.MinValue),
      string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) => parsed,
      _ => null,
    };
    if (!when.HasValue) return raw as string ?? raw.ToString() ?? "";
    // An explicit pattern wins unless it is "company"; then the company's date format is used, and
    // the defaults after that.
    var pattern = opts.DatePattern is { Length: > 0 } p && p != "company"
      ? p
      : data?.CompanyDateFormat ?? DisplaySettingsDto.Defaults.DateFormat;
    // Only patterns on the allowed list reach ToString; any other pattern falls back to
    // "dd/MM/yyyy".
    var safePattern = DisplaySettingsDto.Allowed.Contains(pattern) ? pattern : "dd/MM/yyyy";
    var text = when.Value.ToString(safePattern, CultureInfo.InvariantCulture);
    return (opts.IncludeTime ?? false) ? $"{text} {when.Value:HH:mm}" : text;
  }

  static bool TryDec(object raw, out decimal d)
  {
    switch (raw)
    {
      case decimal m: d = m; return true;
      case double db: d = (decimal)db; return true;
      case int i: d = i; return true;
      case long l: d = l; return true;
      case JsonElement { ValueKind: JsonValueKind.Number } je: d = je.GetDecimal(); return true;
    }
    // Anything else is read as text under the invariant culture with NumberStyles.Any, so
    // "1,234.5" counts as a number.
    return decimal.TryParse(raw.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d);
  }

  /// "@binding" for bound images, else the literal source in "text".
  static string? ImageKey(JsonElement el)
  {
    // The "@" prefix keeps bound images apart from literal sources in the shared image map.
    if (Str(el, "binding") is { Length: > 0 } binding) return "@" + binding;
    return Str(el, "text") is { Length: > 0 } text ? text : null;
  }

  static async Task<Dictionary<string, EmbeddableImage?>> ResolveImagesAsync(JsonElement layout, TemplateData data,
    CancellationToken ct)
  {
    var map = new Dictionary<string, EmbeddableImage?>();
    var stat = PageFurniture.ReadStationery(layout, data);
    if (stat.Active && stat.HasHeader && data.Resolve("company.headerImage")?.ToString() is { Length: > 0 } headerSrc)
    {
      var bytes = await ImageEmbed.ResolveBytesAsync(headerSrc, ct);
      map[" stationery-header"] = bytes == null ? null : ImageEmbed.Decode(bytes);
    }
    if (stat.Active && stat.HasFooter && data.Resolve("company.footerImage")?.ToString() is { Length: > 0 } footerSrc)
    {
      var bytes = await ImageEmbed.ResolveBytesAsync(footerSrc, ct);
      map[" stationery-footer"] = bytes == null ? null : ImageEmbed.Decode(bytes);
    }
    var page = PageSize(layout);
    var pick = PageFurniture.PickBackground(layout, page.WidthPt / MmToPt, page.HeightPt / MmToPt);
    if (pick.Pdf is { Length: > 0 } pdf)
    {
      // A PDF background uses the chosen page of that PDF (at least page 1) as a form instead of a
      // bitmap.
      var form = PdfLetterhead.Load(PdfLetterhead.FromDataUri(pdf), Math.Max(1, pick.PdfPage), out _);
      map[PageBackgroundImageKey] = form == null ? null : EmbeddableImage.FromPdf(form);
    }
    else if (pick.Image is { Length: > 0 } bgSrc)
    {
      var bytes = await ImageEmbed.ResolveBytesAsync(bgSrc, ct);
      map[PageBackgroundImageKey] = bytes == null ? null : ImageEmbed.Decode(bytes);
    }
    if (!layout.TryGetProperty("bands", out var bands) || bands.ValueKind != JsonValueKind.Array) return map;
    foreach (var band in bands.EnumerateArray())
    {
      if (!band.TryGetProperty("elements", out var els) || els.ValueKind != JsonValueKind.Array) continue;
      foreach (var el in els.EnumerateArray())
      {
        if (Str(el, "kind") == "table")
          CollectCellPictures(el, data, map);
        else if (Str(el, "kind") == "image" && ImageKey(el) is { } key && !map.ContainsKey(key))
        {
          var src = key.StartsWith("@", StringComparison.Ordinal) ? data.Resolve(key[1..])?.ToString() : key;
          var bytes = await ImageEmbed.ResolveBytesAsync(src, ct);
          map[key] = bytes == null ? null : ImageEmbed.Decode(bytes);
        }
      }
    }
    return map;
  }

  /// Inline data-URI pictures in image columns, decoded once per distinct value (capped).
  static void CollectCellPictures(JsonElement table, TemplateData data, Dictionary<string, EmbeddableImage?> map)
  {
    if (!table.TryGetProperty("columns", out var cols) || cols.ValueKind != JsonValueKind.Array) return;
    // Uses the same filter and sort as drawing, so only pictures that will be printed are decoded.
    var rows = ConditionalFormat.FilterAndSort(table, data.TableRows(Str(table, "binding")), data,
      new TemplateExpr.ExprContext(1, 1, DateTimeOffset.Now));
    foreach (var col in cols.EnumerateArray())
    {
      if (Str(col, "kind") != "image" || Str(col, "binding") is not { Length: > 0 } binding) continue;
      foreach (var row in rows)
      {
        if (row.TryGetValue(binding, out var value) && value is string src
          && src.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
          && !map.ContainsKey(src) && map.Count <= 400)
        {
          var bytes = ImageEmbed.ResolveBytesAsync(src, CancellationToken.None).GetAwaiter().GetResult();
          map[src] = bytes == null ? null : ImageEmbed.Decode(bytes);
        }
      }
    }
  }

  static Page PageSize(JsonElement layout)
  {
    if (layout.TryGetProperty("pageSize", out var ps))
    {
      // "80MM" gives an 80×297 mm page; any other string gives A4 (210×297 mm).
      if (ps.ValueKind == JsonValueKind.String)
        return ps.GetString() == "80MM" ? Orient(layout, 80, 297) : Orient(layout, 210, 297);
      if (ps.ValueKind == JsonValueKind.Object)
        return Orient(layout,
          PageFurniture.ToMm(Num(ps, "w") ?? 210, Str(ps, "unit")),
          PageFurniture.ToMm(Num(ps, "h") ?? 297, Str(ps, "unit")));
    }
    return Orient(layout, 210, 297);
  }

  static Page Orient(JsonElement layout, double wMm, double hMm)
  {
    // Landscape swaps width and height.
    if (Str(layout, "orientation") == "landscape") (wMm, hMm) = (hMm, wMm);
    return new Page(Pt(wMm), Pt(hMm));
  }

  static (double mTop, double mRight, double mBottom, double mLeft) Margins(JsonElement layout)
  {
    if (layout.TryGetProperty("margins", out var m) && m.ValueKind == JsonValueKind.Object)
      return (Num(m, "top") ?? 0, Num(m, "right") ?? 0, Num(m, "bottom") ?? 0, Num(m, "left") ?? 0);
    return (0, 0, 0, 0);
  }

  /// <summary>
  /// Height used when a band has none. Table bands default to 0 because their table sets the
  /// height.
  /// </summary>
  static double DefaultBandMm(string kind) => kind switch
  {
    "header" => 40,
    "table" => 0,
    "summary" => 30,
    "footer" => 15,
    _ => 20,
  };

  static double PtToMm(double pt) => pt / MmToPt;

  /// <summary>
  /// Line height is 1.4 times the font size, e.g. 10 pt ≈ 3.53 mm gives ≈ 4.94 mm.
  /// </summary>
  static double LineHeightMm(JsonElement el) => PtToMm(NumIn(el, "font", "size") ?? 10) * 1.4;

  /// <summary>
  /// A missing border gives a default element, which every reader below treats as absent, so
  /// callers need no separate check.
  /// </summary>
  static JsonElement BorderOf(JsonElement el)
    => el.ValueKind == JsonValueKind.Object && el.TryGetProperty("border", out var b) ? b : default;

  static string? Str(JsonElement e, string prop)
    => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
      ? v.GetString() : null;

  /// <summary>
  /// A value of the wrong JSON type reads as absent, e.g. "height": "20" gives null and the band
  /// default is used.
  /// </summary>
  static double? Num(JsonElement e, string prop)
    => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number
      ? v.GetDouble() : null;

  static double? NumIn(JsonElement e, string obj, string prop)
    => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(obj, out var o) && o.ValueKind == JsonValueKind.Object
      ? Num(o, prop) : null;

  static bool? Bool(JsonElement e, string prop)
    => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v)
      && v.ValueKind is JsonValueKind.True or JsonValueKind.False
      ? v.GetBoolean() : null;

  static Rgb? Hex(JsonElement e, string prop) => Rgb.Parse(Str(e, prop));

  sealed record FlowPrep(string Text, Rgb Color, TextStyle Style, double Pad, FlowOptions Opts, FlowResult Flow);

  readonly record struct SubStyle(Rgb? HeaderSub, Rgb? DetailSub);

  readonly record struct Cell(string Text, Rgb? Fill, Rgb Colour, string Align, bool Bold);

  readonly record struct CellPic(EmbeddableImage? Img, string Fit, double RadiusPt, bool Placeholder);

  readonly record struct WrapCellSpec(List<string> Lines, Rgb? Fill, Rgb Colour, string Align, bool Rtl,
    bool ParagraphRtl = false, int FirstLines = 0, CellPic? Pic = null);

  /// <summary>
  /// Number and date options from a layout's formatOptions object; each null field leaves the
  /// formatter's default in place.
  /// </summary>
  internal readonly record struct FormatOpts(int? Decimals, bool? Grouping, bool? ShowCurrency,
    string? CurrencyPosition, string? NegativeStyle, string? DatePattern, bool? IncludeTime)
  {
    /// True when the options came from the layout (or were asked for explicitly).
    public bool Any { get; init; }

    public static FormatOpts From(JsonElement parent)
    {
      if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty("formatOptions", out var o)
        || o.ValueKind != JsonValueKind.Object)
        return default;
      // Any is set whenever a formatOptions object exists, which enables date formatting even if
      // the object is empty; decimals are truncated to an integer.
      return new FormatOpts(
        Num(o, "decimals") is { } d ? (int)d : (int?)null,
        Bool(o, "grouping"), Bool(o, "showCurrency"),
        Str(o, "currencyPosition"), Str(o, "negativeStyle"), Str(o, "datePattern"),
        Bool(o, "includeTime")) { Any = true };
    }
  }

  /// <summary>
  /// Page size in points, width first, after orientation is applied.
  /// </summary>
  readonly record struct Page(double WidthPt, double HeightPt);
}
