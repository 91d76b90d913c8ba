using System.Globalization;
using System.Text;

namespace Talroria.Edge.Domain;

/// <summary>
/// The cost-code cipher. Converts a numeric cost into a word-like code using a
/// keyword-defined letter substitution, with an optional prefix|suffix wrapper.
///
/// Encoding: each digit i (0-9) maps to the keyword letter at position i.
/// A decimal point passes through unchanged.
///
/// The optional wrapper splits on "|" into a prefix and suffix; a wrapper
/// without exactly one "|" is used as both prefix and suffix.
///
/// Decoding reverses the substitution given the same keyword and wrapper.
/// </summary>
public static class CostCipher
{
    /// <summary>
    /// Validates a cost-code keyword: exactly 10 distinct letters A–Z (after
    /// trimming and upper-casing). Returns the error message, or <c>null</c> if valid.
    /// </summary>
    public static string? ValidateKeyword(string? keyword)
    {
        var kw = keyword?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(kw) || kw.Length != 10)
            return "cost-code keyword must be exactly 10 letters.";
        if (!kw.All(c => c >= 'A' && c <= 'Z'))
            return "cost-code keyword must use letters A–Z only.";
        if (kw.Distinct().Count() != 10)
            return "cost-code keyword letters must all be distinct.";
        return null;
    }

    /// <summary>
    /// Encode <paramref name="cost"/> (rounded to <paramref name="decimals"/>)
    /// with the given <paramref name="keyword"/> and an optional
    /// <paramref name="wrapper"/>. Throws on an invalid keyword or an
    /// unsupported method.
    /// </summary>
    public static string Encode(decimal cost, string keyword, int decimals = 2,
        string? wrapper = null, string method = "LETTER_SUB")
    {
        if (!string.Equals(method, "LETTER_SUB", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"cipher method '{method}' is not implemented yet.");

        var err = ValidateKeyword(keyword);
        if (err is not null) throw new ArgumentException(err, nameof(keyword));

        // Precision is clamped to 0–4, so decimals of 7 encodes with four places and a negative
        // value encodes with none.
        var d = Math.Clamp(decimals, 0, 4);
        var kw = keyword!.Trim().ToUpperInvariant();
        // Round to the requested precision first, then format with exactly
        // that many decimals.
        var rounded = Math.Round(Math.Abs(cost), d, MidpointRounding.AwayFromZero);
        // The invariant culture forces '.' as the separator whatever the server culture, keeping
        // codes stable across machines.
        var costStr = rounded.ToString($"F{d}", CultureInfo.InvariantCulture);

        var sb = new StringBuilder(costStr.Length);
        foreach (var ch in costStr)
        {
            if (ch >= '0' && ch <= '9')
                sb.Append(kw[ch - '0']);          // digit 0..9 → keyword[d]
            else
                sb.Append(ch);                    // '.' passes through
        }

        var code = sb.ToString();

        var (pre, post) = SplitWrapper(wrapper);
        return pre + code + post;
    }

    /// <summary>
    /// Reverse the substitution: given <paramref name="code"/> (a word-like
    /// cipher string), the <paramref name="keyword"/> it was produced with,
    /// and the optional <paramref name="wrapper"/> that was mounted around
    /// it, return the numeric cost — or <c>null</c> if anything fails
    /// (unsupported method, invalid keyword, or a character the cipher can't
    /// have produced). Case-insensitive on the code letters. See <see cref="Encode"/>.
    /// </summary>
    public static decimal? Decode(string? code, string? keyword, string? wrapper = null,
        string method = "LETTER_SUB")
    {
        if (!string.Equals(method, "LETTER_SUB", StringComparison.OrdinalIgnoreCase))
            return null;

        if (ValidateKeyword(keyword) is not null || string.IsNullOrWhiteSpace(code))
            return null;

        var kw = keyword!.Trim().ToUpperInvariant();
        var (pre, post) = SplitWrapper(wrapper);

        var digits = code.Trim();
        // Prefix and suffix are stripped only when present, so a bare code without its wrapper
        // still decodes.
        if (pre.Length > 0 && digits.StartsWith(pre, StringComparison.Ordinal))
            digits = digits[pre.Length..];
        if (post.Length > 0 && digits.EndsWith(post, StringComparison.Ordinal))
            digits = digits[..^post.Length];

        // Build the reverse map: keyword letter → digit.
        var lookup = new int[128];
        Array.Fill(lookup, -1);
        for (var i = 0; i < 10; i++)
            lookup[kw[i]] = i;

        var sb = new StringBuilder(digits.Length);
        foreach (var ch in digits)
        {
            // A comma is accepted as a decimal point too, although Encode only ever emits '.'.
            if (ch == '.' || ch == ',') { sb.Append('.'); continue; }
            // Characters at or above 128 are rejected before the table lookup, which would
            // otherwise go out of range; anything not in the keyword makes the whole decode fail.
            if (ch >= 128 || lookup[char.ToUpperInvariant(ch)] < 0) return null;
            sb.Append((char)('0' + lookup[char.ToUpperInvariant(ch)]));
        }

        // Malformed results such as two decimal points fail TryParse and return null instead of
        // throwing.
        return decimal.TryParse(sb.ToString(), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private static (string pre, string post) SplitWrapper(string? wrapper)
    {
        if (string.IsNullOrEmpty(wrapper)) return ("", "");
        var parts = wrapper.Split('|');
        // With exactly one '|', "A|Z" splits into prefix "A" and suffix "Z"; with none or several,
        // the whole string wraps both sides, so "X" yields "X…X".
        return parts.Length == 2 ? (parts[0], parts[1]) : (wrapper, wrapper);
    }
}
