/*
 * Gathers the job-card lines that a revised estimate must carry and totals them. Candidates keeps
 * lines whose issue state is UNISSUED or REVISED, optionally narrowed to given line keys. Build
 * labels each line NEW or REVISED, then adds the already-approved billable total to give the
 * running figure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Domain.Garage;

public sealed record RevisionLineDraft(ServiceLineState State, string ChangeKind, decimal Taxable);

public sealed record EstimateRevisionDraft(
    IReadOnlyList<RevisionLineDraft> Lines,
    decimal TotalTaxable,
    decimal TotalVat,
    decimal TotalInclVat,
    decimal PriorApprovedInclVat,
    decimal RunningInclVat);

public static class EstimateRevisionBuilder
{
    public static IReadOnlyList<ServiceLineState> Candidates(IReadOnlyList<ServiceLineState> states,
        IReadOnlyCollection<Guid>? onlyKeys) =>
        states.Where(s => s.IsJobCardLine
                          && s.IssueState is "UNISSUED" or "REVISED"
                          && (onlyKeys == null || onlyKeys.Contains(s.Line.LineKey)))
            .ToList();

    public static EstimateRevisionDraft Build(IReadOnlyList<ServiceLineState> states, IReadOnlyCollection<Guid>? onlyKeys)
    {
        var lines = Candidates(states, onlyKeys)
            .Select(s => new RevisionLineDraft(s, s.IssueState == "UNISSUED" ? "NEW" : "REVISED",
                s.Line.LineTotal - s.Line.VatAmt))
            .ToList();

        var totalTaxable = lines.Sum(l => l.Taxable);
        var totalVat = lines.Sum(l => l.State.Line.VatAmt);
        var totalInclVat = lines.Sum(l => l.State.Line.LineTotal);
        var priorApproved = states.Where(s => s.IsJobCardLine && s.Billable).Sum(s => s.Line.LineTotal);
        return new EstimateRevisionDraft(lines, totalTaxable, totalVat, totalInclVat, priorApproved,
            priorApproved + totalInclVat);
    }
}
