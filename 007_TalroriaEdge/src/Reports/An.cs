/*
 * Records shape report rows, chart blocks, headline figures and results, and static helpers build
 * them. Row and SumCols round every value to cents, Block derives totals per series, Top ranks
 * rows and folds the rest into one row, and Periods lists date labels.
 */
namespace Talroria.Edge.Reports;

public sealed record AnRow(string Key, string Label, string? Sub, decimal[] Values, string? Drill);
public sealed record AnBlock(string Id, string Title, string Chart, string[] Series, string[] Units, int Plot, IReadOnlyList<AnRow> Rows, decimal[] Totals, string? Note = null);
public sealed record AnFigure(string Id, string Label, decimal Value, string Unit, string? Sub = null, string? Tone = null);
public sealed record AnResult(string Kind, string? From, string? To, IReadOnlyList<AnFigure> Figures, IReadOnlyList<AnBlock> Blocks, bool Empty);

internal static class An
{
    public static readonly string[] M = { "money" };
    public static readonly string[] Q = { "qty" };

    /// <summary>
    /// Halves round away from zero, so 2.345 becomes 2.35.
    /// </summary>
    public static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    public static AnRow Row(string key, string label, decimal[] values, string? drill = null, string? sub = null) =>
        new(key, label, sub, values.Select(R2).ToArray(), drill);

    public static decimal[] SumCols(IEnumerable<AnRow> rows, int n)
    {
        var t = new decimal[n];
        foreach (var r in rows)
            for (var i = 0; i < n && i < r.Values.Length; i++) t[i] += r.Values[i];
        return t.Select(R2).ToArray();
    }

    public static AnBlock Block(string id, string title, string chart, string[] series, string[] units,
        IReadOnlyList<AnRow> rows, int plot = 0, string? note = null) =>
        new(id, title, chart, series, units, plot <= 0 ? series.Length : plot, rows, SumCols(rows, series.Length), note);

    /// <summary>Top N by first value with the rest folded into an "Others" row.</summary>
    public static List<AnRow> Top(IEnumerable<AnRow> rows, int n = 10, string others = "Others")
    {
        // Equal first values are ordered by label ignoring case: values 5, 3 (b), 3 (A), 1 with n
        // = 2 keep 5 and A, and the others row gets 3 + 1 = 4.
        var sorted = rows.OrderByDescending(r => r.Values[0]).ThenBy(r => r.Label, StringComparer.OrdinalIgnoreCase).ToList();
        if (sorted.Count <= n) return sorted;
        var head = sorted.Take(n).ToList();
        var tail = sorted.Skip(n).ToList();
        var w = head[0].Values.Length;
        head.Add(Row("others", others, SumCols(tail, w)));
        return head;
    }

    /// <summary>Daily if the span is ≤ ~3 months, else monthly — list of period labels + oldest→newest.</summary>
    public static (List<string> Periods, bool Daily) Periods(DateOnly from, DateOnly to)
    {
        // Spans up to 92 days give a label per day, both ends included; longer spans give a label
        // per month starting at the first of from's month.
        var daily = to.DayNumber - from.DayNumber <= 92;
        var p = new List<string>();
        if (daily)
            for (var d = from; d <= to; d = d.AddDays(1)) p.Add(d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        else
            for (var m = new DateOnly(from.Year, from.Month, 1); m <= to; m = m.AddMonths(1)) p.Add(m.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
        return (p, daily);
    }

    public static string PeriodSql(string col, bool daily) => daily ? $"{col}::text" : $"to_char({col}, 'YYYY-MM')";

    /// <summary>The label of a period key from Periods/PeriodSql: "05 Jan" for a day, "Jan 2026" for a month.</summary>
    public static string FmtBucket(string key, bool daily) =>
        daily ? DateOnly.ParseExact(key, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("dd MMM", System.Globalization.CultureInfo.InvariantCulture)
              : DateOnly.ParseExact(key + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A zero whole gives zero; otherwise the share rounds to one decimal, so Pct(1, 3) gives
    /// "33.3".
    /// </summary>
    public static string Pct(decimal part, decimal whole) => whole == 0 ? "0" : Math.Round(part / whole * 100m, 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    public static decimal PctOf(decimal part, decimal whole) => whole == 0 ? 0m : Math.Round(part / whole * 100m, 1);
    public static string Clean(string? v) => string.IsNullOrWhiteSpace(v) ? "" : v.Trim();
}
