/*
 * Turns a sample document into example text for each template field and wraps those examples, the
 * sections built from them and the serialized sample into one dictionary object. Build serializes
 * the sample once, flattens it into dotted-path examples, and hands these to TemplateDictionary to
 * produce the sections. Only the first nesting level is read, and array fields come from the first
 * element only. Values become short display strings: plain or grouped numbers, Yes/No, clipped
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Talroria.Contracts;

namespace Talroria.Edge.Printing
{
    /// <summary>
    /// Builds the template field dictionary. The sections and their fields come from
    /// <see cref="TemplateDictionary"/>; each field carries an example value from a sample document.
    /// </summary>
    public static class TemplateDictionaryBuilder
    {
        /// <summary>
        /// Shared serializer options with web defaults, so property names of serialized objects
        /// follow its camel-case naming.
        /// </summary>
        static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

        /// <summary>The dictionary for a document kind/type, examples drawn from the sample payload.</summary>
        public static TemplateDictionaryDto Build(
            string kind,
            string docType,
            IReadOnlyDictionary<string, object> sample,
            string sampleSource,
            Guid? sampleDocId,
            string sampleDocNo,
            IReadOnlyList<CustomFieldDto> custom = null,
            TemplateDictionary.DictionaryExtras extras = null)
        {
            // The same element feeds the examples and is returned whole as the sample payload.
            var payload = JsonSerializer.SerializeToElement(sample, Web);
            var examples = ExtractExamples(payload);
            var sections = TemplateDictionary.Sources(kind, docType, examples, custom, extras);
            // Null sections mean TemplateDictionary offers nothing for this kind and type, so the
            // caller gets null instead of an empty dictionary.
            if (sections == null) return null;
            return new TemplateDictionaryDto(6,
                kind.ToUpperInvariant(),
                docType?.ToUpperInvariant(),
                string.Equals(kind, "LABEL", StringComparison.OrdinalIgnoreCase) ? "Item label" : TemplateDictionary.TitleOf(docType),
                sections,
                TemplateDictionary.Functions,
                sampleSource,
                sampleDocId,
                sampleDocNo,
                payload);
        }

        // ── Example values from the sample payload ──

        /// <summary>
        /// A sample value per dotted path.
        /// Keys <c>x.y</c> come from property <c>y</c> of object <c>x</c>; line-item fields
        /// <c>ln.z</c> are taken from the first line of array <c>ln</c>.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> ExtractExamples(JsonElement sample)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            // A top-level value that is not an object gives an empty map; scalar properties inside
            // it are skipped too.
            if (sample.ValueKind != JsonValueKind.Object) return map;
            foreach (var prop in sample.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.Object)
                    foreach (var child in prop.Value.EnumerateObject())
                        map[prop.Name + "." + child.Name] = Text(child.Value);
                else if (prop.Value.ValueKind == JsonValueKind.Array)
                {
                    // An empty array yields a default element whose kind is not Object, so it adds
                    // no keys.
                    var first = prop.Value.EnumerateArray().FirstOrDefault();
                    if (first.ValueKind == JsonValueKind.Object)
                        foreach (var child in first.EnumerateObject())
                            map[prop.Name + "." + child.Name] = Text(child.Value);
                }
            }
            return map;
        }

        /// <summary>
        /// Null, objects and arrays give null; a number that does not fit a decimal keeps its raw
        /// JSON text.
        /// </summary>
        static string Text(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.String => Clip(v.GetString()),
            JsonValueKind.Number => v.TryGetDecimal(out var d)
                ? (d == decimal.Truncate(d) && Math.Abs(d) < 1_000_000m
                    ? d.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                    : d.ToString("#,##0.00##", System.Globalization.CultureInfo.InvariantCulture))
                : v.GetRawText(),
            JsonValueKind.True => "Yes",
            JsonValueKind.False => "No",
            _ => null
        };

        static string Clip(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            if (s.StartsWith("data:", StringComparison.Ordinal)) return "(image)";   // data-URI
            // Longer text keeps 77 characters plus an ellipsis, 78 in all.
            return s.Length <= 80 ? s : s[..77] + "…";
        }
    }
}
