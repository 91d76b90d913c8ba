/*
 * Holds replay filters (types, date range, limit, dry-run) and a replay plan made of items,
 * per-source counts, type order and optional hooks.
 */
using System.Text.Json;
using Talroria.Contracts;
namespace Talroria.Migrate;

public sealed record ReplayRequest(
    IReadOnlyList<string> Types,
    DateTime? From,
    DateTime? To,
    int? Limit,
    bool DryRun);

public sealed class ReplayPlan
{
    public string SourceSystem { get; init; } = "";
    public List<ReplayItem> Items { get; init; } = new();
    public Dictionary<string, int> SourceCounts { get; init; } = new();
    public IReadOnlyList<string> TypeOrder { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Optional, and stays null unless an object initializer sets it.
    /// </summary>
    public IReplayHooks? Hooks { get; init; }
}
