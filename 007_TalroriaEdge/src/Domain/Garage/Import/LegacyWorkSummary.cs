using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>Joined job-order sentence: first 5 non-blank descriptions, joined " · ",
/// cut to 500 characters; null when no lines.</summary>
public static class LegacyWorkSummary
{
    public static string? Build(IEnumerable<string?> descriptions)
    {
        // Blank descriptions do not use up one of the five slots.
        var kept = descriptions.Where(d => !string.IsNullOrWhiteSpace(d)).Take(5).ToList();
        if (kept.Count == 0) return null;
        var joined = string.Join(" · ", kept);
        // TrimEnd drops a trailing space left by a cut through the separator, so the result may be
        // under 500.
        return joined.Length > 500 ? joined[..500].TrimEnd() : joined;
    }
}
