using System.Text.Json;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Printing;

public sealed class TemplateData
{
    /// <summary>Payload path of the money decimals setting used by the <c>money</c> formatter.</summary>
    public const string MoneyDecimalsPath = "doc.decimals";

    /// <summary>Payload path of the company date format used by the <c>date</c> formatter.</summary>
    public const string CompanyDateFormatPath = "company.dateFormat";

    private readonly IReadOnlyDictionary<string, object?> _root;

    /// <summary>Drop the issuer identity (company name, address, IDs) when printing.</summary>
    public bool HideCompanyIdentity { get; set; }

    /// <summary>The complete payload that template elements bind against.</summary>
    public IReadOnlyDictionary<string, object?> Root => _root;

    /// <summary>
    /// Document lines, returned for repeated table elements without an explicit table binding.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> Lines { get; }

    /// <summary>
    /// Named arrays from the document payload, keyed with a trailing <c>"[]"</c>, e.g. <c>"lines[]"</c> → rows.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>> Tables { get; }

    /// <summary>
    /// Money decimals from the payload, normalized. A missing or corrupt value degrades to 2.
    /// </summary>
    public int MoneyDecimals => MoneyDecimalsOf(Resolve(MoneyDecimalsPath));

    /// <summary>
    /// Company date format from the payload. Anything outside the allowed set degrades to the
    /// default format rather than failing the label.
    /// </summary>
    public string CompanyDateFormat
    {
        get
        {
            // Non-string values (numbers, JSON elements) also fall back to the default format.
            var raw = Resolve(CompanyDateFormatPath) as string;
            return raw is not null && DisplaySettingsDto.Allowed.Contains(raw)
                ? raw
                : DisplaySettingsDto.Defaults.DateFormat;
        }
    }

    /// <summary>
    /// Custom-number-format mask with grouping and the normalized number of decimals;
    /// <c>#,##0</c> when there are none.
    /// </summary>
    public static string MoneyMask(int decimals) =>
        MoneyMath.NormalizeDecimals(decimals) == 0 ? "#,##0" : "#,##0." + new string('0', MoneyMath.NormalizeDecimals(decimals));

    /// <summary>
    /// Scale carried by the payload's own decimals tag, normalized. Accepts the value shapes the
    /// payload can hold (integers, decimals, doubles, JSON numbers or numeric strings) and
    /// defaults to 2 when the tag is missing or corrupt.
    /// </summary>
    public static int MoneyDecimalsOf(object? raw) => raw switch
    {
        int i => MoneyMath.NormalizeDecimals(i),
        long l => MoneyMath.NormalizeDecimals(l is >= int.MinValue and <= int.MaxValue ? (int)l : 2),
        decimal d => MoneyMath.NormalizeDecimals(d == decimal.Truncate(d) && d is >= 0 and <= 4 ? (int)d : 2),
        double d => MoneyMath.NormalizeDecimals(d is >= 0 and <= 4 ? (int)d : 2),
        JsonElement { ValueKind: JsonValueKind.Number } e when e.TryGetInt32(out var i) => MoneyMath.NormalizeDecimals(i),
        string s when int.TryParse(s, out var i) => MoneyMath.NormalizeDecimals(i),
        _ => 2,
    };

    /// <summary>
    /// Registers lines as "lines[]" so a table binding of "lines" finds the same rows as an empty
    /// binding.
    /// </summary>
    public TemplateData(IReadOnlyDictionary<string, object?> root, IReadOnlyList<IReadOnlyDictionary<string, object?>> lines)
        : this(root, lines, new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>>(StringComparer.Ordinal)
        {
            ["lines[]"] = lines,
        })
    {
    }

    public TemplateData(
        IReadOnlyDictionary<string, object?> root,
        IReadOnlyList<IReadOnlyDictionary<string, object?>> lines,
        IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>> tables)
    {
        _root = root;
        Lines = lines;
        var normalized = new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>>(StringComparer.Ordinal);
        foreach (var (key, value) in tables)
        {
            // Keys are trimmed and suffixed, so "lines", " lines" and "lines[]" collide and the
            // last one enumerated wins.
            normalized[NormalizeTableKey(key)] = value;
        }

        // An explicit "lines[]" entry in tables wins over the lines argument; only when absent do
        // Lines and Tables["lines[]"] share the same list.
        if (!normalized.ContainsKey("lines[]"))
        {
            normalized["lines[]"] = lines;
        }

        Tables = normalized;
    }

    // Paths are dot-joined keys into nested maps. A token with a trailing "[]" names an array,
    // which the renderer handles by table substitution, never here.
    public object? Resolve(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // Each token must hit an IReadOnlyDictionary; a JsonElement or scalar mid-path yields
        // null. A present key with a null value returns null, indistinguishable from missing.
        object? node = _root;
        foreach (var token in path.Split('.'))
        {
            // Any array token ends the lookup with null, even mid-path, so "lines[].qty" never
            // resolves; rows come from TableRows instead.
            if (token.EndsWith("[]", StringComparison.Ordinal))
            {
                return null;
            }

            if (node is IReadOnlyDictionary<string, object?> map && map.TryGetValue(token, out var next))
            {
                node = next;
                continue;
            }

            return null;
        }

        return node;
    }

    /// <summary>Rows for a repeated element binding (<c>"lines[]"</c> when empty).</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> TableRows(string? binding)
    {
        if (string.IsNullOrWhiteSpace(binding))
        {
            return Lines;
        }

        // A binding without the suffix is normalized, so "items" and "items[]" both find the
        // "items[]" table; unknown names yield an empty list rather than Lines.
        var key = NormalizeTableKey(binding);
        return Tables.TryGetValue(key, out var rows) ? rows : [];
    }

    /// <summary>
    /// Flat payload for the client: the root values plus every table under its key without the
    /// trailing "[]", e.g. "lines[]" → "lines".
    /// </summary>
    public IReadOnlyDictionary<string, object?> ToPayload(bool includeImages = false)
    {
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var kv in _root)
        {
            // Unless images are requested, embedded data URIs in the company block go out as
            // empty values rather than being dropped.
            if (!includeImages && kv.Key == "company" && kv.Value is IReadOnlyDictionary<string, object?> company)
            {
                var masked = new Dictionary<string, object?>(StringComparer.Ordinal);
                foreach (var inner in company)
                {
                    // Only string values starting with "data:" are blanked, and only one level
                    // deep in "company"; nested maps pass through untouched.
                    masked[inner.Key] = inner.Value is string s && s.StartsWith("data:", StringComparison.Ordinal)
                        ? ""
                        : inner.Value;
                }
                dict[kv.Key] = masked;
                continue;
            }

            dict[kv.Key] = kv.Value;
        }

        // Tables are written after root values, so a root key such as "lines" is overwritten by
        // the table of the same alias.
        foreach (var (tableKey, rows) in Tables)
        {
            var alias = tableKey.EndsWith("[]", StringComparison.Ordinal)
                ? tableKey[..^2]
                : tableKey;
            dict[alias] = rows;
        }

        return dict;
    }

    public TemplateData WithBlocks(IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> overlay)
    {
        var merged = new Dictionary<string, object?>(_root, StringComparer.Ordinal);
        foreach (var (key, block) in overlay)
        {
            var inner = new Dictionary<string, object?>(StringComparer.Ordinal);
            // An existing value that is not a map is discarded, and the block replaces it
            // outright; overlay keys win over existing keys inside the block.
            if (merged.TryGetValue(key, out var existing) && existing is IReadOnlyDictionary<string, object?> map)
            {
                foreach (var kv in map)
                {
                    inner[kv.Key] = kv.Value;
                }
            }

            foreach (var kv in block)
            {
                inner[kv.Key] = kv.Value;
            }

            merged[key] = inner;
        }

        // Tables and Lines carry over unchanged, so overlaid blocks never add or replace tables
        // even when a block key matches a table name.
        return new TemplateData(merged, Lines, Tables);
    }

    /// <summary>
    /// Replaces Lines only; a "lines[]" entry in Tables is kept, so TableRows("lines[]") still
    /// returns the old rows while TableRows(null) returns the new ones.
    /// </summary>
    public TemplateData WithCurrentRows(IReadOnlyList<IReadOnlyDictionary<string, object?>> rows) =>
        new(_root, rows, Tables);

    public static TemplateData FromJson(JsonElement root)
    {
        var map = ToMap(root);
        var tables = new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>>(StringComparer.Ordinal);
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                var list = new List<IReadOnlyDictionary<string, object?>>();
                foreach (var item in prop.Value.EnumerateArray())
                {
                    list.Add(ToMap(item));
                }

                tables[NormalizeTableKey(prop.Name)] = list;
            }
        }

        // A payload without a top-level "lines" array gets an empty Lines; a non-object root gives
        // an empty map and no tables.
        var lines = tables.TryGetValue("lines[]", out var l) ? l : [];
        return new TemplateData(map, lines, tables);
    }

    private static string NormalizeTableKey(string key)
    {
        var trimmed = key.Trim();
        return trimmed.EndsWith("[]", StringComparison.Ordinal) ? trimmed : trimmed + "[]";
    }

    /// <summary>
    /// Arrays stay as raw JsonElement in the map; FromJson copies only top-level arrays into
    /// Tables, so nested arrays are reachable by Resolve but never as table rows. Numbers become
    /// decimal, so GetDecimal throws on values outside decimal range.
    /// </summary>
    private static Dictionary<string, object?> ToMap(JsonElement obj)
    {
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (obj.ValueKind != JsonValueKind.Object)
        {
            return dict;
        }

        foreach (var prop in obj.EnumerateObject())
        {
            dict[prop.Name] = prop.Value.ValueKind switch
            {
                JsonValueKind.Object => ToMap(prop.Value),
                JsonValueKind.Array => prop.Value,
                JsonValueKind.String => prop.Value.GetString(),
                JsonValueKind.Number => prop.Value.GetDecimal(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            };
        }

        return dict;
    }
}
