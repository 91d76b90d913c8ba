using System.Globalization;

namespace Talroria.Edge.Api;

/// <summary>
/// FIELD LIMITS — keep any big number sensible.
///
/// Upper bounds for the numbers and text accepted by the garage
/// routes. Each check returns <c>null</c> when the value is fine,
/// otherwise the sentence to show.
/// </summary>
internal static class FieldLimits
{
    /// <summary>One line cannot hold more than this quantity.</summary>
    public const decimal MaxQty = 1000000m;
    /// <summary>
    /// Highest rate accepted on one line. Together with MaxQty it bounds the product at 1e13, well
    /// inside decimal range, so q * r below cannot overflow.
    /// </summary>
    public const decimal MaxRate = 10000000m;

    /// <summary>One line (quantity x rate) can not be worth more
    /// than this.</summary>
    public const decimal MaxLineValue = 100000000m;
    /// <summary>
    /// Highest single amount accepted. Blank amounts pass.
    /// </summary>
    public const decimal MaxAmount = 10000000000m;

    /// <summary>The largest credit line a customer can be given.</summary>
    public const decimal MaxCreditLimit = 1000000000m;

    /// <summary>3650 days — ten years.</summary>
    public const int MaxCreditDays = 3650;

    /// <summary>Default maximum length of a typed text field.</summary>
    public const int MaxNameLength = 200;
    /// <summary>
    /// Whole-number text with comma groups, the same in every culture, e.g. 10000000000 becomes
    /// "10,000,000,000". Any fraction is rounded away.
    /// </summary>
    private static string N(decimal v)
    {
        return v.ToString("#,0", CultureInfo.InvariantCulture);
    }

    /// <summary><c>null</c> if one thing asked for — quantity and rate
    /// together — is clean; otherwise the exact sentence to show.</summary>
    public static string? Line(string field, decimal? qty, decimal? rate)
    {
        // A null value fails the pattern, so a missing quantity or rate passes. A value equal to
        // the limit passes. Only the upper end is checked, so negatives pass.
        if (qty is > MaxQty)
            return $"{field}.qty is too big: the most is {N(MaxQty)}.";
        if (rate is > MaxRate)
            return $"{field}.rate is too big: the most is {N(MaxRate)}.";
        // The line-value check runs only when both parts are given. Each part is already within
        // its own bound, e.g. 1,000 x 200,000 = 200,000,000 is rejected.
        if (qty is decimal q && rate is decimal r)
        {
            var v = q * r;
            if (v > MaxLineValue)
                return $"{field}: quantity x rate is too big: one line can be worth at most {N(MaxLineValue)}.";
        }
        return null;
    }

    /// <summary>One number that is an amount, where a blank one is
    /// fine.</summary>
    public static string? Amount(string field, decimal? amount)
    {
        return amount is > MaxAmount
            ? $"{field} is too big: the most is {N(MaxAmount)}."
            : null;
    }

    /// <summary>One typed field kept sensible.</summary>
    public static string? Text(string field, string? value, int max = MaxNameLength)
    {
        // Length is counted after trimming, so surrounding spaces never cause a rejection. The
        // reported length is also the trimmed one.
        if (value is not null && value.Trim().Length > max)
            return $"{field} is too long: at most {max} characters (this one is {value.Trim().Length}).";
        return null;
    }

    /// <summary>A customer's credit line, where a blank one is fine.</summary>
    public static string? CreditLimit(decimal? limit)
    {
        return limit is > MaxCreditLimit
            ? $"creditLimit is too big: the most is {N(MaxCreditLimit)}."
            : null;
    }

    /// <summary>Days to pay, given by day.</summary>
    public static string? CreditDays(int? days)
    {
        // Null passes, and so does any number up to 3650, including zero and negatives.
        return days is > MaxCreditDays
            ? "creditDays is too big: the most is " + MaxCreditDays.ToString(CultureInfo.InvariantCulture) + "."
            : null;
    }
}
