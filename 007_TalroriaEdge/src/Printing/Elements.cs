using System.Text;

namespace Talroria.Edge.Printing;

/// <summary>
/// Builds the element list of a fixed report template as JSON fragments. Each element is placed at an
/// absolute box (x, y, w[, h]) in mm; <see cref="Bottom"/> tracks the lowest edge reached so far so the
/// next element can be placed below it.
/// </summary>
public sealed class Elements
{
    private readonly PaperFormat _f;
    public double Bottom { get; private set; }

    public Elements(PaperFormat f)
    {
        _f = f;
    }

    readonly List<string> _items = [];

    /// <summary>
    /// Converts a font size in px to the mm height of one line at 1.25 line spacing (96 px per
    /// inch, 25.4 mm per inch), e.g. size 10 gives 10 × 1.25 × 25.4 / 96 ≈ 3.31 mm below y.
    /// </summary>
    private void Reached(double y, double sizePx)
    {
        var b = y + (sizePx * 1.25 * 25.4 / 96.0);
        // Bottom only ever grows, so elements added out of vertical order never pull it back up.
        if (b > Bottom) Bottom = b;
    }

    public void Text(string text, double x, double y, double w, double size,
                     int weight = 400, string? align = null, string? textAr = null,
                     string? textColor = null, string? fillColor = null, double? h = null, double? padding = null,
                     string? borderColor = null)
    {
        var b = new StringBuilder("      { \"kind\": \"text\", \"text\": ").Append(TemplateFactory.S(text));
        if (textAr != null) b.Append(", \"textAr\": ").Append(TemplateFactory.S(textAr));
        Common(b, x, y, w, size, weight, align, false, textColor, fillColor, h, padding, borderColor);
        // With an Arabic line the text is assumed to take about two lines, so the reached height
        // is scaled by 2.1; an explicit h overrides any estimate.
        if (h != null) ReachedBox(y, h.Value); else Reached(y, size * (textAr != null ? 2.1 : 1));
        b.Append(" }");
        _items.Add(b.ToString());
    }

    /// <summary>Text element whose content is a formula.</summary>
    public void Text2(string formula, double x, double y, double w, double size, bool rtl = false,
                      string? align = null, string? textColor = null, double? h = null)
    {
        var b = new StringBuilder("      { \"kind\": \"text\", \"formula\": ").Append(TemplateFactory.S(formula));
        // An rtl formula with no explicit alignment defaults to right alignment; an explicit align
        // always wins.
        Common(b, x, y, w, size, 400, align ?? (rtl ? "right" : null), rtl, textColor, null, h, null, null);
        if (h != null) ReachedBox(y, h.Value); else Reached(y, size);
        b.Append(" }");
        _items.Add(b.ToString());
    }

    public void Field(string binding, double x, double y, double w, double size,
                      int weight = 400, string? label = null, string? format = null,
                      string? align = null, bool rtl = false, string? textColor = null, string? fillColor = null, double? h = null, double? padding = null,
                      string? borderColor = null, bool hideWhenBlank = false)
    {
        var b = new StringBuilder("      { \"kind\": \"field\", \"binding\": ").Append(TemplateFactory.S(binding));
        if (label != null) b.Append(", \"text\": ").Append(TemplateFactory.S(label));
        if (format != null)
        {
            b.Append(", \"format\": ").Append(TemplateFactory.S(format));
            // Dates follow the company's date pattern.
            if (format == "date") b.Append(", \"formatOptions\": { \"datePattern\": \"company\" }");
        }
        if (hideWhenBlank) b.Append(", \"hideWhenBlank\": true");
        Common(b, x, y, w, size, weight, align, rtl, textColor, fillColor, h, padding, borderColor);
        if (h != null) ReachedBox(y, h.Value); else Reached(y, size);
        b.Append(" }");
        _items.Add(b.ToString());
    }

    /// <summary>Horizontal line element.</summary>
    public void Rule(double x, double y, double w, string? color = null, double? width = null)
    {
        // A line has no height, so only its y counts towards Bottom.
        Reached(y, 0);
        var b = new StringBuilder($"      {{ \"kind\": \"line\", \"x\": {TemplateFactory.N(x)}, \"y\": {TemplateFactory.N(y)}, \"w\": {TemplateFactory.N(w)}");
        AppendBorder(b, color, width);
        b.Append(" }");
        _items.Add(b.ToString());
    }

    /// <summary>Barcode element bound to a field.</summary>
    public void Barcode(string type, string binding, double x, double y, double w, double h)
    {
        // Passing y + h with zero size makes the barcode's lower edge the reached point, the same
        // as ReachedBox would.
        Reached(y + h, 0);
        _items.Add($"      {{ \"kind\": \"barcode\", \"barcodeType\": \"{type}\", \"binding\": {TemplateFactory.S(binding)}, " +
                   $"\"x\": {TemplateFactory.N(x)}, \"y\": {TemplateFactory.N(y)}, \"w\": {TemplateFactory.N(w)}, \"h\": {TemplateFactory.N(h)} }}");
    }

    /// <summary>Image element; hidden when blank by default, <paramref name="fit"/> sets how it fills the box.</summary>
    public void Image(string binding, double x, double y, double w, double h, bool hideWhenBlank = true,
                      string? fit = null)
    {
        ReachedBox(y, h);
        var b = new StringBuilder(
            $"      {{ \"kind\": \"image\", \"binding\": {TemplateFactory.S(binding)}, " +
            $"\"x\": {TemplateFactory.N(x)}, \"y\": {TemplateFactory.N(y)}, \"w\": {TemplateFactory.N(w)}, " +
            $"\"h\": {TemplateFactory.N(h)}{(hideWhenBlank ? ", \"hideWhenBlank\": true" : "")}{(fit == null ? "" : ", \"fit\": " + TemplateFactory.S(fit))} }}");
        _items.Add(b.ToString());
    }

    /// <summary>Box element: a bordered/filled rectangle with no text.</summary>
    public void Box(double x, double y, double w, double h, string? fillColor = null,
                    string? borderColor = null, double? borderWidth = null)
    {
        ReachedBox(y, h);
        var b = new StringBuilder($"      {{ \"kind\": \"box\", \"x\": {TemplateFactory.N(x)}, \"y\": {TemplateFactory.N(y)}, \"w\": {TemplateFactory.N(w)}, \"h\": {TemplateFactory.N(h)}");
        if (fillColor != null) b.Append(", \"fillColor\": ").Append(TemplateFactory.S(fillColor));
        AppendBorder(b, borderColor, borderWidth);
        b.Append(" }");
        _items.Add(b.ToString());
    }

    /// <summary>Bordered table. Columns via <see cref="ColumnSet"/>.</summary>
    public void Table(string binding, double x, double y, double w, ColumnSet cols, double size,
                      string? headerFillColor = null, string? headerTextColor = null,
                      string? borderColor = null, double? borderWidth = null,
                      string? textColor = null,       // text color of data rows.
                      string? groupBy = null,         // grouping field.
                      string? groupSortBy = null,     // sort within the group.
                      bool? grandSummary = null,     // grand summary.
                      string? groupHeaderFillColor = null, string? groupHeaderTextColor = null) // group header colors.
    {
        // A table's height is unknown here, so Bottom is not advanced; anything placed after it
        // must be positioned explicitly.
        var b = new StringBuilder(
            $"      {{ \"kind\": \"table\", \"binding\": {TemplateFactory.S(binding)}, " +
            $"\"x\": {TemplateFactory.N(x)}, \"y\": {TemplateFactory.N(y)}, \"w\": {TemplateFactory.N(w)}, " +
            $"\"font\": {{ \"size\": {TemplateFactory.N(size)} }}");
        if (groupBy != null) b.Append(", \"groupBy\": ").Append(TemplateFactory.S(groupBy));
        if (groupSortBy != null) b.Append(", \"groupSortBy\": ").Append(TemplateFactory.S(groupSortBy));
        if (grandSummary != null) b.Append(", \"grandSummary\": ").Append(grandSummary.Value ? "true" : "false");
        if (groupHeaderFillColor != null) b.Append(", \"groupHeaderFillColor\": ").Append(TemplateFactory.S(groupHeaderFillColor));
        if (groupHeaderTextColor != null) b.Append(", \"groupHeaderTextColor\": ").Append(TemplateFactory.S(groupHeaderTextColor));
        if (headerFillColor != null) b.Append(", \"headerFillColor\": ").Append(TemplateFactory.S(headerFillColor));
        if (headerTextColor != null) b.Append(", \"headerTextColor\": ").Append(TemplateFactory.S(headerTextColor));
        if (textColor != null) b.Append(", \"textColor\": ").Append(TemplateFactory.S(textColor));
        AppendBorder(b, borderColor, borderWidth);
        // Columns are emitted as a nested array; ColumnSet.Build must return the already-indented
        // entries separated as JSON expects.
        b.Append(", \"columns\": [\n").Append(cols.Build()).Append("\n        ] }");
        _items.Add(b.ToString());
    }

    /// <summary>
    /// Shared placement and style keys for text and field elements; positions are clamped to the
    /// printable area before writing.
    /// </summary>
    private void Common(StringBuilder b, double x, double y, double w, double size, int weight,
                        string? align, bool rtl, string? textColor = null, string? fillColor = null, double? h = null, double? padding = null,
                        string? borderColor = null)
    {
        // The right edge of the content area in mm, margin plus content width.
        var right = _f.MarginX + _f.ContentW;
        if (x < 0) x = 0;
        // Widths overflowing the right edge by more than 0.01 mm are shrunk to end there, but
        // never below 1 mm; e.g. right 200, x 190, w 20 gives w 10.
        if (x + w > right + 0.01) w = Math.Max(1, right - x);
        b.Append(", \"x\": ").Append(TemplateFactory.N(x))
         .Append(", \"y\": ").Append(TemplateFactory.N(y))
         .Append(", \"w\": ").Append(TemplateFactory.N(w));
        if (align != null) b.Append(", \"align\": ").Append(TemplateFactory.S(align));
        if (rtl) b.Append(", \"rtl\": true");
        if (h != null) b.Append(", \"h\": ").Append(TemplateFactory.N(h.Value));
        if (textColor != null) b.Append(", \"textColor\": ").Append(TemplateFactory.S(textColor));
        if (fillColor != null) b.Append(", \"fillColor\": ").Append(TemplateFactory.S(fillColor));
        if (padding != null) b.Append(", \"padding\": ").Append(TemplateFactory.N(padding.Value));
        AppendBorder(b, borderColor);
        b.Append(", \"font\": { \"size\": ")
         .Append(TemplateFactory.N(Math.Max(_f.Class == PaperClass.A5 ? 8 : 6, size)));
        // Weight 400 is the default and is omitted from the output.
        if (weight != 400) b.Append(", \"weight\": ").Append(weight.ToString(System.Globalization.CultureInfo.InvariantCulture));
        b.Append(" }");
    }

    /// <summary>A box's lower edge = y+h.</summary>
    private void ReachedBox(double y, double h)
    {
        var b = y + h;
        if (b > Bottom) Bottom = b;
    }

    /// <summary>The "border" object, shared by text/field, line, box and <see cref="Table"/> elements.</summary>
    private static void AppendBorder(StringBuilder b, string? color, double? width = null)
    {
        // No border object is written unless a color or width is given; when written, all four
        // sides are on.
        if (color == null && width == null) return;
        b.Append(", \"border\": { \"top\": true, \"right\": true, \"bottom\": true, \"left\": true");
        if (color != null) b.Append(", \"color\": ").Append(TemplateFactory.S(color));
        if (width != null) b.Append(", \"width\": ").Append(TemplateFactory.N(width.Value));
        b.Append(" }");
    }

    /// <summary>
    /// Elements are joined with ",\n" so the result can be dropped straight into a JSON array.
    /// </summary>
    public override string ToString() => string.Join(",\n", _items);
}
