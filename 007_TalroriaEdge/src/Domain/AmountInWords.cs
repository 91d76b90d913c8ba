using System.Globalization;

namespace Talroria.Edge.Domain;

/// <summary>
/// How a grand total reads out in words — the line a cashier wants under a bill and a tax
/// authority wants under an invoice.
///
/// International reading groups by Thousand / Million / Billion; Indian reading groups by
/// Thousand / Lakh / Crore. Both stop at the same 999,999,999,999.99 ceiling.
///
/// Pure text: no clock and no culture dependence.
/// </summary>
public static class AmountInWords
{
    /// <summary>
    /// The ceiling — anything above it is refused (empty text), never approximated.
    /// </summary>
    public const decimal MaxSupported = 999_999_999_999.99m;

    /// <summary>
    /// The presentation the operator asked for: Indian English (XX,XX,XXX) versus the international grouping (X,XXX,XXX).
    /// </summary>
    public static AmountWordsStyle ParseStyle(string? style) =>
        string.Equals(style?.Trim(), "INDIAN", StringComparison.OrdinalIgnoreCase)
            ? AmountWordsStyle.Indian
            : AmountWordsStyle.International;

    public static string English(decimal amount, MoneyWordsCurrency currency, AmountWordsStyle style = AmountWordsStyle.International)
    {
        // Amounts beyond MaxSupported yield an empty string, never a rounded figure.
        if (!TrySplit(amount, currency, out var negative, out var whole, out var fraction))
            return "";

        // Plural only when whole differs from 1, so 0 reads "Zero Dollars"; name fallbacks end at
        // the currency code.
        string unitLabel = whole != 1
            ? currency.UnitNamePlural ?? currency.UnitName ?? currency.Code
            : currency.UnitName ?? currency.Code;

        var text = $"{EnglishNumber(whole, style)} {unitLabel}";
        // A zero fraction adds no subunit clause: 12.00 reads "Twelve ... only".
        if (fraction > 0)
        {
            var subLabel = fraction != 1
                ? currency.SubunitNamePlural ?? currency.SubunitName ?? ""
                : currency.SubunitName ?? "";
            text += $" and {EnglishNumber(fraction, style)}" + (subLabel.Length > 0 ? $" {subLabel}" : "");
        }

        // Sign is applied to the words once, after the magnitude: -5 reads "Minus Five ... only".
        return (negative ? "Minus " : "") + text + " only";
    }

    public static string Arabic(decimal amount, MoneyWordsCurrency currency)
    {
        if (!TrySplit(amount, currency, out var negative, out var whole, out var fraction))
            return "";

        // Without an Arabic unit name there is no Arabic text at all; a missing subunit name only
        // drops the fraction.
        if (string.IsNullOrWhiteSpace(currency.UnitNameAr))
            return "";

        var text = $"{ArabicNumber(whole)} {currency.UnitNameAr}";
        if (fraction > 0 && !string.IsNullOrWhiteSpace(currency.SubunitNameAr))
            text += $" و{ArabicNumber(fraction)} {currency.SubunitNameAr}";

        return (negative ? "سالب " : "") + "فقط " + text + " لا غير";
    }

    private static readonly string[] EnOnes =
    [
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"
    ];
    private static readonly string[] EnTens = ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    // International: 25,000,000 is "Twenty-Five Million", not "Two Hundred Fifty Lakh".
    private static readonly (long Value, string Name)[] EnScales =
    [
        (1_000_000_000L, "Billion"),
        (1_000_000L, "Million"),
        (1_000L, "Thousand")
    ];

    // Indian English: 25,00,00,000 is "Twenty-Five Crore".
    private static readonly (long Value, string Name)[] EnIndianScales =
    [
        (10_000_000L, "Crore"),
        (100_000L, "Lakh"),
        (1_000L, "Thousand")
    ];

    public static string EnglishNumber(long n) => EnglishNumber(n, AmountWordsStyle.International);

    public static string EnglishNumber(long n, AmountWordsStyle style)
    {
        if (n == 0) return EnOnes[0];

        var parts = new List<string>();
        foreach (var scale in style == AmountWordsStyle.Indian ? EnIndianScales : EnScales)
        {
            var value = scale.Value;
            var scaleName = scale.Name;
            if (n < value) continue;
            var count = n / value;
            n %= value;
            // A count of 1000 or more at the top scale is read recursively: 1,500,000,000,000
            // Indian is 150,000 Crore, read "One Lakh Fifty Thousand Crore".
            var phrase = count < 1000 ? EnglishUnderThousand(count) : EnglishNumber(count, style);
            parts.Add($"{phrase} {scaleName}");
        }
        // The remainder under the smallest scale (1000) is appended last: 2,045 reads "Two
        // Thousand Forty-Five".
        if (n > 0) parts.Add(EnglishUnderThousand(n));

        return string.Join(" ", parts);
    }

    private static string EnglishUnderThousand(long n)
    {
        var parts = new List<string>();
        if (n >= 100)
        {
            parts.Add(EnOnes[n / 100] + " Hundred");
            n %= 100;
        }
        if (n >= 20)
        {
            var tens = EnTens[n / 10];
            var rest = n % 10;
            parts.Add(rest == 0 ? tens : tens + "-" + EnOnes[rest]);
        }
        else if (n > 0)
        {
            parts.Add(EnOnes[n]);
        }

        return string.Join(" ", parts);
    }

    private static readonly string[] ArOnes =
    [
        "صفر", "واحد", "اثنان", "ثلاثة", "أربعة", "خمسة", "ستة", "سبعة", "ثمانية", "تسعة", "عشرة",
        "أحد عشر", "اثنا عشر", "ثلاثة عشر", "أربعة عشر", "خمسة عشر", "ستة عشر", "سبعة عشر", "ثمانية عشر", "تسعة عشر"
    ];

    private static readonly string[] ArTens =
    [
        "", "", "عشرون", "ثلاثون", "أربعون", "خمسون", "ستون", "سبعون", "ثمانون", "تسعون"
    ];

    private static readonly string[] ArHundreds =
    [
        "", "مئة", "مئتان", "ثلاثمئة", "أربعمئة", "خمسمئة", "ستمئة", "سبعمئة", "ثمانمئة", "تسعمئة"
    ];

    private static readonly (long Value, string One, string Two, string Few, string Many)[] ArScales =
    [
        (1_000_000_000L, "مليار", "ملياران", "مليارات", "ملياراً"),
        (1_000_000L, "مليون", "مليونان", "ملايين", "مليوناً"),
        (1_000L, "ألف", "ألفان", "آلاف", "ألفاً")
    ];

    /// <summary>
    /// Reads a number out in Arabic: each scale has a singular (ألف), a dual (ألفان), a plural
    /// for 3–10 (ثلاثة آلاف) and an accusative singular from 11 (ستة عشر ألفاً); the groups are
    /// joined with و.
    /// </summary>
    public static string ArabicNumber(long n)
    {
        if (n == 0) return ArOnes[0];

        var phrases = new List<string>();
        foreach (var (value, one, two, few, many) in ArScales)
        {
            if (n < value) continue;
            var count = n / value;
            n %= value;
            phrases.Add(ArabicScalePhrase(count, one, two, few, many));
        }
        if (n > 0) phrases.Add(ArabicUnderThousand(n));

        // Groups are joined with " و": 2,005 reads ألفان وخمسة.
        return string.Join(" و", phrases);
    }

    private static string ArabicScalePhrase(long count, string one, string two, string few, string many)
    {
        // 1 takes the singular and 2 the dual, without a number word.
        if (count == 1) return one;
        if (count == 2) return two;
        // 3–10 take the plural; from 11 the counted noun is an accusative singular
        // (ستة عشر ألفاً, sixteen thousand).
        if (count <= 10) return ArabicUnderThousand(count) + " " + few;
        // The 11+ form is used whenever count exceeds 10, including counts such as 100 or 103.
        return ArabicUnderThousand(count) + " " + many;
    }

    private static string ArabicUnderThousand(long n)
    {
        var parts = new List<string>();
        if (n >= 100)
        {
            parts.Add(ArHundreds[n / 100]);
            n %= 100;
        }
        if (n >= 20)
        {
            // The unit leads and the tens follow with و (خمسة وثلاثون) — 10–19 are single
            // terms already in ArOnes.
            var unit = n % 10;
            parts.Add(unit == 0 ? ArTens[n / 10] : ArOnes[unit] + " و" + ArTens[n / 10]);
        }
        else if (n > 0)
        {
            parts.Add(ArOnes[n]);
        }

        // Hundreds join the rest with و (مئة وأربعة عشر — one hundred and fourteen).
        return string.Join(" و", parts);
    }

    private static bool TrySplit(decimal amount, MoneyWordsCurrency currency, out bool negative, out long whole, out long fraction)
    {
        negative = amount < 0m;
        whole = 0;
        fraction = 0;
        var abs = Math.Abs(amount);
        // Compared on the absolute value, so the ceiling applies equally to negative amounts.
        if (abs > MaxSupported) return false;

        // A ratio of zero or below falls back to 100 to avoid multiplying by nonsense.
        var ratio = currency.SubunitRatio > 0 ? currency.SubunitRatio : 100;
        whole = (long)decimal.Truncate(abs);
        // Rounding can carry: 1.999 at ratio 100 gives fraction 100, which the next step folds
        // into whole as 2 and 0.
        fraction = (long)decimal.Round((abs - whole) * ratio, 0, MidpointRounding.AwayFromZero);
        if (fraction >= ratio)
        {
            whole += fraction / ratio;
            fraction %= ratio;
        }
        return true;
    }

    /// <summary>
    /// Presentation helper: the amount grouped by thousands with the given number of decimals —
    /// the "125,000.00"/"61,500" presentation.
    /// </summary>
    public static string Numeral(decimal amount, int decimals) => amount.ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
}

public sealed record MoneyWordsCurrency(
    string Code,
    string UnitName = null,
    string UnitNamePlural = null,
    string UnitNameAr = null,
    string SubunitName = null,
    string SubunitNamePlural = null,
    string SubunitNameAr = null,
    int SubunitRatio = 100);
