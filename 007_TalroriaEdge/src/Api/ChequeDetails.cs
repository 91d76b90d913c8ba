using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talroria.Edge.Api;

/// <summary>
/// Cheque tender details, stored in the sale's `extraJson` envelope
/// under a reserved `cheque` object (no new column, tolerant
/// reads). Guidance, not enforcement — validation is deliberately
/// loose so a clerk is never blocked by our formatting guesses.
/// </summary>
internal static class ChequeDetails
{
    /// <summary>
    /// Merge cheque fields into the envelope JSON. Returns the new
    /// envelope string, or an error when a field is malformed. All
    /// fields blank → the envelope is returned untouched (no
    /// `cheque: {}` noise for non-cheque tenders).
    /// </summary>
    internal static (string Json, string Error) Stamp(
        string extraJson, string chequeNo, string chequeDate, string bank,
        string reference, string modeCode)
    {
        var no = Clean(chequeNo, 60);
        var bankName = Clean(bank, 120);
        var refText = Clean(reference, 120);
        string date = null;
        if (!string.IsNullOrWhiteSpace(chequeDate))
        {
            if (!DateOnly.TryParseExact(chequeDate.Trim(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return (extraJson, "chequeDate must be YYYY-MM-DD.");
            // Re-formatting normalises the stored date to exactly ten characters, which
            // PatternDate relies on.
            date = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // Mode alone never stamps a cheque object; it is recorded only when at least one other
        // field is present.
        if (no is null && date is null && bankName is null && refText is null)
            return (extraJson, null);

        // Other keys in the envelope are preserved. A JSON null literal starts a fresh object.
        var root = JsonNode.Parse(extraJson)?.AsObject() ?? new JsonObject();
        var cheque = new JsonObject();
        if (no is not null) cheque["no"] = no;
        if (date is not null) cheque["date"] = date;
        if (bankName is not null) cheque["bank"] = bankName;
        // A reference identical to the cheque number is dropped, so the same value is not stored
        // twice.
        if (refText is not null && refText != no) cheque["ref"] = refText;
        if (!string.IsNullOrWhiteSpace(modeCode))
            cheque["mode"] = modeCode.Trim().ToUpperInvariant();

        // Replaces any earlier cheque object wholesale, so fields left blank on this call vanish
        // from the envelope.
        root["cheque"] = cheque;
        return (root.ToJsonString(), null);
    }

    /// <summary>
    /// Human phrase for receipts / aggregates: "cheque dated 12/06/2026,
    /// drawn on Agricultural Bank of Zambia". Reads the format the
    /// owner pattern-determined for the document's locale; null when
    /// this isn't a cheque sale.
    /// </summary>
    internal static string Describe(string extraJson, string dateFormat = null)
    {
        if (string.IsNullOrWhiteSpace(extraJson)) return null;
        try
        {
            var node = JsonNode.Parse(extraJson)?["cheque"];
            if (node is null) return null;
            // A non-string value makes GetValue throw InvalidOperationException, which the catch
            // below turns into null.
            var date = node["date"]?.GetValue<string>();
            var bank = node["bank"]?.GetValue<string>();
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(date))
                parts.Add("cheque dated " + PatternDate(date, dateFormat));
            if (!string.IsNullOrWhiteSpace(bank))
                parts.Add("drawn on " + bank);
            return parts.Count == 0 ? null : string.Join(", ", parts);
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>Re-pattern a stamped YYYY-MM-DD for printing in the
    /// branch document format; anything unparseable passes through.</summary>
    internal static string PatternDate(string date, string dateFormat)
    {
        if (string.IsNullOrWhiteSpace(date)) return "";
        // Keeps at most the first ten characters, so a value with a time suffix still parses as a
        // date.
        var d = date.Trim()[..Math.Min(10, date.Trim().Length)];
        // With no format, or a date that fails to parse, the whole trimmed input is returned, not
        // the ten-character cut.
        return string.IsNullOrWhiteSpace(dateFormat)
            || !DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dt)
            ? date.Trim()
            : dt.ToString(dateFormat, CultureInfo.InvariantCulture);
    }

    private static string Clean(string value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var t = value.Trim();
        // Overlong input is truncated rather than rejected, so the clerk is never blocked.
        return t.Length <= max ? t : t[..max];
    }
}
