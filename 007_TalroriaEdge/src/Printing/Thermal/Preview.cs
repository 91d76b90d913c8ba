using System.Collections.Generic;

namespace Talroria.Edge.Printing.Thermal {
  /// <summary>
  /// A trace item lowered from page points (SVG<->PDF user space, y-up baseline)
  /// to millimetres with y measured DOWN (top-left browser frame). `Kind` is
  /// text|barcode|line|image; `Text` for barcode is the payload, `BarType` the
  /// barcode type; line uses X/W as the stroke position/length.
  /// </summary>
  public sealed record PlanItem(
    string Kind, double X, double Y, double W, double H,
    string Text = "", double SizePt = 0, bool Bold = false, string BarType = "", bool Rtl = false,
    MonoBitmap Bitmap = null);

  /// <summary>
  /// Engine-semantic, resolution-independent description of ONE pass of the
  /// document — the single source of truth for both the browser preview and
  /// the exact print raster. Built from TemplatePdf's DrawTrace (page points).
  /// </summary>
  public sealed class PrintPlan {
    public double WidthMm { get; init; }
    public double HeightMm { get; init; }
    public List<PlanItem> Items { get; init; } = new();

    /// <summary>
    /// 72 points per 25.4 mm, about 2.835 points per millimetre; e.g. 144 pt becomes about 50.8 mm.
    /// </summary>
    const double MmToPt = 72.0 / 25.4;

    /// <summary>
    /// Lower a drawing trace to a flat plan. `imageResolver` lets the host
    /// supply a decoded/processed image for image items without an embedded
    /// engine bitmap so even previews/pdf-clips show unsupported media.
    /// Items whose engine bitmap is present are NOT re-resolved.
    /// </summary>
    public static PrintPlan FromTrace(TemplatePdf.TraceResult t, System.Func<PlanItem, MonoBitmap> imageResolver = null) {
      var items = new List<PlanItem>();
      double pageH = t.HeightMm;
      double contentBottomMm = t.FittedHeightMm;
      foreach (var it in t.Items) {
        // Each page's items are shifted down by whole page heights so all pages stack into one
        // continuous top-left frame.
        double off = it.Page * pageH;
        // traces are baseline/bottom-left in the full PDF page space (points);
        // convert to top-left mm:  topMm = off + pageH - (y + h)/2.834
        double Top(double yPt, double hPt) => off + pageH - (yPt + hPt) / MmToPt;
        switch (it.Kind) {
          case "text":
            // Blank text and blank barcode payloads produce no item.
            if (string.IsNullOrWhiteSpace(it.Text)) break;
            items.Add(new PlanItem("text", it.X / MmToPt, Top(it.Y, it.H), it.W / MmToPt, it.H / MmToPt,
              it.Text, it.Size, it.Bold, "", it.Aux == "rtl"));
            break;
          case "barcode":
            if (string.IsNullOrWhiteSpace(it.Text)) break;
            items.Add(new PlanItem("barcode", it.X / MmToPt, Top(it.Y, it.H), it.W / MmToPt, it.H / MmToPt,
              it.Text, 0, false, it.Aux));
            break;
          case "line":
            // Lines have no height: Y is taken as the stroke position itself, so it is flipped
            // without subtracting a height.
            items.Add(new PlanItem("line", it.X / MmToPt, off + pageH - it.Y / MmToPt, it.W / MmToPt, 0));
            break;
          case "image": {
            // Images covering at least 95% of the page width and 80% of the page height are
            // dropped as page backgrounds; the thresholds are compared in points, hence the MmToPt
            // factor on the mm page size.
            if (it.W >= t.WidthMm * MmToPt * 0.95 && it.H >= pageH * MmToPt * 0.8) break; // full bleed
            var pi = new PlanItem("image", it.X / MmToPt, Top(it.Y, it.H), it.W / MmToPt, it.H / MmToPt);
            MonoBitmap bmp = null;
            // Aux carries an index into t.Images; a non-numeric or out-of-range index falls
            // through to the resolver.
            if (int.TryParse(it.Aux, out int ii) && ii >= 0 && ii < t.Images.Count) {
              bmp = MonoBitmap.FromEmbeddable(t.Images[ii], 1200);
            }
            if (bmp == null) bmp = imageResolver?.Invoke(pi);
            if (bmp != null) items.Add(pi with { Bitmap = bmp });
            break;
          }
        }
      }
      // A single-page trace with a positive fitted height uses that content bottom, so the plan
      // ends where content ends; otherwise it spans every page, with at least one page height even
      // when Pages is zero.
      double heightMm = t.Pages <= 1 && contentBottomMm > 0 ? contentBottomMm : pageH * System.Math.Max(1, t.Pages);
      return new PrintPlan { WidthMm = t.WidthMm, HeightMm = heightMm, Items = items };
    }
  }

  public sealed record PreviewPageDto(string PngBase64, int WidthPx, int HeightPx, int Copies);

  /// <summary>
  /// Wire shape shared with the product: the POST /labels/preview response and
  /// the /preview-*.json fixtures.
  /// </summary>
  public sealed record PrintPreviewDto(
    string Language, int ByteCount, string Hex, bool HexTruncated, string Text,
    IReadOnlyList<string> Listing, IReadOnlyList<string> Notes, IReadOnlyList<string> Warnings,
    IReadOnlyList<PreviewPageDto> Pages);
}
