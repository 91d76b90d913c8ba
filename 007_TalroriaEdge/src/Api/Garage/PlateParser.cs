using System.Text;
using System.Text.RegularExpressions;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Parses UAE license plate entry — both the structured fields [Region]/[Code]/[Number] and
/// free text like "AUH 98274", "Abu Dhabi 17114" or a bare "12345" — into region, code and number,
/// and renders them back to the canonical display string "[short] [code] [number]".
/// <para>
/// Every parse error carries a stable code plus a one-line human message.
/// </para>
/// </summary>
internal static class PlateParser
{
    /// <summary>
    /// This is the length at which a bare digit run stops counting as a partial number in
    /// TryParseLoose.
    /// </summary>
    private const int UaePlateDigits = 5;

    /// <summary>A region that never carries a code; its display is the bare number.</summary>
    internal const string Foreign = "XX";

    /// <summary>Longest run of letters and digits the lenient parse accepts.</summary>
    internal const int MaxPlateKeyLength = 20;

    /// One plate region and the ways people type it. <see cref="Aliases"/> holds the code itself,
    /// the english/short forms and the native-script spellings.
    internal sealed record Region(string Code, string Short, bool HasCode, IReadOnlyList<string> Aliases);

    /// <summary>A plate read while it is still being typed; Prefix marks a partial number.</summary>
    internal readonly record struct LoosePlate(string? Region, string? Code, string Number, bool Prefix, string? Display);

    internal static readonly IReadOnlyList<Region> Regions =
    [
        new Region("AZ", "AUH", true, ["AZ", "AUH", "AD", "ABU DHABI", "ABUDHABI", "أبوظبي", "ابوظبي", "أبو ظبي", "ابو ظبي"]),
        new Region("DU", "DXB", true, ["DU", "DXB", "DUBAI", "دبي"]),
        new Region("SH", "SHJ", true, ["SH", "SHJ", "SHARJAH", "الشارقة", "شارقة"]),
        new Region("AJ", "AJM", true, ["AJ", "AJM", "AJMAN", "عجمان"]),
        new Region("UQ", "UAQ", true, ["UQ", "UAQ", "UMM AL QUWAIN", "UMMALQUWAIN", "أم القيوين", "ام القيوين"]),
        new Region("RK", "RAK", true, ["RK", "RAK", "RAS AL KHAIMAH", "RASALKHAIMAH", "رأس الخيمة", "راس الخيمة"]),
        new Region("FU", "FUJ", true, ["FU", "FUJ", "FUJAIRAH", "الفجيرة", "فجيرة"]),
        new Region("XX", "", false, ["XX", "OTHER", "FOREIGN"])
    ];

    /// <summary>Canonical code -> region.</summary>
    private static readonly Dictionary<string, Region> ByCode =
        Regions.ToDictionary(r => r.Code, StringComparer.Ordinal);

    /// <summary>Alias (canonical-cased key) -> region.</summary>
    private static readonly Dictionary<string, Region> ByAlias = BuildAliasMap();

    private static readonly Regex CodePattern = new("^[A-Z]{1,2}$|^[0-9]{1,2}$", RegexOptions.CultureInvariant);

    private static readonly Regex UaeNumberPattern = new("^[0-9]{1,5}$", RegexOptions.CultureInvariant);

    private static readonly Regex ForeignNumberPattern = new("^[A-Z0-9]{1,12}$", RegexOptions.CultureInvariant);

    private static Dictionary<string, Region> BuildAliasMap()
    {
        var map = new Dictionary<string, Region>(StringComparer.Ordinal);
        foreach (var region in Regions)
            foreach (var alias in region.Aliases)
                map[NormalizeAlias(alias)] = region;
        return map;
    }

    private static string NormalizeAlias(string alias) =>
        string.Join(' ', alias.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The region catalogue as the DTO the region picker renders.</summary>
    internal static IReadOnlyList<PlateRegionDto> RegionDtos() =>
        Regions.Select(r => new PlateRegionDto(r.Code, r.Short, r.HasCode, r.Aliases)).ToList();

    /// <summary>Short emirate-initials form ("AUH") for a canonical code; "" for XX / unknown.</summary>
    internal static string ShortOf(string? region) =>
        region is not null && ByCode.TryGetValue(region, out var r) ? r.Short : "";

    /// <summary>
    /// The canonical display string "[Short] [Code] [Number]" for a (region, code, number);
    /// the bare number for XX.
    /// </summary>
    internal static string Display(string? region, string? code, string number)
    {
        // XX never shows a short form or code, even if a code is passed.
        if (region == Foreign) return number;
        var parts = new List<string>(3);
        var sh = ShortOf(region);
        if (sh.Length > 0) parts.Add(sh);
        if (!string.IsNullOrEmpty(code)) parts.Add(code);
        parts.Add(number);
        return string.Join(' ', parts);
    }

    /// <summary>
    /// The emirate ("DU"/"SH"/...) behind a tenant settings emirate value, or null when unset or unknown —
    /// the default region under which a bare number is keyed. A value starting "AE-"
    /// contributes only its suffix; "XX" counts as unset; anything else unknown is null.
    /// </summary>
    internal static string? DefaultRegionFrom(string? emirateCode)
    {
        if (string.IsNullOrWhiteSpace(emirateCode)) return null;
        var value = emirateCode.Trim().ToUpperInvariant();
        // "AE-DU" reduces to "DU". "AE-" on its own reduces to an empty string, which is not a
        // known code, so the result is null.
        if (value.StartsWith("AE-", StringComparison.Ordinal)) value = value[3..];
        return ByCode.TryGetValue(value, out var r) && r.Code != Foreign ? r.Code : null;
    }

    /// <summary>
    /// The strict parser: "AUH 98274" -> region AZ, number 98274; "Abu Dhabi 17114" -> AZ, 17114.
    /// A region is required — from the text, [regionParam] or [defaultRegion]. An explicit
    /// [regionParam] must be a known region, else PLATE_REGION_UNKNOWN, and must agree with a
    /// region named in the text, else PLATE_REGION_MISMATCH.
    /// </summary>
    internal static PlateParseResultDto Parse(string? text, string? regionParam, string? defaultRegion) =>
        ParseCore(text, regionParam, defaultRegion, regionOptional: false);

    /// <summary>
    /// Lenient parse used for vehicle search: never fails on a missing region. When the full
    /// parse cannot read the text, the result falls back to the letters and digits of the text
    /// (at most <see cref="MaxPlateKeyLength"/>), under [regionParam] when that is a known region.
    /// </summary>
    internal static PlateParseResultDto ParseLenient(string? text, string? regionParam = null)
    {
        var normalized = NormalizeDigits(text ?? "").Trim().ToUpperInvariant();
        // Splitting on a null separator array splits on any whitespace, so tabs and newlines
        // collapse to single spaces.
        var cleaned = string.Join(' ', normalized.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (cleaned.Length == 0) return Fail("PLATE_NUMBER_REQUIRED", "The plate no. is needed.");

        var full = ParseCore(cleaned, regionParam, null, regionOptional: true);
        // An unknown or disagreeing region parameter is not a malformed plate: parse again
        // without it.
        if (!full.Ok && (full.ErrorCode is "PLATE_REGION_UNKNOWN" or "PLATE_REGION_MISMATCH"))
            full = ParseCore(cleaned, null, null, regionOptional: true);
        // A lenient parse that succeeds without a region, giving a null Region and Short, is
        // accepted as is. Only a failed parse reaches the key fallback.
        if (full.Ok && full.Number != null) return full;

        // This fallback key keeps only A-Z and 0-9, so "AB-12 cd" yields "AB12CD". Letters from
        // other scripts are dropped, and text made only of them fails with PLATE_TEXT_INVALID.
        var digits = new string(cleaned.Where(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')).ToArray());
        if (digits.Length == 0) return Fail("PLATE_TEXT_INVALID", "The plate no. needs at least one letter or number (A-Z, 0-9).");
        if (digits.Length > MaxPlateKeyLength)
            return Fail("PLATE_TOO_LONG", $"The plate no. is too long ({MaxPlateKeyLength} letters and numbers at most).");
        var region = !string.IsNullOrWhiteSpace(regionParam) ? ResolveRegionParam(regionParam) : null;
        // Display is the cleaned text when it is 40 characters or fewer, otherwise the bare key.
        // Code stays null because this path never splits the key into code and number.
        return new PlateParseResultDto(true, region?.Code, region?.Short, null, digits,
            cleaned.Length <= 40 ? cleaned : digits, null, null);
    }

    /// <summary>
    /// Lenient parse of the structured fields: [code] and [number] are joined into the text and
    /// [region] rides along as the region parameter, so the region's own short form is never
    /// read as part of the plate characters.
    /// </summary>
    internal static PlateParseResultDto ParseLenientStructured(string? plateRegion,
        string? plateCode, string? plateNumber) =>
        ParseLenient(string.Join(' ', new[] { plateCode, plateNumber }
            .Where(s => !string.IsNullOrWhiteSpace(s))), plateRegion);

    /// <summary>
    /// The fixed-format parse of the structured fields. An explicit [Region] must be a known
    /// region; without one the [defaultRegion] code applies, and with neither the result is
    /// PLATE_REGION_REQUIRED. [Number] always validates against the UAE pattern (5 digits or
    /// fewer, not all zeros); foreign plates take 1-12 letters or digits.
    /// </summary>
    internal static PlateParseResultDto ParseStructured(string? plateRegion, string? plateCode,
        string? plateNumber, string? defaultRegion)
    {
        Region? region;
        if (!string.IsNullOrWhiteSpace(plateRegion))
        {
            region = ResolveRegionParam(plateRegion);
            if (region is null)
                return Fail("PLATE_REGION_UNKNOWN", $"'{plateRegion.Trim()}' is not a known plate region.");
        }
        else
        {
            // An unknown or null default gives no region and leads to PLATE_REGION_REQUIRED. A
            // default of XX is honoured here, although DefaultRegionFrom never returns it.
            region = defaultRegion is not null && ByCode.TryGetValue(defaultRegion, out var byDefault) ? byDefault : null;
        }
        if (region is null) return Fail("PLATE_REGION_REQUIRED",
            "Choose the emirate (plate region) for this plate.");

        var number = NormalizeDigits(plateNumber ?? "").ToUpperInvariant().Trim();

        if (region.Code == Foreign)
        {
            // A foreign number drops inner whitespace and separators, so "AB-12 3" is checked as
            // "AB123". Any other symbol stays in and fails the pattern.
            var foreignNumber = new string(number.Where(c => !char.IsWhiteSpace(c) && !IsSeparator(c)).ToArray());
            return ForeignResult(foreignNumber);
        }

        var code = string.IsNullOrWhiteSpace(plateCode) ? null : NormalizeDigits(plateCode).ToUpperInvariant().Trim();
        if (number.Length == 0) return Fail("PLATE_NUMBER_REQUIRED", "The plate number is required.");
        return Validate(region, code, number);
    }

    /// <summary>
    /// The incremental-typing tolerance: a single bare run of up to five digits is a partial
    /// number still being typed; anything else must parse fully. Returns null when the text
    /// isn't a recognisable (partial) plate.
    /// </summary>
    internal static LoosePlate? TryParseLoose(string? q)
    {
        if (string.IsNullOrWhiteSpace(q)) return null;
        var tokens = Tokenize(q);

        // A single bare run of 1-5 digits is a partial number — what the user is mid-typing.
        if (tokens.Count == 1 && tokens[0].Length is >= 1 and <= 5 && tokens[0].All(IsAsciiDigit))
            return new LoosePlate(null, null, tokens[0], tokens[0].Length < UaePlateDigits, null);

        var result = ParseCore(q, null, null, regionOptional: true);
        if (!result.Ok || result.Number is null) return null;
        return new LoosePlate(result.Region, result.Code, result.Number, false, result.Display);
    }

    private static PlateParseResultDto ParseCore(string? text, string? regionParam, string? defaultRegion,
        bool regionOptional)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Fail("PLATE_NUMBER_REQUIRED", "The plate number is required.");
        var tokens = Tokenize(text);
        if (tokens.Count == 0)
            return Fail("PLATE_NUMBER_REQUIRED", "The plate number is required.");

        Region? forced = null;
        if (!string.IsNullOrWhiteSpace(regionParam))
        {
            forced = ResolveRegionParam(regionParam);
            if (forced is null)
                return Fail("PLATE_REGION_UNKNOWN", $"'{regionParam.Trim()}' is not a known plate region.");
        }

        var typed = MatchRegion(tokens, out var rest);
        if (typed is not null && forced is not null && typed.Code != forced.Code)
            return Fail("PLATE_REGION_MISMATCH",
                $"The plate text says {typed.Short.NullIfEmpty() ?? typed.Code} but the region chosen is {forced.Code}.");

        // The precedence order is region typed in the text, then the explicit parameter, then the
        // tenant default. A mismatch between the first two has already been rejected above.
        var region = typed ?? forced ?? (defaultRegion is not null && ByCode.TryGetValue(defaultRegion, out var byDefault) ? byDefault : null);
        if (region is null && !regionOptional)
            return Fail("PLATE_REGION_REQUIRED", "Choose the emirate (plate region) for this plate.");

        // A foreign region takes every remaining token, concatenated without spaces. "XX AB 123"
        // gives "AB123", and an empty rest fails ForeignNumberPattern.
        if (region?.Code == Foreign) return ForeignResult(string.Concat(rest));

        // A spelled-out word left over after the region match means the text named a region
        // we don't know ("Springfield 12345") — flag it rather than letting it look like a two-token plate.
        foreach (var token in rest)
            if (token.Length >= 3 && token.All(char.IsLetter))
                return Fail("PLATE_REGION_UNKNOWN", $"'{token}' is not a known emirate.");

        string? code;
        string number;
        switch (rest.Count)
        {
            case 0:
                return Fail("PLATE_NUMBER_REQUIRED", "The plate number is required.");
            case 1:
                if (!rest[0].All(IsAsciiDigit))
                    return Fail("PLATE_NUMBER_INVALID", $"'{rest[0]}' is not a valid plate number (1-5 digits).");
                code = null;
                number = rest[0];
                break;
            case 2:
            {
                // char.IsLetter also accepts non-Latin letters. A letter token that is not A-Z
                // then fails CodePattern in Validate with PLATE_CODE_INVALID, not at this step.
                var aIsLetter = rest[0].All(char.IsLetter);
                var bIsLetter = rest[1].All(char.IsLetter);
                if (aIsLetter || bIsLetter)
                {
                    // Code + number in either order ("RAK C 17114").
                    (code, number) = !aIsLetter ? (rest[1], rest[0]) : (rest[0], rest[1]);
                }
                else if (rest[0].All(IsAsciiDigit) && rest[1].All(IsAsciiDigit))
                {
                    (code, number) = (rest[0], rest[1]);
                }
                else
                {
                    return Fail("PLATE_TEXT_UNRECOGNISED", "The plate text could not be read as code + number.");
                }
                break;
            }
            default:
                return Fail("PLATE_TEXT_UNRECOGNISED", "The plate text could not be read as code + number.");
        }

        return Validate(region, code, number);
    }

    /// <summary>The code and number grammar applied to every non-XX result.</summary>
    private static PlateParseResultDto Validate(Region? region, string? code, string number)
    {
        if (code is not null && !CodePattern.IsMatch(code))
            return Fail("PLATE_CODE_INVALID", $"'{code}' is not a valid plate code (1-2 letters or 1-2 digits).");
        // Leading zeros are dropped before the digit check, so "007" becomes number "7" and
        // "00000" fails as all zeros. The stripped form is what gets stored and displayed, so "AUH
        // 01234" and "AUH 1234" produce the same result.
        var stripped = number.TrimStart('0');
        if (stripped.Length == 0 || !UaeNumberPattern.IsMatch(stripped))
            return Fail("PLATE_NUMBER_INVALID", $"'{number}' is not a valid plate number (1-5 digits, not all zeros).");
        return new PlateParseResultDto(true, region?.Code, region?.Short, code, stripped,
            Display(region?.Code, code, stripped), null, null);
    }

    private static PlateParseResultDto ForeignResult(string number)
    {
        if (!ForeignNumberPattern.IsMatch(number))
            return Fail("PLATE_NUMBER_INVALID", "A foreign plate number must be 1-12 letters or digits.");
        return new PlateParseResultDto(true, Foreign, "", null, number, number, null, null);
    }

    private static PlateParseResultDto Fail(string code, string message) =>
        new(false, null, null, null, null, null, code, message);

    /// <summary>An explicit [Region] param: accepts code, short, or any alias (case-insensitive).</summary>
    private static Region? ResolveRegionParam(string value)
    {
        var normalized = NormalizeAlias(NormalizeDigits(value).Trim());
        // Canonical codes are checked before aliases. Both lookups expect upper-case,
        // single-spaced input, which NormalizeAlias provides.
        return ByCode.TryGetValue(normalized, out var byCode) ? byCode
            : ByAlias.TryGetValue(normalized, out var byAlias) ? byAlias
            : null;
    }

    /// <summary>
    /// Match the longest region-alias run, first at the start of the text, otherwise at the end
    /// ("345 98274 AUH" / "12345 Abu Dhabi" put it last). Returns the rest with the matched
    /// tokens removed.
    /// </summary>
    private static Region? MatchRegion(IReadOnlyList<string> tokens, out List<string> rest)
    {
        // Longer runs are tried first, so "UMM AL QUWAIN" matches as one three-token alias before
        // any single token can. The cap of 4 covers the longest alias in the catalogue, and the
        // Arabic spellings are kept whole by Tokenize.
        for (var len = Math.Min(4, tokens.Count); len >= 1; len--)
        {
            var run = tokens.Take(len).ToList();
            if (AliasOf(run) is { } region)
            {
                rest = tokens.Skip(len).ToList();
                return region;
            }
        }

        // The trailing scan only runs when nothing matched at the start. Text with a region at
        // both ends, such as "DXB 123 AUH", takes the leading one and leaves "AUH" in rest, where
        // the spelled-word check rejects it.
        for (var len = Math.Min(4, tokens.Count); len >= 1; len--)
        {
            var run = tokens.Skip(tokens.Count - len).ToList();
            if (AliasOf(run) is { } region)
            {
                rest = tokens.Take(tokens.Count - len).ToList();
                return region;
            }
        }

        rest = tokens.ToList();
        return null;
    }

    /// <summary>
    /// A run is tried both spaced and joined, so "ABU DHABI" and "ABUDHABI" both resolve. A joined
    /// run of separate tokens can also hit a single alias, so "A Z" resolves to AZ.
    /// </summary>
    private static Region? AliasOf(List<string> run) =>
        ByAlias.TryGetValue(string.Join(' ', run), out var spaced) ? spaced
        : ByAlias.TryGetValue(string.Concat(run), out var joined) ? joined
        : null;

    /// <summary>
    /// Splits the text into tokens. Separators (spaces, dots, dashes, slashes, '#', ',', ':', '_', '|')
    /// split freely; a word made only of A-Z and digits is further split where a letter run meets
    /// a digit run, even with no space. Any other word stays whole.
    /// </summary>
    internal static List<string> Tokenize(string text)
    {
        var sb = new StringBuilder(text.Length);
        var normalized = NormalizeDigits(text).ToUpperInvariant();
        foreach (var c in normalized)
            sb.Append(IsSeparator(c) || char.IsWhiteSpace(c) ? ' ' : c);

        var result = new List<string>();
        foreach (var word in sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A word containing any other character, for example an Arabic word, is kept whole, so
            // alias lookups for native-script names still see the full word.
            if (!word.All(c => IsAsciiDigit(c) || (c >= 'A' && c <= 'Z')))
            {
                result.Add(word);
                continue;
            }
            var start = 0;
            // The loop runs to i == word.Length so the final run is flushed. "AUH98274" splits to
            // "AUH" and "98274", and "C17114" splits to "C" and "17114".
            for (var i = 1; i <= word.Length; i++)
            {
                if (i == word.Length || IsAsciiDigit(word[i]) != IsAsciiDigit(word[i - 1]))
                {
                    result.Add(word[start..i]);
                    start = i;
                }
            }
        }
        return result;
    }

    /// <summary>Eastern-Arabic and Persian digits to ASCII.</summary>
    internal static string NormalizeDigits(string value)
    {
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            // Only the two decimal digit blocks are mapped, one character at a time, so the string
            // length never changes.
            if (c is >= '٠' and <= '٩') chars[i] = (char)('0' + (c - '٠'));
            else if (c is >= '۰' and <= '۹') chars[i] = (char)('0' + (c - '۰'));
        }
        return new string(chars);
    }

    private static bool IsSeparator(char c) =>
        c is '-' or '.' or '/' or ':' or '_' or ',' or '#' or '|';

    private static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';

    private static string? NullIfEmpty(this string value) => value.Length == 0 ? null : value;
}
