namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Pure selection + totals for the EstimateRevisionDialog ("Complete extra"). The IO layer
/// (RevisionQueries) gathers the open estimate's lines; this decides which to carry over and
/// computes the new estimate's document totals.
/// </summary>
public static class EstimateRevisionBuilder
{
    /// <summary>Editable copy = job-card lines still UNISSUED or REVISED (matches GARAGE_ESTIMATE_EXTRAS).</summary>
    public static IReadOnlyList<ServiceLineState> Candidates(
        IReadOnlyList<ServiceLineState> states, IReadOnlyCollection<Guid>? onlyKeys = null)
        => states.Where(s => s.IsJobCardLine
                             && s.IssueState is "UNISSUED" or "REVISED"
                             && (onlyKeys is null || onlyKeys.Contains(s.Line.LineKey)))
            .ToList();

    /// <summary>
    /// Selects the revisable job-card lines and totals them; with onlyKeys null every UNISSUED or
    /// REVISED job-card line is carried over.
    /// </summary>
    public static EstimateRevisionDraft Build(
        IReadOnlyList<ServiceLineState> states, IReadOnlyCollection<Guid>? onlyKeys = null)
    {
        // UNISSUED lines go onto the revision as NEW and REVISED ones stay REVISED; taxable is the
        // line total less its VAT, e.g. 120 − 20 = 100.
        var lines = Candidates(states, onlyKeys)
            .Select(s => new RevisionLineDraft(
                s,
                s.IssueState == "UNISSUED" ? "NEW" : "REVISED",
                s.Line.LineTotal - s.Line.VatAmt))
            .ToList();

        var taxable = lines.Sum(l => l.Taxable);
        var vat = lines.Sum(l => l.State.Line.VatAmt);
        var total = lines.Sum(l => l.State.Line.LineTotal);
        // The approved base sums every billable job-card line whatever its issue state, so the
        // final figure is approved plus the revision total, e.g. 500 + 120 = 620.
        var approved = states.Where(s => s.IsJobCardLine && s.Billable).Sum(s => s.Line.LineTotal);
        return new EstimateRevisionDraft(lines, taxable, vat, total, approved, approved + total);
    }
}
