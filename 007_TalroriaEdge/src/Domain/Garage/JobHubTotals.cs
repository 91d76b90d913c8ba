namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The money totals for the job hub — ServiceApprovalReader's rollup plus the
/// estimated, extra-quoted and per-revision amounts (gross line totals).
/// </summary>
public sealed record JobHubTotalsCore(
    decimal? Estimated, decimal Approved, decimal DirectAdds,
    decimal JobValue, decimal ExtraApproved,
    IReadOnlyList<(int RevisionNo, string Label, decimal Amount)> ByRevision);

/// <summary>
/// Amounts are gross line totals. For example, an original line of 100 plus approved extras of 40
/// in revision 1 and 15 in revision 2 give ExtraApproved 55 and ByRevision [(1, 40), (2, 15)].
/// </summary>
public static class JobHubTotals
{
    /// <summary>Hub label for revision 0 — the seeded original estimate.</summary>
    public const string OriginalEstimateLabel = "Original estimate";

    /// <summary>
    /// Hub label for a revision: 0 ⇒ "<see cref="OriginalEstimateLabel"/>",
    /// N &gt; 0 ⇒ "Extra quote N".
    /// </summary>
    public static string RevisionLabel(int revisionNo) =>
        revisionNo == 0 ? OriginalEstimateLabel : $"Extra quote {revisionNo}";

    /// <summary>
    /// approved / directAdds / jobValue come from <see cref="ServiceApprovalReader"/>.
    /// extraApproved = Σ billable EXTRA_QUOTED job-card lines; byRevision groups
    /// the extras by revision and sums the approved ones. estimated = Σ ORIGINAL
    /// job-card lines not withdrawn / declined, only when a first revision exists.
    /// </summary>
    public static JobHubTotalsCore Core(
        IReadOnlyList<ServiceLineState> states, decimal? firstRevisionTotalInclVat)
    {
        // Approved, direct-add and billable totals come from the reader; only the extra and
        // revision sums are computed here.
        var j = ServiceApprovalReader.Totals(states);
        // ExtraApproved sums billable extra lines whatever their decision; only ByRevision filters
        // on APPROVED.
        decimal extra = states
            .Where(s => s.IsJobCardLine && s.Billable && s.Origin == "EXTRA_QUOTED")
            .Sum(s => s.Line.LineTotal);
        // Extras without a revision number count in ExtraApproved but appear in no revision group.
        // A revision with no approved line still shows, with amount 0.
        var byRev = states
            .Where(s => s.IsJobCardLine && s.Billable
                        && s.Origin == "EXTRA_QUOTED"
                        && s.RevisionNo is not null)
            .GroupBy(s => s.RevisionNo.Value)
            .OrderBy(g => g.Key)
            .Select(g => (g.Key, RevisionLabel(g.Key),
                g.Where(s => s.Decision == "APPROVED").Sum(s => s.Line.LineTotal)))
            .ToList();
        // firstRevisionTotalInclVat only switches Estimated on or off; its value is never used,
        // and the sum is taken from the lines.
        return new JobHubTotalsCore(
            Estimated: firstRevisionTotalInclVat is null
                ? null
                : states.Where(s => s.IsJobCardLine && s.Origin == "ORIGINAL"
                                    && s.Decision != "WITHDRAWN"
                                    && s.Decision != "DECLINED")
                    .Sum(s => s.Line.LineTotal),
            Approved: j.Approved,
            DirectAdds: j.Direct,
            JobValue: j.Billable,
            ExtraApproved: extra,
            ByRevision: byRev);
    }

    /// <summary>
    /// customerToPay — the owe reducer. No live invoice yet: what is
    /// effectively owed now (jobValue less the live advance), never negative.
    /// With an invoice, the live outstanding balance is authoritative.
    /// </summary>
    public static decimal CustomerToPay(decimal jobValue, decimal advance, bool hasLiveInvoice, decimal outstanding) =>
        hasLiveInvoice ? outstanding : Math.Max(0, jobValue - advance);
}
