/*
 * Each known ratio is scored from 0 to 100 against its target by Higher or Lower. The scores are
 * then averaged by weight over only the ratios present, so a missing input hands its weight to the
 * others. The lowest-scoring part names the weak spot in matching English and Arabic summaries.
 * Targets come from the passed GarageTargetsDto, except collections, which use a fixed target.
 */
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

// Inputs for the health score; a null ratio is left out of the score.
public sealed record HealthInputs(
    decimal? MarginPct, decimal? CollectedPct,
    decimal? ApprovalRatePct, decimal? ComebackRatePct,
    decimal? OnTimePct, decimal? EfficiencyPct);

// The Health Score: 0-100 from up to six weighted ratios against targets, shown as GREEN for 75 and up, AMBER 50 to 74, RED below 50.
// NONE when no ratio is known.
public static class GarageHealthScore
{
    public const string Margin = "Gross margin";
    public const string Collection = "Collected vs invoiced";
    /// <summary>
    /// GarageTargetsDto supplies no collections target here, so Compute always measures collections
    /// against this 90%.
    /// </summary>
    public const decimal CollectedTargetPct = 90m;
    public const string Approvals = "Estimate approvals";
    public const string Comebacks = "Comebacks";
    public const string OnTime = "Cars on time";
    public const string Efficiency = "Labour efficiency";

    /// <summary>
    /// Also the line under which a part is named as one to watch inside a GREEN summary.
    /// </summary>
    public const int GreenFrom = 75;
    public const int AmberFrom = 50;
    public const string Green = "GREEN";
    public const string Amber = "AMBER";
    public const string Red = "RED";
    public const string None = "NONE";

    // key, weight, and the English and Arabic names used in the summary
    static readonly (string, int, string, string)[] Parts =
    {
        (Margin, 25, "gross margin", "هامش الربح الإجمالي"),
        (Collection, 20, "collections", "التحصيل"),
        (Approvals, 15, "estimate approvals", "موافقات العروض"),
        (Comebacks, 15, "comebacks", "الإرجاعات"),
        (OnTime, 15, "on-time delivery", "التسليم في الموعد"),
        (Efficiency, 10, "labour efficiency", "كفاءة العمل"),
    };

    // value against a higher-is-better target; when the target is 0 or less, any positive value scores 100
    public static int Higher(decimal value, decimal target) =>
        target <= 0m ? (value > 0m ? 100 : 0)
            : (int)Math.Clamp(Math.Round(value / target * 100m, 0, MidpointRounding.AwayFromZero), 0m, 100m);

    // lower is better (comebacks): at or under target is 100; 3x target or worse is 0
    public static int Lower(decimal value, decimal target)
    {
        // Reaching the target wins 100 even when the target is zero or negative.
        if (value <= target) return 100;
        // Past this point the value is above the target, and a target of zero or less would divide
        // by zero or flip the scale, so it scores 0.
        if (target <= 0m) return 0;
        // Falls linearly from 100 at the target to 0 at three times the target. With target 5 and
        // value 8: (15−8)/10×100 = 70. A value of 15 or more clamps to 0.
        return (int)Math.Clamp(Math.Round((3m * target - value) / (2m * target) * 100m, 0, MidpointRounding.AwayFromZero), 0m, 100m);
    }

    /// <summary>
    /// Thresholds are inclusive: 75 is GREEN, 74 is AMBER and 49 is RED.
    /// </summary>
    public static string LightOf(int score) => score >= GreenFrom ? Green : score >= AmberFrom ? Amber : Red;

    public static DashHealthDto Compute(HealthInputs i, GarageTargetsDto t)
    {
        var parts = new List<DashHealthPartDto>();
        void Add(string key, decimal? value, decimal target, bool lowerIsBetter)
        {
            // A null ratio is skipped, so it neither scores 0 nor adds its weight to the sum.
            if (value is not { } v) return;
            // The key must match an entry in Parts, or First throws.
            var weight = Parts.First(p => p.Item1 == key).Item2;
            parts.Add(new DashHealthPartDto(key,
                lowerIsBetter ? Lower(v, target) : Higher(v, target), weight, v, target));
        }

        // The order of these calls sets the order of parts in the result.
        Add(Margin, i.MarginPct, t.GrossMarginPct, false);
        Add(Collection, i.CollectedPct, CollectedTargetPct, false);
        Add(Approvals, i.ApprovalRatePct, t.ApprovalRatePct, false);
        Add(Comebacks, i.ComebackRatePct, t.ComebackRatePct, true);
        Add(OnTime, i.OnTimePct, t.OnTimePct, false);
        Add(Efficiency, i.EfficiencyPct, t.EfficiencyPct, false);

        // With no known ratio the weighted mean would divide by zero, so a score of 0 with NONE is
        // returned.
        if (parts.Count == 0)
            return new DashHealthDto(0, None,
                "Not enough work yet to judge the workshop.",
                "لا يوجد عمل كافٍ بعد للحكم على الورشة.",
                parts);

        var weightSum = parts.Sum(p => p.Weight);
        // Weighted mean over the present parts: margin 80 (weight 25) and comebacks 40 (weight 15)
        // give (2000+600)/40 = 65, which is AMBER.
        var score = (int)Math.Clamp(Math.Round(parts.Sum(p => p.Score * (decimal)p.Weight) / weightSum, 0, MidpointRounding.AwayFromZero), 0m, 100m);
        var light = LightOf(score);
        // The weakest part is the one with the lowest score; on a tie the heavier weight wins, so
        // margin comes before efficiency.
        var weak = parts.OrderBy(p => p.Score).ThenByDescending(p => p.Weight).First();
        var (_, _, weakEn, weakAr) = Parts.First(p => p.Item1 == weak.Key);

        string en, ar;
        if (light == Green)
        {
            // A GREEN total can still hide a part scoring under 75, which is then named.
            en = weak.Score < GreenFrom ? $"The workshop is healthy. Watch {weakEn}." : "The workshop is healthy.";
            ar = weak.Score < GreenFrom ? $"الورشة بحالة جيدة. انتبه إلى {weakAr}." : "الورشة بحالة جيدة.";
        }
        else if (light == Amber)
        {
            en = $"The workshop is doing fine, but {weakEn} needs attention.";
            ar = $"الورشة بحالة مقبولة، لكن {weakAr} يحتاج إلى انتباه.";
        }
        else
        {
            // The first letter of the English name is capitalised because the name starts the
            // sentence.
            en = $"The workshop needs attention. {char.ToUpperInvariant(weakEn[0])}{weakEn[1..]} is the main problem.";
            ar = $"الورشة تحتاج إلى انتباه. {weakAr} هو المشكلة الرئيسية.";
        }

        return new DashHealthDto(score, light, en, ar, parts);
    }
}
