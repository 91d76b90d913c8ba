using System;
using System.Collections.Generic;
using System.Linq;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>Party match keys. TRN is 15 digits; phones reuse the canonical garage normaliser and match on their trailing 9 digits.</summary>
public static class PartyKeys
{
    public static string? Trn(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }

        // Separators and a leading plus are discarded; any other count of digits than 15 gives
        // null.
        var digits = new string(PlateParser.NormalizeDigits(v).Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 15 ? digits : null;
    }

    /// <summary>the canonical number of the mobile (else the phone), plus its trailing 9 digits as a looser secondary key.</summary>
    public static (string? E164, string? Last9) Phone(string? mobile, string? phone, string? dialCode)
    {
        // The mobile is preferred, and the phone is used only when the mobile does not normalise.
        var e164 = GaragePhone.Normalize(mobile, dialCode) ?? GaragePhone.Normalize(phone, dialCode);
        return (e164, Last9Of(e164));
    }

    /// <summary>Phone match keys for a person row: for each normalised number, its trailing-9-digit key, or the full canonical form when it has fewer digits. A number entered with a different dialling split can still match on its local subscriber digits.</summary>
    public static IReadOnlySet<string> PhoneSet(string? mobile, string? phone, string? dialCode)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var v in new[] { mobile, phone })
        {
            var e = GaragePhone.Normalize(v, dialCode);
            if (e is null)
            {
                continue;
            }

            // The "L9:" and "C:" prefixes keep a short full number from colliding with a
            // nine-digit suffix key.
            var l = Last9Of(e);
            if (l is not null)
            {
                keys.Add("L9:" + l);
            }
            else
            {
                keys.Add("C:" + e);
            }
        }

        return keys;
    }

    private static string? Last9Of(string? canonical)
    {
        if (canonical is null)
        {
            return null;
        }

        var digits = new string(canonical.Where(char.IsAsciiDigit).ToArray());
        // The trailing nine digits drop any country code, so the same subscriber entered with or
        // without one still matches.
        return digits.Length < 9 ? null : digits[^9..];
    }
}
