/*
 * Maps emirate codes, airport-style abbreviations and English or Arabic names to a two-letter
 * code. A case-insensitive dictionary, built once, maps each code to itself and each alias with
 * whitespace and hyphens removed. Normalize tries the trimmed input as given, then in that
 * stripped form.
 */
namespace Talroria.Edge.Api;

/// <summary>
/// UAE emirates with their 2-letter codes, plus a lookup from common English and Arabic spellings to
/// the code.
/// </summary>
internal static class UaeEmirates
{
    public static readonly (string Code, string Name)[] All =
    [
        ("AZ", "Abu Dhabi"),
        ("DU", "Dubai"),
        ("SH", "Sharjah"),
        ("AJ", "Ajman"),
        ("UQ", "Umm Al Quwain"),
        ("RK", "Ras Al Khaimah"),
        ("FU", "Fujairah"),
    ];

    private static readonly Dictionary<string, string> Lookup = Build();

    private static Dictionary<string, string> Build()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static void add(string code, string[] keys, Dictionary<string, string> dict)
        {
            // Adding the code itself lets "du" or "Du" normalise straight to "DU".
            dict[code] = code;
            foreach (var k in keys) dict[Key(k)] = code;
        }
        add("AZ", ["AUH", "Abu Dhabi", "Abudhabi", "أبوظبي", "أبو ظبي"], map);
        add("DU", ["DXB", "Dubai", "دبي"], map);
        add("SH", ["SHJ", "Sharjah", "الشارقة"], map);
        add("AJ", ["AJM", "Ajman", "عجمان"], map);
        add("UQ", ["UAQ", "Umm Al Quwain", "Umm Al-Quwain", "Umm Al Qaiwain", "أم القيوين"], map);
        add("RK", ["RAK", "Ras Al Khaimah", "Ras Al-Khaimah", "رأس الخيمة"], map);
        add("FU", ["FUJ", "Fujairah", "Al Fujairah", "الفجيرة"], map);
        return map;
    }

    /// <summary>
    /// Stripping spaces and hyphens makes "Umm Al-Quwain" and "Umm Al Quwain" share the key
    /// "UmmAlQuwain".
    /// </summary>
    private static string Key(string raw) => new(raw.Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray());

    /// <summary>
    /// Canonical 2-letter code, or null when the value matches nothing known.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();
        // The second lookup catches spacing the aliases lack, e.g. "Ras  Al Khaimah" strips to
        // "RasAlKhaimah" and yields "RK".
        return Lookup.TryGetValue(trimmed, out var code) || Lookup.TryGetValue(Key(trimmed), out code) ? code : null;
    }
}
