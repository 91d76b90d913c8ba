namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The point in time a report pins "now" to: an instant, a calendar day, or a local wall-clock time.
/// </summary>
public readonly record struct ReportAsOf(DateTimeOffset? Instant, DateOnly? Day, DateTime? LocalWallTime);

/// <summary>
/// One ageing bucket total for a report. Carries the shape by name so no caller can read "Count"
/// as the amount, or transpose the two numbers, without the compiler saying so.
/// </summary>
public sealed record AgeBucketTotal(string Bucket, int Count, decimal Amount);

/// <summary>
/// Date arithmetic and figure conversions shared by the web reports. Every "day difference" is an
/// exact integer of calendar days taken from <see cref="DateOnly.DayNumber"/>.
/// </summary>
public static class GarageReportMath
{
    // Bucket labels — the single source of truth, so every page renders the same label for the
    // same bucket.
    public const string NotInvoiced0To2 = "0–2 days";
    /// <summary>
    /// These labels are dictionary keys in ByBucket and are compared ordinally, so changing a dash
    /// character or a space in a label changes the key.
    /// </summary>
    public const string NotInvoiced3To7 = "3–7 days";
    public const string NotInvoiced8To15 = "8–15 days";
    public const string NotInvoicedOver15 = ">15 days";

    /// <summary>
    /// Shared by the insurer and P&amp;L bucketings.
    /// </summary>
    public const string Days0To30 = "0–30";
    public const string Days31To60 = "31–60";
    public const string Days61To90 = "61–90";
    public const string DaysOver90 = ">90";

    /// <summary>
    /// Debt labels are keyed on days past the due date, so "Not due" covers today and every later
    /// date.
    /// </summary>
    public const string NotDue = "Not due";
    public const string Overdue1To30 = "1–30 overdue";
    public const string Overdue31To60 = "31–60 overdue";
    public const string Overdue61To90 = "61–90 overdue";
    public const string OverdueOver90 = ">90 overdue";

    // The not-invoiced age buckets, in display order.
    public static readonly IReadOnlyList<string> NotInvoicedBuckets =
        [NotInvoiced0To2, NotInvoiced3To7, NotInvoiced8To15, NotInvoicedOver15];

    /// <summary>
    /// InvoiceBucket reuses the insurer boundaries, so this list also serves as the P&amp;L bucket
    /// list.
    /// </summary>
    public static readonly IReadOnlyList<string> InsurerBuckets =
        [Days0To30, Days31To60, Days61To90, DaysOver90];

    // Ageing of un-paid invoices by days past their due date.
    public static readonly IReadOnlyList<string> DebtBuckets =
        [NotDue, Overdue1To30, Overdue31To60, Overdue61To90, OverdueOver90];

    /// <summary>
    /// Exact integer days between two calendar dates, floored at 0. Returning 0 rather than null
    /// keeps such a case in the bucket counts and the mean denominator.
    /// </summary>
    public static int DaysBetween(DateOnly from, DateOnly to)
        => Math.Max(to.DayNumber - from.DayNumber, 0);

    /// <summary>
    /// Whole days past an agreed completion date, or null when there is no such date or it has not
    /// passed yet. Null is not zero: a vehicle that is still due today is not overdue.
    /// </summary>
    public static int? OverdueDays(DateOnly? promised, DateOnly today)
        => promised is { } d && d < today ? today.DayNumber - d.DayNumber : null;

    /// <summary>
    /// True when the agreed completion date IS today. Counterpart of <see cref="OverdueDays"/>, which
    /// only treats a strictly-past date as overdue.
    /// </summary>
    public static bool DueToday(DateOnly? promised, DateOnly today)
        => promised == today;

    /// <summary>
    /// Bucket label for a Not-invoiced age in calendar days. Boundaries: 0–2, 3–7, 8–15, &gt;15.
    /// </summary>
    public static string NotInvoicedBucket(int days) => days switch
    {
        <= 2 => NotInvoiced0To2,
        <= 7 => NotInvoiced3To7,
        <= 15 => NotInvoiced8To15,
        _ => NotInvoicedOver15,
    };

    /// <summary>
    /// Bucket label for an insurer age in calendar days. Boundaries 0–30, 31–60, 61–90, &gt;90 —
    /// deliberately different from <c>NotInvoicedBucket</c>.
    /// </summary>
    public static string InsurerBucket(int days) => days switch
    {
        <= 30 => Days0To30,
        <= 60 => Days31To60,
        <= 90 => Days61To90,
        _ => DaysOver90,
    };

    /// <summary>
    /// Bucket label for a money-owed age: whole days past the invoice DUE DATE. "Not due" for
    /// anything inside its terms.
    /// </summary>
    public static string DebtBucket(DateOnly due, DateOnly today)
    {
        // Not floored at 0, unlike DaysBetween; a future due date gives a negative value, which
        // falls into "Not due". Example: due 31 days ago is "31–60 overdue".
        int overdueDays = today.DayNumber - due.DayNumber;
        return overdueDays switch
        {
            <= 0 => NotDue,
            <= 30 => Overdue1To30,
            <= 60 => Overdue31To60,
            <= 90 => Overdue61To90,
            _ => OverdueOver90,
        };
    }

    /// <summary>
    /// Bucket an age for the P&amp;L. This intentionally keeps the insurer geometry (0–30 / 31–60 /
    /// 61–90 / &gt;90) so it is read off the same date axis.
    /// </summary>
    public static string InvoiceBucket(int days) => InsurerBucket(days);

    /// <summary>
    /// Groups <paramref name="items"/> into the fixed ageing buckets in <paramref name="buckets"/>,
    /// counting and summing per bucket. Buckets with no matching items appear with 0 count and
    /// 0 amount so every bucket always appears in the result list. Items whose bucket is not in
    /// <paramref name="buckets"/> are ignored.
    /// </summary>
    public static IReadOnlyList<AgeBucketTotal> ByBucket(
        IEnumerable<(int Days, decimal Amount)> items,
        IReadOnlyList<string> buckets,
        Func<int, string> bucketOf)
    {
        // StringComparer.Ordinal — the bucket is keyed off a label, so labels must match exactly.
        var count = buckets.ToDictionary(static b => b, static _ => 0, StringComparer.Ordinal);
        // The count and sum dictionaries share one key set, so the lookups in the loop and in the
        // projection cannot miss.
        var sum = buckets.ToDictionary(static b => b, static _ => 0m, StringComparer.Ordinal);
        foreach (var (days, amount) in items)
        {
            string bucket = bucketOf(days);
            // Any label the bucket function returns that is not in the bucket list is dropped from
            // both the count and the sum, so Total can be lower than the sum of all items.
            if (count.ContainsKey(bucket))
            {
                count[bucket]++;
                sum[bucket] += amount;
            }
        }
        // Output follows the order of the buckets list, not the order of the items, so pages
        // render in display order.
        return buckets.Select(b => new AgeBucketTotal(b, count[b], sum[b])).ToList();
    }

    /// <summary>
    /// Adds only bucketed amounts; items dropped by ByBucket are not included.
    /// </summary>
    public static decimal Total(IEnumerable<AgeBucketTotal> buckets)
        => buckets.Sum(b => b.Amount);

    /// <summary>
    /// Arithmetic mean rounded to 1dp. Guarded against div-by-zero (returns null when empty).
    /// </summary>
    public static decimal? AverageDays(IReadOnlyCollection<int> days)
        => days.Count == 0 ? null : Math.Round((decimal)days.Sum() / days.Count, 1, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Payment already received against a job: grand total less outstanding, floored at 0.
    /// Outstanding is clamped to its own floor first so a negative balance never inflates
    /// <c>received</c> above the grand total.
    /// </summary>
    public static decimal Received(decimal grandTotal, decimal outstanding)
        => Math.Max(grandTotal - Math.Max(outstanding, 0m), 0m);

    /// <summary>
    /// The "received payment" figure for every report and export. A CANCELLED / DRAFT job's money
    /// is withheld entirely (0); any other status derives it from the two figures the caller
    /// already holds.
    /// </summary>
    public static decimal Received(string status, decimal grandTotal, decimal outstanding)
        => status is "CANCELLED" or "DRAFT" ? 0m : Received(grandTotal, outstanding);

    /// <summary>
    /// Whether a job is paid in full, settled, or partial — a thin adapter over
    /// <see cref="JobMoneyQueries.PaymentStatus"/>.
    /// </summary>
    public static string PaymentStatus(string status, decimal outstanding, bool hasSettlement)
        => JobMoneyQueries.PaymentStatus(status, outstanding, hasSettlement);

    /// <summary>
    /// Percentage to 1dp — a facade over <see cref="GaragePct.One"/>, kept so report handlers speak
    /// one ratio vocabulary.
    /// </summary>
    public static decimal? Pct1(decimal numerator, decimal denominator)
        => GaragePct.One(numerator, denominator);

    /// <summary>
    /// Vehicle display convention: joins the non-empty parts of make / model / year with single
    /// spaces, trimming each part. Empty or whitespace-only parts are skipped, so a row with no
    /// vehicle fields yields null and the caller falls back to its own placeholder.
    /// </summary>
    public static string? VehicleText(string? make, string? model, int? year)
    {
        // The year is formatted with the invariant culture so the output does not depend on the
        // server locale. Whitespace-only make or model values are dropped after trimming.
        var parts = new[] { make?.Trim(), model?.Trim(), year?.ToString(System.Globalization.CultureInfo.InvariantCulture) }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            // A mid-word space run is padding inside a make/model string (e.g. "VW  Golf"), not
            // a needed separator, so it is collapsed to a single space.
            .Select(p => string.Join(' ', p!.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        // Example: make " Ford ", model null, year 2019 gives "Ford 2019".
        var joined = string.Join(' ', parts);
        // All three parts empty gives an empty join; it is returned as null so the caller can show
        // its own placeholder.
        return joined.Length == 0 ? null : joined;
    }

    /// <summary>
    /// Display text for a payment-override code and its free-text reason. Known codes get a label,
    /// unknown codes are shown as given; the two parts are joined with an em-dash when both exist.
    /// </summary>
    public static string? OverrideReasonText(string? code, string? reason)
    {
        // The code is trimmed before matching, so " OTHER " maps to "Other". A whitespace-only
        // code trims to "" and counts as absent.
        var label = code?.Trim() switch
        {
            null or "" => null,
            "CREDIT_ACCOUNT" => "Credit account",
            "PAY_NEXT_VISIT" => "Pay next visit",
            "INSURER_GUARANTEE" => "Insurer guarantee",
            "OTHER" => "Other",
            var other => other,
        };
        // Example: code "PAY_NEXT_VISIT" with reason " Friday " gives "Pay next visit — Friday".
        var text = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        return (label, text) switch
        {
            (null, null) => null,
            (null, _) => text,
            (_, null) => label,
            _ => label + " — " + text,
        };
    }

    /// <summary>
    /// Display text for a fuel-level code. Unknown codes are shown as given.
    /// </summary>
    public static string? FuelText(string? code) => code?.Trim() switch
    {
        null or "" => null,
        "EMPTY" => "Empty",
        "QUARTER" => "1/4",
        "HALF" => "1/2",
        "THREE_QUARTER" => "3/4",
        "FULL" => "Full",
        var other => other,
    };
}
