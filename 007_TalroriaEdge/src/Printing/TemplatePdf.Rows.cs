/*
 * The rest of TemplatePdf (TemplatePdf.cs is partial): the table row painters and the conditional
 * formatting of elements and table rows (rules: [{when, textColor, fillColor, bold}], rowRules,
 * rowFilter, sortBy: [{field, dir}]) as the template validator defines them.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talroria.Edge.Printing;

public static partial class TemplatePdf
{
  /// <summary>Grid lines of one row: "full" boxes every cell, "rows" rules the row's bottom, "none" draws none.</summary>
  static void StrokeGrid(PdfCanvas c, double x, double yBottom, double w, double rowH, Rgb gridColor, double gridW, string gridMode)
  {
    if (gridMode == "none") return;
    if (gridMode == "rows") c.StrokeLine(Pt(x), yBottom, Pt(x + w), yBottom, gridColor, gridW);
    else c.StrokeRect(Pt(x), yBottom, Pt(w), Pt(rowH), gridColor, gridW);
  }

  static void DrawRow(PdfCanvas c, double xMm, double topMm, double[] widths, double rowH,
                      Page page, Rgb gridColor, double gridW, List<Cell> cells, double size, string gridMode, double cellPad)
  {
    double x = xMm;
    double yBottom = page.HeightPt - Pt(topMm + rowH);
    for (int i = 0; i < cells.Count && i < widths.Length; i++)
    {
      double w = widths[i];
      if (cells[i].Fill is { } f) c.FillRect(Pt(x), yBottom, Pt(w), Pt(rowH), f);
      if (gridMode != "rows") StrokeGrid(c, x, yBottom, w, rowH, gridColor, gridW, gridMode);
      double textMm = topMm + rowH - 1.4;
      c.Text(Pt(x + cellPad), page.HeightPt - Pt(textMm), Pt(Math.Max(0, w - 2 * cellPad)), cells[i].Text, size,
             cells[i].Colour, cells[i].Bold, cells[i].Align, false);
      x += w;
    }
    if (gridMode == "rows") StrokeGrid(c, xMm, yBottom, x - xMm, rowH, gridColor, gridW, gridMode);
  }

  static void DrawWrappedRow(PdfCanvas c, double xMm, double topMm, double[] widths, double rowH,
      Page page, Rgb gridColor, double gridW, List<WrapCellSpec> cells, double size, double lineStep,
      string gridMode, double cellPad)
  {
    double x = xMm;
    double yBottom = page.HeightPt - Pt(topMm + rowH);
    double firstTextMm = topMm + PtToMm(size) + 0.8;
    for (int i = 0; i < cells.Count && i < widths.Length; i++)
    {
      double w = widths[i];
      var cell = cells[i];
      if (cell.Fill is { } f) c.FillRect(Pt(x), yBottom, Pt(w), Pt(rowH), f);
      if (gridMode != "rows") StrokeGrid(c, x, yBottom, w, rowH, gridColor, gridW, gridMode);
      if (cell.Pic is { } pic)
      {
        // The picture fills the cell inside the padding, top to bottom of the row.
        double pw = Math.Max(0, w - 2 * cellPad), ph = Math.Max(0, rowH - 1.6);
        PictureDraw.Draw(c, Pt(x + cellPad), yBottom + Pt(0.8), Pt(pw), Pt(ph), pic.Img, pic.Fit, pic.RadiusPt, pic.Placeholder);
      }
      else
      {
        var lines = cell.Lines;
        for (int ln = 0; ln < lines.Count; ln++)
        {
          // With firstLineBold the first FirstLines lines are the bold title; the lines under it
          // take the table's detail sub-colour when one is set.
          bool bold = ln < cell.FirstLines;
          var colour = cell.FirstLines > 0 && ln >= cell.FirstLines ? _tableSub.DetailSub ?? cell.Colour : cell.Colour;
          c.Text(Pt(x + cellPad), page.HeightPt - Pt(firstTextMm + ln * lineStep), Pt(Math.Max(0, w - 2 * cellPad)), lines[ln],
              size, colour, bold, cell.Align, cell.ParagraphRtl);
        }
      }
      x += w;
    }
    if (gridMode == "rows") StrokeGrid(c, xMm, yBottom, x - xMm, rowH, gridColor, gridW, gridMode);
  }

  /// <summary>Rules that restyle an element or a table row when their condition holds, and the
  /// table's row filter and sort.</summary>
  static class ConditionalFormat
  {
    /// <summary>Every rule whose <c>when</c> holds, in order (a later rule wins), applied to a copy of the element.</summary>
    public static JsonElement Apply(JsonElement el, JsonElement rules, TemplateData data, TemplateExpr.ExprContext ctx)
    {
      JsonObject? copy = null;
      foreach (var rule in rules.EnumerateArray())
      {
        if (!Holds(rule, data, ctx)) continue;
        copy ??= JsonNode.Parse(el.GetRawText())!.AsObject();
        if (Str(rule, "textColor") is { } tc) copy["textColor"] = tc;
        if (Str(rule, "fillColor") is { } fc) copy["fillColor"] = fc;
        if (Bool(rule, "bold") is { } bold)
        {
          var font = copy["font"] as JsonObject ?? new JsonObject();
          if (copy["font"] is null) copy["font"] = font;
          font["weight"] = bold ? 700 : 400;
        }
      }
      return copy is null ? el : JsonDocument.Parse(copy.ToJsonString()).RootElement.Clone();
    }

    /// <summary>Fill and text colours of a table cell after the matching rules (a later rule wins).</summary>
    public static void Colours(JsonElement rules, TemplateData scope, TemplateExpr.ExprContext ctx, ref Rgb? fill, ref Rgb colour)
    {
      foreach (var rule in rules.EnumerateArray())
      {
        if (!Holds(rule, scope, ctx)) continue;
        if (Hex(rule, "fillColor") is { } f) fill = f;
        if (Hex(rule, "textColor") is { } t) colour = t;
      }
    }

    /// <summary>The table's rows kept by <c>rowFilter</c> and ordered by <c>sortBy</c> (stable, at most five keys).</summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, object?>> FilterAndSort(JsonElement table,
        IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, TemplateData data, TemplateExpr.ExprContext ctx)
    {
      IEnumerable<IReadOnlyDictionary<string, object?>> kept = rows;
      if (Str(table, "rowFilter") is { Length: > 0 } filter)
        kept = rows.Where((row, i) => TemplateExpr.EvalTruthy(filter, RowScope(data, row), ctx with { Row = i + 1 })).ToList();
      if (table.TryGetProperty("sortBy", out var sort) && sort.ValueKind == JsonValueKind.Array)
      {
        IOrderedEnumerable<IReadOnlyDictionary<string, object?>>? ordered = null;
        foreach (var key in sort.EnumerateArray().Take(5))
        {
          if (key.ValueKind != JsonValueKind.Object || Str(key, "field") is not { Length: > 0 } field) continue;
          bool desc = Str(key, "dir") == "desc";
          Func<IReadOnlyDictionary<string, object?>, object?> by = r => r.TryGetValue(field, out var v) ? v : null;
          ordered = ordered is null
            ? desc ? kept.OrderByDescending(by, SortComparer.Instance) : kept.OrderBy(by, SortComparer.Instance)
            : desc ? ordered.ThenByDescending(by, SortComparer.Instance) : ordered.ThenBy(by, SortComparer.Instance);
        }
        if (ordered is not null) kept = ordered;
      }
      return kept as IReadOnlyList<IReadOnlyDictionary<string, object?>> ?? kept.ToList();
    }

    static bool Holds(JsonElement rule, TemplateData data, TemplateExpr.ExprContext ctx) =>
      rule.ValueKind == JsonValueKind.Object && Str(rule, "when") is { Length: > 0 } when
      && TemplateExpr.EvalTruthy(when, data, ctx);

    /// <summary>Numbers compare as numbers, everything else as text; blanks sort first.</summary>
    sealed class SortComparer : IComparer<object?>
    {
      public static readonly SortComparer Instance = new();
      public int Compare(object? a, object? b)
      {
        if (Number(a) is { } x && Number(b) is { } y) return x.CompareTo(y);
        return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture) ?? "",
          Convert.ToString(b, CultureInfo.InvariantCulture) ?? "", StringComparison.OrdinalIgnoreCase);
      }
      static decimal? Number(object? v) => v switch
      {
        null => null,
        decimal d => d,
        double d => (decimal)d,
        int i => i,
        long l => l,
        string s when decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var p) => p,
        JsonElement { ValueKind: JsonValueKind.Number } j => j.GetDecimal(),
        _ => null,
      };
    }
  }
}
