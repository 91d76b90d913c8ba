using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talroria.Edge.Data.Garage;

public static class ChecklistContentHash
{
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Trims the value and collapses each whitespace run to one space; an empty result becomes
    /// null. Example: "  Oil \n check " becomes "Oil check".
    /// </summary>
    public static string? Normalise(string? value)
    {
        if (value is null) return null;
        var normalised = Whitespace.Replace(value.Trim(), " ");
        return normalised.Length == 0 ? null : normalised;
    }

    /// <summary>
    /// Canonical deterministic hash of the checklist content: lower-case hex SHA-256 of a JSON
    /// document holding the whitespace-normalised template name/name_ar, then each section's
    /// name and name_ar, then each item's text, text_ar, answer_type, photos_allowed, hint, hint_ar,
    /// number_unit in stored order. Optional values that normalise to null (empty / whitespace-only /
    /// null input) are written as JSON null.
    /// </summary>
    public static string Compute(
        string name,
        string? nameAr,
        IReadOnlyList<ChecklistHashSection> sections)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            // Required names that normalise to null are written as "" instead of JSON null, so
            // they hash differently from a missing optional value.
            w.WriteString("name", Normalise(name) ?? "");
            WriteOptional(w, "nameAr", nameAr);
            w.WriteStartArray("sections");
            foreach (var s in sections)
            {
                w.WriteStartObject();
                w.WriteString("name", Normalise(s.Name) ?? "");
                WriteOptional(w, "nameAr", s.NameAr);
                w.WriteStartArray("items");
                foreach (var it in s.Items)
                {
                    w.WriteStartObject();
                    w.WriteString("text", Normalise(it.Text) ?? "");
                    WriteOptional(w, "textAr", it.TextAr);
                    // AnswerType is hashed as given, without normalisation, so case and spacing
                    // differences change the hash.
                    w.WriteString("answerType", it.AnswerType);
                    w.WriteBoolean("photosAllowed", it.PhotosAllowed);
                    WriteOptional(w, "hint", it.Hint);
                    WriteOptional(w, "hintAr", it.HintAr);
                    WriteOptional(w, "numberUnit", it.NumberUnit);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        // Read only after the writer is disposed, because disposing flushes its buffered bytes
        // into the stream.
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    private static void WriteOptional(Utf8JsonWriter w, string property, string? value)
    {
        var normalised = Normalise(value);
        if (normalised is null) w.WriteNull(property);
        else w.WriteString(property, normalised);
    }
}
