using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Talroria.Edge.Printing;

/// <summary>
/// Pure text-flow math for the single-box blocks (title/subtitle/paragraph and the
/// multi-field blocks): measure → break into lines → overflow response using the
/// block h the renderer already has. Depends on nothing but a measurer delegate;
/// the measurer is SKPaint.MeasureText in production and a deterministic stub in
/// tests. Line step = size*1.25*lineSpacing.
/// </summary>
public static class TextFlow
{
    public const string Ellipsis = "...";
    private const double MmToPt = 2.834645669291339;
    private const int MaxLines = 400;
    // Fixed spacing between vertically adjacent blocks.
    public const double AdjacentMm = 3;

    public static double MmPerPt => 0.35277777777777775;

    public static bool IsActive(JsonElement el) => el.ValueKind == JsonValueKind.Object
        && (el.TryGetProperty("wrap", out _) || el.TryGetProperty("overflow", out _)
            || el.TryGetProperty("lineSpacing", out _) || el.TryGetProperty("justify", out _));

    // wrap defaults to true unless the element sets a boolean. maxH caps 'grow'.
    // All options are read from the element JSON.
    public static FlowOptions Read(JsonElement el)
    {
        var wrap = (el.TryGetProperty("wrap", out var w) && w.ValueKind is JsonValueKind.True or JsonValueKind.False) ? w.GetBoolean() : true;
        var ov = el.TryGetProperty("overflow", out var o) && o.ValueKind == JsonValueKind.String
            ? o.GetString() switch { "clip" => FlowOverflow.Clip, "ellipsis" => FlowOverflow.Ellipsis, "shrink" => FlowOverflow.Shrink, "grow" => FlowOverflow.Grow, _ => FlowOverflow.Visible }
            : FlowOverflow.Visible;
        var ls = el.TryGetProperty("lineSpacing", out var l) && l.ValueKind == JsonValueKind.Number ? Math.Clamp(l.GetDouble(), 0.8, 3.0) : 1.0;
        var just = el.TryGetProperty("justify", out var j) && j.ValueKind == JsonValueKind.True;
        var maxH = el.TryGetProperty("maxH", out var m) && m.ValueKind == JsonValueKind.Number ? Math.Max(0, m.GetDouble()) : 0;
        return new FlowOptions(wrap, ov, ls, just, maxH);
    }

    /// <summary>
    /// Case transform folded into the shaping path. No-op for null and for any
    /// unknown mode. The JSON values are upper/lower/title. Title Case upcases each
    /// word's first letter and lowercases the rest, so "JOHN'S laptop" reads as
    /// "John's Laptop".
    /// </summary>
    public static string ApplyCase(string text, string mode)
    {
        if (string.IsNullOrEmpty(text) || mode is null) return text;
        switch (mode)
        {
            case "upper": return text.ToUpperInvariant();
            case "lower": return text.ToLowerInvariant();
            case "title":
                var sb = new StringBuilder(text.Length);
                var newWord = true;
                foreach (var ch in text)
                {
                    sb.Append(newWord ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch));
                    // Whitespace, '(', '-' and '/' start a new capitalized word.
                    newWord = char.IsWhiteSpace(ch) || ch is '(' or '-' || ch == '/';
                }
                return sb.ToString();
            default: return text;
        }
    }

    /// <summary>Any strong-RTL letter (Arabic blocks) → the block renders fully RTL,
    /// word order included, and never justifies.</summary>
    public static bool HasArabic(string s)
    {
        foreach (var ch in s)
            if ((ch >= '\u0600' && ch <= '\u06FF') || (ch >= '\u0750' && ch <= '\u077F'))
                return true;
        return false;
    }

    /// <summary>Steps the size down by 0.5pt until the lines fit the box. 'shrink' stops
    /// at half the original size (never below 5pt) and then cuts with ellipsis, so
    /// nothing ever becomes illegibly small.</summary>
    public static FlowResult Layout(string text, double widthMm, double boxHMm, double padMm,
        double sizePt, FlowOptions o, Func<string, double, double> measure)
    {
        // The inner width is floored at 1pt so that a padding wider than the box still leaves a
        // positive width and the wrap loop still ends.
        double innerPt = Math.Max(1, (widthMm - 2 * padMm) * MmToPt);
        var size = sizePt;
        // With a 20pt font the floor is 10pt, and with an 8pt font it is 5pt rather than 4pt.
        double floor = Math.Min(sizePt, Math.Max(5, sizePt * 0.5));

        FlowResult Fit(double sz, bool clip, bool forceCut = false)
        {
            // The millimetre line step is size in points, converted, times 1.25 times spacing:
            // 10pt at spacing 1.0 gives about 4.41mm.
            double stepMm = sz / MmToPt * 1.25 * o.LineSpacing;
            var (rawLines, ends) = Break(text, innerPt, sz, o.Wrap, measure);
            var lines = rawLines;
            double growth = 0;
            var boxMm = boxHMm;
            if (o.Overflow == FlowOverflow.Ellipsis || forceCut)
            {
                // The 0.001 absorbs rounding, so a box of exactly three steps holds three lines.
                // At least one line is always kept, even when the box is shorter than one step.
                int maxLines = Math.Max(1, (int)Math.Floor((boxHMm - 2 * padMm + 0.001) / stepMm));
                bool cut = lines.Count > maxLines;
                if (cut) { lines = lines.GetRange(0, maxLines); ends = ends.GetRange(0, maxLines); }
                for (int i = 0; i < lines.Count; i++)
                    if (cut && i == lines.Count - 1 || measure(lines[i], sz) > innerPt + 0.01)
                        lines[i] = TrimToFit(lines[i], innerPt, sz, measure, forceEllipsis: cut && i == lines.Count - 1);
            }
            else if (o.Overflow == FlowOverflow.Grow)
            {
                // The height includes top and bottom padding; growth is only the part beyond the
                // given box height.
                double hMm = lines.Count * stepMm + 2 * padMm;
                if (o.MaxHMm > 0 && hMm > o.MaxHMm + 0.001)
                {
                    // maxH is the cap on the whole grown box, padding included, and it may end up
                    // below the original box height.
                    int maxLines = Math.Max(1, (int)Math.Floor((o.MaxHMm - 2 * padMm + 0.001) / stepMm));
                    if (lines.Count > maxLines)
                    {
                        lines = lines.GetRange(0, maxLines); ends = ends.GetRange(0, maxLines);
                        lines[maxLines - 1] = TrimToFit(lines[maxLines - 1], innerPt, sz, measure, forceEllipsis: true);
                    }
                    hMm = lines.Count * stepMm + 2 * padMm;
                }
                // The box never shrinks below its given height here, so growth is zero or
                // positive.
                if (hMm > boxHMm + 0.001) { growth = hMm - boxHMm; boxMm = hMm; }
            }
            return new FlowResult(lines, ends, sz, stepMm, boxMm, growth, clip || o.Overflow == FlowOverflow.Clip);
        }

        // Every mode except shrink is laid out once at the requested size.
        if (o.Overflow != FlowOverflow.Shrink) return Fit(size, false);
        // shrink is capped at half the size (floor 5pt).
        while (true)
        {
            var r = Fit(size, false);
            // The vertical test uses a 0.01 tolerance, while the line count test in Fit uses
            // 0.001.
            bool vertFits = r.Lines.Count * r.StepMm + 2 * padMm <= boxHMm + 0.01;
            // Without wrap a paragraph is never split, so shrinking is also needed until every
            // line fits the width.
            bool noSplit = o.Wrap || r.Lines.All(l => measure(l, size) <= innerPt + 0.01);
            if (vertFits && noSplit) return r;
            // At the floor size, lines that still do not fit are cut with a forced ellipsis and
            // the result is marked as clipped.
            if (size <= floor + 1e-9) return Fit(floor, true, forceCut: true);
            size = Math.Max(floor, size - 0.5);
        }
    }

    /// <summary>
    /// Explicit line breaks ALWAYS survive (a label preserves its two-line address,
    /// a cover letter its blank-line structure, even single-line cards). Within each
    /// paragraph: greedy word wrap when wrapping (overlong words break mid-word, never
    /// split across paragraphs); otherwise one line per paragraph (blank stays a spacer).
    /// Returns the ends[] list the justifier consumes.
    /// </summary>
    private static (List<string> Lines, List<bool> Ends) Break(string text, double maxPt, double size,
        bool wrap, Func<string, double, double> measure)
    {
        var lines = new List<string>();
        var ends = new List<bool>();
        // Carriage returns are removed so that CRLF and LF text break into the same paragraphs. A
        // null text counts as empty.
        foreach (var paraRaw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            if (!wrap)
            {
                lines.Add(paraRaw); ends.Add(true);
                // MaxLines caps the output at 400 lines. Later paragraphs are dropped without
                // notice.
                if (lines.Count >= MaxLines) break;
                continue;
            }
            string cur = "";
            foreach (var token in Tokens(paraRaw, maxPt, size, measure))
            {
                var cand = cur.Length == 0 ? token : cur + " " + token;
                // The first token on a line is always accepted, even when it is too wide, which
                // can only happen with a single character wider than the box.
                if (cur.Length == 0 || measure(cand, size) <= maxPt) { cur = cand; continue; }
                lines.Add(cur); ends.Add(false);
                cur = token;
                if (lines.Count >= MaxLines) break;
            }
            lines.Add(cur); ends.Add(true);
            if (lines.Count >= MaxLines) break;
        }
        // An empty result still yields one blank line, so callers may index the first line.
        if (lines.Count == 0) { lines.Add(""); ends.Add(true); }
        return (lines, ends);
    }

    /// <summary>Words split to <= 1 line each via binary search (so every word always
    /// fits an empty line and wrap terminates).</summary>
    private static IEnumerable<string> Tokens(string para, double maxPt, double size, Func<string, double, double> measure)
    {
        foreach (var w in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var word = w;
            // A single character is never split further, even when it alone exceeds the width, so
            // the loop always ends.
            while (word.Length > 1 && measure(word, size) > maxPt)
            {
                int lo = 1, hi = word.Length - 1;
                // This finds the longest prefix that fits, with at least one character. The mid
                // value rounds up so that lo = mid always moves forward.
                while (lo < hi) { int mid = (lo + hi + 1) / 2; if (measure(word[..mid], size) <= maxPt) lo = mid; else hi = mid - 1; }
                yield return word[..lo];
                word = word[lo..];
            }
            yield return word;
        }
    }

    private static string TrimToFit(string line, double maxPt, double size, Func<string, double, double> measure, bool forceEllipsis)
    {
        if (!forceEllipsis && measure(line, size) <= maxPt) return line;
        // A cut line keeps its full text plus the ellipsis when that still fits. Otherwise
        // characters are dropped from the end.
        if (forceEllipsis && measure(line + Ellipsis, size) <= maxPt) return line.TrimEnd() + Ellipsis;
        var cut = line;
        while (cut.Length > 0 && measure(cut.TrimEnd() + Ellipsis, size) > maxPt) cut = cut[..^1];
        return cut.TrimEnd() + Ellipsis;
    }

    /// <summary>
    /// Each growing element pushes down the elements below it that overlap it in x.
    /// Growth folds TRANSITIVELY in visual order, so a sibling under a growing element
    /// AND under a pushed sibling drops by the pushed sibling's drop plus its growth.
    /// Pure geometry.
    /// </summary>
    public static double[] Push(double[] xs, double[] ws, double[] tops, double[] heights, double[] growth)
    {
        int n = xs.Length;
        var delta = new double[n];
        // Elements are visited top first, so the drop of every element above is already final when
        // it is read.
        var order = Enumerable.Range(0, n).OrderBy(i => tops[i]).ToArray();
        for (int k = 0; k < n; k++)
        {
            int a = order[k];
            for (int p = 0; p < k; p++)
            {
                int b = order[p];
                // Elements with no growth push nothing here, even when they were pushed down
                // themselves.
                if (growth[b] <= 0.0001) continue;
                // The 0.01mm tolerances let elements that touch exactly count as below, while a
                // sliver of side overlap does not count as overlap.
                bool below = tops[a] >= tops[b] + heights[b] - 0.01;
                bool ax = xs[a] < xs[b] + ws[b] - 0.01 && xs[b] < xs[a] + ws[a] - 0.01;
                if (below && ax) delta[a] = Math.Max(delta[a], delta[b] + growth[b]);
            }
        }
        return delta;
    }

    /// <summary>
    /// Pure geometry, considering only earlier elements that lie above and overlap in x:
    /// (a) an element with a flow gap is placed that gap below the lowest grown bottom
    ///     of those elements;
    /// (b) otherwise it drops by the largest drop of those that are vertically adjacent
    ///     (gap <= 3mm) or growing;
    /// (c) with none of those it stays put.
    /// </summary>
    public static double[] PushFlow(double[] xs, double[] ws, double[] tops, double[] heights,
        double[] growth, double?[]? flowGap = null)
    {
        int n = xs.Length;
        var result = new double[n];
        // ThenBy keeps elements with equal tops in input order, so the result does not depend on
        // sort stability.
        var order = Enumerable.Range(0, n).OrderBy(i => tops[i]).ThenBy(i => i).ToArray();
        for (int k = 0; k < n; k++)
        {
            int a = order[k];
            double chain = double.NegativeInfinity;
            double flowBottom = double.NegativeInfinity;
            for (int p = 0; p < k; p++)
            {
                int b = order[p];
                double gap = tops[a] - (tops[b] + heights[b]);
                bool xo = xs[a] < xs[b] + ws[b] - 0.01 && xs[b] < xs[a] + ws[a] - 0.01;
                // Elements that overlap vertically by more than 0.01mm, or share no x span, are
                // ignored.
                if (gap < -0.01 || !xo) continue;
                double grownBottom = tops[b] + result[b] + Math.Max(0, heights[b] + growth[b]);
                double drop = result[b] + growth[b];                      // a's drop if b's band grows
                flowBottom = Math.Max(flowBottom, grownBottom);
                // For example, an element 3mm below an unchanged neighbour that dropped 4mm also
                // drops 4mm, while one 5mm below stays put unless that neighbour grows.
                bool contiguous = gap <= TextFlow.AdjacentMm + 0.01 || growth[b] > 0.0001;
                if (contiguous) chain = Math.Max(chain, drop);
            }
            // The flow gap anchors on the lowest grown bottom above it.
            if (flowGap is { } fg && fg[a] is double adjGap && flowBottom > double.NegativeInfinity)
                result[a] = flowBottom + adjGap - tops[a];
            else
                result[a] = double.IsNegativeInfinity(chain) ? 0 : chain;
        }
        return result;
    }
}

public sealed record FlowResult(List<string> Lines, List<bool> ParagraphEnd,
    double SizePt, double StepMm, double BoxHeightMm, double GrowthMm, bool Clip);
