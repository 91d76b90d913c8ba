namespace Talroria.Edge.Printing;

using System.Globalization;
using System.Text.Json;
using Talroria.Contracts;

/// <summary>
/// <para><b>Assembles a <see cref="TemplateDictionaryDto"/> for a given
/// kind + document-type</b>, with example values taken from a sample.</para>
/// </summary>
public static class TemplateDictionaryBuilder
{
    /// <summary>The one options instance used to serialise the sample.</summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Build the dictionary for a template kind + document type, with optional
    /// user-defined fields. Returns <c>null</c> when no sources are known for
    /// the doc-type.
    /// </summary>
    public static TemplateDictionaryDto? Build(
        string kind,
        string? docType,
        IReadOnlyDictionary<string, object?> sample,
        string sampleSource,
        Guid? sampleDocId,
        string? sampleDocNo,
        IReadOnlyList<CustomFieldDto>? custom = null)
    {
        // Serialise the sample, then fold it to dotted-path strings so the
        // table can show an example value per field.
        var sampleEl = JsonSerializer.SerializeToElement(sample, Web);
        var examples = ExtractExamples(sampleEl);

        // Examples are computed first because the source list is built from them. A null result
        // means the doc-type is unknown, and the whole build returns null.
        var sources = TemplateDictionary.Sources(kind, docType, examples, custom);
        if (sources is null) return null;

        // Labels get a fixed title whatever docType is.
        var isLabel = string.Equals(kind, "LABEL", StringComparison.OrdinalIgnoreCase);
        return new TemplateDictionaryDto(
            Schema: 2,
            Kind: kind.ToUpperInvariant(),
            DocType: docType?.ToUpperInvariant(),
            DocTypeTitle: isLabel ? "Item label" : TemplateDictionary.TitleOf(docType),
            Sources: sources,
            Functions: TemplateDictionary.Functions,
            SampleSource: sampleSource,
            SampleDocId: sampleDocId,
            SampleDocNo: sampleDocNo,
            Sample: sampleEl);
    }

    /// <summary>Fold a sample element into <c>source.path → display</c>: the
    /// header object verbatim and every array's first row one level deep.</summary>
    internal static IReadOnlyDictionary<string, string> ExtractExamples(JsonElement sample)
    {
        // Keys are case-sensitive, so "doc.No" and "doc.no" are distinct fields.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (sample.ValueKind != JsonValueKind.Object) return map;

        foreach (var child in sample.EnumerateObject())
        {
            // Top-level scalar values have no source prefix, so they add no entry.
            switch (child.Value.ValueKind)
            {
                case JsonValueKind.Object:
                    // Nested objects, arrays and JSON nulls inside a row map to a null example
                    // rather than being descended into.
                    foreach (var prop in child.Value.EnumerateObject())
                        map[child.Name + "." + prop.Name] = Text(prop.Value);
                    break;
                case JsonValueKind.Array:
                    // An empty array yields a default element whose kind is Undefined, so it adds
                    // nothing. Arrays of scalars are skipped too. Only the first row supplies
                    // examples.
                    var first = child.Value.EnumerateArray().FirstOrDefault();
                    if (first.ValueKind == JsonValueKind.Object)
                        foreach (var prop in first.EnumerateObject())
                            map[child.Name + "." + prop.Name] = Text(prop.Value);
                    break;
            }
        }
        return map;
    }

    /// <summary>Render one sample leaf for display: small whole numbers plain,
    /// other numbers with grouping, booleans as Yes/No, strings clipped.</summary>
    private static string? Text(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => Clip(v.GetString()),
        JsonValueKind.Number => v.TryGetDecimal(out var n)
            ? n == decimal.Truncate(n) && Math.Abs(n) < 1_000_000m
                ? n.ToString("0", CultureInfo.InvariantCulture)
                : n.ToString("#,##0.00##", CultureInfo.InvariantCulture)
            : v.GetRawText(),
        JsonValueKind.True => "Yes",
        JsonValueKind.False => "No",
        _ => null,
    };

    /// <summary>A logo data-URI is a wall of characters in a table cell; and a
    /// long free-text value (terms & conditions) is clipped with an ellipsis so
    /// the panel line stays readable.</summary>
    private static string? Clip(string? s)
    {
        // An empty string gives null, the same as a missing value.
        if (string.IsNullOrEmpty(s)) return null;
        // Data URIs are replaced before the length check, so the "(image)" marker is never
        // clipped.
        if (s.StartsWith("data:", StringComparison.Ordinal)) return "(image)";
        // Values up to 80 characters pass unchanged. Longer ones keep 77 characters plus an
        // ellipsis, so a 120-character text shows as 78.
        return s.Length <= 80 ? s : s[..77] + "…";
    }
}
