using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api.Garage;

/// <summary>Offline checking for what the UAE asks of a customer, a car and a supplier: the TRN, the Emirates ID, the IBAN, the mobile number and the email address.</summary>
public static class GaragePartyIdRules
{
    public const string SettingKey = "garage.partyIds";

    /// <summary>The digits alone out of any writing. Arabic-Indic and Extended Arabic-Indic count, since a mobile and a card number are often typed in them.</summary>
    public static string DigitsOf(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var digits = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (ch is >= '0' and <= '9') digits.Append(ch);
            else if (ch is >= '\u0660' and <= '\u0669') digits.Append((char)('0' + (ch - '\u0660')));
            else if (ch is >= '\u06F0' and <= '\u06F9') digits.Append((char)('0' + (ch - '\u06F0')));
        }
        return digits.ToString();
    }

    public static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>The Emirates ID written the way the reader prints it, 784-YYYY-NNNNNNN-C, once it is a full 15 digits. What is typed is kept otherwise.</summary>
    public static string? NormalizeEmiratesId(string? v)
    {
        var s = Clean(v);
        if (s is null) return null;
        var digits = DigitsOf(s);
        // Letters or a digit count other than 15 leave the text as typed, so the problem check
        // still sees and reports it.
        if (digits.Length != 15 || s.Any(char.IsLetter)) return s;
        // Fifteen digits split 3-4-7-1: "784199012345671" becomes 784-1990-1234567-1.
        return $"{digits[..3]}-{digits.Substring(3, 4)}-{digits.Substring(7, 7)}-{digits[14..]}";
    }

    /// <summary>What is wrong with an Emirates ID, null when it is left blank or looks right.</summary>
    public static string? EmiratesIdProblem(string? v, string label = "Emirates ID")
    {
        var s = Clean(v);
        if (s is null) return null;
        var digits = DigitsOf(s);
        if (digits.Length != 15 || s.Any(char.IsLetter))
            return $"{label} has 15 digits, written 784-YYYY-NNNNNNN-C.";
        if (!digits.StartsWith("784", StringComparison.Ordinal))
            return $"{label} starts with 784.";
        return null;
    }

    /// <summary>The TRN as its digits alone, when nothing but digits, spaces and dashes was typed. What is typed is kept otherwise.</summary>
    public static string? NormalizeTrn(string? v)
    {
        var s = Clean(v);
        if (s is null) return null;
        var digits = DigitsOf(s);
        // Only ASCII, Arabic-Indic and Extended Arabic-Indic digits, spaces and dashes are
        // stripped; any other character keeps the text as typed.
        if (digits.Length <= 0 || !s.All(c => char.IsDigit(c) || c is ' ' or '-' || (c >= '\u0660' && c <= '\u0669') || (c >= '\u06F0' && c <= '\u06F9')))
            return s;
        return digits;
    }

    /// <summary>What is wrong with a TRN, null when it is left blank or looks right.</summary>
    public static string? TrnProblem(string? v, string label)
    {
        var s = Clean(v);
        if (s is null) return null;
        var digits = DigitsOf(s);
        // Digit count alone decides here; stray punctuation that is not a letter still passes.
        if (digits.Length != 15 || s.Any(char.IsLetter))
            return $"{label} has 15 digits.";
        return null;
    }

    /// <summary>What is wrong with a mobile number, null when it is left blank or looks like one. A local 05X XXX XXXX, a +971, or an international one with a country code in front.</summary>
    public static string? MobileProblem(string? v, string label = "The mobile number")
    {
        var s = Clean(v);
        if (s is null) return null;
        var bad = $"{label} does not look right. Use 05X XXX XXXX or +971 5X XXX XXXX, or start another country's number with +.";
        if (s.Any(char.IsLetter)) return bad;
        if (s.Any(c => !(char.IsDigit(c) || c is ' ' or '(' or ')' or '+' or '-' or '.'))) return bad;
        var digits = DigitsOf(s);
        // A number beginning with + or 00 is international; for 00 the two zeros are dropped
        // before the country code is read.
        var international = s.StartsWith('+') || digits.StartsWith("00", StringComparison.Ordinal);
        if (international)
        {
            var rest = s.StartsWith('+') ? digits : digits[2..];
            if (rest.StartsWith("971", StringComparison.Ordinal))
                return rest.Length == 12 && rest[3] == '5' ? null : bad;
            // Other countries pass on length alone, 8 to 15 digits after the code.
            return rest.Length is >= 8 and <= 15 ? null : bad;
        }
        if (digits.Length == 10 && digits.StartsWith("05", StringComparison.Ordinal)) return null;
        // A local number typed without the trunk 0, such as 501234567, also passes.
        if (digits.Length == 9 && digits[0] == '5') return null;
        return bad;
    }

    /// <summary>The last nine digits of a mobile number, so one typed with or without the country code or the trunk 0 comes out the same. A shorter one is kept whole. Null when there are no digits at all.</summary>
    public static string? MobileKey(string? v)
    {
        var digits = DigitsOf(Clean(v));
        // "+971 50 123 4567" and "050 123 4567" both give 501234567, so the two match.
        return digits.Length == 0 ? null : digits.Length <= 9 ? digits : digits[^9..];
    }

    /// <summary>The IBAN written as the bank prints it, with no spaces and in capitals. Blank when the field is left blank.</summary>
    public static string? NormalizeIban(string? v)
    {
        var s = Clean(v);
        return s is null ? null
            : new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
    }

    /// <summary>What is wrong with an IBAN, null when it is left blank or looks right. A UAE one is AE and 21 digits; any other has 15 to 34 letters and digits.</summary>
    public static string? IbanProblem(string? v)
    {
        var s = NormalizeIban(v);
        if (s is null) return null;
        // A UAE IBAN is 23 characters: AE plus 21 digits, so the check digits count among them.
        // Other countries are checked only for length and letters or digits, with no checksum.
        return s.StartsWith("AE", StringComparison.Ordinal)
            ? s.Length == 23 && s[2..].All(char.IsAsciiDigit)
                ? null
                : "A UAE IBAN is AE followed by 21 digits."
            : s.Length is >= 15 and <= 34 && s.All(char.IsAsciiLetterOrDigit)
                ? null
                : "An IBAN has 15 to 34 letters and digits.";
    }

    public static string? EmailProblem(string? v, string label)
    {
        var s = Clean(v);
        if (s is null) return null;
        var at = s.IndexOf('@');
        // Needs at least one character before @, a dot after @ that is not right next to it, and
        // at least three characters after @; any whitespace fails.
        return at <= 0 || at >= s.Length - 3 || s.IndexOf('.', at) <= at + 1 || s.Any(char.IsWhiteSpace)
            ? $"Type a real e-mail address for {label}."
            : null;
    }

    public static string? UrlProblem(string? v, string label)
    {
        var s = Clean(v);
        if (s is null) return null;
        // Only an absolute http or https address passes; a bare domain like example.com fails.
        return Uri.TryCreate(s, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
            && !s.Any(char.IsWhiteSpace)
            ? null : $"{label} starts with https://";
    }

    /// <summary>Reads a date into YYYY-MM-DD. Blank stays blank and passes; false when it is not a date.</summary>
    public static bool TryDate(string? v, out string? iso)
    {
        iso = null;
        var s = Clean(v);
        if (s is null) return true;
        // Only the first ten characters are read, so a timestamp such as 2024-05-01T10:00 keeps
        // just its date.
        var whole = DateOnly.TryParse(s.Length > 10 ? s[..10] : s, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d);
        if (!whole) return false;
        iso = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>Whether the company has switched on strict checking of the party numbers in its settings.</summary>
    public static async Task<bool> StrictAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @C AND key = @K AND NOT is_deleted",
            new { C = companyId, K = SettingKey }, transaction: tx, cancellationToken: ct));
        // A missing or blank setting means strict checking is off.
        if (string.IsNullOrWhiteSpace(raw)) return false;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // Only a JSON object whose strictIds is literally true turns strict on; "true" as a
            // string or 1 does not, and unreadable JSON counts as off.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("strictIds", out var v) && v.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>The TRN, the Emirates ID and the IBAN of a party.</summary>
    public sealed record PartyNumbers(string? Trn, string? EmiratesId, string? Iban);

    /// <summary>Tidies the numbers the way they are stored into a copy, without checking them.</summary>
    public static PartyNumbers Tidy(string? trn, string? emiratesId, string? iban)
        => new(string.IsNullOrEmpty(Clean(trn)) ? null : NormalizeTrn(Clean(trn)) ?? Clean(trn), NormalizeEmiratesId(emiratesId), NormalizeIban(iban));

    /// <summary>Checks the TRN and the mobile number. Null when they all pass.</summary>
    public static (string Code, string Problem)? BasicProblem(string? trn, string? mobile)
    {
        // The TRN is checked first, so a bad TRN hides a bad mobile; only one problem is ever
        // returned.
        var t = TrnProblem(trn, "The VAT TRN");
        if (t is not null) return ("TRN_INVALID", t);
        var reason = MobileProblem(mobile, "The mobile number");
        return reason is null ? null : ("MOBILE_INVALID", reason);
    }

    /// <summary>Checks the TRN, the Emirates ID and the IBAN, and returns null when all three pass.</summary>
    public static (string Code, string Problem)? PartyProblem(PartyNumbers n)
    {
        // Checks run in order TRN, Emirates ID, IBAN, and only the first failure is returned.
        if (TrnProblem(n.Trn, "The VAT TRN") is { } t) return ("TRN_INVALID", t);
        if (EmiratesIdProblem(n.EmiratesId, "Emirates ID") is { } e) return ("EMIRATES_ID_INVALID", e);
        if (IbanProblem(n.Iban) is { } i) return ("IBAN_INVALID", i);
        return null;
    }
}
