/*
 * Turns a JsonNode tree into one fixed JSON text, so equal data yields the same bytes to sign.
 * Canonicalize walks the tree recursively through WriteNode, which hands objects, arrays and
 * scalar values to their writers, and every writer appends to one shared StringBuilder. Objects
 * emit keys in ordinal order, arrays keep their element order, whole numbers lose any fractional
 * form, and strings get a fixed escape set. Unsupported value kinds and non-finite numbers throw
 * NotSupportedException instead of producing text.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Deterministic JSON serialization for signature reproducibility.
///
/// The canonicalization below is JCS-style (RFC 8785 spirit, narrower):
///   - Object keys: ordinal ascending (UTF-16 code unit), as RFC 8785
///     itself requires.
///   - JSON values: compact, no whitespace, fixed escapes.
/// </summary>
public static class Jcs
{
    /// <summary>Canonical JSON text; its UTF-8 bytes are what get signed.</summary>
    public static string Canonicalize(JsonNode? node)
    {
        var sb = new StringBuilder(256);
        WriteNode(node, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Signing code should take these bytes, because any difference in the text, even one character
    /// of whitespace, changes what a signature covers.
    /// </summary>
    public static byte[] CanonicalizeToUtf8(JsonNode? node) =>
        Encoding.UTF8.GetBytes(Canonicalize(node));

    /// <summary>
    /// A null node is a JSON null, so an object property or array slot holding null is written as
    /// null and not skipped.
    /// </summary>
    private static void WriteNode(JsonNode? node, StringBuilder sb)
    {
        switch (node)
        {
            case null:
                sb.Append("null");
                break;
            case JsonObject obj:
                WriteObject(obj, sb);
                break;
            case JsonArray arr:
                WriteArray(arr, sb);
                break;
            case JsonValue val:
                WriteValue(val, sb);
                break;
            default:
                throw new NotSupportedException($"Unsupported JsonNode type: {node.GetType().Name}");
        }
    }

    private static void WriteObject(JsonObject obj, StringBuilder sb)
    {
        sb.Append('{');
        var first = true;
        // Keys are sorted by UTF-16 code unit, so "B" (0x42) comes before "a" (0x61) whatever the
        // culture or insertion order.
        foreach (var key in obj.Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal))
        {
            if (!first) sb.Append(',');
            first = false;
            WriteString(key, sb);
            sb.Append(':');
            WriteNode(obj[key], sb);
        }
        sb.Append('}');
    }

    private static void WriteArray(JsonArray arr, StringBuilder sb)
    {
        sb.Append('[');
        var first = true;
        // Array order is part of the data, so elements are written in their stored order and never
        // sorted.
        foreach (var item in arr)
        {
            if (!first) sb.Append(',');
            first = false;
            WriteNode(item, sb);
        }
        sb.Append(']');
    }

    private static void WriteValue(JsonValue val, StringBuilder sb)
    {
        // Values parsed from JSON carry a JsonElement; values built in code
        // carry their CLR type and are matched below.
        if (val.TryGetValue<JsonElement>(out var el))
        {
            // Parsed values are written from their JSON kind, so the text they were parsed from,
            // including spacing or escapes, never reaches the output.
            switch (el.ValueKind)
            {
                case JsonValueKind.True: sb.Append("true"); break;
                case JsonValueKind.False: sb.Append("false"); break;
                case JsonValueKind.Null: sb.Append("null"); break;
                case JsonValueKind.String: WriteString(el.GetString()!, sb); break;
                // An integer that fits a long is written as-is; 1.5 or 1e20 goes to WriteDouble,
                // and text such as 1.0 ends up as 1 either way.
                case JsonValueKind.Number:
                    // Preserve integer-ness when it fits a long; otherwise go
                    // through the double path.
                    if (el.TryGetInt64(out var i)) sb.Append(i.ToString(CultureInfo.InvariantCulture));
                    else WriteDouble(el.GetDouble(), sb);
                    break;
                // A JsonValue wrapping an element of object, array or undefined kind is rejected
                // rather than written.
                default:
                    throw new NotSupportedException($"Unsupported JSON value kind: {el.ValueKind}");
            }
        }
        else if (val.TryGetValue<bool>(out var b)) sb.Append(b ? "true" : "false");
        else if (val.TryGetValue<string>(out var s)) WriteString(s, sb);
        else if (val.TryGetValue<int>(out var i)) sb.Append(i.ToString(CultureInfo.InvariantCulture));
        else if (val.TryGetValue<long>(out var l)) sb.Append(l.ToString(CultureInfo.InvariantCulture));
        else if (val.TryGetValue<short>(out var sh)) sb.Append(sh.ToString(CultureInfo.InvariantCulture));
        else if (val.TryGetValue<byte>(out var bt)) sb.Append(bt.ToString(CultureInfo.InvariantCulture));
        else if (val.TryGetValue<uint>(out var ui)) sb.Append(ui.ToString(CultureInfo.InvariantCulture));
        else if (val.TryGetValue<ulong>(out var ulval)) sb.Append(ulval.ToString(CultureInfo.InvariantCulture));
        else if (val.TryGetValue<decimal>(out var dec)) sb.Append(dec.ToString(CultureInfo.InvariantCulture));
        else if (val.TryGetValue<double>(out var dbl)) WriteDouble(dbl, sb);
        else if (val.TryGetValue<float>(out var flt)) WriteDouble(flt, sb);
        else throw new NotSupportedException("Unsupported JsonValue payload type.");
    }

    /// <summary>
    /// Both the parsed double path and the float and double values built in code end here, so one
    /// number is written the same way from either source.
    /// </summary>
    private static void WriteDouble(double d, StringBuilder sb)
    {
        // Whole numbers below 1e15 are written as integers (-0 -> 0).
        if (double.IsNaN(d) || double.IsInfinity(d))
            throw new NotSupportedException("NaN/Infinity are not valid JSON numbers.");
        // For example, 3.0 becomes "3", -0.0 becomes "0" through the long cast, and 2.5 stays
        // "2.5"; whole values of 1e15 and above use the default invariant formatting.
        if (d == Math.Floor(d) && Math.Abs(d) < 1e15)
            sb.Append(((long)d).ToString(CultureInfo.InvariantCulture));
        else
            sb.Append(d.ToString(CultureInfo.InvariantCulture));
    }

    // Minimal JSON string escape: " \ and control chars. Forward slash
    // is NOT escaped (RFC 8785 keeps it literal). Non-ASCII characters
    // are written literally.
    private static void WriteString(string s, StringBuilder sb)
    {
        sb.Append('"');
        // The loop goes over UTF-16 code units, so both halves of a surrogate pair are appended in
        // order and the character stays intact.
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20)
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
