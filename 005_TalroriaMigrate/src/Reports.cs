/*
 * Turns report sheets, each a header array plus rows of loosely typed values, into Excel workbooks
 * and CSV files. Callers fill Sheet objects through Add, then pass several to WriteXlsx (one
 * worksheet each) or one to WriteCsv. Both writers format decimals and dates with the invariant
 * culture and send every other value through Neutralize. Both create the target folder first.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace Talroria.Migrate;

public sealed record CleanReportResult(Sheet Summary, Sheet Problems, int Invoices, int Clean, int Skipped);

public sealed record ReconcileResult(IReadOnlyList<Sheet> Sheets, IReadOnlyList<(string Check, int Detail, decimal Value)> Headline);

/// <summary>One report sheet: bold header row, data rows (decimal columns get #,##0.00).</summary>
public sealed class Sheet(string name, params string[] headers)
{
    public string Name { get; } = name;
    public string[] Headers { get; } = headers;
    public List<object[]> Rows { get; } = [];

    /// <summary>
    /// Returns the same sheet so Add calls can be chained. Row length is never checked against
    /// Headers.
    /// </summary>
    public Sheet Add(params object[] row) { Rows.Add(row); return this; }
}

/// <summary>Writes multi-sheet .xlsx (human QC) and .csv exports.</summary>
public static class Reports
{
    private static string SafeSheetName(string n)
    {
        // Drops the characters Excel forbids in sheet names, then cuts to Excel's 31-character
        // limit, so "Q1/Q2 [draft]" becomes "Q1Q2 draft".
        string s = new([.. n.Where(c => !"[]:*?/\\".Contains(c))]);
        return s.Length > 31 ? s[..31] : s;
    }

    public static void WriteXlsx(string path, IEnumerable<Sheet> sheets)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var wb = new XLWorkbook();
        foreach (var s in sheets)
        {
            var ws = wb.Worksheets.Add(SafeSheetName(s.Name));
            for (var i = 0; i < s.Headers.Length; i++) { var h = ws.Cell(1, i + 1); h.Value = s.Headers[i]; h.Style.Font.Bold = true; }
            // Data starts under the header row; after the loop r is one past the last written row.
            var r = 2;
            foreach (var row in s.Rows)
            {
                for (var i = 0; i < row.Length; i++)
                {
                    var c = ws.Cell(r, i + 1);
                    switch (row[i])
                    {
                        case null: break;
                        case decimal d: c.Value = d; c.Style.NumberFormat.Format = "#,##0.00"; break;
                        case int n: c.Value = n; break;
                        case long b: c.Value = b; break;
                        // Dates go in as yyyy-MM-dd text, not as Excel date values, matching the
                        // CSV output.
                        case DateOnly d: c.Value = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); break;
                        case DateTime d: c.Value = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); break;
                        default: c.Value = Neutralize(Convert.ToString(row[i], CultureInfo.InvariantCulture) ?? ""); break;
                    }
                }
                r++;
            }
            ws.SheetView.FreezeRows(1);
            // Widths are measured only over rows 1 to min(r, 200), so a 500-row sheet is sized
            // from its first 199 or so rows.
            ws.Columns().AdjustToContents(1, Math.Min(r, 200));
            foreach (var col in ws.ColumnsUsed()) if (col.Width > 80) col.Width = 80; // long SKUs/decisions shouldn't blow the grid
        }
        wb.SaveAs(path);
    }

    /// <summary>
    /// Prefixes an apostrophe to text starting with +, -, = or @ so spreadsheet apps show it
    /// literally. Text that parses as a decimal is left alone: "-12.5" stays, "=SUM(A1)" becomes
    /// "'=SUM(A1)".
    /// </summary>
    public static string Neutralize(string s) =>
        s.Length > 0 && s[0] is '+' or '-' or '=' or '@' && !decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out _) ? "'" + s : s;

    public static void WriteCsv(string path, Sheet s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Join(",", s.Headers.Select(Csv)));
        // Decimals use "0.00" with no grouping, so 1234.5m is written as 1234.50. Ints and longs
        // fall through to the default branch.
        foreach (var row in s.Rows)
            sb.AppendLine(string.Join(",", row.Select(v => v switch
            {
                decimal d => d.ToString("0.00", CultureInfo.InvariantCulture),
                DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                _ => Neutralize(Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""),
            }).Select(Csv)));
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true)); // BOM so Excel opens UTF-8 by default
    }

    /// <summary>
    /// Quotes a field only if it holds a comma, quote or line break, doubling inner quotes: He said
    /// "hi" becomes "He said ""hi""".
    /// </summary>
    private static string Csv(string s) => s.IndexOfAny([',', '"', '\n', '\r']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
}

/// <summary>One idmap row.</summary>
public sealed record MapEntry(string SourceId, string Status, string EntityType, Guid? EntityId, string ContentHash);

/// <summary>The idmap fields for one row write.</summary>
public sealed record MapWrite(string SourceTable, string SourceId, string EntityType, Guid? EntityId, string Status, string ContentHash, string? Message);
