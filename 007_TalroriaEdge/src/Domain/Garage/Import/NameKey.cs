using System.Text;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// Normalized person/entity-name key: NFKC, lower-cased, whitespace and punctuation dropped, alef-hamza variants folded, alef-maqsura→ya, ta-marbuta→ha, tatweel and Arabic diacritics dropped, digits folded.
/// </summary>
public static class NameKey
{
    public static string Of(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }

        // NFKC runs before the per-character folding so that Arabic presentation forms and
        // compatibility letters become their base letters.
        var t = PlateParser.NormalizeDigits(name.Normalize(NormalizationForm.FormKC)).ToLowerInvariant();
        var sb = new StringBuilder(t.Length);
        foreach (var c in t)
        {
            var x = c switch
            {
                'ـ' => (char?)null, // tatweel
                >= '\u064B' and <= '\u065F' or '\u0670' => null, // harakat and other diacritics
                'آ' or 'أ' or 'إ' or 'ٱ' => 'ا',
                'ى' => 'ي',
                'ة' => 'ه',
                _ => c,
            };
            // The letter-or-digit test drops spaces and punctuation, so "Al-Noor Co." and "alnoor
            // co" give the same key.
            if (x is { } ch && char.IsLetterOrDigit(ch))
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }
}
