namespace Talroria.Edge.Api;

/// <summary>
/// Compares version strings: 1.2.10 sorts newer than 1.2.9, and non-numeric forms
/// fall back to ordinal compare rather than throwing.
/// </summary>
internal static class UpdateVersion
{
    public static int Compare(string a, string b)
    {
        var va = Parse(a);
        var vb = Parse(b);
        if (va is null && vb is null) return string.CompareOrdinal(a, b);
        // Any parseable version sorts newer than an unparseable one.
        if (va is null) return -1;
        if (vb is null) return 1;
        return va.CompareTo(vb);
    }

    private static Version? Parse(string s)
    {
        var v = s.Trim();
        // Pre-release and build suffixes are cut before parsing, so "1.2.3-beta" and "1.2.3"
        // compare equal.
        var cut = v.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut >= 0) v = v[..cut];
        // Version.TryParse needs at least two parts, so "7" alone is unparseable and falls to the
        // ordinal or lower branches.
        return Version.TryParse(v, out var ver) ? ver : null;
    }
}
