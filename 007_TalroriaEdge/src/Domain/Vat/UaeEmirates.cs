using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Talroria.Edge.Domain.Vat;

/// <summary>The seven UAE emirates and their two-letter codes.</summary>
/// <remarks>
/// The <c>emirate_code</c> columns carry <see cref="Emirate.Code"/>. The codes are the
/// ISO 3166-2:AE subdivision codes.
/// </remarks>
public static class UaeEmirates
{
    public sealed record Emirate(string Code, string Name, string NameAr);

    public static readonly IReadOnlyList<Emirate> All =
    [
        new("AZ", "Abu Dhabi",        "أبوظبي"),
        new("DU", "Dubai",            "دبي"),
        new("SH", "Sharjah",          "الشارقة"),
        new("AJ", "Ajman",            "عجمان"),
        new("UQ", "Umm Al Quwain",    "أم القيوين"),
        new("RK", "Ras Al Khaimah",   "رأس الخيمة"),
        new("FU", "Fujairah",         "الفجيرة"),
    ];

    /// <summary>SQL <c>IN</c> list of the valid codes.</summary>
    public const string SqlCodeList = "('AZ','DU','SH','AJ','UQ','RK','FU')";

    /// <summary>
    /// The code for an emirate name, English or Arabic, any case or separator; <c>null</c>
    /// when the text names no emirate.
    /// </summary>
    /// <remarks>
    /// Arabic emirate names and a few Arabic town names are matched exactly. Latin text is
    /// lower-cased, stripped of everything but letters and looked up among the codes, common
    /// spellings and abbreviations of each emirate, and some towns. Anything else – an
    /// unknown area, another country – returns <c>null</c>.
    /// </remarks>
    public static string CodeFor(string value)
    {
        // Null, empty and whitespace-only input all return null before any lookup.
        var v = value?.Trim();
        if (string.IsNullOrEmpty(v)) return null;

        // Arabic is compared as written, with no normalisation, so only the exact spellings listed
        // here or in ArabicTowns match.
        foreach (var e in All)
            if (string.Equals(v, e.NameAr, System.StringComparison.Ordinal)) return e.Code;

        if (ArabicTowns.TryGetValue(v, out var town)) return town;

        // Spaces, hyphens, apostrophes and digits all vanish. For example, "Ras Al-Khaimah"
        // becomes "rasalkhaimah", which maps to RK. Any non-Latin letter also vanishes, so Arabic
        // text that missed above usually ends as "" and returns null.
        var key = NonLetters.Replace(v.ToLowerInvariant(), "");
        return LatinKeys.TryGetValue(key, out var code) ? code : null;
    }

    public static bool IsCode(string value) =>
        value != null && All.Any(e => string.Equals(e.Code, value.Trim(), System.StringComparison.OrdinalIgnoreCase));

    /// <summary>The canonical code for a known code in any case/padding, else <c>null</c>.</summary>
    public static string NormalizeCode(string value) => IsCode(value) ? value.Trim().ToUpperInvariant() : null;

    /// <summary>The emirate's English name for a code, else <c>null</c>.</summary>
    public static string NameFor(string code) =>
        All.FirstOrDefault(e => string.Equals(e.Code, code?.Trim(), System.StringComparison.OrdinalIgnoreCase))?.Name;

    /// <summary>
    /// Keys must be lower-case runs of a–z, the only form CodeFor produces. A key with a space or
    /// capital letter can never be reached.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> LatinKeys = new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["az"] = "AZ", ["abudhabi"] = "AZ", ["abudhaby"] = "AZ", ["auh"] = "AZ",
        ["du"] = "DU", ["dubai"] = "DU", ["dxb"] = "DU",
        ["sh"] = "SH", ["sharjah"] = "SH", ["shj"] = "SH", ["alsharjah"] = "SH",
        ["aj"] = "AJ", ["ajman"] = "AJ", ["ajm"] = "AJ",
        ["uq"] = "UQ", ["uaq"] = "UQ", ["ummalquwain"] = "UQ", ["ummalqaiwain"] = "UQ", ["ummalquwwain"] = "UQ",
        ["rk"] = "RK", ["rak"] = "RK", ["rasalkhaimah"] = "RK", ["rasalkhaima"] = "RK",
        ["fu"] = "FU", ["fuj"] = "FU", ["fujairah"] = "FU", ["alfujairah"] = "FU", ["fujeirah"] = "FU",

        // Towns and settlements. They are exact keys, never prefixes.
        ["alain"] = "AZ", ["ruwais"] = "AZ", ["alruwais"] = "AZ", ["madinatzayed"] = "AZ",
        ["mussafah"] = "AZ", ["musaffah"] = "AZ",
        ["jebelali"] = "DU", ["hatta"] = "DU",
        ["khorfakkan"] = "SH", ["khorfakan"] = "SH", ["kalba"] = "SH", ["dhaid"] = "SH", ["aldhaid"] = "SH",
        ["masfout"] = "AJ",
        ["dibbaalfujairah"] = "FU", ["dibbafujairah"] = "FU",
    };

    static readonly IReadOnlyDictionary<string, string> ArabicTowns = new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["ابوظبي"] = "AZ", ["العين"] = "AZ", ["خورفكان"] = "SH",
    };

    /// <summary>
    /// This runs after ToLowerInvariant, so the pattern needs only lower-case letters.
    /// </summary>
    static readonly Regex NonLetters = new("[^a-z]", RegexOptions.Compiled);

    /// <summary>
    /// The emirate expression for a row: the row's own value when it has one, else the
    /// emirate its VAT posting carries, else the return's default emirate, else the
    /// company's own emirate.
    /// </summary>
    public static string EffectiveSql(string doc, string company) =>
        $"COALESCE(NULLIF(btrim({doc}.emirate_code), ''), "
        // the posting's own emirate…
        + $"(SELECT ev.emirate_code FROM vat_entry ev WHERE ev.doc_id = {doc}.id AND NOT ev.is_deleted AND ev.emirate_code IN {SqlCodeList} "
        + $"ORDER BY (ev.taxable > 0) DESC, ev.posted_at DESC, ev.id DESC LIMIT 1), "
        // …then the default emirate of the return the posting belongs to…
        + $"(SELECT upper(btrim(fr.boxes->>'defaultEmirate')) FROM vat_entry fv JOIN vat_return fr ON fr.id = fv.return_id "
        + $"WHERE fv.doc_id = {doc}.id AND NOT fv.is_deleted AND upper(btrim(fr.boxes->>'defaultEmirate')) IN {SqlCodeList} "
        + $"ORDER BY (fv.taxable > 0) DESC, fv.posted_at DESC, fv.id DESC LIMIT 1), "
        // …then the company's own emirate.
        + $"CASE WHEN upper(btrim({company}.emirate_code)) IN {SqlCodeList} THEN upper(btrim({company}.emirate_code)) END)";

    /// <summary>
    /// Validates and resolves the fields of a customer or supplier master: the emirate
    /// itself (a code, or an English or Arabic name in whatever case the source carried)
    /// and, when that left it empty, the name inside the registered address.
    /// </summary>
    /// <remarks>
    /// Returns <c>(code, name, error)</c>. An explicit value that names no emirate is an
    /// error; without an explicit value the address is used, and when it names no emirate
    /// the address text itself is kept as the name.
    /// </remarks>
    public static (string EmirateCode, string EmirateName, string Error) ForMaster(string explicitCode, string addressText)
    {
        var explicitValue = explicitCode?.Trim();
        var address = addressText?.Trim();

        if (!string.IsNullOrEmpty(explicitValue))
        {
            var code = CodeFor(explicitValue);
            if (code is null)
                return (null, null, $"emirate '{explicitValue}' is not one of AZ, DU, SH, AJ, UQ, RK, FU.");
            // The typed emirate stands even when the address names a different one.
            return (code, NameFor(code), null);
        }

        // With neither value present all three results are null and no error is raised. An absent
        // emirate is allowed.
        if (string.IsNullOrEmpty(address)) return (null, null, null);

        var inferred = CodeFor(address);
        // Keep the address's own words when it names no emirate.
        return inferred is not null
            ? (inferred, NameFor(inferred), null)
            : (null, address, null);
    }
}
