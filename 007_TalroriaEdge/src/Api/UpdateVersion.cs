/*
 * Orders version strings numerically through System.Version after cutting off any suffix;
 * ExtractBest uses it to break ties between entries with equal scores.
 */
namespace Talroria.Edge.Api;

/// <summary>
/// Compares version strings. A suffix after '-', '+' or a space is ignored; a version that cannot
/// be read sorts below one that can.
/// </summary>
internal static class UpdateVersion
{
    public static int Compare(string a, string b)
    {
        var left = Parse(a);
        var right = Parse(b);
        if (left == null && right == null) return string.CompareOrdinal(a, b);
        if (left == null) return -1;
        if (right == null) return 1;
        return left.CompareTo(right);
    }

    private static Version? Parse(string s)
    {
        var text = s.Trim();
        // "12.0.0-beta" is read as 12.0.0. A lone "12" fails Version.TryParse, so it counts as
        // unreadable.
        var cut = text.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut >= 0) text = text.Substring(0, cut);
        return Version.TryParse(text, out var version) ? version : null;
    }
}
