/*
 * Collects line-item columns in the order Add is called; each column has a relative fraction and
 * optional styling. Build scales the fractions to the width given at construction and rounds each
 * width to hundredths. It gives any rounding residue to the widest column and checks that the
 * widths sum to the table width. It then writes one JSON-style object per column. Count lets
 * callers check for columns first, because Build throws when there are none.
 */
using System.Text;

namespace Talroria.Edge.Printing;

/// <summary>
/// Lays a fixed line-item column set out across a page's positive area.
///
/// The widths are FRACTIONS of whatever content width the region actually
/// offers, so they cannot exceed it.
/// </summary>
public sealed class ColumnSet
{
    /// <summary>
    /// The width that the fractions are scaled to; it is set once in the constructor and read only
    /// by Build.
    /// </summary>
    private readonly double _totalWidth;
    /// <summary>
    /// Build writes columns in the order they sit in this list.
    /// </summary>
    private readonly List<Col> _cols = new();

    public ColumnSet(double totalWidth) => _totalWidth = totalWidth;

    public void Add(
        string header,
        string headerAr,
        string binding,
        double fraction,
        string? format = null,
        string? align = null,
        string? headerFillColor = null,
        string? headerTextColor = null,
        string? fillColor = null,
        string? textColor = null,
        string? summary = null,
        string? summaryLabel = null,
        bool hideZero = false,
        bool firstLineBold = false,
        bool autoDir = false,
        string? nullText = null,
        // Other names the layouts use for the same settings: fmt/formatter = format; total/totals/groupAggregate =
        // summary; totalLabel/totalsLabel/footer/groupLabel = summaryLabel; whenZero/hideEmpty = hideZero;
        // mirrored = right-to-left cells; fill = fillColor. wrap and grow are accepted as given: the renderer
        // wraps every text cell to its width and grows the row to fit.
        string? fmt = null, string? formatter = null, string? total = null, string? totals = null,
        string? groupAggregate = null, string? totalLabel = null, string? totalsLabel = null, string? footer = null,
        string? groupLabel = null, bool whenZero = false, bool hideEmpty = false, bool mirrored = false,
        object? wrap = null, bool grow = false, string? fill = null)
    {
        // Fractions are stored as given and are not normalised. Only their ratios matter, so 2,1,1
        // and 50,25,25 give the same widths.
        _cols.Add(new Col(header, headerAr, binding, fraction, format ?? fmt ?? formatter, align,
            headerFillColor, headerTextColor, fillColor ?? fill, textColor, summary ?? total ?? totals ?? groupAggregate,
            summaryLabel ?? totalLabel ?? totalsLabel ?? footer ?? groupLabel, autoDir,
            hideZero || whenZero || hideEmpty, firstLineBold, nullText, mirrored));
    }

    public int Count => _cols.Count;

    /// <summary>
    /// Render the <c>columns</c> JSON array, scaling fractions to the total width
    /// and correcting rounding drift by adjusting the widest column — the one that
    /// can absorb 1mm without visibly changing anything.
    /// </summary>
    public string Build()
    {
        if (_cols.Count == 0)
            // A headerless, columnless data table cannot be mapped to fields.
            throw new InvalidOperationException("a line table needs at least one column");

        double sum = _cols.Sum(c => c.Fraction);
        // A zero sum would make the division below produce NaN.
        if (sum <= 0)
            throw new InvalidOperationException("column fractions must be positive");

        // Each width is the column's share of the total, rounded to hundredths. Example: fractions
        // 1,1,1 on a width of 100 give 33.33 each, which sum to 99.99.
        double[] widths = _cols.Select(c => Math.Round(c.Fraction / sum * _totalWidth, 2)).ToArray();

        // Spend (or reclaim) the rounding residue on the widest column.
        double residue = Math.Round(_totalWidth - widths.Sum(), 2);
        // IndexOf returns the first maximum, so among equal widths the leftmost column takes the
        // residue. In the example, column 0 becomes 33.34 and the sum is back to 100.
        int widest = Array.IndexOf(widths, widths.Max());
        widths[widest] = Math.Round(widths[widest] + residue, 2);

        // Belt and braces: prove the row fits, rather than trusting the arithmetic.
        double literalSum = Math.Round(widths.Sum(), 2);
        // Differences of up to 0.011 pass, which covers floating-point noise left after rounding
        // to hundredths. A larger difference means the widths do not add up to the table width.
        if (Math.Abs(literalSum - _totalWidth) > 0.011)
            throw new InvalidOperationException(
                $"column widths sum to {literalSum} but the table is {_totalWidth} wide — they would be clipped");

        var sb = new StringBuilder();
        for (int i = 0; i < _cols.Count; i++)
        {
            Col c = _cols[i];
            // Entries are separated by a comma and a newline, with none before the first; no
            // enclosing brackets are written here.
            sb.Append(i == 0 ? "" : ",\n");
            sb.Append("          { \"header\": ").Append(TemplateFactory.S(c.Header));
            // The Arabic header key is written only when the header is non-empty, while the
            // optional keys below are skipped only when they are null.
            if (c.HeaderAr.Length > 0)
                sb.Append(", \"headerAr\": ").Append(TemplateFactory.S(c.HeaderAr));
            sb.Append(", \"binding\": ").Append(TemplateFactory.S(c.Binding));
            sb.Append(", \"w\": ").Append(TemplateFactory.N(widths[i]));
            if (c.Format != null) sb.Append(", \"format\": ").Append(TemplateFactory.S(c.Format));
            if (c.Align != null) sb.Append(", \"align\": ").Append(TemplateFactory.S(c.Align));
            if (c.HeaderFillColor != null) sb.Append(", \"headerFillColor\": ").Append(TemplateFactory.S(c.HeaderFillColor));
            if (c.HeaderTextColor != null) sb.Append(", \"headerTextColor\": ").Append(TemplateFactory.S(c.HeaderTextColor));
            if (c.FillColor != null) sb.Append(", \"fillColor\": ").Append(TemplateFactory.S(c.FillColor));
            if (c.TextColor != null) sb.Append(", \"textColor\": ").Append(TemplateFactory.S(c.TextColor));
            if (c.Summary != null) sb.Append(", \"summary\": ").Append(TemplateFactory.S(c.Summary));
            if (c.SummaryLabel != null) sb.Append(", \"summaryLabel\": ").Append(TemplateFactory.S(c.SummaryLabel));
            if (c.AutoDir) sb.Append(", \"autoDir\": true");
            if (c.HideZero) sb.Append(", \"hideZero\": true");
            if (c.FirstLineBold) sb.Append(", \"firstLineBold\": true");
            if (c.NullText != null) sb.Append(", \"nullText\": ").Append(TemplateFactory.S(c.NullText));
            if (c.Rtl) sb.Append(", \"rtl\": true");
            sb.Append(" }");
        }
        return sb.ToString();
    }

    private readonly record struct Col(
        string Header,
        string HeaderAr,
        string Binding,
        double Fraction,
        string? Format,
        string? Align,
        string? HeaderFillColor,
        string? HeaderTextColor,
        string? FillColor,
        string? TextColor,
        string? Summary = null,
        string? SummaryLabel = null,
        bool AutoDir = false,
        bool HideZero = false,
        bool FirstLineBold = false,
        string? NullText = null,
        bool Rtl = false);
}
