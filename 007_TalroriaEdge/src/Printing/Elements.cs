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

    /// <summary>Font family of the text and field elements ("serif" for the classic style); null is the default face.</summary>
    public string? Family { get; init; }

    /// <summary>The position the next element takes, for <see cref="BoxAt"/>.</summary>
    public int Mark => _items.Count;

    /// <summary>A box drawn beneath the elements added since <paramref name="mark"/> (inserted at that position).</summary>
    public void BoxAt(int mark, double x, double y, double w, double h, string? fillColor, string? borderColor, double? borderWidth, double radius)
    {
        Box(x, y, w, h, fillColor, borderColor, borderWidth, radius);
        var box = _items[^1];
        _items.RemoveAt(_items.Count - 1);
        _items.Insert(Math.Clamp(mark, 0, _items.Count), box);
    }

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

    /// <remarks>The layouts name the same settings more than one way: <paramref name="when"/>/<paramref name="bind"/>
    /// (the visibleWhen gate), <paramref name="h"/>/<paramref name="height"/>/<paramref name="pitch"/>/<paramref name="lineHeight"/>/<paramref name="lh"/>
    /// (the element height), <paramref name="flow"/>/<paramref name="layoutFlow"/>, <paramref name="mirror"/>/<paramref name="mirrored"/>/<paramref name="rtl"/>
    /// (right-to-left on the mirrored paper) and <paramref name="textAr"/>/<paramref name="rtlBinding"/> (the Arabic line).</remarks>
    public void Text(string text, double x, double y, double w, double size,
                     int weight = 400, string? align = null, string? textAr = null,
                     string? color = null, string? fillColor = null, double? h = null, double? padding = null,
                     string? borderColor = null, string? when = null, Flow? flow = null, bool mirror = false,
                     double? lineHeight = null, string? bind = null, double? pitch = null, string? rtlBinding = null,
                     double? height = null, bool rtl = false, double? lh = null, Flow? layoutFlow = null, bool mirrored = false)
    {
        h ??= height ?? pitch ?? lineHeight ?? lh;
        textAr ??= rtlBinding;
        var b = new StringBuilder("      { \"kind\": \"text\", \"text\": ").Append(TemplateFactory.S(text));
        if (textAr != null) b.Append(", \"textAr\": ").Append(TemplateFactory.S(textAr));
        Common(b, x, y, w, size, weight, align, rtl || mirror || mirrored, color, fillColor, h, padding, borderColor);
        Gate(b, when ?? bind, flow ?? layoutFlow);
        // With an Arabic line the text is assumed to take about two lines, so the reached height
        // is scaled by 2.1; an explicit h overrides any estimate.
        if (h != null) ReachedBox(y, h.Value); else Reached(y, size * (textAr != null ? 2.1 : 1));
        b.Append(" }");
        _items.Add(b.ToString());
    }

    /// <summary>Text element whose content is a formula.</summary>
    public void FormulaText(string formula, double x, double y, double w, double size, bool rtl = false,
                      string? align = null, string? color = null, int weight = 400, double? h = null,
                      Flow? flow = null, string? when = null, double? lineHeight = null)
    {
        h ??= lineHeight;
        var b = new StringBuilder("      { \"kind\": \"text\", \"formula\": ").Append(TemplateFactory.S(formula));
        // An rtl formula with no explicit alignment defaults to right alignment; an explicit align
        // always wins.
        Common(b, x, y, w, size, weight, align ?? (rtl ? "right" : null), rtl, color, null, h, null, null);
        Gate(b, when, flow);
        if (h != null) ReachedBox(y, h.Value); else Reached(y, size);
        b.Append(" }");
        _items.Add(b.ToString());
    }

    /// <remarks>As on <see cref="Text"/>, several names reach one setting: <paramref name="h"/>/<paramref name="height"/>/<paramref name="pitch"/>/<paramref name="lineHeight"/>,
    /// <paramref name="rtl"/>/<paramref name="mirror"/>/<paramref name="mirrored"/>, <paramref name="format"/>/<paramref name="kind"/>.
    /// <paramref name="truncate"/> keeps the value on one line with an ellipsis; <paramref name="wrap"/> false keeps it on one line;
    /// <paramref name="nullText"/> prints when the value is blank; <paramref name="showCurrency"/> prints money with its currency.</remarks>
    public void Field(string binding, double x, double y, double w, double size,
                      int weight = 400, string? label = null, string? format = null,
                      string? align = null, bool rtl = false, string? color = null, string? fillColor = null, double? h = null, double? padding = null,
                      string? borderColor = null, bool hideEmpty = false, string? when = null, Flow? flow = null,
                      string? nullText = null, bool showCurrency = false, bool? wrap = null, bool mirror = false,
                      double? pitch = null, double? height = null, double? lineHeight = null, bool truncate = false,
                      string? kind = null, bool mirrored = false, bool hideWhenEmpty = false, double? lh = null,
                      Flow? layoutFlow = null, string? bind = null)
    {
        h ??= height ?? pitch ?? lineHeight ?? lh;
        hideEmpty |= hideWhenEmpty;
        flow ??= layoutFlow;
        when ??= bind;
        format ??= kind;
        var hideWhenBlank = hideEmpty;
        rtl = rtl || mirror || mirrored;
        var textColor = color;
        var b = new StringBuilder("      { \"kind\": \"field\", \"binding\": ").Append(TemplateFactory.S(binding));
        if (label != null) b.Append(", \"text\": ").Append(TemplateFactory.S(label));
        if (format != null)
        {
            b.Append(", \"format\": ").Append(TemplateFactory.S(format));
            // Dates follow the company's date pattern.
            if (format == "date") b.Append(", \"formatOptions\": { \"datePattern\": \"company\" }");
        }
        if (hideWhenBlank) b.Append(", \"hideWhenBlank\": true");
        if (nullText != null) b.Append(", \"nullText\": ").Append(TemplateFactory.S(nullText));
        if (showCurrency) b.Append(", \"formatOptions\": { \"showCurrency\": true }");
        Common(b, x, y, w, size, weight, align, rtl, textColor, fillColor, h, padding, borderColor);
        if (truncate) flow ??= new Flow("ellipsis", true);
        else if (wrap == false) flow ??= new Flow("clip", true);
        Gate(b, when, flow);
        if (h != null) ReachedBox(y, h.Value); else Reached(y, size);
        b.Append(" }");
        _items.Add(b.ToString());
    }

    /// <summary>Horizontal line element.</summary>
    /// <param name="h">The height the rule's slot takes in its band (the element's "h"); null leaves only its y.</param>
    /// <param name="rule">Another name for <paramref name="width"/>.</param>
    public void Rule(double x, double y, double w, string? color = null, double? width = null, double? h = null, double? rule = null)
    {
        width ??= rule;
        // A line has no height, so only its y counts towards Bottom.
        if (h != null) ReachedBox(y, h.Value); else Reached(y, 0);
        var b = new StringBuilder($"      {{ \"kind\": \"line\", \"x\": {TemplateFactory.N(x)}, \"y\": {TemplateFactory.N(y)}, \"w\": {TemplateFactory.N(w)}");
        if (h != null) b.Append(", \"h\": ").Append(TemplateFactory.N(h.Value));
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
    /// <param name="searchOnly">True: the picture prints only when one is found for the binding (hidden when blank).</param>
    /// <param name="landscapeOnly">Accepted from the signature blocks; the renderer fits every picture the same way.</param>
    /// <param name="transparent">Accepted from the signature blocks; the renderer draws no fill behind a picture.</param>
    public void Image(string binding, double x, double y, double w, double h, bool searchOnly = true,
                      string? fit = null, bool landscapeOnly = false, bool transparent = false)
    {
        var hideWhenBlank = searchOnly;
        ReachedBox(y, h);
        var b = new StringBuilder(
            $"      {{ \"kind\": \"image\", \"binding\": {TemplateFactory.S(binding)}, " +
            $"\"x\": {TemplateFactory.N(x)}, \"y\": {TemplateFactory.N(y)}, \"w\": {TemplateFactory.N(w)}, " +
            $"\"h\": {TemplateFactory.N(h)}{(hideWhenBlank ? ", \"hideWhenBlank\": true" : "")}{(fit == null ? "" : ", \"fit\": " + TemplateFactory.S(fit))} }}");
        _items.Add(b.ToString());
    }

    /// <summary>Image element whose picture is centred in its box (the receipt logo): <paramref name="centered"/> picks the "center" fit.</summary>
    public void Image(string binding, double x, double y, double w, double h, bool hideWhenBlank, bool centered) =>
        Image(binding, x, y, w, h, hideWhenBlank, centered ? "center" : null);

    /// <summary>Box element: a bordered/filled rectangle with no text.</summary>
    /// <remarks><paramref name="fill"/>, <paramref name="stroke"/> and <paramref name="strokePt"/>/<paramref name="strokeWidth"/> are other names
    /// for the fill, border colour and border width; <paramref name="bind"/> for <paramref name="when"/>. <paramref name="collapse"/> gives the
    /// box's height back when it is hidden; <paramref name="stretch"/> lets it grow with its band; <paramref name="inset"/> pads it.</remarks>
    public void Box(double x, double y, double w, double h, string? fillColor = null,
                    string? borderColor = null, double? borderWidth = null, string? when = null, bool collapse = false,
                    double? radius = null, bool stretch = false, double? inset = null,
                    string? fill = null, string? stroke = null, double? strokePt = null, double? strokeWidth = null,
                    string? bind = null, double? padding = null)
    {
        fillColor ??= fill;
        borderColor ??= stroke;
        borderWidth ??= strokePt ?? strokeWidth;
        inset ??= padding;
        ReachedBox(y, h);
        var b = new StringBuilder($"      {{ \"kind\": \"box\", \"x\": {TemplateFactory.N(x)}, \"y\": {TemplateFactory.N(y)}, \"w\": {TemplateFactory.N(w)}, \"h\": {TemplateFactory.N(h)}");
        if (fillColor != null) b.Append(", \"fillColor\": ").Append(TemplateFactory.S(fillColor));
        if (radius != null) b.Append(", \"radius\": ").Append(TemplateFactory.N(radius.Value));
        if (stretch) b.Append(", \"stretch\": true");
        if (inset != null) b.Append(", \"inset\": ").Append(TemplateFactory.N(inset.Value));
        if (collapse) b.Append(", \"collapseH\": ").Append(TemplateFactory.N(h));
        if ((when ?? bind) is { } gate) b.Append(", \"visibleWhen\": ").Append(TemplateFactory.S(gate));
        AppendBorder(b, borderColor, borderWidth);
        b.Append(" }");
        _items.Add(b.ToString());
    }

    /// <summary>A box with rounded corners of <paramref name="radius"/> mm.</summary>
    public void Box(double x, double y, double w, double h, string? fillColor, string? borderColor, double? borderWidth, double? radius) =>
        Box(x, y, w, h, fillColor, borderColor, borderWidth, null, false, radius);

    /// <summary>Bordered table. Columns via <see cref="ColumnSet"/>.</summary>
    public void Table(string binding, double x, double y, double w, ColumnSet cols, double size,
                      string? headerFillColor = null, string? headerTextColor = null,
                      string? borderColor = null, double? borderWidth = null,
                      string? textColor = null,       // text color of data rows.
                      string? groupBy = null,         // grouping field.
                      string? groupSortBy = null,     // sort within the group.
                      bool? grandSummary = null,     // grand summary.
                      string? groupHeaderFillColor = null, string? groupHeaderTextColor = null, // group header colors.
                      string? zebraFillColor = null,
                      // Other names the garage layout uses: color = textColor, group = groupBy, groupNo = groupSortBy,
                      // groupFill/groupColor = the group header colours, hideCaption = noHeader; extraJson is appended as given.
                      string? color = null, string? extraJson = null, string? group = null, string? groupNo = null,
                      bool? hideCaption = null, string? groupFill = null, string? groupColor = null)
    {
        textColor ??= color;
        groupBy ??= group;
        groupSortBy ??= groupNo;
        groupHeaderFillColor ??= groupFill;
        groupHeaderTextColor ??= groupColor;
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
        if (zebraFillColor != null) b.Append(", \"zebraFillColor\": ").Append(TemplateFactory.S(zebraFillColor));
        if (hideCaption == true) b.Append(", \"noHeader\": true");
        if (!string.IsNullOrEmpty(extraJson)) b.Append(", ").Append(extraJson);
        AppendBorder(b, borderColor, borderWidth);
        // Columns are emitted as a nested array; ColumnSet.Build must return the already-indented
        // entries separated as JSON expects.
        b.Append(", \"columns\": [\n").Append(cols.Build()).Append("\n        ] }");
        _items.Add(b.ToString());
    }

    /// <summary>
    /// Table with the spacing of the house layouts: <paramref name="grid"/> (full, rows or none), the zebra fill,
    /// cell and row padding, header size and height, the keep-with-next space, hide-when-empty, and the sub-line
    /// colours of the header and detail cells.
    /// </summary>
    public void Table(string binding, double x, double y, double w, ColumnSet cols, double size,
                      string? headerFillColor, string? headerTextColor, string? borderColor, double? borderWidth,
                      string? textColor, string? grid, string? zebraFillColor, double cellPad,
                      double? rowPad = null, double? headerFontSize = null, double? headerHeight = null, double? keepBelowMm = null,
                      bool hideWhenEmpty = false, bool repeatHeader = true, string? headerSubColor = null, string? detailSubColor = null,
                      string? groupHeaderFillColor = null, string? groupBy = null, string? groupHeaderTextColor = null, bool groupRtl = false)
    {
        var extra = new StringBuilder();
        void Add(string key, string? v) { if (v != null) extra.Append(", \"").Append(key).Append("\": ").Append(TemplateFactory.S(v)); }
        void Num(string key, double? v) { if (v != null) extra.Append(", \"").Append(key).Append("\": ").Append(TemplateFactory.N(v.Value)); }
        Add("grid", grid);
        Num("cellPad", cellPad);
        Num("rowPad", rowPad);
        Num("headerFontSize", headerFontSize);
        Num("headerHeight", headerHeight);
        Num("keepBelowMm", keepBelowMm);
        if (hideWhenEmpty) extra.Append(", \"hideWhenEmpty\": true");
        if (!repeatHeader) extra.Append(", \"noHeader\": true");
        Add("headerSubColor", headerSubColor);
        Add("detailSubColor", detailSubColor);
        if (groupRtl) extra.Append(", \"groupRtl\": true");
        Table(binding, x, y, w, cols, size, headerFillColor, headerTextColor, borderColor, borderWidth, textColor,
            groupBy, null, null, groupHeaderFillColor, groupHeaderTextColor, zebraFillColor,
            extraJson: extra.Length > 2 ? extra.ToString(2, extra.Length - 2) : null);
    }

    /// <summary>The visibleWhen gate and the text-flow settings of a <see cref="Flow"/>.</summary>
    private static void Gate(StringBuilder b, string? when, Flow? flow)
    {
        if (!string.IsNullOrEmpty(when)) b.Append(", \"visibleWhen\": ").Append(TemplateFactory.S(when));
        if (flow is not { } f) return;
        if (f.Overflow != null) b.Append(", \"overflow\": ").Append(TemplateFactory.S(f.Overflow));
        if (f.Single) b.Append(", \"wrap\": false");
        if (f.Collapse) b.Append(", \"collapse\": true");
        if (f.MaxH != null) b.Append(", \"maxH\": ").Append(TemplateFactory.N(f.MaxH.Value));
        if (f.CollapseH != null) b.Append(", \"collapseH\": ").Append(TemplateFactory.N(f.CollapseH.Value));
        if (f.Valign != null) b.Append(", \"valign\": ").Append(TemplateFactory.S(f.Valign));
        if (f.FollowGap != null) b.Append(", \"flowGap\": ").Append(TemplateFactory.N(f.FollowGap.Value));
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
        if (Family != null) b.Append(", \"family\": ").Append(TemplateFactory.S(Family));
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
