using System.Collections.Frozen;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// One phone rule for the whole system.
///
/// Normalise ONCE, on the way in: afterwards a phone is "+" followed by the
/// full international number. The line may carry several numbers separated
/// by / , ; | \ or a line break - we keep the first.
/// </summary>
public static class GaragePhone
{
    /// <summary>
    /// The limit counts digits only; the leading "+" is not counted.
    /// </summary>
    private const int MaxDigits = 15; // E.164 - more than 15 digits is not a phone

    /// <summary>
    /// ISO 3166-1 alpha-2 -> E.164 country calling code. 1:1, no NANP
    /// collapse - a Canadian number is "+1" just like a US one.
    /// </summary>
    private static readonly Dictionary<string, string> DialCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AE"] = "971", ["SA"] = "966", ["QA"] = "974", ["OM"] = "968", ["KW"] = "965", ["BH"] = "973",
        ["AF"] = "93", ["AL"] = "355", ["DZ"] = "213", ["AD"] = "376", ["AO"] = "244", ["AG"] = "1",
        ["AR"] = "54", ["AM"] = "374", ["AU"] = "61", ["AT"] = "43", ["AZ"] = "994", ["BS"] = "1",
        ["BD"] = "880", ["BB"] = "1", ["BY"] = "375", ["BE"] = "32", ["BZ"] = "501", ["BJ"] = "229",
        ["BT"] = "975", ["BO"] = "591", ["BA"] = "387", ["BW"] = "267", ["BR"] = "55", ["BN"] = "673",
        ["BG"] = "359", ["BF"] = "226", ["BI"] = "257", ["KH"] = "855", ["CM"] = "237", ["CA"] = "1",
        ["CV"] = "238", ["CF"] = "236", ["TD"] = "235", ["CL"] = "56", ["CN"] = "86", ["CO"] = "57",
        ["KM"] = "269", ["CG"] = "242", ["CD"] = "243", ["CR"] = "506", ["CI"] = "225", ["HR"] = "385",
        ["CU"] = "53", ["CY"] = "357", ["CZ"] = "420", ["DK"] = "45", ["DJ"] = "253", ["DM"] = "1",
        ["DO"] = "1", ["EC"] = "593", ["EG"] = "20", ["SV"] = "503", ["GQ"] = "240", ["ER"] = "291",
        ["EE"] = "372", ["SZ"] = "268", ["ET"] = "251", ["FJ"] = "679", ["FI"] = "358", ["FR"] = "33",
        ["GA"] = "241", ["GM"] = "220", ["GE"] = "995", ["DE"] = "49", ["GH"] = "233", ["GR"] = "30",
        ["GD"] = "1", ["GT"] = "502", ["GN"] = "224", ["GW"] = "245", ["GY"] = "592", ["HT"] = "509",
        ["HN"] = "504", ["HK"] = "852", ["HU"] = "36", ["IS"] = "354", ["IN"] = "91", ["ID"] = "62",
        ["IR"] = "98", ["IQ"] = "964", ["IE"] = "353", ["IL"] = "972", ["IT"] = "39", ["JM"] = "1",
        ["JP"] = "81", ["JO"] = "962", ["KZ"] = "7", ["KE"] = "254", ["KI"] = "686", ["KP"] = "850",
        ["KR"] = "82", ["XK"] = "383", ["KG"] = "996", ["LA"] = "856", ["LV"] = "371", ["LB"] = "961",
        ["LS"] = "266", ["LR"] = "231", ["LY"] = "218", ["LI"] = "423", ["LT"] = "370", ["LU"] = "352",
        ["MO"] = "853", ["MG"] = "261", ["MW"] = "265", ["MY"] = "60", ["MV"] = "960", ["ML"] = "223",
        ["MT"] = "356", ["MR"] = "222", ["MU"] = "230", ["MX"] = "52", ["MD"] = "373", ["MC"] = "377",
        ["MN"] = "976", ["ME"] = "382", ["MA"] = "212", ["MZ"] = "258", ["MM"] = "95", ["NA"] = "264",
        ["NP"] = "977", ["NL"] = "31", ["NZ"] = "64", ["NI"] = "505", ["NE"] = "227", ["NG"] = "234",
        ["MK"] = "389", ["NO"] = "47", ["PK"] = "92", ["PA"] = "507", ["PG"] = "675", ["PY"] = "595",
        ["PE"] = "51", ["PH"] = "63", ["PL"] = "48", ["PT"] = "351", ["PR"] = "1", ["RO"] = "40",
        ["RU"] = "7", ["RW"] = "250", ["WS"] = "685", ["SM"] = "378", ["SN"] = "221", ["RS"] = "381",
        ["SC"] = "248", ["SL"] = "232", ["SG"] = "65", ["SK"] = "421", ["SI"] = "386", ["SO"] = "252",
        ["ZA"] = "27", ["SS"] = "211", ["ES"] = "34", ["LK"] = "94", ["SD"] = "249", ["SR"] = "597",
        ["SE"] = "46", ["CH"] = "41", ["SY"] = "963", ["TW"] = "886", ["TJ"] = "992", ["TZ"] = "255",
        ["TH"] = "66", ["TL"] = "670", ["TG"] = "228", ["TO"] = "676", ["TT"] = "1", ["TN"] = "216",
        ["TR"] = "90", ["TM"] = "993", ["UG"] = "256", ["UA"] = "380", ["GB"] = "44", ["US"] = "1",
        ["UY"] = "598", ["UZ"] = "998", ["VU"] = "678", ["VA"] = "39", ["VE"] = "58", ["VN"] = "84",
        ["YE"] = "967", ["ZM"] = "260", ["ZW"] = "263",
    };

    /// <summary>Every dial code this class knows about.</summary>
    internal static IReadOnlyDictionary<string, string> AllDialCodes => DialCodes;

    /// <summary>Where the first number of the line ends: a separator
    /// ("/" "," ";" "|" "\" or a line break), a spelled-out "or"/"and",
    /// or an extension marker - everything from there on is dropped.</summary>
    private static readonly Regex FirstNumberEnd = new(
        @"[/,;|\\\n\r]|\s(?:or|and|و)\s|(?:ext(?:ension|n)?\.?|x|#|داخلي|تحويلة)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>National trunk zero written in brackets next to the country
    /// code: "+966 (0)5..." - removed from numbers written with "+".</summary>
    private static readonly Regex TrunkZeroInBrackets =
        new(@"\(\s*0\s*\)", RegexOptions.CultureInvariant);

    /// <summary>Country codes whose national numbers keep their leading
    /// zero after the code.</summary>
    private static readonly HashSet<string> KeepsLeadingZero = ["39", "378"]; // IT, SM

    /// <summary>
    /// The table maps many countries to the same code ("1", "7", "39"). This set keeps each code
    /// once and is used only to recognise a country code at the start of an international number.
    /// </summary>
    private static readonly HashSet<string> KnownDialCodes =
        DialCodes.Values.ToHashSet(StringComparer.Ordinal);

    /// <returns>The dial code for an ISO alpha-2 country, or null.</returns>
    public static string? DialCodeFor(string? countryIso) =>
        string.IsNullOrWhiteSpace(countryIso) || !DialCodes.TryGetValue(countryIso.Trim(), out var cc)
            ? null
            : cc;

    /// <summary>
    /// Raw line -> "+" + full international digits, or null when the line is
    /// not a phone (letters, fewer than 7 significant digits, more than 15).
    ///  - "+..." and "00..." are international: a trunk "0" right after the
    ///    country code is dropped.
    ///  - without a country dial code a national number is kept as the bare
    ///    digits read, since a leading "0" cannot be told from a code.
    ///  - with a dial code a leading "0" is the trunk prefix and is replaced
    ///    by the code (Italy and San Marino keep it); up to 10 digits without
    ///    it get the code in front, longer ones are taken as international.
    /// </summary>
    public static string? Normalize(string? raw, string? dialCode)
    {
        // Null, empty or blank input is not a phone.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Unicode format marks (zero-width space, BOM) are dropped first.
        var candidate = new string(raw.Where(c =>
            CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.Format).ToArray()).Trim();
        // Digits are normalised before the separator match, so the regex and the digit filter
        // below both see the normalised text.
        candidate = PlateParser.NormalizeDigits(candidate);
        var firstEnd = FirstNumberEnd.Match(candidate);
        // Only the text before the first separator or extension marker is kept. "050 123 4567 / 04
        // 555" becomes "050 123 4567". The cut happens before the letter check, so an "ext" or "x"
        // suffix is removed rather than rejecting the line. A line that starts with a separator is
        // left empty and is rejected by the length check.
        if (firstEnd.Success) candidate = candidate[..firstEnd.Index];
        candidate = candidate.Trim();
        // Any letter left after the cut means this is not a number, such as a name or a note.
        if (candidate.Any(char.IsLetter)) return null;
        var intl = candidate.StartsWith('+');
        // The "(0)" form is removed only when "+" was written. Without "+", the zero stays and
        // goes through the trunk rules below.
        if (intl) candidate = TrunkZeroInBrackets.Replace(candidate, "");
        var allDigits = new string(candidate.Where(c => c is >= '0' and <= '9').ToArray());
        // "00971501234567" becomes "971501234567" and is then treated as international.
        if (!intl && allDigits.StartsWith("00", StringComparison.Ordinal))
        {
            // "00" is the international prefix written without "+".
            allDigits = allDigits[2..];
            intl = true;
        }
        // Leading zeros do not count toward the seven. "0000000123" has three significant digits
        // and is rejected.
        if (allDigits.TrimStart('0').Length < 7) return null; // too short = garbage

        if (intl)
        {
            // "+971 050 1234567" gives digits "9710501234567". The code "971" is found and the
            // zero after it is dropped, giving "971501234567".
            allDigits = DropTrunkZeroAfterCountryCode(allDigits);
            return allDigits.Length > MaxDigits ? null : $"+{allDigits}";
        }
        // Without a dial code the result has no "+". Callers get bare digits, not the
        // international form.
        if (string.IsNullOrEmpty(dialCode))
            // No country: a trunk zero cannot be told from a country code,
            // so the number is kept as read.
            return allDigits.Length > MaxDigits ? null : allDigits;
        // With dial code "971": "0501234567" and "501234567" both give "+971501234567". The
        // 12-digit "971501234567" is longer than 10, so it gives "+971501234567" as written. With
        // "39": "0612345678" keeps its zero and gives "+390612345678".
        string Normalized() => allDigits.StartsWith('0')
            ? "+" + dialCode + (KeepsLeadingZero.Contains(dialCode) ? allDigits : allDigits.TrimStart('0'))
            : allDigits.Length <= 10 ? "+" + dialCode + allDigits : "+" + allDigits;
        var full = Normalized();
        // The length minus one leaves out the "+", so MaxDigits is compared against digits only.
        return full.Length - 1 > MaxDigits ? null : full;
    }

    /// <summary>Trunk "0" after a full country code. A number starting with
    /// 1 (NANP) or 7 (Russia) is matched on that one digit only; any other is
    /// matched on 2, then 3 digits. Codes in KeepsLeadingZero keep their
    /// written zero.</summary>
    private static string DropTrunkZeroAfterCountryCode(string digits)
    {
        string? cc = null;
        // Numbers starting with 1 or 7 are matched on that one digit only and are never tried
        // against longer codes. Any other number is tried on 2 digits before 3, so a 2-digit code
        // wins over a 3-digit one that shares its prefix.
        if (digits.Length > 1 && digits[0] is '1' or '7') // 1 = NANP, 7 = RU
            cc = KnownDialCodes.Contains(digits[..1]) ? digits[..1] : null;
        else
            foreach (var len in new[] { 2, 3 })
                if (digits.Length > len && KnownDialCodes.Contains(digits[..len]))
                {
                    cc = digits[..len];
                    break;
                }
        if (cc is null || KeepsLeadingZero.Contains(cc)) return digits;
        // The zero is dropped only if at least one digit follows it. Otherwise the digits come
        // back unchanged.
        return digits.Length > cc.Length + 1 && digits[cc.Length] == '0'
            ? cc + digits[(cc.Length + 1)..]
            : digits;
    }

    /// <returns>The WhatsApp link value: the Normalize() result without
    /// the "+".</returns>
    public static string? ToWhatsApp(string? raw, string? dialCode) =>
        Normalize(raw, dialCode)?.TrimStart('+');

    /// <summary>Mobile + phone of one vehicle/client card, normalized:
    /// mobile first, the phone line ONLY when the mobile is not a phone
    /// at all.</summary>
    public static string? Preferred(string? mobile, string? phone, string? dialCode) =>
        Normalize(mobile, dialCode) ?? Normalize(phone, dialCode);
}
