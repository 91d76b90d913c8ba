namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// Collapses the legacy job status words into today's clean progress + lifecycle statuses. Unknown or variant words fall back
/// to the job's coarse state.
/// </summary>
public static class LegacyStatusMap
{
    // canonical (lowercased, single-spaced) word -> (display status, repeat-work flag)
    private static readonly Dictionary<string, (string Status, bool Repeat)> Words = new(StringComparer.Ordinal)
    {
        ["non approved"] = ("Non Approved", false),
        ["approved"] = ("Approved", false),
        ["approved hold"] = ("Approved Hold", false),
        ["wip"] = ("WIP", false),
        ["work completed"] = ("Work Completed", false),
        ["disposed"] = ("Delivered", false),
        ["invoiced"] = ("Invoiced", false),
        ["cancelled"] = ("Cancelled", false),
        ["repeat work progress"] = ("WIP", true),
        ["repeat work completed"] = ("Work Completed", true)
    };

    /// <summary>
    /// The display status for a legacy state word. Falls back to the coarse state when the word is unmapped: open -> WIP, closed ->
    /// Delivered, anything else -> Cancelled.
    /// </summary>
    public static string Display(string? oldStatus, string stateGroup, out bool repeatWork)
    {
        // Set first so every return path leaves the out value assigned.
        repeatWork = false;
        if (Words.TryGetValue(Canonical(oldStatus), out var info))
        {
            // The repeat flag is kept even when a cancelled job overrides the status below.
            repeatWork = info.Repeat;

            // A word like "Repeat Work Progress" carries the repeat flag, but a cancelled job is cancelled regardless.
            return stateGroup == "CANCELLED" ? "Cancelled" : info.Status;
        }

        // Unmapped words land here, and the repeat flag always stays false. The state group is
        // compared case-sensitively, so "open" falls through to Cancelled.
        return stateGroup switch
        {
            "CLOSED" => "Delivered",
            "OPEN" => "WIP",
            _ => "Cancelled"
        };
    }

    /// <summary>
    /// Lowercases with the invariant culture, splits on any whitespace run and rejoins with single
    /// spaces, so "  Approved   HOLD " becomes "approved hold". Null, empty and all-blank input all
    /// give "", which no key matches.
    /// </summary>
    internal static string Canonical(string? word) =>
        string.Join(' ', (word ?? "").ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
