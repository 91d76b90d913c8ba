/*
 * Holds per-form dimension rules and reduces a client-supplied list to a canonical, deduplicated,
 * bounded set.
 */
namespace Talroria.Contracts;

public record DimensionRuleDto(
    string FormKey = "",
    string Cost = "OPTIONAL",
    string Job = "OPTIONAL",
    string Project = "OPTIONAL",
    bool Lines = false,
    bool NoPrint = false
)
{
    public const int MaxRules = 100;
    private static readonly string[] Levels = { "OPTIONAL", "REQUIRED", "HIDDEN" };

    /// <summary>
    /// Trims and matches without regard to case, then returns the canonical upper-case spelling, so
    /// " hidden " gives "HIDDEN"; null or unknown values give "OPTIONAL".
    /// </summary>
    private static string Level(string v) =>
        Levels.FirstOrDefault(l => string.Equals(l, (v ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "OPTIONAL";

    /// <summary>
    /// Null gives an empty list; a key that is empty or longer than 32 characters is dropped, as is
    /// a rule left all at defaults; each duplicate key keeps its last rule, and at most MaxRules
    /// are kept.
    /// </summary>
    public static List<DimensionRuleDto> Clean(List<DimensionRuleDto>? rules) =>
        (rules ?? new List<DimensionRuleDto>())
            .Select(r => new DimensionRuleDto(
                (r.FormKey ?? "").Trim().ToUpperInvariant(),
                Level(r.Cost), Level(r.Job), Level(r.Project), r.Lines, r.NoPrint))
            .Where(r => r.FormKey.Length > 0 && r.FormKey.Length <= 32)
            .Where(r => r.Cost != "OPTIONAL" || r.Job != "OPTIONAL" || r.Project != "OPTIONAL" || r.Lines || r.NoPrint)
            .GroupBy(r => r.FormKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Last())      // last occurrence wins for a duplicate form
            .Take(MaxRules)
            .ToList();
}
