namespace Talroria.Edge.Domain.Garage;

/// <summary>One row behind the Not Invoiced count — the output of GarageAgeing.NotInvoicedItems.</summary>
public sealed record NotInvoicedItem(
    JobBoardRow Job, DateOnly CompletedOn, int DaysWaiting, string Bucket, decimal Amount, string? Flag);

/// <summary>Wide-slice numbers for the Not Invoiced sidebar: total outstanding (summed over the fetched
/// page incl. the flagged gray jobs, like the badge) and the oldest waiting; null when empty.</summary>
public sealed record NotInvoicedSummary(IReadOnlyList<AgeBucketTotal> Buckets, decimal Total,
    int Jobs, int? OldestDays);

/// <summary>
/// The list's "Not Invoiced" age — days since <c>COMPLETED</c> (fallback: received) under the
/// shared ≤7 / ≤15 / 30+ bands. Built from GARAGE_JOB_BOARD (the same page as the job list, so the
/// number reconciles). Counts the full work-done, not-yet-invoiced set, excludes zero-bill jobs,
/// and flags jobs not ready to bill — waiting for customer/manager approval of extra work
/// (<see cref="ExtraWaitingFlag"/>) or awaiting an LPO (<see cref="AwaitingLpoFlag"/>).
/// </summary>
public static class GarageAgeing
{
    public const string ExtraWaitingFlag = "Waiting for approval of extra work";
    public const string AwaitingLpoFlag = "Awaiting LPO";

    /// <summary>
    /// The per-job not-invoiced age detail behind the badge + KPI counts. Ordered oldest-first.
    /// </summary>
    public static IReadOnlyList<NotInvoicedItem> NotInvoicedItems(IEnumerable<JobBoardRow> rows, DateOnly today) =>
        rows.Where(r => r.StateCode == "WORK_DONE" && !r.Terminal
                        && r.UnbilledGross is not null && !r.ZeroBill)
            .Select(r =>
            {
                // Jobs with no completion date fall back to the received date, so every row still
                // gets an age.
                var completed = r.CompletedOn ?? r.ReceivedOn;
                // Descending age, then ordinal DocNo, then JobId gives a stable order even when
                // ages tie.
                var age = GarageReportMath.DaysBetween(completed, today);
                return new NotInvoicedItem(r, completed, age,
                    GarageReportMath.NotInvoicedBucket(age), r.UnbilledGross!.Value, NotInvoicedFlag(r));
            })
            .OrderByDescending(i => i.DaysWaiting)
            .ThenBy(i => i.Job.DocNo, StringComparer.Ordinal)
            .ThenBy(i => i.Job.JobId)
            .ToList();

    /// <summary>
    /// Extra-work approval outranks the LPO check: a claim job with pending extras and no LPO shows
    /// only the extra-work flag. A blank or whitespace LpoNo counts as missing.
    /// </summary>
    public static string? NotInvoicedFlag(JobBoardRow r) =>
        r.ExtraPendingLineCount > 0 ? ExtraWaitingFlag
        : r.HasClaim && string.IsNullOrWhiteSpace(r.LpoNo) ? AwaitingLpoFlag
        : null;

    /// <summary>Buckets + KPI numbers over a (wide, sorted-desc) set of not-invoiced items.</summary>
    public static NotInvoicedSummary NotInvoiced(IReadOnlyCollection<NotInvoicedItem> items)
    {
        // Amounts are grouped by age band using the same banding function as each item's Bucket,
        // so the totals per band match the rows.
        var buckets = GarageReportMath.ByBucket(
            items.Select(i => (i.DaysWaiting, i.Amount)),
            GarageReportMath.NotInvoicedBuckets, GarageReportMath.NotInvoicedBucket);
        // OldestDays is null for an empty set because Max over no items would throw.
        return new NotInvoicedSummary(buckets, GarageReportMath.Total(buckets), items.Count,
            items.Count == 0 ? null : items.Max(i => i.DaysWaiting));
    }

    /// <summary>The shared "is there any balance still owed?" test (vouchers/credits exceed, so rare):
    /// the 0.005 deadband keeps sub-penny remainders out instead of rendering as €0.00 Owed. Used by the
    /// detail page's OWED summary AND the fetched-page KPI, so the two cannot drift.</summary>
    public static bool IsOwed(decimal outstanding) => outstanding > 0.005m;
}
