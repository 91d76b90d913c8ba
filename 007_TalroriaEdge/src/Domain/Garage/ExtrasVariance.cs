/*
 * Rolls up a job's service line states into extras-variance figures. Compose sorts each line total
 * by origin and decision into buckets and counts distinct revision numbers as extra quotes. Total
 * adds up per-job records field by field.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record ExtrasVariance(int ExtraQuotes, decimal OriginalApproved, decimal SupplementsQuoted, decimal ApprovedSupplements, decimal DeclinedSupplements, decimal PendingSupplements, decimal DirectAdditions, decimal? VariancePct)
{
    // Pct parity: see GarageReportMath.Pct1.
    public bool HasExtras => ExtraQuotes > 0 || SupplementsQuoted != 0m || DirectAdditions != 0m;
}

public static class GarageExtrasVariance
{
    /// <summary>
    /// Splits a job's line states into approved original value, quoted
    /// supplements by decision (approved/declined/pending) and direct
    /// additions; supplements quoted is the sum of the three decision buckets.
    /// </summary>
    public static ExtrasVariance Compose(IReadOnlyList<ServiceLineState> states)
    {
        decimal origApproved = 0, suppApproved = 0, suppDeclined = 0, suppPending = 0, directAdd = 0;
        // A set so each positive revision number counts once, however many lines carry it; null or
        // zero revisions are skipped.
        var revs = new HashSet<int>();
        foreach (var s in states)
        {
            var amt = s.Line.LineTotal;
            // Any other origin, or a decision not matched below, adds to no bucket; for example, a
            // declined ORIGINAL line is dropped.
            switch (s.Origin)
            {
                case "ORIGINAL":
                    if (s.Decision == "APPROVED") origApproved += amt;
                    break;
                case "EXTRA_QUOTED":
                    if (s.RevisionNo is { } r && r > 0) revs.Add(r);
                    if (s.Decision == "APPROVED") suppApproved += amt;
                    else if (s.Decision == "DECLINED") suppDeclined += amt;
                    else if (s.Decision == "PENDING") suppPending += amt;
                    break;
                case "EXTRA_DIRECT":
                    if (s.Decision == "DIRECT") directAdd += amt;
                    break;
            }
        }
        decimal supp = suppApproved + suppDeclined + suppPending;
        return new ExtrasVariance(revs.Count, origApproved, supp, suppApproved, suppDeclined, suppPending, directAdd,
            GarageReportMath.Pct1(suppApproved, origApproved));
    }

    public static ExtrasVariance Total(IEnumerable<ExtrasVariance> jobs)
    {
        int q = 0;
        decimal oa = 0, sq = 0, sa = 0, sd = 0, sp = 0, da = 0;
        foreach (var j in jobs)
        { q += j.ExtraQuotes; oa += j.OriginalApproved; sq += j.SupplementsQuoted; sa += j.ApprovedSupplements; sd += j.DeclinedSupplements; sp += j.PendingSupplements; da += j.DirectAdditions; }
        // The percentage is recomputed from summed amounts, so larger jobs weigh more than in an
        // average of per-job percentages.
        return new ExtrasVariance(q, oa, sq, sa, sd, sp, da, GarageReportMath.Pct1(sa, oa));
    }
}
