using System.Collections.Concurrent;
using Talroria.Contracts;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Default seat counter — holds last-known counts in memory.
/// </summary>
public sealed class InMemorySeatCounter : ISeatCounter
{
    private readonly ConcurrentDictionary<Limit, int> _counts = new();
    public int InUse(Limit l) => _counts.TryGetValue(l, out var v) ? v : 0;
    // Counts are never stored below zero.
    public void Set(Limit l, int count) => _counts[l] = Math.Max(0, count);
    /// <summary>
    /// A missing key starts at 1, so the first increment counts one seat.
    /// </summary>
    public int Increment(Limit l) => _counts.AddOrUpdate(l, 1, (_, v) => v + 1);
    /// <summary>
    /// A missing key starts at 0, and existing counts never drop below zero.
    /// </summary>
    public int Decrement(Limit l) => _counts.AddOrUpdate(l, 0, (_, v) => Math.Max(0, v - 1));
}
