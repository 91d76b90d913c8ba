/*
 * Records for a replay run: the types, optional date window, dry-run flag and optional limit going
 * in, and the summary, queue and per-type breakdown coming out.
 */
using Talroria.Contracts;

namespace Talroria.Migrate;

public sealed record ReplayOptions(
    IReadOnlyList<string> Types,
    DateTime? From,
    DateTime? To,
    bool DryRun,
    int? Limit = null);

public sealed record ReplayResult(
    ReplaySummary Summary,
    Sheet Queue,
    string Batch,
    bool DryRun,
    TimeSpan Took,
    bool Cancelled)
{
    public SortedDictionary<string, ReplaySummary> ByType { get; init; } = new();
}
