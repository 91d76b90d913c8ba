using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Talroria.Edge.Printing;

/// <summary>
/// {{path}} / {{path:fmt}} interpolation. Paths include vars.*, custom.* and the
/// full path set; formats are handled by the existing formatters.
/// </summary>
internal static class TextPlaceholders
{
    /// <summary>
    /// A path starts with a letter and has at most 64 characters. A format is 3 to 8 lowercase
    /// letters, so tokens such as {{ 1x }} or {{a:Money}} are left as literal text.
    /// </summary>
    private static readonly Regex Rx = new(@"\{\{\s*([A-Za-z][A-Za-z0-9_.]{0,63})\s*(?::\s*([a-z]{3,8}))?\s*\}\}", RegexOptions.Compiled);
    private static readonly HashSet<string> Formats = new(new[] { "money", "qty", "number", "percent", "date" }, StringComparer.Ordinal);

    /// <summary>
    /// This is only a quick check: text with "{{" but no valid token passes it and then matches
    /// nothing.
    /// </summary>
    public static bool Has(string? s) => s is not null && s.Contains("{{", StringComparison.Ordinal);

    public static IEnumerable<(string Path, string? Format)> Refs(string? s)
    {
        if (!Has(s)) yield break;
        foreach (Match m in Rx.Matches(s!))
            yield return (m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null);
    }

    /// <summary>
    /// An absent format always counts as known.
    /// </summary>
    public static bool IsKnownFormat(string? f) => f is null || Formats.Contains(f);

    /// <summary>Each token is replaced by whatever the resolver returns.</summary>
    public static string Apply(string? s, Func<string, string?, string> resolve)
    {
        // A null input is returned as null.
        if (!Has(s)) return s!;
        // The resolver is called once for each match in order; text outside the tokens is left as
        // it is.
        return Rx.Replace(s!, m => resolve(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null));
    }

    /// <summary>
    /// Path gate: labels and document textblocks accept any real scalar path except
    /// images; vars.*, custom.* and partyCustom.* must be a single top-level key.
    /// </summary>
    public static bool IsAllowedPath(string path, bool isLabel)
    {
        if (path.StartsWith("custom.", StringComparison.Ordinal) || path.StartsWith("vars.", StringComparison.Ordinal)
            || path.StartsWith("partyCustom.", StringComparison.Ordinal))
            return path.IndexOf('.') == path.LastIndexOf('.');
        var scalars = isLabel ? TemplateDictionary.LabelScalarPaths : TemplateDictionary.DocumentScalarPaths;
        // Image paths are rejected even when they appear in the scalar list.
        return scalars.Contains(path) && !TemplateDictionary.IsImagePath(path);
    }
}
