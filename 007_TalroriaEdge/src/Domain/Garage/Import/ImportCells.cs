using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// Shared cell conventions. These return only the <b>canonical normalised</b> value —
/// never a visual round-trip — with digits folded to ASCII first. A null return
/// means "blank or unparseable"; the caller records the outcome.
/// </summary>
public static class ImportCells
{
    /// <summary>
    /// The time part is optional so one pattern serves both ParseDate and ParseInstant; ParseDate
    /// reads only the date groups and ignores any time or offset.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IsoDate =
        new(@"^(\d{4})-(\d{2})-(\d{2})(?:[T ](\d{2}):(\d{2})(?::(\d{2})(?:\.\d+)?)?(?:Z|[+-]\d{2}:?\d{2})?)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Exactly five integer digits, so the serial range check below can only see values from 10000
    /// to 99999.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Serial =
        new(@"^\d{5}(?:\.\d+)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex Number =
        new(@"^[+-]?(?:\d{1,3}(?:,\d{3})+|\d+)?(?:\.\d+)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Day 0 sits at 1899-12-30 rather than 12-31 so that serials after February 1900 land on the
    /// dates Excel shows.
    /// </summary>
    private static readonly DateOnly ExcelEpoch = new(1899, 12, 30);

    /// <summary>a date: ISO <c>yyyy-MM-dd</c> (years before 1900 rejected, never shifted) or an Excel 1900 serial.</summary>
    public static DateOnly? ParseDate(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }

        var t = PlateParser.NormalizeDigits(v.Trim());

        var iso = IsoDate.Match(t);
        if (iso.Success)
        {
            var y = int.Parse(iso.Groups[1].Value, CultureInfo.InvariantCulture);
            var m = int.Parse(iso.Groups[2].Value, CultureInfo.InvariantCulture);
            var d = int.Parse(iso.Groups[3].Value, CultureInfo.InvariantCulture);
            // DaysInMonth rejects impossible days such as 2023-02-29 instead of letting the
            // DateOnly constructor throw.
            return y < 1900 || m is < 1 or > 12 || d < 1 || d > DateTime.DaysInMonth(y, m) ? null : new DateOnly(y, m, d);
        }

        // Serials are accepted only from 20000 to 80000, roughly 1954 to 2119; for example 45000
        // becomes 2023-03-15, and any fractional time of day is dropped.
        return Serial.IsMatch(t)
               && decimal.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var serial)
               && serial is >= 20_000m and <= 80_000m
            ? ExcelEpoch.AddDays((int)decimal.Truncate(serial))
            : null;
    }

    /// <summary>an instant: ISO date or timestamp, assumed UTC when no offset is given. Excel serials are UTC midnight.</summary>
    public static DateTimeOffset? ParseInstant(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }

        var t = PlateParser.NormalizeDigits(v.Trim());
        // A non-ISO cell can only be an Excel serial here, and it becomes midnight UTC of that
        // day.
        if (!IsoDate.IsMatch(t))
        {
            var dateOnly = ParseDate(t);
            return dateOnly is null ? null : new DateTimeOffset(dateOnly.Value.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        }

        // AssumeUniversal treats an ISO value without an offset as UTC, and AdjustToUniversal
        // converts a value that has an offset to UTC.
        return DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture,
                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dto)
            ? dto
            : null;
    }

    /// <summary>a number: one convention — optional sign, Western or Arabic digits, optional thousands group, maximum one decimal point.</summary>
    public static decimal? ParseDecimal(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }

        // Arabic decimal and thousands separators are mapped to '.' and ',' before the pattern
        // check, so both scripts follow one grammar.
        var t = PlateParser.NormalizeDigits(v.Trim()).Replace('٫', '.').Replace('٬', ',');
        // The pattern also matches an empty string or a lone sign or point, so at least one digit
        // is required.
        if (!t.Any(char.IsAsciiDigit) || !Number.IsMatch(t))
        {
            return null;
        }

        // Thousands groups have already been validated, so commas can be removed; a negative zero
        // is returned as plain 0.
        return decimal.TryParse(t.Replace(",", "", StringComparison.Ordinal), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var n)
            ? n == 0 ? 0m : n
            : null;
    }

    /// <summary>yes/no in English or Arabic; unrecognised text is unparseable (the caller decides), not silently false.</summary>
    public static bool? ParseBool(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }

        // Digits are folded first so that an Arabic one or zero matches "1" or "0".
        return PlateParser.NormalizeDigits(v.Trim()).ToLowerInvariant() switch
        {
            "yes" or "نعم" or "true" or "1" or "y" => true,
            "no" or "لا" or "false" or "0" or "n" => false,
            _ => null,
        };
    }

    /// <summary>
    /// Odometer read from a cell: letters (such as a unit or label) and whitespace are stripped, the rest
    /// is read as a number, and a reading outside 0–9,999,999 is rejected rather than clamped.
    /// </summary>
    public static decimal? ParseOdometer(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }

        // Commas, points and signs survive the strip, so "12,345 km" becomes "12,345" and is then
        // checked by ParseDecimal.
        var digits = new string(PlateParser.NormalizeDigits(v)
            .Where(c => !char.IsLetter(c) && !char.IsWhiteSpace(c))
            .ToArray());

        return ParseDecimal(digits) is { } n && n >= 0m && n <= 9_999_999m ? n : null;
    }

    /// <summary>Single-line cell text for the audit preview; see the overload with <c>multiline</c>.</summary>
    public static string? Clean(string? v, int max, out bool truncated) => Clean(v, max, out truncated, false);

    /// <summary>Cell text for the audit preview — invisible format characters such as bidi controls removed, runs of whitespace and control characters collapsed to single spaces, then truncated to <paramref name="max"/>. <paramref name="multiline"/> preserves line breaks, CRLF-normalised to LF.</summary>
    public static string? Clean(string? v, int max, out bool truncated, bool multiline)
    {
        truncated = false;
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }

        var sb = new System.Text.StringBuilder(v.Length);
        var pendingSpace = false;
        var pendingBreak = false;
        // Folding CRLF to LF first lets a Windows line break count as one break rather than a
        // break plus a control character.
        var t = v.Replace("\r\n", "\n", StringComparison.Ordinal);
        for (var i = 0; i < t.Length; i++)
        {
            var c = t[i];
            if (c is '\n' && multiline)
            {
                // A leading break is dropped, and successive breaks collapse into one that is
                // written only when the next visible character arrives.
                pendingBreak = sb.Length > 0;
                pendingSpace = false;
                continue;
            }

            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                // Whitespace directly after a pending break is swallowed, so no line begins with a
                // space.
                if (sb.Length > 0 && !pendingBreak)
                {
                    pendingSpace = true;
                }

                continue;
            }

            // Format characters are removed without leaving a space, so a control mark inside a
            // word does not split it.
            if (char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.Format)
            {
                continue;
            }

            // Pending separators are flushed only before a visible character, so trailing
            // whitespace and breaks never reach the output.
            if (pendingBreak)
            {
                sb.Append('\n');
            }
            else if (pendingSpace)
            {
                sb.Append(' ');
            }

            pendingSpace = pendingBreak = false;
            sb.Append(c);
        }

        if (sb.Length == 0)
        {
            return null;
        }

        var cleaned = sb.ToString();
        if (cleaned.Length > max)
        {
            truncated = true;
            // TrimEnd removes a space that the cut leaves at the end, so the result may be shorter
            // than max.
            cleaned = cleaned[..max].TrimEnd();
        }

        return cleaned;
    }

    public static string? Get(IReadOnlyDictionary<string, string> cells, string column)
        => cells.TryGetValue(column, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

    internal static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
