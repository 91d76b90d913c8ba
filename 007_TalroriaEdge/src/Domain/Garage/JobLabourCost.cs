namespace Talroria.Edge.Domain.Garage;

public static class JobLabourCost
{
    public const string Clock = "CLOCK";
    public const string Estimated = "ESTIMATED";
    public const string BeforeLabour = "BEFORE_LABOUR";

    public const string RowClocked = "CLOCKED";
    public const string RowEstimated = "ESTIMATED";
    public const string RowMixed = "MIXED";
    public const string RowUnknown = "UNKNOWN";

    /// <summary>"BEFORE_LABOUR" beats "ESTIMATED" beats "CLOCK" in a
    /// bases collection. Empty input → "CLOCK".</summary>
    public static string Worst(IEnumerable<string> bases)
    {
        var list = bases.ToList();
        if (list.Contains(BeforeLabour)) return BeforeLabour;
        if (list.Contains(Estimated)) return Estimated;
        return Clock;
    }

    /// <summary>Labour hours a plan line accounts for. A plain hours line
    /// (UomCode "HR") counts its Qty; otherwise standardHours × qty. Null when
    /// neither is present.</summary>
    public static decimal? LineHours(LabourLine line)
    {
        if (string.Equals(line.UomCode?.Trim(), "HR", StringComparison.OrdinalIgnoreCase))
            return line.Qty;
        return line.StandardHours is > 0 and var h ? h * line.Qty : null;
    }

    private static decimal Round(decimal value, int decimals) =>
        Math.Round(value, decimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The labour book-up. Clocked hours are priced per technician, falling
    /// back to the standard rate; plan lines nobody clocked against are then
    /// priced from their assignees or the standard rate. Money is rounded to
    /// baseDecimals, midpoints away from zero.
    /// </summary>
    public static JobLabourResult Estimate(JobLabourInput input, int baseDecimals)
    {
        decimal? Rate(Guid technicianId) =>
            input.TechnicianRates.GetValueOrDefault(technicianId);

        var hours = 0m;
        var cost = 0m;
        var cappedGroups = 0;
        var anyTech = false;
        var anyStd = false;

        // Clocked entries are grouped by technician and each group is rounded once, so 1.5h plus
        // 1.5h at 10.333 rounds 30.999 to 31.00, not two roundings of 15.4995.
        foreach (var g in input.Clocked.Where(c => c.Hours > 0).GroupBy(c => c.TechnicianId))
        {
            var h = g.Sum(c => c.Hours);
            hours += h;
            var technicianRate = Rate(g.Key);
            if (technicianRate is { } tr) { cost += Round(h * tr, baseDecimals); anyTech = true; continue; }
            if (input.StandardRate is { } std) { cost += Round(h * std, baseDecimals); anyStd = true; continue; }
            // Hours with neither a technician nor a standard rate stay in the hour total but add
            // no cost.
            cappedGroups++;   // >0 hours, no rate
        }

        var clocked = input.Clocked.Where(c => c.Hours > 0).ToList();
        var anyManSlip = clocked.Any(c => c.LineKey is null);
        var clockedLines = clocked.Where(c => c.LineKey is not null)
            .Select(c => c.LineKey!.Value).ToHashSet();

        var manHours = 0m;
        var manCost = 0m;
        var cappedLines = 0;

        // Any clocked entry with no line key stops every plan line from being added, so planned
        // labour is only counted when all clocked time is tied to lines.
        var lines = anyManSlip ? Enumerable.Empty<LabourLine>() : input.Lines
            .Where(l => !clockedLines.Contains(l.LineKey));

        foreach (var line in lines)
        {
            var split = new List<(decimal Qty, decimal? Rate)>();
            var assignees = line.Assignees.Where(a => a.PlannedHours > 0).ToList();
            if (assignees.Count > 0)
            {
                split.AddRange(assignees.Select(a => (a.PlannedHours!.Value,
                    Rate(a.TechnicianId) ?? input.StandardRate)));
            }
            else
            {
                var h = LineHours(line);               // null ⇒ skipped
                if (h is null) { cappedLines++; continue; }
                // An hours-only line with assignees is split evenly among them, e.g. 6 hours over
                // 3 assignees gives 2 hours each at each one's rate.
                if (line.Assignees.Count == 0) split.Add((h.Value, input.StandardRate));
                else split.AddRange(line.Assignees.Select(a =>
                    (Qty: h.Value / line.Assignees.Count,
                     Rate: Rate(a.TechnicianId) ?? input.StandardRate)));
            }

            // Assignee splits and hours-only lines can both sum to zero; such lines add nothing
            // and are not counted as capped.
            if (split.Sum(p => p.Qty) <= 0) continue;  // LineHours gave 0 ⇒ skipped
            // A line with any unpriced share counts as capped even when other shares are priced,
            // which forces the base to BEFORE_LABOUR.
            if (split.Any(p => p.Rate is null && p.Qty > 0)) cappedLines++;

            // The line's priced parts sum first, then round once.
            var priced = split.Where(p => p.Qty > 0 && p.Rate is not null).ToList();
            if (priced.Count == 0) continue;
            manHours += priced.Sum(p => p.Qty);
            manCost += Round(priced.Sum(p => p.Qty * p.Rate!.Value), baseDecimals);
            anyStd = true;
        }

        // A capped group or line outranks any estimate, matching the order that Worst uses.
        var instantBase = cappedGroups > 0 || cappedLines > 0
            ? BeforeLabour
            : anyStd ? Estimated : Clock;

        var instantAdjBase = instantBase == BeforeLabour
            ? RowUnknown
            : anyStd && anyTech ? RowMixed
            : anyStd ? Estimated
            : RowClocked;

        return new JobLabourResult(cost + manCost, instantBase, instantAdjBase,
            hours, cost, manHours, manCost, cappedGroups, cappedLines);
    }

    /// <summary>
    /// An empty job: zero cost and hours, clocked basis, nothing capped.
    /// </summary>
    public static readonly JobLabourResult None =
        new(0m, Clock, RowClocked, 0, 0, 0, 0, 0, 0);
}
